/*
 * Checks that toxic content is registered, that a toxic stop generates its terrain, entities and
 * player spot, that the environment appears and goes away, and that the poison tint follows
 * exposure. It also checks ToxicTilemap's sprite cutting, trimming, repivoting and stacking. Tiles
 * turns family names into tile indices, with 0 marking a lookup that failed, so asserting no zero
 * proves every variant exists. The ToxicTilemap tests call its static methods directly on embedded
 * image resource names, and Solid builds single-colour sprites for the stacking arithmetic.
 */
using System.Linq;
using CUCoreLib.Helpers;
using CUCoreLib.Registries;
using UnityEngine;
using Xunit;

namespace NewDescents.Tests;

public class ToxicTests
{
    static readonly string[] Families = { "toxicsoil", "toxicstone", "toxicglowstone", "toxiccrystalrock", "pulsecrystal", "toxicradore", "toxicaegisalt", "toxicelderstone", "toxicandesite", "toxicslime" };

    /// <summary>
    /// Looks up five variants per family, named family + "m0v" + 0..4 (toxicsoil gives
    /// toxicsoilm0v0 to toxicsoilm0v4), and maps each missing one to 0.
    /// </summary>
    static ushort[] Tiles(params string[] families) =>
        families.SelectMany(f => Enumerable.Range(0, 5).Select(v => TileRegistry.TryGetIndex(f + "m0v" + v, out ushort i) ? i : (ushort)0)).ToArray();

    // Job 20: tile families, items with use effects, liquids, buildings and recipes registered.
    [Fact]
    public void ToxicContentIsRegistered()
    {
        Game.StartRun();
        Assert.DoesNotContain((ushort)0, Tiles(Families));
        string[] items = { "toxicspore", "toxicresin", "toxicfiber", "toxicore", "slimechunk", "gringlevinebulb", "algaegreen", "pulsecrystal", "pulsecore",
            "activatedpulsecore", "bioluminescentgel", "toxicpoultice", "wrapvinebandage", "sporefilter", "slimemeal", "pulselantern", "tonguewrap", "bugrepellantmush" };
        // The id is passed as the message so that a failure names the missing item.
        Assert.All(items, id => Assert.True(ItemRegistry.TryGetItemInfo(id, out _), id));
        Assert.True(Liquids.Registry.ContainsKey("homeopathicantivenom") && Liquids.Registry.ContainsKey("toxicacid"));
        Assert.True(LiquidTileRegistry.TryGetWorldByte("toxicacid", out _));
        Assert.All(new[] { "toxicpinkbloom", "slimebush", "embrashardcluster", "lumivine", "tonguebush", "pulsecrystalnode", "gringlevine" },
            id => Assert.True(BuildingEntityRegistry.IsRegistered(id), id));
        string[] made = { "biochem", "toxicpoultice", "slimemeal", "pulselantern", "wrapvinebandage", "bugrepellantmush", "sporefilter", "homeopathicantivenom", "bioluminescentgel" };
        // Each crafted id must be the result of at least one recipe.
        Assert.All(made, id => Assert.Contains(Recipes.recipes, r => r.result.id == id));
        Body body = Game.Player;
        // One use of a slime meal adds 5 sickness and leaves the meal at half condition.
        Item meal = Utils.Create("slimemeal", body.transform.position).GetComponent<Item>();
        float sickness = body.sicknessAmount;
        body.UseItem(meal);
        Assert.Equal(sickness + 5f, body.sicknessAmount, 3);
        Assert.Equal(0.5f, meal.condition, 3);
        Limb arm = body.limbs[3];
        body.UseItemOnLimb(Utils.Create("wrapvinebandage", body.transform.position).GetComponent<Item>(), arm);
        // Mouse0 is held through Input.s_Held for one frame to carry the bandage application
        // through, then released so later frames see no click.
        Input.s_Held.Add(KeyCode.Mouse0);
        Game.Frames(1);
        Input.s_Held.Remove(KeyCode.Mouse0);
        Assert.True(arm.skinHealAmount > 60f);
        Item bottle = Utils.Create("waterbottle", body.transform.position).GetComponent<Item>();
        // Filling the bottle's first stack entry with antivenom and using it on the arm must bring
        // venom from 20 down to 4.
        bottle.GetComponent<WaterContainerItem>().stack[0].liquidId = "homeopathicantivenom";
        body.venomTotal = 20f;
        body.UseItemOnLimb(bottle, arm);
        Assert.Equal(4f, body.venomTotal, 3);
    }

    // Job 21: terrain and entities generated when the route's stop is Toxic, then the player placed.
    [Fact]
    public void ToxicStopGeneratesTerrainAndPlacesPlayer()
    {
        WorldGeneration world = Game.StartRun(1, 6);
        Assert.True(ToxicCaverns.IsLayer(world));
        var toxic = Tiles(Families).ToHashSet();
        // Collects every non-empty block in the world; more than 80% of them must belong to the
        // toxic families.
        var solid = Enumerable.Range(0, (int)world.width).SelectMany(x => Enumerable.Range(0, (int)world.height).Select(y => world.GetBlock(new Vector2Int(x, y)))).Where(b => b != 0).ToList();
        Assert.True(solid.Count(toxic.Contains) > solid.Count * 0.8, "toxic terrain");
        Assert.Contains(solid, Tiles("toxicglowstone").Contains);
        Assert.Contains(solid, Tiles("toxicradore", "pulsecrystal", "toxicaegisalt").Contains);
        var ids = Object.FindObjectsOfType<BuildingEntity>().Select(b => b.id).ToHashSet();
        // The scene's building ids must include all three plants.
        Assert.Superset(new[] { "lumivine", "embrashardcluster", "gringlevine" }.ToHashSet(), ids);
        Assert.NotNull(GameObject.Find("New Descents Grass"));
        // The cell at the player's feet must be empty, with solid ground one to three cells below
        // it.
        Vector2Int feet = world.WorldToBlockPos(Game.Player.transform.position);
        Assert.Equal(0, world.GetBlock(feet));
        Assert.Contains(Enumerable.Range(1, 3), d => world.GetBlock(feet + Vector2Int.down * d) != 0);
    }

    // Job 22: parallax planes, fog, ambience, snow look; green screen tint while poisoned.
    [Fact]
    public void ToxicEnvironmentAndPoisonTint()
    {
        WorldGeneration world = Game.StartRun(1, 6);
        // Effects quality is set to 0 and two frames are run so the environment objects can build
        // before they are counted.
        Game.Set(EffectsQuality.SettingId, 0);
        Game.Frames(2);
        var planes = Object.FindObjectsOfType<ToxicParallax>();
        Assert.Equal(9, planes.Length);
        Assert.All(planes, p => Assert.NotNull(p.GetComponent<SpriteRenderer>().sprite));
        Assert.Single(Object.FindObjectsOfType<ToxicFog>());
        Assert.True(RenderSettings.fog);
        // The fog colour must be greener than it is red.
        Assert.True(RenderSettings.fogColor.g > RenderSettings.fogColor.r);
        Assert.Single(Object.FindObjectsOfType<ToxicAmbience>());
        Assert.InRange(world.fogAmount, 0.4f, 0.6f);
        Assert.False(world.forceRain);
        Assert.True(PlayerCamera.main.backgroundSnow.activeSelf);
        Material pass = PlayerCamera.main.blurPass;
        Assert.Equal(Color.white, pass.GetColor("_DropletColor"));
        // The droplet colour follows exposure every frame: white at 0, green at 50, and white
        // again once exposure is reset.
        Game.Player.GetStatus<ToxicPoisonStatus>().Exposure = 50f;
        Game.Frames(1);
        Color tint = pass.GetColor("_DropletColor");
        Assert.True(tint.g > 0.8f && tint.r < 0.3f, "green tint");
        Game.Player.GetStatus<ToxicPoisonStatus>().Exposure = 0f;
        Game.Frames(1);
        Assert.Equal(Color.white, pass.GetColor("_DropletColor"));
        // Descending must remove the parallax planes, the background tiles object and the fog.
        Game.Descend();
        Assert.Empty(Object.FindObjectsOfType<ToxicParallax>());
        Assert.Null(GameObject.Find("Toxic Caverns Background Tiles"));
        Assert.False(RenderSettings.fog);
    }
    // Rules: ToxicTilemap cuts sheets by strip row and cell, empty when the sheet cannot give them all.
    [Fact]
    public void TilemapCutsSheetRowsAndCells()
    {
        const string eye = "images.Viscerae.monsters.atroeye.png";
        // Rows count from the top and Unity rects from the bottom, so on this 48-pixel-tall sheet
        // the default row sits at y 32, row 2 at y 0, and row 3 does not exist.
        Sprite[] top = ToxicTilemap.LoadSprites(eye, 48, 16, 4);
        Assert.Equal(new[] { 0f, 48f, 96f, 144f }, top.Select(s => s.rect.x));
        Assert.All(top, s => Assert.Equal(new Rect(s.rect.x, 32, 48, 16), s.rect));
        Assert.Equal(0f, ToxicTilemap.LoadSprites(eye, 48, 16, 4, 2)[3].rect.y);
        Assert.Empty(ToxicTilemap.LoadSprites(eye, 48, 16, 4, 3));
        // Any request the sheet cannot fully satisfy returns an empty array: five 48-pixel cells
        // too wide, zero width, or a missing resource.
        Assert.Empty(ToxicTilemap.LoadSprites(eye, 48, 16, 5));
        Assert.Empty(ToxicTilemap.LoadSprites(eye, 0, 16, 1));
        Assert.Empty(ToxicTilemap.LoadSprites("images.missing.png", 16, 16, 1));
        // LoadTilemaps works out the grid itself. The stone sheet gives one row of five 16-pixel
        // cells, the bubble sheet four rows of five listed top first (y 48 down to 0), and the
        // bladder sheet two single-cell rows at y 20 and 4.
        Sprite[][] stone = ToxicTilemap.LoadTilemaps("images.ToxicCaverns.blocks.toxicstone.png");
        Assert.Single(stone);
        Assert.Equal(new[] { 0f, 16f, 32f, 48f, 64f }, stone[0].Select(s => s.rect.x));
        Sprite[][] bubble = ToxicTilemap.LoadTilemaps("images.Viscerae.buildingEntites.bloodbubble.png");
        Assert.Equal(4, bubble.Length);
        Assert.All(bubble, row => Assert.Equal(5, row.Length));
        Assert.Equal(new[] { 48f, 32f, 16f, 0f }, bubble.Select(row => row[0].rect.y));
        Sprite[][] bladder = ToxicTilemap.LoadTilemaps("images.Viscerae.buildingEntites.bilebladder.png");
        Assert.Equal(new[] { 20f, 4f }, bladder.Select(row => row.Single().rect.y));
        Assert.Empty(ToxicTilemap.LoadTilemaps("images.missing.png"));
    }

    /// <summary>
    /// Builds a w×h texture of one colour and wraps it in a centre-pivoted sprite at 8 pixels per
    /// unit.
    /// </summary>
    static Sprite Solid(int w, int h, Color32 c)
    {
        var t = new Texture2D(w, h);
        t.SetPixels32(Enumerable.Repeat(c, w * h).ToArray());
        return Sprite.Create(t, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), 8f);
    }

    // Rules: ToxicTilemap Trim bounds, Repivot in place, Stack centring, order, blending and null on bad input.
    [Fact]
    public void TilemapTrimsRepivotsAndStacks()
    {
        // The trimmed crown comes back as a 32×24 rect at the origin with its pivot in the middle;
        // a missing resource gives null.
        Sprite crown = ToxicTilemap.Trim("images.Viscerae.buildingEntites.crown1.png");
        Assert.Equal(new Rect(0, 0, 32, 24), crown.rect);
        Assert.Equal(new Vector2(16, 12), crown.pivot);
        Assert.Null(ToxicTilemap.Trim("images.missing.png"));

        Sprite[] frames = ToxicTilemap.LoadSprites("images.Viscerae.monsters.atroeye.png", 48, 16, 2).Append(null).ToArray();
        Sprite first = frames[0];
        // Repivot swaps each non-null entry for a new sprite with the same rect and the new pivot,
        // leaves nulls as they are, and accepts a null array.
        ToxicTilemap.Repivot(frames, new Vector2(10, 3));
        Assert.NotSame(first, frames[0]);
        Assert.Equal(first.rect, frames[0].rect);
        Assert.All(frames.Take(2), s => Assert.Equal(new Vector2(10, 3), s.pivot));
        Assert.Null(frames[2]);
        ToxicTilemap.Repivot(null, Vector2.zero);

        Sprite red = Solid(4, 2, new Color32(255, 0, 0, 255)), blue = Solid(2, 2, new Color32(0, 0, 255, 128));
        // The red sprite is 4×2 and opaque; the blue one is 2×2 at alpha 128. Offsets {0, 1} lift
        // blue one row, which makes the result 4×3 with blue centred in columns 1-2. Pixels are
        // indexed row × 4 + column. Where they overlap, at (1, 1), normal alpha blending gives r ≈
        // 255 × 127/255 ≈ 127, b ≈ 128 and a = 255. Column 0 of row 1 stays red, row 2 shows bare
        // blue, and its corner is transparent. The pivot comes back as width/2 and the last
        // argument, 1.5.
        Sprite stack = ToxicTilemap.Stack("s", new[] { red, blue }, new[] { 0, 1 }, 1.5f);
        Assert.Equal(new Rect(0, 0, 4, 3), stack.rect);
        Assert.Equal(new Vector2(2, 1.5f), stack.pivot);
        Color32[] baked = stack.texture.GetPixels32();
        Assert.Equal(new Color32(255, 0, 0, 255), baked[0 * 4 + 1]);
        Assert.InRange(baked[1 * 4 + 1].r, 126, 128);
        Assert.Equal((0, 128, 255), (baked[1 * 4 + 1].g, baked[1 * 4 + 1].b, baked[1 * 4 + 1].a));
        Assert.Equal(new Color32(255, 0, 0, 255), baked[1 * 4 + 0]);
        Assert.Equal(new Color32(0, 0, 255, 128), baked[2 * 4 + 2]);
        Assert.Equal(0, baked[2 * 4 + 0].a);
        // A null sprite, an offset count that does not match, or empty input all give null.
        Assert.Null(ToxicTilemap.Stack("s", new[] { red, null }, new[] { 0, 1 }, 0f));
        Assert.Null(ToxicTilemap.Stack("s", new[] { red, blue }, new[] { 0 }, 0f));
        Assert.Null(ToxicTilemap.Stack("s", new Sprite[0], new int[0], 0f));
    }
}
