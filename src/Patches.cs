/*
 * Three sets of Harmony patches adjust bodies and bullets. After each body's Start, one patch
 * grants the starting cannon and attaches a SennaController if the body lacks one. After
 * RecalculateStats, another adds damage and crit to item holders through Rules, based on the soul
 * buff count. For those holders it also cuts attack speed and scales three of Senna's skill
 * cooldowns. It then applies movement multipliers from the mod's buffs to every body. Around
 * BulletAttack.Fire, a prefix lengthens an item holder's range, and a finalizer restores the
 * original value afterward.
 */
using System;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace SennaRelicCannon
{
    [HarmonyPatch(typeof(CharacterBody), "Start")]
    internal static class BodyStartPatch
    {
        [HarmonyPostfix]
        private static void Postfix(CharacterBody __instance)
        {
            SennaSurvivor.GrantStartingCannon(__instance);
            // The GetComponent check keeps a body that already has a controller from getting a
            // second one.
            if (!__instance.GetComponent<SennaController>()) __instance.gameObject.AddComponent<SennaController>();
        }
    }

    [HarmonyPatch(typeof(CharacterBody), nameof(CharacterBody.RecalculateStats))]
    internal static class StatsPatch
    {
        /// <summary>
        /// Each setter is compiled once into a delegate, so stat writes during recalculation skip
        /// reflection.
        /// </summary>
        private static readonly Action<CharacterBody, float> SetDamage = Setter("damage");
        private static readonly Action<CharacterBody, float> SetCrit = Setter("crit");
        private static readonly Action<CharacterBody, float> SetAttackSpeed = Setter("attackSpeed");
        private static readonly Action<CharacterBody, float> SetMoveSpeed = Setter("moveSpeed");

        private static Action<CharacterBody, float> Setter(string name) => (Action<CharacterBody, float>)Delegate.CreateDelegate(
            typeof(Action<CharacterBody, float>), AccessTools.PropertySetter(typeof(CharacterBody), name));

        [HarmonyPostfix]
        private static void Postfix(CharacterBody __instance)
        {
            int count = Plugin.Count(__instance);
            // Without the Souls buff registered, no item bonus applies even when the body holds
            // the item.
            if (count > 0 && Plugin.Souls)
            {
                int souls = __instance.GetBuffCount(Plugin.Souls);
                SetDamage(__instance, __instance.damage + Rules.DamageBonus(souls, count));
                SetCrit(__instance, __instance.crit + Rules.CritBonus(souls, count));
                // Holders lose 10% attack speed, so 1.0 becomes 0.9.
                SetAttackSpeed(__instance, __instance.attackSpeed * 0.9f);
                if (SennaSurvivor.IsSenna(__instance) && __instance.skillLocator)
                    foreach (GenericSkill skill in new[] { __instance.skillLocator.secondary, __instance.skillLocator.utility, __instance.skillLocator.special })
                        if (skill) skill.cooldownScale *= Rules.Cooldown(1, count);
            }

            // The mist speed buff overrides the veil buff, while haste and slow stack on top. For
            // example, a move speed of 7 with veil and slow gives 7 × 1.2 × 0.8 = 6.72.
            float moveSpeed = __instance.moveSpeed;
            if (Plugin.MistSpeed && __instance.HasBuff(Plugin.MistSpeed)) moveSpeed *= Rules.MistSpeed(true);
            else if (Plugin.Veil && __instance.HasBuff(Plugin.Veil)) moveSpeed *= 1.2f;
            if (Plugin.Haste && __instance.HasBuff(Plugin.Haste)) moveSpeed *= 1.1f;
            if (Plugin.Slow && __instance.HasBuff(Plugin.Slow)) moveSpeed *= 0.8f;
            SetMoveSpeed(__instance, moveSpeed);
        }
    }

    [HarmonyPatch(typeof(BulletAttack), "Fire", new[] { typeof(BulletAttack.FireArgs) })]
    internal static class RangePatch
    {
        [HarmonyPrefix]
        private static void Prefix(BulletAttack __instance, out float __state)
        {
            // __state carries the unmodified range to the finalizer.
            __state = __instance.maxDistance;
            CharacterBody owner = __instance.owner ? __instance.owner.GetComponent<CharacterBody>() : null;
            int count = Plugin.Count(owner);
            // The owner is read only once count is positive.
            if (count > 0) __instance.maxDistance += Rules.RangeBonus(owner.GetBuffCount(Plugin.Souls), count);
        }

        [HarmonyFinalizer]
        private static Exception Finalizer(BulletAttack __instance, float __state, Exception __exception)
        {
            // Restore the range even when firing throws.
            __instance.maxDistance = __state;
            // Returning the exception rethrows it unchanged, or returns null when firing
            // succeeded.
            return __exception;
        }
    }
}
