// Stand-in for R2API's PrefabAPI: clones kept as prefabs (inactive, out of the scene) and network prefab registration.
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace R2API
{
    public static class PrefabAPI
    {
        /// <summary>The clone sits under a kept inactive holder, so its components do not wake: it is a prefab.</summary>
        public static GameObject InstantiateClone(GameObject g, string nameToSet, bool registerNetwork = true)
        {
            if (!g) throw new ArgumentNullException(nameof(g));
            GameObject clone = UnityEngine.Object.Instantiate(g, StandIn.Engine.Prefabs);
            clone.name = nameToSet;
            if (registerNetwork && clone.GetComponent<NetworkIdentity>()) RegisterNetworkPrefab(clone);
            return clone;
        }

        public static void RegisterNetworkPrefab(GameObject g)
        {
            if (!g) throw new ArgumentNullException(nameof(g));
            if (!g.GetComponent<NetworkIdentity>()) throw new ArgumentException("Network prefab " + g.name + " has no NetworkIdentity");
        }
    }
}
