/*
 * Stateless tuning and decision functions shared by the gameplay, animation, audio and effect
 * code. They cover soul-scaled stat bonuses, cooldown and speed scaling, jump-pose selection,
 * particle-curve sampling and mapping bone names to sockets. Each one takes plain values and
 * returns a result without touching any other state.
 */
using System;

namespace SennaRelicCannon
{
    internal static class Rules
    {
        internal const float SennaECooldown = 12f;
        internal const float MistRadius = 12f;
        internal const float WProjectileRadius = 0.9f;
        internal const float WRootRadius = 12f;
        internal const float MistSpeedDuration = 8f;
        /// <summary>
        /// The "Base" skin gets one event name; any other skin string, null included, gets the
        /// other.
        /// </summary>
        internal static string ShieldSound(string skin) { return skin == "Base" ? "Event_SennaRAlly_OnHit" : "Event_SennaRAlly_OnBuffActivate"; }
        /// <summary>
        /// Null or empty names never play. During a run, names ending in the loop suffix are
        /// suppressed; outside a run every non-empty name plays.
        /// </summary>
        internal static bool PlayAnimationSound(bool inRun, string sound) { return !string.IsNullOrEmpty(sound) && (!inRun || !sound.EndsWith("_Homeguard3D_loop", StringComparison.Ordinal)); }
        /// <summary>
        /// True only for Senna, when the cannon index is non-negative and the candidate matches it
        /// exactly.
        /// </summary>
        internal static bool ProtectCannon(bool isSenna, int candidate, int cannon) { return isSenna && cannon >= 0 && candidate == cannon; }
        /// <summary>
        /// Zero items gives 0, which cancels every bonus scaled by it. The first item gives 1 and
        /// each extra item adds 0.5, so 3 items give 2.
        /// </summary>
        internal static float Power(int items) { return items > 0 ? 1f + .5f * (items - 1) : 0f; }
        /// <summary>
        /// Counts shots already completed, with negatives clamped to 0, so the 3rd, 6th and 9th
        /// shots pierce. For example, 2 completed shots give (2+1)%3 == 0.
        /// </summary>
        internal static bool PiercingShot(int completedShots) { return (Math.Max(0, completedShots) + 1) % 3 == 0; }
        /// <summary>
        /// The playback ratio is clamped to 0.25–2.5. For example, speed 10 with authored speed 4
        /// gives 2.5.
        /// </summary>
        internal static float AnimationSpeed(float speed, float authoredSpeed) { return Math.Max(.25f, Math.Min(2.5f, speed / authoredSpeed)); }
        /// <summary>
        /// Horizontal speed up to 0.35 is idle (0). Sprinting or speed of at least 8.5 is run (2).
        /// Anything else is walk (1); for example, 5 without sprinting gives 1.
        /// </summary>
        internal static int JumpContext(float speed, bool sprint) { return speed <= .35f ? 0 : sprint || speed >= 8.5f ? 2 : 1; }
        /// <summary>
        /// Gives 1 at zero vertical speed and falls linearly to 0 as |verticalSpeed| reaches
        /// jumpSpeed, which is floored at 1. For example, 7 against 14 gives 0.5.
        /// </summary>
        internal static float StandingJumpFold(float verticalSpeed, float jumpSpeed) { return Math.Max(0f, Math.Min(1f, 1f - Math.Abs(verticalSpeed) / Math.Max(1f, jumpSpeed))); }
        /// <summary>
        /// Linear interpolation over keys sorted by time. A phase before the first key clamps to
        /// the first value, and a phase after the last key returns the last value.
        /// </summary>
        internal static float ParticleScale(ParticleCurveKey[] keys, float phase, int axis)
        {
            // With no keys, the scale is neutral.
            if (keys == null || keys.Length == 0) return 1f;
            // The divisor is floored so two keys with equal times do not divide by zero.
            for (int a = 1; a < keys.Length; a++) if (phase <= keys[a].time) { float f = Math.Max(0f, Math.Min(1f, (phase - keys[a - 1].time) / Math.Max(.000001f, keys[a].time - keys[a - 1].time))); return keys[a - 1].values[axis] + (keys[a].values[axis] - keys[a - 1].values[axis]) * f; }
            return keys[keys.Length - 1].values[axis];
        }
        internal static float AudioGain(bool music) { return music ? .14f : .45f; }
        /// <summary>
        /// Matching is case-insensitive and order-sensitive. "muzzle" is tested before "weapon" so
        /// a weapon muzzle maps to the end bone, and the side is fixed first: a name ending in "l"
        /// or containing "left" is left. For example, "LeftHand" gives "L_Hand", and an unmatched
        /// name falls back to "Chest".
        /// </summary>
        internal static string SocketBone(string name)
        {
            string n = name.ToLowerInvariant(), side = n.EndsWith("l") || n.Contains("left") ? "L_" : "R_";
            if (n == "root") return "";
            if (n.Contains("muzzle")) return "Buffbone_Glb_Weapon_1_end";
            if (n.Contains("weapon") || n.StartsWith("gun")) return "Buffbone_Glb_Weapon_1";
            if (n.Contains("head") || n.Contains("neck")) return "Head";
            if (n.Contains("hand")) return side + "Hand"; if (n.Contains("lowerarm") || n.Contains("elbow")) return side + "Elbow"; if (n.Contains("upperarm") || n.Contains("shoulder")) return side + "Shoulder";
            if (n.Contains("foot") || n.Contains("toe")) return side + "Foot"; if (n.Contains("calf") || n.Contains("lowerleg")) return side + "KneeUpper"; if (n.Contains("thigh") || n.Contains("upperleg")) return side + "Hip";
            if (n.Contains("pelvis") || n.Contains("hip") || n == "stomach") return "Pelvis"; return "Chest";
        }
        /// <summary>
        /// Lifts the foot to 0.1 above the ground, clamped to 0–0.8. For example, a foot at -0.2
        /// over ground 0 gives 0.3.
        /// </summary>
        internal static float FootLift(float foot, float ground) { return Math.Max(0f, Math.Min(.8f, ground + .1f - foot)); }
        /// <summary>
        /// Compares squared distances so no square root is needed; beyond 12 units (144 squared)
        /// counts as outside the mist.
        /// </summary>
        internal static bool Camouflaged(float squaredDistance) { return squaredDistance > MistRadius * MistRadius; }
        internal static float DashSpeed(float sprintSpeed) { return sprintSpeed * 3.5f; }
        internal static bool BodyOverlay(string primitive, string meshPath) { return primitive == "VfxPrimitiveAttachedMesh" || meshPath != null && (meshPath.EndsWith("/Senna_Base.skn", StringComparison.OrdinalIgnoreCase) || meshPath.EndsWith("/Senna_Skin01.skn", StringComparison.OrdinalIgnoreCase)); }
        /// <summary>
        /// Zero or one item leaves the cooldown unchanged. Each extra item adds 0.2 to the divisor,
        /// so 3 items give seconds/1.4.
        /// </summary>
        internal static float Cooldown(float seconds, int items) { return seconds / (1f + .2f * Math.Max(0, items - 1)); }
        internal static float MistSpeed(bool active) { return active ? 1.25f : 1f; }

        /// <summary>
        /// Gives 0.5 per soul, scaled by Power. For example, 10 souls with 2 items give 10*0.5*1.5
        /// = 7.5.
        /// </summary>
        internal static float DamageBonus(int souls, int items) { return Math.Max(0, souls) * .5f * Power(items); }
        /// <summary>
        /// The integer division steps the bonus every 20 souls. For example, 39 souls with 1 item
        /// give 1*5*1 = 5.
        /// </summary>
        internal static float CritBonus(int souls, int items) { return Math.Max(0, souls) / 20 * 5f * Power(items); }
        internal static float RangeBonus(int souls, int items) { return Math.Max(0, souls) / 20 * 5f * Power(items); }
        /// <summary>
        /// Crit above 100 converts at 0.005 per point, reaching the 0.35 cap at 170 crit.
        /// </summary>
        internal static float Lifesteal(float crit) { return Math.Min(.35f, Math.Max(0f, crit - 100f) * .005f); }
        internal static float HitBonus(float damage, float proc, int items) { return Math.Max(0f, damage) * .15f * Power(items) * Math.Min(1f, Math.Max(0f, proc)); }
        /// <summary>
        /// Takes the smaller of 4% of current health and 5× the damage, both scaled by Power.
        /// </summary>
        internal static float Harvest(float currentHealth, float damage, int items) { return Math.Min(Math.Max(0f, currentHealth) * .04f * Power(items), damage * 5f * Power(items)); }
    }

}
