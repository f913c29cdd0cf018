// Starts the plug-in as the game would and plays a run down through the layers, printing what a
// player would see change on each: its title, its blocks and liquids, what stands in it, and
// where the player stands.
using System;
using System.Linq;
using Example;
using UnityEngine;

const string Usage = "usage: example [layers (1-20, default 9)] [seed (integer, default 1)] [Auto|Insert|Choose (default Insert)]";
string[] modes = { "Auto", "Insert", "Choose" };
int layers = 9, seed = 1;
string mode = "Insert";
// Any bad argument prints the usage and ends with exit code 2: more than three arguments, a layer
// count outside 1 to 20, a seed that is not an integer, or a mode not in modes. The mode is
// matched ignoring case, so "choose" becomes "Choose"; a match also sets mode.
if (args.Length > 3 || (args.Length > 0 && (!int.TryParse(args[0], out layers) || layers < 1 || layers > 20))
    || (args.Length > 1 && !int.TryParse(args[1], out seed))
    || (args.Length > 2 && (mode = modes.FirstOrDefault(m => m.Equals(args[2], StringComparison.OrdinalIgnoreCase))) == null))
{
    Console.Error.WriteLine(Usage);
    return 2;
}

// Unity's random generator is seeded before the plug-ins load and the run starts.
UnityEngine.Random.InitState(seed);
Host.LoadPlugins(typeof(CUCoreLib.CUCoreLibPlugin), typeof(NewDescents.Plugin));
var routing = Settings.Get<SettingDropdown>("newdescents.layerrouting");
// The dropdown is set to the mode's index in modes; for example, "Choose" gives 2.
routing.SetValue(Array.IndexOf(modes, mode));
Console.WriteLine($"Layer routing: {routing.ValueText}");

WorldGeneration world = Host.StartRun();
// Layer 1 is reported before any descent, so a count of 3 prints three layers and descends twice.
for (int layer = 1; ; layer++)
{
    Report(world);
    if (layer == layers) break;
    world = Host.Descend();
}
return 0;

static void Report(WorldGeneration world)
{
    Console.WriteLine();
    Console.WriteLine($"== Depth {world.biomeDepth}: {world.biomeTitles[world.biomeDepth]}");
    var blocks = new System.Collections.Generic.Dictionary<string, int>();
    int liquids = 0;
    for (int x = 0; x < world.width; x++)
        for (int y = 0; y < world.height; y++)
        {
            // Block 0 counts as empty. A block with no info is listed by its number.
            ushort block = world.GetBlock(new Vector2Int(x, y));
            if (block != 0)
            {
                string name = world.GetBlockInfo(block)?.id ?? block.ToString();
                blocks[name] = blocks.TryGetValue(name, out int n) ? n + 1 : 1;
            }
            // Liquid cells are counted only while a FluidManager exists, so with none the total
            // stays 0.
            if (FluidManager.main != null && FluidManager.main.GetLiquid(x, y) != 0) liquids++;
        }
    Console.WriteLine("Blocks: " + string.Join(", ", blocks.OrderByDescending(b => b.Value).Select(b => $"{b.Key} {b.Value}")));
    Console.WriteLine($"Liquid cells: {liquids}");
    // Buildings are named by id or, without one, by object name. Items are counted only when they
    // have no parent, so held or contained items are left out. The names are grouped and sorted
    // most common first, and the top 25 are printed.
    var spawned = UnityEngine.Object.FindObjectsOfType<BuildingEntity>().Select(b => b.id ?? b.name)
        .Concat(UnityEngine.Object.FindObjectsOfType<Item>().Where(i => i.transform.parent == null).Select(i => i.name))
        .GroupBy(n => n).OrderByDescending(g => g.Count());
    Console.WriteLine("Standing: " + string.Join(", ", spawned.Take(25).Select(g => $"{g.Key} {g.Count()}")));
    Vector2 player = PlayerCamera.main.body.transform.position;
    Console.WriteLine($"Player at {player} (block {world.WorldToBlockPos(player)})");
}
