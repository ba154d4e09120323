/*
 * Plugin entry point: Awake builds the item, five buffs and two effect prefabs, then registers
 * text, networking and Harmony patches and hooks server damage and death events before registering
 * the survivor. Qualifying damage goes to the attacker's SennaController when it holds the item.
 * Each death can give souls to nearby item holders on other teams. OnDestroy removes the hooks and
 * patches.
 */
using System;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using R2API;
using R2API.Networking;
using R2API.Networking.Interfaces;
using R2API.Utils;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.Networking;
using UColor = UnityEngine.Color;

namespace SennaRelicCannon
{
    [BepInPlugin(Guid, "Senna Relic Cannon", Version)]
    [BepInDependency("com.bepis.r2api.items"), BepInDependency("com.bepis.r2api.language"), NetworkCompatibility]
    [BepInDependency("com.bepis.r2api.prefab"), BepInDependency("com.bepis.r2api.networking")]
    public sealed class Plugin : BaseUnityPlugin
    {
        private void Update() => SennaAudio.RefreshVolume();
        public const string Guid = "ua.senna.reliccannon", Version = "1.13.1"; internal static ItemDef Item; internal static BuffDef Souls, Veil, Haste, Slow, MistSpeed;
        internal static GameObject HeldPrefab, BeamPrefab, SoulPrefab; internal static ManualLogSource Log; private Harmony harmony; private static bool itemReady, survivorInitialized;
        /// <summary>
        /// Registers the item, buffs, effects, languages, messages, patches and handlers, then the
        /// survivor. A failure is logged, and RegisterSurvivor then reports it.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            try
            {
                Item = ScriptableObject.CreateInstance<ItemDef>();
                Item.name = "SennaRelicCannon"; Item.nameToken = "SENNA_CANNON_NAME"; Item.pickupToken = "SENNA_CANNON_PICKUP";
                Item.descriptionToken = "SENNA_CANNON_DESC"; Item.loreToken = "SENNA_CANNON_LORE"; Item.deprecatedTier = ItemTier.Tier3;
                // HeldPrefab is assigned inside the call, so it is set before Assets.Pickup
                // receives it and remains available as the held cannon model.
                Item.pickupIconSprite = Assets.Icon(); Item.pickupModelPrefab = Assets.Pickup(HeldPrefab = Assets.OriginalCannon());
                ItemAPI.Add(new CustomItem(Item, new ItemDisplayRuleDict()));
                // Souls is the only stacking buff and Slow the only debuff; none of the five buffs
                // is hidden.
                Souls = Buff("SennaSouls", Assets.Icon("Souls.png"), true, false, false); Veil = Buff("SennaVeil", Assets.Icon("Veil.png"), false, false, false);
                Haste = Buff("SennaHaste", Assets.Icon(), false, false, false); Slow = Buff("SennaSlow", Assets.Icon("W.png"), false, true, false);
                MistSpeed = Buff("SennaMistSpeed", Assets.Icon("Mist.png"), false, false, false);
                BeamPrefab = Assets.Effect("SennaRelicBeam", false); SoulPrefab = Assets.Effect("SennaRelicSoul", true);
                Localization.Register(); SennaNetwork.Initialize(this);
                harmony = new Harmony(Guid); harmony.PatchAll(typeof(Plugin).Assembly);
                GlobalEventManager.onServerDamageDealt += OnDamage; GlobalEventManager.onCharacterDeathServer += OnDeath;
                // This is set last, so any exception above leaves it false and RegisterSurvivor
                // throws instead of building a survivor on a half-registered item.
                itemReady = true;
            }
            catch (Exception e) { Log.LogError("Senna item plugin failed to initialize: " + e); }
            // This sits outside the try block, so an item failure still surfaces as an exception
            // from RegisterSurvivor rather than only as a log line.
            RegisterSurvivor(Config);
        }
        public static void RegisterSurvivor(ConfigFile config)
        {
            // Once it has succeeded, later calls return at once; a first call needs a ready item
            // and must come before ItemCatalog reports itself available.
            if (survivorInitialized) return;
            if (!itemReady) throw new InvalidOperationException("Senna item plugin failed to initialize; see its first error above.");
            if (!Item || ItemCatalog.availability.available) throw new InvalidOperationException("Register Senna during plugin startup, before item catalogs initialize.");
            SennaSurvivor.Initialize(config);
            survivorInitialized = true;
        }
        private static BuffDef Buff(string name, Sprite icon, bool stack, bool debuff, bool hidden)
        {
            BuffDef b = ScriptableObject.CreateInstance<BuffDef>();
            b.name = name; b.iconSprite = icon; b.buffColor = new UColor(0.2f, 0.95f, 0.75f);
            b.canStack = stack; b.isDebuff = debuff; b.isHidden = hidden;
            ContentAddition.AddBuffDef(b);
            return b;
        }
        /// <summary>
        /// Returns 0 when the body, its inventory or the item is missing, or while the item has no
        /// catalog index.
        /// </summary>
        internal static int Count(CharacterBody body) => body && body.inventory && Item && Item.itemIndex != ItemIndex.None ? body.inventory.GetItemCount(Item.itemIndex) : 0;
        private static void OnDamage(DamageReport report)
        {
            // Runs on the server only and skips hits with no proc coefficient; the controller's
            // own bonus damage uses proc 0, so OnHit cannot trigger itself.
            if (!NetworkServer.active || !report.attackerBody || report.damageInfo.procCoefficient <= 0 || report.damageInfo.rejected || !report.victimBody || report.isFriendlyFire) return;
            SennaController controller = report.attackerBody.GetComponent<SennaController>(); if (controller && Count(report.attackerBody) > 0) controller.OnHit(report);
        }
        private static void OnDeath(DamageReport report)
        {
            if (!NetworkServer.active || !report.victimBody) return;
            // Each living holder on a team other than the victim's within 60 units (3600 is 60
            // squared) gains a soul for boss or elite victims, or otherwise on a 30% roll made
            // separately for each holder.
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
                if (body && body.healthComponent && body.healthComponent.alive && Count(body) > 0 && body.teamComponent.teamIndex != report.victimTeamIndex && Vector3.SqrMagnitude(body.corePosition - report.victimBody.corePosition) <= 3600 && (report.victimIsBoss || report.victimIsElite || UnityEngine.Random.value < 0.3f)) body.GetComponent<SennaController>()?.GainSoul(report.victimBody.corePosition);
        }
        /// <summary>
        /// Harmony may be null here when Awake failed before creating it.
        /// </summary>
        private void OnDestroy() { GlobalEventManager.onServerDamageDealt -= OnDamage; GlobalEventManager.onCharacterDeathServer -= OnDeath; harmony?.UnpatchAll(Guid); SennaAudio.Dispose(); }
    }
}
