using System;
using System.IO;
using MapsNotSoRandom;
using UnityEngine;

namespace MapsNotSoRandom.Tests
{
    // The plug-in keeps its state in statics, one loaded copy per game: it is loaded once, the way
    // the host does, and every test runs against that copy, one at a time.
    public sealed class PluginFixture
    {
        public static readonly string ConfigPath = Path.Combine("BepInEx", "config", "Local.MapsNotSoRandom.cfg");

        public readonly MapsNotSoRandomPlugin Plugin;
        public readonly string LoadLog;
        public readonly string LoadedFile;

        public PluginFixture()
        {
            if (File.Exists(ConfigPath)) File.Delete(ConfigPath);
            RunManager.instance = new RunManager();
            MapsNotSoRandomPlugin plugin = null;
            LoadLog = Capture(() => plugin = new GameObject("BepInEx_Manager").AddComponent<MapsNotSoRandomPlugin>());
            Plugin = plugin;
            LoadedFile = File.ReadAllText(ConfigPath);
        }

        // What the plug-in writes to the console (its log) while the action runs.
        public static string Capture(Action action)
        {
            TextWriter console = Console.Out;
            StringWriter log = new StringWriter();
            Console.SetOut(log);
            try { action(); }
            finally { Console.SetOut(console); }
            return log.ToString();
        }
    }
}
