/*
 * Drives the character model's Animator from gameplay state instead of the game's own animation
 * logic. Each Update restores grounding, re-selects the active Animator, samples velocity, and
 * cross-fades to a locomotion, air, mist, death or lobby state. Play opens a busy window for a
 * cast, which pauses locomotion selection and can switch to a recovery clip partway through.
 * LateUpdate applies the air pose and grounding, fires the timed particle and sound events of the
 * current clip, and hides gun renderers. A second Animator layer overlays locomotion on the legs
 * during some attacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace SennaRelicCannon;

internal sealed class SennaAnimation : MonoBehaviour
{
    CharacterBody body;
    Animator animator;

    internal Transform Muzzle => muzzle;

    void StopLobbySounds() { foreach (var e in lobbySounds) e.Dispose(); lobbySounds.Clear(); }
    /// <summary>
    /// Sounds started outside a run and any grounding changes are undone when the component is
    /// disabled.
    /// </summary>
    void OnDisable() { StopLobbySounds(); grounding.Restore(); }

    Renderer[] gunRenderers = [];
    Transform muzzle;
    string current;
    float busyUntil, recoverAt;
    string recovery;
    float hideBarrelsAt, restoreBarrelsAt;
    private string timelineState;
    private float timelineTime;
    private int nextEvent;
    private readonly List<string> activeEffects = [];
    /// <summary>
    /// Forces the sprint state until this time. Play sets it 8 s ahead for E.
    /// </summary>
    internal float SprintUntil;
    float stridePhase, legWeight;
    string legState;
    Vector3 lastPosition, observedVelocity;
    bool sampledPosition;
    private readonly List<IDisposable> lobbySounds = [];
    private readonly SennaGrounding grounding = new();
    private readonly SennaAirPose air = new();

    internal Vector3 MotionVelocity { get; private set; }
    /// <summary>
    /// With authority over the motor, the motor velocity is used directly. Otherwise velocity comes
    /// from frame-to-frame displacement, smoothed exponentially.
    /// </summary>
    private void SampleMotion()
    {
        if (!body)
        {
            MotionVelocity = Vector3.zero;
            return;
        }
        var position = body.transform.position;
        if (body.characterMotor && body.characterMotor.hasEffectiveAuthority)
            MotionVelocity = body.characterMotor.velocity;
        else
        {
            var displacement = sampledPosition ? position - lastPosition : Vector3.zero;
            // A jump of 20 units or more (squared distance of 400) counts as a teleport and
            // measures zero. At 60 fps the smoothing factor 1 - e^(-0.25) is about .22.
            var measured = displacement.sqrMagnitude < 400f && Time.deltaTime > 0.00001f ? displacement / Time.deltaTime : Vector3.zero;
            observedVelocity = Vector3.Lerp(observedVelocity, measured, 1f - Mathf.Exp(-Time.deltaTime * 15f));
            MotionVelocity = observedVelocity;
        }
        lastPosition = position;
        sampledPosition = true;
    }
    internal string MotionStatus => $"air={air.Airborne} context={air.Context} base={current} legs={legWeight:F2}";

    private void Start()
    {
        body = GetComponentInParent<CharacterBody>();
        if (!body) body = GetComponent<CharacterModel>().body;
        SelectAnimator();
    }

    private void SelectAnimator()
    {
        if (!body) body = GetComponentInParent<CharacterBody>();
        if (!body) body = GetComponent<CharacterModel>().body;
        // The first Animator active in the hierarchy is chosen, so a skin swap that activates
        // another model changes the selection.
        var selected = GetComponentsInChildren<Animator>().FirstOrDefault(a => a.gameObject.activeInHierarchy);
        if (body && body.modelLocator && body.modelLocator.modelAnimator != selected) body.modelLocator.SetAnimator(selected);
        // Per-animator state is reset only when the selection actually changes.
        if (selected == animator) return;
        StopLobbySounds();
        animator = selected;
        if (body && body.modelLocator) body.modelLocator.SetAnimator(animator);
        current = null;
        busyUntil = recoverAt = 0f;
        legWeight = 0f;
        stridePhase = 0f;
        legState = null;
        gunRenderers = animator ? [.. animator.GetComponentsInChildren<Renderer>(true).Where(r => r.name.IndexOf("Gun_", StringComparison.OrdinalIgnoreCase) >= 0)] : [];
        muzzle = animator ? animator.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name.Equals("Buffbone_Glb_Weapon_1_end", StringComparison.OrdinalIgnoreCase)) : null;
    }

    private void LateUpdate()
    {
        if (SceneManager.GetActiveScene().name == "KingEnderBrine_IDRS_Editor") return;
        // Inside a run, a disabled Animator means another system owns the model, so nothing is
        // applied.
        if (Run.instance && animator && !animator.enabled) return;
        if (animator) air.Apply(body, MotionVelocity);
        if (animator) grounding.Apply(animator, body);
        AnimateOriginalEffects();
        var invisible = body && Plugin.Veil && body.HasBuff(Plugin.Veil);
        // Guns hide while the Veil buff is present or during an E cast. Barrel parts also hide
        // from 39% of an R cast until its end.
        foreach (var gun in gunRenderers) if (gun) gun.forceRenderingOff = invisible || current == "E" && Time.time < busyUntil || Time.time >= hideBarrelsAt && Time.time < restoreBarrelsAt && gun.name.IndexOf("Barrel", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private void AnimateOriginalEffects()
    {
        if (!animator || current == null) return;
        var state = animator.GetCurrentAnimatorStateInfo(0);
        if (animator.IsInTransition(0))
        {
            var next = animator.GetNextAnimatorStateInfo(0);
            // During a transition into the current state, the incoming state's time is used so
            // that events fire during the blend.
            if (next.shortNameHash == Animator.StringToHash(current)) state = next;
        }
        if (state.shortNameHash != Animator.StringToHash(current)) return;
        var skin = animator.name.IndexOf("TrueDamage", StringComparison.OrdinalIgnoreCase) >= 0 ? "TrueDamage" : "Base";
        var motion = SennaParticles.Motion(skin, current);
        if (motion == null) return;
        var now = state.loop ? state.normalizedTime % 1f : state.normalizedTime;
        // The event cursor resets on a state change or when time falls back by more than .25, as
        // happens when a loop wraps from .95 to .02.
        if (timelineState != current || now < timelineTime - .25f) { timelineState = current; nextEvent = 0; }
        timelineTime = now;
        // Normalized time is mapped to clip frames. For example, .5 of a 40-frame clip gives frame
        // 20, and every pending event at frame 20 or earlier fires this frame.
        var clipFrame = Mathf.Clamp01(now) * motion.frames;
        while (nextEvent < motion.events.Length && motion.events[nextEvent].frame <= clipFrame)
        {
            var entry = motion.events[nextEvent++];
            var bone = string.IsNullOrEmpty(entry.bone)
                ? animator.transform
                : animator.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name.Equals(entry.bone, StringComparison.OrdinalIgnoreCase)) ?? animator.transform;
            // Outside a run every effect plays. In a run, none play for the TrueDamage skin or for
            // the listed states.
            if ((!Run.instance || skin != "TrueDamage" && current != "W" && current != "WOut" && current != "E" && current != "MistIdle" && current != "MistRun" && current != "R" && current != "ROut") && !string.IsNullOrEmpty(entry.effect))
            {
                // Spawned effects are tracked so that CrossFade can stop them when the state
                // changes.
                if (entry.stop) SennaParticles.Stop(skin, entry.effect, animator.transform);
                else if (SennaParticles.Spawn(skin, entry.effect, body, bone, bone.position, body && body.inputBank ? body.inputBank.aimDirection : animator.transform.forward) > 0f)
                    activeEffects.Add(entry.effect);
            }
            if (Rules.PlayAnimationSound(Run.instance, entry.sound))
            {
                var name = entry.sound.Replace("Play_sfx_SennaSkin01_", "").Replace("Play_sfx_Senna_", "");
                var sound = SennaAudio.Play(skin, "Event_" + name, bone.position, false, !Run.instance);
                // Sounds played outside a run are kept so they can be disposed on the next
                // cross-fade, animator change or disable.
                if (!Run.instance && sound != null) lobbySounds.Add(sound);
            }
        }
    }

    private void Update()
    {
        grounding.Restore();
        SelectAnimator();
        SampleMotion();
        if (!animator || (Run.instance && !animator.enabled)) return;
        if (SceneManager.GetActiveScene().name == "KingEnderBrine_IDRS_Editor") return;
        air.Tick(animator, body, MotionVelocity);
        UpdateLegs();
        if (!Run.instance) animator.enabled = true;
        // While busy, only the recovery switch runs. Its speed stretches the recovery clip over
        // the remaining window: with .18 s left and a .9 s clip, speed is 5.
        if (Time.time < busyUntil) { if (recoverAt > 0 && Time.time >= recoverAt) { recoverAt = 0; CrossFade(recovery, .1f); var c = Clip(recovery); animator.speed = c ? c.length / Mathf.Max(.05f, busyUntil - Time.time) : 1f; } return; }
        // A missing body or health component counts as alive.
        var alive = !body || !body.healthComponent || body.healthComponent.alive;
        var horizontal = body && body.characterMotor ? new Vector2(MotionVelocity.x, MotionVelocity.z).magnitude : 0f;
        var moving = horizontal > .35f;
        var invisible = body && Plugin.Veil && body.HasBuff(Plugin.Veil);
        var sprinting = body && (body.isSprinting || horizontal >= 10.5f || Time.time < SprintUntil);
        // The order of checks is: no run or no body gives Recall, then dead gives Death, then Veil
        // gives the mist states, then airborne gives the air state, then moving gives Sprint, Run
        // (8.5 or more) or Walk, and otherwise Idle.
        var state = Run.instance && body ? alive ? invisible ? moving ? "MistRun" : "MistIdle" : air.Airborne ? air.State : moving ? sprinting ? "Sprint" : horizontal >= 8.5f ? "Run" : "Walk" : "Idle" : "Death" : "Recall";
        // Outside a run, the state is also re-applied if the Animator drifted elsewhere while not
        // transitioning.
        if (current != state || !Run.instance && !animator.IsInTransition(0) && animator.GetCurrentAnimatorStateInfo(0).shortNameHash != Animator.StringToHash(state)) CrossFade(state);
        if (air.Airborne)
        {
            animator.speed = 0f;
            // While airborne the clip is frozen and scrubbed directly to the air phase.
            animator.Play(state, 0, air.Phase);
            animator.Update(0f);
        }
        else if (moving && alive)
        {
            // These are the reference speeds each locomotion clip is paired with when scaling
            // playback.
            var speed = state == "Walk" ? 5.5f : state == "Sprint" ? 11f : 8.5f;
            animator.speed = Rules.AnimationSpeed(horizontal, speed);
        }
        else animator.speed = 1f;
    }

    private void UpdateLegs()
    {
        // The leg overlay runs only in a run with a second layer, a body and a motor.
        if (animator.layerCount < 2 || !body || !body.characterMotor || !Run.instance) return;
        var horizontal = new Vector2(MotionVelocity.x, MotionVelocity.z).magnitude;
        // The overlay is used only while busy with Attack, Q or QOut and while moving or airborne.
        // Its weight ramps at 12 per second, so a full blend takes about .083 s.
        var attacking = Time.time < busyUntil && (current == "Attack" || current == "Q" || current == "QOut") && (horizontal > .35f || air.Airborne);
        var state = air.Airborne ? air.State : body.isSprinting ? "Sprint" : horizontal >= 8.5f ? "Run" : "Walk";
        // When the blend starts, the stride phase is taken from the base layer so the legs
        // continue mid-step.
        if (attacking && legWeight == 0f) stridePhase = animator.GetCurrentAnimatorStateInfo(0).normalizedTime;
        legWeight = Mathf.MoveTowards(legWeight, attacking ? 1 : 0, Time.deltaTime * 12f);
        animator.SetLayerWeight(1, legWeight);
        if (legWeight <= 0f)
        {
            var stance = animator.GetCurrentAnimatorStateInfo(0);
            // At zero weight, layer 1 is kept in step with the base stance so that later blends
            // start aligned.
            animator.Play(state, 1, air.Airborne ? air.Phase : stance.IsName(state) ? stance.normalizedTime : .2f);
            legState = state;
            return;
        }
        var clip = Clip(state);
        if (air.Airborne) stridePhase = air.Phase;
        else stridePhase += Time.deltaTime * Rules.AnimationSpeed(horizontal, state == "Walk" ? 5.5f : state == "Sprint" ? 11f : 8.5f) / Mathf.Max(.1f, clip.length);
        // A changed leg state cross-fades in at the same stride phase. Otherwise the layer is set
        // to the phase directly.
        if (legState != state) { animator.CrossFadeInFixedTime(state, .1f, 1, clip.length * (stridePhase % 1f)); legState = state; }
        else if (!animator.IsInTransition(1)) animator.Play(state, 1, stridePhase);
    }

    private AnimationClip Clip(string state) {
        // Matches a clip named exactly as the state or ending in "|" plus the state.
        return animator.runtimeAnimatorController.animationClips.FirstOrDefault(c=>c.name==state||c.name.EndsWith("|"+state));
    }
    private void CrossFade(string state, float fade = .18f)
    {
        StopLobbySounds();
        var skin = animator.name.IndexOf("TrueDamage", StringComparison.OrdinalIgnoreCase) >= 0 ? "TrueDamage" : "Base";
        foreach (var effect in activeEffects) SennaParticles.Stop(skin, effect, animator.transform);
        activeEffects.Clear();
        current = state;
        if (state == "Recall") Plugin.Log.LogInfo("Senna lobby: original Recall animation active (" + skin + ").");
        // Entering locomotion while the legs overlay is active starts at the overlay's stride
        // phase.
        var time = legWeight > 0f && (state == "Walk" || state == "Run" || state == "Sprint") ? Clip(state).length * (stridePhase % 1f) : 0f;
        animator.CrossFadeInFixedTime(state, fade, 0, time);
    }

    internal void Play(string state, float duration)
    {
        SelectAnimator();
        if (!animator) return;
        recovery = state == "Q" ? "QOut" : state == "W" ? "WOut" : state == "R" ? "ROut" : null;
        // Casts with a recovery clip show the main clip for 82% of the duration. For Q at 1.1 s
        // that is .902 s, so a 1.8 s clip plays at about 2x speed.
        var visible = recovery != null ? duration * .82f : duration;
        busyUntil = Time.time + duration;
        recoverAt = recovery != null ? Time.time + visible : 0f;
        var clip = Clip(state);
        animator.speed = clip && visible > 0f ? clip.length / visible : 1f;
        CrossFade(state, .06f);
        if (state == "E") SprintUntil = Time.time + 8f;
        if (state == "R") { hideBarrelsAt = Time.time + duration * .39f; restoreBarrelsAt = Time.time + duration; }
    }
}
