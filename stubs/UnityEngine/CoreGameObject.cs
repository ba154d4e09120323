// Stand-in for Unity (UnityEngine): GameObject (components, activity, layers, primitives).
using System;
using System.Collections.Generic;
using StandIn;

namespace UnityEngine
{
    /// <summary>
    /// GameObject keeps its Transform first in its component list, holds its own active flag and
    /// gets activeInHierarchy by walking up its parents. Adding a component registers it with the
    /// engine and activates it when the object is active. CreatePrimitive builds cached coarse
    /// meshes. Only Sphere, Cylinder and Quad exist here, with Unity's numbers; Unity's Capsule,
    /// Cube and Plane are absent.
    /// </summary>
    public enum PrimitiveType { Sphere = 0, Cylinder = 2, Quad = 5 }

    public sealed class GameObject : Object
    {
        internal Transform m_Transform;
        internal readonly List<Component> components = new List<Component>();
        internal bool m_ActiveSelf = true;
        internal bool keepOnLoad;
        public int layer { get; set; }

        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components != null && Array.IndexOf(components, typeof(RectTransform)) >= 0;
            AttachTransform(rect ? new RectTransform() : new Transform());
            Engine.RegisterObject(this);
            Engine.Register(m_Transform);
            if (components != null) foreach (Type t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }
        /// <summary>Bare object for the cloner: not registered, no components but the given transform.</summary>
        internal GameObject(string name, Transform transform) { this.name = name; AttachTransform(transform); }

        private void AttachTransform(Transform t) { t.go = this; m_Transform = t; components.Insert(0, t); }

        public Transform transform => m_Transform;
        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy
        {
            get
            {
                for (GameObject g = this; ; )
                {
                    if (g.destroyed || !g.m_ActiveSelf) return false;
                    Transform p = g.m_Transform.m_Parent;
                    if (ReferenceEquals(p, null)) return true;
                    g = p.go;
                }
            }
        }

        public void SetActive(bool value)
        {
            if (destroyed || m_ActiveSelf == value) return;
            bool was = activeInHierarchy;
            m_ActiveSelf = value;
            bool now = activeInHierarchy;
            if (was != now) Engine.HierarchyActivityChanged(this, now);
        }

        // ---- components ----
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        /// <summary>Adds a fresh component; Awake and OnEnable run at once when the object is active in hierarchy.</summary>
        public Component AddComponent(Type componentType)
        {
            if (destroyed || componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract) return null;
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType == typeof(RectTransform) && !(m_Transform is RectTransform)) return ReplaceTransform(new RectTransform());
                return null;
            }
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.go = this;
            components.Add(c);
            Engine.Register(c);
            if (activeInHierarchy) Engine.Activate(c);
            return c;
        }

        private Transform ReplaceTransform(Transform t)
        {
            Transform old = m_Transform;
            t.go = this;
            t.m_LocalPosition = old.m_LocalPosition; t.m_LocalRotation = old.m_LocalRotation; t.m_LocalScale = old.m_LocalScale;
            t.m_Parent = old.m_Parent;
            if (!ReferenceEquals(old.m_Parent, null)) { int i = old.m_Parent.m_Children.IndexOf(old); old.m_Parent.m_Children[i] = t; }
            foreach (Transform child in old.m_Children) { child.m_Parent = t; t.m_Children.Add(child); }
            old.m_Children.Clear();
            old.destroyed = true;
            components[components.IndexOf(old)] = t;
            m_Transform = t;
            Engine.Register(t);
            return t;
        }

        public T GetComponent<T>() { foreach (Component c in components) if (c is T t && !c.destroyed) return t; return default; }
        public Component GetComponent(Type type) { foreach (Component c in components) if (type.IsInstanceOfType(c) && !c.destroyed) return c; return null; }
        public T[] GetComponents<T>() { var list = new List<T>(); foreach (Component c in components) if (c is T t && !c.destroyed) list.Add(t); return list.ToArray(); }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        /// <summary>Depth-first, self first; inactive objects are skipped unless includeInactive.</summary>
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(this, ParentActive(), includeInactive, list, true);
            return list.Count > 0 ? list[0] : default;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(this, ParentActive(), includeInactive, list, false);
            return list.ToArray();
        }
        private bool ParentActive() { Transform p = m_Transform.m_Parent; return ReferenceEquals(p, null) || p.go.activeInHierarchy; }
        private static bool Collect<T>(GameObject go, bool parentActive, bool includeInactive, List<T> list, bool firstOnly)
        {
            if (go.destroyed) return false;
            bool active = parentActive && go.m_ActiveSelf;
            if (!includeInactive && !active) return false;
            foreach (Component c in go.components)
                if (c is T t && !c.destroyed) { list.Add(t); if (firstOnly) return true; }
            foreach (Transform child in go.m_Transform.m_Children)
                if (Collect(child.go, active, includeInactive, list, firstOnly) && firstOnly) return true;
            return false;
        }
        /// <summary>Self, then ancestors; only active objects are searched.</summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = m_Transform; !ReferenceEquals(t, null); t = t.m_Parent)
            {
                if (!t.go.activeInHierarchy) continue;
                foreach (Component c in t.go.components) if (c is T found && !c.destroyed) return found;
            }
            return default;
        }

        // ---- primitives ----
        private static readonly Dictionary<PrimitiveType, Mesh> primitiveMeshes = new Dictionary<PrimitiveType, Mesh>();

        /// <summary>Sphere of diameter 1, cylinder 2 tall with radius 0.5, quad 1x1 in XY; each with MeshFilter, MeshRenderer and a collider.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = PrimitiveMesh(type);
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>().radius = 0.5f; break;
                case PrimitiveType.Cylinder: { var c = go.AddComponent<CapsuleCollider>(); c.radius = 0.5f; c.height = 2f; break; }
                // Unity gives its Quad primitive a MeshCollider, while this stub adds a flat
                // BoxCollider of size 1 x 1 x 0 instead.
                case PrimitiveType.Quad: go.AddComponent<BoxCollider>().size = new Vector3(1f, 1f, 0f); break;
            }
            return go;
        }

        private static Mesh PrimitiveMesh(PrimitiveType type)
        {
            if (primitiveMeshes.TryGetValue(type, out Mesh cached) && cached) return cached;
            Vector3[] v; int[] tri;
            // Unity's built-in sphere and cylinder meshes are far finer than these coarse shapes,
            // which only match their extents.
            switch (type)
            {
                case PrimitiveType.Sphere: // octahedron, radius 0.5
                    v = new[] { new Vector3(0.5f, 0, 0), new Vector3(-0.5f, 0, 0), new Vector3(0, 0.5f, 0), new Vector3(0, -0.5f, 0), new Vector3(0, 0, 0.5f), new Vector3(0, 0, -0.5f) };
                    tri = new[] { 2, 4, 0, 2, 0, 5, 2, 5, 1, 2, 1, 4, 3, 0, 4, 3, 5, 0, 3, 1, 5, 3, 4, 1 };
                    break;
                case PrimitiveType.Cylinder:
                    {
                        // Two rings of 8 at y = +-1 and the two cap centres.
                        var list = new List<Vector3>(); var t = new List<int>();
                        for (int i = 0; i < 8; i++) { float a = i * Mathf.PI / 4f; list.Add(new Vector3(Mathf.Cos(a) * 0.5f, 1f, Mathf.Sin(a) * 0.5f)); }
                        for (int i = 0; i < 8; i++) { float a = i * Mathf.PI / 4f; list.Add(new Vector3(Mathf.Cos(a) * 0.5f, -1f, Mathf.Sin(a) * 0.5f)); }
                        list.Add(new Vector3(0, 1f, 0)); list.Add(new Vector3(0, -1f, 0));
                        for (int i = 0; i < 8; i++)
                        {
                            int j = (i + 1) % 8;
                            t.AddRange(new[] { i, j, 8 + i, j, 8 + j, 8 + i, 16, j, i, 17, 8 + i, 8 + j });
                        }
                        v = list.ToArray(); tri = t.ToArray();
                        break;
                    }
                default: // quad
                    v = new[] { new Vector3(-0.5f, -0.5f, 0), new Vector3(0.5f, -0.5f, 0), new Vector3(-0.5f, 0.5f, 0), new Vector3(0.5f, 0.5f, 0) };
                    tri = new[] { 0, 3, 1, 3, 0, 2 };
                    break;
            }
            var mesh = new Mesh { name = type.ToString() };
            mesh.vertices = v;
            mesh.triangles = tri;
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            primitiveMeshes[type] = mesh;
            return mesh;
        }
    }
}
