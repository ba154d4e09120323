// Stand-in for the game RoR2: damage data, damage events and BulletAttack.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    [Flags]
    public enum DamageType : uint { Generic = 0, NonLethal = 1, BypassArmor = 2 }

    public enum DamageColorIndex { Default, Bleed }

    public struct ProcChainMask { }

    public class DamageInfo
    {
        public GameObject attacker, inflictor;
        public float damage;
        public bool crit;
        public Vector3 position;
        public float procCoefficient = 1f;
        public DamageType damageType = DamageType.Generic;
        public DamageColorIndex damageColorIndex = DamageColorIndex.Default;
        public bool rejected;
    }

    public class DamageReport
    {
        public readonly DamageInfo damageInfo;
        public readonly CharacterBody attackerBody, victimBody;
        public readonly HealthComponent victim;
        public readonly float damageDealt;
        public readonly TeamIndex victimTeamIndex;
        public readonly bool isFriendlyFire, victimIsBoss, victimIsElite;

        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt)
        {
            this.damageInfo = damageInfo; this.victim = victim; this.damageDealt = damageDealt;
            GameObject attacker = damageInfo.attacker;
            attackerBody = attacker ? attacker.GetComponent<CharacterBody>() : null;
            victimBody = victim ? victim.body : null;
            TeamIndex attackerTeamIndex = TeamComponent.Of(attacker);
            victimTeamIndex = victim ? TeamComponent.Of(victim.gameObject) : TeamIndex.None;
            isFriendlyFire = attacker && attackerTeamIndex != TeamIndex.None && attackerTeamIndex == victimTeamIndex;
            victimIsBoss = victimBody && victimBody.isBoss;
            victimIsElite = victimBody && victimBody.isElite;
        }
    }

    public static class GlobalEventManager
    {
        public static event Action<DamageReport> onServerDamageDealt;
        public static event Action<DamageReport> onCharacterDeathServer;

        internal static void ServerDamageDealt(DamageReport report) => onServerDamageDealt?.Invoke(report);
        internal static void ServerCharacterDeath(DamageReport report) => onCharacterDeathServer?.Invoke(report);
    }

    /// <summary>Finds what a ray (thickened by a radius for hurtboxes) meets first.</summary>
    internal static class HitSearch
    {
        internal struct Hit { internal Collider collider; internal HurtBox hurtBox; internal Vector3 point, normal; internal float distance; }

        private static bool Enemy(HurtBox box, GameObject owner, TeamIndex ownerTeam)
        {
            if (!box || !box.healthComponent || !box.healthComponent.alive) return false;
            if (owner && box.healthComponent.gameObject == owner) return false;
            return ownerTeam == TeamIndex.None || TeamComponent.Of(box.healthComponent.gameObject) != ownerTeam;
        }

        /// <summary>World colliders block; hurtboxes of the owner's team are passed through.</summary>
        internal static bool Find(Vector3 origin, Vector3 direction, float distance, float radius, GameObject owner, ICollection<Collider> skip, out Hit result)
        {
            result = default;
            if (distance <= 0f || direction.sqrMagnitude < 1e-8f) return false;
            direction = direction.normalized;
            TeamIndex ownerTeam = TeamComponent.Of(owner);
            bool found = false;
            float best = float.PositiveInfinity;
            int mask = LayerIndex.world.mask | LayerIndex.entityPrecise.mask;
            foreach (RaycastHit hit in Physics.RaycastAll(new Ray(origin, direction), distance, mask, QueryTriggerInteraction.Collide))
            {
                if (!hit.collider || hit.distance >= best || (skip != null && skip.Contains(hit.collider))) continue;
                HurtBox box = hit.collider.GetComponent<HurtBox>();
                if (box ? !Enemy(box, owner, ownerTeam) : hit.collider.gameObject.layer != LayerIndex.world.intVal) continue;
                best = hit.distance; found = true;
                result = new Hit { collider = hit.collider, hurtBox = box, point = hit.point, normal = hit.normal, distance = hit.distance };
            }
            if (radius <= 0f) return found;
            // The radius: hurtboxes whose bounds come within it of the ray segment.
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
            {
                if (!body) continue;
                foreach (HurtBox box in body.GetComponentsInChildren<HurtBox>())
                {
                    Collider collider = box.GetComponent<Collider>();
                    if (!collider || !collider.enabled || !Enemy(box, owner, ownerTeam) || (skip != null && skip.Contains(collider))) continue;
                    Bounds bounds = collider.bounds;
                    float along = Vector3.Dot(bounds.center - origin, direction);
                    if (along < 0f || along > distance || along >= best) continue;
                    Vector3 onRay = origin + direction * along;
                    Vector3 min = bounds.min, max = bounds.max;
                    Vector3 inBox = new Vector3(Mathf.Clamp(onRay.x, min.x, max.x), Mathf.Clamp(onRay.y, min.y, max.y), Mathf.Clamp(onRay.z, min.z, max.z));
                    if ((onRay - inBox).sqrMagnitude > radius * radius) continue;
                    best = along; found = true;
                    Vector3 normal = onRay - bounds.center;
                    result = new Hit { collider = collider, hurtBox = box, point = inBox, normal = normal.sqrMagnitude > 1e-8f ? normal.normalized : -direction, distance = along };
                }
            }
            return found;
        }
    }

    public class BulletAttack
    {
        public GameObject owner, weapon, hitEffectPrefab;
        public Vector3 origin, aimVector;
        public float maxDistance = 200f, radius, damage = 1f, procCoefficient = 1f, minSpread, maxSpread, force;
        public bool isCrit;
        public uint bulletCount = 1;

        /// <summary>The plugin fires single bullets without spread, so the stand-in fires one straight bullet.</summary>
        public struct FireArgs
        {
            public Vector3 origin, aimVector;
        }

        /// <summary>
        /// This stub fires one straight bullet and ignores bulletCount, minSpread, maxSpread and
        /// force; the game's BulletAttack fires bulletCount bullets spread between minSpread and
        /// maxSpread and applies force to what it hits.
        /// </summary>
        public void Fire()
        {
            Fire(new FireArgs { origin = origin, aimVector = aimVector });
        }

        /// <summary>The one firing path: range, radius and damage are read from the fields at this point.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Fire(FireArgs args)
        {
            Vector3 direction = args.aimVector.sqrMagnitude > 1e-8f ? args.aimVector.normalized : Vector3.forward;
            if (!HitSearch.Find(args.origin, direction, maxDistance, radius, owner, null, out HitSearch.Hit hit)) return;
            if (hit.hurtBox)
                hit.hurtBox.healthComponent.TakeDamage(new DamageInfo
                {
                    attacker = owner, inflictor = weapon, damage = damage, crit = isCrit, position = hit.point, procCoefficient = procCoefficient
                });
            if (hitEffectPrefab)
                EffectManager.SpawnEffect(hitEffectPrefab, new EffectData { origin = hit.point, rotation = Util.QuaternionSafeLookRotation(hit.normal) }, true);
        }
    }
}
