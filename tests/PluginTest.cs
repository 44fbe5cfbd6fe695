/*
 * Shared xUnit base for the plug-in tests. One fixture builds a Host over a fresh temporary folder
 * for the whole run, and every test class in the "plugin" collection shares it. Each test's
 * constructor clears orders and speed overrides first. The helpers feed command lines to the host
 * and capture what it prints, rewrite and reload the orders file, and read back the config, the
 * drawn frame and tinder slots.
 */
using System;
using System.IO;
using DarkFogDirector;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DarkFogDirector.Tests
{
    /// <summary>The plug-in is loaded once for the whole run, by the host as it starts it.</summary>
    public sealed class PluginFixture : IDisposable
    {
        /// <summary>
        /// The Guid suffix gives each run its own folder, which Dispose deletes with everything in
        /// it.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "dfd-tests-" + Guid.NewGuid().ToString("N"));
        public readonly Host Host;

        public PluginFixture()
        {
            Host = new Host(Folder);
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }
    }

    [CollectionDefinition("plugin")]
    public sealed class PluginCollection : ICollectionFixture<PluginFixture> { }

    [Collection("plugin")]
    public abstract class PluginTest
    {
        protected readonly PluginFixture Fixture;

        /// <summary>Each test starts with no orders and no speed override.</summary>
        protected PluginTest(PluginFixture fixture)
        {
            Fixture = fixture;
            // Because the host is shared across tests, an empty orders file is written and
            // reloaded here so no test inherits another's orders.
            Orders();
            TinderSpeed.ClearAll();
        }

        protected static SpaceSector Sector => GameMain.data.spaceSector;
        protected string CfgText => File.ReadAllText(Path.Combine(Fixture.Folder, DarkFogDirectorPlugin.PluginGuid + ".cfg"));

        /// <summary>Runs host command lines and returns what they printed.</summary>
        protected string Run(params string[] lines)
        {
            TextWriter old = Console.Out;
            var output = new StringWriter();
            // Output is captured only while the lines run, and the finally block restores the
            // previous writer even when a command throws.
            Console.SetOut(output);
            try
            {
                foreach (string line in lines) Fixture.Host.Run(line);
            }
            finally
            {
                Console.SetOut(old);
            }
            return output.ToString();
        }

        /// <summary>Writes the orders file and reloads it with F10.</summary>
        protected string Orders(params string[] lines)
        {
            File.WriteAllLines(Path.Combine(Fixture.Folder, "DarkFogDirector.orders.txt"), lines);
            return Run("press F10");
        }

        protected static string Drawn => string.Join("\n", HostFrame.Drawn);

        protected static DFTinderComponent Tinder(int hiveAstroId, int slot)
        {
            // The slot indexes the pool buffer directly. Slot 0 is never allocated, and a landed
            // tinder's slot reads as default.
            return Sector.GetHiveByAstroId(hiveAstroId).tinders.buffer[slot];
        }
    }
}
