// Stand-in for the game RoR2: effects (EffectManager, EffectData, EffectComponent, VFXAttributes) and Util.
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class EffectData
    {
        public Vector3 origin, start;
        public float scale = 1f;
        public Quaternion rotation = Quaternion.identity;
        private GameObject networkedObject;
        private NetworkInstanceId networkedObjectId;

        public void SetNetworkedObjectReference(GameObject networkedObject)
        {
            this.networkedObject = networkedObject;
            NetworkIdentity identity = networkedObject ? networkedObject.GetComponent<NetworkIdentity>() : null;
            networkedObjectId = identity ? identity.netId : default(NetworkInstanceId);
        }

        public GameObject ResolveNetworkedObjectReference()
        {
            if (networkedObject) return networkedObject;
            return networkedObjectId.Value != 0 ? Util.FindNetworkObject(networkedObjectId) : null;
        }

        public EffectData Clone() => (EffectData)MemberwiseClone();
    }

    public class EffectComponent : MonoBehaviour
    {
        /// <summary>Given by EffectManager.SpawnEffect right after instantiation, before Start runs.</summary>
        public EffectData effectData;
    }

    public class VFXAttributes : MonoBehaviour
    {
        public enum VFXPriority { Medium = 1, Always }
        public enum VFXIntensity { Low }

        public bool DoNotPool;
        public VFXPriority vfxPriority;
        public VFXIntensity vfxIntensity;
    }

    public static class EffectManager
    {
        /// <summary>No networking: transmit is ignored.</summary>
        public static GameObject SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            // Any prefab spawns here, registered or not. The game spawns only prefabs found in
            // EffectCatalog.
            if (!effectPrefab || effectData == null) return null;
            GameObject obj = Object.Instantiate(effectPrefab, effectData.origin, effectData.rotation);
            EffectComponent component = obj.GetComponent<EffectComponent>();
            if (component) component.effectData = effectData.Clone();
            if (!obj.activeSelf) obj.SetActive(true);
            return obj;
        }
    }

    public static class Util
    {
        public static Quaternion QuaternionSafeLookRotation(Vector3 forward)
        {
            return forward.sqrMagnitude > 1e-10f ? Quaternion.LookRotation(forward) : Quaternion.identity;
        }

        public static GameObject FindNetworkObject(NetworkInstanceId networkInstanceId)
        {
            if (networkInstanceId.Value == 0) return null;
            GameObject found = NetworkIdentity.Find(networkInstanceId);
            return found ? found : null;
        }

        /// <summary>True on the host: the server owns every networked object; objects without identity are local.</summary>
        public static bool HasEffectiveAuthority(GameObject gameObject)
        {
            if (!gameObject) return false;
            // An object without a NetworkIdentity counts as having authority here, whereas the
            // game returns false for it.
            return !gameObject.GetComponent<NetworkIdentity>() || NetworkServer.active;
        }
    }
}
