// Stand-in for the parts of the game that the plug-in touches, which cannot be had here: the run
// with its map pool and the game's own random pick of the next map, the map asset, and the
// host-or-single-player check.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class RunManager
{
    private static readonly System.Random rng = new System.Random();

    public static RunManager instance;

    public List<Level> levels = new List<Level>();
    public Level levelCurrent;
    public int levelsCompleted;

    // The game's own pick: a random map of the pool. Not inlined, so the Harmony postfix always runs.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetRunLevel()
    {
        levelCurrent = levels[rng.Next(levels.Count)];
    }
}

public class Level : ScriptableObject
{
    public string NarrativeName;
}

public static class SemiFunc
{
    // True: single player. A caller sets it to false to play a client.
    public static bool MasterClientOrSingleplayer = true;

    public static bool IsMasterClientOrSingleplayer()
    {
        return MasterClientOrSingleplayer;
    }
}
