using System.IO;
using HarmonyLib;
using Xunit;

namespace MapsNotSoRandom.Tests
{
    public class PluginTests : IClassFixture<PluginFixture>
    {
        private readonly PluginFixture fx;

        public PluginTests(PluginFixture fixture)
        {
            fx = fixture;
        }

        // Job 1: Awake binds [General] at its defaults, hooks SetRunLevel and says it is loaded.
        [Fact]
        public void Load_BindsGeneralSettingsAndHooksSetRunLevel()
        {
            Assert.Contains("[General]", fx.LoadedFile);
            Assert.Contains("Enabled = True", fx.LoadedFile);
            Assert.Contains("Avoid Repeating Last Map = False", fx.LoadedFile);
            Assert.Contains("Level Number Offset = 0", fx.LoadedFile);
            Assert.Contains("Log Draws = True", fx.LoadedFile);

            Patches patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(RunManager), "SetRunLevel"));
            Assert.Contains(patches.Postfixes, p => p.owner == "Local.MapsNotSoRandom");
            Assert.Contains("Hooked RunManager.SetRunLevel.", fx.LoadLog);
            Assert.Contains("MapsNotSoRandom 1.0.0 loaded.", fx.LoadLog);
        }
    }
}
