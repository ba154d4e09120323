/*
 * Converts model coordinates into offsets from a fixed grip point, scaled by 0.009 with X
 * mirrored; for example, X(188.888) gives -0.9.
 */
using RoR2;
using RoR2.Navigation;
using UnityEngine;
using UnityEngine.Networking;

namespace SennaRelicCannon
{
    internal static class GunGeometry
    {
        internal const float GripX = 88.888f, GripY = 55.540005f, GripZ = -46.807976f, Scale = 0.009f;
        internal static float X(float x) => -(x - GripX) * Scale;
        internal static float Y(float y) => (y - GripY) * Scale;
        internal static float Z(float z) => (z - GripZ) * Scale;
    }
}
