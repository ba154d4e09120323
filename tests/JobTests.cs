/*
 * Drives the plugin end to end through the host in the StandIn namespace. Each test starts a fresh
 * run with Game.Run, spawns monsters and advances game time with Engine.Step or Engine.Frame, then
 * checks buffs, health, stats, console output or HUD text. Game time moves only inside those
 * calls, so the step lengths decide whether a cast, buff or projectile should have landed yet.
 * Several tests change process-wide state: plugin flags set by reflection, the console language
 * and volume, NetworkServer.active, a death handler and a static motion table. Each one restores
 * that state in a finally block so later tests see the booted defaults.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.Items;
using StandIn;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;
using static SennaRelicCannon.Tests.Game;

namespace SennaRelicCannon.Tests
{
    /// <summary>One test per job of the plugin, through the plugin as the host loads it.</summary>
    public sealed class JobTests
    {
        [Fact]
        public void StartRegistersTheItemBuffsAndSurvivor()
        {
            CharacterBody senna = Run();
            // BootLog holds the output of the single boot, so the registration message is looked
            // for there and not in this run's output.
            Assert.Contains("Senna survivor registered", BootLog);
            // Assert.Same requires the catalog to hand back the plugin's own ItemDef instance at
            // its assigned index.
            Assert.Same(Plugin.Item, ItemCatalog.GetItemDef(Plugin.Item.itemIndex));
            foreach (BuffDef buff in new[] { Plugin.Souls, Plugin.Veil, Plugin.Haste, Plugin.Slow, Plugin.MistSpeed }) Assert.Contains(buff, BuffCatalog.buffDefs);
            SurvivorDef survivor = SurvivorCatalog.FindSurvivorDef("SennaSurvivor");
            // The survivor, the body catalog and the monster master must all point at one body
            // prefab object.
            Assert.Same(survivor.bodyPrefab, BodyCatalog.GetBodyPrefab(BodyCatalog.FindBodyIndex("SennaBody")));
            Assert.Same(survivor.bodyPrefab, MasterCatalog.FindMasterPrefab("SennaMonsterMaster").GetComponent<CharacterMaster>().bodyPrefab);
            // Exactly four skill definitions carry the Senna prefix, one per slot that later tests
            // cast: primary, secondary, utility and special.
            Assert.Equal(4, SkillCatalog.allSkillDefs.Count(s => s.skillName.StartsWith("Senna")));
            Assert.True(SennaSurvivor.IsSenna(senna));
        }

        [Fact]
        public void RegisterSurvivorIsANoOpOnceDoneAndThrowsLate()
        {
            Run();
            // After a completed boot, a second call returns quietly, even with a null argument.
            Plugin.RegisterSurvivor(null);
            FieldInfo done = typeof(Plugin).GetField("survivorInitialized", BindingFlags.NonPublic | BindingFlags.Static);
            FieldInfo ready = typeof(Plugin).GetField("itemReady", BindingFlags.NonPublic | BindingFlags.Static);
            // With survivorInitialized cleared but itemReady still set, the call gets past the
            // early return and fails with the late-registration message.
            done.SetValue(null, false);
            try
            {
                Assert.Contains("before item catalogs", Assert.Throws<System.InvalidOperationException>(() => Plugin.RegisterSurvivor(null)).Message);
                // Clearing itemReady as well changes the failure to a message that points back to
                // an earlier error, so the two flags select different messages.
                ready.SetValue(null, false);
                Assert.Contains("first error above", Assert.Throws<System.InvalidOperationException>(() => Plugin.RegisterSurvivor(null)).Message);
            }
            finally { done.SetValue(null, true); ready.SetValue(null, true); }
        }

        [Fact]
        public void KillsNearAHolderAndHarvestingGiveSouls()
        {
            // With no monsters from the run, only the bodies spawned below can die near Senna.
            CharacterBody senna = Run(monsters: 0);
            // Both monsters are bosses, and only the one at 10 units should yield a soul. This
            // places the pickup distance somewhere between 10 and 80.
            CharacterBody near = Monster(0, 10, boss: true), far = Monster(0, 80, boss: true);
            // The 0.3 s step gives the soul gain time to apply before it is counted.
            Kill(far); Kill(near); Engine.Step(0.3f);
            Assert.Equal(1, Souls(senna));
            CharacterBody elite = Monster(0, 12);
            // A non-boss elite at 12 units also yields a soul.
            elite.isElite = true;
            Kill(elite); Engine.Step(0.3f);
            Assert.Equal(2, Souls(senna));
            CharacterBody victim = Monster(0, 5);
            Hit(senna, victim);
            Assert.True(senna.HasBuff(Plugin.Haste));
            // A 1-damage hit removes 1.15 health. The extra 0.15 matches Rules.HitBonus in
            // RuleTests, where a 10-damage hit gains 1.5.
            Assert.Equal(victim.healthComponent.fullHealth - 1.15f, victim.healthComponent.health, 3);
            // The second hit on the same victim, a second later, harvests the third soul.
            Engine.Step(1f); Hit(senna, victim); Engine.Step(0.3f);
            Assert.Equal(3, Souls(senna));
            // Two more hits on that victim add nothing, so the count stays at three.
            Hit(senna, victim); Engine.Step(1f); Hit(senna, victim); Engine.Step(0.3f);
            Assert.Equal(3, Souls(senna));
            Assert.Contains("souls=3", Command("senna_souls"));
        }

        [Fact]
        public void SoulsAndBuffsSetTheStatsAndCooldowns()
        {
            CharacterBody senna = Run(monsters: 0);
            var controller = senna.GetComponent<SennaController>();
            // Zero souls gives the baseline that the 40-soul values below are compared against.
            controller.SetSoulsForTest(0); senna.RecalculateStats();
            float damage = senna.damage, crit = senna.crit, speed = senna.moveSpeed;
            controller.SetSoulsForTest(40); senna.RecalculateStats();
            // Forty souls add 20 damage, which is 0.5 per soul. They add 10 crit, two full blocks
            // of 20 souls at 5 each.
            Assert.Equal(damage + 20f, senna.damage, 3);
            Assert.Equal(crit + 10f, senna.crit, 3);
            Assert.Equal(senna.baseAttackSpeed * 0.9f, senna.attackSpeed, 3);
            // Senna starts with one cannon, so this makes three. The special's scale becomes
            // 1/1.4, the same ratio Rules.Cooldown gives for three items, while the primary is
            // left at 1.
            senna.inventory.GiveItem(Plugin.Item.itemIndex, 2);
            Assert.Equal(1f / 1.4f, senna.skillLocator.special.cooldownScale, 3);
            Assert.Equal(1f, senna.skillLocator.primary.cooldownScale);
            senna.AddTimedBuff(Plugin.Veil, 5f); senna.AddTimedBuff(Plugin.Slow, 5f);
            // Veil multiplies speed by 1.2 and Slow by 0.8.
            Assert.Equal(speed * 1.2f * 0.8f, senna.moveSpeed, 3);
            senna.AddTimedBuff(Plugin.MistSpeed, 5f); senna.AddTimedBuff(Plugin.Haste, 5f);
            // The expected product no longer has Veil's 1.2 once MistSpeed's 1.25 and Haste's 1.1
            // are added, so Veil does not stack with MistSpeed.
            Assert.Equal(speed * 1.25f * 1.1f * 0.8f, senna.moveSpeed, 3);
            senna.baseCrit = 150f; senna.RecalculateStats();
            // The 50 damage comes from no attacker and opens room below full health for the heal
            // to show.
            senna.healthComponent.TakeDamage(new DamageInfo { damage = 50f, procCoefficient = 0f, position = senna.corePosition });
            float hurt = senna.healthComponent.health;
            Hit(senna, Monster(0, 5), 10f);
            // At crit this high, a 10-damage hit heals 3.5, the same 0.35 rate that
            // Rules.Lifesteal returns at 500.
            Assert.Equal(hurt + 10f * 0.35f, senna.healthComponent.health, 3);
        }

        [Fact]
        public void BulletRangeGrowsWithSoulsOnlyDuringFire()
        {
            CharacterBody senna = Run(monsters: 0);
            // The target at 67 units is beyond the bullet's 60-unit maxDistance.
            CharacterBody target = Monster(0, 67);
            float full = target.healthComponent.health;
            var bullet = new BulletAttack { owner = senna.gameObject, weapon = senna.gameObject, origin = senna.corePosition, aimVector = Vector3.forward, maxDistance = 60f, damage = 5f, procCoefficient = 0f };
            bullet.Fire();
            // With no souls, the shot falls short and the target keeps full health.
            Assert.Equal(full, target.healthComponent.health);
            senna.GetComponent<SennaController>().SetSoulsForTest(40);
            bullet.Fire();
            // Forty souls extend the reach enough to hit at 67.
            Assert.True(target.healthComponent.health < full);
            // maxDistance reads 60 again after Fire, so the extension lasts only while the bullet
            // fires.
            Assert.Equal(60f, bullet.maxDistance);
        }

        [Fact]
        public void SennaHasTwoSkinsSocketsAndADisplay()
        {
            CharacterBody senna = Run();
            Transform model = senna.modelLocator.modelTransform;
            // The skins must come in this order, because index 1 below selects TrueDamage.
            Assert.Equal(new[] { "SENNA_SKIN_BASE", "SENNA_SKIN_TRUEDAMAGE" }, model.GetComponent<ModelSkinController>().skins.Select(s => s.nameToken));
            // The console command switches the skin, and 0.1 s passes before the model is checked.
            Command("senna_test_skin 1", 0.1f);
            Assert.Equal(1u, senna.skinIndex);
            Assert.True(model.Find("TrueDamage").gameObject.activeSelf);
            Assert.False(model.Find("Base").gameObject.activeSelf);
            Transform hand = model.GetComponent<ChildLocator>().FindChild("HandR");
            Transform bone = model.Find("TrueDamage").GetComponentsInChildren<Transform>().First(t => t.name == "R_Hand");
            // The HandR socket must sit within 0.01 units of the active skin's R_Hand bone, so
            // sockets follow the visible skeleton.
            Assert.True(Vector3.Distance(hand.position, bone.position) < 0.01f);
            GameObject display = SurvivorCatalog.FindSurvivorDef("SennaSurvivor").displayPrefab;
            // The lobby display carries sockets but no hurtboxes and no WeaponVisual.
            Assert.Null(display.GetComponent<HurtBoxGroup>());
            Assert.Null(display.GetComponent<WeaponVisual>());
            Assert.NotNull(display.GetComponent<SennaSockets>());
        }

        [Fact]
        public void EveryThirdBasicShotCastsTheQBeam()
        {
            CharacterBody senna = Run(monsters: 0);
            CharacterBody enemy = Monster(0, 70);
            GenericSkill primary = senna.skillLocator.primary;
            // Each shot is followed by 1.3 s so it can finish before the next ExecuteIfReady.
            for (int shot = 0; shot < 2; shot++) { Assert.True(primary.ExecuteIfReady()); Engine.Step(1.3f); }
            // The first two shots leave the enemy at 70 units untouched.
            Assert.Equal(enemy.healthComponent.fullHealth, enemy.healthComponent.health);
            Assert.True(primary.ExecuteIfReady()); Engine.Step(1.2f);
            Assert.Equal(3, senna.GetComponent<SennaController>().CompletedShots);
            Assert.True(enemy.HasBuff(Plugin.Slow));
            // The third shot is index 2, where Rules.PiercingShot turns true. It slows the enemy
            // and deals twice Senna's damage.
            Assert.Equal(enemy.healthComponent.fullHealth - senna.damage * 2f, enemy.healthComponent.health, 2);
        }

        [Fact]
        public void QBeamHealsTheCaster()
        {
            Run();
            // The probe prints one tagged line. Its healed= and expected= words are cut after
            // their 7- and 9-character prefixes, and Trim drops a trailing line end.
            string line = Command("senna_heal_probe").Split('\n').First(l => l.StartsWith("SENNA_HEAL_TEST"));
            string healed = line.Split(' ').First(w => w.StartsWith("healed=")).Substring(7), expected = line.Split(' ').First(w => w.StartsWith("expected=")).Substring(9).Trim();
            Assert.Equal(expected, healed);
            // Both values are two-decimal text, so "0.00" would mean no heal at all.
            Assert.NotEqual("0.00", healed);
        }

        [Fact]
        public void WProjectileRootsEnemiesNearItsTarget()
        {
            CharacterBody senna = Run(monsters: 0);
            // side is 6 units from the target, far is 30 units away and last is 6 units on the
            // other side.
            CharacterBody target = Monster(0, 15), side = Monster(6, 15), far = Monster(30, 15), last = Monster(-6, 15);
            // The splash kills the last enemy, whose death summons a new body.
            last.healthComponent.health = 1f;
            System.Action<DamageReport> summon = report => Host.SpawnMonster(new Vector3(60f, 0f, 15f));
            // The handler spawns a body on every death while it is attached. It is removed in
            // finally so other tests do not gain extra monsters.
            GlobalEventManager.onCharacterDeathServer += summon;
            try
            {
                Assert.True(senna.skillLocator.secondary.ExecuteIfReady());
                Engine.Step(0.7f);
                Assert.True(target.healthComponent.health < target.healthComponent.fullHealth);
                // At 0.7 s the target is hit, but the nearby enemy is not rooted yet.
                Assert.False(side.HasBuff(RoR2Content.Buffs.Entangle));
                Engine.Step(1f);
            }
            finally { GlobalEventManager.onCharacterDeathServer -= summon; }
            Assert.True(target.HasBuff(RoR2Content.Buffs.Entangle));
            Assert.True(side.HasBuff(RoR2Content.Buffs.Entangle));
            Assert.True(side.healthComponent.health < side.healthComponent.fullHealth);
            Assert.False(last.healthComponent.alive);
            // Only enemies near the target are rooted; the one 30 units away is not.
            Assert.False(far.HasBuff(RoR2Content.Buffs.Entangle));
            // Engine.Exceptions must stay empty, including while the summon runs during the
            // splash.
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void EDashesAndVeilsNearAllies()
        {
            CharacterBody senna = Run(monsters: 0);
            CharacterBody ally = Monster(5, 0), farAlly = Monster(-30, 0), nearEnemy = Monster(0, 30), farEnemy = Monster(0, -60);
            // Both bodies are moved to the player team, so one is a near ally and one a far ally.
            ally.teamComponent.teamIndex = farAlly.teamComponent.teamIndex = TeamIndex.Player;
            float sprint = senna.baseMoveSpeed * 1.45f;
            Assert.True(senna.skillLocator.utility.ExecuteIfReady());
            Engine.Step(0.1f);
            Vector3 velocity = senna.characterMotor.velocity;
            // 0.1 s after the cast, horizontal speed is 3.5 times the sprint speed, within 90% to
            // 101% of that value.
            Assert.InRange(new Vector2(velocity.x, velocity.z).magnitude, sprint * 3.5f * 0.9f, sprint * 3.5f * 1.01f);
            Engine.Step(0.3f);
            // The ally at 5 units gets Veil, and the one at 30 does not.
            Assert.True(ally.HasBuff(Plugin.Veil));
            Assert.False(farAlly.HasBuff(Plugin.Veil));
            // Senna is cloaked to the enemy 60 units away but visible once moved to 5 units from
            // the other enemy.
            Assert.Equal(VisibilityLevel.Cloaked, senna.GetVisibilityLevel(farEnemy));
            senna.transform.position = nearEnemy.transform.position - Vector3.forward * 5f;
            Assert.Equal(VisibilityLevel.Visible, senna.GetVisibilityLevel(nearEnemy));
            Assert.True(senna.HasBuff(Plugin.MistSpeed));
            var controller = senna.GetComponent<SennaController>();
            float cooldown = controller.MistCooldown;
            // Casting the utility again while the mist lasts leaves its cooldown unchanged.
            controller.CastNative(3);
            Assert.Equal(cooldown, controller.MistCooldown);
            // Counting from the cast, MistSpeed is still present at 7.4 s and gone by 8.4 s.
            Engine.Step(7f);
            Assert.True(senna.HasBuff(Plugin.MistSpeed));
            Engine.Step(1f);
            Assert.False(senna.HasBuff(Plugin.MistSpeed));
        }

        [Fact]
        public void RBeamDamagesAndShieldsEveryAlly()
        {
            CharacterBody senna = Run(monsters: 0);
            // The ally stands 150 units behind, to show the barrier ignores distance.
            CharacterBody enemy = Monster(0, 40), ally = Monster(0, -150);
            ally.teamComponent.teamIndex = TeamIndex.Player;
            Assert.True(senna.skillLocator.special.ExecuteIfReady());
            Engine.Step(1.2f);
            // Senna and the ally each get a barrier of 15% of their own full combined health.
            Assert.Equal(senna.healthComponent.fullCombinedHealth * 0.15f, senna.healthComponent.barrier, 2);
            Assert.Equal(ally.healthComponent.fullCombinedHealth * 0.15f, ally.healthComponent.barrier, 2);
            // The enemy 40 units ahead loses eight times Senna's damage.
            Assert.Equal(enemy.healthComponent.fullHealth - senna.damage * 8f, enemy.healthComponent.health, 2);
        }

        [Fact]
        public void SennaGetsOneStartingCannonPerMaster()
        {
            CharacterBody senna = Run();
            Assert.Equal(1, senna.inventory.GetItemCount(Plugin.Item.itemIndex));
            // Respawning the same master must not grant a second cannon.
            CharacterBody again = Host.PlayerMaster.Respawn(Vector3.zero, Quaternion.identity);
            Engine.Step(0.1f);
            Assert.Equal(1, again.inventory.GetItemCount(Plugin.Item.itemIndex));
            // A Commando run gets no starting cannon.
            Assert.Equal(0, Run("Commando").inventory.GetItemCount(Plugin.Item.itemIndex));
        }

        [Fact]
        public void SennasCannonSurvivesTheGamesItemPathsWhileOthersLoseIt()
        {
            CharacterBody senna = Run(monsters: 1);
            CharacterBody commando = Host.Monsters[0];
            // other is any second item index used as the target of each transform.
            ItemIndex cannon = Plugin.Item.itemIndex, other = (ItemIndex)100;
            Inventory[] inventories = { senna.inventory, commando.inventory };
            // Counts returns the cannon count for Senna first and then for the other holder.
            int[] Counts() => inventories.Select(i => i.GetItemCount(cannon)).ToArray();
            // Reset gives a cannon back to any inventory that lost it, so each path starts from
            // one cannon each.
            void Reset() { foreach (Inventory i in inventories) if (i.GetItemCount(cannon) == 0) i.GiveItem(cannon); }
            // Only the non-Senna holder is given a cannon here; Senna already has hers from the
            // run.
            commando.inventory.GiveItem(cannon);
            foreach (Inventory i in inventories) new Inventory.ItemTransformation { originalItemIndex = cannon, newItemIndex = other }.TryTransform(i, out _);
            // Transform, random transform, steal and remove each leave Senna's cannon in place
            // while the other holder loses its own.
            Assert.Equal(new[] { 1, 0 }, Counts());
            Reset();
            foreach (Inventory i in inventories) i.TryTransformRandomItem(new Inventory.TryTransformRandomItemArgs { filter = c => c.itemIndex == cannon ? other : ItemIndex.None }, out _);
            Assert.Equal(new[] { 1, 0 }, Counts());
            Reset();
            var thief = new GameObject("Thief").AddComponent<ItemStealController>();
            foreach (Inventory i in inventories) thief.StealFrom(i, cannon);
            Assert.Equal(new[] { 1, 0 }, Counts());
            Reset();
            foreach (Inventory i in inventories) i.RemoveItem(cannon);
            Assert.Equal(new[] { 1, 0 }, Counts());
            Reset();
            ContagiousItemManager.SetTransformation(cannon, other);
            foreach (Inventory i in inventories) ContagiousItemManager.ProcessInventory(i);
            // The contagious path leaves both counts at one, unlike the four paths above.
            Assert.Equal(new[] { 1, 1 }, Counts());
        }

        [Fact]
        public void SoulHudShowsTheBonusesInTheCurrentLanguage()
        {
            CharacterBody senna = Run();
            // With 41 souls, damage reads 20.5 and crit reads 10, since only two full blocks of 20
            // count.
            senna.GetComponent<SennaController>().SetSoulsForTest(41);
            // Four completed shots give 4 mod 3 = 1, shown as "Q: 1/3".
            senna.GetComponent<SennaController>().CompletedShots = 4;
            Engine.Step(0.5f);
            string Label() => Host.Hud.GetComponentsInChildren<TMPro.TextMeshProUGUI>().First(t => t.name == "SennaSoulBonuses").text;
            Assert.StartsWith(string.Format(Language.GetString("SENNA_HUD_DAMAGE"), "20.5") + "\n" + string.Format(Language.GetString("SENNA_HUD_CRIT"), "10"), Label());
            Assert.EndsWith("\nQ: 1/3", Label());
            // German formats the same bonus with a decimal comma. finally switches back to English
            // for later tests.
            Command("language de", 0.5f);
            try { Assert.StartsWith(string.Format(Language.GetString("SENNA_HUD_DAMAGE"), "20,5"), Label()); }
            finally { Command("language en"); }
        }

        [Fact]
        public void EveryLanguageAndAliasHasEveryToken()
        {
            Run(monsters: 0);
            string[] tokens = { "SENNA_CANNON_NAME", "SENNA_CANNON_PICKUP", "SENNA_CANNON_DESC", "SENNA_CANNON_LORE", "SENNA_HUD_DAMAGE", "SENNA_HUD_CRIT", "SENNA_HUD_RANGE", "SENNA_HUD_LIFESTEAL",
                "SENNA_SURVIVOR_NAME", "SENNA_SURVIVOR_SUBTITLE", "SENNA_SURVIVOR_DESC", "SENNA_SURVIVOR_OUTRO", "SENNA_SKIN_BASE", "SENNA_SKIN_TRUEDAMAGE",
                "SENNA_SKILL_ATTACK", "SENNA_SKILL_ATTACK_DESC", "SENNA_SKILL_W", "SENNA_SKILL_W_DESC", "SENNA_SKILL_E", "SENNA_SKILL_E_DESC", "SENNA_SKILL_R", "SENNA_SKILL_R_DESC" };
            // Texts switches the language and then joins every token's text with "|" into one
            // comparable string.
            string Texts(string language) { Command("language " + language); return string.Join("|", tokens.Select(Language.GetString)); }
            try
            {
                string english = Texts("en"), ukrainian = Texts("uk");
                // The aliases fr, ru, generic, ua and uk-UA are checked alongside each language
                // the plugin lists.
                foreach (string language in Localization.Languages.Concat(new[] { "fr", "ru", "generic", "ua", "uk-UA" }))
                {
                    string texts = Texts(language);
                    // A blank text, or one starting with SENNA_ (the raw token), fails with the
                    // language name in the message.
                    Assert.All(texts.Split('|'), text => Assert.False(string.IsNullOrWhiteSpace(text) || text.StartsWith("SENNA_"), language + ": " + text));
                    if (language != "en" && language != "generic") Assert.NotEqual(english, texts);
                }
                // generic reads as English, and ua and uk-UA both read as Ukrainian.
                Assert.Equal(english, Texts("generic"));
                Assert.Equal(ukrainian, Texts("ua"));
                Assert.Equal(ukrainian, Texts("uk-UA"));
            }
            finally { Command("language en"); }
        }

        [Fact]
        public void ClientsPlayValidEffectsAndCastsAndDropBadOnes()
        {
            CharacterBody senna = Run(monsters: 0);
            Engine.Step(2f);
            int Effects() => Object.FindObjectsOfType<SennaVfx>().Length;
            // With the server flag off, the messages are handled on the client side; finally turns
            // the flag back on.
            NetworkServer.active = false;
            try
            {
                // Each bad message differs from a valid one in a single field: an out-of-range
                // value in the second or third field, a NaN position, or zero in the last value.
                // None of them may spawn an effect.
                foreach (var bad in new[] { new SennaEffectMessage(senna.netId, 2, 0, Vector3.zero, Vector3.one, 1f), new SennaEffectMessage(senna.netId, 0, 99, Vector3.zero, Vector3.one, 1f),
                    new SennaEffectMessage(senna.netId, 0, 0, new Vector3(float.NaN, 0, 0), Vector3.one, 1f), new SennaEffectMessage(senna.netId, 0, 0, Vector3.zero, Vector3.one, 0f) })
                    bad.Send(NetworkDestination.Clients);
                Engine.Frame();
                Assert.Equal(0, Effects());
                // A valid message creates exactly one effect, and its skin field comes out as
                // TrueDamage.
                new SennaEffectMessage(senna.netId, 1, 1, Vector3.zero, Vector3.forward * 10f, 2f).Send(NetworkDestination.Clients);
                Engine.Frame();
                Assert.Equal("TrueDamage", Object.FindObjectsOfType<SennaVfx>().Single().skin);
                var animation = senna.modelLocator.modelTransform.GetComponent<SennaAnimation>();
                new SennaCastMessage(senna.netId, 9, false, 1f).Send(NetworkDestination.Clients);
                // Cast messages with slot 9, or with a last value of 30, are dropped; slot 2 with
                // a value of 1 starts the W motion.
                new SennaCastMessage(senna.netId, 2, false, 30f).Send(NetworkDestination.Clients);
                Engine.Frame();
                Assert.DoesNotContain("base=W", animation.MotionStatus);
                new SennaCastMessage(senna.netId, 2, false, 1f).Send(NetworkDestination.Clients);
                Engine.Frame();
                Assert.Contains("base=W", animation.MotionStatus);
            }
            finally { NetworkServer.active = true; }
        }

        [Fact]
        public void SoundsMixThroughThePluginsMixerAtTheConsoleVolume()
        {
            Run(monsters: 0);
            // An event name that does not exist yields null and no voice.
            Assert.Null(SennaAudio.Play("Base", "NoSuchEvent", Vector3.zero));
            Command("volume_sfx 50");
            try
            {
                long Mixed() => long.Parse(SennaAudio.Status.Split(' ').First(w => w.StartsWith("samples=")).Substring(8));
                long before = Mixed();
                Assert.NotNull(SennaAudio.Play("Base", "Q", Vector3.zero));
                object voice = ((System.Collections.IList)typeof(SennaAudio).GetField("voices", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Cast<object>().Last();
                // At console volume 50, the newest voice's private gain is 0.225, read by
                // reflection.
                Assert.Equal(0.225f, (float)voice.GetType().GetField("gain", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(voice), 4);
                // Thread.Sleep waits in real time, not game time, and the mixed-sample counter
                // must still grow, so mixing goes on without Engine.Step.
                Thread.Sleep(200);
                Assert.True(Mixed() > before);
            }
            finally { Command("volume_sfx 100"); }
        }

        [Fact]
        public void OtherHoldersHoldTheCannonInsteadOfTheirWeapons()
        {
            CharacterBody commando = Run("Commando", 0);
            Transform model = commando.modelLocator.modelTransform;
            // The gun renderers are collected before the cannon is given, by a name match on
            // "gunmesh".
            Renderer[] guns = model.GetComponentsInChildren<Renderer>().Where(r => r.name.ToLowerInvariant().Contains("gunmesh")).ToArray();
            commando.inventory.GiveItem(Plugin.Item.itemIndex);
            Engine.Step(0.5f);
            Assert.NotNull(model.GetComponentsInChildren<Transform>().FirstOrDefault(t => t.name == "SennaRelicCannon_Held"));
            Assert.NotEmpty(guns);
            // While the cannon is held, every gun renderer is forced off.
            Assert.All(guns, r => Assert.True(r.forceRenderingOff));
            commando.inventory.RemoveItem(Plugin.Item.itemIndex);
            Engine.Step(0.5f);
            Assert.Null(model.GetComponentsInChildren<Transform>().FirstOrDefault(t => t.name == "SennaRelicCannon_Held"));
            // Removing the item deletes the held cannon and turns the guns back on.
            Assert.All(guns, r => Assert.False(r.forceRenderingOff));
        }

        [Fact]
        public void AnimationAirPoseGroundingAndEffectsFollowTheBody()
        {
            CharacterBody senna = Run(monsters: 0);
            Transform model = senna.modelLocator.modelTransform;
            var animation = model.GetComponent<SennaAnimation>();
            Engine.Step(0.5f);
            Assert.Contains("air=False context=0 base=Idle", animation.MotionStatus);
            // The looping Idle (2 s) fires its timeline event on every cycle.
            var motions = (Dictionary<string, OriginalMotion>)typeof(SennaParticles).GetField("motions", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            motions["Base/Idle"] = new OriginalMotion { skin = "Base", state = "Idle", frames = 60f, events = new[] { new OriginalMotionEvent { frame = 30f, sound = "Play_sfx_Senna_IdleProbe" } } };
            // Six seconds cover three 2 s cycles, so the probe tag appears three times. finally
            // removes the injected entry.
            try { Assert.Equal(3, Capture(() => Engine.Step(6f)).Split("BaseEvent_IdleProbe").Length - 1); }
            finally { motions.Remove("Base/Idle"); }
            // Grounding keeps the left foot at a height of 0.1, to two decimals.
            Assert.Equal(0.1f, model.GetComponentsInChildren<Transform>().First(t => t.name == "L_Foot").position.y, 2);
            senna.skillLocator.primary.ExecuteIfReady();
            Engine.Step(0.2f);
            Assert.Contains("base=Attack", animation.MotionStatus);
            // The attack shows both in MotionStatus and in the animator's layer 0 state.
            Assert.True(senna.modelLocator.modelAnimator.GetCurrentAnimatorStateInfo(0).IsName("Attack"));
            Engine.Step(1.5f);
            // Forced ungrounding plus an upward velocity puts the body in the air within 0.12 s.
            senna.characterMotor.Motor.ForceUnground(0.1f);
            senna.characterMotor.velocity = Vector3.up * senna.jumpPower;
            Engine.Step(0.12f);
            Assert.Contains("air=True context=0 base=Idle", animation.MotionStatus);
            senna.GetComponent<SennaController>().GainSoul(senna.corePosition + Vector3.forward * 4f);
            Engine.Step(0.1f);
            // GainSoul spawns one Soul effect, which is gone after 5 s.
            Assert.Single(Object.FindObjectsOfType<SennaVfx>(), v => v.kind == "Soul");
            Engine.Step(5f);
            Assert.DoesNotContain(Object.FindObjectsOfType<SennaVfx>(), v => v.kind == "Soul");
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void EveryConsoleCommandRunsAndPrintsItsResult()
        {
            Run();
            // Each tuple holds a command, the seconds stepped after it and a text the output must
            // contain. An empty text only requires that the command runs.
            var expected = new (string command, float seconds, string line)[] {
                ("senna_reference_probe", 0f, "SENNA_REFERENCE_SOCKET"), ("senna_fit_probe", 0.1f, "SENNA_FIT"), ("senna_missile_probe", 0.5f, "SENNA_W_BOUNDS"),
                ("senna_jump_probe", 7.5f, "SENNA_AIR_SHOT"), ("senna_dash_probe", 2.5f, "SENNA_DASH cast=True"), ("senna_spatial_probe", 9f, "SENNA_SPATIAL"),
                ("senna_balance_probe", 9f, "SENNA_BALANCE expired speedRatio=1.000"), ("senna_root_probe", 0.5f, ""), ("senna_test_cycle", 25f, "SENNA_CLEANUP"),
                ("senna_test_skin 1", 0.1f, ""), ("senna_heal_probe", 0f, "SENNA_HEAL_TEST"), ("senna_audio_probe", 0f, "SENNA_NATIVE_AUDIO"),
                ("senna_diagnostics", 0f, "SENNA_RENDER"), ("senna_souls 3", 0f, "souls=3"), ("senna_reset_cooldowns", 0f, "E=0.0s") };
            foreach (var (command, seconds, line) in expected) Assert.Contains(line, Command(command, seconds));
            Assert.Empty(Engine.Exceptions);
        }
    }
}
