/*
 * Checks content the plug-in adds outside routing: structures placed on the layers, loading tips,
 * item lore and tooltip styling, the talker's markup reveal, condition resets, and patches on
 * other plug-ins. Footprints matches an embedded structure file against the generated blocks. The
 * namespaces after the test class declare minimal plug-in types. The last test registers them in
 * the BepInEx chainloader so the plug-in's compatibility code finds and patches them.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CUCoreLib.Helpers;
using CUCoreLib.Registries;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace NewDescents.Tests
{
public class SharedTests
{
    /// <summary>
    /// Loads the structure file and builds a table from glyphs to blocks. '0' is air, entity glyphs
    /// map to tile indexes when the tile is registered, and block glyphs map to their number,
    /// overriding an entity glyph with the same key. Glyphs with no entry stay out of the pattern
    /// and match anything. It then counts every world cell where all pattern cells match, so the
    /// result is the number of placements.
    /// </summary>
    static int Footprints(WorldGeneration world, string resource)
    {
        using var reader = new StreamReader(typeof(Plugin).Assembly.GetManifestResourceStream(resource));
        JObject root = JObject.Parse(reader.ReadToEnd());
        int w = (int)root["width"], h = (int)root["height"];
        var glyphs = new Dictionary<char, int> { ['0'] = 0 };
        foreach (var p in (JObject)root["entityMap"])
            if (TileRegistry.TryGetIndex((string)p.Value, out ushort tile)) glyphs[p.Key[0]] = tile;
        foreach (var p in (JObject)root["blockMap"]) glyphs[p.Key[0]] = (int)p.Value;
        var rows = root["layers"][0]["rows"].Select(r => (string)r).ToArray();
        var cells = new List<(Vector2Int, int)>();
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                if (glyphs.TryGetValue(rows[y][x], out int block)) cells.Add((new Vector2Int(x - w / 2, h - 1 - y - h / 2), block));
        int found = 0;
        for (int cx = 0; cx < world.width; cx++)
            for (int cy = 0; cy < world.height; cy++)
                if (cells.All(c => world.GetBlock(new Vector2Int(cx, cy) + c.Item1) == c.Item2)) found++;
        return found;
    }

    // Job 13: the embedded structures registered with their tile glyphs as blocks, placed by the layers.
    [Fact]
    public void LayersPlaceTheRegisteredStructures()
    {
        WorldGeneration world = Game.StartRun(1, 7);
        // Start layer 7 opens on Viscerae, which must hold exactly one Ancient Cache.
        Assert.True(Viscerae.IsLayer(world));
        Assert.Equal(1, Footprints(world, "NewDescents.AncientCache.ms2.json"));
        // Start layer 6 opens on Toxic Caverns, where each of these structures must appear at
        // least once.
        world = Game.StartRun(1, 6);
        foreach (string name in new[] { "DuneRest", "LivingSlime", "WastePipe", "Sancturary", "BatteryRestStation" })
            Assert.True(Footprints(world, "NewDescents." + name + ".ms2.json") > 0, name);
    }

    // Job 14: the tips registered, one shown under its header when a layer loads.
    [Fact]
    public void LayerLoadShowsALoadingTip()
    {
        Game.StartRun(1, 6);
        // The alert text holds the header on its first line and the tip on its second.
        string[] alert = PlayerCamera.main.alertText.Split('\n');
        Assert.Equal("Did you know?", alert[0]);
        // The tip must be one of the registered tip_ entries in the other table.
        Assert.Contains(Locale.tables["other"], e => e.Key.StartsWith("tip_") && e.Value == alert[1]);
    }

    // Job 15: Shift on an item's hover box appends its story fragment.
    [Fact]
    public void ShiftHoverAppendsStoryFragment()
    {
        Game.StartRun();
        Item ore = Utils.Create("toxicore", Game.Player.transform.position).GetComponent<Item>();
        string plain = PlayerCamera.main.ItemHoverDescription(ore).Item2;
        // Adds LeftShift to the held-key set the harness reads; finally removes it so later tests
        // see no Shift.
        Input.s_Held.Add(KeyCode.LeftShift);
        try
        {
            string lore = PlayerCamera.main.ItemHoverDescription(ore).Item2;
            Assert.DoesNotContain("radioactive in your paws", plain);
            // The lore is the plain text plus a newline and the fragment, so the base description
            // is unchanged.
            Assert.StartsWith(plain + "\n", lore);
            Assert.Contains("radioactive in your paws", lore);
        }
        finally { Input.s_Held.Remove(KeyCode.LeftShift); }
    }

    // Job 16: a themed item's tooltip gets animated colour per letter and a tinted plate.
    [Fact]
    public void ThemedItemTooltipIsColouredAndTinted()
    {
        Game.StartRun();
        GlobalDark dark = GlobalDark.main;
        var plate = dark.hoverNameBackground.GetComponent<UnityEngine.UI.Image>();
        Color untinted = plate.color;
        // A held mouse button with a dragged item keeps the tooltip on screen for the checks.
        Input.s_Held.Add(KeyCode.Mouse0);
        try
        {
            PlayerCamera.main.dragItem = Utils.Create("toxicore", Game.Player.transform.position).GetComponent<Item>();
            Game.Frames(2);
            // Ore with no theme gets plain text, and the plate keeps its original colour.
            Assert.DoesNotContain("<color", dark.tooltipNameObj.text);
            Assert.Equal(untinted, plate.color);
            PlayerCamera.main.dragItem = Utils.Create("pulsecore", Game.Player.transform.position).GetComponent<Item>();
            Game.Frames(2);
            string first = dark.tooltipNameObj.text;
            // A themed core's name starts with a colour tag, and its plate is tinted.
            Assert.StartsWith("<color=#", first);
            Assert.NotEqual(untinted, plate.color);
            Game.Frames(30);
            // Thirty frames later the colours have moved on, so the text differs.
            Assert.NotEqual(first, dark.tooltipNameObj.text);
            // With screen distortion set, the colouring still applies.
            dark.distortionAmount = 0.5f;
            Game.Frames(2);
            Assert.StartsWith("<color=#", dark.tooltipNameObj.text);
        }
        finally { Input.s_Held.Remove(KeyCode.Mouse0); PlayerCamera.main.dragItem = null; dark.distortionAmount = 0f; }
    }

    // Job 17: markup tags appear whole while a talker types its line out.
    [Fact]
    public void TalkerRevealsMarkupWhole()
    {
        Game.StartRun();
        Talker talker = Game.Player.talker;
        const string line = "It <color=#FF0000>bites</color> back.";
        // The line wraps one word in a colour tag so the reveal has a tag to cross.
        talker.Talk(line, null, true, false);
        var shown = new List<string>();
        // For 150 frames the shown text is recorded once per frame.
        for (int i = 0; i < 150; i++)
        {
            Game.Frames(1);
            shown.Add(talker.text.text);
        }
        // Every sample has as many opening as closing angle brackets, so a tag is never shown cut
        // off halfway.
        Assert.All(shown, s => Assert.Equal(s.Count(c => c == '<'), s.Count(c => c == '>')));
        // One sample ends right after the opening tag, so the tag appears in a single step before
        // the word, and a later sample shows the full line.
        Assert.Contains("It <color=#FF0000>", shown);
        Assert.Contains(line, shown);
    }

    // Job 18: healing zeroes the mod's conditions; a last stand scales them down.
    [Fact]
    public void HealAndLastStandResetConditions()
    {
        Game.StartRun();
        Body body = Game.Player;
        body.GetStatus<ToxicPoisonStatus>().Exposure = 80f;
        body.GetStatus<VisceraeDigestionStatus>().Exposure = 50f;
        body.GetStatus<VisceraeParasiteStatus>().Amount = 10f;
        body.GetStatus<VisceraeIchorBurnStatus>().Exposure = 20f;
        body.GetStatus<VisceraeAssimilationStatus>().Progress = 0.8f;
        // A last stand cuts the exposures and the parasite amount to 0.3 of their value (80 to 24,
        // 50 to 15, 10 to 3, 20 to 6) and lowers assimilation from 0.8 to 0.6.
        body.LastStand();
        Assert.Equal(24f, body.GetStatus<ToxicPoisonStatus>().Exposure, 3);
        Assert.Equal(15f, body.GetStatus<VisceraeDigestionStatus>().Exposure, 3);
        Assert.Equal(3f, body.GetStatus<VisceraeParasiteStatus>().Amount, 3);
        Assert.Equal(6f, body.GetStatus<VisceraeIchorBurnStatus>().Exposure, 3);
        Assert.Equal(0.6f, body.GetStatus<VisceraeAssimilationStatus>().Progress, 3);
        // A full heal then zeroes all five conditions.
        body.FullHeal();
        Assert.Equal(0f, body.GetStatus<ToxicPoisonStatus>().Exposure);
        Assert.Equal(0f, body.GetStatus<VisceraeDigestionStatus>().Exposure);
        Assert.Equal(0f, body.GetStatus<VisceraeParasiteStatus>().Amount);
        Assert.Equal(0f, body.GetStatus<VisceraeIchorBurnStatus>().Exposure);
        Assert.Equal(0f, body.GetStatus<VisceraeAssimilationStatus>().Progress);
    }
    // Job 19: other plug-ins' seams patched when they are present (QoL, Custom_Structures, KrokMP, WMITF), skipped when absent.
    [Fact]
    public void CompatibilityPatchesPresentPlugins()
    {
        // Before the other plug-ins are registered, the start log has no lines about them.
        Game.StartRun(1, 6);
        Assert.DoesNotContain("QoL", Game.StartLog);
        Assert.DoesNotContain("rope", Game.StartLog);
        // Each plug-in type is added as a component so it gets its BepInEx Info, which is then
        // written into the chainloader's plug-in table.
        var host = new GameObject("Other plug-ins");
        var infos = new[] { host.AddComponent<QoL_Unknown.Plugin>().Info, host.AddComponent<Custom_Structures.Plugin>().Info,
            host.AddComponent<KrokoshaCasualtiesMP.Plugin>().Info, host.AddComponent<Wmitf.Plugin>().Info };
        foreach (var info in infos) BepInEx.Bootstrap.Chainloader.PluginInfos[info.Metadata.GUID] = info;
        try
        {
            Plugin plugin = Object.FindObjectOfType<Plugin>();
            // Start and RegisterWmitfAttribution are private and are run again through reflection,
            // so they see the newly registered plug-ins.
            foreach (string method in new[] { "Start", "RegisterWmitfAttribution" })
                typeof(Plugin).GetMethod(method, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(plugin, null);
            // The prefix as declared returns false, so a true result shows that the plug-in
            // patched it.
            Assert.True(QoL_Unknown.LayerTransitionPatcher.RegenerateWorld_Prefix());
            // The metadata as declared carries -1. A patched builder stamps a biome index, which
            // must be a key in the art table, and exactly two art entries are not null.
            int stamped = QoL_Unknown.MultiplayerSaveBundle.BuildBaseMetadata().BiomeIndex;
            Assert.Contains(stamped, QoL_Unknown.Plugin.Art.Keys);
            Assert.Equal(2, QoL_Unknown.Plugin.Art.Count(a => a.Value != null));
            // The normalisers as declared always return five slots. Once patched, a seven-slot
            // input keeps seven, while a three-slot input still gets five.
            Assert.Equal(7, Custom_Structures.StructureLoader.NormalizeSpawnCounts(new int[7]).Length);
            Assert.Equal(7, Custom_Structures.CommunityStructureMetadataParser.NormalizeSpawnCounts(new int[7]).Length);
            Assert.Equal(5, Custom_Structures.StructureLoader.NormalizeSpawnCounts(new int[3]).Length);
            // The rope built on the client from the gringlevine resource must be active and have
            // autoSet turned off.
            var rope = (GameObject)new KrokoshaCasualtiesMP.Krokosha_BuildingEntity_Rope_TrackerComponent().Client_ThereIsARope("gringlevine", Vector3.zero);
            Assert.True(rope.activeSelf);
            Assert.False(rope.GetComponent<Climbable>().autoSet);
            // The building ids registered for attribution include the first part of the elder wall
            // strider, and every one is owned by this plug-in's GUID.
            Assert.Contains(ElderWallStriderBehaviour.PartBuildingIds.First(), Wmitf.Plugin.Owners.Keys);
            Assert.All(Wmitf.Plugin.Owners.Values, owner => Assert.Equal(Plugin.ModGUID, owner));
            // KrokMP's NetBody here lacks its body member: each rebuild of the remote players finds none.
            for (int rebuild = 0; rebuild < 3; rebuild++)
            {
                // In three passes, 61 frames apart, a remote entry without a body never yields a
                // remote player and never displaces the local player as nearest.
                Assert.Same(Game.Player, VisceraeEye.NearestBody(Game.Player.transform.position));
                Assert.Empty(VisceraeMultiplayerHelpers.GetRemotePlayers());
                Game.Frames(61);
            }
        }
        finally
        {
            // Removes the entries and the host object so other tests do not see these plug-ins.
            foreach (var info in infos) BepInEx.Bootstrap.Chainloader.PluginInfos.Remove(info.Metadata.GUID);
            Object.Destroy(host);
        }
    }
}
}

// Stand-in for the QoL plug-in, present for the compatibility test: the members the plug-in reaches by
// name, plain, with its layer-art table kept so the test can read what was registered.
namespace QoL_Unknown
{
    /// <summary>
    /// Art keeps each registered sprite by key, and a later registration with the same key replaces
    /// the earlier one.
    /// </summary>
    [BepInEx.BepInPlugin("org.bepinex.plugins.qol_unknown", "QoL", "1.0.0")]
    public class Plugin : BepInEx.BaseUnityPlugin
    {
        public static readonly Dictionary<int, Sprite> Art = new();
        public static void RegisterLayerArt(int key, Sprite art, object frames) => Art[key] = art;
    }
    /// <summary>
    /// These members return fixed answers (false, -1 or nothing), so any other result the test sees
    /// comes from a patch.
    /// </summary>
    public static class LayerTransitionPatcher { public static bool RegenerateWorld_Prefix() => false; }
    public static class ConsoleScriptPatcher { public static void RefreshSkiPlayerCommandAutofill() { } }
    public class Metadata { public int BiomeIndex = -1; }
    public static class MultiplayerSaveBundle { public static Metadata BuildBaseMetadata() => new Metadata(); }
}

// Stand-in for the Custom_Structures plug-in: the spawn-count normalisers the plug-in patches, answering five slots.
namespace Custom_Structures
{
    [BepInEx.BepInPlugin("com.valnora.morestructures", "Custom_Structures", "1.0.0")]
    public class Plugin : BepInEx.BaseUnityPlugin { }
    /// <summary>
    /// Both normalisers ignore their input and return five slots.
    /// </summary>
    public static class StructureLoader { public static int[] NormalizeSpawnCounts(int[] raw) => new int[5]; }
    public static class CommunityStructureMetadataParser { public static int[] NormalizeSpawnCounts(int[] counts) => new int[5]; }
}

// Stand-in for the KrokMP multiplayer plug-in: the rope tracker whose client-side rope the plug-in patches, and a
// networked body list whose one entry is a remote player, with no body member.
namespace KrokoshaCasualtiesMP
{
    [BepInEx.BepInPlugin("CasualtiesMP", "KrokMP", "1.0.0")]
    public class Plugin : BepInEx.BaseUnityPlugin { }
    /// <summary>
    /// all_instances holds one entry, a player that is not local, with no body member.
    /// </summary>
    public class NetBody
    {
        public static List<NetBody> all_instances = new() { new NetBody() };
        public bool is_player => true;
        public bool is_local => false;
    }
    public class Krokosha_BuildingEntity_Rope_TrackerComponent
    {
        /// <summary>
        /// Instantiates the named resource at the given position with no rotation.
        /// </summary>
        public Object Client_ThereIsARope(string id, Vector3 at) => Object.Instantiate(Resources.Load(id), at, Quaternion.identity);
    }
}

// Stand-in for the WMITF plug-in: the attribution call the plug-in makes, recorded by building id.
namespace Wmitf
{
    [BepInEx.BepInPlugin("com.valnora.whatmodisthisfrom", "WMITF", "1.0.1")]
    public class Plugin : BepInEx.BaseUnityPlugin
    {
        /// <summary>
        /// Owners maps each building id to an owner GUID; a repeated id keeps the last GUID.
        /// </summary>
        public static readonly Dictionary<string, string> Owners = new();
        public void RegisterBuildingEntity(string id, string guid) => Owners[id] = guid;
    }
}
