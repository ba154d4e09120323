/*
 * Adds a held-weapon visual to character models and hides their own weapon renderers while the
 * body has the item. A Harmony postfix on CharacterModel.Awake attaches one WeaponVisual to each
 * model. WeaponVisual polls a few times a second and skips Senna bodies. While Plugin.Count is
 * positive, it parents Plugin.HeldPrefab to a hand socket and orients and scales it from the
 * body's catalog prefab. It also forces matching weapon renderers off and records their earlier
 * state. When the count reaches zero or the component is destroyed, it removes the prefab and
 * restores those renderers.
 */
using System.Linq;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace SennaRelicCannon;

[HarmonyPatch(typeof(CharacterModel), "Awake")]
static class ModelPatch
{
    [HarmonyPostfix]
    static void Postfix(CharacterModel __instance)
    {
        // The check keeps a second Awake on the same object from adding a duplicate component.
        if (!__instance.GetComponent<WeaponVisual>()) __instance.gameObject.AddComponent<WeaponVisual>();
    }
}

sealed class WeaponVisual : MonoBehaviour
{
    CharacterBody body;
    CharacterModel model;
    GameObject instance;
    /// <summary>
    /// Holds each renderer's forceRenderingOff value from before it was hidden, so Restore can put
    /// back the original state.
    /// </summary>
    readonly System.Collections.Generic.Dictionary<Renderer, bool> hidden = new();
    float nextCheck;
    bool logged;
    void Start() { model = GetComponent<CharacterModel>(); body = GetComponentInParent<CharacterBody>(); if (!body) body = model.body; }
    void Update()
    {
        // Unscaled time keeps the quarter-second throttle running even when the game's time scale
        // is zero.
        if (!body || !model || !Plugin.HeldPrefab || Time.unscaledTime < nextCheck) return;
        if (SennaSurvivor.IsSenna(body)) return;
        // The throttle is set after the Senna check, so Senna bodies return early on every frame.
        nextCheck = Time.unscaledTime + 0.25f;
        if (Plugin.Count(body) <= 0)
        {
            if (instance) { model.RemoveCustomDisplayPrefab(Plugin.HeldPrefab); instance = null; }
            Restore(); return;
        }
        if (!instance) Attach();
        foreach (var renderer in GetComponentsInChildren<Renderer>(true))
        {
            // Leaves the held prefab's own renderers visible.
            if (instance && renderer.transform.IsChildOf(instance.transform)) continue;
            string n = renderer.name.ToLowerInvariant();
            bool isWeaponPart = new[] { "pistol", "rifle", "shotgun", "sniper", "crossbow", "launcher", "sword", "cannon", "gunmesh", "meshgun", "weapon" }.Any(n.Contains) || n is "gun" or "gunl" or "gunr";
            // Skinned renderers with more than 12 bones are left visible as combined body meshes;
            // for example, a "GunMesh" skinned to 30 bones is kept.
            if (!isWeaponPart || renderer is SkinnedMeshRenderer skinned && skinned.bones.Length > 12) continue;
            // Only the first sighting is recorded, because later passes would read the value
            // already forced to true.
            if (!hidden.ContainsKey(renderer)) hidden.Add(renderer, renderer.forceRenderingOff);
            renderer.forceRenderingOff = true;
        }
        if (!logged) { logged = true; Plugin.Log.LogInfo($"Senna visual on {body.name}: anchor={instance?.transform.parent?.name}, hidden separate weapon renderers={hidden.Count}. Combined body/weapon meshes are preserved."); }
    }
    void Attach()
    {
        var locator = GetComponent<ChildLocator>();
        Transform hand = null; string socketName = null;
        // Names are tried in order and the first hit wins; socketName keeps it for the same lookup
        // on the catalog prefab.
        foreach (var name in new[] { "Gun", "GunR", "Weapon", "WeaponR", "HandR", "Hand.R", "RightHand", "LowerArmR" })
        {
            hand = locator ? locator.FindChild(name) : null;
            if (hand) { socketName = name; break; }
        }
        if (!hand) hand = GetComponentsInChildren<Transform>(true).FirstOrDefault(t => new[] { "hand.r", "hand_r", "r_hand", "r_hand_01", "righthand" }.Contains(t.name.ToLowerInvariant()));
        if (!hand) hand = locator ? locator.FindChild("Chest") : null; if (!hand) hand = transform;
        Transform referenceHand = hand, referenceMuzzle = null, referenceRoot = body.transform;
        var prefab = BodyCatalog.GetBodyPrefab(body.bodyIndex);
        var vanillaLocator = prefab ? prefab.GetComponent<ModelLocator>() : null;
        if (vanillaLocator && vanillaLocator.modelTransform)
        {
            var vanillaChildren = vanillaLocator.modelTransform.GetComponent<ChildLocator>();
            // A ChildLocator socket is looked up by its socket name; a fallback transform is
            // matched by its object name.
            var vanillaHand = vanillaChildren && socketName != null ? vanillaChildren.FindChild(socketName) : vanillaLocator.modelTransform.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == hand.name);
            if (vanillaHand)
            {
                // Taking the pose from the catalog prefab gives a reference that does not depend
                // on the live model's current animation.
                referenceHand = vanillaHand; referenceRoot = prefab.transform;
                var muzzles = new System.Collections.Generic.List<Transform>();
                foreach (var n in new[] { "MuzzleRight", "MuzzleShotgun", "MuzzleSniper", "Muzzle", "Muzzle1", "MuzzlePistol" })
                {
                    var t = vanillaChildren ? vanillaChildren.FindChild(n) : null;
                    if (t && !muzzles.Contains(t)) muzzles.Add(t);
                }
                muzzles.AddRange(vanillaLocator.modelTransform.GetComponentsInChildren<Transform>(true).Where(t => t.name.ToLowerInvariant().StartsWith("muzzle") && !t.name.ToLowerInvariant().Contains("left") && !muzzles.Contains(t)));
                // Prefers a muzzle under the reference hand, otherwise the first one collected.
                referenceMuzzle = muzzles.FirstOrDefault(t => t.IsChildOf(referenceHand)) ?? muzzles.FirstOrDefault();
            }
        }
        instance = Instantiate(Plugin.HeldPrefab, hand);
        instance.name = "SennaRelicCannon_Held";
        instance.transform.localPosition = Vector3.zero;
        var barrelDirection = referenceMuzzle ? referenceMuzzle.position - referenceHand.position : referenceRoot.forward;
        if (barrelDirection.sqrMagnitude < 0.0001f) barrelDirection = referenceRoot.forward;
        var upHint = referenceRoot.up;
        // LookRotation degenerates when forward is nearly parallel to up, so forward serves as the
        // up hint in that case.
        if (Mathf.Abs(Vector3.Dot(barrelDirection.normalized, upHint)) > 0.98f) upHint = referenceRoot.forward;
        // The inverse hand rotation makes the world orientation equal the look rotation when the
        // hand is in its reference pose.
        instance.transform.localRotation = Quaternion.Inverse(referenceHand.rotation) * Quaternion.LookRotation(barrelDirection, upHint);
        Plugin.Log.LogInfo($"Senna grip on {body.name}: socket={hand.name}, muzzle={referenceMuzzle?.name}, local forward={referenceHand.InverseTransformDirection(barrelDirection.normalized)}, local rotation={instance.transform.localEulerAngles}.");
        var handScale = referenceHand.lossyScale;
        float targetWorld = 0.75f * Mathf.Clamp(body.radius, 0.8f, 2.5f);
        // Gives a world size of 0.75 × clamped radius: radius 1 with hand scale 0.5 yields local
        // scale 1.5. The 0.001 floor avoids division by zero.
        instance.transform.localScale = new Vector3(targetWorld / Mathf.Max(0.001f, Mathf.Abs(handScale.x)), targetWorld / Mathf.Max(0.001f, Mathf.Abs(handScale.y)), targetWorld / Mathf.Max(0.001f, Mathf.Abs(handScale.z)));
        model.AddCustomDisplayPrefab(instance, Plugin.HeldPrefab);
    }
    void Restore()
    {
        // Destroyed renderers compare as false and are skipped.
        foreach (var pair in hidden) if (pair.Key) pair.Key.forceRenderingOff = pair.Value;
        hidden.Clear(); logged = false;
    }
    void OnDestroy() => Restore();
}
