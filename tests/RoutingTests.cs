/*
 * Drives whole runs through the game harness to check the layer route. Game.StartRun opens a run
 * on a routing policy and start layer, and Game.Descend, the console or the save panel moves it
 * on. Each test then reads the world's depth, titles, profiles and blocks to see which layer was
 * built. The theories at the end call LayerRouting and SaveCoordinator directly with crafted
 * locations and save JSON. Several tests change global state (demo flag, settings, save flags,
 * sessions, cheat flag) and restore it in finally blocks or at their end, so later tests start
 * clean.
 */
using System.Linq;
using CUCoreLib.Helpers;
using CUCoreLib.Networking;
using CUCoreLib.Registries;
using CUCoreLib.Saving;
using Example;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;
using Xunit;
using Biome = NewDescents.LayerRouting.Biome;
using Mode = NewDescents.LayerRouting.Mode;

namespace NewDescents.Tests;

public class RoutingTests
{
    // Job 4: Insert walks vanilla 4, Toxic 4, vanilla 5, Viscerae 5, vanilla 6, each layer generated as its stop.
    [Fact]
    public void InsertWalksBothCustomLayersInTurn()
    {
        // Start layer 5 opens on the vanilla depth 4, the stop right before Toxic Caverns, so the
        // first Descend must build the custom layer in that same depth slot.
        var world = Game.StartRun(routing: 1, startLayer: 5);
        Assert.Equal(4, world.biomeDepth);
        // Each tuple is the depth, title and ground id prefix expected after one more descent.
        // Frozen chasm and Viscerae share depth 5, which shows the route counts stops, not depths.
        foreach (var (depth, title, ground) in new[] { (4, "Toxic Caverns", "toxicstone"), (5, "Frozen chasm", "ice"), (5, "Viscerae", "rottedflesh"), (6, "Fungal pools", "stone") })
        {
            world = Game.Descend();
            Assert.Equal(depth, world.biomeDepth);
            Assert.Equal(title, world.biomeTitles[depth]);
            // A title alone could sit on a vanilla layer; finding the layer's own ground block
            // proves the layer was generated as the custom one.
            Assert.True(Has(world, ground), title);
        }
        // The final stop, vanilla depth 6, must carry none of the custom grounds from the earlier
        // stops.
        Assert.False(Has(world, "toxicstone") || Has(world, "rottedflesh"));
    }

    // Job 4: in the game's demo edition the custom layers take depths 5 and 6 outright.
    [Fact]
    public void DemoEditionPutsTheCustomLayersAtFiveAndSix()
    {
        Game.Load();
        // The flag is static and shared by the whole game, so it is cleared in finally even when
        // an assertion throws.
        InfestedPlanet.BuildInfo.demo = true;
        try
        {
            var world = Game.StartRun(routing: 1, startLayer: 5);
            // Here each descent lands on a new depth, because the custom layers take over the
            // vanilla slots instead of being inserted before them.
            foreach (var (depth, title, ground) in new[] { (5, "Toxic Caverns", "toxicstone"), (6, "Viscerae", "rottedflesh") })
            {
                world = Game.Descend();
                Assert.Equal(depth, world.biomeDepth);
                Assert.Equal(title, world.biomeTitles[depth]);
                Assert.True(Has(world, ground), title);
            }
        }
        finally { InfestedPlanet.BuildInfo.demo = false; }
    }

    // Job 5: in Choose mode the save panel offers two banners and a Chosen line; a click picks the next stop.
    [Fact]
    public void ChoicePanelPicksTheNextStop()
    {
        var world = Game.StartRun(routing: 2, startLayer: 5);
        // Putting the player past the bottom edge of the world opens the save panel, and two
        // frames let the panel build; ShowSavePanel below does the same.
        Game.Player.transform.position = new Vector3(0f, -world.halfHeight - 4f);
        Game.Frames(2);
        Transform panel = GameObject.Find("LayerChoiceUI").transform;
        Button first = panel.Find("OptionFirst").GetComponent<Button>(), second = panel.Find("OptionSecond").GetComponent<Button>();
        TMP_Text chosen = panel.Find("Chosen").GetComponent<TMP_Text>();
        Assert.Equal("Toxic Caverns", first.transform.Find("Label").GetComponent<TMP_Text>().text);
        Assert.Equal("Frozen chasm", second.transform.Find("Label").GetComponent<TMP_Text>().text);
        // The first option is already chosen before any click, so a player who never clicks goes
        // to Toxic Caverns.
        Assert.Equal("Chosen: <color=#1004FF>Toxic Caverns</color>", chosen.text);
        second.onClick.Invoke();
        // One frame lets the click update the Chosen line.
        Game.Frames(1);
        Assert.Equal("Chosen: <color=#1004FF>Frozen chasm</color>", chosen.text);
        world = Game.Descend();
        Assert.Equal(5, world.biomeDepth);
        // Depth 5 with ice and no toxicstone shows that the pick replaced the default stop rather
        // than adding to it.
        Assert.True(Has(world, "ice") && !Has(world, "toxicstone"));
        // The panel must be gone once the descent is made, so it does not linger on the next
        // layer.
        Assert.Null(GameObject.Find("LayerChoiceUI"));
    }

    // Job 6: a custom layer shows its own title, profile, grain, loading image and curve, and gives the slot back after.
    [Fact]
    public void CustomLayersPresentThemselves()
    {
        var world = Game.StartRun(routing: 1, startLayer: 6);
        // The grain array is static on WorldGeneration, while the loading images belong to the
        // world instance; that is why the targets are null and world.
        float[] grain = (float[])AccessTools.Field(typeof(WorldGeneration), "biomeProfileNoise").GetValue(null);
        Sprite[] images = (Sprite[])AccessTools.Field(typeof(WorldGeneration), "layerGenerationImages").GetValue(world);
        Assert.Equal("Toxic Caverns", world.biomeTitles[4]);
        // Toxic Caverns sits in depth slot 4 here and must carry its own colour filter in that
        // slot's profile.
        Assert.Equal(new Color(0.72f, 0.95f, 0.82f, 1f), Filter(world.biomeProfiles[4]).colorFilter.value);
        // The custom layer borrows the grain of the vanilla layer one slot deeper.
        Assert.Equal(grain[5], grain[4]);
        Assert.NotNull(images[4]);
        world = Game.Descend();
        // After leaving Toxic Caverns, the slot 4 title, filter and loading image are back to
        // vanilla, so later vanilla layers do not inherit the custom look.
        Assert.Equal("Overgrown depths", world.biomeTitles[4]);
        Assert.False(Filter(world.biomeProfiles[4]).colorFilter.overrideState);
        Assert.Null(images[4]);
        world = Game.Descend();
        Assert.Equal("Viscerae", world.biomeTitles[5]);
        // The slot 5 temperature curve is Viscerae's own and starts at 18 at time 0.
        Assert.Equal(18f, world.temperatureCurves[5].Evaluate(0f));
        // Assert.Same compares references, so Viscerae uses the next slot's profile object itself,
        // not a copy.
        Assert.Same(world.biomeProfiles[6], world.biomeProfiles[5]);
        Assert.Equal(grain[6], grain[5]);
        Assert.NotNull(images[5]);
        // The grain outlives a run left on Toxic Caverns: the next run still sees the vanilla value.
        Game.StartRun(routing: 1, startLayer: 6);
        // The first run is left on Toxic Caverns. The second run must still find the vanilla grain
        // at slot 4, so restoring the grain cannot depend on descending out of the layer.
        Game.StartRun(routing: 1, startLayer: 5);
        Assert.Equal(0.25f, grain[4]);
    }

    // Job 7: save and exit before a custom stop keeps the route; loading the run brings the custom layer.
    [Fact]
    public void RouteIsSavedAndLoadedWithTheRun()
    {
        var world = Game.StartRun(routing: 1, startLayer: 5);
        // The value is cleared first so that the value read after saving can only come from this
        // save.
        WorldGeneration.deepestLayerReached = 0;
        world.SaveAndExit();
        // The save records depth 4 as the deepest reached, while the run is still on the vanilla
        // layer before Toxic Caverns.
        Assert.Equal(4, WorldGeneration.deepestLayerReached);
        // Two frames let the exit to the menu finish before LoadRun is called.
        Game.Frames(2);
        PreRunScript.instance.LoadRun();
        world = Host.WaitForLayer();
        // The loaded run opens on Toxic Caverns, the stop that was pending at save time. It then
        // continues to Frozen chasm, so the rest of the route survives too.
        Assert.Equal(4, world.biomeDepth);
        Assert.Equal("Toxic Caverns", world.biomeTitles[4]);
        Assert.True(Has(world, "toxicstone"));
        world = Game.Descend();
        Assert.Equal(5, world.biomeDepth);
        Assert.Equal("Frozen chasm", world.biomeTitles[5]);
    }

    // Job 8: in a session as host, a gain is shared with every machine (this one too), descending sends the route and
    // peers' routes are ignored; as client, the host's route is applied and the body's hazard changes go to the host.
    [Fact]
    public void MultiplayerHostSharesRouteAndAssimilation()
    {
        // The returned outbox collects every message sent in the session; the finally block ends
        // the session so other tests run offline.
        var outbox = Host.Session(asHost: true);
        try
        {
            Game.StartRun(routing: 1, startLayer: 7);
            var meter = Game.Player.GetStatus<VisceraeAssimilationStatus>();
            float before = meter.Progress;
            // Only messages sent after this count are summed, so gains from earlier frames do not
            // mix in.
            int sent = outbox.Count;
            // Forty frames on Viscerae give the assimilation meter time to grow.
            Game.Frames(40);
            float shared = outbox.Skip(sent).Where(m => m.Key == MultiplayerCompat.AssimilationChannel).Sum(m => (float)m.Payload["amount"]);
            Assert.True(shared > 0f);
            // The local meter moved by exactly the amount sent, to three decimals. The host
            // applies its own gain through the same shared path and does not count it twice.
            Assert.Equal(before + shared, meter.Progress, 3);
            // A message whose amount is null is dropped and leaves the meter unchanged.
            MultiplayerApi.Receive(MultiplayerCompat.AssimilationChannel, new JObject { ["amount"] = JValue.CreateNull() });
            Assert.Equal(before + shared, meter.Progress, 3);
            var world = Game.Descend();
            // Single fails if the descent sent no route message or more than one. The payload
            // names vanilla depth 6 (biome 0) under policy 1.
            JToken route = outbox.Single(m => m.Key == "newdescents.route").Payload;
            Assert.Equal((6, 0, 1), ((int)route["depth"], (int)route["biome"], (int)route["policy"]));
            // As host, a route from a peer is ignored, so the world stays on depth 6.
            MultiplayerApi.Receive("newdescents.route", new JObject { ["schema"] = 1, ["depth"] = 5, ["biome"] = 2, ["policy"] = 2 });
            Assert.Equal(6, world.biomeDepth);
            outbox = Host.Session(asHost: false);
            // After the switch to client, the host's route is applied: depth 5 with biome 2 builds
            // Viscerae.
            MultiplayerApi.Receive("newdescents.route", new JObject { ["schema"] = 1, ["depth"] = 5, ["biome"] = 2, ["policy"] = 1 });
            Assert.Equal((5, "Viscerae"), (world.biomeDepth, world.biomeTitles[5]));
            // Parasites and a bleeding limb cause hazard changes, which a client must send as
            // apply messages. Hunger goes with a negative delta, and the limb, named by its object
            // name, with a positive one.
            Game.Player.GetStatus<VisceraeParasiteStatus>().Amount = 20f;
            Limb arm = Game.Player.limbs[3];
            arm.bleedAmount = 5f;
            Game.Frames(20);
            Assert.Contains(outbox, m => m.Key == "apply" && (string)m.Payload["field"] == "hunger" && (float)m.Payload["delta"] < 0f);
            Assert.Contains(outbox, m => m.Key == "apply" && (string)m.Payload["target"] == arm.name && (float)m.Payload["delta"] > 0f);
        }
        finally { Host.Session(null); }
    }

    // Job 9: skiplayer lists the route's stops and jumps by stop index, custom stops included.
    [Fact]
    public void SkipLayerFollowsTheRoute()
    {
        // Without a start layer the run opens at its default, but the autofill is still built from
        // the full route.
        Game.StartRun(routing: 1);
        var autofill = ConsoleScript.SearchExact("skiplayer").argAutofill[0];
        // Autofill entries read "stop - title". Toxic Caverns takes stop 5 and Viscerae stop 7, so
        // the numbers count route stops, not depths.
        Assert.Contains("4 - Overgrown depths", autofill);
        Assert.Contains("5 - Toxic Caverns", autofill);
        Assert.Contains("7 - Viscerae", autofill);
        // Stop 7 builds depth 5 as Viscerae, and stop 6 builds the same depth as the vanilla
        // Frozen chasm; the two share a depth and differ only by stop.
        ConsoleScript.instance.Submit("skiplayer 7");
        var world = Host.WaitForLayer();
        Assert.Equal(5, world.biomeDepth);
        Assert.True(Has(world, "rottedflesh"));
        ConsoleScript.instance.Submit("skiplayer 6");
        world = Host.WaitForLayer();
        Assert.Equal(5, world.biomeDepth);
        Assert.True(Has(world, "ice") && !Has(world, "rottedflesh"));
        // The console command marks the run as cheated, so the flag is cleared to keep later tests
        // unaffected.
        ConsoleScript.cheatsUsed = false;
    }

    // Job 10: arrival and departure lines (the dust-mask line on Toxic); Viscerae holds a body at maximum assimilation.
    [Fact]
    public void LayersSpeakOnArrivalAndDepartureAndVisceraeHolds()
    {
        var world = Game.StartRun(routing: 1, startLayer: 5);
        // Carrying a dust mask into the descent swaps the Toxic arrival line for the mask line.
        Game.Player.AutoPickUpItem(Utils.Create("dustmask", Game.Player.transform.position).GetComponent<Item>());
        world = Game.Descend();
        Assert.Equal("Good thing I have a dust mask for this.", Said());
        ShowSavePanel(world);
        // Opening the save panel on Toxic Caverns speaks one of its five exit lines.
        Assert.Contains(Said(), Lines("toxicexit", 5));
        world = Game.StartRun(routing: 1, startLayer: 7);
        Assert.Contains(Said(), Lines("visceraeenter", 6));
        // At the cap the body is held, so the save panel speaks no Viscerae exit line.
        Game.Player.GetStatus<VisceraeAssimilationStatus>().Progress = VisceraeAssimilation.Cap;
        ShowSavePanel(world);
        Assert.DoesNotContain(Said(), Lines("visceraeexit", 5));
        // After continuing and then saving and exiting, the same world must still stand three
        // frames later, not generating a new layer and still on Viscerae.
        world.ContinueRun();
        world.SaveAndExit();
        Game.Frames(3);
        Assert.True(WorldGeneration.world == world && world.worldExists && !world.generatingWorld);
        Assert.Equal("Viscerae", world.biomeTitles[world.biomeDepth]);
    }

    // Job 11: on a custom layer the player stands on a dry floor with no traps or monsters close by.
    [Fact]
    public void CustomLayerSpawnIsSafe()
    {
        var world = Game.StartRun(routing: 1, startLayer: 6);
        Vector2 player = Game.Player.transform.position;
        // The loop walks down from the player's cell to the first solid block and stops at row 0,
        // so an empty column ends there.
        Vector2Int cell = world.WorldToBlockPos(player);
        int floor = cell.y;
        while (floor > 0 && world.GetBlock(new Vector2Int(cell.x, floor)) == 0) floor--;
        // The player must stand one to three cells above that floor.
        Assert.InRange(cell.y - floor, 1, 3);
        // A box 17 cells wide and 12 tall, starting at the floor row, must hold no liquid.
        for (int dx = -8; dx <= 8; dx++)
            for (int dy = -1; dy <= 10; dy++)
                Assert.Equal(0, FluidManager.main.GetLiquid(cell.x + dx, floor + 1 + dy));
        string[] traps = { "spikestabber", "gunmine", "beartrap", "coil", "jumppad", "grabberplant", "bananaplant", "wallbiter", "sawblade" };
        string[] monsters = { "cavetick", "caveticks", "overgrowntick", "shadecrawler", "thornbackyoung" };
        foreach (GameObject root in UnityEngine.SceneManagement.SceneManager.GetActiveScene().GetRootGameObjects())
        {
            // Spawned objects carry "(Clone)" in their names, which is stripped so the names match
            // the ids.
            string name = root.name.Replace("(Clone)", "").Trim();
            float distance = Vector2.Distance(root.transform.position, player);
            // Traps must be at least 24 units away and the listed monsters at least 40; the name
            // passed as the message shows which object failed.
            Assert.False(traps.Contains(name) && distance < 24f, name);
            Assert.False(monsters.Contains(name) && distance < 40f, name);
        }
    }

    // Job 12: a debug start from the menu begins at the chosen layer with its starter kit and character.
    [Fact]
    public void DebugStartBeginsAtTheChosenLayer()
    {
        Game.Load();
        // The chosen character is a saved setting, so it is reset in finally to the default
        // character.
        Game.Set(DebugStartLayer.CharacterId, DebugStartLayer.CharDune);
        try
        {
            var world = Game.StartRun(routing: 1, startLayer: 4);
            // Start layer 4 opens on depth 3.
            Assert.Equal(3, world.biomeDepth);
            Assert.Equal(DebugStartLayer.CharDune, Game.Player.charType);
            var carried = Game.Player.GetAllItemsThorough().Select(item => item.id).ToList();
            foreach (string id in new[] { "bigpack", "makeshifthelmet", "pickaxe", "machete", "wrench", "saline" })
                Assert.Contains(id, carried);
            // The kit also raises Strength above zero.
            Assert.True(Game.Player.skills.level[(int)Skill.SkillType.Strength] > 0);
        }
        finally { Game.Set(DebugStartLayer.CharacterId, DebugStartLayer.CharExperiment); }
    }

    // Rules: Prepare walks the forks by policy and answers; Choose ignores bad answers; CommitDepth takes the pending stop.
    [Theory]
    [InlineData(1, 4, 1, 1, 1, 1, 5, 0, -1)]
    [InlineData(1, 5, 2, 1, -1, 0, 6, 0, -1)]
    [InlineData(2, 4, 0, 1, -1, 0, 4, 1, 0)]
    [InlineData(2, 4, 0, 1, 3, 1, 4, 1, 0)]
    [InlineData(2, 5, 0, 1, 2, 1, 6, 0, 2)]
    [InlineData(2, 4, 0, 2, 0, 1, 5, 2, 0)]
    [InlineData(2, 11, 0, 1, -1, 0, 1, 0, -1)]
    public void ForksAndCommit(int policy, int depth, int biome, int steps, int slot, int option, int nextDepth, int nextBiome, int fork)
    {
        // The parameters are the policy, the start depth and biome, the number of steps to look
        // ahead, the fork slot and option to answer (slot -1 means no answer), then the expected
        // next depth, next biome and the fork slot Prepare opened (-1 for none).
        var world = Game.StartRun();
        // Restore places the route on the given location, with the vanilla depth before it as
        // previous, under the given policy and preset. For example, row 3 is Choose on vanilla
        // depth 4 with one step and no answer; it opens fork slot 0 with Toxic at 4 as the pending
        // default.
        LayerRouting.Restore(world, new LayerRouting.Location(depth, (Biome)biome), new LayerRouting.Location(depth - 1), (Mode)policy, "normal");
        LayerRouting.Prepare(world, steps);
        // Row 4 answers slot 3, which is not open, and ends like row 3, so Choose ignores the
        // answer. Row 5 answers option 1 in slot 2 and goes to vanilla 6. Row 6 answers option 1
        // in slot 0 and, looking two steps ahead, makes Viscerae at 5 the pending stop.
        if (slot >= 0) LayerRouting.Choose(slot, option);
        Assert.Equal(fork, LayerRouting.ForkSlot);
        // Fork slot 0 always offers Toxic Caverns at 4 first and vanilla 5 second.
        if (fork == 0) Assert.Equal((4, Biome.Toxic, 5, Biome.Vanilla), (LayerRouting.OptionLocation(0).Value.Depth, LayerRouting.OptionLocation(0).Value.Biome, LayerRouting.OptionLocation(1).Value.Depth, LayerRouting.OptionLocation(1).Value.Biome));
        // The last row starts on depth 11, and one step gives vanilla depth 1 with no fork.
        Assert.Equal((nextDepth, (Biome)nextBiome), (LayerRouting.Pending.Depth, LayerRouting.Pending.Biome));
        // While a stop is pending, the passed depth is ignored and the commit takes the pending
        // stop instead of 99.
        LayerRouting.CommitDepth(world, 99);
        Assert.Equal((nextDepth, (Biome)nextBiome), (LayerRouting.Current.Depth, LayerRouting.Current.Biome));
        Assert.Equal(nextDepth, world.biomeDepth);
        Assert.False(LayerRouting.HasPending);
        // With nothing pending, the passed depth is used as a vanilla layer.
        LayerRouting.CommitDepth(world, 7);
        Assert.Equal((7, Biome.Vanilla, 7), (LayerRouting.Current.Depth, LayerRouting.Current.Biome, world.biomeDepth));
    }

    // Rules: Auto resolves by the difficulty preset (loaded runs count as custom); Insert and Choose stand as set.
    [Theory]
    [InlineData(0, 0, false, 2)]
    [InlineData(2, 0, false, 1)]
    [InlineData(0, 0, true, 1)]
    [InlineData(0, 1, false, 1)]
    [InlineData(2, 2, false, 2)]
    public void AutoRoutingFollowsThePreset(int preset, int setting, bool loaded, int expected)
    {
        // The parameters are the menu preset index, the routing setting, whether the run was
        // loaded, and the expected policy. Setting 0 resolves by preset: preset 0 gives Choose
        // (2), preset 2 gives Insert (1), and a loaded run gives Insert whatever the preset.
        // Settings 1 and 2 stay Insert and Choose even under presets that would give the other.
        var world = Game.StartRun();
        var menu = new GameObject("Menu").AddComponent<PreRunScript>();
        menu.currentPreset = preset;
        // The preset is read from the menu here, and the menu is then destroyed, so Reset must use
        // the captured value.
        LayerRouting.CapturePreset(menu);
        Object.Destroy(menu.gameObject);
        Game.Set(LayerRouting.SettingId, setting);
        // loadedRun is global save state, so it is cleared in finally.
        SaveSystem.loadedRun = loaded;
        try { LayerRouting.Reset(world); }
        finally { SaveSystem.loadedRun = false; }
        Assert.Equal((Mode)expected, LayerRouting.Policy);
    }

    // Rules: the route save provider restores only a valid version-1 route; a descent save vetoes the world restore.
    [Theory]
    [InlineData("{schema:1,depth:5,biome:2,previousDepth:5,previousBiome:0,policy:2,preset:'relaxed'}", 1, 5, true)]
    [InlineData("{schema:1,depth:4,biome:1,policy:1,descent:true}", 1, 4, false)]
    [InlineData("{schema:1,depth:5,biome:2,policy:1}", 2, 0, true)]
    [InlineData("{schema:1,depth:5,biome:2,policy:1}", 0, 0, true)]
    [InlineData("[5,2,1]", 1, 0, true)]
    [InlineData("{route:'Viscerae',descent:true}", 1, 0, true)]
    [InlineData("{schema:2,depth:5,biome:2,policy:1}", 1, 0, true)]
    [InlineData("{schema:1,depth:5,biome:1,policy:1}", 1, 0, true)]
    [InlineData("{schema:1,depth:4,biome:2,policy:1}", 1, 0, true)]
    [InlineData("{schema:1,depth:3,biome:3,policy:1}", 1, 0, true)]
    [InlineData("{schema:1,depth:12,biome:0,policy:1}", 1, 0, true)]
    [InlineData("{schema:1,depth:3,biome:0,policy:0}", 1, 0, true)]
    [InlineData("{schema:1,depth:3,biome:0,policy:1,previousDepth:-2}", 1, 0, true)]
    [InlineData("{schema:1,depth:3,biome:0,policy:1,previousBiome:3}", 1, 0, true)]
    public void RouteSaveRestoresOnlyValidRoutes(string payload, int version, int depth, bool worldRestored)
    {
        // The parameters are the route payload JSON, the version stored with it, the depth
        // expected afterwards (0 when the route is refused) and whether the world provider still
        // restores.
        var world = Game.StartRun();
        // The probe is a world provider that only records whether Restore reached it.
        SaveRegistry.RegisterWorldProvider("t1.probe", Probe);
        // Probe is static and shared by every case, so its flag is reset each time.
        Probe.Restored = false;
        // The save tree has a global section holding the route and a world section holding the
        // probe, each entry made of a version plus a payload.
        var root = new JObject
        {
            ["global"] = new JObject { ["newdescents.route"] = new JObject { ["version"] = version, ["payload"] = JToken.Parse(payload) } },
            ["world"] = new JObject { ["t1.probe"] = new JObject { ["version"] = 1, ["payload"] = 1 } },
        };
        // The first row restores fully. The descent row restores depth 4 but vetoes the world
        // section. Every other row is refused and the world restores normally: wrong version, a
        // non-object payload, missing fields, schema 2, a biome on the wrong depth, biome 3, depth
        // 12, policy 0, or bad previous values.
        Game.Capture(() => SaveCoordinator.Restore(root, world));
        Assert.Equal(depth, world.biomeDepth);
        Assert.Equal(depth, LayerRouting.Current.Depth);
        // The previous depth comes from the payload, or is -1 when the payload has none.
        if (depth > 0) Assert.Equal((int?)JToken.Parse(payload)["previousDepth"] ?? -1, LayerRouting.Previous.Depth);
        Assert.Equal(worldRestored, Probe.Restored);
    }

    static readonly WorldProbe Probe = new WorldProbe();

    /// <summary>
    /// The probe reports version 1 and payload 1, matching the entry written into the save tree,
    /// and only sets a flag when restored.
    /// </summary>
    sealed class WorldProbe : ICustomSaveProvider
    {
        public bool Restored;
        public int GetVersion() => 1;
        public JToken Capture() => 1;
        public void Restore(JToken payload, int version, SaveRestoreContext context) => Restored = true;
    }

    /// <summary>
    /// Only cells with even x and y are sampled, and block ids match by prefix; air (0) is skipped.
    /// </summary>
    static bool Has(WorldGeneration world, string ground)
    {
        for (int x = 0; x < world.width; x += 2)
            for (int y = 0; y < world.height; y += 2)
            {
                ushort block = world.GetBlock(new Vector2Int(x, y));
                if (block != 0 && world.GetBlockInfo(block).id.StartsWith(ground)) return true;
            }
        return false;
    }

    /// <summary>
    /// Single throws unless the profile holds exactly one ColorAdjustments.
    /// </summary>
    static ColorAdjustments Filter(UnityEngine.Rendering.VolumeProfile profile) => profile.components.OfType<ColorAdjustments>().Single();

    /// <summary>
    /// Moving below the world's bottom edge opens the save panel, which is where exit lines are
    /// spoken.
    /// </summary>
    static void ShowSavePanel(WorldGeneration world)
    {
        Game.Player.transform.position = new Vector3(0f, -world.halfHeight - 4f);
        Game.Frames(2);
    }

    /// <summary>
    /// The talker's current line is read from its private field through reflection.
    /// </summary>
    static string Said() => (string)AccessTools.Field(typeof(Talker), "currentString").GetValue(Game.Player.talker);

    /// <summary>
    /// Builds the locale lines key1 through keyN, for example toxicexit1 to toxicexit5.
    /// </summary>
    static string[] Lines(string key, int count) => Enumerable.Range(1, count).Select(i => LocaleRegistry.Get(key + i, null)).ToArray();
}
