// Stand-in for the Unity engine: renderers kept as data (materials, property block, world bounds from mesh/points and transform), line and trail renderers, projector.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Nothing is drawn here, so enabled, forceRenderingOff and the shadow settings are only stored
    /// and change no output, unlike Unity.
    /// </summary>
    public abstract class Renderer : Component
    {
        [SerializeField] bool m_Enabled = true;
        [SerializeField] bool m_ForceRenderingOff;
        [SerializeField] Material[] m_Materials = new Material[0];
        [SerializeField] ShadowCastingMode m_CastShadows = ShadowCastingMode.On;
        [SerializeField] bool m_ReceiveShadows = true;
        readonly MaterialPropertyBlock block = new MaterialPropertyBlock();

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool forceRenderingOff { get => m_ForceRenderingOff; set => m_ForceRenderingOff = value; }
        public ShadowCastingMode shadowCastingMode { get => m_CastShadows; set => m_CastShadows = value; }
        public bool receiveShadows { get => m_ReceiveShadows; set => m_ReceiveShadows = value; }

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set { if (m_Materials.Length == 0) m_Materials = new Material[1]; m_Materials[0] = value; }
        }
        public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set => m_Materials = value == null ? new Material[0] : (Material[])value.Clone(); }
        /// <summary>Unity would instantiate a per-renderer copy here; the stand-in returns the shared one.</summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }

        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.properties.CopyFrom(block.properties);
        public void SetPropertyBlock(MaterialPropertyBlock properties) => block.properties.CopyFrom(properties?.properties);

        public Bounds bounds => WorldBounds();

        internal virtual Bounds WorldBounds() => new Bounds(transform.position, Vector3.zero);

        /// <summary>The AABB of a local box's 8 corners taken through the transform.</summary>
        internal static Bounds Through(Transform frame, Bounds local)
        {
            Vector3 c = local.center, e = local.extents;
            Bounds result = new Bounds(frame.TransformPoint(c - e), Vector3.zero);
            for (int i = 1; i < 8; i++)
                result.Encapsulate(frame.TransformPoint(c + Vector3.Scale(e, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
            return result;
        }

        /// <summary>The AABB of world points, or zero size at the transform when there are none.</summary>
        internal Bounds AroundPoints(IEnumerable<Vector3> points, float padding)
        {
            bool any = false; Bounds result = default;
            foreach (var p in points)
            {
                if (!any) { result = new Bounds(p, Vector3.zero); any = true; }
                else result.Encapsulate(p);
            }
            if (!any) return new Bounds(transform.position, Vector3.zero);
            return padding > 0f ? new Bounds(result.center, result.size + Vector3.one * (padding * 2f)) : result;
        }
    }

    public sealed class MeshRenderer : Renderer
    {
        internal override Bounds WorldBounds()
        {
            var filter = GetComponent<MeshFilter>();
            var mesh = filter ? filter.sharedMesh : null;
            return mesh ? Through(transform, mesh.bounds) : base.WorldBounds();
        }
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        [SerializeField] Mesh m_Mesh;
        [SerializeField] Transform[] m_Bones = new Transform[0];
        [SerializeField] Transform m_RootBone;
        [SerializeField] Bounds m_AABB;
        [SerializeField] bool m_HasBounds;
        /// <summary>
        /// The flag is only stored and the bounds never follow the bones, whereas Unity recomputes
        /// skinned bounds each frame when it is set.
        /// </summary>
        [SerializeField] bool m_UpdateWhenOffscreen;

        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }
        public Transform[] bones { get => (Transform[])m_Bones.Clone(); set => m_Bones = value == null ? new Transform[0] : (Transform[])value.Clone(); }
        public Transform rootBone { get => m_RootBone; set => m_RootBone = value; }
        public bool updateWhenOffscreen { get => m_UpdateWhenOffscreen; set => m_UpdateWhenOffscreen = value; }

        /// <summary>Bounds relative to the root bone (or this transform): the mesh's bounds until set.</summary>
        public Bounds localBounds
        {
            get => m_HasBounds ? m_AABB : m_Mesh ? m_Mesh.bounds : default;
            set { m_AABB = value; m_HasBounds = true; }
        }

        internal override Bounds WorldBounds() => m_HasBounds || m_Mesh ? Through(m_RootBone ? m_RootBone : transform, localBounds) : base.WorldBounds();
    }

    public enum LineTextureMode { Stretch = 0 }

    public sealed class LineRenderer : Renderer
    {
        [SerializeField] List<Vector3> m_Positions = new List<Vector3> { Vector3.zero, new Vector3(0f, 0f, 1f) };
        [SerializeField] bool m_UseWorldSpace = true;
        [SerializeField] bool m_Loop;
        [SerializeField] AnimationCurve m_WidthCurve = AnimationCurve.Linear(0f, 1f, 1f, 1f);
        [SerializeField] float m_WidthMultiplier = 1f;
        [SerializeField] Color m_StartColor = new Color(1f, 1f, 1f, 1f), m_EndColor = new Color(1f, 1f, 1f, 1f);
        [SerializeField] LineTextureMode m_TextureMode;

        public int positionCount
        {
            get => m_Positions.Count;
            set { value = Math.Max(0, value); while (m_Positions.Count > value) m_Positions.RemoveAt(m_Positions.Count - 1); while (m_Positions.Count < value) m_Positions.Add(Vector3.zero); }
        }
        /// <summary>An index outside positionCount is ignored (Unity only logs it).</summary>
        public void SetPosition(int index, Vector3 position) { if (index >= 0 && index < m_Positions.Count) m_Positions[index] = position; }
        public bool useWorldSpace { get => m_UseWorldSpace; set => m_UseWorldSpace = value; }
        public bool loop { get => m_Loop; set => m_Loop = value; }
        public LineTextureMode textureMode { get => m_TextureMode; set => m_TextureMode = value; }
        public AnimationCurve widthCurve { get => m_WidthCurve; set => m_WidthCurve = value ?? AnimationCurve.Linear(0f, 1f, 1f, 1f); }
        public float widthMultiplier { get => m_WidthMultiplier; set => m_WidthMultiplier = value; }
        public Color startColor { get => m_StartColor; set => m_StartColor = value; }
        public Color endColor { get => m_EndColor; set => m_EndColor = value; }

        /// <summary>As Unity: the ends of the width curve times the multiplier; setting one rewrites the curve.</summary>
        public float startWidth { get => m_WidthCurve.Evaluate(0f) * m_WidthMultiplier; set => SetEnds(value, endWidth); }
        public float endWidth { get => m_WidthCurve.Evaluate(1f) * m_WidthMultiplier; set => SetEnds(startWidth, value); }

        void SetEnds(float start, float end)
        {
            if (m_WidthMultiplier == 0f) m_WidthMultiplier = 1f;
            m_WidthCurve = AnimationCurve.Linear(0f, start / m_WidthMultiplier, 1f, end / m_WidthMultiplier);
        }

        internal override Bounds WorldBounds()
        {
            var points = new List<Vector3>();
            foreach (var p in m_Positions) points.Add(m_UseWorldSpace ? p : transform.TransformPoint(p));
            return AroundPoints(points, Math.Max(startWidth, endWidth) * 0.5f);
        }
    }

    /// <summary>
    /// The time and width values are only stored and no trail is emitted, unlike Unity, which
    /// builds a trail behind the moving object.
    /// </summary>
    public sealed class TrailRenderer : Renderer
    {
        [SerializeField] float m_Time = 5f;
        [SerializeField] float m_MinVertexDistance = 0.1f;
        [SerializeField] AnimationCurve m_WidthCurve = AnimationCurve.Linear(0f, 1f, 1f, 1f);
        [SerializeField] float m_WidthMultiplier = 1f;

        public float time { get => m_Time; set => m_Time = value; }
        public float minVertexDistance { get => m_MinVertexDistance; set => m_MinVertexDistance = value; }
        public AnimationCurve widthCurve { get => m_WidthCurve; set => m_WidthCurve = value ?? AnimationCurve.Linear(0f, 1f, 1f, 1f); }
        public float widthMultiplier { get => m_WidthMultiplier; set => m_WidthMultiplier = value; }
        /// <summary>The stand-in records no trail points, so there is nothing to drop.</summary>
        public void Clear() { }
    }

    /// <summary>
    /// Every value is only stored and nothing is projected, whereas Unity projects the material
    /// onto the scene within this frustum.
    /// </summary>
    public sealed class Projector : Behaviour
    {
        [SerializeField] bool m_Orthographic;
        [SerializeField] float m_OrthographicSize = 10f, m_AspectRatio = 1f, m_NearClipPlane = 0.1f, m_FarClipPlane = 100f;
        [SerializeField] int m_IgnoreLayers;
        [SerializeField] Material m_Material;

        public bool orthographic { get => m_Orthographic; set => m_Orthographic = value; }
        public float orthographicSize { get => m_OrthographicSize; set => m_OrthographicSize = value; }
        public float aspectRatio { get => m_AspectRatio; set => m_AspectRatio = value; }
        public float nearClipPlane { get => m_NearClipPlane; set => m_NearClipPlane = value; }
        public float farClipPlane { get => m_FarClipPlane; set => m_FarClipPlane = value; }
        public int ignoreLayers { get => m_IgnoreLayers; set => m_IgnoreLayers = value; }
        public Material material { get => m_Material; set => m_Material = value; }
    }
}
