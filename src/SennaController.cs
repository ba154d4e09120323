/*
 * Drives the cannon for one body. On the server, FixedUpdate keeps the Souls buff in step with a
 * SoulBank stored on the master, resolves pending roots, pulses the veil to nearby allies and
 * prunes per-victim marks. CastNative runs the survivor's four abilities, and OnHit, called from
 * the plugin's damage hook, adds bonus damage, lifesteal and a two-hit soul harvest. Update runs
 * on every instance and shows or removes the mist visual according to the Veil buff, so clients
 * follow the replicated buff rather than server fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using R2API.Networking;
using R2API.Networking.Interfaces;
using R2API.Utils;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace SennaRelicCannon
{
    internal sealed class SennaController : MonoBehaviour
    {
        /// <summary>
        /// eReady is the fixedTime when the mist ability is next usable and veilUntil ends the veil
        /// window; the three next* fields throttle work in FixedUpdate.
        /// </summary>
        private CharacterBody body; private SoulBank bank; private float eReady, veilUntil, nextSync, nextCleanup, nextVeilPulse;
        /// <summary>
        /// Holds per-victim state for the two-hit harvest in OnHit; the entries are pruned in
        /// FixedUpdate.
        /// </summary>
        private readonly Dictionary<HealthComponent, Mark> marks = new Dictionary<HealthComponent, Mark>();
        private readonly List<Root> roots = new List<Root>(); private GameObject mist; internal int CompletedShots;
        private void Start()
        {
            body = GetComponent<CharacterBody>();
            // The bank and the starting item are server state, so clients skip this step.
            if (NetworkServer.active) EnsureServerInventory();
        }
        /// <summary>
        /// Runs from Start and again on every server physics tick, so a master that appears later
        /// still gets a bank; an existing SoulBank is reused rather than duplicated.
        /// </summary>
        private void EnsureServerInventory()
        {
            SennaSurvivor.GrantStartingCannon(body);
            if (!bank && body.master)
            {
                bank = body.master.GetComponent<SoulBank>();
                if (!bank) bank = body.master.gameObject.AddComponent<SoulBank>();
            }
        }
        /// <summary>
        /// Destroying the mist here keeps the visual from outliving the body.
        /// </summary>
        private void OnDestroy() { if (mist) Destroy(mist); }
        /// <summary>
        /// FirstUntil is the deadline for the second hit of a harvest pair (0 when no window is
        /// open), and ReadyAt is when the victim can start a new pair.
        /// </summary>
        private sealed class Mark { internal float FirstUntil, ReadyAt; }
        private sealed class Root { internal HealthComponent Target; internal Vector3 Position; internal float Time, Duration, Radius, SplashDamage; }
        private void Update()
        {
            // Senna bodies get the survivor's own mist effect and other holders get the generic
            // asset, both attached to the core transform when it exists.
            if (!body || !Plugin.Veil) return; bool active = body.healthComponent && body.healthComponent.alive && body.HasBuff(Plugin.Veil);
            if (active && !mist)
                mist = SennaSurvivor.IsSenna(body)
                    ? SennaEffects.Mist(body, body.coreTransform ? body.coreTransform : transform)
                    : Assets.Mist(body.coreTransform ? body.coreTransform : transform);
            else if (!active && mist)
            {
                // The end effect is emitted from the server only, so it plays once rather than
                // once per client.
                if (NetworkServer.active && SennaSurvivor.IsSenna(body)) SennaEffects.Emit(body, "EEnd", body.corePosition, body.footPosition, 1f, null);
                Destroy(mist); mist = null;
            }
        }
        private void FixedUpdate()
        {
            if (!NetworkServer.active || !body) return; EnsureServerInventory(); float now = Time.fixedTime; int count = Plugin.Count(body);
            if (now >= nextSync)
            {
                // Desired souls drop to 0 without the item or a bank, so losing the item clears
                // the buff within 0.2 s.
                nextSync = now + 0.2f; int desired = count > 0 && bank ? bank.Souls : 0;
                if (body.GetBuffCount(Plugin.Souls) != desired) body.SetBuffCount(Plugin.Souls.buffIndex, desired);
            }
            // Dead bodies, and non-Senna bodies without the item, end the veil and drop pending
            // roots; the soul sync above still runs for them first.
            if ((count <= 0 && !SennaSurvivor.IsSenna(body)) || !body.healthComponent || !body.healthComponent.alive) { veilUntil = 0; roots.Clear(); return; }
            // The loop runs backwards so RemoveAt does not skip the next root.
            for (int i = roots.Count - 1; i >= 0; i--)
            {
                var r = roots[i];
                // A root follows its target while the target exists and keeps the last known
                // position afterwards.
                if (r.Target && r.Target.body) r.Position = r.Target.body.corePosition;
                // A root fires after its 1 s delay, or early if the target is destroyed or dead;
                // every enemy within Radius of the position is entangled for Duration, takes the
                // splash and gets a beam.
                if (now >= r.Time || !r.Target || !r.Target.alive)
                {
                    // ToArray snapshots the enemies because Deal can kill bodies and change the
                    // instance list during the loop.
                    foreach (CharacterBody other in Enemies().ToArray())
                        if ((other.corePosition - r.Position).sqrMagnitude <= r.Radius * r.Radius)
                        {
                            other.AddTimedBuff(RoR2Content.Buffs.Entangle, r.Duration);
                            if (r.SplashDamage > 0f) Deal(other.healthComponent, r.SplashDamage, other.corePosition);
                            Beam(r.Position, other.corePosition, 0.2f);
                        }
                    if (r.SplashDamage > 0f) SennaEffects.Emit(body, "Root", r.Position, r.Position, r.Radius);
                    roots.RemoveAt(i);
                }
            }
            // Each 0.2 s pulse grants 0.4 s buffs, so the veil stays continuous until veilUntil
            // and lapses at most 0.4 s later.
            if (now < veilUntil && now >= nextVeilPulse)
            {
                nextVeilPulse = now + 0.2f;
                // Allies within the mist radius are veiled. Allies() also includes this body.
                foreach (CharacterBody ally in Allies())
                    if ((ally.corePosition - body.corePosition).sqrMagnitude <= Rules.MistRadius * Rules.MistRadius) { ally.AddTimedBuff(Plugin.Veil, 0.4f); if (!SennaSurvivor.IsSenna(body)) ally.AddTimedBuff(RoR2Content.Buffs.Cloak, 0.4f); }
            }
            // Every 5 s, marks are dropped when their victim is destroyed or more than 6 s has
            // passed since both of their timers.
            if (now >= nextCleanup) { nextCleanup = now + 5f; foreach (var stale in marks.Where(p => !p.Key || now > Math.Max(p.Value.FirstUntil, p.Value.ReadyAt) + 6f).Select(p => p.Key).ToArray()) marks.Remove(stale); }
        }
        /// <summary>
        /// Only this body's Veil buff is cleared; allies keep whatever remains of their 0.4 s
        /// pulse.
        /// </summary>
        private void BreakVeil() { veilUntil = 0; body.ClearTimedBuffs(Plugin.Veil.buffIndex); }
        internal bool MistReady => Time.fixedTime >= eReady;
        internal float MistCooldown => Mathf.Max(0f, eReady - Time.fixedTime);
        internal void CastNative(int ability, Ray? capturedAim = null)
        {
            // Server only, Senna only and alive only; stacks is at least 1 below, so a Senna
            // without the item still casts at one-stack power.
            if (!NetworkServer.active || !SennaSurvivor.IsSenna(body) || !body.healthComponent.alive) return;
            int stacks = Math.Max(1, Plugin.Count(body)); float power = Rules.Power(stacks);
            // Casting anything other than ability 3, the mist, ends the veil.
            if (ability != 3) BreakVeil();
            switch (ability)
            {
                // Ability 1 is a healing beam: 80 units plus a soul-based range bonus, radius 2.2,
                // and 2 × power damage coefficient.
                case 1: FireBeam(80f + Rules.RangeBonus(body.GetBuffCount(Plugin.Souls), stacks), 2.2f, 2f * power, true); break;
                case 2:
                    Ray projectileRay = SennaEffects.AimFromMuzzle(body, body.inputBank.GetAimRay(), 110f);
                    // The muzzle-based aim picks a point 110 units ahead, and the projectile then
                    // starts at aimOrigin and heads toward that point.
                    projectileRay = new Ray(body.aimOrigin, (projectileRay.GetPoint(110f)
                        - body.aimOrigin).normalized);
                    ProjectileManager.instance.FireProjectile(new FireProjectileInfo
                    {
                        projectilePrefab = SennaProjectile.Prefab,
                        position = projectileRay.origin, rotation = Util.QuaternionSafeLookRotation(projectileRay.direction),
                        owner = body.gameObject, damage = body.damage * 1.6f * power, force = 20f, crit = false
                    });
                    SennaEffects.Emit(body, "W", projectileRay.origin, projectileRay.GetPoint(1.5f), 1.5f);
                    break;
                // Ability 3 does nothing while on cooldown; the veil lasts 6 × power seconds,
                // capped at 15.
                case 3: if (!MistReady) break; eReady = Time.fixedTime + Rules.Cooldown(Rules.SennaECooldown, stacks);
                    veilUntil = Time.fixedTime + Mathf.Min(15f, 6f * power);
                    body.AddTimedBuff(Plugin.MistSpeed, Rules.MistSpeedDuration); SennaEffects.Emit(body, "E", body.corePosition, body.footPosition + Vector3.up * 0.1f, 12f); break;
                // Ability 4 fires a 2000-unit beam using the captured aim, then gives every living
                // ally, at any distance and including this body, a barrier of 15% × power of full
                // combined health.
                case 4: FireBeam(2000f, 8f, 8f * power, false, capturedAim); foreach (CharacterBody ally in Allies()) { ally.healthComponent.AddBarrier(ally.healthComponent.fullCombinedHealth * 0.15f * power); SennaEffects.Emit(body, "Shield", ally.corePosition, ally.corePosition, follow: ally); } break;
            }
        }
        internal void ScheduleRoot(HealthComponent target, Vector3 position)
        {
            if (!NetworkServer.active || !target) return;
            // The root fires 1 s later, entangles for 1.5 × power seconds capped at 6, and
            // splashes body.damage × power.
            roots.Add(new Root { Target = target, Position = position, Time = Time.fixedTime + 1f,
                Duration = Mathf.Min(6f, 1.5f * Rules.Power(Math.Max(1, Plugin.Count(body)))), Radius = Rules.WRootRadius,
                SplashDamage = body.damage * Rules.Power(Math.Max(1, Plugin.Count(body))) });
        }
        internal void GainSoul(Vector3 origin)
        {
            // This requires a bank and the item, and it sets the buff at once instead of waiting
            // for the 0.2 s sync.
            if (!bank || Plugin.Count(body) <= 0) return; bank.Souls++; body.SetBuffCount(Plugin.Souls.buffIndex, bank.Souls);
            if (SennaSurvivor.IsSenna(body))
                SennaEffects.Emit(body, "Soul", body.corePosition, origin);
            else
                EffectManager.SpawnEffect(Plugin.SoulPrefab, new EffectData { origin = origin, start = body.corePosition, scale = 0.3f }, true);
        }
        internal void SetSoulsForTest(int value)
        {
            if (!NetworkServer.active || !bank) return;
            // The value is clamped to 0–10000, and the buff shows 0 when the body lacks the item.
            bank.Souls = Mathf.Clamp(value, 0, 10000); body.SetBuffCount(Plugin.Souls.buffIndex, Plugin.Count(body) > 0 ? bank.Souls : 0);
        }
        internal void ResetCooldownsForTest() { eReady = 0; }
        internal string Status()
        {
            float now = Time.fixedTime;
            return $"Senna: items={Plugin.Count(body)}, souls={(bank ? bank.Souls : body.GetBuffCount(Plugin.Souls))}, " +
                   $"E={Mathf.Max(0, eReady - now):F1}s";
        }
        internal void OnHit(DamageReport report)
        {
            // The proc coefficient is clamped to 0–1 and scales lifesteal; stacks of 0 bail out
            // even though the plugin already checks for the item.
            int stacks = Plugin.Count(body); if (stacks <= 0) return; float now = Time.fixedTime; float p = Mathf.Clamp01(report.damageInfo.procCoefficient);
            BreakVeil(); body.AddTimedBuff(Plugin.Haste, 0.5f);
            // Projectile hits skip the AttackHit effect.
            if (SennaSurvivor.IsSenna(body) && (!report.damageInfo.inflictor || !report.damageInfo.inflictor.GetComponent<ProjectileController>()))
                SennaEffects.Emit(body, "AttackHit", report.damageInfo.position, report.damageInfo.position, follow: report.victimBody);
            // Bonus damage goes through Deal at proc 0, so it never comes back into OnHit.
            Deal(report.victim, Rules.HitBonus(report.damageDealt, p, stacks), report.damageInfo.position);
            float heal = report.damageDealt * Rules.Lifesteal(body.crit) * p; if (heal > 0) body.healthComponent.Heal(heal, default(ProcChainMask), true);
            if (report.victim && report.victim.alive)
            {
                if (!marks.TryGetValue(report.victim, out Mark mark)) { mark = new Mark(); marks.Add(report.victim, mark); }
                // Example: a hit at t=10 opens a window to 14; a hit at 12 harvests a soul and
                // deals Harvest damage, and ReadyAt becomes 18. Hits before 18 are ignored, and a
                // hit after an expired window opens a new one.
                if (now >= mark.ReadyAt)
                {
                    if (mark.FirstUntil >= now && mark.FirstUntil > 0) { mark.FirstUntil = 0; mark.ReadyAt = now + 6f; GainSoul(report.victimBody.corePosition); Deal(report.victim, Rules.Harvest(report.victim.health, body.damage, stacks), report.victimBody.corePosition); }
                    else mark.FirstUntil = now + 4f;
                }
            }
        }
        /// <summary>
        /// Enemies are hit inside a capsule along the ray: the projection must lie in 0..range and
        /// the side distance within radius plus the enemy's radius. For example, radius 2.2 and
        /// body radius 1 reach 3.2 units, so an offset of 3 hits.
        /// </summary>
        private void FireBeam(float range, float radius, float coefficient, bool heal, Ray? capturedAim = null)
        {
            Ray ray = capturedAim ?? (body.inputBank ? body.inputBank.GetAimRay() : new Ray(body.corePosition, transform.forward));
            bool senna = SennaSurvivor.IsSenna(body);
            // For Senna, the healing beam is re-aimed from the muzzle, while the other beam keeps
            // the aim direction and only moves its origin to the muzzle.
            if (senna) ray = heal
                ? SennaEffects.AimFromMuzzle(body, ray, range)
                : new Ray(SennaEffects.Muzzle(body), ray.direction);
            Vector3 end = ray.origin + ray.direction * range;
            foreach (CharacterBody other in Enemies().ToArray())
            {
                Vector3 delta = other.corePosition - ray.origin; float along = Vector3.Dot(delta, ray.direction);
                if (along < 0 || along > range || (delta - ray.direction * along).sqrMagnitude > Mathf.Pow(radius + other.radius, 2)) continue;
                Deal(other.healthComponent, body.damage * coefficient, other.corePosition);
                if (senna) SennaEffects.Emit(
                    body, heal ? "QHit" : "RHit", other.corePosition,
                    other.corePosition, follow: other);
                if (heal) other.AddTimedBuff(Plugin.Slow, 2f);
            }
            if (heal)
                foreach (CharacterBody ally in Allies())
                {
                    Vector3 delta = ally.corePosition - ray.origin; float along = Vector3.Dot(delta, ray.direction);
                    // The caster is always healed, and other allies only within 4 units (16 is 4
                    // squared) of the beam line.
                    if (ally == body || (along >= 0 && along <= range && (delta - ray.direction * along).sqrMagnitude <= 16))
                    {
                        ally.healthComponent.Heal(ally.healthComponent.fullHealth * 0.05f * Rules.Power(Plugin.Count(body)), default(ProcChainMask), true);
                        if (senna) SennaEffects.Emit(
                            body, "QHeal", ally.corePosition,
                            ally.corePosition, follow: ally);
                    }
                }
            if (senna)
                SennaEffects.Emit(body, heal ? "Q" : "R", ray.origin, end, radius * 2);
            else
                Beam(ray.origin, end, radius * 0.25f);
        }
        /// <summary>
        /// Living bodies on neither the neutral team nor this body's team.
        /// </summary>
        private IEnumerable<CharacterBody> Enemies() => CharacterBody.readOnlyInstancesList.Where(other => other && other.healthComponent && other.healthComponent.alive && other.teamComponent && other.teamComponent.teamIndex != TeamIndex.Neutral && other.teamComponent.teamIndex != body.teamComponent.teamIndex);
        /// <summary>
        /// Includes this body itself.
        /// </summary>
        private IEnumerable<CharacterBody> Allies() => CharacterBody.readOnlyInstancesList.Where(other => other && other.healthComponent && other.healthComponent.alive && other.teamComponent && other.teamComponent.teamIndex == body.teamComponent.teamIndex);
        /// <summary>
        /// Dead targets and non-positive damage are skipped; the hit is non-crit, proc 0 and uses
        /// the bleed damage colour.
        /// </summary>
        private void Deal(HealthComponent target, float damage, Vector3 position)
        {
            if (!target || !target.alive || damage <= 0) return;
            target.TakeDamage(new DamageInfo { attacker = body.gameObject, inflictor = body.gameObject, damage = damage,
                position = position, procCoefficient = 0f, crit = false, damageType = DamageType.Generic, damageColorIndex = DamageColorIndex.Bleed });
        }
        /// <summary>
        /// The effect data runs from start to end, with origin holding the end point and scale
        /// holding the width.
        /// </summary>
        private static void Beam(Vector3 start, Vector3 end, float width) => EffectManager.SpawnEffect(Plugin.BeamPrefab, new EffectData { start = start, origin = end, scale = width }, true);
    }
}
