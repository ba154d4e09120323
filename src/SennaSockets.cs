/*
 * Calibrates item sockets for several skins against a reference body, then makes those sockets
 * follow whichever skin is active. Configure instantiates a posed copy of the reference and of
 * each skin. It measures each socket's rotation, offset and scale against the reference bones. It
 * stores per-skin results in flat arrays indexed skin * count + socket. Bind copies one skin's
 * slice into the runtime arrays, and Follow places the anchors from the live bones. Configure must
 * run before the first LateUpdate, because LateUpdate rebinds whenever the first active child
 * Animator changes.
 */
using RoR2;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SennaRelicCannon
{
    /// <summary>Samples the idle pose of a reference body and of each skin, and drives ChildLocator sockets from the active skin's bones.</summary>
    [DefaultExecutionOrder(100)]
    internal sealed class SennaSockets : MonoBehaviour
    {
        [SerializeField] private Transform[] anchors;
        [SerializeField] private string[] bones;
        [SerializeField] private string[] skinNames;
        /// <summary>
        /// frames holds each socket's rotation relative to the reference root; bindOffsets holds,
        /// per skin and socket, the rotation from the followed bone to the anchor.
        /// </summary>
        [SerializeField] private Quaternion[] frames, bindOffsets;
        /// <summary>
        /// boneOffsets is written only for Head sockets, so every other entry keeps the array
        /// default of zero.
        /// </summary>
        [SerializeField] private Vector3[] referenceOffsets, referenceScales, boneOffsets;
        /// <summary>
        /// One entry per skin: its head-to-feet height divided by the reference height, clamped to
        /// 0.65–1.1.
        /// </summary>
        [SerializeField] private float[] proportions;
        /// <summary>
        /// The fields below are runtime state that Bind rebuilds from the serialized arrays for the
        /// current skin.
        /// </summary>
        private Transform activeSkin;
        private Transform[] targets;
        private Quaternion[] offsets;
        private Vector3[] positions;
        private float proportion;

        internal void Configure(ChildLocator reference, Transform[] skins)
        {
            // The reference is posed by sampling its idle clip and then freezing its Animator, so
            // its transforms stay put while being measured.
            GameObject referenceDisplay = Pose(reference.transform, false);
            ChildLocator referenceLocator = referenceDisplay.GetComponent<ChildLocator>();
            ChildLocator childLocator = gameObject.AddComponent<ChildLocator>();
            // Maps each listed bone transform that the reference actually has to its name; socket
            // parents are resolved through this map.
            var hierarchyBones = new Dictionary<Transform, string>();
            foreach (string bone in new[] { "Root", "Pelvis", "Chest", "Head", "UpperArmL", "UpperArmR", "LowerArmL", "LowerArmR", "HandL", "HandR", "ThighL", "ThighR", "CalfL", "CalfR", "FootL", "FootR", "GunL", "GunR" })
                if (referenceLocator.FindChild(bone)) hierarchyBones[referenceLocator.FindChild(bone)] = bone;

            int count = referenceLocator.Count;
            anchors = new Transform[count];
            bones = new string[count];
            frames = new Quaternion[count];
            referenceOffsets = new Vector3[count];
            referenceScales = new Vector3[count];
            for (int i = 0; i < count; i++)
            {
                Transform socket = referenceLocator.FindChild(i);
                string name = referenceLocator.FindChildName(i);
                // Walks up from the socket, starting with the socket itself, to the nearest mapped
                // bone; with none found it falls back to Chest, which must therefore be in the
                // map.
                Transform parent = socket;
                while (parent && !hierarchyBones.ContainsKey(parent)) parent = parent.parent;
                if (!parent) parent = referenceLocator.FindChild("Chest");
                // An empty result means the socket follows the root: the posed copy during
                // calibration and this object in Bind.
                bones[i] = Rules.SocketBone(hierarchyBones[parent]);
                frames[i] = Quaternion.Inverse(referenceDisplay.transform.rotation) * socket.rotation;
                // Stored in the socket's own frame so Follow can rotate it with the anchor and
                // scale it by the skin proportion.
                referenceOffsets[i] = Quaternion.Inverse(socket.rotation) * (socket.position - parent.position);
                // Muzzle sockets are pinned straight to the weapon bone with no offset, overriding
                // the parent found above.
                if (name.StartsWith("Muzzle", StringComparison.Ordinal)) { bones[i] = "Buffbone_Glb_Weapon_1_end"; referenceOffsets[i] = Vector3.zero; }
                referenceScales[i] = socket.lossyScale;
                // Anchors are registered under the reference socket names, so locator lookups by
                // name resolve to these moving anchors.
                anchors[i] = new GameObject("SennaSocket_" + name).transform;
                anchors[i].SetParent(transform, false);
                childLocator.AddChild(name, anchors[i]);
            }
            float referenceHeight = Height(referenceLocator.FindChild("Head"), referenceLocator.FindChild("FootL"), referenceLocator.FindChild("FootR"));
            // A face-frame offset from the front of the eyes to the head socket, scaled per skin
            // by the proportion.
            var faceOffset = new Vector3(-0.007f, 0.266f, 0.111f);
            skinNames = skins.Select(s => s.name).ToArray();
            bindOffsets = new Quaternion[skins.Length * count];
            proportions = new float[skins.Length];
            boneOffsets = new Vector3[skins.Length * count];

            for (int skin = 0; skin < skins.Length; skin++)
            {
                GameObject current = Pose(skins[skin], true);
                Transform[] t = current.GetComponentsInChildren<Transform>(true);
                // The product sennaFrame * Inverse(referenceFrame) later maps an orientation in
                // the reference body's frame onto this skin's body.
                Quaternion sennaFrame = BodyFrame(t.First(x => x.name == "L_Shoulder"), t.First(x => x.name == "R_Shoulder"), t.First(x => x.name == "Pelvis"), t.First(x => x.name == "Neck"));
                Quaternion referenceFrame = BodyFrame(referenceLocator.FindChild("UpperArmL"), referenceLocator.FindChild("UpperArmR"), referenceLocator.FindChild("Pelvis"), referenceLocator.FindChild("Head"));

                Transform leftEye = t.First(x => x.name == "L_Eye_Ball"), rightEye = t.First(x => x.name == "R_Eye_Ball");
                Vector3 mouthCentre = (t.First(x => x.name == "L_Mouth_Crnr").position + t.First(x => x.name == "R_Mouth_Crnr").position) * 0.5f;
                // Face up runs from the mouth-corner midpoint to the eye midpoint; forward is the
                // cross product of the eye axis and that up vector.
                Vector3 headUp = (leftEye.position + rightEye.position) * 0.5f - mouthCentre;
                Vector3 faceForward = Vector3.Cross(rightEye.position - leftEye.position, headUp);
                // The cross product's sign depends on the rig, so forward is flipped when it
                // points from the eyes back toward the head bone.
                if (Vector3.Dot(faceForward, (leftEye.position + rightEye.position) * 0.5f - t.First(x => x.name == "Head").position) < 0f) faceForward = -faceForward;
                Quaternion faceFrame = Quaternion.LookRotation(faceForward, headUp);
                // A skin 1.2 tall against a 1.6 reference gives 0.75; one 2.0 tall gives 1.25,
                // clamped to 1.1.
                proportions[skin] = Mathf.Clamp(Height(t.First(x => x.name == "Head"), t.First(x => x.name == "L_Foot"), t.First(x => x.name == "R_Foot")) / referenceHeight, 0.65f, 1.1f);
                Vector3 eyeFront = (leftEye.position + rightEye.position) * 0.5f + faceForward.normalized * 0.015f - t.First(x => x.name == "Head").position;
                // The head socket sits faceOffset, rotated into the face frame and scaled, behind
                // a point 0.015 in front of the eyes; the result is a vector relative to the head
                // bone.
                Vector3 faceSocket = eyeFront - faceFrame * (faceOffset * proportions[skin]);
                for (int i = 0; i < count; i++)
                {
                    Transform target = bones[i] == "" ? current.transform : t.First(x => x.name == bones[i]);
                    // Head sockets use the face frame against the reference head, root and
                    // Buffbone sockets keep their reference frame, and the rest use the body-frame
                    // difference.
                    Quaternion f = bones[i] == "Head" ? faceFrame * Quaternion.Inverse(referenceLocator.FindChild("Head").rotation)
                        : bones[i] == "" || bones[i].StartsWith("Buffbone_", StringComparison.Ordinal) ? Quaternion.identity : sennaFrame * Quaternion.Inverse(referenceFrame);
                    // Chosen so that target.rotation * offset equals f * frames[i] in the
                    // calibration pose; Follow reapplies it as the bone moves.
                    bindOffsets[skin * count + i] = Quaternion.Inverse(target.rotation) * f * frames[i];
                    // InverseTransformVector drops translation, which fits because faceSocket is
                    // already relative to the head position.
                    if (bones[i] == "Head") boneOffsets[skin * count + i] = target.InverseTransformVector(faceSocket);
                }
                // Both posed copies are destroyed before throwing, so a failed calibration leaves
                // no stray objects.
                if (float.IsNaN(proportions[skin]) || referenceHeight < 0.5f) { DestroyImmediate(current); DestroyImmediate(referenceDisplay); throw new InvalidOperationException("Invalid item reference pose"); }
                Plugin.Log.LogInfo($"Senna item calibration {skins[skin].name}: {count} sockets; scale={proportions[skin]:F3}; grounded Commando reference");
                DestroyImmediate(current);
            }
            DestroyImmediate(referenceDisplay);
            // Binds the first skin and positions the anchors at once, so they are placed before
            // the first LateUpdate.
            Bind(skins[0]);
            Follow();
        }

        private static float Height(Transform head, Transform left, Transform right) => head.position.y - (left.position.y + right.position.y) * 0.5f;
        /// <summary>
        /// Up runs from hips to neck; forward is perpendicular to the shoulder line and that up
        /// vector.
        /// </summary>
        private static Quaternion BodyFrame(Transform left, Transform right, Transform hips, Transform neck)
        {
            Vector3 up = neck.position - hips.position;
            return Quaternion.LookRotation(Vector3.Cross(right.position - left.position, up), up);
        }

        /// <summary>
        /// The clone sits at the origin with identity rotation and the source's world scale, with
        /// its scripts disabled, so measurements are in a fixed world-sized frame.
        /// </summary>
        private static GameObject Pose(Transform source, bool senna)
        {
            GameObject display = Instantiate(source.gameObject);
            display.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
            display.transform.localScale = source.lossyScale;
            display.SetActive(true);
            foreach (MonoBehaviour script in display.GetComponentsInChildren<MonoBehaviour>()) script.enabled = false;
            Animator animator = display.GetComponentInChildren<Animator>();
            animator.applyRootMotion = false;
            animator.enabled = true;
            animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            animator.Rebind();
            // Skins play the Idle state at normalized time 0.2. The reference samples the first
            // clip ending in "|Idle, Single" at 20% of its length. It then disables its Animator
            // so the sampled pose is not overwritten; First throws if no such clip exists.
            if (senna) { animator.Play("Idle", 0, 0.2f); animator.Update(0f); }
            else
            {
                AnimationClip clip = animator.runtimeAnimatorController.animationClips.First(c => c.name.EndsWith("|Idle, Single", StringComparison.Ordinal));
                clip.SampleAnimation(display, clip.length * 0.2f);
                animator.enabled = false;
            }
            return display;
        }

        private void Bind(Transform skin)
        {
            activeSkin = skin;
            // The skin name must be one recorded by Configure; otherwise the index is -1 and the
            // lookup below fails.
            int index = Array.IndexOf(skinNames, skin.name);
            proportion = proportions[index];
            Transform[] all = skin.GetComponentsInChildren<Transform>(true);
            targets = bones.Select(name => name == "" ? transform : all.First(t => t.name == name)).ToArray();
            offsets = Enumerable.Range(0, anchors.Length).Select(i => bindOffsets[index * anchors.Length + i]).ToArray();
            positions = Enumerable.Range(0, anchors.Length).Select(i => boneOffsets[index * anchors.Length + i]).ToArray();
            // Anchors take the reference socket scale multiplied by the skin proportion.
            for (int i = 0; i < anchors.Length; i++) anchors[i].localScale = referenceScales[i] * proportion;
        }

        private void Follow()
        {
            for (int i = 0; i < anchors.Length; i++)
            {
                // The anchor sits at the bone-local head offset (zero for other sockets) plus the
                // reference offset, rotated by the anchor's rotation and scaled by the proportion.
                Quaternion rotation = targets[i].rotation * offsets[i];
                anchors[i].SetPositionAndRotation(targets[i].TransformPoint(positions[i]) + rotation * (referenceOffsets[i] * proportion), rotation);
            }
        }

        private void LateUpdate()
        {
            // Runs after animation has posed the bones, so anchors track the current frame;
            // switching the visible skin changes the first active Animator and triggers a rebind.
            Animator active = GetComponentsInChildren<Animator>().FirstOrDefault(a => a.gameObject.activeInHierarchy);
            if (!active) return;
            if (activeSkin != active.transform) Bind(active.transform);
            Follow();
        }
    }
}
