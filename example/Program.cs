// Plays the host's part, as BepInEx and the game would: loads the plug-in, then plays a run of
// LEVELS levels over the given maps, printing the map of each level.
using System;
using MapsNotSoRandom;
using UnityEngine;

if (args.Length < 2 || !int.TryParse(args[0], out int levels) || levels < 1)
{
    Console.WriteLine("usage: dotnet run --project example -- LEVELS MAP [MAP ...]   (MAP: \"asset name|narrative name\", narrative optional)");
    return 1;
}

// Like the game: the run and its map pool.
RunManager.instance = new RunManager();
for (int i = 1; i < args.Length; i++)
{
    string[] parts = args[i].Split('|', 2);
    RunManager.instance.levels.Add(new Level { name = parts[0], NarrativeName = parts.Length > 1 ? parts[1] : null });
}

// Like BepInEx: the plug-in on its own GameObject (Awake runs), then one frame of the engine.
new GameObject("BepInEx_Manager").AddComponent<MapsNotSoRandomPlugin>();
MonoBehaviour.ResumeCoroutines();

// Like the game's run: the game picks each level's map, the plug-in redraws it.
for (int level = 1; level <= levels; level++)
{
    RunManager.instance.levelsCompleted = level - 1;
    RunManager.instance.SetRunLevel();
    Console.WriteLine("Level " + level + ": " + RunManager.instance.levelCurrent.name);
    MonoBehaviour.ResumeCoroutines();
}
return 0;
