/*
 * Checks the plug-in's start-up: the log lines and registrations Awake leaves, the settings that
 * switch quality, heartbeat and routing, and the patch status lines. Ours counts this plug-in's
 * prefixes, postfixes and transpilers on a method. The patch test compares that count with each
 * logged number.
 */
using System.Linq;
using System.Text.RegularExpressions;
using CUCoreLib.Helpers;
using CUCoreLib.Registries;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using Xunit;

namespace NewDescents.Tests;

public class StartTests
{
    // Job 1: Awake reaches its last lines with the locales and structures registered (the content tests check the rest); Start runs quietly; LateUpdate culls vine lights.
    [Fact]
    public void AwakeReachesItsLastLines()
    {
        Game.Load();
        // These two lines are logged at the end of Awake, so start-up ran through.
        Assert.Contains("Ad astra per aspera.", Game.StartLog);
        Assert.Contains("Here be dragons~", Game.StartLog);
        Assert.DoesNotContain("Warning", Game.StartLog);
        Assert.Equal("Toxic Caverns", LocaleRegistry.Get("customlayertitle6", null));
        Assert.NotNull(LocaleRegistry.Get("didyouknow_header", null));
        Assert.NotNull(LocaleRegistry.Get("layerrouteselected", null));
        foreach (string id in new[] { "dunerest", "livingslime", "wastepipe", "sancturary", "batteryreststation", "ancientcache" })
            Assert.True(StructureRegistry.TrySetSpawnCounts(id, new int[5]), id);

        Game.StartRun();
        Game.Player.GetStatus<VisceraeParasiteStatus>().Amount = 60f;
        Vector3 camera = Camera.main.transform.position;
        GameObject near = Utils.Create("gringlevine", camera);
        GameObject far = Utils.Create("gringlevine", camera + new Vector3(0f, 200f));
        Game.Frames(2);
        // Sixty parasites give an active moodle after two frames, and the amount is reset right
        // after.
        Assert.Contains(MoodleRegistry.Active, m => m.Id == "status:" + typeof(VisceraeParasiteStatus).FullName);
        Game.Player.GetStatus<VisceraeParasiteStatus>().Amount = 0f;
        // A vine at the camera keeps its light on, while one 200 units away has it turned off.
        Assert.True(near.transform.Find("Light 2D").GetComponent<Light2D>().enabled);
        Assert.False(far.transform.Find("Light 2D").GetComponent<Light2D>().enabled);
        Object.Destroy(near);
        Object.Destroy(far);
    }

    // Job 2: the four kinds of settings are registered and drive what the plug-in reads.
    [Fact]
    public void SettingsDriveQualityHeartbeatAndRouting()
    {
        Game.Load();
        // Setting values 2, 1 and 0 map to Low, Reduced and High.
        Game.Set(EffectsQuality.SettingId, 2);
        Assert.Equal(EffectsQuality.Level.Low, EffectsQuality.Current);
        Game.Set(EffectsQuality.SettingId, 1);
        Assert.Equal(EffectsQuality.Level.Reduced, EffectsQuality.Current);
        Game.Set(EffectsQuality.SettingId, 0);
        Assert.Equal(EffectsQuality.Level.High, EffectsQuality.Current);
        Game.Set(VisceraeHeartbeat.SettingId, false);
        Assert.False(VisceraeHeartbeat.Enabled);
        Game.Set(VisceraeHeartbeat.SettingId, true);
        Assert.True(VisceraeHeartbeat.Enabled);
        // The routing dropdown offers three modes, and the debug start layer dropdown offers
        // fifteen.
        Assert.Equal(3, Settings.Get<SettingDropdown>(LayerRouting.SettingId).options.Count);
        Assert.Equal(15, Settings.Get<SettingDropdown>(DebugStartLayer.LayerId).options.Count);
        Assert.NotNull(Settings.Get<SettingBool>(DebugStartLayer.AutoLaunchId));
        Assert.NotNull(Settings.Get<SettingBool>(DebugStartLayer.ReplaceMenuStartId));
        Game.StartRun(routing: 2);
        Assert.Equal(LayerRouting.Mode.Choose, LayerRouting.Policy);
        Game.StartRun(routing: 1);
        Assert.Equal(LayerRouting.Mode.Insert, LayerRouting.Policy);
    }

    // Job 3: each patch status line reports the patches this plug-in really applied.
    [Fact]
    public void PatchStatusLogsReportWhatWasApplied()
    {
        Game.Load();
        // Takes the rest of the world generation status line and reads its name=count pairs.
        string world = Regex.Match(Game.StartLog, "World generation patches: (.*)").Groups[1].Value;
        Assert.DoesNotContain("MISSING", world);
        var entries = Regex.Matches(world, @"(\w+)=(\d+)");
        Assert.Equal(8, entries.Count);
        foreach (Match entry in entries)
        {
            var method = AccessTools.Method(typeof(WorldGeneration), entry.Groups[1].Value);
            // Coroutine patches land on the enumerator's MoveNext, so patches on the method and on
            // MoveNext are summed.
            int count = Ours(method) + Ours(AccessTools.EnumeratorMoveNext(method));
            Assert.True(count > 0, entry.Value);
            Assert.Equal(count, int.Parse(entry.Groups[2].Value));
        }
        // Each per-method line names a type, a method and a count. At least twenty such lines must
        // be present, and each count must equal the patches Harmony holds for that method.
        var lines = Regex.Matches(Game.StartLog, @"\] (\w+)\.(\w+): (\d+) patch\(es\) applied\.");
        Assert.True(lines.Count >= 20);
        foreach (Match line in lines)
        {
            var method = AccessTools.Method(AccessTools.TypeByName(line.Groups[1].Value), line.Groups[2].Value);
            Assert.Equal(Ours(method), int.Parse(line.Groups[3].Value));
        }
        Assert.Matches(@"Talker markup reveal: 1 postfix\(es\) on Talker.Update", Game.StartLog);
        Assert.DoesNotContain("no patch applied", Game.StartLog);
    }

    static int Ours(System.Reflection.MethodBase method)
    {
        // A null method or one with no patch info counts 0; finalizers and other owners' patches
        // are not counted.
        var info = method == null ? null : Harmony.GetPatchInfo(method);
        return info == null ? 0 : new[] { info.Prefixes, info.Postfixes, info.Transpilers }.Sum(list => list.Count(p => p.owner == Plugin.ModGUID));
    }
}
