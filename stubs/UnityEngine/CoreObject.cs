// Stand-in for Unity (UnityEngine): Object with Unity's null rules, Instantiate/Destroy, ScriptableObject and the attributes.
using System;
using System.Collections.Generic;
using System.Threading;
using StandIn;

namespace UnityEngine
{
    /// <summary>A destroyed object equals null and converts to false; the C# reference stays non-null (?. and ?? see it), as in Unity.</summary>
    public class Object
    {
        private static int lastInstanceId;
        internal int instanceId = Interlocked.Increment(ref lastInstanceId);
        internal bool destroyed;
        private string m_Name = "";

        internal static int NewInstanceId() => Interlocked.Increment(ref lastInstanceId);
        internal static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;

        public string name
        {
            get => this is Component c ? (ReferenceEquals(c.go, null) ? "" : c.go.m_Name) : m_Name;
            set { if (this is Component c) { if (!ReferenceEquals(c.go, null)) c.go.m_Name = value; } else m_Name = value; }
        }

        public override int GetHashCode() => instanceId;
        public override bool Equals(object other)
        {
            if (ReferenceEquals(this, other)) return true;
            if (other == null) return destroyed;
            return other is Object o && this == o;
        }
        public static bool operator ==(Object x, Object y)
        {
            bool xn = IsNull(x), yn = IsNull(y);
            if (xn || yn) return xn && yn;
            return ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override string ToString() => destroyed ? "null" : name + " (" + GetType().FullName + ")";

        /// <summary>Instantiate's copy of an asset (neither GameObject nor Component): memberwise by default.</summary>
        protected internal virtual Object CloneAsset() => (Object)MemberwiseClone();

        // ---- Instantiate ----
        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Instantiate(original, null, false, false, default, default);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Instantiate(original, parent, false, false, default, default);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Cloner.Instantiate(original, parent, worldPositionStays, false, default, default);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloner.Instantiate(original, null, false, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Cloner.Instantiate(original, parent, false, true, position, rotation);

        // ---- Destroy ----
        /// <summary>Destroys at the end of the current frame, or once <paramref name="t"/> seconds have passed.</summary>
        public static void Destroy(Object obj, float t = 0f) { if (!IsNull(obj)) Engine.ScheduleDestroy(obj, t); }
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false) { if (!IsNull(obj)) Engine.DestroyNow(obj); }
        /// <summary>Marks the object as kept across stage loads (a marker only).</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (!IsNull(go)) go.keepOnLoad = true;
        }

        /// <summary>Components of type T on active GameObjects (or active GameObjects when T is GameObject).</summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var result = new List<T>();
            foreach (GameObject go in Engine.LiveObjects())
            {
                if (!go.activeInHierarchy) continue;
                if (go is T g) { result.Add(g); continue; }
                foreach (Component c in go.components) if (c is T t && !c.destroyed) result.Add(t);
            }
            return result.ToArray();
        }
    }

    /// <summary>Data asset. CreateInstance constructs it (field initializers run) and sends Awake/OnEnable.</summary>
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            if (type == null || !typeof(ScriptableObject).IsAssignableFrom(type) || type.IsAbstract) return null;
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Engine.SendAssetMessages(so);
            return so;
        }
        /// <summary>Instantiate copy: a fresh instance with its serialized fields copied (arrays and serializable classes duplicated).</summary>
        protected internal override Object CloneAsset()
        {
            var copy = (ScriptableObject)Activator.CreateInstance(GetType(), true);
            Cloner.CopySerializedFields(this, copy, typeof(ScriptableObject), null);
            return copy;
        }
    }

    /// <summary>Marks a non-public field as serialized (copied by Instantiate, read by JsonUtility).</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    /// <summary>Orders Update/FixedUpdate/LateUpdate: lower first, then creation order.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }
}
