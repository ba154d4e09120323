/*
 * Builds short-lived 3D effect objects: tinted spheres with rings, beam cylinders, a ground mist
 * projector and an animated ultimate avatar. Each builder creates its own materials and registers
 * them on a SennaSpatialMaterials component. That component records their starting colours in
 * Start, fades their alpha over an optional duration, and destroys them along with the object.
 * SennaUltimateTiming scrubs the avatar's animators by hand and removes the assembly after 1.4
 * seconds. SennaGroundMist reprojects the mist material straight down around its body every frame.
 */
using RoR2;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace SennaRelicCannon
{
    internal static class SennaSpatialVfx
    {
        /// <summary>Effect material with vertex colour ignored, unit boost and the given alpha.</summary>
        internal static Material Material(string skin, string texture, float alpha)
        {
            Material m = SennaEffects.Material(skin, texture);
            m.SetFloat("_IgnoreVertexColor", 1f);
            m.SetFloat("_Boost", 1f);
            // Callers then overwrite _Color with the skin tint, keeping this alpha.
            m.SetColor("_Color", new Color(1f, 1f, 1f, alpha));
            return m;
        }

        /// <summary>Translucent sphere with three great-circle rings.</summary>
        internal static GameObject Sphere(Transform parent, string skin, string texture, float radius, float alpha, float lifetime = 0f)
        {
            GameObject root = new GameObject("Senna3DSphere");
            root.transform.SetParent(parent, false);
            SennaSpatialMaterials spatial = root.AddComponent<SennaSpatialMaterials>();
            // A lifetime of zero or less means no fade and no self-destruction; the caller must
            // remove the sphere.
            spatial.duration = lifetime;
            GameObject shell = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // The collider is removed immediately so the visual shell never collides in the frame
            // it is built.
            Object.DestroyImmediate(shell.GetComponent<Collider>());
            shell.transform.SetParent(root.transform, false);
            // Unity's sphere primitive has a diameter of 1, so the scale is twice the radius.
            shell.transform.localScale = Vector3.one * radius * 2f;
            Material m = Material(skin, texture, alpha);
            spatial.materials.Add(m);
            m.SetColor("_Color", SennaEffects.Tint(skin) * new Color(1f, 1f, 1f, alpha));
            MeshRenderer renderer = shell.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = m;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            m.SetFloat("_DstBlend", 10f);
            // The W and WRoot textures get two inner shells, at 85% and 60% of the radius. Each
            // uses the other texture at 60% alpha, for example 0.2 becoming 0.12. Each also
            // scrolls horizontally in proportion to its size.
            if (texture == "W" || texture == "WRoot")
            {
                foreach (float scale in new[] { 0.85f, 0.6f })
                {
                    GameObject layer = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                    Object.DestroyImmediate(layer.GetComponent<Collider>());
                    layer.transform.SetParent(root.transform, false);
                    layer.transform.localScale = Vector3.one * radius * 2f * scale;
                    Material lm = Material(skin, texture == "W" ? "WRoot" : "W", alpha * 0.6f);
                    spatial.materials.Add(lm);
                    lm.SetColor("_Color", SennaEffects.Tint(skin) * new Color(1f, 1f, 1f, alpha * 0.6f));
                    lm.SetVector("_Scroll", new Vector4(0.12f * scale, -0.08f, 0f, 0f));
                    layer.GetComponent<MeshRenderer>().sharedMaterial = lm;
                    layer.GetComponent<MeshRenderer>().shadowCastingMode = ShadowCastingMode.Off;
                }
            }
            // Three rings lie in the planes normal to each local axis.
            Vector3[] axes = { Vector3.right, Vector3.up, Vector3.forward };
            foreach (Vector3 axis in axes)
            {
                LineRenderer ring = new GameObject("GreatCircle").AddComponent<LineRenderer>();
                ring.transform.SetParent(root.transform, false);
                ring.useWorldSpace = false;
                ring.loop = true;
                ring.positionCount = 64;
                // Width grows with radius but never drops below 0.025; radius 5 gives 0.04.
                ring.widthMultiplier = Mathf.Max(0.025f, radius * 0.008f);
                // Ring alpha is triple the shell's, capped at 0.4: 0.1 gives 0.3, and 0.2 gives
                // 0.4.
                Material lm = Material(skin, texture, Mathf.Min(0.4f, alpha * 3f));
                spatial.materials.Add(lm);
                ring.sharedMaterial = lm;
                // The white texture makes the ring a flat tint.
                lm.mainTexture = Texture2D.whiteTexture;
                lm.SetColor("_Color", SennaEffects.Tint(skin) * new Color(1f, 1f, 1f, Mathf.Min(0.4f, alpha * 3f)));
                ring.startColor = ring.endColor = SennaEffects.Tint(skin);
                // Rotates the circle drawn in the XZ plane into the plane whose normal is this
                // axis.
                Quaternion rotation = Quaternion.FromToRotation(Vector3.up, axis);
                for (int i = 0; i < 64; i++)
                {
                    // 64 points spaced PI/32 apart cover a full circle; loop closes the last
                    // segment.
                    float a = i * Mathf.PI / 32f;
                    ring.SetPosition(i, rotation * new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * radius);
                }
            }
            return root;
        }

        /// <summary>Cylinder beam volume between two points; the ultimate adds a thin inner core.</summary>
        internal static void Beam(Transform parent, string skin, Vector3 start, Vector3 end, float width, float lifetime, bool charge = false)
        {
            Vector3 delta = end - start;
            // Near-zero spans are skipped, so nothing is created and no direction is derived from
            // a zero vector.
            if (delta.sqrMagnitude < .001f) return;
            GameObject root = new GameObject(charge ? "SennaChargeVolume" : "SennaUltimateVolume");
            root.transform.SetParent(parent, false);
            // The cylinder's axis is local Y, so it is centred on the midpoint and turned to point
            // along the span.
            root.transform.SetPositionAndRotation((start + end) * .5f, Quaternion.FromToRotation(Vector3.up, delta.normalized));
            SennaSpatialMaterials spatial = root.AddComponent<SennaSpatialMaterials>();
            spatial.duration = lifetime;
            // A charge beam has one shell; otherwise an outer shell is joined by a core at 12% of
            // the width.
            foreach (float thickness in charge ? new[] { 1f } : new[] { 1f, .12f })
            {
                GameObject shell = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                Object.DestroyImmediate(shell.GetComponent<Collider>());
                shell.transform.SetParent(root.transform, false);
                // Unity's cylinder is 2 units tall with a diameter of 1, so Y is half the length
                // and X and Z are the width.
                shell.transform.localScale = new Vector3(width * thickness, delta.magnitude * .5f, width * thickness);
                Material beam = !charge && thickness == 1f ? SennaParticles.OriginalMaterial(skin, "Senna_R_centerBeam", skin == "Base" ? "BackMatTrail" : "Erode_trail1") : Material(skin, charge ? "RGround" : "R", charge ? .035f : .350f);
                // The outer beam keeps its source colour at 18% alpha; the other shells take the
                // skin tint with the alpha set above (0.035 for charge, 0.35 for the core).
                beam.SetColor("_Color", !charge && thickness == 1f ? beam.GetColor("_Color") * new Color(1f, 1f, 1f, .18f) : SennaEffects.Tint(skin) * new Color(1f, 1f, 1f, beam.GetColor("_Color").a));
                spatial.materials.Add(beam);
                Renderer renderer = shell.GetComponent<Renderer>();
                renderer.sharedMaterial = beam;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
            }
        }

        internal static void GroundMist(GameObject root, CharacterBody body, string skin)
        {
            // Only wires the fields; the projector and material are built in the component's
            // Start.
            SennaGroundMist mist = root.AddComponent<SennaGroundMist>();
            mist.body = body;
            mist.skin = skin;
        }

        internal static GameObject UltimateAssembly(Transform parent, CharacterBody body, string skin, Vector3 origin, Vector3 direction)
        {
            GameObject root = new GameObject("SennaUltimateAssembly");
            root.transform.SetParent(parent, false);
            Vector3 horizontal = new Vector3(direction.x, 0f, direction.z);
            // Only the horizontal part of the direction is used; when that is nearly zero, the
            // body's facing, or world forward without one, is used instead.
            if (horizontal.sqrMagnitude < .001f) horizontal = body.characterDirection ? body.characterDirection.forward : Vector3.forward;
            root.transform.SetPositionAndRotation(origin, Util.QuaternionSafeLookRotation(horizontal));
            // The avatar is scaled to match the skin prefab's X scale.
            float scale = SennaSurvivor.Load<GameObject>($"Assets/SennaSurvivor/{skin}.prefab").transform.localScale.x;
            var avatar = Object.Instantiate(SennaSurvivor.Load<GameObject>($"Assets/SennaSurvivor/RAvatar{skin}.prefab"), root.transform);
            avatar.transform.localScale = Vector3.one * scale;
            avatar.transform.localPosition = skin == "TrueDamage" ? new Vector3(-.13f, 1.65f, 0f) * scale : Vector3.up * (.5f * scale);
            avatar.transform.localRotation = Quaternion.Euler(0f, skin == "Base" ? 180 : 0, 0f);
            SennaSpatialMaterials assembly = root.AddComponent<SennaSpatialMaterials>();
            foreach (Renderer renderer in avatar.GetComponentsInChildren<Renderer>())
            {
                // Each avatar renderer gets a fresh R-texture material at 0.75 alpha that keeps
                // its own texture; the assembly has no duration, so these never fade.
                Material material = Material(skin, "R", .75f);
                material.mainTexture = renderer.sharedMaterial.mainTexture;
                renderer.sharedMaterial = material;
                assembly.materials.Add(material);
            }
            SennaParticles.AddUltimateRig(skin, root.transform, scale);
            // Collected after the rig is added, so the rig's animators are driven as well.
            root.AddComponent<SennaUltimateTiming>().animators = root.GetComponentsInChildren<Animator>();
            return root;
        }
    }

    internal sealed class SennaSpatialMaterials : MonoBehaviour
    {
        internal readonly System.Collections.Generic.List<Material> materials = new System.Collections.Generic.List<Material>();
        internal float duration;
        private float age;
        private Color[] colors;

        /// <summary>
        /// Runs before the first Update, after the builders have set final colours, so fades start
        /// from those colours.
        /// </summary>
        private void Start() => colors = materials.Select(m => m.GetColor("_Color")).ToArray();

        private void Update()
        {
            if (duration <= 0f) return;
            age += Time.deltaTime;
            // The alpha scales linearly to zero: with a duration of 2, at age 1 every colour has
            // half its starting alpha.
            for (int i = 0; i < materials.Count; i++) materials[i].SetColor("_Color", colors[i] * new Color(1f, 1f, 1f, 1f - Mathf.Clamp01(age / duration)));
            if (age >= duration) Destroy(gameObject);
        }

        /// <summary>
        /// The component owns its registered materials and destroys them with the object.
        /// </summary>
        private void OnDestroy() { foreach (Material m in materials) if (m) Destroy(m); }
    }

    internal sealed class SennaUltimateTiming : MonoBehaviour
    {
        internal Animator[] animators;
        private float age;

        private void Start()
        {
            foreach (Animator animator in animators)
            {
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                animator.Rebind();
                animator.Update(0f);
            }
        }

        private void Update()
        {
            age += Time.deltaTime;
            const float sourceDuration = 1.148f;
            foreach (Animator animator in animators)
            {
                // Speed is held at zero and normalized time is set from age, so the clip plays
                // over 1.148 seconds and then holds its last frame.
                animator.speed = 0f;
                animator.Play(0, 0, Mathf.Clamp01(age / sourceDuration));
                animator.Update(0f);
            }
            foreach (Renderer renderer in GetComponentsInChildren<Renderer>())
            {
                // Reading the existing block first keeps other per-renderer overrides while
                // _ManualAge advances over 1.4 seconds.
                MaterialPropertyBlock properties = new MaterialPropertyBlock();
                renderer.GetPropertyBlock(properties);
                properties.SetFloat("_ManualAge", Mathf.Clamp01(age / 1.4f));
                properties.SetFloat("_IgnoreVertexColor", 1f);
                renderer.SetPropertyBlock(properties);
            }
            if (age >= 1.4f) Destroy(gameObject);
        }
    }

    /// <summary>Projects the mist area material onto the world around the body.</summary>
    internal sealed class SennaGroundMist : MonoBehaviour
    {
        internal CharacterBody body;
        internal string skin;
        private Material material;
        private Projector projector;

        private void Start()
        {
            material = SennaParticles.OriginalMaterial(skin, "Senna_E_mistArea", skin == "Base" ? "areaMistIn" : "Ground_");
            Shader shader = SennaSurvivor.Load<Shader>("Assets/SennaEffects/SennaGroundMist.shader");
            material.shader = shader;
            material.SetColor("_RimColor", skin == "Base" ? new Color(.25f, .8f, .65f, .3f) : new Color(.02f, 1f, .79f, .3f));
            projector = gameObject.AddComponent<Projector>();
            projector.orthographic = true;
            // The orthographic size matches the mist radius, and only the world layer receives the
            // projection.
            projector.orthographicSize = Rules.MistRadius;
            projector.aspectRatio = 1f;
            projector.nearClipPlane = .1f;
            projector.farClipPlane = 30f;
            projector.ignoreLayers = ~LayerIndex.world.mask;
            projector.material = material;
        }

        private void LateUpdate()
        {
            if (!body || !material) return;
            // Placed 12 units above the feet and pointed straight down; the 30-unit far plane
            // reaches 18 units below the feet.
            transform.SetPositionAndRotation(body.footPosition + Vector3.up * 12f, Quaternion.Euler(90f, 0f, 0f));
            // Cancel the parent's scale so the projector keeps its world size.
            Vector3 parentScale = transform.parent ? transform.parent.lossyScale : Vector3.one;
            transform.localScale = new Vector3(1f / parentScale.x, 1f / parentScale.y, 1f / parentScale.z);
            // The shader receives the body centre and mist radius each frame, so the area moves
            // with the body.
            material.SetVector("_Center", body.corePosition);
            material.SetFloat("_Radius", Rules.MistRadius);
        }

        private void OnDestroy() { if (material) Destroy(material); }
    }
}
