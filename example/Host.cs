// The host's part, and no more: BepInEx's chainloader loading the plug-ins, the game starting a run
// from its menu and descending layer by layer, with frames of the engine between, and a multiplayer session.
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using CUCoreLib.Networking;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace Example;

public static class Host
{
    public const float FrameTime = 1f / 60f;
    const int MaxLoadFrames = 20000;

    /// <summary>As the chainloader: each plug-in, dependencies first, added to the manager object (Awake
    /// runs then); Start runs on the next frame, LateUpdate every frame after.</summary>
    public static void LoadPlugins(params Type[] pluginTypes)
    {
        var manager = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(manager);
        foreach (Type type in pluginTypes)
        {
            var plugin = (BaseUnityPlugin)manager.AddComponent(type);
            Chainloader.PluginInfos[plugin.Info.Metadata.GUID] = plugin.Info;
        }
        Frames(1);
    }

    public static void Frames(int count) => EngineLoop.RunFrames(count, FrameTime);

    /// <summary>As the multiplayer mod: a session as host or as client, or (null) single player again. No other machine
    /// is reached: what the plug-ins send lands in the returned outbox.</summary>
    public static List<(string Key, JToken Payload)> Session(bool? asHost) => MultiplayerApi.Session(asHost);

    /// <summary>As the game: the main menu, then its start button, then frames until the first layer stands.</summary>
    public static WorldGeneration StartRun()
    {
        SceneManager.LoadScene("MainMenu");
        Frames(2);
        PreRunScript.instance.StartRun();
        return WaitForLayer();
    }

    /// <summary>As the player at a layer's bottom: the save panel's continue, then frames until the next layer stands.</summary>
    public static WorldGeneration Descend()
    {
        WorldGeneration.world.ContinueRun();
        return WaitForLayer();
    }

    public static WorldGeneration WaitForLayer()
    {
        for (int frame = 0; frame < MaxLoadFrames; frame++)
        {
            Frames(1);
            WorldGeneration world = WorldGeneration.world;
            if (world != null && world.worldExists && !world.generatingWorld)
            {
                Frames(2);
                return world;
            }
        }
        throw new TimeoutException("The layer did not finish generating.");
    }
}
