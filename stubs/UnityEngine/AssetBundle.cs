// Stand-in for the Unity engine: AssetBundle reading the stand-in's JSON bundle format (prefabs, textures, shaders, materials, meshes, animator controllers, text assets), and TextAsset.
// Format: {"assets": {"<asset path>": {"type": T, ...}}}, T one of Texture2D (width, height), Shader (name), Material (shader
// name, texture path, color [r,g,b,a], floats {}), Mesh (vertices [[x,y,z]..], triangles), TextAsset (text: any JSON value, a
// string giving its contents), AnimatorController (layers, clips [{name, length, loop}]) and GameObject (object: a node {name, active,
// layer, position, rotation in Euler degrees, scale, components, children}). Components: SkinnedMeshRenderer (mesh, materials,
// bones and rootBone by transform name), MeshFilter (mesh), MeshRenderer (materials), Animator (controller), ParticleSystem
// (main {duration, loop, startLifetime, startSpeed, startSize, startDelay, maxParticles, simulationSpace}, emission
// {rateOverTime, bursts [[time, count]..]}), ParticleSystemRenderer (material, renderMode, mesh). References are asset paths in
// the same bundle, compared without case. Prefabs live under an inactive holder, so they never wake. Bytes that are not such a
// document load as null; bad content throws InvalidDataException naming the asset.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    public sealed class TextAsset : Object
    {
        /// <summary>
        /// Unity's TextAsset also offers its contents as bytes; this stub keeps only the text.
        /// </summary>
        readonly string content;
        public TextAsset(string text) { content = text ?? ""; name = ""; }
        public string text => content;
    }

    /// <summary>
    /// Unity's AssetBundle also has LoadFromFile, async loads, LoadAllAssets, GetAllAssetNames and
    /// Unload; this stub offers only LoadFromMemory and LoadAsset.
    /// </summary>
    public sealed class AssetBundle : Object
    {
        readonly Dictionary<string, JsonElement> entries = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, Object> assets = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);
        readonly HashSet<string> building = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        AssetBundle() { }

        /// <summary>Reads a bundle; null when the bytes are not a bundle document.</summary>
        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            if (binary == null) return null;
            JsonDocument document;
            try { document = JsonDocument.Parse(binary, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip }); }
            catch (JsonException) { return null; }
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("assets", out var list) || list.ValueKind != JsonValueKind.Object) return null;
            var bundle = new AssetBundle { name = "" };
            foreach (var entry in list.EnumerateObject())
            {
                if (entry.Value.ValueKind != JsonValueKind.Object || !entry.Value.TryGetProperty("type", out var type) || type.ValueKind != JsonValueKind.String) return null;
                bundle.entries[entry.Name] = entry.Value.Clone();
            }
            foreach (var path in bundle.entries.Keys) bundle.Get(path);
            return bundle;
        }

        /// <summary>The asset at the path, or null when absent or not a T.</summary>
        public T LoadAsset<T>(string name) where T : Object => LoadAsset(name, typeof(T)) as T;

        public Object LoadAsset(string name, Type type)
        {
            // Only the full asset path used as the bundle key matches here, ignoring case, whereas
            // Unity also finds an asset by its short name. A null name gives null, and a null type
            // matches any asset here, where Unity throws for either.
            if (name == null || !assets.TryGetValue(name, out var asset)) return null;
            return type == null || type.IsInstanceOfType(asset) ? asset : null;
        }

        Object Get(string path)
        {
            if (path == null) return null;
            if (assets.TryGetValue(path, out var done)) return done;
            if (!entries.TryGetValue(path, out var entry)) throw new InvalidDataException("Bundle asset reference not found: " + path);
            if (!building.Add(path)) throw new InvalidDataException("Bundle asset refers to itself: " + path);
            try
            {
                var asset = Build(path, entry);
                assets[path] = asset;
                return asset;
            }
            catch (Exception e) when (e is InvalidOperationException || e is FormatException || e is ArgumentException || e is KeyNotFoundException || e is IndexOutOfRangeException)
            {
                throw new InvalidDataException("Bad bundle asset " + path + ": " + e.Message, e);
            }
            finally { building.Remove(path); }
        }

        T Ref<T>(JsonElement value, string what) where T : Object
        {
            if (value.ValueKind == JsonValueKind.Null || value.ValueKind == JsonValueKind.Undefined) return null;
            var asset = Get(value.GetString());
            return asset as T ?? throw new InvalidDataException(what + " " + value.GetString() + " is not a " + typeof(T).Name);
        }

        Object Build(string path, JsonElement e)
        {
            string name = Str(e, "name") ?? Path.GetFileNameWithoutExtension(path);
            switch (e.GetProperty("type").GetString())
            {
                case "Texture2D":
                    return new Texture2D(Int(e, "width", 1), Int(e, "height", 1)) { name = name };
                case "Shader":
                    return Shader.Create(Str(e, "name") ?? name);
                case "Material":
                {
                    string shaderName = Str(e, "shader");
                    var material = new Material(shaderName == null ? null : FindShader(shaderName)) { name = name };
                    if (e.TryGetProperty("texture", out var texture)) material.mainTexture = Ref<Texture>(texture, "Texture");
                    if (e.TryGetProperty("color", out var color)) material.color = Col(color);
                    if (e.TryGetProperty("floats", out var floats)) foreach (var f in floats.EnumerateObject()) material.SetFloat(f.Name, f.Value.GetSingle());
                    return material;
                }
                case "Mesh":
                {
                    var mesh = new Mesh { name = name };
                    var vertices = new List<Vector3>();
                    if (e.TryGetProperty("vertices", out var v)) foreach (var p in v.EnumerateArray()) vertices.Add(Vec(p));
                    var triangles = new List<int>();
                    if (e.TryGetProperty("triangles", out var t)) foreach (var i in t.EnumerateArray()) triangles.Add(i.GetInt32());
                    if (vertices.Count > 65535) mesh.indexFormat = Rendering.IndexFormat.UInt32;
                    mesh.vertices = vertices.ToArray();
                    mesh.triangles = triangles.ToArray();
                    mesh.RecalculateNormals();
                    mesh.RecalculateBounds();
                    return mesh;
                }
                case "TextAsset":
                {
                    string text = !e.TryGetProperty("text", out var value) ? "" : value.ValueKind == JsonValueKind.String ? value.GetString() : value.GetRawText();
                    return new TextAsset(text) { name = name };
                }
                case "AnimatorController":
                {
                    var clips = new List<AnimationClip>();
                    if (e.TryGetProperty("clips", out var list))
                        foreach (var c in list.EnumerateArray()) clips.Add(new AnimationClip { name = Str(c, "name") ?? "", length = Float(c, "length", 1f), isLooping = c.TryGetProperty("loop", out var loop) && loop.GetBoolean() });
                    return new RuntimeAnimatorController { name = name, animationClips = clips.ToArray(), layerCount = Math.Max(1, Int(e, "layers", 1)) };
                }
                case "GameObject":
                {
                    var nodes = new List<(GameObject, JsonElement)>();
                    var root = Node(e.GetProperty("object"), StandIn.Engine.Prefabs, nodes);
                    foreach (var (go, node) in nodes) Components(go, node, root);
                    return root;
                }
                default:
                    throw new InvalidDataException("Unknown bundle asset type in " + path);
            }
        }

        Shader FindShader(string shaderName)
        {
            foreach (var pair in entries)
                if (pair.Value.GetProperty("type").GetString() == "Shader" && Str(pair.Value, "name") == shaderName) return (Shader)Get(pair.Key);
            return Shader.Find(shaderName) ?? Shader.Create(shaderName);
        }

        static GameObject Node(JsonElement e, Transform parent, List<(GameObject, JsonElement)> nodes)
        {
            var go = new GameObject(Str(e, "name") ?? throw new InvalidDataException("Bundle node without a name"));
            go.transform.SetParent(parent, false);
            go.SetActive(!e.TryGetProperty("active", out var active) || active.GetBoolean());
            go.layer = Int(e, "layer", 0);
            if (e.TryGetProperty("position", out var p)) go.transform.localPosition = Vec(p);
            if (e.TryGetProperty("rotation", out var r)) go.transform.localRotation = Quaternion.Euler(Vec(r));
            if (e.TryGetProperty("scale", out var s)) go.transform.localScale = Vec(s);
            nodes.Add((go, e));
            if (e.TryGetProperty("children", out var children)) foreach (var child in children.EnumerateArray()) Node(child, go.transform, nodes);
            return go;
        }

        void Components(GameObject go, JsonElement node, GameObject root)
        {
            if (!node.TryGetProperty("components", out var list)) return;
            foreach (var c in list.EnumerateArray())
            {
                switch (Str(c, "type"))
                {
                    case "SkinnedMeshRenderer":
                    {
                        var smr = go.AddComponent<SkinnedMeshRenderer>();
                        if (c.TryGetProperty("mesh", out var mesh)) smr.sharedMesh = Ref<Mesh>(mesh, "Mesh");
                        if (c.TryGetProperty("materials", out var materials)) smr.sharedMaterials = Materials(materials);
                        if (c.TryGetProperty("bones", out var bones))
                        {
                            var found = new List<Transform>();
                            foreach (var b in bones.EnumerateArray()) found.Add(Bone(root, b.GetString()));
                            smr.bones = found.ToArray();
                        }
                        if (c.TryGetProperty("rootBone", out var rootBone) && rootBone.ValueKind == JsonValueKind.String) smr.rootBone = Bone(root, rootBone.GetString());
                        break;
                    }
                    case "MeshFilter":
                        go.AddComponent<MeshFilter>().sharedMesh = c.TryGetProperty("mesh", out var filterMesh) ? Ref<Mesh>(filterMesh, "Mesh") : null;
                        break;
                    case "MeshRenderer":
                    {
                        var renderer = go.AddComponent<MeshRenderer>();
                        if (c.TryGetProperty("materials", out var materials)) renderer.sharedMaterials = Materials(materials);
                        break;
                    }
                    case "Animator":
                        go.AddComponent<Animator>().runtimeAnimatorController = c.TryGetProperty("controller", out var controller) ? Ref<RuntimeAnimatorController>(controller, "Controller") : null;
                        break;
                    case "ParticleSystem":
                        Particles(go.GetComponent<ParticleSystem>() ?? go.AddComponent<ParticleSystem>(), c);
                        break;
                    case "ParticleSystemRenderer":
                    {
                        var renderer = go.GetComponent<ParticleSystemRenderer>() ?? go.AddComponent<ParticleSystemRenderer>();
                        if (c.TryGetProperty("material", out var material)) renderer.sharedMaterial = Ref<Material>(material, "Material");
                        if (c.TryGetProperty("renderMode", out var mode)) renderer.renderMode = Enum.Parse<ParticleSystemRenderMode>(mode.GetString(), true);
                        if (c.TryGetProperty("mesh", out var mesh)) renderer.mesh = Ref<Mesh>(mesh, "Mesh");
                        break;
                    }
                    default:
                        throw new InvalidDataException("Unknown bundle component type " + Str(c, "type") + " on " + go.name);
                }
            }
            if (go.GetComponent<ParticleSystem>() && !go.GetComponent<ParticleSystemRenderer>()) go.AddComponent<ParticleSystemRenderer>();
        }

        static void Particles(ParticleSystem ps, JsonElement c)
        {
            var main = ps.main;
            if (c.TryGetProperty("main", out var m))
            {
                if (m.TryGetProperty("duration", out var v)) main.duration = v.GetSingle();
                if (m.TryGetProperty("loop", out v)) main.loop = v.GetBoolean();
                if (m.TryGetProperty("startLifetime", out v)) main.startLifetime = v.GetSingle();
                if (m.TryGetProperty("startSpeed", out v)) main.startSpeed = v.GetSingle();
                if (m.TryGetProperty("startSize", out v)) main.startSize = v.GetSingle();
                if (m.TryGetProperty("startDelay", out v)) main.startDelay = v.GetSingle();
                if (m.TryGetProperty("maxParticles", out v)) main.maxParticles = v.GetInt32();
                if (m.TryGetProperty("simulationSpace", out v)) main.simulationSpace = Enum.Parse<ParticleSystemSimulationSpace>(v.GetString(), true);
            }
            var emission = ps.emission;
            if (c.TryGetProperty("emission", out var em))
            {
                if (em.TryGetProperty("rateOverTime", out var v)) emission.rateOverTime = v.GetSingle();
                if (em.TryGetProperty("bursts", out v))
                {
                    var bursts = new List<ParticleSystem.Burst>();
                    foreach (var b in v.EnumerateArray()) bursts.Add(new ParticleSystem.Burst(b[0].GetSingle(), (short)b[1].GetSingle()));
                    emission.SetBursts(bursts.ToArray());
                }
            }
        }

        Material[] Materials(JsonElement list)
        {
            var result = new List<Material>();
            foreach (var m in list.EnumerateArray()) result.Add(Ref<Material>(m, "Material"));
            return result.ToArray();
        }

        static Transform Bone(GameObject root, string name)
        {
            if (name == null) return null;
            foreach (var t in root.GetComponentsInChildren<Transform>(true)) if (t.name == name) return t;
            throw new InvalidDataException("Bone " + name + " not found in prefab " + root.name);
        }

        static string Str(JsonElement e, string key) => e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        static int Int(JsonElement e, string key, int fallback) => e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : fallback;
        static float Float(JsonElement e, string key, float fallback) => e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetSingle() : fallback;
        static Vector3 Vec(JsonElement a) => new Vector3(a[0].GetSingle(), a[1].GetSingle(), a[2].GetSingle());
        static Color Col(JsonElement a) => new Color(a[0].GetSingle(), a[1].GetSingle(), a[2].GetSingle(), a.GetArrayLength() > 3 ? a[3].GetSingle() : 1f);
    }
}
