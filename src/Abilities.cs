/*
 * Runs each of the character's five casts as one skill state, with each sealed subclass fixing
 * only the Ability index from 0 to 4. OnEnter fixes the aim, the piercing flag and the duration,
 * starts the cast presentation, and picks a dash direction. FixedUpdate drives the horizontal dash
 * for index 3, fires once at fireAt (damage and effects only on the server), and lets the
 * authority return to the main state when the duration ends. OnSerialize and OnDeserialize carry
 * the piercing flag, duration and aim to other peers, so OnEnter does not recompute them there.
 */
using EntityStates;
using HG;
using R2API;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace SennaRelicCannon;

public abstract class SennaCast: BaseSkillState
{
    private float duration, fireAt;
    private bool fired, piercing;
    private Vector3 dashDirection;
    private Ray castAim;
    private float sprintSpeed;
    private bool receivedParameters;
    protected abstract int Ability { get; }

    public override void OnEnter()
    {
        base.OnEnter();
        // Values that arrived through OnDeserialize are kept instead of being rolled again, so
        // every peer times the cast the same way.
        if (!receivedParameters)
        {
            castAim = base.GetAimRay();
            var c = base.characterBody.GetComponent<SennaController>();
            // The piercing roll happens only for the basic attack and only on the authority, using
            // the controller's shot count, or 0 when there is no controller.
            if (Ability == 0 && base.isAuthority) piercing = Rules.PiercingShot(c ? c.CompletedShots : 0);
            // Indices 3 and 4 ignore attack speed, and the speed used is at least .1. For example,
            // index 0 at attack speed 2 gives 1.1 / 2 = .55 s.
            duration = (Ability == 0 ? 1.1f : Ability == 4 ? 1.4f : Ability == 2 ? 1f : .7f) / Mathf.Max(.1f, Ability == 4 || Ability == 3 ? 1f : base.attackSpeedStat);
        }
        if (Ability == 3)
        {
            base.characterBody.isSprinting = true;
            base.characterBody.RecalculateStats();
            // The dash base is the larger of the stat move speed and the current horizontal
            // velocity, so a cast that starts mid-sprint does not slow down.
            sprintSpeed = Mathf.Max(base.characterBody.moveSpeed, new Vector2(base.characterMotor.velocity.x, base.characterMotor.velocity.z).magnitude);
        }
        // The fire time is a fraction of the duration. Index 0 with duration .55 fires at .077 s
        // when not piercing and at .1925 s when piercing, while index 3 fires on the first tick.
        fireAt = Ability == 3 ? 0f : duration * (Ability == 4 ? .39f : Ability == 2 ? .3f : Ability == 0 && !piercing ? .14f : .35f);
        if (Ability != 3) base.characterBody.SetAimTimer(duration + 1f);
        if (base.isAuthority || NetworkServer.active) SennaNetwork.PlayCast(base.characterBody, Ability, piercing, duration);
        if (NetworkServer.active) SennaNetwork.SendCast(base.characterBody, Ability, piercing, duration);
        dashDirection = base.inputBank.moveVector;
        // With no movement input the dash follows the aim. Zeroing y and normalizing keeps the
        // dash flat.
        if (dashDirection.sqrMagnitude < .1f) dashDirection = base.GetAimRay().direction;
        dashDirection.y = 0f;
        dashDirection.Normalize();
        if (NetworkServer.active && Ability == 4) SennaEffects.Emit(base.characterBody, "Charge", base.characterBody.footPosition, base.characterBody.footPosition + castAim.direction * 120f, 10f);
    }

    public override void OnSerialize(NetworkWriter writer)
    {
        base.OnSerialize(writer);
        writer.Write(piercing);
        writer.Write(duration);
        writer.Write(castAim.origin);
        writer.Write(castAim.direction);
    }

    public override void OnDeserialize(NetworkReader reader)
    {
        base.OnDeserialize(reader);
        piercing = reader.ReadBoolean();
        // Received durations are clamped to .05–20 s, which bounds how long a remote state can
        // run.
        duration = Mathf.Clamp(reader.ReadSingle(), .05f, 20f);
        castAim = new Ray(reader.ReadVector3(), reader.ReadVector3());
        receivedParameters = true;
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        if (Ability == 3 && base.isAuthority && base.characterMotor)
        {
            base.characterMotor.moveDirection = Vector3.zero;
            var speed = base.fixedAge < .55f ? Rules.DashSpeed(sprintSpeed) : base.characterBody.moveSpeed;
            // For the first .55 s the dash uses the dash speed, then normal move speed. Upward
            // velocity is kept, but falling is cancelled while dashing.
            base.characterMotor.velocity = dashDirection * speed + Vector3.up * Mathf.Max(0f, base.characterMotor.velocity.y);
        }
        if (!fired && base.fixedAge >= fireAt)
        {
            fired = true;
            var c = base.characterBody.GetComponent<SennaController>();
            // The shot counter increments on every peer that runs the state, before the server
            // check, so the next piercing roll sees it.
            if (Ability == 0 && c) c.CompletedShots++;
            if (NetworkServer.active)
            {
                if (Ability == 0)
                {
                    // The muzzle aim is computed with range extended by Souls buff stacks and the
                    // plugin count.
                    var muzzleAim = SennaEffects.AimFromMuzzle(base.characterBody, base.GetAimRay(), 60f + Rules.RangeBonus(base.characterBody.GetBuffCount(Plugin.Souls), Plugin.Count(base.characterBody)));
                    new BulletAttack { owner = gameObject, weapon = gameObject, origin = muzzleAim.origin, aimVector = muzzleAim.direction, maxDistance = 60f, radius = .35f, damage = damageStat * 2.5f, procCoefficient = 1f, isCrit = base.RollCrit(), bulletCount = 1, minSpread = 0f, maxSpread = 0f, force = 80f, hitEffectPrefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/ImpactEffects/HitsparkCommando") }.Fire();
                    // A piercing shot hands off to native cast 1 instead of emitting the plain
                    // attack effect.
                    if (piercing) c?.CastNative(1);
                    else SennaEffects.Emit(base.characterBody, "Attack", muzzleAim.origin, SennaEffects.TargetPoint(base.characterBody, muzzleAim, 60f + Rules.RangeBonus(base.characterBody.GetBuffCount(Plugin.Souls), Plugin.Count(base.characterBody))), .5f);
                }
                else c?.CastNative(Ability, Ability == 4 ? castAim : null);
            }
        }
        if (base.fixedAge >= duration && base.isAuthority) outer.SetNextStateToMain();
    }

    public override InterruptPriority GetMinimumInterruptPriority() {
        return InterruptPriority.Skill;
    }

    /// <summary>
    /// On exit the dash sets sprint again and carries its direction at normal move speed, keeping
    /// momentum and vertical velocity.
    /// </summary>
    public override void OnExit()
    {
        if (Ability == 3 && base.isAuthority && base.characterMotor)
        {
            base.characterBody.isSprinting = true;
            base.characterBody.RecalculateStats();
            base.characterMotor.velocity = dashDirection * base.characterBody.moveSpeed + Vector3.up * base.characterMotor.velocity.y;
        }
        base.OnExit();
    }
}
public sealed class SennaAttack: SennaCast { protected override int Ability => 0; }
public sealed class SennaQ: SennaCast { protected override int Ability => 1; }
public sealed class SennaW: SennaCast { protected override int Ability => 2; }
public sealed class SennaE: SennaCast { protected override int Ability => 3; }
public sealed class SennaR: SennaCast { protected override int Ability => 4; }
