/*
 * Console commands for test runs that drive the custom survivor's skills, effects, stats and
 * skins, then write the results to the Unity log as lines starting with SENNA_ tags so they can be
 * searched for. Most commands first pass the sender's body through SennaSurvivor.IsSenna, then
 * start a coroutine on that body, so the timed steps run over several seconds and stop if the
 * body's GameObject is destroyed. Commands flagged ExecuteOnServer run on the server's copy of the
 * body; the ones flagged None run where they are typed. The commands share no state, but several
 * call SennaController test hooks (SetSoulsForTest, ResetCooldownsForTest) that change the live
 * soul count and timers.
 */
using RoR2;
using System.Collections;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace SennaRelicCannon
{
    internal static class TestCommands
    {
        /// <summary>
        /// Reads any body, not only the custom survivor, so the same dump can be taken from a stock
        /// character to compare against. Positions are converted into model space with
        /// InverseTransformPoint, and socket rotations are made relative to the model rotation, so
        /// two bodies standing in different places and facing different ways give comparable
        /// numbers.
        /// </summary>
        [ConCommand(commandName = "senna_reference_probe", flags = ConVarFlags.None, helpText = "Compare native item sockets, mesh bounds and material settings with Commando.")]
        private static void ReferenceProbe(ConCommandArgs args)
        {
            var body = args.senderBody;
            if (!body || !body.modelLocator.modelTransform) return;
            var model = body.modelLocator.modelTransform;
            var locator = model.GetComponent<ChildLocator>();
            Debug.Log($"SENNA_REFERENCE body={body.name} model={model.name} rotation={model.rotation.eulerAngles} scale={model.lossyScale} foot={body.footPosition}");
            var animator = model.GetComponentInChildren<Animator>();
            if (animator)
                Debug.Log("SENNA_REFERENCE_CLIPS " + string.Join(",", animator.runtimeAnimatorController.animationClips.Select(c => c.name)));
            // Each ChildLocator entry is read by index, and empty slots are skipped so that a null
            // child does not stop the dump.
            for (int i = 0; i < locator.Count; i++)
            {
                var socket = locator.FindChild(i);
                if (!socket) continue;
                Debug.Log($"SENNA_REFERENCE_SOCKET {locator.FindChildName(i)} pos={model.InverseTransformPoint(socket.position)} rot={(Quaternion.Inverse(model.rotation) * socket.rotation).eulerAngles} scale={socket.lossyScale}");
            }
            foreach (var mesh in model.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                // A material value is logged as -1 when the shader lacks that property, which
                // keeps absent values apart from real zeros.
                Debug.Log($"SENNA_REFERENCE_MESH {mesh.name} bounds={mesh.bounds} root={mesh.rootBone?.name}");
                foreach (var material in mesh.sharedMaterials)
                    Debug.Log($"SENNA_REFERENCE_MATERIAL {material.name} texture={material.mainTexture?.width}x{material.mainTexture?.height} filter={material.mainTexture?.filterMode} emission={(material.HasProperty("_EmPower") ? material.GetFloat("_EmPower") : -1)} diffuse={(material.HasProperty("_DiffuseBias") ? material.GetFloat("_DiffuseBias") : -1)}");
            }
            foreach (var display in model.GetComponentsInChildren<ItemDisplay>())
                Debug.Log($"SENNA_REFERENCE_ITEM {display.name} parent={display.transform.parent.name} pos={model.InverseTransformPoint(display.transform.position)} rot={display.transform.rotation.eulerAngles} scale={display.transform.lossyScale}");
            // The eye midpoint is the average of the two eyeball bones. The distance to the centre
            // of the glasses renderer's bounds shows how far the glasses sit from the face; for
            // example, eyes at (0, 1.60, 0.10) and a glasses centre at (0, 1.60, 0.15) give 0.050.
            var tracked = model.GetComponentsInChildren<Transform>();
            var leftEye = tracked.FirstOrDefault(t => t.name == "L_Eye_Ball");
            var rightEye = tracked.FirstOrDefault(t => t.name == "R_Eye_Ball");
            if (leftEye && rightEye)
            {
                var eyes = (leftEye.position + rightEye.position) * 0.5f;
                var glasses = model.GetComponentsInChildren<Renderer>().FirstOrDefault(r => r.name == "GlassesMesh");
                Debug.Log($"SENNA_FACE eyes={model.InverseTransformPoint(eyes)} glasses={(glasses ? model.InverseTransformPoint(glasses.bounds.center).ToString() : "none")} distance={(glasses ? Vector3.Distance(eyes, glasses.bounds.center).ToString("F3") : "none")}");
            }
        }

        /// <summary>
        /// Only the custom survivor is accepted. The measuring happens in ReportFit, which is
        /// started as a coroutine so that it can wait for the frame to finish first.
        /// </summary>
        [ConCommand(commandName = "senna_fit_probe", flags = ConVarFlags.None, helpText = "Report foot clearance and item socket positions.")]
        private static void FitProbe(ConCommandArgs args)
        {
            var body = args.senderBody;
            if (!SennaSurvivor.IsSenna(body)) return;
            body.StartCoroutine(ReportFit(body));
        }

        private static IEnumerator ReportFit(CharacterBody body)
        {
            // Waiting for the end of the frame lets animation finish posing the bones, so socket
            // and foot positions match what is drawn on screen.
            yield return new WaitForEndOfFrame();
            var model = body.modelLocator.modelTransform;
            var locator = model.GetComponent<ChildLocator>();
            var characterModel = model.GetComponent<CharacterModel>();
            // The reflected non-public childLocator field of CharacterModel is compared with the
            // model's own ChildLocator, and cachedLocator=True means item displays resolve their
            // sockets on the same locator.
            var itemLocatorField = typeof(CharacterModel).GetField("childLocator", BindingFlags.Instance | BindingFlags.NonPublic);
            var itemLocator = itemLocatorField.GetValue(characterModel) as ChildLocator;
            Debug.Log($"SENNA_FIT skin={body.skinIndex} grounded={body.characterMotor.isGrounded} sockets={locator?.Count} rules={characterModel.itemDisplayRuleSet?.name} cachedLocator={itemLocator == locator}");
            Debug.Log("SENNA_MOTION " + model.GetComponent<SennaAnimation>().MotionStatus);
            foreach (var name in new[] { "Pelvis", "Stomach", "Head", "Chest" })
            {
                if (locator.FindChild(name))
                    Debug.Log($"SENNA_SOCKET {name} offset={locator.FindChild(name).position - body.footPosition} scale={locator.FindChild(name).lossyScale}");
            }
            // A ray starts one unit above each foot bone and looks down two units, so it can find
            // ground from one unit above the foot to one unit below it. Clearance is the foot
            // height minus the hit height: a foot at y 10.03 over ground at 10.00 logs 0.030, and
            // a sunken foot logs a negative value. A foot more than a unit above the ground logs
            // nothing.
            foreach (var foot in model.GetComponentsInChildren<Transform>())
            {
                if (foot.name != "L_Foot" && foot.name != "R_Foot") continue;
                var above = foot.position + Vector3.up;
                if (Physics.Raycast(above, Vector3.down, out var hit, 2.0f, LayerIndex.world.mask))
                    Debug.Log($"SENNA_FOOT {foot.name} clearance={(foot.position.y - hit.point.y):F3}");
            }
            foreach (var item in model.GetComponentsInChildren<ItemDisplay>())
                Debug.Log($"SENNA_ITEM {item.name} parent={item.transform.parent.name} offset={item.transform.position - body.footPosition} scale={item.transform.lossyScale}");
        }

        /// <summary>
        /// The aim is flattened to the horizontal plane, so the preview floats three units in front
        /// of the body's core at the body's height, whatever the pitch. The host object is
        /// destroyed after five seconds.
        /// </summary>
        [ConCommand(commandName = "senna_missile_probe", flags = ConVarFlags.ExecuteOnServer, helpText = "Preview the original skin-specific W visual for five seconds.")]
        private static void MissileProbe(ConCommandArgs args)
        {
            var body = args.senderBody;
            if (!SennaSurvivor.IsSenna(body)) return;
            var forward = body.inputBank.aimDirection; forward.y = 0; forward.Normalize();
            var host = new GameObject("OriginalWMissilePreview");
            host.transform.SetPositionAndRotation(body.corePosition + forward * 3, Util.QuaternionSafeLookRotation(forward));
            var visual = SennaParticles.Missile(SennaEffects.Skin(body), host.transform);
            Debug.Log($"SENNA_W_NATIVE skin={body.skinIndex} skinned={visual.GetComponentsInChildren<SkinnedMeshRenderer>().Length} trails={visual.GetComponentsInChildren<TrailRenderer>().Length}");
            // The bounds check runs on the body rather than on the preview host, and it reads at
            // 0.2 seconds, well within the host's five-second life.
            body.StartCoroutine(MissileBounds(visual, host.transform.position));
            Object.Destroy(host, 5);
        }

        private static IEnumerator MissileBounds(GameObject visual, Vector3 center)
        {
            // The short wait gives the particle systems time to emit, so particleCount and the
            // bounds reflect a running effect rather than an empty one. Renderers with no
            // ParticleSystem log -1.
            yield return new WaitForSeconds(0.2f);
            foreach (var renderer in visual.GetComponentsInChildren<Renderer>())
            {
                var particles = renderer.GetComponent<ParticleSystem>();
                var scale = renderer.transform.lossyScale;
                var texture = renderer.sharedMaterial.mainTexture;
                Debug.Log($"SENNA_W_BOUNDS {renderer.name} enabled={renderer.enabled} particles={(particles ? particles.particleCount : -1)} size={renderer.bounds.size} offset={renderer.bounds.center - center} scale={scale} texture={texture?.name} ignoreColor={renderer.sharedMaterial.GetFloat("_IgnoreVertexColor")}");
            }
        }

        [ConCommand(commandName = "senna_jump_probe", flags = ConVarFlags.ExecuteOnServer, helpText = "Perform standing/walking/running jump and airborne-shot checks in a private run.")]
        private static void JumpProbe(ConCommandArgs args)
        {
            if (SennaSurvivor.IsSenna(args.senderBody)) args.senderBody.StartCoroutine(Jumps(args.senderBody));
        }

        /// <summary>
        /// Runs three jumps one after another, from standing still, at 5.5 and at 10.15 horizontal
        /// speed. ForceUnground lets the motor leave the ground, and the velocity is then set
        /// straight away. Each jump logs the motion state 0.12 seconds after take-off, fires the
        /// primary skill in mid-air, and logs again 0.3 seconds later. The two-second pause lets
        /// the body land before the next jump, so the full set takes about 7.3 seconds.
        /// </summary>
        private static IEnumerator Jumps(CharacterBody body)
        {
            var animation = body.modelLocator.modelTransform.GetComponent<SennaAnimation>();
            Vector3 forward = body.inputBank.aimDirection;
            forward.y = 0;
            forward.Normalize();
            foreach (float speed in new[] { 0f, 5.5f, 10.15f })
            {
                body.characterMotor.Motor.ForceUnground(0.1f);
                body.characterMotor.velocity = forward * speed + Vector3.up * body.jumpPower;
                yield return new WaitForSeconds(0.12f);
                Debug.Log($"SENNA_JUMP skin={body.skinIndex} speed={speed} {animation.MotionStatus}");
                body.skillLocator.primary.ExecuteIfReady();
                yield return new WaitForSeconds(0.3f);
                Debug.Log("SENNA_AIR_SHOT " + animation.MotionStatus);
                yield return new WaitForSeconds(2);
            }
        }

        [ConCommand(commandName = "senna_dash_probe", flags = ConVarFlags.ExecuteOnServer, helpText = "While sprinting forward, test E dash speed and preserved sprint for two seconds.")]
        private static void DashProbe(ConCommandArgs args)
        {
            if (SennaSurvivor.IsSenna(args.senderBody)) args.senderBody.StartCoroutine(Dash(args.senderBody));
        }

        /// <summary>
        /// The 0.75-second delay gives the player time to start sprinting after typing the command,
        /// and the sprint state and move speed are taken as the baseline then.
        /// </summary>
        private static IEnumerator Dash(CharacterBody body)
        {
            yield return new WaitForSeconds(0.75f);
            float baseline = body.moveSpeed;
            bool before = body.isSprinting;
            body.GetComponent<SennaController>().ResetCooldownsForTest();
            bool cast = body.skillLocator.utility.ExecuteIfReady();
            yield return new WaitForSeconds(0.25f);
            // Peak dash speed is measured on the horizontal plane only, so vertical motion does
            // not inflate it. The final ratio compares the move speed 1.45 seconds after the cast
            // with the baseline, so 1.000 means the stat speed has returned to its value before
            // the dash.
            float peak = new Vector2(body.characterMotor.velocity.x, body.characterMotor.velocity.z).magnitude;
            yield return new WaitForSeconds(1.2f);
            Debug.Log($"SENNA_DASH cast={cast} beforeSprint={before} sprint={body.isSprinting} baseline={baseline:F3} dashSpeed={peak:F3} after={body.moveSpeed:F3} ratio={body.moveSpeed / baseline:F3}");
        }

        [ConCommand(commandName = "senna_spatial_probe", flags = ConVarFlags.ExecuteOnServer, helpText = "Check W sphere, terrain E and synchronized R rigs in a private test run.")]
        private static void SpatialProbe(ConCommandArgs args)
        {
            if (SennaSurvivor.IsSenna(args.senderBody)) args.senderBody.StartCoroutine(Spatial(args.senderBody));
        }

        /// <summary>
        /// Checks three effects in order, on one temporary host that is destroyed at the end: the W
        /// sphere's size, whether the E mist projects onto terrain, and whether the R rigs animate
        /// in sync. The R beam and a soul are also emitted so they can be checked by eye.
        /// </summary>
        private static IEnumerator Spatial(CharacterBody body)
        {
            string skin = SennaEffects.Skin(body);
            Vector3 forward = body.inputBank.aimDirection;
            forward.y = 0; forward.Normalize();
            var host = new GameObject("SennaSpatialCheck");
            var sphere = SennaSpatialVfx.Sphere(host.transform, skin, "WRoot", 12f, 0.18f, 2f);
            sphere.transform.position = body.corePosition + forward * 12f;
            // Skipping one frame lets the renderer's bounds update after the object was moved.
            yield return null;
            var bounds = sphere.GetComponentInChildren<MeshRenderer>().bounds;
            var sizeNow = bounds.size;
            // The sphere passes when each axis of its world bounds is within 0.02 of 24, which is
            // twice the 12f passed to Sphere. For example, 23.99 passes and 23.97 fails.
            const float expected = 24f;
            bool sphereOk = Mathf.Abs(sizeNow.x - expected) < 0.02f && Mathf.Abs(sizeNow.y - expected) < 0.02f && Mathf.Abs(sizeNow.z - expected) < 0.02f;
            Debug.Log($"SENNA_SPATIAL {skin} sphere={sphereOk} size={sizeNow}");
            yield return new WaitForSeconds(2f);

            var mist = SennaEffects.Mist(body, body.transform);
            yield return new WaitForSeconds(0.3f);
            var projector = mist.GetComponent<Projector>();
            // A dot product above 0.999 means the projector points within about 2.6 degrees of
            // straight down. The ignoreLayers test requires the projector to ignore every layer
            // except the world layer, so the mist is drawn only on terrain.
            bool terrain = projector && Vector3.Dot(mist.transform.forward, Vector3.down) > 0.999f &&
                projector.ignoreLayers == ~(int)LayerIndex.world.mask && projector.material.shader.isSupported;
            Debug.Log($"SENNA_SPATIAL {skin} Eprojection={terrain} radius={projector.orthographicSize}");
            yield return new WaitForSeconds(3f);
            Object.Destroy(mist);

            var assembly = SennaSpatialVfx.UltimateAssembly(host.transform, body, skin, body.footPosition, forward);
            yield return new WaitForSeconds(0.4f);
            var animators = assembly.GetComponentsInChildren<Animator>();
            // An empty set of animators counts as not synced. Otherwise every animator's
            // normalized time on layer 0 must be within 0.02 of the first animator's.
            bool synced = animators.Length != 0;
            float first = animators.Length == 0 ? 0 : animators[0].GetCurrentAnimatorStateInfo(0).normalizedTime;
            foreach (var animator in animators)
                synced &= Mathf.Abs(animator.GetCurrentAnimatorStateInfo(0).normalizedTime - first) < 0.02f;
            Debug.Log($"SENNA_SPATIAL {skin} Rsync={synced} rigs={animators.Length} time={first:F3}");
            foreach (var mesh in assembly.GetComponentsInChildren<SkinnedMeshRenderer>())
                Debug.Log($"SENNA_SPATIAL {skin} Rmesh={mesh.name} offset={mesh.bounds.center - body.footPosition} size={mesh.bounds.size}");
            SennaEffects.Emit(body, "R", SennaEffects.Muzzle(body), SennaEffects.Muzzle(body) + forward * 120f, 16f, null);
            yield return new WaitForSeconds(2f);
            body.GetComponent<SennaController>().GainSoul(body.corePosition + forward * 4f);

            Object.Destroy(host);
        }

        [ConCommand(commandName = "senna_balance_probe", flags = ConVarFlags.ExecuteOnServer, helpText = "Test one soul and E speed before/after breaking mist; resets test soul count.")]
        private static void BalanceProbe(ConCommandArgs args)
        {
            if (SennaSurvivor.IsSenna(args.senderBody)) args.senderBody.StartCoroutine(Balance(args.senderBody));
        }

        /// <summary>
        /// Measures the damage added by one soul, then the E speed bonus and what happens to it
        /// after an attack and after the bonus runs out. The soul count is left at 1.
        /// </summary>
        private static IEnumerator Balance(CharacterBody body)
        {
            var controller = body.GetComponent<SennaController>();
            // RecalculateStats is called after each soul change so that body.damage reflects the
            // new count before it is read; the expected difference between 0 and 1 soul is 0.5.
            controller.SetSoulsForTest(0); body.RecalculateStats();
            float before = body.damage;
            controller.SetSoulsForTest(1); body.RecalculateStats();
            Debug.Log($"SENNA_BALANCE soulDelta={(body.damage - before):F3} expected=0.500");

            // The three timed speed buffs are cleared first so that the baseline speed is not
            // raised by an earlier cast. An expected ratio of 1.250 means, for example, a base
            // speed of 7 rises to 8.75.
            body.ClearTimedBuffs(Plugin.MistSpeed.buffIndex);
            body.ClearTimedBuffs(Plugin.Veil.buffIndex);
            body.ClearTimedBuffs(Plugin.Haste.buffIndex);
            body.RecalculateStats();
            float speed = body.moveSpeed;
            controller.ResetCooldownsForTest();
            controller.CastNative(3, null);
            yield return new WaitForSeconds(0.2f);
            body.RecalculateStats();
            Debug.Log($"SENNA_BALANCE E speedRatio={(body.moveSpeed / speed):F3} expected=1.250");
            // The speed is measured again 0.2 seconds after the attack, and again eight seconds
            // later, when the surge flag and the ratio show whether the buff has expired.
            controller.CastNative(1, null);
            yield return new WaitForSeconds(0.2f);
            body.RecalculateStats();
            Debug.Log($"SENNA_BALANCE afterAttack speedRatio={(body.moveSpeed / speed):F3} surge={body.HasBuff(Plugin.MistSpeed)}");
            yield return new WaitForSeconds(8);
            body.RecalculateStats();
            Debug.Log($"SENNA_BALANCE expired speedRatio={(body.moveSpeed / speed):F3} surge={body.HasBuff(Plugin.MistSpeed)}");
        }

        [ConCommand(commandName = "senna_root_probe", flags = ConVarFlags.ExecuteOnServer, helpText = "Show a transparent root sphere around a nearby enemy or five metres ahead.")]
        private static void RootProbe(ConCommandArgs args)
        {
            CharacterBody body = args.senderBody;
            if (!SennaSurvivor.IsSenna(body)) return;
            // Picks the living monster-team body nearest to the sender, comparing squared
            // distances. With no monster present, the sphere is placed five units along the full
            // aim direction, pitch included.
            var target = CharacterBody.readOnlyInstancesList.Where(b => b && b != body && b.teamComponent && b.teamComponent.teamIndex == TeamIndex.Monster).OrderBy(b => (b.corePosition - body.corePosition).sqrMagnitude).FirstOrDefault();
            Vector3 center = target ? target.corePosition : body.corePosition + body.inputBank.aimDirection * 5f;
            SennaEffects.Emit(body, "Root", center, center, Rules.WRootRadius, null);
        }

        [ConCommand(commandName = "senna_test_cycle", flags = ConVarFlags.ExecuteOnServer, helpText = "Run actual Senna skills and show a soul in a private test run.")]
        private static void TestCycle(ConCommandArgs args)
        {
            if (SennaSurvivor.IsSenna(args.senderBody)) args.senderBody.StartCoroutine(Cycle(args.senderBody));
        }

        /// <summary>
        /// Fires the primary six times 1.3 seconds apart, then the secondary, utility and special
        /// skills in turn, and then creates a soul four units in front of the body. After the
        /// five-second wait, about 19.8 seconds in total, the counts of body-bound overlays and
        /// soul effects still in the scene are logged, and values above zero show effects that were
        /// not cleaned up.
        /// </summary>
        private static IEnumerator Cycle(CharacterBody body)
        {
            var skills = body.skillLocator;
            Debug.Log("SENNA_CYCLE_BEGIN skin=" + body.skinIndex);
            for (int shot = 0; shot < 6; shot++)
            {
                Debug.Log("SENNA_CYCLE_PRIMARY " + skills.primary.ExecuteIfReady());
                yield return new WaitForSeconds(1.3f);
            }
            skills.secondary.ExecuteIfReady();
            yield return new WaitForSeconds(2);
            skills.utility.ExecuteIfReady();
            yield return new WaitForSeconds(3);
            skills.special.ExecuteIfReady();
            yield return new WaitForSeconds(2);
            body.GetComponent<SennaController>().GainSoul(body.corePosition + body.transform.forward * 4);
            Debug.Log("SENNA_CYCLE_R_COOLDOWN " + skills.special.baseRechargeInterval);
            Debug.Log(SennaAudio.Status);
            yield return new WaitForSeconds(5);
            int bodyOverlays = Object.FindObjectsOfType<SennaParticleProxies>().Count(p => p.bindToBody);
            int soulEffects = Object.FindObjectsOfType<SennaVfx>().Count(p => p.kind == "Soul");
            Debug.Log($"SENNA_CLEANUP bodyOverlays={bodyOverlays} soulEffects={soulEffects}");
            Debug.Log("SENNA_CYCLE_END skin=" + body.skinIndex);
        }

        [ConCommand(commandName = "senna_test_skin", flags = ConVarFlags.ExecuteOnServer, helpText = "Change only the current Senna test body skin: 0 Classic, 1 True Damage.")]
        private static void TestSkin(ConCommandArgs args)
        {
            var body = args.senderBody;
            if (!SennaSurvivor.IsSenna(body) || args.Count == 0) return;
            int index = args.GetArgInt(0);
            // Only the skin indices 0 and 1 are accepted. skinIndex is set on the body before the
            // model skin is applied.
            if (index < 0 || index > 1) return;
            body.skinIndex = (uint)index;
            body.modelLocator.modelTransform.GetComponent<RoR2.ModelSkinController>().ApplySkin(index);
        }

        [ConCommand(commandName = "senna_heal_probe", flags = ConVarFlags.ExecuteOnServer, helpText = "Damage self nonlethally and check Q healing in a test run.")]
        private static void HealProbe(ConCommandArgs args)
        {
            CharacterBody body = args.senderBody;
            if (!SennaSurvivor.IsSenna(body)) { Debug.Log("Senna: use SennaBody first."); return; }
            var health = body.healthComponent;
            // Takes a quarter of full health as nonlethal damage that bypasses armour, with a proc
            // coefficient of 0 so that no item effects trigger. The health is read right after
            // CastNative returns, so only healing applied during that call is counted. For
            // example, 110 full health takes 27.5 damage and expects a heal of 5.50.
            health.TakeDamage(new DamageInfo { damage = health.fullHealth * 0.25f, procCoefficient = 0, damageType = DamageType.NonLethal | DamageType.BypassArmor, position = body.corePosition });
            float before = health.health;
            body.GetComponent<SennaController>().CastNative(1, null);
            Debug.Log($"SENNA_HEAL_TEST before={before:F2} after={health.health:F2} healed={(health.health - before):F2} expected={(health.fullHealth * 0.05f):F2}");
        }

        [ConCommand(commandName = "senna_audio_probe", flags = ConVarFlags.None, helpText = "Play an original Senna Q sound without entering a run.")]
        private static void AudioProbe(ConCommandArgs args)
        {
            // Uses the main camera's position as the sound's origin when there is one, and the
            // world origin otherwise, so the command also works in menus without a body.
            SennaAudio.Play("Base", "Q", Camera.main ? Camera.main.transform.position : Vector3.zero, false, false);
            Debug.Log(SennaAudio.Status);
        }
        [ConCommand(commandName = "senna_diagnostics", flags = ConVarFlags.None, helpText = "Log audio and Senna render diagnostics.")]
        private static void Diagnostics(ConCommandArgs args)
        {
            // Audio and animator states are logged before the body check, so they still print
            // without a run. Each animator reports whether layer 0 is in the Recall state and how
            // far through it is.
            Debug.Log(SennaAudio.Status);
            foreach (var animation in Object.FindObjectsOfType<SennaAnimation>())
            {
                var animators = animation.GetComponentsInChildren<Animator>();
                foreach (var animator in animators)
                    Debug.Log($"SENNA_ANIM {animator.name} enabled={animator.enabled} recall={animator.GetCurrentAnimatorStateInfo(0).IsName("Recall")} normalized={animator.GetCurrentAnimatorStateInfo(0).normalizedTime:F3}");
            }
            if (!args.senderBody || !args.senderBody.modelLocator || !args.senderBody.modelLocator.modelTransform) return;
            foreach (var renderer in args.senderBody.modelLocator.modelTransform.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                var material = renderer.sharedMaterial;
                Debug.Log($"SENNA_RENDER {renderer.name} shader={material.shader.name} scale={renderer.transform.lossyScale} emission={material.GetFloat("_EmPower")}");
            }
            // Emits the Q effect from the muzzle toward a point 30 units along the aim.
            SennaEffects.Emit(args.senderBody, "Q", SennaEffects.Muzzle(args.senderBody), args.senderBody.corePosition + args.senderBody.inputBank.aimDirection * 30, 4.4f, null);
        }
        [ConCommand(commandName = "senna_souls", flags = ConVarFlags.ExecuteOnServer, helpText = "Set Senna's stored soul count for testing: senna_souls 40. No argument prints status.")]
        private static void Souls(ConCommandArgs args)
        {
            // Without a body or a controller, it prints a hint and stops. With no argument, the
            // command only prints the controller's status. With a number, it sets the soul count
            // first.
            var controller = args.senderBody ? args.senderBody.GetComponent<SennaController>() : null;
            if (!controller) { Debug.Log("Senna: start a run first."); return; }
            if (args.Count > 0) controller.SetSoulsForTest(args.GetArgInt(0));
            Debug.Log(controller.Status());
        }
        [ConCommand(commandName = "senna_reset_cooldowns", flags = ConVarFlags.ExecuteOnServer, helpText = "Reset Senna character mist timer. Native skill stock is unchanged.")]
        private static void Reset(ConCommandArgs args)
        {
            // Resets only the controller's own test timers through ResetCooldownsForTest, then
            // prints the updated status.
            var controller = args.senderBody ? args.senderBody.GetComponent<SennaController>() : null;
            if (!controller) { Debug.Log("Senna: start a run first."); return; }
            controller.ResetCooldownsForTest(); Debug.Log(controller.Status());
        }
    }
}
