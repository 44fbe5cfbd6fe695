/*
 * Drives the plug-in through the host with star, hive and frame commands to check where tinders
 * are sent: by a rule in the orders file, by a forced rule, and by a launch queued through
 * LaunchOrders.RequestLaunch.
 */
using Xunit;

namespace DarkFogDirector.Tests
{
    public sealed class LaunchTests : PluginTest
    {
        public LaunchTests(PluginFixture fixture) : base(fixture) { }

        /// <summary>
        /// Astro id of the hive on Beta's orbit 0, as the panel rows show it.
        /// </summary>
        private const int BetaHive = 1000009;

        private void FourStars(params string[] hives)
        {
            // Delta is index 3 and takes one hive, so a single hive fills it; each "game" line
            // enters a fresh cluster built from the star lines sent before it.
            Run("star Alpha MainSeqStar", "star Beta GiantStar", "star Gamma WhiteDwarf", "star Delta BlackHole 1");
            Run(hives);
            Run("game");
        }

        private static int TargetStar(int hive, int slot)
        {
            // Maps the tinder's target hive astro id back to a star index.
            return Director.ToStarIndex(Tinder(hive, slot).targetHiveAstroId);
        }

        [Fact]
        public void RuleSendsTheTinderToItsStarUnlessThatStarIsFull()
        {
            Orders("Beta => Delta");
            FourStars("hive Beta 0");
            Run("frames 180");
            Assert.Equal(3, TargetStar(BetaHive, 1));

            Orders("Beta => Delta");
            // Delta now holds its one hive, so the rule falls back to the game's own choice, star
            // 0 here.
            FourStars("hive Beta 0", "hive Delta 0 0");
            string log = Run("frames 180");
            Assert.Contains("已无空余巢穴轨道，本次沿用原版目标", log);
            Assert.Equal(0, TargetStar(BetaHive, 1));
        }

        [Fact]
        public void ForcedRuleLaunchesOnFullMatterAndEnergyOncePerCooldown()
        {
            Orders("Beta => Delta!");
            FourStars("hive Beta 0 2");
            // Tinder 1 is still docked after 59 frames and launches within the next five, while
            // tinder 2 stays docked, so a forced rule launches one tinder per cooldown.
            Run("frames 59");
            Assert.Equal(DFTinderComponent.StageDocked, Tinder(BetaHive, 1).stage);

            string log = Run("frames 5");
            Assert.Contains("强制发射：巢穴 1000009 -> Delta(#3)", log);
            Assert.Equal(3, TargetStar(BetaHive, 1));
            Assert.Equal(DFTinderComponent.StageDocked, Tinder(BetaHive, 2).stage);

            FourStars("hive Beta 0 2");
            Assert.Contains("强制发射：巢穴 1000009 -> Delta(#3)", Run("frames 64"));
        }

        [Fact]
        public void QueuedOrderRunsAtTheHivesNextDispatchWithItsBuilderFull()
        {
            FourStars("hive Alpha 0", "hive Delta 0 0");
            // Each refusal comes back as text: a hive id that does not exist, then Delta, already
            // at its cap of one. BetaHive exists because the first launch created it, and since it
            // has no idle tinder its request is queued.
            Assert.Contains("Launched", LaunchOrders.RequestLaunch(Sector, 1000001, 1));
            Assert.Equal("Source hive no longer exists (destroyed?). Refresh the list.", LaunchOrders.RequestLaunch(Sector, 1000099, 2));
            Assert.Equal("Target system Delta(#3) is at its hive cap, pick another.", LaunchOrders.RequestLaunch(Sector, 1000001, 3));
            Assert.Equal("No idle tinder in this hive; queued: Beta orbit 0 → Gamma(#2)", LaunchOrders.RequestLaunch(Sector, BetaHive, 2));
            Assert.True(LaunchOrders.HasPending(BetaHive));

            string log = Run("frames 40");
            Assert.Contains("queued order executed: hive 1000009 -> Gamma(#2)", log);
            Assert.Equal(0, LaunchOrders.PendingCount);
            Assert.Equal(2, TargetStar(BetaHive, 1));
            // The builder of the tinder that carried out the queued order ends with matter and sp
            // at their maximum.
            DFBuilderComponent builder = Sector.GetHiveByAstroId(BetaHive).builders.buffer[Tinder(BetaHive, 1).builderId];
            Assert.Equal(builder.maxMatter, builder.matter);
            Assert.Equal(builder.spMax, builder.sp);
        }
    }
}
