/*
 * Builds and dispatches the skill visual effects. Initialize registers one effect prefab for each
 * skin ("Base" and "TrueDamage") and each kind, 32 in all. Each prefab carries a SennaVfx holding
 * its skin and kind, and is stored under the key skin plus kind. Server code calls Emit, which
 * passes the skin, kind, owner and endpoints to SennaNetwork.SendEffect; Local spawns the stored
 * prefab with EffectManager without networking. Material helpers, muzzle aiming and the looping
 * mist object complete the set.
 */
using System.Collections.Generic;
using System.Linq;
using RoR2;
using R2API;
using UnityEngine;
using UnityEngine.Networking;

namespace SennaRelicCannon
{
    internal static class SennaEffects
    {
        /// <summary>
        /// Sixteen kinds; every entry gets one prefab per skin.
        /// </summary>
        internal static readonly string[] Kinds =
        {
            "Attack", "Q", "W", "Root", "Charge", "R", "Soul", "E",
            "AttackHit", "QHit", "QHeal", "WHit", "RHit", "Shield", "EEnd", "SoulCollect"
        };
        private static readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();

        /// <summary>
        /// Only a Senna body with skin index 1 uses "TrueDamage"; every other body uses "Base".
        /// </summary>
        internal static string Skin(CharacterBody body) { return SennaSurvivor.IsSenna(body) && body.skinIndex == 1 ? "TrueDamage" : "Base"; }
        internal static Color Tint(string skin) { return skin == "TrueDamage" ? new Color(.7f, .35f, 1f) : new Color(.25f, 1f, .8f); }

        internal static void Initialize()
        {
            // Must run only once: a second call would add duplicate keys, and Dictionary.Add
            // throws on those.
            foreach (string skin in new[] { "Base", "TrueDamage" })
                foreach (string kind in Kinds)
                {
                    GameObject effect = new GameObject("SennaOriginal" + skin + kind);
                    effect.transform.SetParent(Assets.Storage, false);
                    effect.AddComponent<EffectComponent>();
                    VFXAttributes attributes = effect.AddComponent<VFXAttributes>();
                    attributes.DoNotPool = true;
                    // Hit, soul, shield and soul-collect effects get Medium priority; all others
                    // get Always.
                    attributes.vfxPriority = (kind == "Soul" || kind.EndsWith("Hit") || kind == "Shield" || kind == "SoulCollect")
                        ? VFXAttributes.VFXPriority.Medium : VFXAttributes.VFXPriority.Always;
                    attributes.vfxIntensity = VFXAttributes.VFXIntensity.Low;
                    SennaVfx behavior = effect.AddComponent<SennaVfx>();
                    behavior.skin = skin; behavior.kind = kind;
                    ContentAddition.AddEffect(effect);
                    prefabs.Add(skin + kind, effect);
                }
        }

        /// <summary>
        /// Each property is set only when the shader declares it.
        /// </summary>
        internal static void Brighten(Material material)
        {
            if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);
            material.EnableKeyword("EMISSION"); material.EnableKeyword("_EMISSION");
            if (material.HasProperty("_EmPower")) material.SetFloat("_EmPower", 1.1f);
            if (material.HasProperty("_SpecularStrength")) material.SetFloat("_SpecularStrength", .05f);
            if (material.HasProperty("_DiffuseBias")) material.SetFloat("_DiffuseBias", .25f);
        }
        internal static Texture2D Texture(string skin, string kind) { return SennaSurvivor.Load<Texture2D>("Assets/SennaEffects/" + skin + kind + ".png"); }
        internal static Material Material(string skin, string kind)
        {
            // Tries the registered particle shader, then the game's cloud-remap shader by resource
            // path and by name, then Sprites/Default; it throws only if all four are missing.
            Shader shader = SennaParticles.Shader ?? LegacyResourcesAPI.Load<Shader>("Shaders/FX/HGCloudRemap") ?? Shader.Find("Hopoo Games/FX/Cloud Remap") ?? Shader.Find("Sprites/Default");
            if (!shader) throw new System.InvalidOperationException("Senna VFX shader missing");
            Material material = new Material(shader) { mainTexture = Texture(skin, kind) };
            material.EnableKeyword("DISABLEREMAP");
            if (material.HasProperty("_TintColor")) material.SetColor("_TintColor", Color.white);
            if (material.HasProperty("_AlphaBoost")) material.SetFloat("_AlphaBoost", 2f);
            if (material.HasProperty("_Boost")) material.SetFloat("_Boost", 2.5f);
            // SrcAlpha/One gives additive blending, with no depth write and a transparent-range
            // render queue.
            if (material.HasProperty("_SrcBlend")) material.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            if (material.HasProperty("_DstBlend")) material.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.One);
            if (material.HasProperty("_ZWrite")) material.SetFloat("_ZWrite", 0f);
            material.renderQueue = 3100;
            return material;
        }
        internal static void Emit(CharacterBody body, string kind, Vector3 start, Vector3 end, float width = 1f, CharacterBody follow = null)
        {
            // Only the server emits; clients return here.
            if (!NetworkServer.active) return;
            // When follow is given, the effect is attached to it instead of the caster.
            SennaNetwork.SendEffect(Skin(body), kind, follow ? follow : body, start, end, width);
        }

        internal static void Local(string skin, string kind, GameObject owner, Vector3 start, Vector3 end, float width)
        {
            // An unknown skin and kind pair spawns nothing.
            GameObject effect; if (!prefabs.TryGetValue(skin + kind, out effect)) return;
            // The start point goes in start and the end point in origin.
            EffectData data = new EffectData { start = start, origin = end, scale = width };
            data.SetNetworkedObjectReference(owner); EffectManager.SpawnEffect(effect, data, false);
        }
        internal static Vector3 Muzzle(CharacterBody body)
        {
            SennaAnimation anim = body.modelLocator && body.modelLocator.modelTransform
                ? body.modelLocator.modelTransform.GetComponent<SennaAnimation>() : null;
            // Without an animation component or muzzle transform, the body's aimOrigin is used.
            return anim && anim.Muzzle ? anim.Muzzle.position : body.aimOrigin;
        }

        // The muzzle is the visible origin; the shot is aimed from it toward the first
        // non-allied hit along the aim ray, which keeps crosshair precision.
        internal static Vector3 TargetPoint(CharacterBody body, Ray ray, float range)
        {
            // Distance starts at range, so a ray that hits nothing aims at its far end.
            float distance = range;
            foreach (RaycastHit hit in Physics.RaycastAll(ray, range, LayerIndex.world.mask | LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                HurtBox box = hit.collider.GetComponent<HurtBox>();
                CharacterBody target = box && box.healthComponent ? box.healthComponent.body : null;
                // Hits on the caster and on teammates are skipped. World geometry has no HurtBox
                // and always counts; RaycastAll is unordered, so the nearest remaining hit is
                // taken.
                if (target && (target == body || (target.teamComponent && target.teamComponent.teamIndex == body.teamComponent.teamIndex))) continue;
                if (hit.distance < distance) distance = hit.distance;
            }
            return ray.GetPoint(distance);
        }
        internal static Ray AimFromMuzzle(CharacterBody body, Ray aim, float range)
        {
            Vector3 origin = Muzzle(body), delta = TargetPoint(body, aim, range) - origin;
            // Falls back to the raw aim direction when the target point is within 0.1 units of the
            // muzzle or lies behind it.
            if (delta.sqrMagnitude < .01f || Vector3.Dot(delta, aim.direction) <= 0f) delta = aim.direction;
            return new Ray(origin, delta.normalized);
        }
        internal static GameObject Mist(CharacterBody body, Transform parent)
        {
            GameObject mist = new GameObject("SennaSkinMist");
            mist.transform.SetParent(parent, false);
            // The loop is owned by SennaOwnedSound so it stops with the mist object; Play may
            // return null, which the owner tolerates.
            mist.AddComponent<SennaOwnedSound>().sound = SennaAudio.Play(Skin(body), "Event_SennaE_OnBuffActivate", body.corePosition, true);
            SennaSpatialVfx.GroundMist(mist, body, Skin(body));
            return mist;
        }
    }

    /// <summary>Owns a looping SFX voice and stops it when disabled or destroyed.</summary>
    internal sealed class SennaOwnedSound : MonoBehaviour
    {
        internal System.IDisposable sound;
        /// <summary>
        /// Clears the handle after disposing so the OnDestroy that follows does not dispose it
        /// again; re-enabling the object does not restart the sound.
        /// </summary>
        private void OnDisable() { if (sound != null) { sound.Dispose(); sound = null; } }
        private void OnDestroy() { if (sound != null) sound.Dispose(); }
    }
}
