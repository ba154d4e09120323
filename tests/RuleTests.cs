/*
 * Calls the plugin's rule functions directly with fixed inputs, mostly at a boundary such as zero
 * or negative counts, a block edge or a clamp end, so each assert shows which side of a rule the
 * input falls on. Two cases need more setup. The mesh loader is fed crafted bytes through a
 * Harmony prefix on Assets.Resource. The HUD summary formatter gets a fake token lookup and a
 * fixed German culture.
 */
using System.Globalization;
using System.IO;
using HarmonyLib;
using Xunit;

namespace SennaRelicCannon.Tests
{
    /// <summary>The rules and branches the jobs rest on.</summary>
    public sealed class RuleTests
    {
        [Fact]
        public void PowerScalesFromTheFirstItemAndZeroesWithout()
        {
            Assert.Equal(0f, Rules.Power(0));
            Assert.Equal(1f, Rules.Power(1));
            // Three items give 2, not 3.
            Assert.Equal(2f, Rules.Power(3));
            Assert.Equal(0f, Rules.DamageBonus(10, 0));
            // Negative souls, like zero items, give no damage bonus.
            Assert.Equal(0f, Rules.DamageBonus(-5, 1));
        }

        [Fact]
        public void EveryThirdShotPierces()
        {
            // Index 2 is the third shot and 5 the sixth; negative counts never pierce.
            Assert.False(Rules.PiercingShot(-4));
            Assert.False(Rules.PiercingShot(1));
            Assert.True(Rules.PiercingShot(2));
            Assert.True(Rules.PiercingShot(5));
        }

        [Fact]
        public void CooldownsShrinkPerExtraItem()
        {
            Assert.Equal(12f, Rules.Cooldown(12f, 1));
            Assert.Equal(12f, Rules.Cooldown(12f, 0));
            // Zero or one item leaves the cooldown as it is; three items divide it by 1.4.
            Assert.Equal(12f / 1.4f, Rules.Cooldown(12f, 3), 4);
        }

        [Fact]
        public void CritAndRangeCountOnlyFullBlocksOfTwentySouls()
        {
            // 39 souls hold one full block of 20 and 40 souls hold two, at 5 crit per block.
            Assert.Equal(5f, Rules.CritBonus(39, 1));
            Assert.Equal(10f, Rules.CritBonus(40, 1));
            Assert.Equal(0f, Rules.RangeBonus(19, 1));
            Assert.Equal(10f, Rules.RangeBonus(20, 3));
        }

        [Fact]
        public void LifestealStartsAboveHundredCritAndIsCapped()
        {
            Assert.Equal(0f, Rules.Lifesteal(100f));
            Assert.Equal(0.05f, Rules.Lifesteal(110f), 5);
            // Lifesteal is 0 at 100 crit and 0.05 at 110, and 500 crit is held at 0.35.
            Assert.Equal(0.35f, Rules.Lifesteal(500f));
        }

        [Fact]
        public void HarvestTakesTheSmallerOfHealthShareAndHitDamage()
        {
            // At 100 health the share gives 4. At 10000 health the hit-damage side, 50, is the
            // smaller one.
            Assert.Equal(4f, Rules.Harvest(100f, 10f, 1), 4);
            Assert.Equal(50f, Rules.Harvest(10000f, 10f, 1), 4);
            Assert.Equal(0f, Rules.Harvest(-5f, 10f, 1));
            Assert.Equal(1.5f, Rules.HitBonus(10f, 5f, 1), 4);
        }

        [Fact]
        public void SocketBonesMatchInRuleOrder()
        {
            // Root has no mapping and yields an empty string.
            Assert.Equal("", Rules.SocketBone("Root"));
            Assert.Equal("Buffbone_Glb_Weapon_1_end", Rules.SocketBone("MuzzleLeft"));
            Assert.Equal("Buffbone_Glb_Weapon_1", Rules.SocketBone("GunR"));
            Assert.Equal("L_Hand", Rules.SocketBone("HandL"));
            Assert.Equal("R_Elbow", Rules.SocketBone("LowerArmR"));
            Assert.Equal("L_KneeUpper", Rules.SocketBone("CalfL"));
            Assert.Equal("Pelvis", Rules.SocketBone("Stomach"));
            Assert.Equal("Chest", Rules.SocketBone("Backpack"));
        }

        [Fact]
        public void ParticleScaleHoldsItsEndsAndInterpolatesBetween()
        {
            // The keys sit at times 0.2 and 0.6; channel 0 runs from 1 to 3 and channel 2 from 3
            // to 1.
            var keys = new[] { new ParticleCurveKey { time = 0.2f, values = new[] { 1f, 2f, 3f } }, new ParticleCurveKey { time = 0.6f, values = new[] { 3f, 2f, 1f } } };
            Assert.Equal(1f, Rules.ParticleScale(null, 0.5f, 0));
            // Before the first key the first value holds, and a null curve gives 1.
            Assert.Equal(1f, Rules.ParticleScale(keys, 0f, 0));
            // 0.4 is halfway between the keys, so channel 0 reads 2.
            Assert.Equal(2f, Rules.ParticleScale(keys, 0.4f, 0), 4);
            Assert.Equal(1f, Rules.ParticleScale(keys, 0.9f, 2));
        }

        [Fact]
        public void PosesClampTheirInputs()
        {
            // FootLift clamps, AnimationSpeed stays within 0.25 to 2.5 and StandingJumpFold within
            // 0 to 1.
            Assert.Equal(0.8f, Rules.FootLift(-5f, 0f));
            Assert.Equal(0f, Rules.FootLift(1f, 0f));
            Assert.Equal(0.25f, Rules.AnimationSpeed(0.1f, 5.5f));
            Assert.Equal(2.5f, Rules.AnimationSpeed(50f, 5.5f));
            Assert.Equal(0, Rules.JumpContext(0.35f, true));
            Assert.Equal(1, Rules.JumpContext(5f, false));
            Assert.Equal(2, Rules.JumpContext(5f, true));
            Assert.Equal(2, Rules.JumpContext(8.5f, false));
            Assert.Equal(1f, Rules.StandingJumpFold(0f, 15f));
            Assert.Equal(0f, Rules.StandingJumpFold(-20f, 15f));
            Assert.Equal(0.75f, Rules.StandingJumpFold(0.25f, 0.5f));
        }

        [Fact]
        public void OverlaysAndLobbySoundsAreRecognised()
        {
            Assert.True(Rules.BodyOverlay("VfxPrimitiveAttachedMesh", null));
            Assert.True(Rules.BodyOverlay("Quad", "a/SENNA_SKIN01.skn"));
            Assert.False(Rules.BodyOverlay("Quad", "a/other.skn"));
            Assert.False(Rules.PlayAnimationSound(false, ""));
            Assert.False(Rules.PlayAnimationSound(true, "x_Homeguard3D_loop"));
            Assert.True(Rules.PlayAnimationSound(false, "x_Homeguard3D_loop"));
            // ProtectCannon returns false for these inputs.
            Assert.False(Rules.ProtectCannon(true, 3, -1));
        }

        private static byte[] mesh;
        /// <summary>
        /// As a Harmony prefix, it returns false with __result set, which skips the real Resource
        /// for "Original.mesh"; any other name returns true and loads normally.
        /// </summary>
        private static bool FakeMesh(string name, ref Stream __result)
        {
            if (name != "Original.mesh") return true;
            __result = new MemoryStream(mesh);
            return false;
        }

        [Fact]
        public void OriginalCannonRejectsAWrongHeaderAndBadCounts()
        {
            // Reading BootLog makes sure the host has booted before the patch goes in.
            _ = Game.BootLog;
            var harmony = new Harmony("tests.mesh");
            harmony.Patch(AccessTools.Method(typeof(Assets), "Resource"), prefix: new HarmonyMethod(typeof(RuleTests), nameof(FakeMesh)));
            try
            {
                // The first header is rejected outright. The other two cases pass the header check
                // and fail on a zero vertex count or an index count too large to accept.
                foreach (var (header, vertices, indices, message) in new[] { (0x31435254u, 3, 3, "Original mesh format"), (0x31435253u, 0, 3, "Mesh counts"), (0x31435253u, 3, 300001, "Mesh counts") })
                {
                    var bytes = new MemoryStream();
                    // BinaryWriter writes the header and both counts little-endian, and disposing
                    // it flushes them into the stream before ToArray.
                    using (var writer = new BinaryWriter(bytes)) { writer.Write(header); writer.Write(vertices); writer.Write(indices); }
                    mesh = bytes.ToArray();
                    Assert.Equal(message, Assert.Throws<InvalidDataException>(() => Assets.OriginalCannon()).Message);
                }
            }
            finally { harmony.UnpatchAll("tests.mesh"); }
        }

        [Fact]
        public void SoulSummaryFormatsEachBonusInTheCulture()
        {
            // The lookup returns token + " {0}", so the output shows each raw token with its
            // number. At 130 crit the lifesteal shows 15, and the German culture writes 20,5.
            string text = SoulSummary.Format(41, 1, 130f, token => token + " {0}", CultureInfo.GetCultureInfo("de-DE"));
            Assert.Equal("SENNA_HUD_DAMAGE 20,5\nSENNA_HUD_CRIT 10\nSENNA_HUD_RANGE 10\nSENNA_HUD_LIFESTEAL 15", text);
        }
    }
}
