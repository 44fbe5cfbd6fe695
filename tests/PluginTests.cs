/*
 * Checks what the plug-in does at start, at stop and through its hotkeys: the cfg it writes, the
 * Harmony patches it owns, reloading with F10 and dumping with F9, following the game language,
 * and saving on OnDestroy.
 */
using System.IO;
using HarmonyLib;
using Xunit;

namespace DarkFogDirector.Tests
{
    public sealed class PluginTests : PluginTest
    {
        public PluginTests(PluginFixture fixture) : base(fixture) { }

        private static bool Patched(string method)
        {
            // GetPatchInfo gives null for a method that is not patched, and the owners are Harmony
            // ids, so only this plug-in's patches count.
            Patches info = Harmony.GetPatchInfo(AccessTools.Method(typeof(DFTinderComponent), method));
            return info != null && info.Owners.Contains(DarkFogDirectorPlugin.PluginGuid);
        }

        [Fact]
        public void AwakeWritesTheConfigAndPatchesTheGame()
        {
            string cfg = CfgText;
            Assert.Contains("[Hotkeys]", cfg);
            Assert.Contains("Reload = F10", cfg);
            Assert.Contains("Dump = F9", cfg);
            Assert.Contains("ForceLaunchCooldownTicks = 1800", cfg);
            Assert.Contains("VerboseLog = False", cfg);
            Assert.Contains("[UI]", cfg);
            Assert.Contains("PanelY = ", cfg);
            Assert.True(Patched("GenerateSortedStarIndices"));
            Assert.True(Patched("PrepareDispatchLogic"));
            Assert.True(Patched("TinderSailLogic"));
        }

        [Fact]
        public void F10ReloadsTheOrdersFile()
        {
            Orders("Alpha => Beta");
            Assert.Equal("Beta", Director.Rules.All[0].RawTarget);

            // Rewriting the orders file replaces the rules, and a trailing "!" sets Force.
            string log = Orders("Alpha => Gamma!");
            Assert.Contains("指令已重新载入", log);
            Assert.Equal("Gamma", Director.Rules.All[0].RawTarget);
            Assert.True(Director.Rules.All[0].Force);

            // With the file gone, F10 leaves no rules and logs that the orders file does not
            // exist.
            File.Delete(Director.Rules.Path);
            log = Run("press F10");
            Assert.Contains("指令文件不存在", log);
            Assert.Empty(Director.Rules.All);
        }

        [Fact]
        public void F9DumpsStarsAndHivesAlsoWithNoGame()
        {
            string dumpPath = Path.Combine(Fixture.Folder, "DarkFogDirector.dump.txt");
            GameMain.data = null;
            Run("press F9");
            Assert.Contains("(未进入游戏，无法读取星图)", File.ReadAllText(dumpPath));

            // The hive's row appears both in the dump file and in the log.
            string log = Run("star Alpha MainSeqStar", "star Beta BlackHole 4", "hive Beta 2", "game", "press F9");
            string dump = File.ReadAllText(dumpPath);
            Assert.Contains("0 | Alpha | MainSeqStar | 0", dump);
            Assert.Contains("1 | Beta | BlackHole | 1", dump);
            Assert.Contains("1000011 | 1 | 2 | True", dump);
            Assert.Contains("1000011 | 1 | 2 | True", log);
        }

        [Fact]
        public void TextFollowsTheGameLanguage()
        {
            try
            {
                // LCID 1036 is French and 1031 is German; 12345 is no known language, so the text
                // falls back to English.
                Run("star Alpha MainSeqStar", "game", "lang 1036", "press Backslash");
                Assert.Contains("Directeur du Brouillard Sombre", Drawn);
                Assert.Contains("[LANCER]", Drawn);
                Run("lang 1031", "frames 1");
                Assert.Contains("[START]", Drawn);
                Run("lang 12345", "frames 1");
                Assert.Contains("[LAUNCH]", Drawn);
            }
            finally
            {
                // Back to English with the panel closed, because the panel and language state are
                // static and shared with the other tests.
                Run("lang 1033", "click Close");
            }
        }

        [Fact]
        public void OnDestroySavesThePanelSpotAndRemovesThePatches()
        {
            try
            {
                Run("star Alpha MainSeqStar", "game", "press Backslash", "drag 100 50");
                // The cfg is deleted before Quit, so the spot found there, (640, 260) moved by
                // (100, 50), can only come from the save made on OnDestroy.
                File.Delete(Path.Combine(Fixture.Folder, DarkFogDirectorPlugin.PluginGuid + ".cfg"));
                Fixture.Host.Quit();
                Assert.Contains("PanelX = 740", CfgText);
                Assert.Contains("PanelY = 310", CfgText);
                Assert.False(Patched("PrepareDispatchLogic"));
                Assert.False(Patched("TinderSailLogic"));
            }
            finally
            {
                // Patches and the panel spot are put back for the tests that follow.
                new Harmony(DarkFogDirectorPlugin.PluginGuid).PatchAll(typeof(DarkFogDirectorPlugin).Assembly);
                Run("dblclick", "click Close");
            }
        }
    }
}
