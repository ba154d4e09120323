// Stand-in for the Unity engine: rendering data kept as plain values (shaders, materials, property blocks, textures, sprites, meshes, mesh filters, UnityEngine.Rendering enums).
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Only Off and On exist here, while Unity also defines TwoSided and ShadowsOnly.
    /// </summary>
    public enum ShadowCastingMode { Off = 0, On = 1 }
    /// <summary>Unity's blend factor values (used as material floats).</summary>
    public enum BlendMode { One = 1, SrcAlpha = 5 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
}

namespace UnityEngine
{
    /// <summary>A shader asset known by name. Find knows the game's shaders and those created by loaded bundles.</summary>
    public sealed class Shader : Object
    {
        static readonly string[] builtIn = { "Hopoo Games/Deferred/Standard", "Hopoo Games/FX/Cloud Remap", "Hopoo Games/FX/Vertex Only", "Sprites/Default" };
        static readonly Dictionary<string, Shader> known = new Dictionary<string, Shader>(StringComparer.Ordinal);

        Shader(string name) { this.name = name; }

        /// <summary>
        /// Every shader reports support here, while Unity answers according to what the current
        /// graphics hardware can run.
        /// </summary>
        public bool isSupported => true;

        public static Shader Find(string name)
        {
            if (name == null) return null;
            if (known.TryGetValue(name, out var shader) && shader) return shader;
            if (Array.IndexOf(builtIn, name) < 0) return null;
            return known[name] = new Shader(name);
        }

        /// <summary>Stand-in only: a shader asset created by a bundle. The first shader of a name becomes the one Find returns.</summary>
        internal static Shader Create(string name)
        {
            var shader = Find(name);
            if (shader) return shader;
            shader = new Shader(name);
            if (name != null) known[name] = shader;
            return shader;
        }
    }

    /// <summary>Shader property values by name, shared by Material and MaterialPropertyBlock.</summary>
    internal sealed class PropertyTable
    {
        internal readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        internal readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        internal readonly Dictionary<string, Vector4> vectors = new Dictionary<string, Vector4>();
        internal readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();

        internal void CopyFrom(PropertyTable other)
        {
            Clear();
            if (other == null) return;
            foreach (var p in other.floats) floats[p.Key] = p.Value;
            foreach (var p in other.colors) colors[p.Key] = p.Value;
            foreach (var p in other.vectors) vectors[p.Key] = p.Value;
            foreach (var p in other.textures) textures[p.Key] = p.Value;
        }

        internal void Clear() { floats.Clear(); colors.Clear(); vectors.Clear(); textures.Clear(); }
    }

    public class Material : Object
    {
        readonly PropertyTable properties = new PropertyTable();
        readonly HashSet<string> keywords = new HashSet<string>(StringComparer.Ordinal);

        public Material(Shader shader) { this.shader = shader; name = ""; }

        public Material(Material source)
        {
            if (source is null) throw new ArgumentNullException(nameof(source));
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            properties.CopyFrom(source.properties);
            keywords.UnionWith(source.keywords);
        }

        /// <summary>Instantiate(material) gives an independent copy of the values.</summary>
        protected internal override Object CloneAsset() => new Material(this);

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = -1;
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

        /// <summary>True while the material has a shader (the stand-in's shaders have no property lists).</summary>
        public bool HasProperty(string name) => shader;

        public void SetFloat(string name, float value) => properties.floats[name] = value;
        public float GetFloat(string name) => properties.floats.TryGetValue(name, out var v) ? v : 0f;
        public void SetColor(string name, Color value) => properties.colors[name] = value;
        /// <summary>An unset "_Color" reads as white, any other unset colour as clear.</summary>
        public Color GetColor(string name) => properties.colors.TryGetValue(name, out var v) ? v : name == "_Color" ? new Color(1f, 1f, 1f, 1f) : new Color(0f, 0f, 0f, 0f);
        public void SetVector(string name, Vector4 value) => properties.vectors[name] = value;
        public void SetTexture(string name, Texture value) => properties.textures[name] = value;
        public Texture GetTexture(string name) => properties.textures.TryGetValue(name, out var v) ? v : null;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
    }

    /// <summary>Per-renderer overrides of material values.</summary>
    public sealed class MaterialPropertyBlock
    {
        internal readonly PropertyTable properties = new PropertyTable();

        public void SetFloat(string name, float value) => properties.floats[name] = value;
        public void SetColor(string name, Color value) => properties.colors[name] = value;
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum FilterMode { Bilinear = 1 }

    public class Texture : Object
    {
        protected int texelWidth, texelHeight;
        public virtual int width { get => texelWidth; set => texelWidth = value; }
        public virtual int height { get => texelHeight; set => texelHeight = value; }
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public sealed class Texture2D : Texture
    {
        static Texture2D white;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        /// <summary>
        /// The mipChain argument is ignored and no pixel storage is allocated, whereas Unity uses
        /// it to decide whether mipmap levels are created.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            texelWidth = width; texelHeight = height; format = textureFormat; name = "";
        }

        public TextureFormat format { get; private set; }

        /// <summary>A 4x4 white texture shared by everyone.</summary>
        public static Texture2D whiteTexture => white ? white : white = new Texture2D(4, 4) { name = "UnityWhite" };

        /// <summary>Reads the size from a PNG's IHDR header (no pixels are kept); false for other bytes.</summary>
        public bool LoadImage(byte[] data) => LoadImage(data, false);

        /// <summary>
        /// The markNonReadable argument is ignored, and JPEG bytes, which Unity decodes, return
        /// false here.
        /// </summary>
        public bool LoadImage(byte[] data, bool markNonReadable)
        {
            byte[] signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            if (data == null || data.Length < 24) return false;
            for (int i = 0; i < signature.Length; i++) if (data[i] != signature[i]) return false;
            if (data[12] != (byte)'I' || data[13] != (byte)'H' || data[14] != (byte)'D' || data[15] != (byte)'R') return false;
            int w = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            int h = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            if (w <= 0 || h <= 0) return false;
            texelWidth = w; texelHeight = h;
            return true;
        }
    }

    public enum SpriteMeshType { FullRect = 0, Tight = 1 }

    public sealed class Sprite : Object
    {
        Sprite() { }
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        /// <summary>
        /// The extrude and meshType arguments are ignored, while Unity uses them to build the
        /// sprite's mesh.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight)
        {
            if (texture is null) throw new ArgumentNullException(nameof(texture));
            // Unity's pivot argument is normalised; Sprite.pivot is in pixels.
            return new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, name = texture.name };
        }
    }

    public sealed class Mesh : Object
    {
        Vector3[] vertexArray = new Vector3[0], normalArray = new Vector3[0];
        Vector2[] uvArray = new Vector2[0];
        int[] triangleArray = new int[0];

        public Mesh() { name = ""; }

        public Rendering.IndexFormat indexFormat { get; set; } = Rendering.IndexFormat.UInt16;
        public Bounds bounds { get; set; }
        /// <summary>Arrays are copied in and out, as Unity does.</summary>
        public Vector3[] vertices { get => (Vector3[])vertexArray.Clone(); set => vertexArray = value == null ? new Vector3[0] : (Vector3[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])normalArray.Clone(); set => normalArray = value == null ? new Vector3[0] : (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])uvArray.Clone(); set => uvArray = value == null ? new Vector2[0] : (Vector2[])value.Clone(); }

        /// <summary>Each index must address an existing vertex and the count must be a multiple of 3 (Unity refuses the assignment otherwise).</summary>
        public int[] triangles
        {
            get => (int[])triangleArray.Clone();
            // Unity recalculates the bounding volume when triangles are assigned, but this setter
            // leaves bounds unchanged, so RecalculateBounds must be called for MeshRenderer bounds
            // to follow new geometry.
            set
            {
                value ??= new int[0];
                if (value.Length % 3 != 0) throw new ArgumentException("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3.");
                int limit = indexFormat == Rendering.IndexFormat.UInt16 ? 65536 : int.MaxValue;
                foreach (int index in value)
                    if (index < 0 || index >= vertexArray.Length || index >= limit)
                        throw new ArgumentException("Failed setting triangles. Some indices are referencing out of bounds vertices. IndexCount: " + value.Length + ", VertexCount: " + vertexArray.Length);
                triangleArray = (int[])value.Clone();
            }
        }

        public void RecalculateBounds()
        {
            if (vertexArray.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            var b = new Bounds(vertexArray[0], Vector3.zero);
            foreach (var v in vertexArray) b.Encapsulate(v);
            bounds = b;
        }

        /// <summary>Area-weighted face normals summed per vertex and normalised (vertices in no triangle get up).</summary>
        public void RecalculateNormals()
        {
            var sums = new Vector3[vertexArray.Length];
            for (int i = 0; i + 2 < triangleArray.Length; i += 3)
            {
                int a = triangleArray[i], b = triangleArray[i + 1], c = triangleArray[i + 2];
                // Unity's winding is clockwise for front faces in a left-handed frame.
                Vector3 n = Vector3.Cross(vertexArray[b] - vertexArray[a], vertexArray[c] - vertexArray[a]);
                sums[a] += n; sums[b] += n; sums[c] += n;
            }
            for (int i = 0; i < sums.Length; i++) sums[i] = sums[i].sqrMagnitude > 0f ? sums[i].normalized : Vector3.up;
            normalArray = sums;
        }

        /// <summary>Instantiate(mesh) gives an independent copy (arrays duplicated).</summary>
        protected internal override Object CloneAsset() => new Mesh
        {
            name = name,
            indexFormat = indexFormat,
            bounds = bounds,
            vertexArray = (Vector3[])vertexArray.Clone(),
            normalArray = (Vector3[])normalArray.Clone(),
            uvArray = (Vector2[])uvArray.Clone(),
            triangleArray = (int[])triangleArray.Clone(),
        };
    }

    public sealed class MeshFilter : Component
    {
        [SerializeField] Mesh m_Mesh;
        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }
    }
}
