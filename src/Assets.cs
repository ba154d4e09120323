/*
 * Loads the mod's resources from streams embedded in the assembly instead of an AssetBundle. It
 * decodes PNG textures, builds an icon sprite, and reads the cannon display model from a custom
 * binary mesh file. From that model it derives a pickup copy, and it also creates empty effect
 * prefabs registered with R2API and a looping particle mist. Every prefab built here is parented
 * under one lazily created GameObject that is inactive and kept across scene loads, so its
 * children stay dormant until copied elsewhere. The mist material is built on the first Mist call
 * and cached in a static field that later mists share. Pickup expects a root whose first child is
 * the model, which is the layout OriginalCannon produces.
 */
using RoR2;
using R2API;
using System.IO;
using UnityEngine;

namespace SennaRelicCannon
{
    /// <summary>Runtime resources. No AssetBundle needed.</summary>
    internal static class Assets
    {
        /// <summary>Embedded asset stream by file name.</summary>
        internal static Stream Resource(string name) =>
            typeof(Plugin).Assembly.GetManifestResourceStream("SennaRelicCannon." + name)
                ?? throw new FileNotFoundException(name);

        /// <summary>
        /// Created on first access to Storage; Unity's overloaded bool check also rebuilds it if
        /// the object has been destroyed.
        /// </summary>
        private static GameObject storage;
        /// <summary>
        /// Shared by every mist particle system; built by the first Mist call and reused afterward.
        /// </summary>
        private static Material mistMaterial;

        /// <summary>Hidden master; instantiate copies with Storage as parent.</summary>
        internal static Transform Storage
        {
            get
            {
                if (!storage)
                {
                    storage = new GameObject("SennaRelicCannon_Prefabs");
                    // An inactive parent keeps every child inactive in the hierarchy, so prefab
                    // components under it do not run.
                    storage.SetActive(false);
                    // Kept across scene loads so the prefabs parented here are not destroyed on a
                    // scene change.
                    Object.DontDestroyOnLoad(storage);
                }
                return storage.transform;
            }
        }

        /// <summary>
        /// Reads the whole stream into memory because Texture2D.LoadImage takes a byte array, and
        /// LoadImage resizes the texture to the decoded image. Undecodable data makes LoadImage
        /// return false, which becomes an InvalidDataException naming the resource.
        /// </summary>
        private static Texture2D Texture(string name)
        {
            using Stream stream = Resource(name);
            using MemoryStream bytes = new();
            stream.CopyTo(bytes);
            Texture2D texture = new(2, 2, TextureFormat.RGBA32, false);
            if (!texture.LoadImage(bytes.ToArray())) throw new InvalidDataException(name);
            // Clamp stops UVs at the borders from wrapping onto the opposite edge.
            texture.wrapMode = TextureWrapMode.Clamp;
            return texture;
        }

        /// <summary>
        /// The sprite covers the whole texture with a centred pivot at 100 pixels per unit. For
        /// example, a 256x256 image gives a 2.56-unit sprite. FullRect skips tight mesh generation.
        /// </summary>
        internal static Sprite Icon(string resource = "Icon.png")
        {
            Texture2D texture = Texture(resource);
            return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height),
                Vector2.one * 0.5f, 100, 0, SpriteMeshType.FullRect);
        }

        /// <summary>
        /// The file layout is a 4-byte tag, then vertex and index counts, then eight floats per
        /// vertex (position, normal, UV), then 32-bit indices. BinaryReader reads all of these
        /// little-endian.
        /// </summary>
        internal static GameObject OriginalCannon()
        {
            using BinaryReader reader = new(Resource("Original.mesh"));
            // Any mismatch aborts before anything is allocated.
            if (reader.ReadUInt32() != 0x31435253) throw new InvalidDataException("Original mesh format");
            int vertexCount = reader.ReadInt32(), indexCount = reader.ReadInt32();
            // The caps bound allocation to 100000 vertices and 300000 indices, so a corrupt header
            // fails before large arrays are created.
            if (vertexCount <= 0 || vertexCount > 100000 || indexCount <= 0 || indexCount > 300000)
                throw new InvalidDataException("Mesh counts");
            Vector3[] vertices = new Vector3[vertexCount];
            Vector3[] normals = new Vector3[vertexCount];
            Vector2[] uvs = new Vector2[vertexCount];
            for (int i = 0; i < vertexCount; i++)
            {
                // Each read consumes four bytes in this fixed order, so reordering any of these
                // calls would misalign every later value.
                float sourceX = reader.ReadSingle(), sourceY = reader.ReadSingle(), sourceZ = reader.ReadSingle();
                vertices[i] = new Vector3(GunGeometry.X(sourceX), GunGeometry.Y(sourceY), GunGeometry.Z(sourceZ));
                // Only the normal's X is negated; Y and Z are kept as stored.
                normals[i] = new Vector3(-reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                // V is flipped: a stored 0.2 becomes 0.8.
                uvs[i] = new Vector2(reader.ReadSingle(), 1 - reader.ReadSingle());
            }
            int[] triangles = new int[indexCount];
            for (int i = 0; i < indexCount; i++) triangles[i] = reader.ReadInt32();
            // Mirroring X flips handedness, so every triangle's winding is inverted.
            for (int offset = 0; offset < indexCount; offset += 3)
            {
                // Swaps the second and third index of each triangle, so (0,1,2) becomes (0,2,1).
                int swapped = triangles[offset + 1];
                triangles[offset + 1] = triangles[offset + 2];
                triangles[offset + 2] = swapped;
            }
            // The UInt32 index format lets the mesh exceed 65535 vertices, which the 100000 cap
            // allows.
            Mesh mesh = new() { name = "Senna_Base_OriginalGun", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            mesh.vertices = vertices;
            mesh.normals = normals;
            mesh.uv = uvs;
            mesh.triangles = triangles;
            mesh.RecalculateBounds();

            // The material needs the game's deferred standard shader, so the method throws if that
            // shader is not found.
            Shader shader = Shader.Find("Hopoo Games/Deferred/Standard");
            if (!shader) throw new System.InvalidOperationException("No texture shader available");
            Material material = new(shader)
            {
                name = "Senna_Base_OriginalGun_Texture",
                mainTexture = Texture("Original.png")
            };
            // Each property is set only if the shader exposes it. The main texture doubles as
            // emission at power 0.35, which adds a faint glow.
            if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);
            if (material.HasProperty("_EmTex")) material.SetTexture("_EmTex", material.mainTexture);
            if (material.HasProperty("_EmColor")) material.SetColor("_EmColor", Color.white);
            if (material.HasProperty("_EmPower")) material.SetFloat("_EmPower", 0.35f);
            GameObject root = new("Senna_Base_OriginalRelicCannon");
            // Kept under Storage so the root stays inactive and persists across scenes.
            root.transform.SetParent(Storage, false);
            GameObject child = new("OriginalGunMesh");
            child.transform.SetParent(root.transform, false);
            child.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = child.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            // One RendererInfo hands the mesh renderer to the character model with shadows off and
            // hiding on death. The empty hideOnDeathObjects array keeps that field non-null.
            ItemDisplay display = root.AddComponent<ItemDisplay>();
            display.rendererInfos = new[] { new CharacterModel.RendererInfo { renderer = renderer, defaultMaterial = material, defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off, hideOnDeath = true } };
            display.hideOnDeathObjects = new GameObject[0];
            return root;
        }

        /// <summary>Pickup: a copy of the original, its model lowered, pushed back and scaled down.</summary>
        internal static GameObject Pickup(GameObject original)
        {
            // The copy is created under Storage, so it is inactive like the original.
            GameObject pickup = Object.Instantiate(original, Storage);
            pickup.name = "SennaRelicCannon_Pickup";
            // GetChild(0) relies on OriginalCannon's layout, where the mesh object is the root's
            // only child. Only the model moves, and the root's transform is left unchanged.
            Transform model = pickup.transform.GetChild(0);
            model.localPosition = new Vector3(0, -0.1f, -0.8f);
            model.localScale = Vector3.one * 0.6f;
            return pickup;
        }

        /// <summary>Empty: RelicEffect picks its shape from <paramref name="soul"/>.</summary>
        internal static GameObject Effect(string name, bool soul)
        {
            GameObject effect = new(name);
            effect.transform.SetParent(Storage, false);
            effect.AddComponent<EffectComponent>();
            // Pooling is disabled because RelicEffect destroys its own GameObject when its life
            // ends.
            effect.AddComponent<VFXAttributes>().DoNotPool = true;
            effect.AddComponent<RelicEffect>().soul = soul;
            // Registering the prefab with R2API content makes it available to the game's effect
            // system.
            ContentAddition.AddEffect(effect);
            return effect;
        }

        /// <summary>Looping dark green mist under <paramref name="parent"/>.</summary>
        internal static GameObject Mist(Transform parent)
        {
            // The shader lookup tries the loaded cloud-remap shader, then the same shader by name,
            // then Sprites/Default.
            if (!mistMaterial)
            {
                Shader shader = LegacyResourcesAPI.Load<Shader>("Shaders/FX/HGCloudRemap")
                    ?? Shader.Find("Hopoo Games/FX/Cloud Remap")
                    ?? Shader.Find("Sprites/Default");
                mistMaterial = new Material(shader) { mainTexture = Texture("Mist.png") };
                mistMaterial.EnableKeyword("DISABLEREMAP");
                if (mistMaterial.HasProperty("_TintColor")) mistMaterial.SetColor("_TintColor", Color.white);
                if (mistMaterial.HasProperty("_AlphaBoost")) mistMaterial.SetFloat("_AlphaBoost", 1);
                if (mistMaterial.HasProperty("_SrcBlend")) mistMaterial.SetFloat("_SrcBlend", 5);
                if (mistMaterial.HasProperty("_DstBlend")) mistMaterial.SetFloat("_DstBlend", 10);
            }

            GameObject go = new("Senna_OriginalBlackMist");
            go.transform.SetParent(parent, false);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // Duration cannot be changed while a system plays, so the new system is stopped and
            // cleared before its modules are configured.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            // Module structs are handles onto the system, so setting fields on these locals
            // changes the system itself.
            ParticleSystem.MainModule main = ps.main;
            main.loop = true;
            main.duration = 2f;
            main.startLifetime = 1.4f;
            main.startSpeed = 0.25f;
            main.startSize = 2.2f;
            main.startColor = new Color(0.12f, 0.25f, 0.21f, 0.35f);
            // World space leaves existing puffs in place when the parent moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // At 16 per second with a 1.4 s lifetime, about 22 particles are alive at once, well
            // under the 48 cap.
            main.maxParticles = 48;

            ParticleSystem.EmissionModule emission = ps.emission;
            emission.rateOverTime = 16f;

            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = 1.5f;

            // Fresh puffs are green and fade to black.
            ParticleSystem.ColorOverLifetimeModule colorOverLifetime = ps.colorOverLifetime;
            colorOverLifetime.enabled = true;
            // Alpha rises from 0 to 0.45 at a quarter of the lifetime, then returns to 0, so puffs
            // fade in and out. This gradient multiplies the 0.35 start alpha.
            Gradient fade = new();
            fade.SetKeys(
                new[] { new GradientColorKey(new Color(0.08f, 0.2f, 0.16f), 0f),
                        new GradientColorKey(Color.black, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.45f, 0.25f), new GradientAlphaKey(0f, 1f) });
            colorOverLifetime.color = fade;

            // The shared material means every mist uses the one cached instance.
            ps.GetComponent<ParticleSystemRenderer>().sharedMaterial = mistMaterial;
            ps.Play();
            return go;
        }
    }
}
