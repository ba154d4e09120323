// Stand-in for Unity (UnityEngine): the Instantiate copier (hierarchy clone, serialized-field copy with reference remapping).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using StandIn;

namespace UnityEngine
{
    /// <summary>Clones a hierarchy; public and [SerializeField] fields are copied deeply, references into the copy remapped.</summary>
    internal static class Cloner
    {
        /// <summary>
        /// Instantiate copies a GameObject, the whole GameObject of a component, or an asset. For a
        /// hierarchy, BuildHierarchy first creates bare copies and fills a map from each original
        /// object to its copy. CopySerializedFields then copies the public and [SerializeField]
        /// fields of each non-Transform component through CopyValue, which swaps any Object found
        /// in the map for its copy and keeps other Object references as they are. The copies are
        /// registered with the engine only after they are placed. Reflection results are cached in
        /// three dictionaries, each guarded by a lock.
        /// </summary>
        private const BindingFlags Declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        private static readonly Dictionary<(Type, Type), FieldInfo[]> fieldCache = new Dictionary<(Type, Type), FieldInfo[]>();
        private static readonly Dictionary<Type, bool> serializableCache = new Dictionary<Type, bool>();
        private static readonly Dictionary<Type, bool> deepCache = new Dictionary<Type, bool>();

        internal static Object Instantiate(Object original, Transform parent, bool worldStays, bool hasPose, Vector3 pos, Quaternion rot)
        {
            if (Object.IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (Object.IsNull(parent)) parent = null;
            if (original is GameObject g) return CloneGameObject(g, parent, worldStays, hasPose, pos, rot, out _);
            if (original is Component c)
            {
                GameObject copy = CloneGameObject(c.go, parent, worldStays, hasPose, pos, rot, out var map);
                return map[c];
            }
            Object asset = original.CloneAsset();
            asset.instanceId = Object.NewInstanceId();
            asset.destroyed = false;
            asset.name = original.name + "(Clone)";
            return asset;
        }

        private static GameObject CloneGameObject(GameObject original, Transform parent, bool worldStays, bool hasPose, Vector3 pos, Quaternion rot, out Dictionary<Object, Object> map)
        {
            map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<(Component src, Component dst)>();
            GameObject root = BuildHierarchy(original, map, pairs);
            root.name = original.name + "(Clone)";
            foreach (var (src, dst) in pairs)
            {
                if (src is Transform) continue;
                CopySerializedFields(src, dst, null, map);
                if (src is Behaviour sb) ((Behaviour)dst).m_Enabled = sb.m_Enabled;
            }
            Transform rt = root.m_Transform, ot = original.m_Transform;
            if (hasPose || parent == null || worldStays)
            {
                Vector3 wp = hasPose ? pos : ot.position; Quaternion wr = hasPose ? rot : ot.rotation;
                Attach(rt, parent);
                rt.position = wp; rt.rotation = wr;
                if (!hasPose && parent != null)
                {
                    Vector3 ws = ot.lossyScale, ps = parent.lossyScale;
                    rt.m_LocalScale = new Vector3(ps.x == 0 ? 0 : ws.x / ps.x, ps.y == 0 ? 0 : ws.y / ps.y, ps.z == 0 ? 0 : ws.z / ps.z);
                }
            }
            else Attach(rt, parent);
            foreach (Object o in map.Values)
            {
                if (o is GameObject go) Engine.RegisterObject(go);
                else Engine.Register((Component)o);
            }
            if (root.activeInHierarchy) Engine.HierarchyActivityChanged(root, true);
            return root;
        }

        private static void Attach(Transform t, Transform parent)
        {
            t.m_Parent = parent;
            parent?.m_Children.Add(t);
        }

        private static GameObject BuildHierarchy(GameObject src, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            Transform st = src.m_Transform;
            Transform tt = st is RectTransform ? new RectTransform() : new Transform();
            var dst = new GameObject(src.name, tt) { layer = src.layer };
            dst.m_ActiveSelf = src.m_ActiveSelf;
            tt.m_LocalPosition = st.m_LocalPosition; tt.m_LocalRotation = st.m_LocalRotation; tt.m_LocalScale = st.m_LocalScale;
            if (st is RectTransform sr && tt is RectTransform tr)
            {
                tr.m_AnchorMin = sr.m_AnchorMin; tr.m_AnchorMax = sr.m_AnchorMax; tr.m_Pivot = sr.m_Pivot;
                tr.m_SizeDelta = sr.m_SizeDelta; tr.m_AnchoredPosition = sr.m_AnchoredPosition;
            }
            map[src] = dst; map[st] = tt;
            foreach (Component c in src.components)
            {
                if (c is Transform || c.destroyed) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.go = dst;
                dst.components.Add(copy);
                map[c] = copy;
                pairs.Add((c, copy));
            }
            foreach (Transform child in st.m_Children)
            {
                if (child.destroyed || child.go.destroyed) continue;
                GameObject cc = BuildHierarchy(child.go, map, pairs);
                cc.m_Transform.m_Parent = tt;
                tt.m_Children.Add(cc.m_Transform);
            }
            return dst;
        }

        /// <summary>Copies the serialized fields declared below <paramref name="stopAt"/> (default: the engine's base classes).</summary>
        internal static void CopySerializedFields(object src, object dst, Type stopAt, Dictionary<Object, Object> map)
        {
            foreach (FieldInfo f in SerializedFields(src.GetType(), stopAt))
                f.SetValue(dst, CopyValue(f.GetValue(src), map, 0));
        }

        private static FieldInfo[] SerializedFields(Type type, Type stopAt)
        {
            lock (fieldCache)
            {
                if (fieldCache.TryGetValue((type, stopAt), out var cached)) return cached;
                var list = new List<FieldInfo>();
                for (Type t = type; t != null && t != typeof(object) && t != stopAt && !IsEngineBase(t); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(Declared))
                        if (IsSerializedField(f)) list.Add(f);
                return fieldCache[(type, stopAt)] = list.ToArray();
            }
        }

        private static bool IsEngineBase(Type t) => t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour) || t == typeof(Object) || t == typeof(ScriptableObject);

        private static bool IsSerializedField(FieldInfo f) =>
            !f.IsStatic && !f.IsInitOnly && !f.IsLiteral && !f.IsDefined(typeof(NonSerializedAttribute), false) &&
            (f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && IsSerializableType(f.FieldType);

        private static bool IsSerializableType(Type t)
        {
            lock (serializableCache)
            {
                if (serializableCache.TryGetValue(t, out bool known)) return known;
                serializableCache[t] = false; // recursion guard
                bool ok;
                if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal)) ok = true;
                else if (typeof(Object).IsAssignableFrom(t)) ok = true;
                else if (t.IsArray) ok = t.GetArrayRank() == 1 && IsSerializableType(t.GetElementType());
                else if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) ok = IsSerializableType(t.GetGenericArguments()[0]);
                else if (typeof(Delegate).IsAssignableFrom(t) || t.IsPointer || t.IsByRef) ok = false;
                else if (t.IsValueType) ok = !t.IsGenericTypeDefinition;
                else ok = t.IsClass && !t.IsAbstract && !t.IsGenericType && t.IsDefined(typeof(SerializableAttribute), false)
                    && t.Assembly != typeof(object).Assembly && !(t.Namespace ?? "").StartsWith("System", StringComparison.Ordinal);
                return serializableCache[t] = ok;
            }
        }

        /// <summary>Whether a struct holds anything that must be copied deeply or remapped.</summary>
        private static bool NeedsDeep(Type t)
        {
            lock (deepCache)
            {
                if (deepCache.TryGetValue(t, out bool known)) return known;
                deepCache[t] = false;
                bool deep = false;
                foreach (FieldInfo f in SerializedFields(t, null))
                {
                    Type ft = f.FieldType;
                    if (ft.IsPrimitive || ft.IsEnum || ft == typeof(string) || ft == typeof(decimal)) continue;
                    if (!ft.IsValueType || NeedsDeep(ft)) { deep = true; break; }
                }
                return deepCache[t] = deep;
            }
        }

        private static object CopyValue(object v, Dictionary<Object, Object> map, int depth)
        {
            // A null value stays null in this stub, unlike Unity, whose serializer gives the clone
            // an empty instance for a null field of a serializable class, array or list type.
            if (v == null) return null;
            if (v is Object o) return map != null && map.TryGetValue(o, out Object mapped) ? mapped : o;
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || v is decimal) return v;
            if (depth > 10) return t.IsValueType ? v : null;
            if (t.IsArray)
            {
                var src = (Array)v; Type e = t.GetElementType();
                if (e.IsPrimitive || e.IsEnum || e == typeof(string) || (e.IsValueType && !NeedsDeep(e))) return src.Clone();
                var dst = Array.CreateInstance(e, src.Length);
                for (int i = 0; i < src.Length; i++) dst.SetValue(CopyValue(src.GetValue(i), map, depth + 1), i);
                return dst;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var src = (IList)v; var dst = (IList)Activator.CreateInstance(t, src.Count);
                foreach (object item in src) dst.Add(CopyValue(item, map, depth + 1));
                return dst;
            }
            if (t.IsValueType)
            {
                if (!NeedsDeep(t)) return v;
                object box = RuntimeHelpers.GetObjectValue(v); // a fresh boxed copy
                foreach (FieldInfo f in SerializedFields(t, null))
                    if (!f.FieldType.IsPrimitive && !f.FieldType.IsEnum && f.FieldType != typeof(string))
                        f.SetValue(box, CopyValue(f.GetValue(box), map, depth + 1));
                return box;
            }
            if (!IsSerializableType(t)) return v;
            object copy = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(t, true) : RuntimeHelpers.GetUninitializedObject(t);
            foreach (FieldInfo f in SerializedFields(t, null)) f.SetValue(copy, CopyValue(f.GetValue(v), map, depth + 1));
            return copy;
        }
    }
}
