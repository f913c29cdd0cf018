using System;
using System.IO;
using Example;
using UnityEngine;
using Xunit;

// The engine, the game and Harmony are process-wide, as in the game: no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NewDescents.Tests;

/// <summary>The plug-ins loaded once, as the example host loads them, and runs played as a player plays them.</summary>
public static class Game
{
    static bool loaded;

    /// <summary>Everything the plug-ins logged while they loaded (Awake and Start).</summary>
    public static string StartLog { get; private set; }

    public static void Load()
    {
        if (loaded) return;
        loaded = true;
        StartLog = Capture(() => Host.LoadPlugins(typeof(CUCoreLib.CUCoreLibPlugin), typeof(Plugin)));
    }

    /// <summary>Runs the action with standard output captured, and returns what it printed.</summary>
    public static string Capture(Action action)
    {
        TextWriter previous = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try { action(); }
        finally { Console.SetOut(previous); }
        return output.ToString();
    }

    public static void Set(string id, int value) => Settings.Get<SettingDropdown>(id).SetValue(value);
    public static void Set(string id, bool value) => Settings.Get<SettingBool>(id).SetValue(value);

    /// <summary>A new run from the menu with the given routing (0 Auto, 1 Insert, 2 Choose), started at the
    /// debug start layer's choice (0 Off, 6 Toxic Caverns, 7 Viscerae, ...); the seed makes its worlds the same every time.</summary>
    public static WorldGeneration StartRun(int routing = 1, int startLayer = 0, int seed = 1)
    {
        Load();
        UnityEngine.Random.InitState(seed);
        Set(LayerRouting.SettingId, routing);
        Set(DebugStartLayer.LayerId, startLayer);
        Set(DebugStartLayer.ReplaceMenuStartId, startLayer != 0);
        return Host.StartRun();
    }

    public static WorldGeneration Descend() => Host.Descend();

    public static void Frames(int count = 1) => Host.Frames(count);

    public static Body Player => PlayerCamera.main.body;
}
