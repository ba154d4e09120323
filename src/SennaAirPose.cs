/*
 * Bends the hip and knee bones of the rig while the body is airborne. Tick must run each frame
 * before Apply. It undoes the previous Apply, rebinds the bones when the Animator changes, decides
 * whether the body is airborne, latches the takeoff context and eases the blend weight. Apply then
 * rotates the bones by that weight and records their prior rotations in the shared dictionary so
 * the next Tick can restore them. Apply reads the bone arrays that Tick fills.
 */
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;

namespace SennaRelicCannon
{
    /// <summary>
    /// Body-only airborne leg pose. The takeoff context (idle, walk or sprint) picks
    /// the leg shape; the pose is held fully while rising and eased lighter in descent.
    /// </summary>
    internal sealed class SennaAirPose
    {
        internal bool Airborne { get; private set; }
        internal int Context { get; private set; } // 0 idle, 1 walk, 2 sprint
        internal string State { get; private set; } = "Idle";
        internal float Phase { get; private set; }
        private Animator rig; private Transform[] hips, knees, feet; private float weight, offGroundTime;
        private readonly Dictionary<Transform, Quaternion> saved = new Dictionary<Transform, Quaternion>();

        internal void Tick(Animator animator, CharacterBody body, Vector3 velocity)
        {
            // Restores last frame's rotations first so the bends never stack across frames; bones
            // that have been destroyed are skipped.
            foreach (KeyValuePair<Transform, Quaternion> c in saved) if (c.Key) c.Key.localRotation = c.Value;
            saved.Clear();
            if (rig != animator)
            {
                rig = animator; weight = 0f; Airborne = false;
                // Bone lookup runs only when the rig changes. A bone name that is not found leaves
                // a null entry, which Apply skips.
                Transform[] bones = animator.GetComponentsInChildren<Transform>(true);
                hips = new[] { "L_Hip", "R_Hip" }.Select(n => bones.FirstOrDefault(b => b.name == n)).ToArray();
                knees = new[] { "L_KneeUpper", "R_KneeUpper" }.Select(n => bones.FirstOrDefault(b => b.name == n)).ToArray();
                feet = new[] { "L_Foot", "R_Foot" }.Select(n => bones.FirstOrDefault(b => b.name == n)).ToArray();
            }
            // Dead, missing or grounded bodies are never airborne, and the off-ground timer resets
            // as soon as the body lands.
            bool want = Run.instance && body && body.healthComponent && body.healthComponent.alive && body.characterMotor && !body.characterMotor.isGrounded;
            offGroundTime = want ? offGroundTime + Time.deltaTime : 0f;
            // Brief ground losses are ignored: the body counts as airborne only when it rises
            // faster than 1 or has been off the ground for more than 0.08 s.
            want = want && (velocity.y > 1f || offGroundTime > .08f);
            if (want && !Airborne)
            {
                // Context, State and Phase are latched only on takeoff, so the leg shape holds for
                // the whole jump.
                Context = Rules.JumpContext(new Vector2(velocity.x, velocity.z).magnitude, body.isSprinting);
                State = Context == 0 ? "Idle" : Context == 1 ? "Walk" : "Run";
                // Reads layer 1 when it exists and weighs over half, otherwise layer 0. A "Sprint"
                // or "Run" animator state overrides the label derived from speed.
                AnimatorStateInfo state = animator.GetCurrentAnimatorStateInfo(animator.layerCount > 1 && animator.GetLayerWeight(1) > .5f ? 1 : 0);
                if (state.IsName("Sprint")) State = "Sprint"; else if (state.IsName("Run")) State = "Run";
                Phase = state.IsName(State) ? state.normalizedTime % 1f : .2f;
            }
            Airborne = want;
            // The target weight is 1 while rising, 0.6 while falling and 0 on the ground.
            // MoveTowards at 8 per second takes 0.125 s to go from 0 to 1.
            float target = want ? velocity.y > 0f ? 1f : .6f : 0f;
            weight = Mathf.MoveTowards(weight, target, Time.deltaTime * 8f);
        }
        internal void Apply(CharacterBody body, Vector3 velocity)
        {
            if (weight <= 0f || !body) return;
            Vector3 forward = body.characterDirection ? body.characterDirection.forward : body.transform.forward; forward.y = 0f; forward.Normalize();
            for (int i = 0; i < 2; i++)
            {
                if (!hips[i] || !knees[i] || !feet[i]) continue;
                Vector3 up = Vector3.up;
                // Rotations are saved before the change so the next Tick can undo it.
                saved[hips[i]] = hips[i].localRotation; saved[knees[i]] = knees[i].localRotation;
                if (Context == 0)
                {
                    // At the apex, where vertical speed is 0, fold is 1, so at full weight the hip
                    // turns -18° and the knee 36° about the sideways axis.
                    float fold = Rules.StandingJumpFold(velocity.y, body.jumpPower);
                    Vector3 axis = Vector3.Cross(up, forward).normalized;
                    hips[i].rotation = Quaternion.AngleAxis(-(6f + 12f * fold) * weight, axis) * hips[i].rotation;
                    knees[i].rotation = Quaternion.AngleAxis((12f + 24f * fold) * weight, axis) * knees[i].rotation;
                    continue;
                }
                // Thigh and shin are turned toward target directions in the sagittal plane.
                float thigh = Context == 0 ? 20 : Context == 1 ? (i == 0 ? 32 : 12) : (i == 0 ? 45 : -10);
                // Angles are in degrees. Index 0 is the left leg, which leads with the larger
                // thigh and shin angles.
                float shin = Context == 0 ? 38 : Context == 1 ? (i == 0 ? 55 : 30) : (i == 0 ? 70 : 35);
                Vector3 thighDirection = (-up * Mathf.Cos(thigh * Mathf.Deg2Rad) + forward * Mathf.Sin(thigh * Mathf.Deg2Rad));
                // FromToRotation turns the current hip-to-knee vector onto the target direction,
                // and the slerp from identity scales that turn by weight.
                hips[i].rotation = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(knees[i].position - hips[i].position, thighDirection), weight) * hips[i].rotation;
                // The shin direction points backward so the knee bends. It is measured after the
                // hip turn, so the knee and foot positions already reflect it.
                Vector3 shinDirection = (-up * Mathf.Cos(shin * Mathf.Deg2Rad) - forward * Mathf.Sin(shin * Mathf.Deg2Rad));
                knees[i].rotation = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(feet[i].position - knees[i].position, shinDirection), weight) * knees[i].rotation;
            }
        }
    }
}
