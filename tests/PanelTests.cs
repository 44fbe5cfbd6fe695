/*
 * Plays the panel as a player would, with key presses, clicks matched by the start of a control's
 * label, drags and typed text, then reads HostFrame.Drawn and the cfg text. It covers toggling and
 * placement, the launch flow with its fallbacks, the status text for each missing input, and the
 * flight speed override.
 */
using UnityEngine;
using Xunit;

namespace DarkFogDirector.Tests
{
    public sealed class PanelTests : PluginTest
    {
        public PanelTests(PluginFixture fixture) : base(fixture) { }

        private void ThreeStars(params string[] hives)
        {
            Run("star Alpha MainSeqStar", "star Beta GiantStar", "star Gamma WhiteDwarf");
            Run(hives);
            Run("game");
        }

        [Fact]
        public void BackslashTogglesThePanelWhoseSpotIsRemembered()
        {
            ThreeStars("hive Alpha 0");
            Run("press Backslash");
            // (640, 260) is the centred spot, ((1920 - 640) / 2, (1080 - 560) / 2), so the host's
            // screen is 1920 by 1080.
            Assert.Contains("== Dark Fog Director == at (640, 260)", Drawn);
            Assert.Contains("drag title bar to move · double-click to reset", Drawn);
            Assert.Contains("Press Backslash to toggle    Hives 1    Targets 3    Tinders 1    Queued 0", Drawn);

            // The drag moves the window by (30, -40) to (670, 220), and the new spot reaches the
            // cfg at once.
            Run("drag 30 -40", "frames 1");
            Assert.Contains("== Dark Fog Director == at (670, 220)", Drawn);
            Assert.Contains("PanelX = 670", CfgText);
            Assert.Contains("PanelY = 220", CfgText);

            // A double-click on the title stores -1 for both coordinates, which puts the window
            // back at the centre.
            Run("dblclick", "frames 1");
            Assert.Contains("== Dark Fog Director == at (640, 260)", Drawn);
            Assert.Contains("PanelX = -1", CfgText);

            Run("press Backslash");
            Assert.Empty(HostFrame.Drawn);
            // Close hides the panel just as the key does.
            Run("press Backslash", "click Close", "frames 1");
            Assert.Empty(HostFrame.Drawn);
        }

        [Fact]
        public void LaunchUsesAnIdleTinderThenBuildsOneThenQueues()
        {
            ThreeStars("hive Alpha 0");
            // "Launch" picks the tab, the hive and star rows are clicked by the start of their
            // labels, and "LAUNCH" is the button. The first launch uses Alpha's idle tinder and
            // the second has to build one.
            Run("press Backslash", "click Launch", "click Alpha  #1000001", "click Beta  #1", "click LAUNCH");
            Assert.Contains("Launched (resources topped up): Alpha orbit 0 → Beta(#1)", Drawn);
            Run("click LAUNCH");
            Assert.Contains("Launched (new tinder built): Alpha orbit 0 → Beta(#1)", Drawn);

            // The first launch put a hive on Beta's orbit 0, which has no tinder, so this request
            // is queued; after the next frame's refresh the header counts three hives and one
            // queued order, and "(x)" marks the selected row.
            Run("click Beta  #1000009", "click Gamma  #2", "click LAUNCH", "frames 1");
            Assert.Contains("No idle tinder in this hive; queued: Beta orbit 0 → Gamma(#2)", Drawn);
            Assert.Contains("Hives 3    Targets 3    Tinders 2    Queued 1", Drawn);
            Assert.Contains("(x) Beta  #1000009 · orbit 0   tinders 0 / idle 0   queued", Drawn);

            Run("click Cancel queue");
            Assert.Contains("Queued order cancelled.", Drawn);
            // A second cancel finds nothing left to cancel.
            Run("click Cancel queue", "click Close");
            Assert.Contains("This hive has no queued order.", Drawn);
        }

        [Fact]
        public void PanelAsksForWhatIsMissing()
        {
            // With no game data, Launch stops at its first check.
            GameMain.data = null;
            Run("press Backslash", "click Launch", "click LAUNCH");
            Assert.Contains("Not in a game (cluster not loaded).", Drawn);

            Run("star Alpha MainSeqStar 1", "game", "click Refresh");
            Assert.Contains("List refreshed.", Drawn);
            Assert.Contains("(No Dark Fog hives in this cluster yet)", Drawn);
            Run("click Cancel queue");
            Assert.Contains("Select a source hive first.", Drawn);

            // Alpha takes one hive and already has it, so no star is left as a target and LAUNCH
            // asks for one.
            Run("star Alpha MainSeqStar 1", "hive Alpha 0", "game", "click Refresh", "click Alpha  #1000001", "click LAUNCH");
            Assert.Contains("(No system can be expanded to)", Drawn);
            Assert.Contains("Select a target system first.", Drawn);

            Run("click Tinders", "click Apply to selected");
            Assert.Contains("Select a tinder in the list first.", Drawn);
            // "fast" does not parse, and 0 is rejected as not above zero.
            Run("type fast", "click Apply to all");
            Assert.Contains("Invalid speed, please enter a number (m/s).", Drawn);
            Run("type 0", "click Apply to all", "click Close");
            Assert.Contains("Speed must be > 0; use Restore vanilla to stop.", Drawn);
        }

        [Fact]
        public void SpeedIsAppliedToAllOrToTheSelectedTinderAndRestored()
        {
            ThreeStars("hive Alpha 0");
            LaunchOrders.RequestLaunch(Sector, 1000001, 2);
            // The tinder is sent first and two frames let it take off, so "Apply to all" has one
            // tinder to change.
            Run("frames 2", "press Backslash", "click Tinders", "type 1500", "click Apply to all");
            Assert.Contains("Flight speed overridden to 1500 m/s, applied to 1 tinder(s).", Drawn);
            Run("frames 1");
            Assert.Contains("vanilla cap ~1200 m/s; currently overridden at 1500", Drawn);

            // A per-tinder 600 wins over the global 1500 on that row.
            Run("click Alpha orbit 0", "type 600", "click Apply to selected", "frames 1");
            Assert.Contains("Speed set to 600 m/s for that tinder, applied to 1.", Drawn);
            Assert.Contains("(x) Alpha orbit 0   →   Gamma orbit 0    [in flight]    speed 600 m/s   overridden at 600", Drawn);

            // Restore drops the global value and every per-tinder entry.
            Run("click Restore vanilla", "frames 1");
            Assert.Contains("Override cleared, back to the vanilla speed controller.", Drawn);
            Assert.Contains("currently not overridden", Drawn);
            Assert.Equal(0, TinderSpeed.OverrideCount);
            Run("click Launch", "click Close");
        }

        [Fact]
        public void OverriddenTinderSailsAtItsSpeedUntilItLands()
        {
            ThreeStars("hive Alpha 0");
            // At 4000 m/s the tinder's uSpeed is set within three frames, it lands within five
            // more, and its entry is gone after landing.
            LaunchOrders.RequestLaunch(Sector, 1000001, 1);
            TinderSpeed.SetTinder(1000001, 1, 4000f);
            Run("frames 3");
            Assert.Equal(4000f, Tinder(1000001, 1).uSpeed);

            string log = Run("frames 5");
            Assert.Contains("landed at hive 1000009", log);
            Assert.False(TinderSpeed.HasTinder(1000001, 1));
        }
    }
}
