/*
 * Checks after start-up that no patch failed and that the config file is written with its general
 * and local key sections.
 */
using System.IO;
using BepInEx;
using StandIn;
using Xunit;

namespace TortaTra.Tests
{
    [Collection("Game")]
    public class StartTests
    {
        public StartTests(GameFixture game) { }

        [Fact]
        public void StartAppliesEveryPatchAndWritesTheConfigFile()
        {
            Assert.Empty(TortaTra.Plugin.PatchFailures);
            string file = Path.Combine(Paths.ConfigPath, TortaTra.Plugin.Guid + ".cfg");
            // Five frames give the config file time to be written.
            Engine.Frames(5);
            string text = File.ReadAllText(file);
            Assert.Contains("[1 - General]", text);
            Assert.Contains("[11 - Keys (local)]", text);
            Assert.Empty(Engine.Errors);
        }
    }
}
