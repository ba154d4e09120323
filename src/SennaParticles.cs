/*
 * Loads a bundle of prebuilt particle prefabs and a JSON library of per-emitter definitions, then
 * rebuilds those effects at runtime with Unity particle systems, trails and meshes. Initialize
 * must run first, because it fills the bundle, the shader, the quad mesh and the two
 * case-insensitive tables that every other member reads. Prefabs are found by the pattern
 * skin_key, and their emitters by the child name Emitter_ plus the definition's index, so the JSON
 * order and the prefab hierarchy must agree. Spawn and Stage build one-shot or looping effects and
 * report how long they last. Missile assembles a projectile model and collects its cloned
 * materials on a SennaSpatialMaterials component.
 */
using RoR2;
using UnityEngine;
using Object = UnityEngine.Object;
using System.Linq;
using System;
using System.Collections.Generic;

namespace SennaRelicCannon {
    /// <summary>
    /// All members are static and share the state set by Initialize, so calling another member
    /// first either finds no definition or dereferences a null bundle.
    /// </summary>
    static class SennaParticles {
        static AssetBundle bundle;
        /// <summary>
        /// quad is Unity's built-in quad mesh, cached by Initialize. missileWake is a bent copy of
        /// the first Base wake mesh seen; it is built once and shared by every later Base missile.
        /// </summary>
        static Mesh quad, missileWake;
        /// <summary>
        /// Returns the motion stored under skin/state, matched ignoring case, or null when there is
        /// no entry, including when the JSON had no motions array.
        /// </summary>
        internal static OriginalMotion Motion(string skin, string state) => motions.TryGetValue(skin + "/" + state, out var motion) ? motion : null;
        /// <summary>
        /// Keyed skin/key, and a later system with the same pair overwrites an earlier one.
        /// Indexing it directly, as most methods do, throws KeyNotFoundException for an unknown
        /// pair, while Spawn checks first.
        /// </summary>
        static readonly Dictionary<string, OriginalParticleSystem> definitions = new(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, OriginalMotion> motions = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Parsed from each emitter's original JSON text. Only isUniformScale is read, and any
        /// nonzero value means the X scale or size is applied to all three axes.
        /// </summary>
        [System.Serializable] sealed class MissileSettings { public int isUniformScale; }
        /// <summary>
        /// Set once by Initialize, which throws if the bundle lacks it.
        /// </summary>
        internal static Shader Shader { get; private set; }
        /// <summary>
        /// Loads the texture from the bundle on every access rather than caching it.
        /// </summary>
        internal static Texture2D SoulPattern => bundle.LoadAsset<Texture2D>("Assets/SennaParticles/e313aafd8e5dfaa3.png");
        /// <summary>
        /// Builds a W missile model under parent and returns its root. Base keeps every mesh
        /// emitter, and any other skin keeps only the one named Basic5. After assembly the model is
        /// recentred on the root and scaled to a fixed size. Throws InvalidDataException when the
        /// expected Base arms or non-Base joints are absent.
        /// </summary>
        internal static GameObject Missile(string skin, Transform parent) {
            var root = new GameObject("SennaOriginalMissile" + skin);
            root.transform.SetParent(parent, false);
            // Every material cloned below is added to this component's list, so each copy stays
            // reachable from the missile root.
            var materials = root.AddComponent<SennaSpatialMaterials>();
            var path = "Assets/SennaParticles/Systems/" + skin + "_Senna_W_Mis.prefab";
            var prefab = bundle.LoadAsset<GameObject>(path);
            // Throws KeyNotFoundException if the skin has no Senna_W_Mis definition.
            var definition = definitions[skin + "/Senna_W_Mis"];
            for (int i = 0; i < definition.emitters.Length; i += 1) {
                // The index i is kept even for skipped emitters, because prefab children are named
                // after it.
                var emitter = definition.emitters[i]; if (skin == "Base" ? !emitter.primitive.Contains("Mesh") : emitter.name != "Basic5") continue;
                var source = prefab.transform.Find("Emitter_" + i);
                var template = source.Find("ProxyTemplate");
                // With a ProxyTemplate child, the template is cloned as it is. Without one, a
                // plain object is given the particle renderer's mesh and material, so the emitter
                // shows as a single static mesh.
                var emitterRoot = template ? Object.Instantiate(template.gameObject, root.transform) : new GameObject(emitter.name);
                if (!template) { emitterRoot.transform.SetParent(root.transform, false); emitterRoot.AddComponent<MeshFilter>().sharedMesh = source.GetComponent<ParticleSystemRenderer>().mesh; emitterRoot.AddComponent<MeshRenderer>().sharedMaterial = source.GetComponent<ParticleSystemRenderer>().sharedMaterial; }
                emitterRoot.name = "OriginalW_" + emitter.name;
                emitterRoot.SetActive(true);
                // Base drops the source height, so its parts sit on the root's horizontal plane
                // before recentring.
                emitterRoot.transform.localPosition = source.localPosition; if (skin == "Base") emitterRoot.transform.localPosition = new(source.localPosition.x, 0, source.localPosition.z);
                emitterRoot.transform.localRotation = Quaternion.Euler(-emitter.rotation[0], emitter.rotation[1], -emitter.rotation[2]);
                bool uniform = JsonUtility.FromJson<MissileSettings>(emitter.original).isUniformScale != 0;
                emitterRoot.transform.localScale = uniform ? Vector3.one * emitter.scale[0] : new(emitter.scale[0], emitter.scale[1], emitter.scale[2]);
                // Arm_N is turned a further 90*(N-1) degrees about local forward, applied before
                // the stored rotation: Arm_1 keeps its rotation and Arm_3 gets 180 degrees. The
                // name must have an integer after its four-character prefix, or int.Parse throws.
                if (skin == "Base" && emitter.name.StartsWith("Arm_")) emitterRoot.transform.localRotation = Quaternion.AngleAxis(90 * (int.Parse(emitter.name.Substring(4)) - 1), Vector3.forward) * emitterRoot.transform.localRotation;
                if (skin == "Base" && emitter.name.StartsWith("Wake_")) {
                    // Built only once, so later Base missiles reuse this mesh even if their own
                    // wake mesh differs.
                    if (!missileWake) {
                        var original = emitterRoot.GetComponent<MeshFilter>().sharedMesh;
                        missileWake = Object.Instantiate(original); missileWake.name = "SennaNativeWakeVolume";
                        var vertices = original.vertices; var bounds = original.bounds;
                        // Wraps the flat wake around the Z axis: X across the bounds becomes an
                        // angle from -pi to pi, and Y shifts the radius. A vertex at the centre X
                        // gets angle 0 and lands at (0, r, z). One at the right edge gets pi and
                        // lands at (0, -r, z), where it meets the left edge, closing the strip
                        // into a tube whose radius is about 0.8 of the half-width.
                        for (int j = 0; j < vertices.Length; j += 1) { var v = vertices[j]; float angle = (v.x - bounds.center.x) / bounds.extents.x * Mathf.PI, radius = bounds.extents.x * 0.8f + (v.y - bounds.center.y) * 0.3f; vertices[j] = new(Mathf.Sin(angle) * radius, Mathf.Cos(angle) * radius, v.z); }
                        missileWake.vertices = vertices; missileWake.RecalculateNormals(); missileWake.RecalculateBounds();
                    }
                    emitterRoot.GetComponent<MeshFilter>().sharedMesh = missileWake;
                }
                // Animated parts are posed at 40 percent through their first state, and Update(0)
                // applies that pose at once without advancing time.
                foreach (var animator in emitterRoot.GetComponentsInChildren<Animator>()) if (animator.runtimeAnimatorController) { animator.enabled = true; animator.Rebind(); animator.Play(0, 0, 0.4f); animator.Update(0); }
                foreach (var renderer in emitterRoot.GetComponentsInChildren<Renderer>(true)) {
                    // TrueDamage hides every copied renderer, so its visible parts come from the
                    // trails and sprites added further down.
                    if (skin == "TrueDamage") { renderer.enabled = false; continue; }
                    // Each renderer gets its own material copy, so per-missile values never touch
                    // the bundle asset. Emitters with an animation ignore vertex colour, and
                    // _ManualAge is fixed at 0.4, matching the animator pose above.
                    renderer.gameObject.SetActive(true); var material = new Material(renderer.sharedMaterial); materials.materials.Add(material); renderer.sharedMaterial = material; material.SetFloat("_IgnoreVertexColor", string.IsNullOrEmpty(emitter.animation) ? 0 : 1); material.SetFloat("_ManualAge", 0.4f);
                }
            }
            var motion = root.AddComponent<SennaMissileMotion>();
            // Base only: one Part for each direct child whose subtree has an Animator, paired with
            // its definition through the OriginalW_ name set above. Single throws if no emitter,
            // or more than one, maps to that name.
            motion.parts = skin != "Base" ? Array.Empty<SennaMissileMotion.Part>() : root.transform.Cast<Transform>().Where(t => t.GetComponentInChildren<Animator>()).Select(t => new SennaMissileMotion.Part { definition = definition.emitters.Single(e => "OriginalW_" + e.name == t.name), renderers = t.GetComponentsInChildren<Renderer>(), animator = t.GetComponentInChildren<Animator>(), root = t, baseScale = t.localScale }).ToArray();
            motion.prewarm = skin == "Base" ? 0.4f : 0;
            motion.rotatingRig = skin == "TrueDamage" ? root.transform.Find("OriginalW_Basic5") : null;
            // All four skinned arms must be present and active, because GetComponentsInChildren
            // skips inactive objects here.
            if (skin == "Base" && root.GetComponentsInChildren<SkinnedMeshRenderer>().Length != 4) throw new System.IO.InvalidDataException("Original W requires four visible wraith arms");
            if (skin == "Base") {
                // Bounds are measured before any particle system or trail exists. The loop assumes
                // every non-skinned renderer has a MeshFilter.
                var renderers = root.GetComponentsInChildren<Renderer>();
                if (renderers.Length == 0) throw new System.IO.InvalidDataException("Original W wraith meshes missing");
                var points = new System.Collections.Generic.List<Vector3>();
                foreach (var renderer in renderers) {
                    // Skinned renderers supply their own local bounds, and others use their mesh's
                    // bounds. For each corner, bit 0 of c picks the X sign, bit 1 the Y sign and
                    // bit 2 the Z sign.
                    var b = renderer is SkinnedMeshRenderer s ? s.localBounds : renderer.GetComponent<MeshFilter>().sharedMesh.bounds;
                    // Transform all eight local-bound corners.
                    for (int c = 0; c < 8; c += 1) points.Add(root.transform.InverseTransformPoint(renderer.transform.TransformPoint(b.center + Vector3.Scale(b.extents, new((c & 1) == 0 ? -1 : 1, (c & 2) == 0 ? -1 : 1, (c & 4) == 0 ? -1 : 1)))));
                }
                // Starts from the first corner rather than the origin, so an off-centre model is
                // not pulled toward zero.
                var missileBounds = new Bounds(points[0], Vector3.zero); foreach (var point in points) missileBounds.Encapsulate(point);
                var missileCenter = missileBounds.center;
                foreach (Transform child in root.transform) child.localPosition -= missileCenter;
                // Scales the model so the larger of its X and Y sizes becomes 1.8: a box 3.6 by 2
                // gives a root scale of 0.5. The 0.01 floor keeps a degenerate box from dividing
                // by zero.
                root.transform.localScale = Vector3.one * (1.8f / Mathf.Max(0.01f, Mathf.Max(missileBounds.size.x, missileBounds.size.y)));
                for (int i = 0; i < definition.emitters.Length; i += 1) {
                    // Second pass, over mesh emitters without an animation. Each of their
                    // MeshRenderers is replaced by a particle system that draws the same mesh,
                    // driven by that emitter's particle settings.
                    var emitter = definition.emitters[i]; if (!emitter.primitive.Contains("Mesh") || !string.IsNullOrEmpty(emitter.animation)) continue;
                    foreach (var arm in root.transform.Find("OriginalW_" + emitter.name).GetComponentsInChildren<MeshRenderer>()) {
                        // The prefab's Emitter_i system is cloned onto the arm with an identity
                        // local transform. The settings below give its particles unit size and
                        // zero rotation in the arm's own space.
                        var piece = Object.Instantiate(prefab.transform.Find("Emitter_" + i).gameObject, arm.transform, false);
                        piece.transform.localPosition = Vector3.zero;
                        piece.transform.localRotation = Quaternion.identity;
                        piece.transform.localScale = Vector3.one;
                        // Cleared and stopped first, since Unity accepts a duration change only on
                        // a stopped system, and the system restarts from nothing.
                        var particles = piece.GetComponent<ParticleSystem>(); particles.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                        var material = new Material(arm.sharedMaterial); materials.materials.Add(material);
                        // _ManualAge is -1 here, unlike the 0.4 given to the static renderers.
                        material.SetFloat("_IgnoreVertexColor", 0); material.SetFloat("_ManualAge", -1);
                        var pieceRenderer = piece.GetComponent<ParticleSystemRenderer>(); pieceRenderer.sharedMaterial = material;
                        pieceRenderer.mesh = arm.GetComponent<MeshFilter>().sharedMesh; pieceRenderer.alignment = ParticleSystemRenderSpace.Local;
                        var main = particles.main; main.loop = true; main.duration = 2; main.scalingMode = ParticleSystemScalingMode.Hierarchy; main.startSizeX = 1; main.startSizeY = 1; main.startSizeZ = 1; main.startRotationX = 0; main.startRotationY = 0; main.startRotationZ = 0;
                        // Unless the emitter is flagged single, its bursts are replaced by one
                        // burst of one particle at time 0 of each two-second loop.
                        if (!emitter.single) particles.emission.SetBursts(new ParticleSystem.Burst[] { new(0, 1) });
                        // The mesh is hidden at once, while Destroy removes only the MeshRenderer
                        // component at frame end, keeping the transform that now parents the
                        // system. Simulate restarts the system and advances it by 0.4 seconds or
                        // half the emitter's life, whichever is less: a life of 0.6 gives 0.3.
                        arm.enabled = false; particles.Simulate(Mathf.Min(0.4f, emitter.life * 0.5f), false, true); particles.Play(false);
                        Object.Destroy(arm);
                    }
                }
                // Added after measuring, so these trails play no part in the bounds above.
                AddMissileTrail(root.transform, skin, "Senna_W_Mis", "Trail_Flat_Blend", 1.1f, materials);
                AddMissileTrail(root.transform, skin, "Senna_W_Mis", "Trail_Flat_Add", 0.9f, materials);
            } else {
                // Non-Base skins: finds descendants whose name before the first dot is joint1,
                // joint2 or joint3. Exactly three must exist, or InvalidDataException is thrown.
                var joints = root.GetComponentsInChildren<Transform>().Where(t => new[] { "joint1", "joint2", "joint3" }.Contains(t.name.Split('.')[0])).ToArray();
                if (joints.Length != 3) throw new System.IO.InvalidDataException("Original TD W requires its three child-emitter joints");
                // The joints' centroid and their largest distance from it are taken in root space.
                // Recentring the children moves the joints with them, and the scale maps that
                // radius to about 0.675: a radius of 0.3 gives a root scale of 2.25.
                var center = joints.Select(j => root.transform.InverseTransformPoint(j.position)).Aggregate(Vector3.zero, (a, b) => a + b) / 3;
                float radius = joints.Max(j => Vector3.Distance(root.transform.InverseTransformPoint(j.position), center));
                foreach (Transform child in root.transform) child.localPosition -= center;
                root.transform.localScale = Vector3.one * (0.67499995f / Mathf.Max(0.01f, radius));
                // Root scale is set before this loop, because AddMissileSprites counters each
                // parent's lossy scale at the moment it is called.
                foreach (var joint in joints) {
                    AddMissileTrail(joint, skin, "Senna_W_Mis_Child", "Temp_Trail1", 0.25f, materials);
                    AddMissileTrail(joint, skin, "Senna_W_Mis_Child", "Temp_Trail3", 0.35f, materials);
                    AddMissileSprites(skin, "Senna_W_Mis_Child", joint);
                }
                AddMissileSprites(skin, "Senna_W_Mis", root.transform);
                AddMissileTrail(root.transform, skin, "Senna_W_Mis", "trail", 0.7f, materials);
                AddMissileTrail(root.transform, skin, "Senna_W_Mis", "Trail2", 0.8f, materials);
            }
            // Discards any points the trails recorded while the rig was being built and moved, so
            // they start empty.
            foreach (var trail in root.GetComponentsInChildren<TrailRenderer>()) trail.Clear();
            return root;
        }
        /// <summary>
        /// Adds a TrailRenderer under parent, using a copy of the named emitter's particle material
        /// from the skin_key prefab. The emitter name must exist in that definition, since
        /// FindIndex gives -1 otherwise. The copy is registered with owned. With a 0.22 second time
        /// and a linear curve, the trail is full width at its head and zero at its tail, times
        /// width.
        /// </summary>
        static void AddMissileTrail(Transform parent, string skin, string key, string emitter, float width, SennaSpatialMaterials owned) {
            var trail = new GameObject("Original_" + emitter).AddComponent<TrailRenderer>(); trail.transform.SetParent(parent, false);
            var index = Array.FindIndex(definitions[skin + "/" + key].emitters, e => e.name == emitter);
            var prefab = bundle.LoadAsset<GameObject>("Assets/SennaParticles/Systems/" + skin + "_" + key + ".prefab");
            var material = new Material(prefab.transform.Find("Emitter_" + index).GetComponent<ParticleSystemRenderer>().sharedMaterial);
            material.SetFloat("_IgnoreVertexColor", 1); material.SetFloat("_ManualAge", 0.5f);
            owned.materials.Add(material);
            trail.sharedMaterial = material; trail.time = 0.22f; trail.widthMultiplier = width; trail.widthCurve = AnimationCurve.Linear(0, 1, 1, 0); trail.minVertexDistance = 0.015f;
        }
        /// <summary>
        /// Clones the whole skin_key prefab under parent, counter-scaled so it keeps world scale 1:
        /// under a lossy scale of 2.25 its local scale is about 0.444. Only quad emitters stay
        /// active. Each is moved to the parent's origin, made to loop in local space so it travels
        /// with the parent, and restarted.
        /// </summary>
        static void AddMissileSprites(string skin, string key, Transform parent) {
            var copy = Object.Instantiate(bundle.LoadAsset<GameObject>("Assets/SennaParticles/Systems/" + skin + "_" + key + ".prefab"), parent, false);
            var scale = parent.lossyScale; copy.transform.localScale = new(1 / scale.x, 1 / scale.y, 1 / scale.z);
            var definition = definitions[skin + "/" + key];
            for (int i = 0; i < definition.emitters.Length; i += 1) {
                var emitter = definition.emitters[i]; var target = copy.transform.Find("Emitter_" + i);
                if (!emitter.primitive.Contains("Quad")) { target.gameObject.SetActive(false); continue; }
                target.localPosition = Vector3.zero; var ps = target.GetComponent<ParticleSystem>(); ps.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                var main = ps.main; main.loop = true; main.simulationSpace = ParticleSystemSimulationSpace.Local;
                if (JsonUtility.FromJson<MissileSettings>(emitter.original).isUniformScale != 0) {
                    main.startSizeY = main.startSizeX; main.startSizeZ = main.startSizeX;
                }
                var renderer = target.GetComponent<ParticleSystemRenderer>();
                // Camera-facing quads become billboards with 3D start rotation off. Other quads
                // draw the cached quad mesh aligned to local axes, which needs Initialize to have
                // set quad.
                if (emitter.primitive.Contains("Camera")) { main.startRotation3D = false; renderer.renderMode = ParticleSystemRenderMode.Billboard; }
                else { renderer.renderMode = ParticleSystemRenderMode.Mesh; renderer.mesh = quad; renderer.alignment = ParticleSystemRenderSpace.Local; }
                ps.Play(false);
            }
        }
        /// <summary>
        /// Returns a new material from SennaSpatialVfx.Material with the named emitter's texture
        /// and constant colour applied. First throws if the definition has no emitter of that name,
        /// and colorConstant must hold at least four values, read as RGBA.
        /// </summary>
        internal static Material OriginalMaterial(string skin, string key, string emitterName) {
            var definition = definitions[skin + "/" + key]; var source = definition.emitters.First(e => e.name == emitterName);
            var material = SennaSpatialVfx.Material(skin, "E", 1); material.mainTexture = bundle.LoadAsset<Texture2D>("Assets/SennaParticles/" + source.texture + ".png");
            float[] c = source.colorConstant; material.SetColor("_Color", new(c[0], c[1], c[2], c[3])); material.SetFloat("_DstBlend", 10);
            return material;
        }
        /// <summary>
        /// Adds something only for the TrueDamage skin. Each R cast emitter whose mesh path ends in
        /// _R_cas_rig.skn, compared ignoring case, has its ProxyTemplate cloned under frame, so
        /// several matches give several rigs. The offset and the scale both grow with units, and
        /// the rig is turned 180 degrees about Y.
        /// </summary>
        internal static void AddUltimateRig(string skin, Transform frame, float units) {
            if (skin != "TrueDamage") return;
            var prefab = bundle.LoadAsset<GameObject>("Assets/SennaParticles/Systems/TrueDamage_Senna_R_Cast.prefab"); var data = definitions["TrueDamage/Senna_R_Cast"];
            for (int i = 0; i < data.emitters.Length; i += 1) {
                var emitter = data.emitters[i];
                if (emitter.meshPath == null || !emitter.meshPath.EndsWith("_R_cas_rig.skn", StringComparison.OrdinalIgnoreCase)) continue;
                var template = prefab.transform.Find("Emitter_" + i + "/ProxyTemplate");
                if (!template) throw new System.IO.InvalidDataException("Original True Damage secondary R rig missing");
                var rig = Object.Instantiate(template.gameObject, frame);
                rig.name = "OriginalTrueDamageSecondaryRig";
                // SetActive is called explicitly, because the clone copies the template's active
                // state.
                rig.transform.localPosition = new Vector3(-0.13f, 1.65f, 0.8f) * units; rig.transform.localRotation = Quaternion.Euler(0, 180, 0); rig.transform.localScale = Vector3.one * units; rig.SetActive(true);
            }
        }
        /// <summary>
        /// Must run before any other member. Copies the embedded resource into a byte array and
        /// loads it as a bundle, then loads the shader and the definition JSON, throwing
        /// InvalidDataException if any of these is missing.
        /// </summary>
        internal static void Initialize() {
            using (var stream = Assets.Resource("Particles.bundle"))
            using (var memory = new System.IO.MemoryStream()) { stream.CopyTo(memory); bundle = AssetBundle.LoadFromMemory(memory.ToArray()); }
            if (!bundle) throw new System.IO.InvalidDataException("Original Senna particle bundle failed to load");
            Shader = bundle.LoadAsset<Shader>("Assets/SennaParticles/SennaOriginalParticle.shader");
            var json = bundle.LoadAsset<TextAsset>("Assets/SennaParticles/systems.json");
            if (!json || !Shader) throw new System.IO.InvalidDataException("Original particle definitions or shader missing");
            var data = JsonUtility.FromJson<ParticleLibraryData>(json.text);
            // Duplicate skin/key pairs keep the last entry read.
            foreach (var system in data.systems) definitions[system.skin + "/" + system.key] = system;
            // The motions array is optional in the JSON, and a missing one leaves the table empty.
            foreach (var motion in data.motions ?? Array.Empty<OriginalMotion>()) motions[motion.skin + "/" + motion.state] = motion;
            // A temporary primitive supplies Unity's built-in quad mesh. The object is destroyed,
            // but the shared mesh it referenced stays usable.
            var probe = GameObject.CreatePrimitive(PrimitiveType.Quad); quad = probe.GetComponent<MeshFilter>().sharedMesh; Object.DestroyImmediate(probe);
            Plugin.Log.LogInfo("Original Senna particles loaded: " + definitions.Count + " systems, " + definitions.Values.Sum(s => s.emitters.Length) + " emitter definitions.");
        }
        /// <summary>
        /// Instantiates the skin_key prefab at start, facing along direction, reconfigures each
        /// emitter from its definition and returns the longest emitter time in seconds. Returns 0
        /// without spawning when there is no definition. Non-persistent copies destroy themselves
        /// half a second after that time, while persistent ones loop and are left for the caller to
        /// stop.
        /// </summary>
        internal static float Spawn(string skin, string key, CharacterBody body, Transform parent, Vector3 start, Vector3 direction, bool persistent = false) {
            if (!definitions.TryGetValue(skin + "/" + key, out var system)) return 0;
            var prefab = bundle.LoadAsset<GameObject>("Assets/SennaParticles/Systems/" + skin + "_" + key + ".prefab");
            if (!prefab) throw new System.IO.InvalidDataException("Original particle prefab missing: " + skin + key);
            var copy = Object.Instantiate(prefab, start, Util.QuaternionSafeLookRotation(direction), parent);
            // Cancels the parent's lossy scale so the effect keeps its prefab size: a parent
            // scaled by 2 gives the copy a local scale of 0.5.
            if (parent) { var s = parent.lossyScale; copy.transform.localScale = new(1 / s.x, 1 / s.y, 1 / s.z); }
            float life = 0; bool beam = key.Equals("Senna_R_centerBeam", StringComparison.OrdinalIgnoreCase);
            // Centre beam only: localScale is the largest absolute X scale among trail emitters
            // divided by 100, and the start sizes below are divided by it. Max throws if the beam
            // has no trail emitter.
            float localScale = beam ? system.emitters.Where(e => e.primitive.Contains("Trail")).Max(e => Mathf.Abs(e.scale[0]) * 0.01f) : 1;
            if (beam) copy.AddComponent<SennaParticleBeamTravel>().direction = direction;
            for (int i = 0; i < system.emitters.Length; i += 1) {
                var definition = system.emitters[i]; if (definition.disabled) { copy.transform.Find("Emitter_" + i).gameObject.SetActive(false); continue; }
                // Each system is stopped and cleared before it is edited, so Play at the end of
                // the loop starts it fresh.
                var t = copy.transform.Find("Emitter_" + i); var ps = t.GetComponent<ParticleSystem>(); ps.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                if (beam && !definition.primitive.Contains("Trail")) { t.gameObject.SetActive(false); continue; }
                // Inside a run, emitters for which Rules.BodyOverlay returns true are hidden.
                if (RoR2.Run.instance && Rules.BodyOverlay(definition.primitive, definition.meshPath)) { t.gameObject.SetActive(false); continue; }
                if (persistent) { var persistMain = ps.main; persistMain.loop = true; }
                // Each beam trail emitter starts at the copy's origin, simulates in world space
                // and moves along direction at 5000 times its length per second. It gets a 1.2
                // second lifetime, and its start sizes are multiplied by 16 / localScale: a
                // localScale of 0.5 gives 32 times.
                if (beam) { t.localPosition = Vector3.zero; var main = ps.main; main.simulationSpace = ParticleSystemSimulationSpace.World; main.startSizeXMultiplier *= 16 / Mathf.Max(0.01f, localScale); main.startSizeYMultiplier *= 16 / Mathf.Max(0.01f, localScale); main.startLifetime = 1.2f; var shape = ps.shape; shape.enabled = false; var velocity = ps.velocityOverLifetime; velocity.enabled = true; velocity.space = ParticleSystemSimulationSpace.World; velocity.x = direction.x * 5000; velocity.y = direction.y * 5000; velocity.z = direction.z * 5000; }
                var renderer = t.GetComponent<ParticleSystemRenderer>();
                if (definition.primitive == "VfxPrimitiveArbitraryQuad") { renderer.renderMode = ParticleSystemRenderMode.Mesh; renderer.mesh = quad; }
                if (skin == "TrueDamage" && key == "Senna_P_soul") { var sphere = ps.main; sphere.startSizeY = sphere.startSizeX; sphere.startSizeZ = sphere.startSizeX; sphere.startRotation3D = false; renderer.renderMode = ParticleSystemRenderMode.Billboard; }
                // Beam primitives draw nothing themselves and get a SennaOriginalTether, flagged
                // as soul when the key contains soul, ignoring case. Trail primitives draw only
                // per-particle world-space trails, using the particle material and tapering from
                // full width to zero.
                if (definition.primitive.Contains("Beam")) { renderer.renderMode = ParticleSystemRenderMode.None; var tether = t.gameObject.AddComponent<SennaOriginalTether>(); tether.body = body; tether.soul = key.IndexOf("soul", StringComparison.OrdinalIgnoreCase) >= 0; }
                else if (definition.primitive.Contains("Trail")) { var trails = ps.trails; trails.enabled = true; trails.mode = ParticleSystemTrailMode.PerParticle; trails.ratio = 1; trails.worldSpace = true; trails.dieWithParticles = true; trails.inheritParticleColor = true; trails.widthOverTrail = new(1, AnimationCurve.Linear(0, 1, 1, 0)); renderer.trailMaterial = renderer.sharedMaterial; renderer.renderMode = ParticleSystemRenderMode.None; }
                var template = t.Find("ProxyTemplate");
                // A ProxyTemplate child gets SennaParticleProxies, bound to the body when the
                // emitter is marked attached or its mesh path ends in Senna_Base.skn or
                // Senna_Skin01.skn.
                if (template) { var proxies = t.gameObject.AddComponent<SennaParticleProxies>(); proxies.template = template.gameObject; proxies.body = body; proxies.bindToBody = definition.attached || (definition.meshPath != null && (definition.meshPath.EndsWith("/Senna_Base.skn", StringComparison.OrdinalIgnoreCase) || definition.meshPath.EndsWith("/Senna_Skin01.skn", StringComparison.OrdinalIgnoreCase))); }
                // Emitter time is start delay plus duration, or a fixed 0.4 for the beam, plus the
                // longest start lifetime: a delay of 0.1, duration 1 and lifetime 0.5 give 1.6.
                // Only the constant part of the delay is read.
                life = Mathf.Max(life, ps.main.startDelay.constant + (beam ? 0.4f : ps.main.duration) + ps.main.startLifetime.constantMax);
                ps.Play(false);
            }
            if (!persistent) Object.Destroy(copy, life + 0.5f);
            return life;
        }
        /// <summary>
        /// Stops emission on every particle system under parent, inactive ones included, whose
        /// direct parent is an instance of skin_key, and lets live particles fade. The name must be
        /// followed by an opening parenthesis, which Unity's (Clone) suffix supplies, so stopping
        /// Senna_P_soul leaves Senna_P_soul_ready running.
        /// </summary>
        internal static void Stop(string skin, string key, Transform parent) { foreach (var ps in parent.GetComponentsInChildren<ParticleSystem>(true)) if (ps.transform.parent && ps.transform.parent.name.StartsWith(skin + "_" + key + "(", StringComparison.OrdinalIgnoreCase)) ps.Stop(false, ParticleSystemStopBehavior.StopEmitting); }
        /// <summary>
        /// Maps a gameplay stage to effects, spawns them and returns the longest time among them,
        /// or 0. R spawns only the centre beam and caps its time at 1.2 seconds, and TrueDamage
        /// spawns only Senna_P_soul for Soul. Every other TrueDamage stage returns 0 without
        /// spawning, as do SoulCollect, W, WHit, Root, Mist, EEnd and Charge for any skin.
        /// </summary>
        internal static float Stage(string skin, string stage, CharacterBody body, Transform parent, Vector3 start, Vector3 direction) {
            if (stage == "R") return Mathf.Min(1.2f, Spawn(skin, "Senna_R_centerBeam", body, parent, start, direction));
            if (skin == "TrueDamage" && stage == "Soul") return Spawn(skin, "Senna_P_soul", body, parent, start, direction);
            if (skin == "TrueDamage" || stage == "SoulCollect" || stage == "W" || stage == "WHit" || stage == "Root" || stage == "Mist" || stage == "EEnd" || stage == "Charge" || stage == "R") return 0;
            // One stage may name several effects: Soul on a skin other than TrueDamage spawns
            // four. Unknown stage names get an empty list.
            string[] keys = stage switch { "AttackHit" => new[] { "Senna_BA_Hit" }, "Q" => new[] { "Senna_Q_AOE" }, "QHit" => new[] { "Senna_Q_hitFlash" }, "QHeal" => new[] { "Senna_Q_hitFlash_heal" }, "W" => new[] { "Senna_W_Mis" }, "WHit" => new[] { "Senna_W_hit", "Senna_W_hit_impact", "Senna_W_AoE" }, "Root" => new[] { "Senna_W_Root", "Senna_W_AoE" }, "Mist" => new[] { "Senna_E_mistArea", "Senna_E_ShadowPerson", "Senna_E_Ally_mistBuffed", "Senna_E_Senna_smokeTrail" }, "EEnd" => new[] { "Senna_E_mistArea_outro", "Senna_E_Ally_mistBuff_Pop" }, "Charge" => new[] { "Senna_R_areaWarning" }, "R" => new[] { "Senna_R_centerBeam" }, "RHit" => new[] { "Senna_R_Tar" }, "Shield" => new[] { "Senna_R_Shield", "Senna_R_Hit_ally" }, "Soul" => new[] { "Senna_P_Soul_Spawn", "Senna_P_Soul_Land", "Senna_P_soul_ready", "Senna_P_soul" }, "SoulCollect" => new[] { "Senna_P_soulSteal", "Senna_P_Soul_Death" }, _ => Array.Empty<string>(), };
            // Keeps the largest time returned: spawns lasting 0.8 and 1.6 give 1.6.
            float result = 0; foreach (var key in keys) result = Mathf.Max(result, Spawn(skin, key, body, parent, start, direction, stage == "Mist")); return result;
        }
    }
}
