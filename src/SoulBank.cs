using HarmonyLib;
using R2API;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace SennaRelicCannon
{
    /// <summary>Souls collected during the current run. Server-authoritative.</summary>
    internal sealed class SoulBank : MonoBehaviour
    {
        /// <summary>
        /// Lives on this component, so it lasts as long as its GameObject.
        /// </summary>
        internal int Souls;
    }
}
