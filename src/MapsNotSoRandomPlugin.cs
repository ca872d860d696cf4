using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace MapsNotSoRandom
{
    /// <summary>Per-map settings shown as their own section in the config file.</summary>
    internal sealed class MapSettings
    {
        public ConfigEntry<float> Weight;
        public ConfigEntry<int>   MinLevel;
        public ConfigEntry<int>   MaxLevel;
        public ConfigEntry<int>   BoostFromLevel;
        public ConfigEntry<float> BoostMultiplier;
    }

    /// <summary>
    /// One eligible map for a single draw; Weight is the final value after the boost has been
    /// applied.
    /// </summary>
    internal sealed class Candidate
    {
        public Level  Map;
        public string Name;
        public float  Weight;
    }

    [BepInPlugin(ModInfo.Guid, ModInfo.Name, ModInfo.Version)]
    public class MapsNotSoRandomPlugin : BaseUnityPlugin
    {
        private static ManualLogSource log;
        private static ConfigFile cfg;

        /// <summary>
        /// All ConfigEntry fields are null until Awake runs BindGeneralSettings; the postfix checks
        /// modEnabled for null for that reason.
        /// </summary>
        private static ConfigEntry<bool> modEnabled;
        private static ConfigEntry<bool> avoidRepeat;
        private static ConfigEntry<int>  levelOffset;
        private static ConfigEntry<bool> logDraws;

        // One settings block per map found in RunManager.levels.
        private static readonly Dictionary<string, MapSettings> settings = new Dictionary<string, MapSettings>();
        /// <summary>
        /// Maps whose BindMap threw are skipped on every later scan, so the error is logged once
        /// and the map is drawn with Weight 1 and no level limits.
        /// </summary>
        private static readonly HashSet<string> failedMaps = new HashSet<string>();

        // Config section names already in use (case-insensitive, so "GameLevel" and
        // "Gamelevel" cannot both exist).
        private static readonly HashSet<string> usedSections = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Characters BepInEx does not accept inside a config key or section name.
        private static readonly char[] invalidConfigChars = { '=', '\n', '\r', '\t', '\\', '"', '\'', '[', ']' };

        /// <summary>Name of the map played on the previous level (instance object names).</summary>
        private static string lastPickedMap;

        // Log once per category instead of every couple of seconds.
        private static bool scanErrorLogged;
        /// <summary>
        /// The reflection lookup runs at most once; a null result is cached too, so the fallback
        /// path is taken on every later draw without searching again.
        /// </summary>
        private static bool levelCounterLookupDone;
        private static FieldInfo levelsCompletedField;
        private static bool levelCounterWarned;

        // ------------------------------------------------------------ startup --

        private void Awake()
        {
            log = Logger;
            cfg = Config;

            // Detach this object from the hierarchy and hide it, so it cannot get in
            // the game's way.
            gameObject.transform.parent = null;
            // HideAndDontSave also keeps the object alive across scene loads, which the ScanLoop
            // coroutine depends on.
            gameObject.hideFlags = HideFlags.HideAndDontSave;

            BindGeneralSettings();
            // Settings are bound before patching, so the postfix never sees unbound entries once
            // the hook is live.
            PatchGame();

            StartCoroutine(ScanLoop());
            log.LogInfo(ModInfo.Name + " " + ModInfo.Version + " loaded.");
        }

        private static void BindGeneralSettings()
        {
            modEnabled = cfg.Bind("General", "Enabled", true,
                "Master switch. When false, this mod does nothing and the game picks maps the vanilla way.");

            avoidRepeat = cfg.Bind("General", "Avoid Repeating Last Map", false,
                "When true, the map played on the previous level is removed from the pool for the next draw " +
                "(unless it is the only eligible map).");

            levelOffset = cfg.Bind("General", "Level Number Offset", 0, new ConfigDescription(
                "Added to the level number used by Min Level, Max Level and Boost From Level. " +
                "By default the first map of a run is level 1. Use +1 or -1 if the numbers you set " +
                "do not line up with the level counter you see in game.",
                new AcceptableValueRange<int>(-10, 10)));

            logDraws = cfg.Bind("General", "Log Draws", true,
                "When true, every draw prints the level number, each eligible map with its chance, " +
                "and the result to the BepInEx log.");
        }

        // ------------------------------------------------------ hooking -------

        private static void PatchGame()
        {
            try
            {
                MethodBase target = AccessTools.DeclaredMethod(typeof(RunManager), "SetRunLevel");
                if (target == null)
                {
                    log.LogError("RunManager.SetRunLevel was not found (the game may have been updated). " +
                                 "Map selection stays vanilla.");
                    return;
                }

                MethodInfo postfix = typeof(MapsNotSoRandomPlugin).GetMethod(
                    "SetRunLevelPostfix", BindingFlags.NonPublic | BindingFlags.Static);

                // Only a postfix is used, so the game's own SetRunLevel always runs first and its
                // pick stays in place whenever DrawNextMap returns early.
                new Harmony(ModInfo.Guid).Patch(target, postfix: new HarmonyMethod(postfix));
                log.LogInfo("Hooked RunManager.SetRunLevel.");
            }
            catch (Exception e)
            {
                log.LogError("Could not hook the game: " + e);
            }
        }

        // ------------------------------------------- config for newly added maps --

        // Maps can be added afterwards (other mods, updates). This loop scans
        // RunManager.levels every couple of seconds and writes any new map into the
        // config file at runtime - no restart needed.
        private IEnumerator ScanLoop()
        {
            // The same WaitForSeconds instance is reused on every pass instead of allocating a new
            // one each loop.
            WaitForSeconds pause = new WaitForSeconds(2f);
            while (true)
            {
                try
                {
                    RunManager rm = RunManager.instance;
                    if (rm != null)
                        SyncMaps(rm);
                }
                catch (Exception e)
                {
                    // Only the first failure is logged; later failures are swallowed so the loop
                    // keeps running without flooding the log.
                    if (!scanErrorLogged)
                    {
                        scanErrorLogged = true;
                        log.LogError("Scanning the map list failed: " + e);
                    }
                }
                yield return pause;
            }
        }

        // Adds a settings block for every map that does not have one yet. Maps are
        // never removed from the config, so tweaks survive map pool changes.
        private static void SyncMaps(RunManager rm)
        {
            if (rm.levels == null) return;

            // Entries are created as the map turns up; one Save() stores the whole
            // batch. Collected here because ConfigEntry exposes no section lookup.
            List<string> added = null;

            // Each Bind would otherwise save the file on its own; saving is switched off during
            // the batch and restored in finally, even if a bind throws.
            bool savedOnSet = cfg.SaveOnConfigSet;
            cfg.SaveOnConfigSet = false;
            try
            {
                foreach (Level lv in rm.levels)
                {
                    if (lv == null) continue;
                    string name = lv.name;
                    // Skips maps that already have settings or already failed, so each name is
                    // bound at most once per session.
                    if (string.IsNullOrEmpty(name) || settings.ContainsKey(name) || failedMaps.Contains(name))
                        continue;

                    try
                    {
                        settings[name] = BindMap(lv);
                        if (added == null) added = new List<string>();
                        added.Add(name);
                    }
                    catch (Exception e)
                    {
                        failedMaps.Add(name);
                        log.LogError("Could not create settings for map '" + name +
                                     "' (it will use Weight 1, no level limits): " + e);
                    }
                }
            }
            finally
            {
                cfg.SaveOnConfigSet = savedOnSet;
            }

            // The file is written only when something new was added, so idle scans never touch the
            // disk.
            if (added != null)
            {
                cfg.Save();
                log.LogInfo("Found " + added.Count + " new map(s): " + string.Join(", ", added) +
                            ". Their settings are now in the config file.");
            }
        }

        // Creates the ConfigEntries for one map.
        private static MapSettings BindMap(Level level)
        {
            string id      = level.name;
            // This must run once per map, because MakeSectionName records the returned name in
            // usedSections.
            string section = MakeSectionName(id);

            string narrative = GetNarrativeName(level);
            // Example: narrative "Swiftbroom Academy" with id "Level - Manor" gives the label
            // 'Swiftbroom Academy' (Level - Manor).
            string label     = (narrative != null && narrative != id) ? "'" + narrative + "' (" + id + ")" : "'" + id + "'";

            MapSettings s = new MapSettings();

            s.Weight = cfg.Bind(section, "Weight", 1f, new ConfigDescription(
                "Relative chance of " + label + " being drawn on levels where it is eligible. " +
                "The real chance is this weight divided by the sum of the weights of all eligible maps, " +
                "so the same weight everywhere means equal chances. 0 = never drawn.",
                new AcceptableValueRange<float>(0f, 1000f)));

            s.MinLevel = cfg.Bind(section, "Min Level", 1, new ConfigDescription(
                "First level number (inclusive) on which " + label + " can be drawn. " +
                "The first map of a run is level 1, so 1 = no minimum. Example: 4 = it only enters the pool from the 4th map on.",
                new AcceptableValueRange<int>(1, 999)));

            s.MaxLevel = cfg.Bind(section, "Max Level", 0, new ConfigDescription(
                "Last level number (inclusive) on which " + label + " can be drawn. " +
                "0 = no maximum, the map never leaves the pool.",
                new AcceptableValueRange<int>(0, 999)));

            s.BoostFromLevel = cfg.Bind(section, "Boost From Level", 0, new ConfigDescription(
                "From this level number on (inclusive), the Weight of " + label + " is multiplied by Boost Multiplier. " +
                "0 = boost disabled.",
                new AcceptableValueRange<int>(0, 999)));

            s.BoostMultiplier = cfg.Bind(section, "Boost Multiplier", 1f, new ConfigDescription(
                "Factor applied to Weight once Boost From Level is reached. " +
                "1 = no change, 2 = twice as likely, 0.5 = half as likely.",
                new AcceptableValueRange<float>(0f, 1000f)));

            return s;
        }

        // Config section name for a level: its asset name with the characters
        // BepInEx rejects replaced by '_'. An empty name or one that would clash
        // with [General] gets a "Map - " prefix. Names that only differ in case
        // (e.g. "GameLevel" and "Gamelevel") are kept apart with a numeric suffix.
        private static string MakeSectionName(string levelName)
        {
            string s = levelName;
            foreach (char c in invalidConfigChars)
                s = s.Replace(c, '_');
            s = s.Trim();

            // A section called General would merge into the global settings block, so it is
            // prefixed the same way as an empty name.
            if (s.Length == 0 || s.Equals("General", StringComparison.OrdinalIgnoreCase))
                s = "Map - " + s;

            string candidate = s;
            int i = 2;
            // HashSet.Add returns false for a name already taken, so the loop tries "X (2)", "X
            // (3)", ... until one is free and records it at the same time.
            while (!usedSections.Add(candidate))
                candidate = s + " (" + i++ + ")";

            return candidate;
        }

        // The game's own narrative name for a map, shown next to the raw name so
        // the config file is easy to recognise. Reads the field by reflection;
        // falls back to null if it cannot.
        private static string GetNarrativeName(Level level)
        {
            try
            {
                FieldInfo f = typeof(Level).GetField("NarrativeName",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (f != null)
                {
                    // Line breaks are replaced because the name goes into a config description,
                    // which is written to the file.
                    string n = f.GetValue(level) as string;
                    if (!string.IsNullOrEmpty(n))
                        return n.Replace('\n', ' ').Replace('\r', ' ');
                }
            }
            catch (Exception) { }
            return null;
        }

        // ---------------------------------------------------------- drawing --

        // Harmony postfix for RunManager.SetRunLevel(). Once the game has picked the
        // next level we overwrite it with our own weighted draw.
        private static void SetRunLevelPostfix(RunManager __instance)
        {
            try
            {
                if (modEnabled == null || !modEnabled.Value) return;
                // Only the host (or a single player) decides the map.
                if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
                DrawNextMap(__instance);
            }
            catch (Exception e)
            {
                log.LogError("Map draw failed, keeping the game's own pick: " + e);
            }
        }

        private static void DrawNextMap(RunManager rm)
        {
            if (rm == null || rm.levels == null || rm.levels.Count == 0)
                return;

            // Only replace picks the game made from the regular map pool.
            Level picked = rm.levelCurrent;
            // Levels outside rm.levels, such as special scenes the game sets itself, are left
            // untouched.
            if (picked == null || !rm.levels.Contains(picked))
                return;

            // Called here as well as from ScanLoop, so a map added since the last scan gets its
            // settings before this draw.
            SyncMaps(rm);

            // Level number for this draw: levels completed so far + 1, shifted by
            // the configured offset, never below 1.
            int levelsCompleted = GetLevelsCompleted(rm);
            // Example: 3 levels completed with offset -1 gives 3 + 1 - 1 = level 3; a negative
            // counter is treated as 0, and the result is clamped to at least 1.
            int currentLevel    = Math.Max(1, Math.Max(levelsCompleted, 0) + 1 + levelOffset.Value);

            // A new run always starts with level 1; no map counts as "played last" then.
            if (levelsCompleted <= 0)
                lastPickedMap = null;

            // --- weight each eligible map ---
            List<Candidate> eligible = new List<Candidate>();
            HashSet<string> seenNames = new HashSet<string>();          // duplicate asset names count once
            StringBuilder   excluded  = new StringBuilder();            // for the log

            foreach (Level lv in rm.levels)
            {
                // Keys are asset names, so two Level objects with the same name share one settings
                // block and enter the pool once.
                if (lv == null || !seenNames.Add(lv.name)) continue;

                float weight = 1f;
                string why = null;

                MapSettings st;
                if (settings.TryGetValue(lv.name, out st))
                {
                    weight = st.Weight.Value;

                    if (currentLevel < st.MinLevel.Value)
                        why = "Min Level " + st.MinLevel.Value;
                    else if (st.MaxLevel.Value > 0 && currentLevel > st.MaxLevel.Value)
                        why = "Max Level " + st.MaxLevel.Value;
                    else
                    {
                        if (st.BoostFromLevel.Value > 0 && currentLevel >= st.BoostFromLevel.Value)
                            weight *= st.BoostMultiplier.Value;

                        // A weight of 0, or a boost multiplier of 0, takes the map out of the pool
                        // rather than leaving a zero-width slot.
                        if (float.IsNaN(weight) || weight <= 0f)
                            why = "weight 0";
                    }
                }

                if (why != null)
                    AppendReason(excluded, lv.name, why);
                else
                    eligible.Add(new Candidate { Map = lv, Name = lv.name, Weight = weight });
            }

            // --- optionally leave out the map that was just played ---
            if (avoidRepeat.Value && lastPickedMap != null && eligible.Count > 1)
            {
                int idx = eligible.FindIndex(delegate (Candidate x) { return x.Name == lastPickedMap; });
                if (idx >= 0)
                {
                    eligible.RemoveAt(idx);
                    AppendReason(excluded, lastPickedMap, "played last");
                }
            }

            if (eligible.Count == 0)
            {
                // Safety net: keep the game's pick rather than "no level".
                log.LogWarning("No map is eligible on level " + currentLevel +
                               " (check Weight / Min Level / Max Level). Keeping the game's own pick: " + picked.name);
                return;
            }

            // --- weighted random draw ---
            float total = 0f;
            foreach (Candidate c in eligible) total += c.Weight;

            // Random.Range with floats can return total itself; the fallback result then covers
            // it, since roll < acc can fail at the very end.
            float roll = UnityEngine.Random.Range(0f, total);
            Candidate result = eligible[eligible.Count - 1];            // guards against float rounding at the end
            float acc = 0f;
            foreach (Candidate c in eligible)
            {
                acc += c.Weight;
                // Cumulative search: with weights 1, 3 the slices are [0,1) and [1,4), giving
                // chances of 25% and 75%.
                if (roll < acc) { result = c; break; }
            }

            rm.levelCurrent = result.Map;
            // Stored by name, not by object, so the next draw matches it against Candidate.Name.
            lastPickedMap   = result.Name;

            // --- log ---
            if (logDraws.Value)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("Map draw for level ").Append(currentLevel).Append(" (levels completed: ").Append(levelsCompleted).Append(')');
                foreach (Candidate c in eligible)
                {
                    float pct = c.Weight / total * 100f;
                    sb.Append("\n  ")
                      .Append(c == result ? "> " : "  ")
                      .Append(c.Name)
                      .Append("   weight ").Append(c.Weight.ToString("0.##", CultureInfo.InvariantCulture))
                      .Append("   chance ").Append(pct.ToString("0.0", CultureInfo.InvariantCulture)).Append('%');
                }
                if (excluded.Length > 0)
                    sb.Append("\n  Not eligible: ").Append(excluded.ToString());
                sb.Append("\n  Picked: ").Append(result.Name);
                log.LogInfo(sb.ToString());
            }
            else
            {
                log.LogInfo("Level " + currentLevel + ": picked " + result.Name);
            }
        }

        // --------------------------------------------------------- helpers --

        private static void AppendReason(StringBuilder sb, string mapName, string reason)
        {
            if (sb.Length > 0) sb.Append(", ");
            sb.Append(mapName).Append(" (").Append(reason).Append(')');
        }

        /// <summary>How many levels are already completed in this run (RunManager.levelsCompleted).</summary>
        private static int GetLevelsCompleted(RunManager rm)
        {
            try
            {
                if (!levelCounterLookupDone)
                {
                    levelCounterLookupDone = true;
                    levelsCompletedField = typeof(RunManager).GetField("levelsCompleted",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                }

                if (levelsCompletedField != null)
                    return Convert.ToInt32(levelsCompletedField.GetValue(rm), CultureInfo.InvariantCulture);

                // Fallback for a game version without the field: StatsManager tracks the
                // same counter ("level" in the run stats).
                int fromStats = ReadLevelFromStats();
                if (fromStats >= 0)
                {
                    if (!levelCounterWarned)
                    {
                        levelCounterWarned = true;
                        log.LogWarning("RunManager.levelsCompleted was not found; using StatsManager.runStats[\"level\"] " +
                                       "instead. If Min/Max Level feel off by one, adjust 'Level Number Offset' in [General].");
                    }
                    return fromStats;
                }
            }
            catch (Exception e)
            {
                if (!levelCounterWarned)
                {
                    levelCounterWarned = true;
                    log.LogError("Could not read the level counter: " + e);
                }
                // Any failure falls back to 0 completed levels, which makes every draw count as
                // level 1 plus the offset.
                return 0;
            }

            if (!levelCounterWarned)
            {
                levelCounterWarned = true;
                log.LogError("Could not find the game's level counter. Every draw is treated as level 1 (+ offset), " +
                             "so Min Level / Max Level will not work as intended.");
            }
            return 0;
        }

        private static int ReadLevelFromStats()
        {
            // Looked up by name through the game assembly, so it still compiles against a game
            // build where StatsManager is missing.
            Type stats = typeof(RunManager).Assembly.GetType("StatsManager");
            if (stats == null) return -1;

            const BindingFlags bf = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
            FieldInfo instance = stats.GetField("instance", bf);
            FieldInfo runStats = stats.GetField("runStats", bf);
            if (instance == null || runStats == null) return -1;

            object sm = instance.GetValue(null);
            if (sm == null) return -1;

            Dictionary<string, int> map = runStats.GetValue(sm) as Dictionary<string, int>;
            int level;
            // -1 means the counter is unavailable; the caller treats any value >= 0 as valid.
            return (map != null && map.TryGetValue("level", out level)) ? level : -1;
        }
    }
}
