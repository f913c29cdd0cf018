using System.Linq;
using CUCoreLib.Helpers;
using CUCoreLib.Registries;
using UnityEngine;
using Xunit;

namespace NewDescents.Tests;

public class VisceraeWorldTests
{
    static readonly string[] Families = { "visceraflesh", "rottedflesh", "charredflesh", "tumorstone", "boneslime", "pus", "bloodsand", "bloodrock" };

    static string Family(WorldGeneration world, int x, int y)
    {
        ushort block = world.GetBlock(new Vector2Int(x, y));
        return block == 0 ? null : System.Text.RegularExpressions.Regex.Replace(WorldGeneration.blockTypes[block].id, "m\\d+v\\d+$", "");
    }

    static int Count(string buildingId) => Object.FindObjectsOfType<BuildingEntity>().Count(b => b.id == buildingId);

    [Fact] // Job 30: Viscerae tiles, items, liquids with their tiles, buildings and recipes registered; red blood drink hook
    public void VisceraeContentIsRegisteredAndRedBloodFeedsAssimilation()
    {
        Game.Load();
        foreach (string family in Families)
            Assert.True(TileRegistry.TryGetIndex(family + "m0v0", out ushort tile) && WorldGeneration.blockTypes[tile].tile != null, family);
        foreach (string item in new[] { "viscerachunk", "bloodgum", "vitreouseye", "thornslinger", "carminehanddrill", "bilecup", "hematiteweaver", "ancientmatter" })
            Assert.True(ItemRegistry.TryGetItemInfo(item, out _) && Item.GlobalItems.ContainsKey(item), item);
        foreach (string liquid in new[] { "bilefluid", "venousblood" })
            Assert.True(Liquids.Registry.ContainsKey(liquid) && LiquidTileRegistry.TryGetWorldByte(liquid, out _), liquid);
        foreach (string building in Viscerae.BuildingIds)
            Assert.True(BuildingEntityRegistry.IsRegistered(building), building);
        Assert.All(new[] { "polishedplate", "scrapcube", "hemostaticassimilator", "carminehanddrill" },
            id => Assert.Contains(Recipes.recipes, r => r.result.id == id));

        Game.StartRun(1, 7);
        Body body = Game.Player;
        Item bottle = Utils.Create("waterbottle", body.transform.position).GetComponent<Item>();
        bottle.GetComponent<WaterContainerItem>().stack = new System.Collections.Generic.List<LiquidStack> { new LiquidStack("redblood", 100f) };
        var assimilation = body.GetStatus<VisceraeAssimilationStatus>();
        float before = assimilation.Progress;
        body.UseItem(bottle);
        Assert.Equal(before + 50f * 0.05f, assimilation.Progress, 3);
    }

    [Fact] // Job 31: Viscerae terrain and content generated at its stop, then the player placed
    public void VisceraeLayerIsGeneratedWithItsContent()
    {
        WorldGeneration world = null;
        string log = Game.Capture(() => world = Game.StartRun(1, 7));
        Assert.Equal("Viscerae", world.biomeTitles[world.biomeDepth]);
        Assert.Matches(@"Viscerae census: [1-9]\d* atropus eye\(s\), .* [1-9]\d* laser trap\(s\), [1-9]\d* maw\(s\)\.", log);
        var blocks = new System.Collections.Generic.Dictionary<string, int>();
        for (int x = 0; x < world.width; x++)
            for (int y = 0; y < world.height; y++)
            {
                string family = Family(world, x, y) ?? "air";
                blocks[family] = blocks.TryGetValue(family, out int n) ? n + 1 : 1;
            }
        Assert.Subset(Families.Append("air").ToHashSet(), blocks.Keys.ToHashSet());
        Assert.All(new[] { "visceraflesh", "rottedflesh", "boneslime", "pus", "bloodrock", "bloodsand" }, f => Assert.True(blocks.ContainsKey(f), f));
        Assert.True(blocks["air"] > world.width * world.height / 4);
        Assert.NotEmpty(Viscerae.ChasmTops);

        LiquidTileRegistry.TryGetWorldByte("bilefluid", out byte bile);
        LiquidTileRegistry.TryGetWorldByte("venousblood", out byte blood);
        int crusted = 0, bare = 0, bloodCells = 0;
        for (int x = 0; x < world.width; x++)
            for (int y = 1; y < world.height; y++)
            {
                byte liquid = FluidManager.main.GetLiquid(x, y);
                if (liquid == blood) bloodCells++;
                if (liquid != bile || Family(world, x, y - 1) == null) continue;
                if (Family(world, x, y - 1) == "pus") crusted++; else bare++;
            }
        Assert.True(bloodCells > 0 && crusted > 0 && bare * 20 <= crusted);

        var backdrop = GameObject.Find("Viscerae Background Tiles").GetComponent<UnityEngine.Tilemaps.Tilemap>();
        Assert.Contains(Enumerable.Range(0, (int)world.width), x => Enumerable.Range(0, (int)world.height)
            .Any(y => backdrop.HasTile(new Vector3Int(x - (int)world.halfWidth, y - (int)world.halfHeight, 0))));
        Assert.True(Count("bloodvine") > 0 && Count("galltree") > 0 && Count("clawnest") + Count("bilebladder") > 0);
        Assert.True(Count("lasertrap") > 0 && Count("maw") > 0, "traps placed on the terrain");
        Assert.All(Object.FindObjectsOfType<BuildingEntity>().Where(b => b.id == "lasertrap"), b => Assert.NotEqual(0, world.GetBlock(b.blockPlacedOn)));
        Assert.Contains(Object.FindObjectsOfType<VisceraeEyeLatch>(), eye => eye.gameObject.activeInHierarchy);
        Assert.Contains(Object.FindObjectsOfType<Item>(), item => item.id == "ancientmatter");

        Vector2Int feet = world.WorldToBlockPos(Game.Player.limbs[8].transform.position);
        Assert.Null(Family(world, feet.x, feet.y));
        Assert.Contains(Enumerable.Range(1, 3), d => Family(world, feet.x, feet.y - d) != null);
    }

    [Fact] // Rules: Viscerae status arithmetic (caps, assimilation scaling, layer-only digestion, decay rates)
    public void VisceraeStatusArithmetic()
    {
        Game.StartRun(1, 0);
        Body body = Game.Player;
        var parasite = body.GetStatus<VisceraeParasiteStatus>();
        var burn = body.GetStatus<VisceraeIchorBurnStatus>();
        var digestion = body.GetStatus<VisceraeDigestionStatus>();
        var assimilation = body.GetStatus<VisceraeAssimilationStatus>();

        VisceraeHazards.AddParasite(body, -10f);
        Assert.Equal(0f, parasite.Amount);
        VisceraeHazards.AddParasite(body, 500f);
        Assert.Equal(120f, parasite.Amount);
        VisceraeAssimilation.Add(body, -5f);
        Assert.Equal(0f, assimilation.Progress);
        VisceraeAssimilation.Add(body, 40f);
        VisceraeHazards.AddIchorBurn(body, 10f);
        Assert.Equal(14f, burn.Exposure, 4);
        VisceraeHazards.AddIchorBurn(body, 500f);
        Assert.Equal(100f, burn.Exposure);
        VisceraeAssimilation.Add(body, 500f);
        Assert.Equal(100f, assimilation.Progress);
        Assert.Equal(2f, VisceraeHazards.AssimilationScale(body));
        VisceraeHazards.AddDigestion(body, 10f);
        Assert.Equal(0f, digestion.Exposure);

        assimilation.Progress = 50f;
        burn.Exposure = 60f;
        digestion.Exposure = 10f;
        parasite.Amount = 20f;
        body.immunity = 100f;
        Game.Frames(60);
        Assert.Equal(50f - 100f / 180f, assimilation.Progress, 2);
        Assert.Equal(60f - 1f / 6f, burn.Exposure, 2);
        Assert.Equal(9.1f, digestion.Exposure, 2);
        Assert.Equal(20f - 0.12f, parasite.Amount, 2);

    }
}
