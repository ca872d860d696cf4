using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace MapsNotSoRandom.Tests
{
    /// <summary>
    /// IClassFixture makes xUnit build one PluginFixture before the first test of this class and
    /// hand that same instance to every test.
    /// </summary>
    public class PluginTests : IClassFixture<PluginFixture>
    {
        private readonly PluginFixture fx;

        public PluginTests(PluginFixture fixture)
        {
            fx = fixture;
        }

        // The game's pool: one Level per "asset name|narrative name"; then one frame, so the scan
        // binds their settings before a test edits them.
        private static void Pool(params string[] maps)
        {
            // The list is replaced whole, so maps of earlier tests leave the pool; their sections
            // stay in the config file because the config file never drops a bound entry.
            RunManager.instance.levels = maps.Select(m => m.Split('|'))
                .Select(p => new Level { name = p[0], NarrativeName = p.Length > 1 ? p[1] : null }).ToList();
            MonoBehaviour.ResumeCoroutines();
        }

        // A player's edit: Bind of the same section and key returns the plug-in's own entry.
        private void Set<T>(string section, string key, T value)
        {
            // The default argument only matters when no entry exists yet. T must match the type
            // the entry was bound with, or the cast in Bind fails: Weight takes a float such as
            // 0f, Min Level an int such as 2.
            fx.Plugin.Config.Bind(section, key, value, "").Value = value;
        }

        // The game's SetRunLevel (hooked) with the given levels completed; the name of the map drawn.
        private static string Draw(int levelsCompleted = 0)
        {
            // Set first because the hooked pick reads it. The draw for levelsCompleted 1 is logged
            // as level 2.
            RunManager.instance.levelsCompleted = levelsCompleted;
            RunManager.instance.SetRunLevel();
            return RunManager.instance.levelCurrent.name;
        }

        private static HashSet<string> Picks(int levelsCompleted, int draws = 40)
        {
            // A set keeps each distinct map once, so a one-map result equals a one-element array
            // in Assert.Equal.
            return new HashSet<string>(Enumerable.Range(0, draws).Select(_ => Draw(levelsCompleted)));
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

            // Owner is the Harmony ID the plug-in patched with, the same GUID that names the
            // config file.
            Patches patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(RunManager), "SetRunLevel"));
            Assert.Contains(patches.Postfixes, p => p.owner == "Local.MapsNotSoRandom");
            Assert.Contains("Hooked RunManager.SetRunLevel.", fx.LoadLog);
            Assert.Contains("MapsNotSoRandom 1.0.0 loaded.", fx.LoadLog);
        }

        // Job 2: each map gets its section, labelled; a map added later is found by the scan.
        [Fact]
        public void PerMapSettings_WrittenForPoolAndForMapsAddedLater()
        {
            Pool("Set Harbour|Old Harbour", "Set Manor");
            string file = File.ReadAllText(PluginFixture.ConfigPath);
            int start = file.IndexOf("[Set Harbour]");
            // The slice runs from [Set Harbour] to [Set Manor], so the keys below are checked in
            // that section alone; this relies on Save writing sections in the order the pool bound
            // them.
            string harbour = file.Substring(start, file.IndexOf("[Set Manor]") - start);
            foreach (string key in new[] { "Weight = 1", "Min Level = 1", "Max Level = 0", "Boost From Level = 0", "Boost Multiplier = 1" })
                Assert.Contains(key, harbour);
            Assert.Contains("## Relative chance of 'Old Harbour' (Set Harbour) being drawn", harbour);
            Assert.Contains("[Set Manor]", file);

            RunManager.instance.levels.Add(new Level { name = "Set Late" });
            string log = PluginFixture.Capture(MonoBehaviour.ResumeCoroutines);
            Assert.Contains("Found 1 new map(s): Set Late.", log);
            Assert.Contains("[Set Late]", File.ReadAllText(PluginFixture.ConfigPath));
        }

        [Fact]
        public void SectionNames_ReplaceRejectedCharactersAndKeepNamesApart()
        {
            // The expected names show that '=', '[' and ']' become '_', a map named General is
            // kept apart from the [General] section, and a name that differs only in case gets a
            // number.
            Pool("Odd=Name[1]", "General", "CaseMap", "casemap");
            string file = File.ReadAllText(PluginFixture.ConfigPath);
            Assert.Contains("[Odd_Name_1_]", file);
            Assert.Contains("[Map - General]", file);
            Assert.Contains("[CaseMap]", file);
            Assert.Contains("[casemap (2)]", file);
        }

        // Job 3: the postfix replaces the game's pick with a draw from the eligible maps.
        [Fact]
        public void WeightedDraw_NeverPicksAMapOfWeightZero()
        {
            Pool("Draw A", "Draw B", "Draw C");
            Set("Draw A", "Weight", 0f);
            Assert.Subset(new HashSet<string> { "Draw B", "Draw C" }, Picks(0, 200));
        }

        [Fact]
        public void WeightedDraw_WeightsSetTheShares()
        {
            Pool("Share A", "Share B");
            Set("Share B", "Weight", 3f);
            int b = Enumerable.Range(0, 2000).Count(_ => Draw() == "Share B");
            // Weights 1 and 3 give Share B a 3/4 chance, about 1500 of 2000 draws. The standard
            // deviation is about 19, so the range of ±200 leaves room for chance.
            Assert.InRange(b, 1300, 1700);
        }

        [Fact]
        public void LevelLimits_FollowLevelsCompletedPlusOnePlusOffset()
        {
            Pool("Limit Early", "Limit Late");
            Set("Limit Early", "Max Level", 2);
            Set("Limit Late", "Min Level", 3);
            // With 1 level completed the level is 2, within Early's max of 2 and below Late's min
            // of 3; with 2 completed the level is 3, which reverses both.
            Assert.Equal(new[] { "Limit Early" }, Picks(1));
            Assert.Equal(new[] { "Limit Late" }, Picks(2));

            Set("General", "Level Number Offset", 2);
            // With the offset of 2 and no levels completed, the level is 0 + 1 + 2 = 3, so only
            // Late is eligible.
            try { Assert.Equal(new[] { "Limit Late" }, Picks(0)); }
            finally { Set("General", "Level Number Offset", 0); }
        }

        [Fact]
        public void LevelLimits_BoostMultiplierZeroTakesTheMapOutFromItsLevel()
        {
            Pool("Boost A", "Boost B");
            Set("Boost A", "Boost From Level", 3);
            Set("Boost A", "Boost Multiplier", 0f);
            Assert.Contains("Boost A", Picks(1));
            // Boost A is still drawn on level 2, and on level 3 its weight times 0 takes it out.
            Assert.Equal(new[] { "Boost B" }, Picks(2));
        }

        [Fact]
        public void AvoidRepeat_NeverDrawsThePreviousMapUnlessItIsTheOnlyOne()
        {
            Pool("Repeat A", "Repeat B", "Repeat C");
            Set("General", "Avoid Repeating Last Map", true);
            try
            {
                string previous = Draw(1);
                for (int level = 2; level < 40; level++)
                {
                    string next = Draw(level);
                    Assert.NotEqual(previous, next);
                    previous = next;
                }

                Set("Repeat B", "Weight", 0f);
                Set("Repeat C", "Weight", 0f);
                // Once B and C have weight 0, A is drawn every time even though it was the
                // previous map, because it is the only eligible one.
                Assert.Equal(new[] { "Repeat A" }, Picks(1));
            }
            finally { Set("General", "Avoid Repeating Last Map", false); }
        }

        // Job 4: the draw log, full or one line.
        [Fact]
        public void DrawLog_ListsChancesAndPickOrOneLineWhenOff()
        {
            Pool("Log A", "Log B");
            Set("Log B", "Weight", 0f);
            string log = PluginFixture.Capture(() => Draw(1));
            Assert.Contains("Map draw for level 2 (levels completed: 1)", log);
            // Log A is the only eligible map, with weight 1 of a total of 1, so its chance is
            // 100.0%.
            Assert.Contains("  > Log A   weight 1   chance 100.0%", log);
            Assert.Contains("Not eligible: Log B (weight 0)", log);
            Assert.Contains("Picked: Log A", log);

            Set("General", "Log Draws", false);
            try { log = PluginFixture.Capture(() => Draw(1)); }
            finally { Set("General", "Log Draws", true); }
            // With Log Draws off, the whole output of a draw is this one line in the stub log
            // source's format.
            Assert.Equal("[Info   :MapsNotSoRandom] Level 2: picked Log A", log.Trim());
        }

        // The game's pick stays: nothing eligible, disabled, a client, or a pick outside the pool.
        [Fact]
        public void GamePickStays_WhenTheDrawMustNotReplaceIt()
        {
            Pool("Keep A", "Keep B");
            Set("Keep B", "Weight", 0f);

            Set("General", "Enabled", false);
            // Keep B has weight 0, so seeing it among 40 picks shows that the stub's random pick
            // stayed; missing it by chance has odds of 1 in 2^40.
            try { Assert.Contains("Keep B", Picks(0)); }
            finally { Set("General", "Enabled", true); }

            SemiFunc.MasterClientOrSingleplayer = false;
            try { Assert.Contains("Keep B", Picks(0)); }
            finally { SemiFunc.MasterClientOrSingleplayer = true; }

            Set("Keep A", "Weight", 0f);
            string log = PluginFixture.Capture(() => Draw());
            Assert.Contains("[Warning:MapsNotSoRandom] No map is eligible on level 1", log);
            // With every weight at 0, the test expects a warning and the game's random pick left
            // in place.
            Assert.Contains("Keeping the game's own pick: " + RunManager.instance.levelCurrent.name, log);

            // A special scene the game sets itself, outside the pool.
            Set("Keep A", "Weight", 1f);
            Harmony harmony = new Harmony("tests");
            harmony.Patch(AccessTools.Method(typeof(RunManager), "SetRunLevel"),
                postfix: new HarmonyMethod(typeof(PluginTests), nameof(PickShop)) { priority = Priority.First });
            try { Assert.Equal(new[] { "Shop" }, Picks(0)); }
            finally { harmony.UnpatchAll("tests"); }
        }

        /// <summary>
        /// Harmony fills the parameter named __instance with the object the patched method was
        /// called on.
        /// </summary>
        private static void PickShop(RunManager __instance)
        {
            __instance.levelCurrent = new Level { name = "Shop" };
        }
    }
}
