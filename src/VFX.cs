/*
 * Carries Senna's visual effects, cast animations and related presentation from the server to
 * every client. SennaNetwork sends compact effect and cast messages to clients, checks their
 * values on arrival and waits briefly for the named network object before playing them. SennaVfx
 * lives on a spawned effect object and builds lines, spheres, beams or a soul model from its kind
 * string, then fades and destroys them. A Harmony postfix changes how the Veil buff affects
 * visibility, SennaGrounding lifts a grounded model onto the floor under its feet, and
 * SennaMissileMotion loops missile parts by a manual age.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using HG;
using R2API;
using R2API.Networking;
using R2API.Networking.Interfaces;
using R2API.Utils;
using RoR2;
using RoR2.Audio;
using RoR2.Networking;
using RoR2.Orbs;
using RoR2.Projectile;
using RoR2.Skills;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;
namespace SennaRelicCannon {
    /// <summary>
    /// Everything Start builds is chosen by skin and kind, so both must be set before Start runs;
    /// lines and widths are parallel lists whose entries share an index.
    /// </summary>
    public sealed class SennaVfx : MonoBehaviour {
        public string skin;
        public string kind;
        readonly List<LineRenderer> lines = new List<LineRenderer>();
        readonly List<float> widths = new List<float>();
        readonly List<Material> materials = new List<Material>();
        EffectData data;
        CharacterBody body;
        GameObject soul;
        Animator soulAnimator;
        Vector3 soulScale;
        float age;
        float life;
        float particleLife;
        bool collected;
        /// <summary>
        /// Loads the prefab named by name plus skin and throws if it is missing, then parents a
        /// copy under this effect. Each renderer gets a newly made material, recorded in materials
        /// so OnDestroy can free it.
        /// </summary>
        GameObject OriginalModel(string name, Vector3 position, Quaternion rotation) {
            var prefab = SennaSurvivor.Load<GameObject>("Assets/SennaSurvivor/" + name + skin + ".prefab");
            if (!prefab) throw new InvalidOperationException("Original Senna model missing: " + name + skin);
            var result = Instantiate(prefab, position, rotation, transform);
            foreach (var renderer in result.GetComponentsInChildren<Renderer>()) {
                // The TrueDamage soul uses a spatial W material with its own pattern and color;
                // every other model keeps its source texture on a standard deferred material.
                Material material = skin == "TrueDamage" && name == "Soul"
                    ? SennaSpatialVfx.Material(skin, "W", 0.8f)
                    : new Material(Shader.Find("Hopoo Games/Deferred/Standard")) { mainTexture = renderer.sharedMaterial.mainTexture };
                if (skin == "TrueDamage" && name == "Soul") {
                    material.mainTexture = SennaParticles.SoulPattern;
                    material.SetFloat("_DstBlend", 10f);
                    material.SetColor("_Color", new Color(.08f, .55f, 1f, .65f));
                }
                if (material.HasProperty("_EmTex")) material.SetTexture("_EmTex", material.mainTexture);
                if (material.HasProperty("_EmColor")) material.SetColor("_EmColor", Color.white);
                // The TrueDamage soul is left un-brightened so its translucent tint set above is
                // kept.
                if (skin != "TrueDamage" || name != "Soul") SennaEffects.Brighten(material);
                renderer.sharedMaterial = material;
                materials.Add(material);
            }
            return result;
        }
        /// <summary>
        /// Adds a two-point world-space line on its own child object and stores its base width so
        /// Update can scale it down as the effect fades.
        /// </summary>
        LineRenderer Line(string texture, float width, Color color, Vector3 start, Vector3 end) {
            var holder = new GameObject(texture);
            holder.transform.SetParent(transform, false);
            var line = holder.AddComponent<LineRenderer>();
            Material material = SennaEffects.Material(skin, texture);
            materials.Add(material);
            line.sharedMaterial = material;
            line.positionCount = 2;
            // A flat width curve leaves widthMultiplier as the only control of thickness.
            line.widthCurve = AnimationCurve.Linear(0f, 1f, 1f, 1f);
            line.widthMultiplier = width;
            line.startColor = line.endColor = color;
            line.useWorldSpace = true;
            line.textureMode = LineTextureMode.Stretch;
            line.SetPosition(0, start);
            line.SetPosition(1, end);
            lines.Add(line);
            widths.Add(width);
            return line;
        }
        /// <summary>
        /// Effect data only exists once the EffectComponent is set up, so everything is built here
        /// and not in Awake.
        /// </summary>
        void Start() {
            data = GetComponent<EffectComponent>().effectData;
            var target = data.ResolveNetworkedObjectReference();
            body = target ? target.GetComponent<CharacterBody>() : null;
            // Lifetime by kind: Soul 4.2 s, R 1.2 s, Charge 1.4 s, Root 1.5 s, any other kind 0.6
            // s.
            life = kind == "Soul" ? 4.2f : kind == "R" ? 1.2f : kind == "Charge" ? 1.4f : kind == "Root" ? 1.5f : .6f;
            if (kind == "Soul") {
                soul = OriginalModel("Soul", data.origin, Quaternion.identity);
                soul.transform.localScale *= 1.8f;
                soulScale = soul.transform.localScale;
                soulAnimator = soul.GetComponent<Animator>();
                soulAnimator.Play("Appear", 0, 0f);
                // The TrueDamage soul mesh is hidden; its particles are staged on the soul's
                // transform instead (see the particle call below).
                if (skin == "TrueDamage") foreach (var renderer in soul.GetComponentsInChildren<Renderer>()) renderer.enabled = false;
            } else if (kind == "Root") {
                var root = SennaSpatialVfx.Sphere(transform, skin, "WRoot", data.scale, .18f, life);
                root.transform.position = data.origin;
            } else if (kind == "Charge" && body) {
                SennaSpatialVfx.UltimateAssembly(transform, body, skin, data.start, (data.origin - data.start).normalized);
                SennaSpatialVfx.Beam(transform, skin, SennaEffects.Muzzle(body), data.origin, 16f, .546f, true);
            } else if (kind == "R") {
                SennaSpatialVfx.Beam(transform, skin, data.start, data.origin, data.scale, life, false);
                // R draws a faint ground line, a tinted line and a white core 0.12 times as wide,
                // all along the same segment.
                Line("RGround", data.scale, SennaEffects.Tint(skin) * new Color(1f, 1f, 1f, .45f), data.start, data.origin);
                Line("R", data.scale, SennaEffects.Tint(skin), data.start, data.origin);
                Line("R", data.scale * .12f, Color.white, data.start, data.origin);
            } else if (kind == "WHit") {
                var impact = SennaSpatialVfx.Sphere(transform, skin, "W", .5f, .08f, life);
                impact.transform.position = data.origin;
            } else if (kind == "Attack" || kind == "Q") {
                // In this branch the texture is the kind itself and the color is the skin tint.
                string texture = kind == "Charge" ? "RGround" : kind;
                Color color = kind == "Charge" ? new Color(.6f, .7f, .8f, .25f) : SennaEffects.Tint(skin);
                Line(texture, data.scale, color, data.start, data.origin);
                if (kind == "Q" || kind == "R" || kind == "Attack") {
                    if (kind != "Attack") Line(kind + "Ground", data.scale * (kind == "R" ? 2.5f : 1.4f), SennaEffects.Tint(skin), data.start, data.origin);
                    Line(texture, data.scale * .18f, Color.white, data.start, data.origin);
                }
            }
            var direction = data.origin - data.start;
            // When start and origin are closer than 0.1 units, the direction falls back to the
            // body's aim, or to world forward without one.
            if (direction.sqrMagnitude < .01f) direction = body && body.inputBank ? body.inputBank.aimDirection : Vector3.forward;
            // Soul, hit, root, heal and shield effects spawn particles where the effect lands; the
            // rest spawn them at the start point.
            var particleOrigin = kind == "Soul" || kind.EndsWith("Hit") || kind == "Root" || kind == "QHeal" || kind == "Shield" ? data.origin : data.start;
            // W stages no particles, so its particle lifetime is 0 and the object lives only for
            // life.
            particleLife = kind == "W" ? 0f : SennaParticles.Stage(skin, kind, body, kind == "Soul" && skin == "TrueDamage" ? soul.transform : transform, particleOrigin, direction.normalized);
            // Attack and Q play no sound here. Other kinds map to an event name, and a kind
            // without a mapping is used as the event name itself.
            if (kind != "Attack" && kind != "Q") {
                string sound = kind == "AttackHit" ? "Event_SennaBasicAttack_OnHit"
                    : kind == "QHit" ? "Event_SennaQ_enemy_hit"
                    : kind == "QHeal" ? "Event_SennaQ_ally_hit"
                    : kind == "WHit" ? "Event_SennaW_OnHit"
                    : kind == "RHit" ? "Event_SennaR_OnHit"
                    : kind == "Shield" ? Rules.ShieldSound(skin)
                    : kind == "EEnd" ? "Event_SennaE_buffdeactivate_self"
                    : kind == "SoulCollect" ? "Event_SennaSoul_buffactivate"
                    : kind;
                SennaAudio.Play(skin, sound, particleOrigin, false, false);
            }
        }
        void Update() {
            // Start has not yet read the effect data, so nothing is animated yet.
            if (data == null) return;
            age += Time.deltaTime;
            if (soul) {
                // The TrueDamage soul swings between blue and green once every pi seconds.
                if (skin == "TrueDamage") foreach (var material in materials) material.SetColor("_Color", Color.Lerp(new Color(.08f, .55f, 1f, .65f), new Color(.08f, 1f, .35f, .65f), .5f + .5f * Mathf.Sin(age * 2f)));
                // Soul phases: appear until 0.8 s, idle until 3 s, then fly into the owner. For
                // example, at age 3.6 t is 0.5, so the soul is halfway along, 0.8 units higher and
                // at 55 percent scale.
                if (age < .8f) soulAnimator.speed = 1f;
                else if (age < 3f) {
                    if (!soulAnimator.GetCurrentAnimatorStateInfo(0).IsName("Idle")) soulAnimator.CrossFadeInFixedTime("Idle", .1f);
                    soulAnimator.speed = 1f;
                } else {
                    // The collected flag lets the SoulCollect effect fire only once, on the first
                    // frame after 3 s.
                    if (!collected) {
                        collected = true;
                        // For the Base skin, the parent of each particle system under this effect
                        // is destroyed as collection starts.
                        if (skin == "Base") foreach (var particle in GetComponentsInChildren<ParticleSystem>()) Destroy(particle.transform.parent.gameObject);
                        SennaEffects.Local(skin, "SoulCollect", body ? body.gameObject : null, soul.transform.position, soul.transform.position, 1f);
                    }
                    if (!soulAnimator.GetCurrentAnimatorStateInfo(0).IsName("Death")) soulAnimator.CrossFadeInFixedTime("Death", .1f);
                    float t = Mathf.SmoothStep(0f, 1f, (age - 3f) / 1.2f);
                    // Without a body the soul flies back to the effect's start point.
                    var target = body ? body.corePosition : data.start;
                    soul.transform.position = Vector3.Lerp(data.origin, target, t) + Vector3.up * Mathf.Sin(t * Mathf.PI) * .8f;
                    soul.transform.localScale = soulScale * Mathf.Lerp(1f, .1f, t);
                }
                // The soul is removed at 4.2 s, the same moment the whole object is destroyed
                // below.
                if (age >= life) {
                    Destroy(soul);
                    soul = null;
                }
            }
            for (int i = 0; i < lines.Count; i++) {
                var line = lines[i];
                // Charge lines stay at full width until 0.55 s and then vanish; other lines thin
                // out linearly, so with a 0.6 s life a line is half width at 0.3 s.
                float fade = kind == "Charge" ? (age < .55f ? 1f : 0f) : 1f - Mathf.Clamp01(age / life);
                line.widthMultiplier = widths[i] * Mathf.Max(0f, fade);
                // For Charge, each line is moved every frame to run from the muzzle 120 units
                // along the current aim.
                if (kind == "Charge" && body) {
                    var start = SennaEffects.Muzzle(body);
                    line.SetPosition(0, start);
                    line.SetPosition(1, start + body.inputBank.aimDirection * 120f);
                }
            }
            // Soul ends at its own life; other kinds wait for the longer of life and particle
            // lifetime.
            if (age >= (kind == "Soul" ? life : Mathf.Max(life, particleLife))) Destroy(gameObject);
        }
        void OnDestroy() {
            // Frees only the materials this component created.
            foreach (var material in materials) if (material) Destroy(material);
        }
    }
    /// <summary>
    /// Postfix on CharacterBody.GetVisibilityLevel for one observer.
    /// </summary>
    [HarmonyPatch(typeof(CharacterBody), nameof(CharacterBody.GetVisibilityLevel), new[] { typeof(CharacterBody) })]
    internal static class SennaCamouflage {
        [HarmonyPostfix]
        static void Postfix(CharacterBody __instance, CharacterBody observer, ref VisibilityLevel __result) {
            // The result is left alone unless the Veil buff exists, the body has it, both sides
            // have teams and differ, the body is not already cloaked and the result is not
            // Revealed.
            if (!Plugin.Veil || !observer || !__instance.HasBuff(Plugin.Veil) || !__instance.teamComponent || !observer.teamComponent || __instance.teamComponent.teamIndex == observer.teamComponent.teamIndex || __instance.hasCloakBuff || __result == VisibilityLevel.Revealed) return;
            // Rules.Camouflaged decides from the squared distance; a false answer forces Visible.
            __result = Rules.Camouflaged(Vector3.SqrMagnitude(observer.corePosition - __instance.corePosition)) ? VisibilityLevel.Cloaked : VisibilityLevel.Visible;
        }
    }
    /// <summary>
    /// Apply moves the rig up and records the amount; Restore takes it back off. Apply overwrites
    /// the recorded lift without undoing it, so Restore must run before each new Apply.
    /// </summary>
    internal sealed class SennaGrounding {
        Animator rig;
        Transform[] feet;
        float applied;
        internal void Restore() { if (rig && applied != 0f) rig.transform.position -= Vector3.up * applied; applied = 0f; }
        internal void Apply(Animator animator, CharacterBody body) {
            // Airborne or dead bodies get no lift, and the recorded amount stays as it was.
            if (!body || !body.characterMotor || !body.characterMotor.isGrounded || (body.healthComponent && !body.healthComponent.alive)) return;
            // Foot transforms are found by name once for each new animator and then cached.
            if (rig != animator) { rig = animator; feet = rig.GetComponentsInChildren<Transform>().Where(t => t.name == "L_Foot" || t.name == "R_Foot").ToArray(); }
            float lift = 0f;
            // Each ray starts 1.2 units above a foot and reaches 2 units down, so it finds ground
            // from 1.2 above to 0.8 below the foot; the largest lift over both feet wins.
            foreach (var foot in feet) if (Physics.Raycast(foot.position + Vector3.up * 1.2f, Vector3.down, out var hit, 2f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) lift = Mathf.Max(lift, Rules.FootLift(foot.position.y, hit.point.y));
            // The lift is kept between 0 and 0.8 units.
            applied = Mathf.Clamp(lift, 0f, .8f);
            rig.transform.position += Vector3.up * applied;
        }
    }
    /// <summary>
    /// Drives each part on a loop of its own life, setting scale, animator time and a _ManualAge
    /// shader value from one normalized age.
    /// </summary>
    internal sealed class SennaMissileMotion : MonoBehaviour {
        internal sealed class Part { internal OriginalEmitter definition; internal Renderer[] renderers; internal Animator animator; internal Transform root; internal Vector3 baseScale; }
        internal Transform rotatingRig;
        internal Part[] parts;
        /// <summary>
        /// Starting age, so motion begins mid-loop.
        /// </summary>
        internal float prewarm;
        float age;
        MaterialPropertyBlock block;
        Quaternion rigRotation;
        void Awake() { block = new MaterialPropertyBlock(); }
        void Start() { age = prewarm; if (rotatingRig) rigRotation = rotatingRig.localRotation; }
        void Update() {
            age += Time.deltaTime;
            foreach (var part in parts) {
                // A floor of 0.1 s keeps the division below from reaching zero.
                float life = Mathf.Max(.1f, part.definition.life);
                // With life 0.5, delay 0.1 and age 0.85, Repeat gives 0.25, so normalized is 0.5.
                float normalized = Mathf.Repeat(age - part.definition.delay, life) / life;
                part.root.localScale = Vector3.Scale(part.baseScale, new Vector3(Rules.ParticleScale(part.definition.scaleLife, normalized, 0), Rules.ParticleScale(part.definition.scaleLife, normalized, 1), Rules.ParticleScale(part.definition.scaleLife, normalized, 2)));
                // The animator is frozen and scrubbed to the normalized time of its default state
                // on layer 0.
                if (part.animator) { part.animator.speed = 0f; part.animator.Play(0, 0, normalized); part.animator.Update(0f); }
                foreach (var renderer in part.renderers) { renderer.enabled = true; renderer.GetPropertyBlock(block); block.SetFloat("_ManualAge", normalized); renderer.SetPropertyBlock(block); }
            }
            // Spins the rig 600 degrees per second about all three axes at once.
            if (rotatingRig) rotatingRig.localRotation = rigRotation * Quaternion.Euler(Vector3.one * (age * 600f));
            // Trails cycle their shader age from 0.25 to 0.75 once per second.
            foreach (var trail in GetComponentsInChildren<TrailRenderer>()) { trail.GetPropertyBlock(block); block.SetFloat("_ManualAge", .25f + .5f * (age % 1f)); trail.SetPropertyBlock(block); }
        }
    }
    internal static class SennaNetwork {
        /// <summary>
        /// The plugin that runs wait coroutines; Initialize must run before any message arrives.
        /// </summary>
        static BaseUnityPlugin runner;
        internal static void Initialize(BaseUnityPlugin plugin) {
            runner = plugin;
            NetworkingAPI.RegisterMessageType<SennaEffectMessage>();
            NetworkingAPI.RegisterMessageType<SennaCastMessage>();
        }
        /// <summary>
        /// Rejects non-finite coordinates and any coordinate of a million units or more.
        /// </summary>
        internal static bool Valid(Vector3 value) => float.IsFinite(value.x) && float.IsFinite(value.y) && float.IsFinite(value.z) && Mathf.Abs(value.x) < 1000000f && Mathf.Abs(value.y) < 1000000f && Mathf.Abs(value.z) < 1000000f;
        static void Resolve(NetworkInstanceId id, Action<GameObject> ready) {
            var found = RoR2.Util.FindNetworkObject(id);
            // An id of 0 never resolves, so the callback gets null right away instead of waiting.
            if (found || id.Value == 0) { ready(found); return; }
            runner.StartCoroutine(WaitForSpawn(id, ready));
        }
        /// <summary>
        /// Polls once a frame for up to one unscaled second and then calls the callback even if the
        /// object never appeared, passing null.
        /// </summary>
        static IEnumerator WaitForSpawn(NetworkInstanceId id, Action<GameObject> ready) {
            float deadline = Time.unscaledTime + 1f;
            GameObject found;
            while (!(found = RoR2.Util.FindNetworkObject(id)) && Time.unscaledTime < deadline) yield return null;
            ready(found);
        }
        /// <summary>
        /// Only the server sends, and only kinds listed in SennaEffects.Kinds. A host plays the
        /// effect here because OnReceived ignores messages on the server; any skin other than
        /// TrueDamage goes out as Base.
        /// </summary>
        internal static void SendEffect(string skin, string kind, CharacterBody body, Vector3 start, Vector3 end, float width) {
            if (!NetworkServer.active || !body) return;
            int index = Array.IndexOf(SennaEffects.Kinds, kind);
            if (index < 0) return;
            if (NetworkClient.active) SennaEffects.Local(skin, kind, body.gameObject, start, end, width);
            new SennaEffectMessage(body.netId, (byte)(skin == "TrueDamage" ? 1 : 0), (byte)index, start, end, width).Send(NetworkDestination.Clients);
        }
        internal static void ReceiveEffect(NetworkInstanceId id, byte skin, byte kind, Vector3 start, Vector3 end, float width) {
            // Drops out-of-range bytes, bad positions and widths outside (0, 64].
            if (skin > 1 || kind >= SennaEffects.Kinds.Length || !Valid(start) || !Valid(end) || !float.IsFinite(width) || width <= 0 || width > 64f) return;
            Resolve(id, obj => SennaEffects.Local(skin == 1 ? "TrueDamage" : "Base", SennaEffects.Kinds[kind], obj, start, end, width));
        }
        /// <summary>
        /// The ability index is sent as a byte.
        /// </summary>
        internal static void SendCast(CharacterBody body, int ability, bool piercing, float duration) { if (NetworkServer.active && body) new SennaCastMessage(body.netId, (byte)ability, piercing, duration).Send(NetworkDestination.Clients); }
        internal static void ReceiveCast(NetworkInstanceId id, byte ability, bool piercing, float duration) {
            // Accepts abilities 0 to 4 and durations from 0.05 to 20 seconds.
            if (ability > 4 || !float.IsFinite(duration) || duration < .05f || duration > 20f) return;
            // Skips bodies that are not Senna, and the one with local authority, which plays its
            // own cast.
            Resolve(id, obj => { var body = obj ? obj.GetComponent<CharacterBody>() : null; if (!SennaSurvivor.IsSenna(body) || RoR2.Util.HasEffectiveAuthority(obj)) return; PlayCast(body, ability, piercing, duration); });
        }
        internal static void PlayCast(CharacterBody body, int ability, bool piercing, float duration) {
            if (!body || !body.modelLocator || !body.modelLocator.modelTransform) return;
            var animator = body.modelLocator.modelTransform.GetComponent<SennaAnimation>();
            // Ability 0 uses the Q animation when piercing and Attack otherwise; 1 to 4 map to Q,
            // W, E and R.
            if (animator) animator.Play(ability == 0 ? (piercing ? "Q" : "Attack") : new[] { "", "Q", "W", "E", "R" }[ability], duration);
            var skin = SennaEffects.Skin(body);
            // A piercing basic attack shares the Q cast sound.
            if (ability == 1 || (ability == 0 && piercing)) SennaAudio.Play(skin, "Event_SennaQ_OnCast", body.corePosition, false, false);
            if (ability == 2) SennaAudio.Play(skin, "Event_SennaW_OnCast", body.corePosition, false, false);
        }
    }

    internal sealed class SennaEffectMessage : INetMessage, ISerializableObject {
        NetworkInstanceId body; byte skin; byte kind; Vector3 start; Vector3 end; float width;
        public SennaEffectMessage() { }
        internal SennaEffectMessage(NetworkInstanceId body, byte skin, byte kind, Vector3 start, Vector3 end, float width) { this.body = body; this.skin = skin; this.kind = kind; this.start = start; this.end = end; this.width = width; }
        /// <summary>
        /// Serialize and Deserialize must keep the same field order and types.
        /// </summary>
        public void Serialize(NetworkWriter writer) { writer.Write(body); writer.Write(skin); writer.Write(kind); writer.Write(start); writer.Write(end); writer.Write(width); }
        public void Deserialize(NetworkReader reader) { body = reader.ReadNetworkId(); skin = reader.ReadByte(); kind = reader.ReadByte(); start = reader.ReadVector3(); end = reader.ReadVector3(); width = reader.ReadSingle(); }
        /// <summary>
        /// The server already played the effect in SendEffect, so it ignores its own broadcast.
        /// </summary>
        public void OnReceived() { if (!NetworkServer.active) SennaNetwork.ReceiveEffect(body, skin, kind, start, end, width); }
    }
    internal sealed class SennaCastMessage : INetMessage, ISerializableObject {
        NetworkInstanceId body; byte ability; bool piercing; float duration;
        public SennaCastMessage() { }
        internal SennaCastMessage(NetworkInstanceId body, byte ability, bool piercing, float duration) { this.body = body; this.ability = ability; this.piercing = piercing; this.duration = duration; }
        public void Serialize(NetworkWriter writer) { writer.Write(body); writer.Write(ability); writer.Write(piercing); writer.Write(duration); }
        public void Deserialize(NetworkReader reader) { body = reader.ReadNetworkId(); ability = reader.ReadByte(); piercing = reader.ReadBoolean(); duration = reader.ReadSingle(); }
        /// <summary>
        /// As with effects, the server ignores its own cast broadcast.
        /// </summary>
        public void OnReceived() { if (!NetworkServer.active) SennaNetwork.ReceiveCast(body, ability, piercing, duration); }
    }
}
