/*
 * Adds layer number 6, a toxic cave biome, on top of the custom layer framework. Startup code
 * loads embedded sprites, then registers tiles, items, liquids, building entities and recipes.
 * When a world routes to this layer, GenerateTerrain and PlaceEntities build it: rock from stacked
 * noise fields, optional jungle blending at the top, ore pockets, background tiles, liquids, then
 * structures, plants, traps and creatures. Initialize must run before RegisterTiles and
 * RegisterBuildings, because those read the sprite fields it fills; RegisterTiles fills the
 * tile-index arrays that generation checks before writing blocks. At runtime, ApplyAcidLimbDamage,
 * ApplyRadiation and ApplyEnvironment read state that generation and registration left in the
 * static fields.
 */
using BepInEx;
using CUCoreLib.Data;
using CUCoreLib.Helpers;
using CUCoreLib.Registries;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.Tilemaps;

namespace NewDescents
{
    /// <summary>
    /// Every field here is static and shared by the whole process. Values such as
    /// radioactivePockets, backgroundTilemap and tintedWorld therefore describe only the most
    /// recently generated or tinted world of this layer, and each generation pass overwrites what
    /// the one before it left.
    /// </summary>
    internal static class ToxicCaverns
    {
        /// <summary>
        /// LayerNumber is one higher than LayerIndex. LayerNumber is the value passed when the two
        /// grass variant sets are registered in RegisterBuildings.
        /// </summary>
        internal const int LayerNumber = 6;
        internal const int LayerIndex = 5;
        internal const string LayerTitle = "Toxic Caverns";
        internal const string LayerTitleKey = "customlayertitle6";

        /// <summary>
        /// Embedded JSON layout of the waste pipe structure. LoadStructureMarkerOffsets scans its
        /// "fg" layer for '$' cells, and PaintWastePipeAcid turns each such cell into a toxic acid
        /// tile after the structure is placed.
        /// </summary>
        private const string WastePipeStructureResource = "NewDescents.WastePipe.ms2.json";
        /// <summary>
        /// Filled lazily by the first PaintWastePipeAcid call and never reloaded. A load failure
        /// caches an empty array, so later waste pipes get no acid for the rest of the session.
        /// </summary>
        private static Vector2Int[] wastePipeAcidOffsets;

        /// <summary>
        /// Custom buildings passed one by one to DistributeCustom in PlaceEntities.
        /// embrashardcluster and lumivine are also placed again by their own spawn passes.
        /// gringlevine is not listed, so gringlevines come only from SpawnGringlevines.
        /// </summary>
        private static readonly string[] BuildingIds =
        {
            "toxicpinkbloom",
            "slimebush",
            "embrashardcluster",
            "lumivine",
            "tonguebush",
            "pulsecrystalnode"
        };

        /// <summary>
        /// List copy of BuildingIds, walked by the foreach in PlaceEntities.
        /// </summary>
        private static readonly List<string> BuildingIdsList = new List<string>(BuildingIds);
        /// <summary>
        /// Each pair gives a structure id and how many random positions PlaceLayerSixStructures
        /// tries for it. A failed StructureRegistry.Place is not retried, so times is an upper
        /// bound on copies: "batteryreststation" gets at most five.
        /// </summary>
        private static readonly (string id, int times)[] LayerSixStructures =
        {
            ("dunerest", 6),
            ("livingslime", 6),
            ("wastepipe", 6),
            ("sancturary", 6),
            ("batteryreststation", 5)
        };
        /// <summary>
        /// Anchor blocks of radioactive ore clusters. GenerateRarePockets clears and refills the
        /// list, and ApplyRadiation walks all of it on every call. An anchor is recorded even when
        /// none of its cells were solid enough to become ore.
        /// </summary>
        private static readonly List<Vector2Int> radioactivePockets = new List<Vector2Int>();
        /// <summary>
        /// Reflection handle on the private sorting-layer array inside Light2D. It is null if the
        /// field cannot be found, and then ApplyTerrainLightLayers returns without changing the
        /// light.
        /// </summary>
        private static readonly FieldInfo LightSortingLayersField =
            typeof(Light2D).GetField("m_ApplyToSortingLayers", BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// Each entry becomes one parallax layer in CreateBackground. ToxicParallax.Configure
        /// receives the entry's position in this array together with the array length, so adding or
        /// reordering entries changes every layer's index.
        /// </summary>
        private static readonly string[] BackgroundResources =
        {
            "images.ToxicCaverns.backgrounds.1.png",
            "images.ToxicCaverns.backgrounds.2.png",
            "images.ToxicCaverns.backgrounds.3fx.png",
            "images.ToxicCaverns.backgrounds.4.png",
            "images.ToxicCaverns.backgrounds.5.png",
            "images.ToxicCaverns.backgrounds.6fx.png",
            "images.ToxicCaverns.backgrounds.7.png",
            "images.ToxicCaverns.backgrounds.8fx.png",
            "images.ToxicCaverns.backgrounds.9.png"
        };

        /// <summary>
        /// Tile sprite maps as returned by ToxicTilemap.LoadTilemaps. The outer index is the map
        /// and the inner index the variant. RegisterTileVariants accepts a map only if it holds
        /// exactly five non-null sprites.
        /// </summary>
        private static Sprite[][] toxicSoilSprites;
        private static Sprite[][] toxicStoneSprites;
        private static Sprite[][] toxicGlowSprites;
        private static Sprite[][] toxicRadSprites;
        private static Sprite pinkFlower;
        private static Sprite slimeBush;
        private static Sprite gringlevine;
        private static Sprite[] embrashardClusterSprites;
        private static Sprite[] lumivineSprites;
        private static Sprite tongueBush;
        private static Sprite[] tongueBushSprites;
        private static Sprite[] poisonMoodleSprites;
        private static Sprite tickRepelMoodle;
        private static Sprite bioluminescentGelMoodle;
        private static Sprite bioluminescentGelIcon;
        private static Sprite elderWallStriderBodyUpper;
        private static Sprite elderWallStriderBodyMiddle;
        private static Sprite elderWallStriderBodyLower;
        private static Sprite elderWallStriderHornUpper;
        private static Sprite elderWallStriderHornLower;
        private static Sprite elderWallStriderLegUpper;
        private static Sprite elderWallStriderLegLower;
        private static Sprite elderWallStriderLegLowerFlipped;
        private static Sprite pulseCrystalIcon;
        private static Sprite pulseCoreIcon;
        /// <summary>
        /// Default toxicity for ordinary ground tiles, used unless a registration overrides it.
        /// Slime uses 0.05, crystal rock 0.45, pulse crystal 0.2 and radioactive ore 2.5.
        /// </summary>
        private const float GroundTileToxicity = 0.0016666667f;

        /// <summary>
        /// Registered tile indices, indexed [map][variant] like the sprite maps. Each array is
        /// empty when any registration for that tile failed. GenerateTerrain and
        /// GenerateRarePockets test them with HasTilemaps before writing any blocks.
        /// </summary>
        internal static ushort[][] toxicSoilTiles;
        internal static ushort[][] toxicStoneTiles;
        private static ushort[][] toxicGlowTiles;
        private static ushort[][] toxicRadTiles;
        private static ushort[][] toxicCrystalTiles;
        private static ushort[][] pulseTiles;
        /// <summary>
        /// There are no separate sprite fields for crystal rock or pulse crystal. RegisterTiles
        /// builds toxicCrystalTiles from the stone sprites and pulseTiles from the aegisalt
        /// sprites.
        /// </summary>
        private static Sprite[][] aegisaltCrystalSprites;
        private static Sprite[][] elderstoneSprites;
        private static Sprite[][] andesiteSprites;
        private static Sprite[][] slimeSprites;
        private static Sprite[][] greenSlimeGrassSprites;
        private static Sprite[][] toxicGrassSprites;
        private static ushort[][] aegisaltCrystalTiles;
        private static ushort[][] elderstoneTiles;
        private static ushort[][] andesiteTiles;
        internal static ushort[][] slimeTiles;

        /// <summary>
        /// Fixed block ids that do not come from TileRegistry. GenerateRarePockets and the jungle
        /// passes write them straight into the world with SetBlockNoUpdate.
        /// </summary>
        private const ushort VanillaIlmeniteTile = 35;
        private const ushort JungleStone = 19;
        private const ushort JungleDirt = 16;
        private const ushort JungleDirtVariant = 15;
        private const ushort JungleSoil = 23;
        private const ushort TreeTrunk = 24;
        private const ushort TreeLeaves = 25;
        /// <summary>
        /// Height in rows of the band at the high-y edge of the world that the jungle passes
        /// rework, and only when HasJungleEntrance is true. Worlds this many rows tall or fewer
        /// skip every jungle step.
        /// </summary>
        private const int JungleTransitionRows = 154;
        private const int JunglePureRows = 0;

        /// <summary>
        /// Created by CreateBackgroundTiles during terrain generation and read by SpawnWallflowers
        /// during entity placement. Until a world of this layer has generated background tiles it
        /// stays null, and no wallflowers spawn.
        /// </summary>
        private static Tilemap backgroundTilemap;
        /// <summary>
        /// The world whose fog and lighting ApplyEnvironment last changed. The previous* fields
        /// hold the values captured before that change, so they can be written back when the player
        /// leaves for another world.
        /// </summary>
        private static WorldGeneration tintedWorld;
        private static Color previousAmbientColor;
        private static Color previousFogColor;
        private static float previousFogAmount;
        private static float previousSnowAmount;
        /// <summary>
        /// Rolled once per tinted world between 0.4 and 0.6, so fog density stays fixed while the
        /// player remains on one world.
        /// </summary>
        private static float layerFogAmount;
        /// <summary>
        /// Minimum distance, in world units, between a new strider and the player or the fallback
        /// point near the top. StriderSpawnCount caps the total, counting striders that already
        /// exist in the scene.
        /// </summary>
        private const float StriderSpawnExclusion = 150f;
        private const int StriderSpawnCount = 2;

        /// <summary>
        /// Loads every sprite the layer uses from this assembly's embedded resources. It must run
        /// before RegisterTiles, RegisterMaterialsAndLiquids' icon-dependent registrations and
        /// RegisterBuildings, which read these fields. Several Register* methods return quietly
        /// when their sprite is null.
        /// </summary>
        internal static void Initialize()
        {
            toxicSoilSprites = ToxicTilemap.LoadTilemaps("images.ToxicCaverns.blocks.toxicsoil.png");
            toxicStoneSprites = ToxicTilemap.LoadTilemaps("images.ToxicCaverns.blocks.toxicstone.png");
            toxicGlowSprites = ToxicTilemap.LoadTilemaps("images.ToxicCaverns.blocks.toxicglowstone.png");
            toxicRadSprites = ToxicTilemap.LoadTilemaps("images.ToxicCaverns.blocks.toxicradore.png");
            aegisaltCrystalSprites = ToxicTilemap.LoadTilemaps("images.ToxicCaverns.blocks.toxicaegisalt.png");
            elderstoneSprites = ToxicTilemap.LoadTilemaps("images.ToxicCaverns.blocks.toxicelderstone.png");
            andesiteSprites = ToxicTilemap.LoadTilemaps("images.ToxicCaverns.blocks.toxicandesite.png");
            slimeSprites = ToxicTilemap.LoadTilemaps("images.ToxicCaverns.blocks.toxicslime.png");
            greenSlimeGrassSprites = ToxicTilemap.LoadTilemaps("images.ToxicCaverns.blocks.greenslimegrass.png");
            toxicGrassSprites = ToxicTilemap.LoadTilemaps("images.ToxicCaverns.blocks.toxicgrass.png");
            pinkFlower = Load("images.ToxicCaverns.buildingEntites.toxicpinkbloom.png");
            slimeBush = Load("images.ToxicCaverns.buildingEntites.slimebush.png");
            gringlevine = Load("images.ToxicCaverns.buildingEntites.gringlevine.png");
            // The embrashard sheet yields an array. Its first element becomes the definition's
            // sprite, and RegisterEmbrashardCluster's ConfigureInstance picks a random element for
            // each spawned cluster. Lumivine below works the same way.
            embrashardClusterSprites = ToxicTilemap.LoadSprites(
                "images.ToxicCaverns.buildingEntites.embrashardcluster.png",
                16,
                16,
                8,
                0,
                8f
            );
            lumivineSprites = ToxicTilemap.LoadSprites(
                "images.ToxicCaverns.buildingEntites.lumivine.png",
                16,
                32,
                5,
                0,
                8f
            );
            tongueBushSprites = new[]
            {
                Load("images.ToxicCaverns.buildingEntites.tonguebush1.png"),
                Load("images.ToxicCaverns.buildingEntites.tonguebush2.png")
            };
            // The first tongue bush sprite is the definition sprite and drives SurfaceOffset.
            // ConfigureInstance later picks either sprite at random per instance.
            tongueBush = tongueBushSprites[0];
            // Exactly three sprites. GetPoisonMoodleSprite clamps any stage into 1–3, so the
            // fourth poison stage registered as locale text reuses the third sprite.
            poisonMoodleSprites = new[]
            {
                LoadUi("images.ToxicCaverns.moodles.poison_1.png"),
                LoadUi("images.ToxicCaverns.moodles.poison_2.png"),
                LoadUi("images.ToxicCaverns.moodles.poison_3.png")
            };
            tickRepelMoodle = LoadUi("images.ToxicCaverns.moodles.tick_repel.png");
            bioluminescentGelMoodle = LoadUi("images.ToxicCaverns.moodles.glowing_skin.png");
            elderWallStriderBodyUpper = Load("images.ToxicCaverns.jared.elderwallstriderbodyupper.png");
            elderWallStriderBodyMiddle = Load("images.ToxicCaverns.jared.elderwallstriderbodymiddle.png");
            elderWallStriderBodyLower = Load("images.ToxicCaverns.jared.elderwallstriderbodylower.png");
            elderWallStriderHornUpper = Load("images.ToxicCaverns.jared.elderwallstriderhornupper.png");
            elderWallStriderHornLower = Load("images.ToxicCaverns.jared.elderwallstriderhornlower.png");
            elderWallStriderLegUpper = Load("images.ToxicCaverns.jared.elderwallstriderlegupper.png");
            elderWallStriderLegLower = Load("images.ToxicCaverns.jared.elderwallstriderleglower.png");
            elderWallStriderLegLowerFlipped = Load("images.ToxicCaverns.jared.elderwallstriderleglowerflipped.png");
            pulseCrystalIcon = Load("images.ToxicCaverns.items.pulsecrystal.png");
            pulseCoreIcon = Load("images.ToxicCaverns.items.pulsecore.png");
            bioluminescentGelIcon = Load("images.ToxicCaverns.items.bioluminescentgel.png");
        }

        /// <summary>
        /// Registers five variants per sprite map for each tile family. In the positional calls,
        /// the arguments after health are drops, toxicity and sleep quality, in that order. A
        /// family whose registration fails gets an empty array, which makes GenerateTerrain skip
        /// the whole layer.
        /// </summary>
        internal static void RegisterTiles()
        {
            toxicSoilTiles = RegisterTileVariants(
                "toxicsoil", "Toxic Soil", toxicSoilSprites, 70f,
                toxicity: GroundTileToxicity, sleepQuality: Body.SleepQuality.Decent);
            toxicStoneTiles = RegisterTileVariants(
                "toxicstone", "Toxic Stone", toxicStoneSprites, 280f,
                toxicity: GroundTileToxicity);
            toxicGlowTiles = RegisterTileVariants(
                "toxicglowstone", "Toxic Growth", toxicGlowSprites, 130f,
                new[] { new ItemDrop { id = "toxicore", chance = 0.18f, conditionMin = 1f, conditionMax = 1f } },
                GroundTileToxicity,
                Body.SleepQuality.Decent);
            // Crystal rock looks like toxic stone because it reuses the stone sprites, but it has
            // 500 health and toxicity 0.45. In this file, only GenerateRarePockets places it.
            toxicCrystalTiles = RegisterTileVariants(
                "toxiccrystalrock", "Toxic Crystal Rock", toxicStoneSprites, 500f, toxicity: 0.45f);
            pulseTiles = RegisterTileVariants(
                "pulsecrystal", "Pulse Crystal", aegisaltCrystalSprites, 420f,
                new[] { new ItemDrop { id = "pulsecrystal", chance = 1f, conditionMin = 0.7f, conditionMax = 1f } },
                0.2f);
            // The highest toxicity of any tile here. Its ore drop always occurs (chance 1) with a
            // condition between 0.3 and 1.
            toxicRadTiles = RegisterTileVariants(
                "toxicradore", "Radioactive Ore", toxicRadSprites, 400f,
                new[] { new ItemDrop { id = "radioactiveore", chance = 1f, conditionMin = 0.3f, conditionMax = 1f } },
                2.5f);
            aegisaltCrystalTiles = RegisterTileVariants(
                "toxicaegisalt", "Glaucosalt Crystal", aegisaltCrystalSprites, 540f,
                new[] { new ItemDrop { id = "glaucosaltcrystal", chance = 1f, conditionMin = 0.5f, conditionMax = 1f } },
                GroundTileToxicity,
                Body.SleepQuality.Decent);
            elderstoneTiles = RegisterTileVariants(
                "toxicelderstone", "Elderstone", elderstoneSprites, 1860f,
                toxicity: GroundTileToxicity,
                sleepQuality: Body.SleepQuality.Great);
            andesiteTiles = RegisterTileVariants(
                "toxicandesite", "Andesite", andesiteSprites, 95f,
                toxicity: GroundTileToxicity);
            slimeTiles = RegisterTileVariants(
                "toxicslime", "Toxic Slime", slimeSprites, 28f,
                toxicity: 0.05f,
                sleepQuality: Body.SleepQuality.Fair);
        }

        /// <summary>
        /// Registers moodle text, all item definitions, the two custom liquids and the acid's
        /// liquid tile. The three animations are loaded first, under the ids that later items name
        /// in IconAnimationId.
        /// </summary>
        internal static void RegisterMaterialsAndLiquids()
        {
            AsepriteAnimation.Load("slimechunk_anim", "images.ToxicCaverns.items.slimechunk.ase", null, 8f);
            AsepriteAnimation.Load("gringlevinebulb_anim", "images.ToxicCaverns.items.gringlevinebulb.ase", null, 8f);
            AsepriteAnimation.Load("bioluminescentgel_anim", "images.ToxicCaverns.items.bioluminescentgel.ase", null, 8f);
            // Four poison stages are named, each with a matching "dsc" description key.
            LocaleRegistry.Register("moodle", "toxicpoison1", "Mild poisoning");
            LocaleRegistry.Register("moodle", "toxicpoison1dsc", "Something has gotten into your body that shouldn't be there. You feel weird and sick.");
            LocaleRegistry.Register("moodle", "toxicpoison2", "Poisoning");
            LocaleRegistry.Register("moodle", "toxicpoison2dsc", "Something is horribly wrong on the inside. Nausea is quickly growing; you feel sluggish.");
            LocaleRegistry.Register("moodle", "toxicpoison3", "Severe poisoning");
            LocaleRegistry.Register("moodle", "toxicpoison3dsc", "Green floods your vision. Your organs are shutting down. Death is imminent. ");
            LocaleRegistry.Register("moodle", "toxicpoison4", "Lethal poisoning");
            LocaleRegistry.Register("moodle", "toxicpoison4dsc", "<i>The book was page-to-page arsenic - a terrible read for people who lick their finger before turning the page.</i>");
            LocaleRegistry.Register("moodle", "bugrepellent", "Bug Repellent");
            LocaleRegistry.Register("moodle", "bugrepellentdsc", "Cave ticks avoid your scent. Traders also avoid your scent...");
            LocaleRegistry.Register("moodle", "bioluminescentgel", "Bioluminescent Glow");
            LocaleRegistry.Register("moodle", "bioluminescentgeldsc", "Your very skin emits a bright light, illuminating the caves around you.");

            ItemRegistry.Register(
                "toxicspore",
                new CustomItemInfo
                {
                    fullName = "Toxic Spore",
                    description = "A collection of spores from a fungus. You'd presume it's unhealthy to breathe it in, but you don't want to find that out.",
                    category = "nospawn",
                    weight = 0.25f,
                    value = 5,
                    decayMinutes = 60f,
                    combineable = true
                },
                Load("images.ToxicCaverns.items.toxicspore.png"));
            ItemRegistry.Register(
                "toxicresin",
                new CustomItemInfo
                {
                    fullName = "Toxic Resin",
                    description = "A sticky, goopy yellow resin. Might be useful for crafting. ",
                    category = "nospawn",
                    weight = 0.25f,
                    value = 4,
                    decayMinutes = 70f,
                    combineable = true
                },
                Load("images.ToxicCaverns.items.toxicresin.png"));
            ItemRegistry.Register(
                "toxicfiber",
                new CustomItemInfo
                {
                    fullName = "Toxic Fiber",
                    description = "A thin, spindly natural material, strengthened through years of fending off predators. Could be useful for crafting.",
                    category = "nospawn",
                    weight = 0.25f,
                    value = 5,
                    decayMinutes = 40f,
                    combineable = true,
                    qualities = new List<CraftingQuality> { new CraftingQuality("foliage") }
                },
                Load("images.ToxicCaverns.items.toxicfiber.png"));
            ItemRegistry.Register(
                "toxicore",
                new CustomItemInfo
                {
                    fullName = "Toxic Ore",
                    description = "Of all the rocks you shouldn't put in your mouth, this is the one you should put there least of all.",
                    category = "nospawn",
                    weight = 0.25f,
                    value = 8,
                    combineable = true
                },
                Load("images.ToxicCaverns.items.radioactiveore.png"));
            ItemRegistry.Register(
                "slimechunk",
                new CustomItemInfo
                {
                    fullName = "Slimechunk",
                    description = "A glob of green slime. Sadly, it doesn't feel great to poke anymore. Must have lost its slime juice...",
                    IconAnimationId = "slimechunk_anim",
                    category = "nospawn",
                    weight = 0.25f,
                    value = 2,
                    decayMinutes = 25f,
                    combineable = true
                },
                Load("images.ToxicCaverns.items.slimechunk.png"));
            // The bulb has no left-click use (usable is false) and is applied to a limb through
            // GringlevineBulbPoultice.Apply. Its Light block makes the held item glow green with a
            // 15-unit outer radius.
            ItemRegistry.Register(
                "gringlevinebulb",
                new CustomItemInfo
                {
                    fullName = "Gringlevine Bulb",
                    description = "A bulb torn from a Gringlevine. Contains a bioluminescent material that glows on its own within.",
                    IconAnimationId = "gringlevinebulb_anim",
                    category = "nospawn",
                    weight = 0.25f,
                    value = 2,
                    decayMinutes = 40f,
                    Light = new LightProperties
                    {
                        Intensity = 1.05f,
                        Color = new Color(0.15f, 1f, 0.25f),
                        FalloffIntensity = 0.45f,
                        PointLightInnerRadius = 1.5f,
                        PointLightOuterRadius = 15f
                    },
                    combineable = true,
                    usable = false,
                    usableOnLimb = true,
                    destroyAtZeroCondition = true,
                    useLimbAction = GringlevineBulbPoultice.Apply
                },
                Load("images.ToxicCaverns.items.gringlevinebulb.png"));
            ItemRegistry.Register(
                "algaegreen",
                new CustomItemInfo
                {
                    fullName = "Algae Bloom",
                    description = "An overgrown lump of living algae, adapted to the toxic enviroment.",
                    category = "nospawn",
                    weight = 0.25f,
                    value = 3,
                    decayMinutes = 30f,
                    combineable = true
                },
                Load("images.ToxicCaverns.items.algaegreen.png"));
            ItemRegistry.Register(
                "glaucosaltcrystal",
                new CustomItemInfo
                {
                    fullName = "Glaucosalt Crystal",
                    description = "A shard of condensed toxic acid, undergone crystallization.",
                    category = "nospawn",
                    weight = 0.25f,
                    value = 9,
                    combineable = true
                },
                Load("images.ToxicCaverns.items.glaucosaltcrystal.png"));
            ItemRegistry.Register(
                "embrashard",
                new CustomItemInfo
                {
                    fullName = "Embrashard",
                    description = "The crystallized remains of what once was.",
                    category = "nospawn",
                    weight = 0.25f,
                    value = 8,
                    decayMinutes = 999f,
                    combineable = true
                },
                Load("images.ToxicCaverns.items.embrashard.png"));
            ItemRegistry.Register(
                "radioactiveore",
                new CustomItemInfo
                {
                    fullName = "Radioactive Ore",
                    description = "Makes you feel warm and tingly at the touch. Probably best to tuck this in a bag.",
                    category = "nospawn",
                    weight = 0.25f,
                    value = 10,
                    combineable = true
                },
                Load("images.ToxicCaverns.items.radioactiveore.png"));
            ItemRegistry.Register(
                "endomorphicjelly",
                new CustomItemInfo
                {
                    fullName = "Endomorphic Jelly",
                    description = "A sludgeball with remarkable transformative properties...it's also looking at you. Drag it onto an item to do...something. It's a bit picky, though.",
                    category = "nospawn",
                    weight = 0.25f,
                    value = 25,
                    combineable = true,
                    destroyAtZeroCondition = true
                },
                Load("images.ToxicCaverns.items.endomorphicjelly.png"));
            ItemRegistry.Register(
                "agaranichor",
                new CustomItemInfo
                {
                    fullName = "Agaranichor",
                    description = "So much plant, yet so little ichor. Fluid hard-won from reluctant blooms.",
                    category = "nospawn",
                    weight = 0.25f,
                    value = 7,
                    decayMinutes = 40f,
                    combineable = true
                },
                Load("images.ToxicCaverns.items.agaranichor.png"));
            ItemRegistry.Register("pulsecrystal", new CustomItemInfo
            {
                fullName = "Pulse Crystal",
                description = "A perfect translucent node on the wall, almost unnatural.",
                category = "nospawn",
                weight = 0.25f,
                value = 12,
                combineable = true
            }, pulseCrystalIcon);
            // Tagged "battery" and given a drop pool, so the item can also turn up as loot. It
            // loses condition over 180 minutes.
            ItemRegistry.Register("pulsecore", new CustomItemInfo
            {
                fullName = "Pulse Core",
                description =
                    "A biological power core, though you do not know how it works. Could be used to power all electronics. Seemingly has about 6 times as much charge as a small battery. <br><i>It should be fine to use, right?</i>",
                category = "nospawn",
                weight = 0.35f,
                value = 25,
                combineable = true,
                decayMinutes = 180f,
                DropPool = DropPool.FarSuperiorLoot,
                tags = "battery"
            }, pulseCoreIcon);
            // Unlike the plain pulse core, decayMinutes is 0, rotSpeed is negative and
            // destroyAtZeroCondition is false. It still carries the "battery" tag.
            ItemRegistry.Register("activatedpulsecore", new CustomItemInfo
            {
                fullName = "Activated Pulse Core",
                description = "A self-recharging pulse core... surely nothing bad will happen..?",
                category = "nospawn",
                weight = 0.35f,
                value = 25,
                combineable = true,
                decayMinutes = 0f,
                rotSpeed = -0.13883333f,
                destroyAtZeroCondition = false,
                tags = "battery"
            }, Load("images.ToxicCaverns.items.activatedpulsecore.png"));
            ItemRegistry.Register(
                "bioluminescentgel",
                new CustomItemInfo
                {
                    fullName = "Bioluminescent Gel",
                    description = "A gelatinous material, somewhere between liquid and solid, that passively gives off light. Easily adheres to other surfaces. If your dream in life was to become a walking lantern, look no further!",
                    IconAnimationId = "bioluminescentgel_anim",
                    category = "utility",
                    weight = 0.4f,
                    value = 14,
                    decayMinutes = 120f,
                    combineable = true,
                    usable = true,
                    usableWithLMB = true,
                    destroyAtZeroCondition = true,
                    useAction = (body, item) =>
                    {
                        // Reuses an existing glow component if the body already has one. Using a
                        // second gel while glowing therefore only restarts the ten-minute timer in
                        // Activate and spends one more condition point; it never stacks a second
                        // light.
                        if (body == null || item == null) return;
                        var glow = body.GetComponent<BioluminescentGelGlow>() ?? body.gameObject.AddComponent<BioluminescentGelGlow>();
                        glow.Activate();
                        item.condition--;
                        Sound.Play("goo", body.transform.position);
                    }
                },
                bioluminescentGelIcon);
            ItemRegistry.Register(
                "toxicpoultice",
                new CustomItemInfo
                {
                    fullName = "Toxic Poultice",
                    description = "It's cold, slimy, and mushy. Theoretically, it should use the layer flora's biological adaptations to rid yourself of minor toxicity.",
                    category = "medicine",
                    weight = 0.5f,
                    value = 10,
                    decayMinutes = 30f,
                    combineable = true,
                    usable = true,
                    usableWithLMB = true,
                    destroyAtZeroCondition = true,
                    tags = "cangetwet,medicine",
                    useAction = (body, item) =>
                    {
                        if (body == null || item == null) return;
                        // Lowers toxic exposure by 40, floored at 0. Exposure 25 becomes 0 and
                        // exposure 70 becomes 30. Sickness drops by 8 with the same floor.
                        body.GetStatus<ToxicPoisonStatus>().Exposure = Mathf.Max(
                            0f,
                            body.GetStatus<ToxicPoisonStatus>().Exposure - 40f
                        );
                        body.sicknessAmount = Mathf.Max(0f, body.sicknessAmount - 8f);
                        item.condition--;
                        Sound.Play("goo", body.transform.position);
                    }
                },
                Load("images.ToxicCaverns.items.toxicpoultice.png"));
            ItemRegistry.Register(
                "wrapvinebandage",
                new CustomItemInfo
                {
                    fullName = "Wrapvine Bandage",
                    description = "A more refined tonguewrap. This should be very good for stopping external bleeding.",
                    category = "medical",
                    weight = 1.0f,
                    value = 16,
                    decayMinutes = 60f,
                    usable = false,
                    usableOnLimb = true,
                    destroyAtZeroCondition = true,
                    combineable = true,
                    scaleWeightWithCondition = true,
                    tags = "dressing,medicine",
                    rec = new Recognition(10),
                    qualities = new List<CraftingQuality> { new CraftingQuality("dressing") },
                    useLimbAction = (limb, item) =>
                    {
                        // Returns without effect when there is no minigame host. Otherwise the
                        // bandage work happens only when the minigame calls back with its
                        // normalAngle result.
                        if (limb == null || item == null || MinigameBase.main == null) return;

                        MinigameBase.main.StartMinigame(new BandageMinigame(normalAngle =>
                        {
                            // Every effect scales with quality = normalAngle / 12. For normalAngle
                            // 6 (quality 0.5), the item loses 0.5 condition, skin healing gains
                            // 35, muscle health gains 12.5 (clamped to 0–100), bandage slowing
                            // gains 36, pain drops 50, and the bone and dislocation timers drop 5
                            // each.
                            float quality = normalAngle / 12f;
                            item.condition -= quality;
                            limb.skinHealAmount += quality * 70f;
                            limb.muscleHealth = Mathf.Clamp(limb.muscleHealth + quality * 25f, 0f, 100f);
                            limb.bandageSlowAmount += quality * 72f;
                            limb.pain -= quality * 100f;
                            limb.boneHealTimer -= quality * 10f;
                            limb.dislocationTimer -= quality * 10f;
                        }, new Color(0.25f, 0.9f, 0.35f), limb), item);
                        // The green wrap sprite is attached as soon as the minigame starts, before
                        // its callback has run.
                        limb.CreateTemporarySprite(
                            Resources.Load<Sprite>("Special/bandageWrap"),
                            0f,
                            new Color(0.25f, 0.9f, 0.35f),
                            true,
                            1000f);
                    }
                },
                Load("images.ToxicCaverns.items.wrapvinebandage.png"));
            ItemRegistry.Register(
                "sporefilter",
                new CustomItemInfo
                {
                    fullName = "Spore Filter",
                    description = "A mesh film that allows airs through. And aerosols, not so much.",
                    category = "nospawn",
                    weight = 0.2f,
                    value = 6,
                    rec = new Recognition(10),
                    combineable = true
                },
                Load("images.ToxicCaverns.items.sporefilter.png"));
            ItemRegistry.Register(
                "slimemeal",
                new CustomItemInfo
                {
                    fullName = "Slimemeal",
                    description = "You can't say it's the most appetising thing you've considered eating, but it does have some definitive nutritional value. Stretchy food!",
                    category = "food",
                    weight = 0.7f,
                    value = 11,
                    usable = true,
                    usableWithLMB = true,
                    destroyAtZeroCondition = true,
                    decayMinutes = 15f,
                    scaleWeightWithCondition = true,
                    tags = "cangetwet",
                    useAction = (body, item) =>
                    {
                        if (body == null || item == null) return;
                        // One bite gives 15 meat food, 2 drink and 5 sickness, and costs 0.5
                        // condition. An item crafted at condition 1 therefore lasts two bites.
                        body.Eat(15f, 0f, Body.FoodType.meat);
                        body.Drink(2f);
                        body.sicknessAmount += 5f;
                        item.condition -= 0.5f;
                        Sound.Play("eatFlesh", body.transform.position);
                    }
                },
                Load("images.ToxicCaverns.items.slimemeal.png"));
            ItemRegistry.Register("pulselantern", new CustomItemInfo
            {
                fullName = "Pulse Lantern",
                description = "What better then to harness the power of the toxic alien crystal by putting it into a container and have it light your way?",
                category = "utility",
                weight = 1.35f,
                value = 28,
                decayMinutes = 120f,
                scaleWeightWithCondition = false,
                combineable = false,
                rec = new Recognition(11),
                tags = "belttool",
                Light = new LightProperties
                {
                    Intensity = 2.4f,
                    Color = new Color(0.15f, 1f, 0.25f),
                    FalloffIntensity = 0.45f,
                    PointLightInnerRadius = 6f,
                    PointLightOuterRadius = 24f
                }
            }, Load("images.ToxicCaverns.items.pulselantern.png"));
            ItemRegistry.Register(
                "tonguewrap",
                new CustomItemInfo
                {
                    fullName = "Tonguewrap",
                    description = "It's clingy, sticks to your skin, and holds well. Should work as an exceptional makeshift bandage.",
                    category = "medical",
                    weight = 0.8f,
                    value = 4,
                    decayMinutes = 10f,
                    combineable = true,
                    usable = false,
                    usableOnLimb = true,
                    destroyAtZeroCondition = true,
                    tags = "cangetwet,medicine",
                    rec = new Recognition(7),
                    Bandage = new BandageProperties
                    {
                        Effectiveness = 2.5f,
                        SkinHealAmount = 8f,
                        BandageSlowAmount = 7f,
                        PainReduction = 0f,
                        BoneHealTimerReduction = 0f,
                        DislocationTimerReduction = 0f,
                        WrapSpritePath = "Special/musharmwrap",
                        WrapSpriteColor = Color.white
                    }
                },
                Load("images.ToxicCaverns.items.tonguewrap.png"));
            ItemRegistry.Register(
                "bugrepellantmush",
                new CustomItemInfo
                {
                    fullName = "Bug Repellent Mush",
                    description = "A foul-smelling mush that keeps cave ticks far away. This seems useful.",
                    category = "medical",
                    weight = 0.5f,
                    value = 8,
                    rec = new Recognition(10),
                    DropPool = DropPool.TraderCommon,
                    combineable = false,
                    usable = true,
                    usableWithLMB = true,
                    destroyAtZeroCondition = true,
                    decayMinutes = 44f,
                    tags = "cangetwet,medicine",
                    useAction = (body, item) =>
                    {
                        if (body == null || item == null) return;
                        // Each use costs a whole condition point and adds 20 dirtiness, clamped to
                        // 0–100.
                        item.condition--;
                        body.dirtyness = Mathf.Clamp(body.dirtyness + 20f, 0f, 100f);
                        // Assigns rather than adds, so a second dose resets the repellent to 360
                        // instead of extending it.
                        body.GetStatus<BugRepellentStatus>().Remaining = 360f;
                        Sound.Play("goo", body.transform.position);
                    }
                },
                Load("images.ToxicCaverns.items.bugrepellantmush.png"));
            // Antivenom removes venom when used on a limb. Drinking it only adds septic shock and
            // sickness.
            LiquidRegistry.Register("homeopathicantivenom", new CustomLiquidInfo
            {
                name = "Homeopathic Antivenom",
                description = "A handmade, plant-based antivenom substitute. It's nearly as effective as the original, though your immune cells might not have the highest opinions of it.",
                color = new Color(0.28f, 0.52f, 0.12f),
                valuePerLiter = 30f,
                unobtainable = true,
                healthUsable = true,
                injectable = true,
                injectionSickness = 0.5f,
                onHealthUse = (amount, limb) =>
                {
                    if (limb == null || limb.body == null) return;
                    // For 50 units, the multiplier is 1, so venomTotal moves at most 16 toward 0
                    // and septic shock rises by 4 (clamped to 0–100). Negative amounts count as 0.
                    float multiplier = Mathf.Max(0f, amount) * 0.02f;
                    limb.body.venomTotal = Mathf.MoveTowards(limb.body.venomTotal, 0f, multiplier * 16f);
                    limb.body.septicShock = Mathf.Clamp(limb.body.septicShock + multiplier * 4f, 0f, 100f);
                },
                onDrink = (amount, body) =>
                {
                    if (body == null) return;
                    // Drinking 50 units adds 4 septic shock and 2 sickness and has no effect on
                    // venom.
                    body.septicShock = Mathf.Clamp(body.septicShock + Mathf.Max(0f, amount) * 0.08f, 0f, 100f);
                    body.sicknessAmount += Mathf.Max(0f, amount) * 0.04f;
                }
            });
            LiquidRegistry.Register("toxicacid", new CustomLiquidInfo
            {
                name = "Toxic Acid",
                description = "It's toxic, and it's acid. You probably want to avoid touching it, if possible.",
                color = new Color(0.25f, 0.95f, 0.25f),
                unobtainable = true,
                healthUsable = true,
                injectable = true,
                onHealthUse = (amount, limb) =>
                {
                    // For 10 units the multiplier is 0.1: skin and muscle each lose 5, the bone
                    // heal timer drops 0.5, pain rises 12, venomTotal moves up to 1.6 toward 100,
                    // and septic shock rises 0.4.
                    float multiplier = amount * 0.01f;
                    limb.skinHealth -= multiplier * 50f;
                    limb.muscleHealth -= multiplier * 50f;
                    limb.boneHealTimer -= multiplier * 5f;
                    limb.pain += multiplier * 120f;
                    limb.body.venomTotal = Mathf.MoveTowards(limb.body.venomTotal, 100f, multiplier * 16f);
                    limb.body.septicShock = Mathf.Clamp(limb.body.septicShock + multiplier * 4f, 0f, 100f);
                },
                onDrink = (amount, body) =>
                {
                    // Drinking applies an immediate burn, then starts a timed drain. Internal
                    // exposure goes through ToxicPoisonStatus.AddInternalExposure with the raw
                    // amount.
                    float multiplier = amount * 0.01f;
                    body.happiness -= amount * 0.1f;
                    ToxicPoisonStatus.AddInternalExposure(body, amount);
                    body.septicShock = Mathf.Clamp(
                        body.septicShock + Mathf.Max(0f, amount) * 0.08f,
                        0f,
                        100f);
                    body.sicknessAmount += multiplier * 80f;
                    // The immediate burn hits limb index 2. For 50 units (multiplier 0.5), that
                    // limb gains 150 pain and loses 50 skin and 50 muscle health, and sickness
                    // rises 40.
                    body.limbs[2].pain += multiplier * 300f;
                    body.limbs[2].skinHealth -= multiplier * 100f;
                    body.limbs[2].muscleHealth -= multiplier * 100f;

                    // The repeating drain is passed a duration of 300 × multiplier, so 50 units
                    // gives 150. Limb 1's pain rises only while it is below 50, which caps that
                    // part of the drain.
                    CoUtils.instance.DoTimedOp("toxicacidAHHHHH", () =>
                    {
                        body.thirst -= 0.2f;
                        body.limbs[0].skinHealth -= 0.1f;
                        body.limbs[1].muscleHealth -= 0.225f;
                        if (body.limbs[1].pain < 50f)
                            body.limbs[1].pain += 1.5f;
                        body.sicknessAmount += 0.3f;
                    }, 300f * multiplier);
                },
                onInject = (amount, limb) =>
                {
                    // Injection mirrors drinking, but the immediate burn lands on the injected
                    // limb instead of limb index 2. The lingering drain still hits limbs 0 and 1
                    // of the body.
                    if (limb == null || limb.body == null) return;
                    float multiplier = amount * 0.01f;
                    limb.body.happiness -= amount * 0.1f;
                    ToxicPoisonStatus.AddInternalExposure(limb.body, amount);
                    limb.body.septicShock = Mathf.Clamp(
                        limb.body.septicShock + Mathf.Max(0f, amount) * 0.08f,
                        0f,
                        100f);
                    limb.body.sicknessAmount += multiplier * 80f;
                    limb.pain += multiplier * 300f;
                    limb.skinHealth -= multiplier * 100f;
                    limb.muscleHealth -= multiplier * 100f;

                    CoUtils.instance.DoTimedOp("toxicacidinsideAHHHHH", () =>
                    {
                        limb.body.thirst -= 0.2f;
                        limb.body.limbs[0].skinHealth -= 0.1f;
                        limb.body.limbs[1].muscleHealth -= 0.225f;
                        if (limb.body.limbs[1].pain < 50f)
                            limb.body.limbs[1].pain += 1.5f;
                        limb.body.sicknessAmount += 0.3f;
                    }, 300f * multiplier);
                }
            });

            // Spawn amount and spawn layers are zero. In this file, acid enters a world only
            // through GenerateLiquids and PaintWastePipeAcid. MaxFloodFill 48 matches the 48
            // passed to PlaceLiquids for acid.
            CustomLiquidTileInfo toxicAcidTile = new CustomLiquidTileInfo
            {
                SpawnAmount = 0f,
                LiquidId = "toxicacid",
                FillLiquidId = "toxicacid",
                SpawnLayers = 0,
                MaxFloodFill = 48,
                SicknessPerSecond = 0f
            };
            LiquidTileRegistry.Register("toxicacid", toxicAcidTile);
            // Gives the acid the magma-style liquid visuals, using the embedded texture path
            // shown.
            LiquidVisuals.UseMagmaArt(
                "toxicacid",
                toxicAcidTile,
                "images.Viscerae.fx.toxicacidtexture.png");
        }

        /// <summary>
        /// Registration order does not affect placement here. Each helper except RegisterSlimebush
        /// and the strider returns quietly if its sprite failed to load, leaving that id
        /// unregistered. Later spawn passes then skip it through IsRegistered or TryGetDefinition.
        /// </summary>
        internal static void RegisterBuildings()
        {
            RegisterToxicPinkBloom();
            RegisterSlimebush();
            RegisterGringlevine();
            RegisterEmbrashardCluster();
            RegisterLumivine();
            RegisterTonguebush();
            RegisterPulseCrystalNode();
            RegisterElderWallStrider();
            // Both grass sets are registered for LayerNumber with toxic spores as their drop and
            // the shared blade offset. ToxicGrassCulling.Populate places them during
            // PlaceEntities.
            ToxicGrassCulling.RegisterVariants(
                "greenslimegrass",
                "Green Slime Grass",
                greenSlimeGrassSprites,
                17f,
                LayerNumber,
                "toxicspore",
                ToxicGrassCulling.BladeOffset);
            ToxicGrassCulling.RegisterVariants(
                "toxicgrass",
                "Toxic Grass",
                toxicGrassSprites,
                17f,
                LayerNumber,
                "toxicspore",
                ToxicGrassCulling.BladeOffset);
        }

        /// <summary>
        /// Each RecipeItem is one ingredient entry. An id listed twice, such as the two agaranichor
        /// entries, appears as two separate entries. Entries with destroyItem = false are tool or
        /// station qualities that the recipe leaves in place.
        /// </summary>
        internal static void RegisterRecipes()
        {
            RecipeRegistry.Register(new Recipe
            {
                INT = 7,
                category = Recipes.RecipeCategory.Refinery,
                result = new RecipeResult
                {
                    id = "biochem",
                    isLiquid = true,
                    resultCondition = 40f
                },
                items = new List<RecipeItem>
                {
                    new RecipeItem(0f) { specific = true, specificId = "gringlevinebulb" },
                    new RecipeItem(20f) { specific = true, specificId = "toxicacid", isLiquid = true }
                }
            });
            // The first of two recipes for bug repellent mush. The second, registered next, uses
            // biochem, sap and a venom gland instead of plant matter.
            RecipeRegistry.Register(new Recipe
            {
                INT = 11,
                category = Recipes.RecipeCategory.Medical,
                result = new RecipeResult
                {
                    id = "bugrepellantmush",
                    resultCondition = 1f
                },
                items = new List<RecipeItem>
                {
                    new RecipeItem(0f) { specific = true, specificId = "agaranichor" },
                    new RecipeItem(0f) { quality = new CraftingQuality("hammering", 2f), destroyItem = false },
                    new RecipeItem(0f) { specific = true, specificId = "agaranichor" },
                    new RecipeItem(0f) { specific = true, specificId = "slimechunk" },
                    new RecipeItem(0f) { quality = new CraftingQuality("water", 100f), isLiquid = true }
                }
            });
            RecipeRegistry.Register(new Recipe
            {
                INT = 11,
                category = Recipes.RecipeCategory.Medical,
                result = new RecipeResult
                {
                    id = "bugrepellantmush",
                    resultCondition = 1f
                },
                items = new List<RecipeItem>
                {
                    new RecipeItem(30f) { specific = true, specificId = "biochem", isLiquid = true },
                    new RecipeItem(300f) { specific = true, specificId = "sap", isLiquid = true },
                    new RecipeItem(0f) { specific = true, specificId = "venomgland" }
                }
            });
            RecipeRegistry.Register(new Recipe
            {
                INT = 10,
                category = Recipes.RecipeCategory.Medical,
                result = new RecipeResult
                {
                    id = "homeopathicantivenom",
                    isLiquid = true,
                    resultCondition = 100f
                },
                items = new List<RecipeItem>
                {
                    new RecipeItem(0f) { specific = true, specificId = "venomgland" },
                    new RecipeItem(0f) { specific = true, specificId = "venomgland" },
                    new RecipeItem(0f) { specific = true, specificId = "algaegreen" }
                }
            });
            RecipeRegistry.Register(new Recipe
            {
                INT = 13,
                category = Recipes.RecipeCategory.Refinery,
                result = new RecipeResult
                {
                    id = "pulsecore",
                    resultCondition = 1f
                },
                items = new List<RecipeItem>
                {
                    new RecipeItem(0f) { specific = true, specificId = "pulsecrystal" },
                    new RecipeItem(0f) { specific = true, specificId = "radioactiveore" },
                    new RecipeItem(0f) { specific = true, specificId = "glaucosaltcrystal" }
                }
            });
            RecipeRegistry.Register(new Recipe
            {
                INT = 10,
                category = Recipes.RecipeCategory.Utility,
                result = new RecipeResult { id = "bioluminescentgel", resultCondition = 1f },
                items = new List<RecipeItem>
                {
                    new RecipeItem(0f) { specific = true, specificId = "gringlevinebulb" },
                    new RecipeItem(0f) { specific = true, specificId = "algaegreen" },
                    new RecipeItem(0f) { specific = true, specificId = "toxicore" },
                    new RecipeItem(0f) { specific = true, specificId = "glowplantfruit" }
                }
            });
            RecipeRegistry.Register(new Recipe
            {
                INT = 9,
                category = Recipes.RecipeCategory.Medical,
                result = new RecipeResult
                {
                    id = "toxicpoultice",
                    resultCondition = 1f
                },
                items = new List<RecipeItem>
                {
                    new RecipeItem(0f) { specific = true, specificId = "toxicspore" },
                    new RecipeItem(0f) { specific = true, specificId = "algaegreen" },
                    new RecipeItem(50f) { specific = true, specificId = "biochem", isLiquid = true }
                }
            });
            RecipeRegistry.Register(new Recipe
            {
                INT = 8,
                category = Recipes.RecipeCategory.Refinery,
                result = new RecipeResult
                {
                    id = "sporefilter",
                    resultCondition = 1f
                },
                items = new List<RecipeItem>
                {
                    new RecipeItem(0f) { specific = true, specificId = "toxicfiber" },
                    new RecipeItem(0f) { specific = true, specificId = "agaranichor" },
                    new RecipeItem(0f) { specific = true, specificId = "algaegreen" },
                    new RecipeItem(0f) { specific = true, specificId = "algaegreen" }
                }
            });
            RecipeRegistry.Register(new Recipe
            {
                INT = 9,
                category = Recipes.RecipeCategory.Medical,
                result = new RecipeResult
                {
                    id = "wrapvinebandage",
                    resultCondition = 1f
                },
                items = new List<RecipeItem>
                {
                    new RecipeItem(0.7f) { quality = new CraftingQuality("dressing") },
                    new RecipeItem(0.7f) { specific = true, specificId = "tonguewrap" },
                    new RecipeItem(0f) { specific = true, specificId = "slimechunk" }
                }
            });
            RecipeRegistry.Register(new Recipe
            {
                INT = 14,
                category = Recipes.RecipeCategory.Utility,
                result = new RecipeResult
                {
                    id = "pulselantern",
                    resultCondition = 1f
                },
                items = new List<RecipeItem>
                {
                    new RecipeItem(0f) { specific = true, specificId = "pulsecore" },
                    new RecipeItem(0f) { specific = true, specificId = "flexiglass" },
                    new RecipeItem(0f) { specific = true, specificId = "embrashard" },
                    new RecipeItem(0f) { specific = true, specificId = "embrashard" }
                }
            });
            // Filters 200 acid into 200 water. The spore filter entry has destroyItem false and an
            // argument of 0.2, compared with 0.1 in the lumalgae version further down.
            RecipeRegistry.Register(new Recipe
            {
                INT = 8,
                category = Recipes.RecipeCategory.Refinery,
                result = new RecipeResult { id = "water", isLiquid = true, resultCondition = 200f },
                items = new List<RecipeItem>
                {
                    new RecipeItem(200f) { specific = true, specificId = "toxicacid", isLiquid = true },
                    new RecipeItem(0.2f) { specific = true, specificId = "sporefilter", destroyItem = false }
                }
            });
            RecipeRegistry.Register(new Recipe
            {
                INT = 11,
                category = Recipes.RecipeCategory.Refinery,
                result = new RecipeResult { id = "toxicacid", isLiquid = true, resultCondition = 200f },
                items = new List<RecipeItem>
                {
                    new RecipeItem(0f) { specific = true, specificId = "glaucosaltcrystal" },
                    new RecipeItem(0f) { quality = new CraftingQuality("heatsource"), destroyItem = false },
                    new RecipeItem(0f) { quality = new CraftingQuality("hammering"), destroyItem = false },
                    new RecipeItem(0f) { quality = new CraftingQuality("water", 200f), isLiquid = true }
                }
            });
            RecipeRegistry.Register(new Recipe
            {
                INT = 12,
                category = Recipes.RecipeCategory.Medical,
                result = new RecipeResult { id = "antirad", isLiquid = true, resultCondition = 50f },
                items = new List<RecipeItem>
                {
                    new RecipeItem(0f) { specific = true, specificId = "radioactiveore" },
                    new RecipeItem(0f) { quality = new CraftingQuality("hammering"), destroyItem = false },
                    new RecipeItem(0f) { quality = new CraftingQuality("water", 100f), isLiquid = true },
                    new RecipeItem(0f) { specific = true, specificId = "embrashard" },
                    new RecipeItem(0f) { specific = true, specificId = "embrashard" }
                }
            });
            RecipeRegistry.Register(new Recipe
            {
                INT = 8,
                category = Recipes.RecipeCategory.Food,
                result = new RecipeResult { id = "slimemeal", resultCondition = 1f },
                items = new List<RecipeItem>
                {
                    new RecipeItem(0f) { specific = true, specificId = "slimechunk" },
                    new RecipeItem(0f) { specific = true, specificId = "slimechunk" },
                    new RecipeItem(0f) { specific = true, specificId = "slimechunk" },
                    new RecipeItem(0f) { specific = true, specificId = "gringlevinebulb" },
                    new RecipeItem(0f) { quality = new CraftingQuality("heatsource"), destroyItem = false }
                }
            });
            RecipeRegistry.Register(new Recipe
            {
                INT = 12,
                category = Recipes.RecipeCategory.Medical,
                result = new RecipeResult { id = "saline", isLiquid = true, resultCondition = 200f },
                items = new List<RecipeItem>
                {
                    new RecipeItem(0f) { specific = true, specificId = "glaucosaltcrystal" },
                    new RecipeItem(0f) { quality = new CraftingQuality("water", 250f), isLiquid = true },
                    new RecipeItem(0f) { quality = new CraftingQuality("heatsource"), destroyItem = false }
                }
            });
            RecipeRegistry.Register(new Recipe
            {
                INT = 11,
                category = Recipes.RecipeCategory.Refinery,
                result = new RecipeResult { id = "emissivecrystalshard", resultCondition = 1f },
                items = new List<RecipeItem>
                {
                    new RecipeItem(0f) { specific = true, specificId = "embrashard" },
                    new RecipeItem(0f) { specific = true, specificId = "embrashard" },
                    new RecipeItem(0f) { specific = true, specificId = "pulsecrystal" },
                    new RecipeItem(0f) { quality = new CraftingQuality("hammering", 3f), destroyItem = false },
                    new RecipeItem(30f) { specific = true, specificId = "biochem", isLiquid = true },
                    new RecipeItem(0f) { specific = true, specificId = "bioluminescentgel" }
                }
            });
            // Same water result as the acid filter but from lumalgae, with a lower INT of 6 and
            // 0.1 on the filter entry.
            RecipeRegistry.Register(new Recipe
            {
                INT = 6,
                category = Recipes.RecipeCategory.Refinery,
                result = new RecipeResult { id = "water", isLiquid = true, resultCondition = 200f },
                items = new List<RecipeItem>
                {
                    new RecipeItem(200f) { specific = true, specificId = "lumalgae", isLiquid = true },
                    new RecipeItem(0.1f) { specific = true, specificId = "sporefilter", destroyItem = false }
                }
            });
            RecipeRegistry.Register(new Recipe
            {
                INT = 6,
                category = Recipes.RecipeCategory.Refinery,
                result = new RecipeResult { id = "string", resultCondition = 1f, amount = 3 },
                items = new List<RecipeItem>
                {
                    new RecipeItem(100f) { specific = true, specificId = "toxicacid", isLiquid = true },
                    new RecipeItem(0f) { specific = true, specificId = "toxicfiber" },
                    new RecipeItem(0f) { specific = true, specificId = "glaucosaltcrystal" }
                }
            });
        }

        /// <summary>
        /// Single test used by every generation and runtime entry point. All of them return early
        /// for worlds that route elsewhere.
        /// </summary>
        internal static bool IsLayer(WorldGeneration world)
        {
            return LayerRouting.Is(world, LayerRouting.Biome.Toxic);
        }

        /// <summary>
        /// True only when this world is the toxic layer and the route stop before it was the
        /// vanilla biome at depth 4. Every jungle step (transition, roots, liquids, entities)
        /// checks this first.
        /// </summary>
        private static bool HasJungleEntrance(WorldGeneration world)
        {
            return IsLayer(world) && LayerRouting.Previous.Biome == LayerRouting.Biome.Vanilla
                                  && LayerRouting.Previous.Depth == 4;
        }

        /// <summary>
        /// Runs once per generated world of this layer. Title and parallax background are set up
        /// before the tile check, so a world whose tiles failed to register still gets them. The
        /// carving loop writes only solid cells and never clears any.
        /// </summary>
        internal static void GenerateTerrain(WorldGeneration world)
        {
            if (!IsLayer(world)) return;
            LoadTitle(world);
            CreateBackground(world);
            // All nine tile families must have exactly five variants in their first map. If any
            // registration failed, the method stops here and leaves the world's blocks untouched.
            if (!HasTilemaps(toxicSoilTiles) || !HasTilemaps(toxicStoneTiles) ||
                !HasTilemaps(toxicGlowTiles) || !HasTilemaps(toxicRadTiles) ||
                !HasTilemaps(toxicCrystalTiles) || !HasTilemaps(aegisaltCrystalTiles) ||
                !HasTilemaps(elderstoneTiles) || !HasTilemaps(andesiteTiles) ||
                !HasTilemaps(slimeTiles)) return;
            // Probe write at the origin. If the registry refuses it, generation stops. If the loop
            // below finds the origin to be cave, it skips that cell and the stone written here
            // stays.
            if (!TileRegistry.SetBlockNoUpdate(world, Vector2Int.zero, toxicStoneTiles[0][0])) return;

            int generated = 0;
            // Each noise field gets its own seed from UnityEngine.Random, in this order, so the
            // layout varies per generation. Only caveNoise has its frequency changed inside the
            // loop.
            FastNoiseLite caveNoise = new FastNoiseLite(UnityEngine.Random.Range(0, int.MaxValue));
            caveNoise.SetNoiseType(FastNoiseLite.NoiseType.Value);
            caveNoise.SetFrequency(0.086f);
            caveNoise.SetFractalType(FastNoiseLite.FractalType.FBm);
            caveNoise.SetFractalOctaves(2);
            caveNoise.SetFractalGain(0.49f);
            caveNoise.SetFractalWeightedStrength(2.34f);
            caveNoise.SetDomainWarpType(FastNoiseLite.DomainWarpType.OpenSimplex2);
            caveNoise.SetDomainWarpAmp(22f);
            FastNoiseLite biomeBlend = new FastNoiseLite(UnityEngine.Random.Range(0, int.MaxValue));
            biomeBlend.SetNoiseType(FastNoiseLite.NoiseType.Perlin);
            biomeBlend.SetFrequency(0.006f);
            FastNoiseLite soilPatchNoise = new FastNoiseLite(UnityEngine.Random.Range(0, int.MaxValue));
            soilPatchNoise.SetNoiseType(FastNoiseLite.NoiseType.Cellular);
            soilPatchNoise.SetFrequency(0.02f);
            soilPatchNoise.SetFractalType(FastNoiseLite.FractalType.Ridged);
            soilPatchNoise.SetFractalGain(0.65f);
            FastNoiseLite glowPocketNoise = new FastNoiseLite(UnityEngine.Random.Range(0, int.MaxValue));
            glowPocketNoise.SetFrequency(0.012f);
            glowPocketNoise.SetFractalType(FastNoiseLite.FractalType.PingPong);
            glowPocketNoise.SetFractalGain(0.3f);
            glowPocketNoise.SetDomainWarpType(FastNoiseLite.DomainWarpType.BasicGrid);
            glowPocketNoise.SetDomainWarpAmp(50f);
            FastNoiseLite elderstoneNoise = new FastNoiseLite(UnityEngine.Random.Range(0, int.MaxValue));
            elderstoneNoise.SetNoiseType(FastNoiseLite.NoiseType.Cellular);
            elderstoneNoise.SetFrequency(0.035f);
            elderstoneNoise.SetFractalType(FastNoiseLite.FractalType.FBm);
            elderstoneNoise.SetFractalOctaves(2);
            FastNoiseLite andesiteNoise = new FastNoiseLite(UnityEngine.Random.Range(0, int.MaxValue));
            andesiteNoise.SetNoiseType(FastNoiseLite.NoiseType.Cellular);
            andesiteNoise.SetFrequency(0.018f);
            andesiteNoise.SetCellularDistanceFunction(FastNoiseLite.CellularDistanceFunction.EuclideanSq);
            FastNoiseLite slimeStripNoise = new FastNoiseLite(UnityEngine.Random.Range(0, int.MaxValue));
            slimeStripNoise.SetNoiseType(FastNoiseLite.NoiseType.Perlin);
            slimeStripNoise.SetFrequency(0.026f);
            slimeStripNoise.SetDomainWarpType(FastNoiseLite.DomainWarpType.OpenSimplex2);
            slimeStripNoise.SetDomainWarpAmp(18f);

            for (int x = 0; x < world.width; x++)
            {
                for (int y = 0; y < world.height; y++)
                {
                    Vector2Int position = new Vector2Int(x, y);
                    // biomeBlend returns roughly -1 to 1 at a very low frequency. Cave frequency
                    // therefore drifts slowly between about 0.076 and 0.096, giving wider caves in
                    // some regions and tighter ones in others.
                    caveNoise.SetFrequency(0.086f + biomeBlend.GetNoise(x, y) * 0.01f);
                    // A cell is open when cave noise is at or below -0.1, or when elderstone noise
                    // dips under -0.78. Open cells are skipped entirely.
                    if (caveNoise.GetNoise(x, y) <= -0.1f || elderstoneNoise.GetNoise(x, y) < -0.78f) continue;
                    float soil = soilPatchNoise.GetNoise(x, y);
                    float glow = glowPocketNoise.GetNoise(x, y);
                    // Elderstone reuses glowPocketNoise sampled at coordinates shifted by (731,
                    // -317), so it does not follow the glow pockets at the same cell. The -0.9
                    // threshold keeps it rare.
                    bool elderstone = glowPocketNoise.GetNoise(x + 731, y - 317) < -0.9f;
                    // Priority order is elderstone, then glow (above 0.72), then soil patches
                    // (below -0.15, refined by SoilVariant), then plain stone. A cell with glow
                    // 0.8 and soil -0.5 becomes a glow tile.
                    ushort tile = elderstone ? PickTile(elderstoneTiles) : glow > 0.72f ? PickTile(toxicGlowTiles) :
                        soil < -0.15f ? SoilVariant(andesiteNoise, slimeStripNoise, x, y) : PickTile(toxicStoneTiles);
                    world.SetBlockNoUpdate(position, tile);
                    generated++;
                }
            }
            // Order matters. Jungle blending and roots rework the carved rock first, and rare
            // pockets then overwrite solid cells. Background tiles snapshot the blocks as they
            // stand at that point, and liquids come last, into the finished caves.
            GenerateJungleTransition(world);
            SpawnJungleRoots(world);
            GenerateRarePockets(world);
            CreateBackgroundTiles(world);
            GenerateLiquids(world);
        }

        internal static void LoadTitle(WorldGeneration world)
        {
            if (IsLayer(world)) LayerRouting.ApplyPresentation(world);
        }

        /// <summary>
        /// Lets a definition registered with SpawnLayers 0 be distributed into the current custom
        /// world. Its mask is pointed at the layer for biomeDepth + 1 for the duration of one
        /// distribution, either the registry's own or the supplied callback. Example: biomeDepth 5
        /// gives LayerToMask(6).
        /// </summary>
        internal static void DistributeCustom(
            string id,
            WorldGeneration world,
            Action<WorldGeneration> distribute = null)
        {
            // Does nothing unless the world is a custom layer and the id has a registered
            // definition.
            if (!LayerRouting.IsCustom(world) ||
                !BuildingEntityRegistry.TryGetDefinition(id, out CustomBuildingEntityDefinition definition)) return;

            int originalMask = definition.SpawnLayers;
            try
            {
                definition.SpawnLayers = BuildingEntityRegistry.LayerToMask(world.biomeDepth + 1);
                if (distribute != null)
                {
                    distribute(world);
                    return;
                }
                BuildingEntityRegistry.DistributeInWorld(id, world);
            }
            finally
            {
                // Runs on the early return after the callback and on exceptions too, so the shared
                // definition never keeps the temporary mask.
                definition.SpawnLayers = originalMask;
            }
        }

        /// <summary>
        /// Places everything after terrain exists. Physics2D.SyncTransforms pushes pending
        /// transform changes into the physics scene, so later overlap and raycast tests against
        /// "Ground" see the blocks and structures placed by the previous step.
        /// </summary>
        internal static void PlaceEntities(WorldGeneration world)
        {
            if (!IsLayer(world)) return;
            Physics2D.SyncTransforms();
            // Life pod density is rolled between 0.088 and 0.1 and then divided by 3.
            world.GenerateLifePods(UnityEngine.Random.Range(0.088f, 0.1f) / 3f);
            world.UpdateWorld();
            Physics2D.SyncTransforms();
            PlaceLayerSixStructures(world);
            Physics2D.SyncTransforms();
            ToxicGrassCulling.Populate(world);

            foreach (string id in BuildingIdsList)
                DistributeCustom(id, world);
            // The three hand-placed passes after the generic loop add extra gringlevines,
            // embrashard clusters and lumivines, each against its own air and support rules.
            SpawnGringlevines(world);
            SpawnEmbrashardClusters(world);
            SpawnLumivines(world);
            SpawnElderWallStriders(world);
            DistributeVanillaEntities(world);
            DistributeVanillaTraps(world);
            PlaceJungleEntities(world);
        }

        /// <summary>
        /// Worlds 100 blocks or smaller in either dimension get no structures. Positions stay at
        /// least 50 blocks from every edge. With width 400, x is drawn from 50 to 349.
        /// </summary>
        private static void PlaceLayerSixStructures(WorldGeneration world)
        {
            if (!IsLayer(world) || world.width <= 100u || world.height <= 100u) return;
            int margin = 50;
            // Mathf.Max keeps the random range non-empty. The size check above already makes this
            // hold for every world that reaches this line.
            int maxX = Mathf.Max(margin + 1, (int)world.width - margin);
            int maxY = Mathf.Max(margin + 1, (int)world.height - margin);

            for (int i = 0; i < LayerSixStructures.Length; i++)
            {
                string id = LayerSixStructures[i].id;
                int placed = 0;
                for (int j = 0; j < LayerSixStructures[i].times; j++)
                {
                    Vector2Int blockPosition = new Vector2Int(
                        UnityEngine.Random.Range(margin, maxX),
                        UnityEngine.Random.Range(margin, maxY));
                    Vector2 worldPosition = world.BlockToWorldPos(blockPosition);
                    if (StructureRegistry.Place(id, worldPosition))
                    {
                        // Only the waste pipe gets acid, centred on the same block position the
                        // structure was placed from.
                        if (id == "wastepipe")
                            PaintWastePipeAcid(world, blockPosition);
                        placed++;
                    }
                }
            }
        }

        /// <summary>
        /// Adds toxic acid at each '$' offset from the waste pipe layout, relative to the
        /// structure's centre block. An empty offset list places nothing.
        /// </summary>
        private static void PaintWastePipeAcid(WorldGeneration world, Vector2Int center)
        {
            if (wastePipeAcidOffsets == null)
                wastePipeAcidOffsets = LoadStructureMarkerOffsets(WastePipeStructureResource, '$');

            for (int i = 0; i < wastePipeAcidOffsets.Length; i++)
            {
                Vector2Int position = center + wastePipeAcidOffsets[i];
                LiquidTileRegistry.Place("toxicacid", position);
            }
        }

        /// <summary>
        /// Reads a structure JSON with width, height and a "layers" array. It takes the layer whose
        /// id is "fg" (ignoring case), whose "rows" are strings listed top row first, and returns
        /// every marker cell as an offset from the layout's centre. Any exception or a missing
        /// piece yields an empty array.
        /// </summary>
        private static Vector2Int[] LoadStructureMarkerOffsets(string resourcePath, char marker)
        {
            try
            {
                string json = AssetLoader.LoadEmbeddedText(resourcePath, typeof(ToxicCaverns).Assembly);
                if (string.IsNullOrWhiteSpace(json)) return Array.Empty<Vector2Int>();

                var root = JObject.Parse(json);
                int width = root.Value<int?>("width") ?? 0;
                int height = root.Value<int?>("height") ?? 0;
                var layers = root["layers"] as JArray;
                JObject foreground = null;
                if (layers != null)
                {
                    for (int layerIndex = 0; layerIndex < layers.Count; layerIndex++)
                    {
                        var layer = layers[layerIndex] as JObject;
                        if (layer != null && string.Equals((string)layer["id"], "fg", StringComparison.OrdinalIgnoreCase))
                        {
                            foreground = layer;
                            break;
                        }
                    }
                }
                var rows = foreground?["rows"] as JArray;
                if (width <= 0 || height <= 0 || rows == null) return Array.Empty<Vector2Int>();

                var offsets = new List<Vector2Int>();
                // Rows past height and characters past width are ignored. Short rows simply
                // contribute fewer cells.
                for (int y = 0; y < rows.Count && y < height; y++)
                {
                    string row = rows[y].Value<string>() ?? string.Empty;
                    for (int x = 0; x < row.Length && x < width; x++)
                    {
                        // x is shifted left by width / 2, and y is flipped so the first row is
                        // highest, then shifted down by height / 2. For a 9-by-7 layout, row 0
                        // column 0 gives (-4, 3), and row 6 column 8 gives (4, -3).
                        if (row[x] == marker)
                            offsets.Add(new Vector2Int(x - width / 2, height - 1 - y - height / 2));
                    }
                }
                return offsets.ToArray();
            }
            catch (Exception)
            {
                return Array.Empty<Vector2Int>();
            }
        }

        internal static void PlacePlayerAtTop(WorldGeneration world)
        {
            if (!IsLayer(world)) return;
            LayerSpawn.Place(world);
        }

        /// <summary>
        /// Each prefab is loaded by resource name and skipped on its own if missing. Trap counts
        /// scale with totalTrapRarity, and corpse counts with lootRarityMultiplier.
        /// </summary>
        private static void DistributeVanillaTraps(WorldGeneration world)
        {
            var mine = Resources.Load<GameObject>("gunmine");
            var spikestabber = Resources.Load<GameObject>("spikestabber");
            var sidestabber = Resources.Load<GameObject>("sidestabber");
            var sidestabberFlipped = Resources.Load<GameObject>("sidestabberflip");
            var corpse = Resources.Load<GameObject>("corpse");
            var animalCorpse = Resources.Load<GameObject>("animalcorpse");
            float trapRarity = world.totalTrapRarity;

            if (mine != null)
                world.DistributeEntities(mine, 0.12f * trapRarity, 0.16f * trapRarity, 0.4f, 0f, 0.15f);
            if (spikestabber != null)
                world.DistributeEntities(spikestabber, 0.4f * trapRarity, 0.5f * trapRarity, 0f, 0f, 0f);
            if (sidestabber != null || sidestabberFlipped != null)
                SpawnSideSpikestabbers(
                    world,
                    sidestabber,
                    sidestabberFlipped,
                    spikestabber,
                    0.22f * trapRarity,
                    0.28f * trapRarity
                );

            // Corpses need the candidate cell and both horizontal neighbours to be solid, so they
            // land only on runs of at least three solid blocks.
            WorldGeneration.PlaceCheckDelegate corpsePlacementCheck = (Vector2Int position) =>
                world.GetBlock(position) > 0 &&
                world.GetBlock(position + Vector2Int.left) > 0 &&
                world.GetBlock(position + Vector2Int.right) > 0;
            if (corpse != null)
                world.DistributeEntities(corpse, 1.15f * world.lootRarityMultiplier, 1.3f * world.lootRarityMultiplier, 0f, 0f, 0.2f, false, false, corpsePlacementCheck, false);
            if (animalCorpse != null)
                world.DistributeEntities(animalCorpse, 0.8f * world.lootRarityMultiplier, 0.95f * world.lootRarityMultiplier, 0f, 0f, 0.2f, false, false, corpsePlacementCheck, false);

            // DistributeTrap takes a minimum and maximum per chunk, a y offset, an optional offset
            // deviation and an optional rotation. "caveticks" and "CaveTicks" are loaded as two
            // separate resource names, and each is skipped if it does not load.
            DistributeTrap(world, "overgrowntick", 0.08f, 0.09f, 4.8f);
            DistributeTrap(world, "caveticks", 0.175f, 0.167f, 4.8f);
            DistributeTrap(world, "CaveTicks", 0.175f, 0.167f, 4f, 3f);
            DistributeTrap(world, "cavetick", 0.725f, 0.935f, 0f);
            DistributeTrap(world, "shadecrawler", 0.24f, 0.27f, 2f, 0f, 180f);
            DistributeTrap(world, "wallbiter", 0.05f, 0.06f, 4.8f);
            DistributeTrap(world, "thornbackyoung", 0.12f, 0.13f, 4.8f);
            DistributeTrap(world, "grabberplant", 0.30f, 0.40f, 0f);
            DistributeTrap(world, "coil", 0.20f, 0.30f, 2f);
            DistributeTrap(world, "beartrap", 0.10f, 0.20f, 1f);
            DistributeTrap(world, "jumppad", 0.25f, 0.35f, 0f);

            // Wallflowers depend on backgroundTilemap, which terrain generation created. Turrets
            // raycast against ground, which the SyncTransforms calls in PlaceEntities have already
            // brought up to date.
            SpawnWallflowers(world);
            SpawnWallTurrets(world);
        }

        /// <summary>
        /// Places spike traps on vertical walls by casting sideways from random air points. It
        /// needs at least one of the three prefabs and returns immediately when all are null.
        /// </summary>
        private static void SpawnSideSpikestabbers(
            WorldGeneration world,
            GameObject rightPrefab,
            GameObject leftPrefab,
            GameObject fallbackPrefab,
            float minPerChunk,
            float maxPerChunk)
        {
            if (world == null || (rightPrefab == null && leftPrefab == null && fallbackPrefab == null))
                return;

            // With 10×10 chunks, a rolled rate of 0.25 and trap rarity 1, the count is 25, and up
            // to 24 times that many random points are tried.
            int count = Mathf.RoundToInt((float)world.chunkWidth * world.chunkHeight * UnityEngine.Random.Range(minPerChunk, maxPerChunk));
            int groundMask = LayerMask.GetMask("Ground");
            int spawned = 0;
            int maxAttempts = Mathf.Max(count, count * 24);
            for (int attempt = 0; attempt < maxAttempts && spawned < count; attempt++)
            {
                // Origins are inset 4 units from the sides and bottom and 8 from the top. Points
                // inside ground are rejected.
                Vector2 origin = new Vector2(
                    UnityEngine.Random.Range(-world.halfWidth + 4f, world.halfWidth - 4f),
                    UnityEngine.Random.Range(-world.halfHeight + 4f, world.halfHeight - 8f));
                if (Physics2D.OverlapPoint(origin, groundMask))
                    continue;

                float side = UnityEngine.Random.value > 0.5f ? 1f : -1f;
                Vector2 direction = Vector2.right * side;
                // Looks up to two chunks sideways for a wall. Hits within one unit of the world's
                // edge are rejected.
                RaycastHit2D hit = Physics2D.Raycast(origin, direction, WorldGeneration.CHUNKSIZE * 2f, groundMask);
                if (!hit || Mathf.Abs(hit.point.x) >= world.halfWidth - 1f || Mathf.Abs(hit.point.y) >= world.halfHeight - 1f)
                    continue;

                // A cast to the right uses the right prefab and a cast to the left uses the
                // flipped prefab, each falling back to the plain spikestabber. Rotation is 90° for
                // a right cast and 270° for a left one.
                GameObject prefab = side > 0f ? (rightPrefab ?? fallbackPrefab) : (leftPrefab ?? fallbackPrefab);
                if (prefab == null)
                    continue;
                bool usesMirroredPrefab = prefab != fallbackPrefab;

                GameObject instance = UnityEngine.Object.Instantiate(
                    prefab,
                    hit.point,
                    Quaternion.Euler(0f, 0f, 180f - side * 90f));
                var collider = instance.GetComponent<Collider2D>();
                if (collider != null) collider.isTrigger = true;
                BuildingEntity building = instance.GetComponent<BuildingEntity>();
                if (building != null)
                {
                    // The recorded support block is half a unit past the hit point, inside the
                    // wall. The seating check is hooked to that block's chunk only when the
                    // building requires ground.
                    building.blockPlacedOn = world.WorldToBlockPos(hit.point + direction * 0.5f);
                    if (world.ChunkUpdated != null)
                    {
                        Vector2Int chunk = world.BlockToChunkPos(building.blockPlacedOn);
                        UnityEngine.Events.UnityEvent chunkEvent = world.ChunkUpdated[chunk.x, chunk.y];
                        if (chunkEvent != null && building.requireGround)
                            chunkEvent.AddListener(building.CheckSeating);
                    }
                }
                // Only the plain fallback prefab is mirrored by scale. A dedicated side prefab
                // keeps its own orientation.
                if (!usesMirroredPrefab)
                    instance.transform.localScale = new Vector3(side, 1f, 1f);
                spawned++;
            }
        }

        /// <summary>
        /// Hangs gringlevines from ceilings. It uses the registered definition for name,
        /// description and surface offset, and returns if the definition is missing.
        /// </summary>
        private static void SpawnGringlevines(WorldGeneration world)
        {
            if (!BuildingEntityRegistry.TryGetDefinition("gringlevine", out CustomBuildingEntityDefinition definition) ||
                definition == null)
                return;

            // At least 24. With 8×8 chunks, 64 × 1.8 = 115.2 rounds to 115. Up to 80 times that
            // many attempts are allowed.
            int count = Mathf.Max(24, Mathf.RoundToInt((float)world.chunkWidth * world.chunkHeight * 1.8f));
            int spawned = 0;
            int attempts = 0;
            var used = new HashSet<Vector2Int>();

            while (spawned < count && attempts++ < count * 80)
            {
                Vector2Int blockPosition = new Vector2Int(
                    UnityEngine.Random.Range(2, (int)world.width - 2),
                    UnityEngine.Random.Range(2, (int)world.height - 2));
                // The used set stops a rejected cell from being checked again. A cell qualifies
                // only if it is air with a solid block directly above it.
                if (!used.Add(blockPosition) || world.GetBlock(blockPosition) != 0 ||
                    world.GetBlock(blockPosition + Vector2Int.up) == 0) continue;

                // The spawn point is raised by 0.5 - SurfaceOffset from the block centre so the
                // sprite's top meets the ceiling.
                GameObject instance = BuildingEntityRegistry.Spawn(
                    "gringlevine",
                    world.BlockToWorldPos(blockPosition) + Vector2.up * (0.5f - definition.SurfaceOffset));
                if (instance == null) continue;

                BuildingEntity building = instance.GetComponent<BuildingEntity>();
                if (building != null)
                {
                    // The anchor is the ceiling block. The seating check listens on that block's
                    // chunk event so the vine reacts when the chunk updates.
                    building.blockPlacedOn = blockPosition + Vector2Int.up;
                    building.cantHit = false;
                    building.skipDescriptionSet = true;
                    building.fullName = definition.Name;
                    building.description = definition.Description;
                    building.requireGround = true;
                    if (world.ChunkUpdated != null)
                    {
                        Vector2Int chunk = world.BlockToChunkPos(building.blockPlacedOn);
                        world.ChunkUpdated[chunk.x, chunk.y]?.AddListener(building.CheckSeating);
                    }
                }

                // Half the vines are mirrored horizontally.
                if (UnityEngine.Random.value > 0.5f)
                    instance.transform.localScale = new Vector3(-1f, 1f, 1f);
                spawned++;
            }
        }

        /// <summary>
        /// Attaches embrashard clusters to an air cell's ceiling or side wall. At least 8 are
        /// requested, and 80 attempts per requested cluster are allowed.
        /// </summary>
        private static void SpawnEmbrashardClusters(WorldGeneration world)
        {
            if (world == null || !BuildingEntityRegistry.IsRegistered("embrashardcluster")) return;

            int count = Mathf.Max(8, Mathf.RoundToInt((float)world.chunkWidth * world.chunkHeight * 0.55f));
            int spawned = 0;
            for (int attempt = 0; attempt < count * 80 && spawned < count; attempt++)
            {
                Vector2Int blockPosition = new Vector2Int(
                    UnityEngine.Random.Range(2, (int)world.width - 2),
                    UnityEngine.Random.Range(2, (int)world.height - 2));
                if (world.GetBlock(blockPosition) != 0) continue;

                bool left = world.GetBlock(blockPosition + Vector2Int.left) != 0;
                bool right = world.GetBlock(blockPosition + Vector2Int.right) != 0;
                bool up = world.GetBlock(blockPosition + Vector2Int.up) != 0;
                if (!left && !right && !up) continue;

                // Ceiling beats walls, and a left wall beats a right one. A cell with solid blocks
                // above and to the left gets 180° and anchors upward. With only a right wall it
                // gets 90° and anchors right.
                Quaternion rotation = up ? Quaternion.Euler(0, 0, 180) :
                    Quaternion.Euler(0, 0, left ? -90 : 90);
                GameObject instance = BuildingEntityRegistry.Spawn(
                    "embrashardcluster",
                    world.BlockToWorldPos(blockPosition),
                    rotation);
                if (instance == null) continue;

                BuildingEntity building = instance.GetComponent<BuildingEntity>();
                if (building != null)
                {
                    building.blockPlacedOn = blockPosition + (up ? Vector2Int.up : left ? Vector2Int.left : Vector2Int.right);
                    building.requireGround = true;
                    if (world.ChunkUpdated != null)
                    {
                        Vector2Int chunk = world.BlockToChunkPos(building.blockPlacedOn);
                        world.ChunkUpdated[chunk.x, chunk.y]?.AddListener(building.CheckSeating);
                    }
                }
                spawned++;
            }
        }

        /// <summary>
        /// Places ceiling-hanging lumivines on air cells with a solid block above. At least 5 are
        /// requested, and the anchor is the ceiling block.
        /// </summary>
        private static void SpawnLumivines(WorldGeneration world)
        {
            if (world == null || !BuildingEntityRegistry.IsRegistered("lumivine")) return;

            int count = Mathf.Max(5, Mathf.RoundToInt((float)world.chunkWidth * world.chunkHeight * 0.4f));
            int spawned = 0;
            for (int attempt = 0; attempt < count * 80 && spawned < count; attempt++)
            {
                Vector2Int blockPosition = new Vector2Int(
                    UnityEngine.Random.Range(2, (int)world.width - 2),
                    UnityEngine.Random.Range(2, (int)world.height - 2));
                if (world.GetBlock(blockPosition) != 0 || world.GetBlock(blockPosition + Vector2Int.up) == 0) continue;

                GameObject instance = BuildingEntityRegistry.Spawn(
                    "lumivine",
                    world.BlockToWorldPos(blockPosition));
                if (instance == null) continue;
                BuildingEntity building = instance.GetComponent<BuildingEntity>();
                if (building != null)
                {
                    building.blockPlacedOn = blockPosition + Vector2Int.up;
                    building.requireGround = true;
                    if (world.ChunkUpdated != null)
                    {
                        Vector2Int chunk = world.BlockToChunkPos(building.blockPlacedOn);
                        world.ChunkUpdated[chunk.x, chunk.y]?.AddListener(building.CheckSeating);
                    }
                }
                spawned++;
            }
        }

        /// <summary>
        /// Tops the scene up to StriderSpawnCount striders, counting ones that already exist. It
        /// returns at once when the cap is met.
        /// </summary>
        private static void SpawnElderWallStriders(WorldGeneration world)
        {
            if (world == null || !BuildingEntityRegistry.IsRegistered("elderwallstrider")) return;
            if (UnityEngine.Object.FindObjectsOfType<ElderWallStriderBehaviour>().Length >= StriderSpawnCount)
                return;

            // The exclusion centre is the player's position when known. Otherwise it is a point 3
            // units below the top centre of the world.
            Vector2 exclusionCentre = PlayerCamera.main != null && PlayerCamera.main.body != null
                ? (Vector2)PlayerCamera.main.body.transform.position
                : new Vector2(0f, world.halfHeight - 3f);
            int spawned = UnityEngine.Object.FindObjectsOfType<ElderWallStriderBehaviour>().Length;
            var placedPositions = new List<Vector2>();
            const float minStriderDistance = 24f;
            const int maxAttempts = 360;
            for (int attempt = 0; attempt < maxAttempts && spawned < StriderSpawnCount; attempt++)
            {
                // Candidates are inset 30 units from the sides, 80 from the bottom and 100 from
                // the top.
                Vector2 position = new Vector2(
                    UnityEngine.Random.Range(-(int)world.halfWidth + 30, (int)world.halfWidth - 30),
                    UnityEngine.Random.Range(-(int)world.halfHeight + 80, (int)world.halfHeight - 100));
                if (Vector2.Distance(position, exclusionCentre) < StriderSpawnExclusion) continue;
                bool tooClose = false;
                // Spacing is checked only against striders placed during this call, not against
                // ones that already existed.
                for (int i = 0; i < placedPositions.Count; i++)
                {
                    if (!(Vector2.Distance(position, placedPositions[i]) < minStriderDistance)) continue;
                    tooClose = true;
                    break;
                }
                if (tooClose) continue;

                Vector2Int blockPosition = world.WorldToBlockPos(position);
                // The strider needs two stacked air cells: its own and the one above.
                if (world.GetBlock(blockPosition) != 0 ||
                    world.GetBlock(blockPosition + Vector2Int.up) != 0) continue;

                GameObject instance = BuildingEntityRegistry.Spawn("elderwallstrider", position);
                if (instance == null) continue;
                placedPositions.Add(position);
                spawned++;
            }
        }

        /// <summary>
        /// Loads a prefab by name and spreads it with both per-chunk rates multiplied by
        /// totalTrapRarity. A prefab that fails to load is skipped.
        /// </summary>
        private static void DistributeTrap(
            WorldGeneration world,
            string resource,
            float minPerChunk,
            float maxPerChunk,
            float yOffset,
            float yOffsetDeviation = 0f,
            float randomRotation = 0f)
        {
            var prefab = Resources.Load<GameObject>(resource);
            if (prefab == null) return;
            // Arguments reach DistributeEntities in the order yOffset, randomRotation,
            // yOffsetDeviation.
            world.DistributeEntities(
                prefab,
                minPerChunk * world.totalTrapRarity,
                maxPerChunk * world.totalTrapRarity,
                yOffset,
                randomRotation,
                yOffsetDeviation);
        }

        /// <summary>
        /// Spreads wallflowers over background tiles at 6 to 7 per chunk, with up to eight attempts
        /// each. Cells without a background tile are skipped.
        /// </summary>
        private static void SpawnWallflowers(WorldGeneration world)
        {
            var prefab = Resources.Load<GameObject>("wallflower");
            if (world == null || prefab == null || backgroundTilemap == null) return;

            int count = Mathf.RoundToInt((float)world.chunkWidth * world.chunkHeight * UnityEngine.Random.Range(6f, 7f));
            int spawned = 0;
            for (int attempt = 0; attempt < count * 8 && spawned < count; attempt++)
            {
                Vector2Int block = new Vector2Int(UnityEngine.Random.Range(0, (int)world.width), UnityEngine.Random.Range(0, (int)world.height));
                // Block coordinates are shifted by half the world size to reach tilemap cells, the
                // same offset CreateBackgroundTiles used when placing them.
                TileBase tile = backgroundTilemap.GetTile(new Vector3Int(block.x - (int)world.halfWidth, block.y - (int)world.halfHeight, 0));
                if (tile == null) continue;

                GameObject instance = UnityEngine.Object.Instantiate(
                    prefab,
                    world.BlockToWorldPos(block),
                    Quaternion.Euler(0f, 0f, UnityEngine.Random.value * 360f));
                // -8400 is above the background tilemap's -8500, so within a shared sorting layer
                // the flowers draw over the tiles.
                foreach (SpriteRenderer renderer in instance.GetComponentsInChildren<SpriteRenderer>(true))
                    renderer.sortingOrder = -8400;
                spawned++;
            }
        }

        /// <summary>
        /// Each iteration is one attempt. A sideways raycast that finds no wall is not retried, so
        /// the computed count is a maximum.
        /// </summary>
        private static void SpawnWallTurrets(WorldGeneration world)
        {
            var prefab = Resources.Load<GameObject>("turret");
            if (world == null || prefab == null) return;

            int count = Mathf.RoundToInt((float)world.chunkWidth * world.chunkHeight * 0.16f * world.totalTrapRarity);
            int groundMask = LayerMask.GetMask("Ground");
            // Turret origins stay at least 5 units below the player, and no higher than the top of
            // the world when there is no player.
            float playerY = PlayerCamera.main != null && PlayerCamera.main.body != null
                ? PlayerCamera.main.body.transform.position.y - 5f
                : world.halfHeight;
            int maximumY = Mathf.Min((int)world.halfHeight, Mathf.FloorToInt(playerY));
            // If the cap would leave no valid range, for example with the player at the very
            // bottom, the full world height is used instead.
            if (maximumY <= -(int)world.halfHeight)
                maximumY = (int)world.halfHeight;

            for (int i = 0; i < count; i++)
            {
                Vector2 origin = new Vector2(
                    UnityEngine.Random.Range(-(int)world.halfWidth, (int)world.halfWidth),
                    UnityEngine.Random.Range(-(int)world.halfHeight, maximumY));
                float side = UnityEngine.Random.value < 0.5f ? -1f : 1f;
                // Casts one chunk left or right. On a hit, the turret sits one unit back from the
                // wall toward the origin, and its x scale is set to -side.
                RaycastHit2D hit = Physics2D.Raycast(origin, Vector2.right * side, WorldGeneration.CHUNKSIZE, groundMask);
                if (!hit.collider) continue;

                GameObject instance = UnityEngine.Object.Instantiate(prefab, hit.point + Vector2.left * side, Quaternion.identity);
                instance.transform.localScale = new Vector2(-side, 1f);
            }
        }

        /// <summary>
        /// Rewrites the action of the existing "skiplayer" console command so it moves along this
        /// mod's layer route. It does nothing if the command is absent.
        /// </summary>
        internal static void ReplaceSkipLayerCommand()
        {
            Command command = ConsoleScript.SearchExact("skiplayer");
            if (command == null) return;

            command.action = args =>
            {
                WorldGeneration world = WorldGeneration.world;
                if (world == null) throw new Exception("No world is loaded. Try starting a game?");

                // With no argument the target is the next route stop. A second argument must parse
                // as an integer; otherwise the command throws with an error message.
                int depth = LayerRouting.NextStop(world);
                if (args.Length > 1 && !int.TryParse(args[1], out depth))
                    throw new Exception($"\"{args[1]}\" is not a valid integer value! (0, 1, 5, etc)");

                LayerRouting.Skip(world, depth);
            };
            RefreshSkipLayerAutofill(command);
        }

        /// <summary>
        /// Rebuilds the first-argument autofill for "skiplayer" from the current route.
        /// </summary>
        internal static void RefreshSkipLayerAutofill(Command command = null)
        {
            WorldGeneration world = WorldGeneration.world;
            command = command ?? ConsoleScript.SearchExact("skiplayer");
            if (world == null || command == null) return;

            List<LayerRouting.Location> stops = LayerRouting.RouteStops(world);
            var values = new List<string>(stops.Count);
            // Entries use the route index, and stops with blank titles are skipped without
            // renumbering. Titles "A", "", "B\nC" give "0 - A" and "2 - B C".
            for (int i = 0; i < stops.Count; i++)
            {
                string title = LayerRouting.Title(stops[i]);
                if (string.IsNullOrWhiteSpace(title)) continue;
                values.Add($"{i} - {title.Replace('\n', ' ')}");
            }

            command.argAutofill = command.argAutofill ?? new Dictionary<int, List<string>>();
            command.argAutofill[0] = values;
        }

        private static CustomTileDefinition Tile(
            string name,
            Sprite sprite,
            float health,
            ItemDrop[] drops = null,
            float toxicity = GroundTileToxicity,
            Body.SleepQuality sleepQuality = Body.SleepQuality.Bad)
        {
            // The hit sound is chosen by display name: "Toxic Soil" gives "dirt", "Toxic Slime"
            // and "Toxic Growth" give "gore2", and every other name gives "stone". Renaming a tile
            // changes its sound.
            return new CustomTileDefinition
            {
                Name = name,
                Sprite = sprite,
                Health = health,
                HitSound = name == "Toxic Soil" ? "dirt" : name == "Toxic Slime" || name == "Toxic Growth" ? "gore2" : "stone",
                SleepQuality = sleepQuality,
                Toxicity = toxicity,
                SpawnLayers = 0,
                GenerationStyle = TileGenerationStyle.Simplex,
                Drops = drops
            };
        }

        /// <summary>
        /// Registers one tile per sprite under ids such as "toxicsoilm0v3" (map 0, variant 3) and
        /// returns the indices by map and variant. Any bad map or failed registration returns an
        /// empty array. Variants registered before the failure stay in the registry.
        /// </summary>
        private static ushort[][] RegisterTileVariants(
            string id,
            string name,
            Sprite[][] spriteMaps,
            float health,
            ItemDrop[] drops = null,
            float toxicity = GroundTileToxicity,
            Body.SleepQuality sleepQuality = Body.SleepQuality.Bad)
        {
            if (spriteMaps == null || spriteMaps.Length == 0)
                return Array.Empty<ushort[]>();

            ushort[][] result = new ushort[spriteMaps.Length][];
            for (int map = 0; map < spriteMaps.Length; map++)
            {
                Sprite[] variants = spriteMaps[map];
                // Each map must hold exactly five non-null sprites; the result arrays and
                // PickTile's range both assume five.
                if (variants == null || variants.Length != 5 ||
                    Array.Exists(variants, sprite => sprite == null))
                    return Array.Empty<ushort[]>();

                ushort[] indices = result[map] = new ushort[5];
                for (int variant = 0; variant < variants.Length; variant++)
                {
                    string internalName = TileRegistry.Register(
                        id + "m" + map + "v" + variant,
                        Tile(name, variants[variant], health, drops, toxicity, sleepQuality));
                    // Both an empty internal name and a failed index lookup abort the whole
                    // family.
                    if (string.IsNullOrEmpty(internalName) ||
                        !TileRegistry.TryGetIndex(internalName, out indices[variant]))
                        return Array.Empty<ushort[]>();
                }
            }
            return result;
        }

        /// <summary>
        /// Uses only map 0 and picks one of its five variants uniformly, since the int Range
        /// excludes 5.
        /// </summary>
        private static ushort PickTile(ushort[][] maps)
        {
            return maps[0][UnityEngine.Random.Range(0, 5)];
        }

        /// <summary>
        /// Fills soil-patch cells. Andesite wins where its cellular noise exceeds 0.2. Otherwise
        /// slime appears where the Perlin value is within 0.075 of zero, which traces thin winding
        /// strips along the noise's zero crossings. Everything else becomes toxic soil.
        /// </summary>
        private static ushort SoilVariant(
            FastNoiseLite andesiteNoise,
            FastNoiseLite slimeStripNoise,
            int x,
            int y)
        {
            if (andesiteNoise.GetNoise(x, y) > 0.2f) return PickTile(andesiteTiles);
            return Mathf.Abs(slimeStripNoise.GetNoise(x, y)) < 0.075f
                ? PickTile(slimeTiles) : PickTile(toxicSoilTiles);
        }

        /// <summary>
        /// True when there is at least one map and every map holds exactly five indices.
        /// </summary>
        private static bool HasTilemaps(ushort[][] maps)
        {
            return maps != null && maps.Length != 0 && Array.TrueForAll(maps, variants =>
                variants != null && variants.Length == 5);
        }

        /// <summary>
        /// Restricts a light to the "Back" and "Default" sorting layers by writing Light2D's
        /// private field. If neither layer exists, it applies to all layers. A null light or a
        /// missing field leaves the light unchanged.
        /// </summary>
        internal static void ApplyTerrainLightLayers(Light2D light)
        {
            if (light == null || LightSortingLayersField == null) return;
            var sortingLayers = new List<int>();
            foreach (SortingLayer layer in SortingLayer.layers)
            {
                if (layer.name == "Back" || layer.name == "Default")
                    sortingLayers.Add(layer.id);
            }
            if (sortingLayers.Count == 0)
            {
                foreach (SortingLayer layer in SortingLayer.layers)
                    sortingLayers.Add(layer.id);
            }
            LightSortingLayersField.SetValue(light, sortingLayers.ToArray());
        }

        /// <summary>
        /// Maps a stage onto the three sprites. Stage 0 or below shows the first sprite, and stage
        /// 4 or above shows the third.
        /// </summary>
        internal static Sprite GetPoisonMoodleSprite(int stage)
        {
            if (poisonMoodleSprites == null || poisonMoodleSprites.Length < 3) return null;
            return poisonMoodleSprites[Mathf.Clamp(stage, 1, 3) - 1];
        }

        internal static Sprite GetTickRepelMoodleSprite()
        {
            return tickRepelMoodle;
        }

        internal static Sprite GetBioluminescentGelMoodleSprite()
        {
            return bioluminescentGelMoodle;
        }

        /// <summary>
        /// The glow component removes itself when its timer runs out, so its presence alone shows
        /// the gel is active.
        /// </summary>
        internal static bool IsBioluminescentGelActive(Body body)
        {
            return body != null && body.GetComponent<BioluminescentGelGlow>() != null;
        }

        /// <summary>
        /// Called with a frame's deltaTime. Each intact limb whose block holds toxic acid takes
        /// pain and skin, muscle and wearable damage scaled down by armor. Then the body's contact
        /// state and exposure are updated.
        /// </summary>
        internal static void ApplyAcidLimbDamage(Body body, float deltaTime, bool localPlayer)
        {
            if (body == null || body.brainHealth <= 0f || deltaTime <= 0f||
                WorldGeneration.world == null || FluidManager.main == null || body.limbs == null) return;
            // Nothing happens if the acid liquid tile has no world byte.
            if (!LiquidTileRegistry.TryGetWorldByte("toxicacid", out byte toxicAcid)) return;

            bool contact = false;
            foreach (Limb limb in body.limbs)
            {
                if (limb == null || limb.dismembered) continue;
                Vector2Int position = WorldGeneration.world.WorldToBlockPos(limb.transform.position);
                if (FluidManager.main.GetLiquid(position.x, position.y) != toxicAcid) continue;

                contact = true;
                // Armor reduction below 1 is raised to 1, so armor can only lessen the damage.
                float resistance = Mathf.Max(1f, limb.GetArmorReduction());
                limb.DamageWearables(deltaTime * 0.08f);
                // Pain rises at 20 per second but never past 50 from this source. With pain 49.8
                // and a 0.02 s frame, the increase is min(0.4, 0.2) = 0.2.
                float damage = Mathf.Min(deltaTime * 20f / resistance, Mathf.Max(0f, 50f - limb.pain));
                limb.pain += damage;
                limb.skinHealth -= deltaTime * 6f / resistance;
                limb.muscleHealth -= deltaTime * 1.1f / resistance;
                body.eyePanicTime = 0.2f;
            }

            var toxicPoison = body.GetStatus<ToxicPoisonStatus>();
            if (!contact)
            {
                // A far-past touch time makes the next contact count as a fresh touch, so it
                // triggers the scream and scald sound at once. Resetting ContactSeconds restarts
                // the exposure curve.
                toxicPoison.LastToxicWasteTouchTime = -1000f;
                toxicPoison.ContactSeconds = 0f;
                return;
            }

            // The touch time is refreshed on every contact frame, so continuous immersion plays
            // the sound only when contact begins or resumes after a gap longer than 0.25 seconds.
            if (localPlayer && Time.time - toxicPoison.LastToxicWasteTouchTime > 0.25f)
            {
                if (body.talker != null && body.talker.FinishedTalking())
                    body.Scream();
                Sound.Play("Scald", body.transform.position);
            }
            body.radiationSickness += deltaTime * 0.10f;
            body.sicknessAmount += deltaTime * 0.08f;
            toxicPoison.ContactSeconds += deltaTime;
            // Exposure grows at 12 per second times the contact scale, clamped to 0–100. At two
            // seconds of contact the scale is 1, so a 0.1 s frame adds 1.2.
            toxicPoison.Exposure = Mathf.Clamp(
                toxicPoison.Exposure + deltaTime * 12f * TouchExposureScale(toxicPoison.ContactSeconds),
                0f,
                100f);
            toxicPoison.LastToxicWasteTouchTime = Time.time;
        }

        /// <summary>
        /// The first half second counts at a tenth of the rate, then full rate until five seconds.
        /// After that the rate falls linearly to 0.1 at thirty seconds: 17.5 s gives 0.55.
        /// </summary>
        private static float TouchExposureScale(float contactSeconds)
        {
            if (contactSeconds < 0.5f) return 0.1f;
            if (contactSeconds < 5f) return 1f;
            float t = Mathf.Clamp01((contactSeconds - 5f) / (30f - 5f));
            return Mathf.Lerp(1f, 0.1f, t);
        }

        /// <summary>
        /// Places acid with the same 48 limit as its tile definition, if its world byte resolves,
        /// then liquid byte 2. The jungle band gets its own liquids through PlaceJungleLiquids.
        /// </summary>
        private static void GenerateLiquids(WorldGeneration world)
        {
            if (world == null || FluidManager.main == null) return;
            float generated = 0f;
            if (LiquidTileRegistry.TryGetWorldByte("toxicacid", out byte toxicAcid))
            {
                world.PlaceLiquids(50f, toxicAcid, 48);
                generated += world.chunkWidth * world.chunkHeight * 50f;
            }
            world.PlaceLiquids(6f, 2, 32);
            generated += world.chunkWidth * world.chunkHeight * 6f;
            PlaceJungleLiquids(world);
        }

        /// <summary>
        /// Blends the top JungleTransitionRows rows into jungle blocks. Only solid cells are
        /// replaced. Replacement grows more likely closer to the top edge, where rows run highest
        /// in y.
        /// </summary>
        private static void GenerateJungleTransition(WorldGeneration world)
        {
            if (!HasJungleEntrance(world) || world.height <= JungleTransitionRows) return;
            int transitionStart = (int)world.height - JungleTransitionRows;
            var biome = new FastNoiseLite(UnityEngine.Random.Range(0, int.MaxValue));
            biome.SetNoiseType(FastNoiseLite.NoiseType.Perlin);
            biome.SetFrequency(0.02f);
            var clumps = new FastNoiseLite(UnityEngine.Random.Range(0, int.MaxValue));
            clumps.SetNoiseType(FastNoiseLite.NoiseType.Cellular);
            clumps.SetFrequency(0.015f);

            for (int x = 0; x < world.width; x++)
            {
                for (int y = transitionStart; y < world.height; y++)
                {
                    Vector2Int position = new Vector2Int(x, y);
                    if (world.GetBlock(position) == 0) continue;

                    // rowsFromBoundary is 1 on the top row. Divided by JungleTransitionRows it
                    // gives the base factor, and Perlin noise then shifts it by up to ±0.3.
                    int rowsFromBoundary = (int)world.height - y;
                    float baseFactor = Mathf.InverseLerp(0f, JungleTransitionRows, rowsFromBoundary);
                    float noiseOffset = biome.GetNoise(x, y) * 0.3f;
                    float factor = Mathf.Clamp01(baseFactor + noiseOffset);
                    // Cells with a factor of 0.9 or more are left alone, and below that the chance
                    // is two thirds of (1 - factor). Fifteen rows down with zero noise gives
                    // factor 0.097 and a chance of about 0.60; a hundred rows down gives about
                    // 0.23.
                    if (factor >= 0.9f) continue;

                    float replacementChance = (2f / 3f) * (1f - factor);
                    if (UnityEngine.Random.value > replacementChance) continue;
                    float clumpValue = clumps.GetNoise(x, y);
                    ushort replacement;
                    // Cellular noise groups replacements into clumps. Below -0.1 gives soil, below
                    // 0.2 dirt, below 0.5 the dirt variant, and anything higher stone.
                    if (clumpValue < -0.1f)
                        replacement = JungleSoil;
                    else if (clumpValue < 0.2f)
                        replacement = JungleDirt;
                    else if (clumpValue < 0.5f)
                        replacement = JungleDirtVariant;
                    else
                        replacement = JungleStone;
                    world.SetBlockNoUpdate(position, replacement);
                }
            }
        }

        /// <summary>
        /// Grows 4 to 7 trunk roots down from the top row, at least 50 blocks from either side,
        /// then scatters leaf blobs around where each root ends.
        /// </summary>
        private static void SpawnJungleRoots(WorldGeneration world)
        {
            if (!HasJungleEntrance(world) || world.width <= 100u || world.height <= 100u) return;
            int rootCount = UnityEngine.Random.Range(4, 8);
            for (int i = 0; i < rootCount; i++)
            {
                var root = new Vector2Int(
                    UnityEngine.Random.Range(50, (int)world.width - 50),
                    (int)world.height - 1);
                // A root is 20 to 44 segments long and 2 to 5 blocks wide at first.
                int length = UnityEngine.Random.Range(20, 45);
                int width = UnityEngine.Random.Range(2, 6);

                for (int segment = 0; segment < length; segment++)
                {
                    // Each segment has a 17% chance of width changing by one and a 50% chance of
                    // drifting one column. Width is held to 1–8, and x is clamped so the whole
                    // width stays inside the world.
                    if (UnityEngine.Random.value < 0.17f) width += UnityEngine.Random.value < 0.5f ? 1 : -1;
                    if (UnityEngine.Random.value < 0.5f) root.x += UnityEngine.Random.value < 0.5f ? 1 : -1;
                    width = Mathf.Clamp(width, 1, 8);
                    root.x = Mathf.Clamp(root.x, 1, (int)world.width - width - 1);
                    for (int offset = 0; offset < width; offset++)
                    {
                        var position = new Vector2Int(root.x + offset, root.y);
                        if (position.x < 0 || position.x >= world.width ||
                            position.y < 0 || position.y >= world.height) continue;
                        // Wider roots get a hollow core that is cleared and filled with fluid byte
                        // 4. Widths 3, 4 and 6 clear one middle column; widths 5 and 7 clear two,
                        // because (width + 1) / 2 then differs from width / 2.
                        if (width > 2 && (offset == width / 2 || (width > 3 && offset == (width + 1) / 2)))
                        {
                            world.SetBlockNoUpdate(position, 0);
                            if (FluidManager.main != null)
                                FluidManager.main.fluid[position.x, position.y] = 4;
                            continue;
                        }
                        world.SetBlockNoUpdate(position, TreeTrunk);
                    }
                    // A root descends on 95% of segments and never goes below row 0.
                    if (UnityEngine.Random.value < 0.95f && root.y > 0) root.y--;
                }

                // 6 to 11 leaf circles of radius 3 to 5 are placed within about eight columns and
                // five rows of the root's final position.
                int blobCount = UnityEngine.Random.Range(6, 12);
                for (int blob = 0; blob < blobCount; blob++)
                {
                    int radius = UnityEngine.Random.Range(3, 6);
                    int horizontal = root.x + UnityEngine.Random.Range(-8, 8);
                    int verticalOffset = UnityEngine.Random.Range(-5, 5);
                    int vertical = root.y - verticalOffset;
                    Vector2 worldPosition = world.BlockToWorldPos(new Vector2Int(horizontal, vertical));
                    world.GenerateBlockCircle(
                        worldPosition + Vector2.up * radius,
                        radius,
                        TreeLeaves,
                        0.85f,
                        0.4f,
                        false,
                        true,
                        false);
                }
            }
        }

        /// <summary>
        /// Starts water fills (byte 1, limit 64) and sap fills (byte 2, limit 32) at random cells
        /// in the transition band. Counts are 8 and 3 per chunk.
        /// </summary>
        private static void PlaceJungleLiquids(WorldGeneration world)
        {
            if (!HasJungleEntrance(world) || FluidManager.main == null || world.height <= JungleTransitionRows) return;
            int transitionStart = (int)world.height - JungleTransitionRows;
            int water = Mathf.RoundToInt(world.chunkWidth * world.chunkHeight * 8f);
            for (int i = 0; i < water; i++)
            {
                int x = UnityEngine.Random.Range(0, (int)world.width);
                int y = UnityEngine.Random.Range(transitionStart, (int)world.height);
                FluidManager.main.StartFill(new Vector2Int(x, y), 1, 64);
            }

            int sap = Mathf.RoundToInt(world.chunkWidth * world.chunkHeight * 3f);
            for (int i = 0; i < sap; i++)
            {
                int x = UnityEngine.Random.Range(0, (int)world.width);
                int y = UnityEngine.Random.Range(transitionStart, (int)world.height);
                FluidManager.main.StartFill(new Vector2Int(x, y), 2, 32);
            }
        }

        /// <summary>
        /// Converts the transition band into world y, from its lowest row to two rows below the
        /// top, and spreads vanilla jungle plants and features inside it. pop is scaled by
        /// totalLootRarity and bananaPlant by totalTrapRarity.
        /// </summary>
        private static void PlaceJungleEntities(WorldGeneration world)
        {
            if (!HasJungleEntrance(world) || world.height <= JungleTransitionRows) return;
            float yStart = world.BlockToWorldPos(new Vector2Int(0, (int)world.height - JungleTransitionRows)).y;
            float yEnd = world.BlockToWorldPos(new Vector2Int(0, (int)world.height - 2)).y;

            var glowPlant = Resources.Load<GameObject>("glowplant");
            var stonePlant = Resources.Load<GameObject>("stoneplant");
            var ceilingRye = Resources.Load<GameObject>("ceilingrye");
            var geotree = Resources.Load<GameObject>("geotree");
            var browncap = Resources.Load<GameObject>("browncap");
            var hydreed = Resources.Load<GameObject>("hydreed");
            var leadbush = Resources.Load<GameObject>("leadbush");
            var pop = Resources.Load<GameObject>("pop");
            var bananaPlant = Resources.Load<GameObject>("bananaplant");
            var geyser = Resources.Load<GameObject>("geyser");

            DistributeInYRange(world, glowPlant, 0.015f, 0.02f, 1.25f, true, yStart, yEnd);
            DistributeInYRange(world, stonePlant, 0.025f, 0.03f, 1.9f, true, yStart, yEnd);
            DistributeInYRange(world, ceilingRye, 0.04f, 0.05f, 1f, false, yStart, yEnd, Vector2.up, BuildingPlacementType.Ceiling);
            DistributeInYRange(world, geotree, 0.025f, 0.03f, 3f, true, yStart, yEnd);
            DistributeInYRange(world, browncap, 0.025f, 0.03f, 3f, true, yStart, yEnd);
            DistributeInYRange(world, hydreed, 0.035f, 0.04f, 2.6f, true, yStart, yEnd);
            DistributeInYRange(world, leadbush, 0.06f, 0.07f, 0.6f, true, yStart, yEnd);
            DistributeInYRange(world, pop,
                0.05f * world.totalLootRarity,
                0.06f * world.totalLootRarity,
                2f,
                true,
                yStart,
                yEnd);
            DistributeInYRange(world, bananaPlant,
                0.09f * world.totalTrapRarity,
                0.1f * world.totalTrapRarity,
                0.4f,
                true,
                yStart,
                yEnd);
            DistributeInYRange(world, geyser, 0.03f, 0.035f, 0f, false, yStart, yEnd);
            SpawnJungleSandVines(world, yStart, yEnd);
        }

        /// <summary>
        /// Places count prefabs on solid blocks within a world-y band. Each needs an air cell on
        /// its outward side: up for ground, down for ceiling, and dir or left for walls. Attempts
        /// stop at 20 per requested item.
        /// </summary>
        internal static void DistributeInYRange(
            WorldGeneration world,
            GameObject prefab,
            float minPerChunk,
            float maxPerChunk,
            float yOffset,
            bool randomFlip,
            float minY,
            float maxY,
            Vector2 dir = default,
            BuildingPlacementType placement = BuildingPlacementType.Ground)
        {
            if (prefab == null || world == null) return;
            int count = Mathf.RoundToInt(world.chunkWidth * world.chunkHeight * UnityEngine.Random.Range(minPerChunk, maxPerChunk));
            if (count <= 0) return;
            // Wall placement uses dir only when it has length near 1. A zero or tiny dir falls
            // back to left.
            Vector2 outwardDirection = placement switch
            {
                BuildingPlacementType.Ceiling => Vector2.down,
                BuildingPlacementType.Wall => dir.sqrMagnitude >= 0.5f ? dir.normalized : Vector2.left,
                _ => Vector2.up
            };
            Vector2Int spawnDirection = new Vector2Int(
                Mathf.RoundToInt(outwardDirection.x),
                Mathf.RoundToInt(outwardDirection.y));
            // World y is turned into a block row by adding halfHeight and kept within 1 to height
            // - 2. The upper row is at least one above the lower, so the random range is never
            // empty.
            int minYBlock = Mathf.Clamp((int)(minY + world.halfHeight), 1, (int)world.height - 2);
            int maxYBlock = Mathf.Clamp((int)(maxY + world.halfHeight), minYBlock + 1, (int)world.height - 2);

            int spawned = 0;
            int attempts = 0;
            int maximumAttempts = count * 20;
            while (spawned < count && attempts < maximumAttempts)
            {
                attempts++;
                Vector2Int block = new Vector2Int(
                    UnityEngine.Random.Range(1, (int)world.width - 1),
                    UnityEngine.Random.Range(minYBlock, maxYBlock + 1));
                if (world.GetBlock(block) == 0) continue;

                Vector2Int placementBlock = block + spawnDirection;
                if (world.GetBlock(placementBlock) != 0) continue;

                // The prefab sits yOffset + 0.5 units out from the block centre along the outward
                // direction.
                Vector2 position = world.BlockToWorldPos(block) + outwardDirection * (yOffset + 0.5f);
                Quaternion rotation = randomFlip && UnityEngine.Random.value > 0.5f ? Quaternion.Euler(0f, 180f, 0f) : Quaternion.identity;
                // Any non-zero dir overrides the random flip and turns the object so its up axis
                // points along dir.
                if (dir != default(Vector2))
                    rotation = Quaternion.LookRotation(Vector3.forward, dir);
                BuildingEntity building = UnityEngine.Object.Instantiate(prefab, position, rotation)
                    .GetComponent<BuildingEntity>();
                if (building != null)
                {
                    // The support block is recorded, and the seating check is hooked only for
                    // buildings that require ground.
                    building.blockPlacedOn = block;
                    if (building.requireGround && world.ChunkUpdated != null)
                    {
                        Vector2Int chunk = world.BlockToChunkPos(block);
                        world.ChunkUpdated[chunk.x, chunk.y]?.AddListener(building.CheckSeating);
                    }
                }
                spawned++;
            }
        }

        /// <summary>
        /// Hangs climbable sand vines in the jungle band. It is reached only through
        /// PlaceJungleEntities, which checks the jungle entrance first.
        /// </summary>
        private static void SpawnJungleSandVines(WorldGeneration world, float minY, float maxY)
        {
            if (world == null || world.height <= JungleTransitionRows) return;
            int count = Mathf.RoundToInt(world.chunkWidth * world.chunkHeight * UnityEngine.Random.Range(0.075f, 0.125f));
            int groundMask = LayerMask.GetMask("Ground");
            for (int i = 0; i < count; i++)
            {
                float x = UnityEngine.Random.Range(-world.halfWidth + 2f, world.halfWidth - 2f);
                float y = UnityEngine.Random.Range(minY, maxY);
                Vector2 origin = new Vector2(x, y);
                if (Physics2D.OverlapPoint(origin, groundMask)) continue;
                RaycastHit2D ceiling = Physics2D.Raycast(origin, Vector2.up, WorldGeneration.CHUNKSIZE * 2f, groundMask);
                RaycastHit2D floor = Physics2D.Raycast(origin, Vector2.down, WorldGeneration.CHUNKSIZE * 2f, groundMask);
                // A vine needs both a ceiling and a floor within two chunks. It is skipped if its
                // floor lies within 5 units of the world's bottom.
                if (!ceiling || !floor || floor.point.y < -world.halfHeight + 5f) continue;

                // The hook goes on the block just under the ceiling hit, and the rope is centred
                // halfway between hook and floor.
                Vector2Int blockPosition = world.WorldToBlockPos(ceiling.point - Vector2.up * 0.5f);
                Color color = Color.Lerp(Color.gray, Color.white, UnityEngine.Random.value);
                GameObject hook = UnityEngine.Object.Instantiate(
                    Resources.Load<GameObject>("Special/sandvinehook"),
                    world.BlockToWorldPos(blockPosition), Quaternion.identity);
                GameObject rope = UnityEngine.Object.Instantiate(
                    Resources.Load<GameObject>("Special/sandvinerope"),
                    (world.BlockToWorldPos(blockPosition) + floor.point) * 0.5f, Quaternion.identity);
                SpriteRenderer ropeRenderer = rope.GetComponent<SpriteRenderer>();
                if (ropeRenderer != null)
                {
                    ropeRenderer.size = new Vector2(2.5f, Mathf.Abs(world.BlockToWorldPos(blockPosition).y - floor.point.y));
                    ropeRenderer.color = color;
                    ropeRenderer.flipX = UnityEngine.Random.value > 0.5f;
                }
                SpriteRenderer hookRenderer = hook.GetComponent<SpriteRenderer>();
                if (hookRenderer != null)
                {
                    hookRenderer.color = color;
                    hookRenderer.flipX = UnityEngine.Random.value > 0.5f;
                }
                // One random horizontal scale is applied to both hook and rope. Thinner vines get
                // a faster downward velocity, (1 - scale) × 16, so scale 0.25 gives 12.
                float scale = UnityEngine.Random.Range(0.15f, 1f);
                hook.transform.localScale = new Vector3(scale, 1f, 1f);
                rope.transform.localScale = new Vector3(scale, 1f, 1f);
                Climbable climbable = rope.GetComponent<Climbable>();
                if (climbable != null)
                {
                    // The climb path runs from the floor hit to the ceiling hit.
                    climbable.points.Add(floor.point);
                    climbable.points.Add(ceiling.point);
                    climbable.downwardsVelocity = (1f - scale) * 16f;
                }
            }
        }

        /// <summary>
        /// Seeds rare deposits after the main carving. Radioactive ore clusters each get a green
        /// point light; then come crystal rock clusters, aegisalt circles, vanilla ilmenite and
        /// pulse crystal circles. All the tile families involved must be registered first.
        /// </summary>
        private static void GenerateRarePockets(WorldGeneration world)
        {
            if (!HasTilemaps(toxicRadTiles) || !HasTilemaps(toxicCrystalTiles) ||
                !HasTilemaps(aegisaltCrystalTiles) || !HasTilemaps(pulseTiles)) return;
            radioactivePockets.Clear();
            // Several counts derive from this one. With 10×10 chunks, radioactive is 40, crystal
            // 55, aegisalt 13, ilmenite 35 and pulse 10, each with its own minimum.
            int radioactiveClusters = Mathf.Max(12, Mathf.RoundToInt((float)world.chunkWidth * world.chunkHeight * 0.4f));
            // All ore lights are parented to one object under the world grid, so removing the grid
            // removes them too.
            var glowRoot = new GameObject("Toxic Radioactive Ore Glow");
            glowRoot.transform.SetParent(world.worldGrid.transform, false);
            for (int i = 0; i < radioactiveClusters; i++)
            {
                Vector2 position = new Vector2(
                    UnityEngine.Random.Range(-(int)world.halfWidth + 12, (int)world.halfWidth - 12),
                    UnityEngine.Random.Range(-(int)world.halfHeight + 12, (int)world.halfHeight - 28));
                Vector2Int anchor = world.WorldToBlockPos(position);
                // Clusters are 1 or 2 blocks wide in a horizontal run, and only cells that are
                // already solid are converted. Air inside a cluster stays air.
                int width = UnityEngine.Random.Range(1, 3);
                for (int offset = 0; offset < width; offset++)
                {
                    Vector2Int target = anchor + new Vector2Int(offset, 0);
                    if (world.GetBlock(target) > 0)
                        world.SetBlockNoUpdate(target, PickTile(toxicRadTiles));
                }

                // The anchor is recorded and lit even when no block around it was converted, and
                // ApplyRadiation treats every recorded anchor as a source.
                radioactivePockets.Add(anchor);
                var lightObject = new GameObject("Radioactive Ore Glow");
                lightObject.transform.SetParent(glowRoot.transform, false);
                lightObject.transform.position = world.BlockToWorldPos(anchor);
                Light2D light = lightObject.AddComponent<Light2D>();
                light.lightType = Light2D.LightType.Point;
                light.color = new Color(0.20f, 1f, 0.30f, 1f);
                light.intensity = 0.35f;
                light.pointLightOuterRadius = 4.5f;
                light.pointLightInnerRadius = 0.5f;
            }

            int crystalClusters = Mathf.Max(12, Mathf.RoundToInt((float)world.chunkWidth * world.chunkHeight * 0.55f));
            for (int i = 0; i < crystalClusters; i++)
            {
                Vector2Int anchor = new Vector2Int(
                    UnityEngine.Random.Range(1, (int)world.width - 1),
                    UnityEngine.Random.Range(1, (int)world.height - 1));
                int width = UnityEngine.Random.Range(1, 3);
                for (int offset = 0; offset < width; offset++)
                {
                    Vector2Int target = anchor + new Vector2Int(offset, 0);
                    if (world.GetBlock(target) > 0)
                        world.SetBlockNoUpdate(target, PickTile(toxicCrystalTiles));
                }
            }

            int aegisaltVeins = Mathf.Max(6, radioactiveClusters / 3);
            for (int i = 0; i < aegisaltVeins; i++)
            {
                Vector2 position = new Vector2(
                    UnityEngine.Random.Range(-(int)world.halfWidth + 8, (int)world.halfWidth - 8),
                    UnityEngine.Random.Range(-(int)world.halfHeight + 8, (int)world.halfHeight - 28));
                // A whole circle uses a single variant, because PickTile is called once per
                // circle.
                world.GenerateBlockCircle(
                    position,
                    UnityEngine.Random.Range(3, 7),
                    PickTile(aegisaltCrystalTiles),
                    0.82f,
                    0.14f,
                    false,
                    false,
                    false);
            }

            int ilmenitePockets = Mathf.Max(12, Mathf.RoundToInt((float)world.chunkWidth * world.chunkHeight * 0.35f));
            for (int i = 0; i < ilmenitePockets; i++)
            {
                Vector2Int anchor = new Vector2Int(
                    UnityEngine.Random.Range(1, (int)world.width - 1),
                    UnityEngine.Random.Range(1, (int)world.height - 1));
                int width = UnityEngine.Random.Range(1, 3);
                for (int offset = 0; offset < width; offset++)
                {
                    Vector2Int target = anchor + new Vector2Int(offset, 0);
                    if (world.GetBlock(target) > 0)
                        world.SetBlockNoUpdate(target, VanillaIlmeniteTile);
                }
            }

            int pulseClusters = Mathf.Max(4, radioactiveClusters / 4);
            for (int i = 0; i < pulseClusters; i++)
            {
                Vector2 position = new Vector2(
                    UnityEngine.Random.Range(-(int)world.halfWidth + 8, (int)world.halfWidth - 8),
                    UnityEngine.Random.Range(-(int)world.halfHeight + 8, (int)world.halfHeight - 28));
                world.GenerateBlockCircle(position, UnityEngine.Random.Range(2, 4), PickTile(pulseTiles), 0.72f, 0.2f, false, false, false);
            }
        }

        /// <summary>
        /// Adds radiation from every recorded pocket within 8 units, falling linearly from 0.9 per
        /// second at the centre to 0.05 at the edge. At 4 units the rate is 0.475 per second, and
        /// overlapping pockets add together.
        /// </summary>
        internal static void ApplyRadiation(Body body, float deltaTime)
        {
            if (body == null || deltaTime <= 0f || !IsLayer(WorldGeneration.world)) return;
            Vector3 position = body.transform.position;
            foreach (Vector2Int pocket in radioactivePockets)
            {
                float distance = Vector2.Distance(position, WorldGeneration.world.BlockToWorldPos(pocket));
                if (distance > 8f) continue;
                body.radiationSickness += Mathf.Lerp(0.9f, 0.05f, distance / 8f) * deltaTime;
            }
        }

        /// <summary>
        /// Runs repeatedly with the current world. It captures the world's lighting and fog the
        /// first time it sees a world of this layer and reapplies the layer's fog on every call.
        /// Leaving for another world, or a non-toxic one, writes the captured values back.
        /// </summary>
        internal static void ApplyEnvironment(WorldGeneration world)
        {
            // Restoring turns off forced rain and deactivates the background snow object rather
            // than restoring their earlier states.
            if (tintedWorld != null && (tintedWorld != world || !IsLayer(world)))
            {
                if (tintedWorld.ambientLight != null)
                    tintedWorld.ambientLight.color = previousAmbientColor;
                if (tintedWorld.fogSprite != null)
                    tintedWorld.fogSprite.color = previousFogColor;
                tintedWorld.fogAmount = previousFogAmount;
                tintedWorld.forceRain = false;
                if (PlayerCamera.main != null && PlayerCamera.main.backgroundSnow != null)
                    PlayerCamera.main.backgroundSnow.SetActive(false);
                if (PlayerCamera.main != null && PlayerCamera.main.body != null)
                    PlayerCamera.main.body.snowAmount = previousSnowAmount;
                tintedWorld = null;
            }

            if (!IsLayer(world)) return;
            // Captured only on the first call for a world, so later calls never overwrite the
            // originals with values this method itself set.
            if (tintedWorld != world)
            {
                tintedWorld = world;
                previousAmbientColor = world.ambientLight != null ? world.ambientLight.color : Color.white;
                previousFogColor = world.fogSprite != null ? world.fogSprite.color : Color.white;
                previousFogAmount = world.fogAmount;
                previousSnowAmount = PlayerCamera.main != null && PlayerCamera.main.body != null
                    ? PlayerCamera.main.body.snowAmount : 0f;
                layerFogAmount = UnityEngine.Random.Range(0.4f, 0.6f);
            }
            // Fog strength comes from the per-world roll, and it is also used as the fog sprite's
            // alpha on a light grey tint.
            if (world.fogSprite != null)
            {
                world.fogAmount = layerFogAmount;
                world.fogSprite.color = new Color(0.8f, 0.8f, 0.8f, world.fogAmount);
            }
            world.forceRain = false;
            if (PlayerCamera.main != null && PlayerCamera.main.backgroundSnow != null)
            {
                PlayerCamera.main.backgroundSnow.SetActive(true);
            }
        }

        internal static void ApplyRainTint(WorldGeneration world)
        {
            IsLayer(world);
        }

        /// <summary>
        /// Adds vanilla glow plants, glow mushrooms, reeds and food boxes at fixed per-chunk rates.
        /// Only food boxes scale with totalLootRarity.
        /// </summary>
        private static void DistributeVanillaEntities(WorldGeneration world)
        {
            var glowPlant = Resources.Load<GameObject>("glowplant");
            var glowShroom = Resources.Load<GameObject>("glowshroom");
            var hydreed = Resources.Load<GameObject>("hydreed");
            var foodbox = Resources.Load<GameObject>("foodbox");
            if (glowPlant != null)
                world.DistributeEntities(glowPlant, 1.8f, 2.2f, 1.25f, 10f, 0.25f, false, true, null, false);
            // The glow mushroom call passes Vector2.up as an extra final argument, which the other
            // calls here omit.
            if (glowShroom != null)
                world.DistributeEntities(glowShroom, 0.7f, 0.9f, 1f, 10f, 0.5f, false, true, null, false, Vector2.up);
            if (hydreed != null)
                world.DistributeEntities(hydreed, 0.8f, 1.0f, 2.6f, 6f, 0.4f, false, true, null, false);
            if (foodbox != null)
                world.DistributeEntities(foodbox, 0.3f * world.totalLootRarity, 0.4f * world.totalLootRarity, 3f, 180f, 0f, false, false, null, false);
        }

        /// <summary>
        /// Every definition in these helpers uses SpawnLayers 0. In this file they reach worlds
        /// through DistributeCustom, which swaps the mask temporarily, or through direct Spawn
        /// calls.
        /// </summary>
        private static void RegisterPulseCrystalNode()
        {
            if (pulseCrystalIcon == null) return;
            string id = "pulsecrystalnode";
            var definition = new CustomBuildingEntityDefinition
            {
                Name = "Pulse Crystal Node",
                Description = "A living crystal that pulses with toxic light.",
                Sprite = pulseCrystalIcon,
                Health = 260f,
                HitSoundReferenceId = "crystal",
                Placement = BuildingPlacementType.Wall,
                GenerationStyle = BuildingGenerationStyle.FoliageBlobs,
                RequireGround = true,
                SpawnLayers = 0,
                SpawnMinPerChunk = 0.45f,
                SpawnMaxPerChunk = 0.75f,
                SurfaceOffset = 0.25f,
                UseGlowPlantMaterial = true,
                CopyGlowPlantLayer = true,
                ItemsDropOnDestroy = new[]
                {
                    BuildingEntityRegistry.AddDrop("pulsecrystal", 1f, 0.7f, 1f)
                }
            };
            BuildingEntityRegistry.Register(id, definition);
        }

        /// <summary>
        /// The surface offset is taken from the sprite's width, because the bloom uses wall
        /// placement.
        /// </summary>
        private static void RegisterToxicPinkBloom()
        {
            if (pinkFlower == null) return;
            string id = "toxicpinkbloom";
            var definition = new CustomBuildingEntityDefinition
            {
                Name = "Toxic Pink Bloom",
                Description = "Massive size, vibrant colors, rooting in the toxic soil... ...this plant is harmless?",
                Sprite = pinkFlower,
                Health = 110f,
                HitSoundReferenceId = "plant",
                Placement = BuildingPlacementType.Wall,
                GenerationStyle = BuildingGenerationStyle.FoliageBlobs,
                RequireGround = true,
                SpawnLayers = 0,
                SpawnMinPerChunk = 1.1f,
                SpawnMaxPerChunk = 1.1f,
                SurfaceOffset = SurfaceOffset(pinkFlower, BuildingPlacementType.Wall),
                UseGlowPlantMaterial = true,
                RenderReferenceId = "glowplant",
                RandomFlip = true,
                ItemsDropOnDestroy = new[]
                {
                    BuildingEntityRegistry.AddDrop("agaranichor", 1f, 0.9f, 1f)
                }
            };
            BuildingEntityRegistry.Register(id, definition);
        }

        /// <summary>
        /// Has no null-sprite guard, unlike the other plant helpers. SlimeBushComfort is added to
        /// every instance.
        /// </summary>
        private static void RegisterSlimebush()
        {
            string id = "slimebush";
            var definition = new CustomBuildingEntityDefinition
            {
                Name = "Slime Bush",
                Description = "Moist, squelchy, and bulbous. It feels nice to poke.",
                Sprite = slimeBush,
                Health = 110f,
                HitSoundReferenceId = "plant",
                Placement = BuildingPlacementType.Ground,
                SpawnLayers = 0,
                SpawnMinPerChunk = 1.3f,
                SpawnMaxPerChunk = 1.3f,
                SurfaceOffset = SurfaceOffset(slimeBush, BuildingPlacementType.Ground),
                UseGlowPlantMaterial = true,
                Components = new[] { typeof(SlimeBushComfort) },
                ItemsDropOnDestroy = new[]
                {
                    BuildingEntityRegistry.AddDrop("slimechunk", 1f, 0.7f, 1f),
                    BuildingEntityRegistry.AddDrop("slimechunk", 0.33f, 0.6f, 0.9f),
                    BuildingEntityRegistry.AddDrop("slimechunk", 0.33f, 0.4f, 0.9f)
                }
            };
            BuildingEntityRegistry.Register(id, definition);
        }

        /// <summary>
        /// Uses the first sprite as the definition sprite and returns if the sheet loaded nothing.
        /// Its three extra drops have lower chances (0.3, 0.3, 0.1) after a first drop at 0.7.
        /// </summary>
        private static void RegisterEmbrashardCluster()
        {
            if (FirstSprite(embrashardClusterSprites) == null) return;
            string id = "embrashardcluster";
            var definition = new CustomBuildingEntityDefinition
            {
                Name = "Embrashard Cluster",
                Description = "A green crystal cluster. It's shiny.",
                Sprite = FirstSprite(embrashardClusterSprites),
                Health = 360f,
                HitSoundReferenceId = "crystal",
                Placement = BuildingPlacementType.Wall,
                GenerationStyle = BuildingGenerationStyle.Simplex,
                RequireGround = true,
                SpawnLayers = 0,
                SurfaceOffset = 0.35f,
                UseGlowPlantMaterial = true,
                CopyGlowPlantLayer = true,
                ItemsDropOnDestroy = new[]
                {
                    BuildingEntityRegistry.AddDrop("embrashard", 0.7f, 0.8f, 1f),
                    BuildingEntityRegistry.AddDrop("embrashard", 0.3f, 0.8f, 1f),
                    BuildingEntityRegistry.AddDrop("embrashard", 0.3f, 0.8f, 1f),
                    BuildingEntityRegistry.AddDrop("embrashard", 0.1f, 0.8f, 1f)
                },
                ConfigureInstance = instance =>
                {
                    var renderer = instance != null ? instance.GetComponent<SpriteRenderer>() : null;
                    if (renderer != null && embrashardClusterSprites.Length > 0)
                    {
                        renderer.sprite = embrashardClusterSprites[
                            UnityEngine.Random.Range(0, embrashardClusterSprites.Length)];
                    }

                    if (instance == null) return;
                    // Reuses an existing "Light 2D" child if one is there, so configuring an
                    // instance that already carries the light does not add a second one.
                    var lightObject = instance.transform.Find("Light 2D");
                    if (lightObject == null)
                    {
                        lightObject = new GameObject("Light 2D").transform;
                        lightObject.SetParent(instance.transform, false);
                    }
                    var light = lightObject.gameObject.GetComponent<Light2D>() ?? lightObject.gameObject.AddComponent<Light2D>();
                    light.lightType = Light2D.LightType.Point;
                    light.color = Color.white;
                    light.intensity = 0.8f;
                    light.pointLightInnerRadius = 0.5f;
                    light.pointLightOuterRadius = 3.5f;
                    // White light limited to the terrain sorting layers, with a 3.5-unit outer
                    // radius.
                    ApplyTerrainLightLayers(light);
                }
            };
            BuildingEntityRegistry.Register(id, definition);
        }

        /// <summary>
        /// Ceiling vine whose collider is solid rather than a trigger. Each instance gets a random
        /// sprite from the lumivine sheet.
        /// </summary>
        private static void RegisterLumivine()
        {
            if (FirstSprite(lumivineSprites) == null) return;
            string id = "lumivine";
            var definition = new CustomBuildingEntityDefinition
            {
                Name = "Lumivine",
                Description = "A luminous vine hanging from the ceiling. Seems too fragile to be climbed.",
                Sprite = FirstSprite(lumivineSprites),
                Health = 90f,
                HitSoundReferenceId = "plant",
                Placement = BuildingPlacementType.Ceiling,
                GenerationStyle = BuildingGenerationStyle.Simplex,
                RequireGround = true,
                ColliderIsTrigger = false,
                CopyGlowPlantLayer = true,
                SpawnLayers = 0,
                SpawnMinPerChunk = 0.3f,
                SpawnMaxPerChunk = 0.4f,
                SurfaceOffset = 0.35f,
                UseGlowPlantMaterial = true,
                ItemsDropOnDestroy = new[]
                {
                    BuildingEntityRegistry.AddDrop("toxicfiber", 1f, 0.7f, 1f),
                    BuildingEntityRegistry.AddDrop("toxicfiber", 0.3f, 0.5f, 0.8f)
                },
                ConfigureInstance = instance =>
                {
                    var renderer = instance != null ? instance.GetComponent<SpriteRenderer>() : null;
                    if (renderer != null && lumivineSprites.Length > 0)
                    {
                        renderer.sprite = lumivineSprites[
                            UnityEngine.Random.Range(0, lumivineSprites.Length)];
                    }
                }
            };
            BuildingEntityRegistry.Register(id, definition);
        }

        /// <summary>
        /// Ground plant whose instances show one of the two tongue bush sprites at random.
        /// </summary>
        private static void RegisterTonguebush()
        {
            if (tongueBush == null) return;
            string id = "tonguebush";
            var definition = new CustomBuildingEntityDefinition
            {
                Name = "Tonguebush",
                Description = "The humans back in the labs said you couldn't have any liquor; maybe you can have licker instead.",
                Sprite = tongueBush,
                Health = 110f,
                HitSoundReferenceId = "plant",
                Placement = BuildingPlacementType.Ground,
                SpawnLayers = 0,
                SpawnMinPerChunk = 0.8f,
                SpawnMaxPerChunk = 1.1f,
                SurfaceOffset = SurfaceOffset(tongueBush, BuildingPlacementType.Ground),
                UseGlowPlantMaterial = true,
                ItemsDropOnDestroy = new[]
                {
                    BuildingEntityRegistry.AddDrop("tonguewrap", 1f, 0.5f, 1f),
                    BuildingEntityRegistry.AddDrop("tonguewrap", 0.2f, 0.5f, 1f),
                    BuildingEntityRegistry.AddDrop("tonguewrap", 0.2f, 0.5f, 1f)
                },
                ConfigureInstance = instance =>
                {
                    var renderer = instance != null ? instance.GetComponent<SpriteRenderer>() : null;
                    if (renderer != null && tongueBushSprites != null && tongueBushSprites.Length > 0)
                        renderer.sprite = tongueBushSprites[UnityEngine.Random.Range(0, tongueBushSprites.Length)];
                }
            };
            BuildingEntityRegistry.Register(id, definition);
        }

        /// <summary>
        /// Its seven drops are built up front and shared by reference with the definition.
        /// ConfigurePrefab runs on the template, so every spawned vine inherits the tint, climbable
        /// setting and light. ConfigureInstance hands each spawned vine to GringlevineLightCulling.
        /// </summary>
        private static void RegisterGringlevine()
        {
            if (gringlevine == null) return;

            ItemDrop[] drops =
            {
                BuildingEntityRegistry.AddDrop("algaegreen", 1f, 0.5f, 1f),
                BuildingEntityRegistry.AddDrop("algaegreen", 0.5f, 0.5f, 1f),
                BuildingEntityRegistry.AddDrop("foliage", 1f, 1f, 1f),
                BuildingEntityRegistry.AddDrop("foliage", 1f, 1f, 1f),
                BuildingEntityRegistry.AddDrop("gringlevinebulb", 1f, 0.9f, 1f),
                BuildingEntityRegistry.AddDrop("gringlevinebulb", 0.33f, 0.9f, 1f),
                BuildingEntityRegistry.AddDrop("gringlevinebulb", 0.33f, 0.9f, 1f)
            };
            string id = "gringlevine";
            var definition = new CustomBuildingEntityDefinition
            {
                Name = "Gringlevine",
                Description = "A glowing vine hanging from the cavern ceiling. Seems sturdy enough.",
                Sprite = gringlevine,
                Health = 90f,
                HitSoundReferenceId = "plant",
                Placement = BuildingPlacementType.Ceiling,
                GenerationStyle = BuildingGenerationStyle.FoliageBlobs,
                RequireGround = true,
                CantHit = false,
                ColliderIsTrigger = false,
                Components = new[] { typeof(Climbable) },
                CopyGlowPlantLayer = true,
                SpawnLayers = 0,
                SpawnMinPerChunk = 1.2f,
                SpawnMaxPerChunk = 1.8f,
                SurfaceOffset = SurfaceOffset(gringlevine, BuildingPlacementType.Ceiling),
                UseGlowPlantMaterial = true,
                RenderReferenceId = "glowplant",
                ItemsDropOnDestroy = drops,
                RandomFlip = true,
                ConfigurePrefab = instance =>
                {
                    var renderer = instance.GetComponent<SpriteRenderer>();
                    if (renderer != null) renderer.color = new Color(0.2f, 1f, 0.25f, 1f);

                    var climbable = instance.GetComponent<Climbable>();
                    if (climbable != null) climbable.autoSet = true;

                    var lightObject = instance.transform.Find("Light 2D");
                    if (lightObject == null)
                    {
                        // When the template has no light child, it copies the glow mushroom's
                        // light object if that prefab has one. Otherwise it creates an empty
                        // child. Either way the light sits 0.92 units below the vine's origin.
                        var shroom = Resources.Load<GameObject>("glowshroom");
                        var template = shroom != null ? shroom.GetComponentInChildren<Light2D>(true) : null;
                        if (template != null)
                        {
                            GameObject copy = UnityEngine.Object.Instantiate(template.gameObject, instance.transform, false);
                            copy.name = "Light 2D";
                            lightObject = copy.transform;
                        }
                        else
                        {
                            lightObject = new GameObject("Light 2D").transform;
                            lightObject.SetParent(instance.transform, false);
                        }
                        lightObject.localPosition = new Vector3(0f, -0.92f, 0f);
                    }

                    // Whichever object was found or made, its light is reset to a bright green,
                    // shadowless point light with a 24-unit outer radius.
                    var light = lightObject.GetComponent<Light2D>() ?? lightObject.gameObject.AddComponent<Light2D>();
                    light.lightType = Light2D.LightType.Point;
                    light.shadowsEnabled = false;
                    light.blendStyleIndex = 0;
                    light.color = new Color(0.04f, 1f, 0.08f, 1f);
                    light.intensity = 1.5f;
                    light.falloffIntensity = 0.45f;
                    light.pointLightInnerRadius = 2f;
                    light.pointLightOuterRadius = 24f;
                    ApplyTerrainLightLayers(light);
                    light.enabled = true;
                },
                ConfigureInstance = GringlevineLightCulling.Register
            };
            BuildingEntityRegistry.Register(id, definition);
        }

        /// <summary>
        /// Registers the strider's separate part buildings and its locale name before the main
        /// definition. Several drop fields are copied from the "thornbackelder" prefab when it
        /// loads.
        /// </summary>
        private static void RegisterElderWallStrider()
        {
            ElderWallStriderBehaviour.RegisterPartBuildings(
                elderWallStriderBodyMiddle,
                elderWallStriderBodyLower,
                elderWallStriderHornUpper,
                elderWallStriderHornLower);
            LocaleRegistry.Register("building", "elderwallstriderjared", "Jared");
            string id = "elderwallstrider";
            var definition = new CustomBuildingEntityDefinition
            {
                Name = "Elder Wall Strider",
                Description = "Just a really enormous deinocroton. <i>Gulp.</i>",
                Sprite = elderWallStriderBodyUpper,
                Health = 9750f,
                Animal = true,
                IgnoreBodyOptimize = true,
                AddRigidbody2D = true,
                RigidbodyBodyType = RigidbodyType2D.Dynamic,
                RigidbodyGravityScale = 0f,
                Placement = BuildingPlacementType.Ground,
                GenerationStyle = BuildingGenerationStyle.Simplex,
                RequireGround = false,
                ColliderIsTrigger = false,
                SpawnLayers = 0,
                RenderReferenceId = "thornbackyoung",
                SortingOrder = 5,
                Scale = Vector3.one * 1.35f,
                RandomFlip = false,
                Components = new[]
                {
                    typeof(ElderWallStriderBehaviour),
                    typeof(ElderWallStriderSpider)
                },
                AlwaysDrop = ElderWallStriderFixedDrops(),
                ItemsDropOnDestroy = ElderWallStriderRandomDrops(),
                GuaranteedDropAmount = ElderWallStriderGuaranteedDropAmount(),
                ItemCategoriesToAdd = ElderWallStriderDropCategories(),
                ConfigurePrefab = instance =>
                {
                    // The lower leg uses the flipped sprite when it loaded and the plain one
                    // otherwise.
                    instance.GetComponent<ElderWallStriderBehaviour>()?.Configure(
                        elderWallStriderBodyMiddle,
                        elderWallStriderBodyLower,
                        elderWallStriderLegUpper,
                        elderWallStriderLegLowerFlipped ?? elderWallStriderLegLower,
                        elderWallStriderHornUpper,
                        elderWallStriderHornLower);
                    var lightObject = new GameObject("Light 2D");
                    lightObject.transform.SetParent(instance.transform, false);
                    var light = lightObject.AddComponent<Light2D>();
                    light.lightType = Light2D.LightType.Point;
                    light.color = new Color(1f, 0.82f, 0.25f, 1f);
                    light.intensity = 0.7f;
                    light.pointLightInnerRadius = 3f;
                    light.pointLightOuterRadius = 14f;
                    ApplyTerrainLightLayers(light);
                }
            };
            BuildingEntityRegistry.Register(id, definition);
        }

        /// <summary>
        /// Ten guaranteed drops: five venom glands, one flesh chunk and four animal flesh, each at
        /// chance and condition 1.
        /// </summary>
        private static ItemDrop[] ElderWallStriderFixedDrops()
        {
            var drops = new List<ItemDrop>();
            for (int i = 0; i < 5; i++)
                drops.Add(BuildingEntityRegistry.AddDrop("venomgland", 1f, 1f, 1f));
            for (int i = 0; i < 1; i++)
                drops.Add(BuildingEntityRegistry.AddDrop("fleshchunk", 1f, 1f, 1f));
            for (int i = 0; i < 4; i++)
                drops.Add(BuildingEntityRegistry.AddDrop("animalflesh", 1f, 1f, 1f));
            return drops.ToArray();
        }

        /// <summary>
        /// Copies the elder thornback prefab's drop array when it has entries, so changing this
        /// definition's array does not change the prefab's. Otherwise three chance-based drops are
        /// used.
        /// </summary>
        private static ItemDrop[] ElderWallStriderRandomDrops()
        {
            var template = Resources.Load<GameObject>("thornbackelder");
            var building = template != null ? template.GetComponent<BuildingEntity>() : null;
            if (building != null && building.itemsDropOnDestroy != null && building.itemsDropOnDestroy.Length > 0)
                return (ItemDrop[])building.itemsDropOnDestroy.Clone();

            return new[]
            {
                BuildingEntityRegistry.AddDrop("venomgland", 0.35f, 1f, 1f),
                BuildingEntityRegistry.AddDrop("fleshchunk", 0.65f, 1f, 1f),
                BuildingEntityRegistry.AddDrop("animalflesh", 0.8f, 1f, 1f)
            };
        }

        /// <summary>
        /// Falls back to 0 guaranteed drops when the prefab or its building component is missing.
        /// </summary>
        private static int ElderWallStriderGuaranteedDropAmount()
        {
            var template = Resources.Load<GameObject>("thornbackelder");
            var building = template != null ? template.GetComponent<BuildingEntity>() : null;
            return building == null ? 0 : building.guaranteedDropAmount;
        }

        private static string[] ElderWallStriderDropCategories()
        {
            var template = Resources.Load<GameObject>("thornbackelder");
            var building = template != null ? template.GetComponent<BuildingEntity>() : null;
            if (building != null && building.itemCategoriesToAdd != null && building.itemCategoriesToAdd.Length > 0)
                return (string[])building.itemCategoriesToAdd.Clone();

            return Array.Empty<string>();
        }

        /// <summary>
        /// Half the sprite's extent in world units minus 0.05, with a minimum of 0.05. Wall
        /// placement uses width and other placements use height. A 32-pixel-tall sprite at 8 pixels
        /// per unit gives 1.95. A null sprite or non-positive pixels per unit gives 0.5.
        /// </summary>
        private static float SurfaceOffset(Sprite sprite, BuildingPlacementType placement, float scale = 1f)
        {
            if (sprite == null || sprite.pixelsPerUnit <= 0f) return 0.5f;
            float size = placement == BuildingPlacementType.Wall ? sprite.rect.width : sprite.rect.height;
            return Mathf.Max(0.05f, size / sprite.pixelsPerUnit * scale * 0.5f - 0.05f);
        }

        /// <summary>
        /// First sprite of the first map, or null if any level is missing or empty.
        /// </summary>
        private static Sprite FirstSprite(Sprite[][] maps)
        {
            if (maps == null || maps.Length == 0 || maps[0] == null || maps[0].Length == 0) return null;
            return maps[0][0];
        }

        private static Sprite FirstSprite(Sprite[] sprites)
        {
            return sprites == null || sprites.Length == 0 ? null : sprites[0];
        }

        /// <summary>
        /// Every world sprite comes from this assembly's embedded resources, with 8f as the size
        /// argument. UI sprites go through LoadUi.
        /// </summary>
        private static Sprite Load(string resource)
        {
            return AssetLoader.LoadEmbeddedSprite(resource, 8f, typeof(ToxicCaverns).Assembly);
        }

        private static Sprite LoadUi(string resource)
        {
            return AssetLoader.LoadUISprite(resource, typeof(ToxicCaverns).Assembly);
        }

        /// <summary>
        /// Builds the parallax background under the world grid, so it goes away with the grid. It
        /// needs the main camera or any camera in the scene, and returns with nothing built if none
        /// is found.
        /// </summary>
        private static void CreateBackground(WorldGeneration world)
        {
            Camera camera = Camera.main ?? UnityEngine.Object.FindObjectOfType<Camera>();
            if (world == null || world.worldGrid == null || camera == null) return;

            var parent = new GameObject("Toxic Caverns Parallax");
            parent.transform.SetParent(world.worldGrid.transform, false);
            parent.AddComponent<ToxicFog>();
            var toxicColor = new Color(0.12f, 0.18f, 0.14f, 1f);
            for (int i = 0; i < BackgroundResources.Length; i++)
            {
                var sprite = Load(BackgroundResources[i]);
                var layer = new GameObject("Toxic Background " + (i + 1));
                layer.transform.SetParent(parent.transform, false);
                layer.AddComponent<SpriteRenderer>();
                // Every layer gets the same dark green tint. Layers load their sprite through
                // Load, so a missing image gives a layer with a null sprite rather than stopping
                // the loop.
                layer.AddComponent<ToxicParallax>().Configure(camera, sprite, i, BackgroundResources.Length, toxicColor);
            }

            CreateAmbience(world, parent.transform);
        }

        /// <summary>
        /// Paints decorative background tiles into air cells near rock, then grows short
        /// stalactites and stalagmites from them. Positions are shifted by half the world size into
        /// tilemap coordinates, and the resulting tilemap is what SpawnWallflowers later reads.
        /// </summary>
        private static void CreateBackgroundTiles(WorldGeneration world)
        {
            if (world?.worldGrid == null) return;

            var root = new GameObject("Toxic Caverns Background Tiles");
            root.transform.SetParent(world.worldGrid.transform, false);
            backgroundTilemap = root.AddComponent<Tilemap>();
            var renderer = root.AddComponent<TilemapRenderer>();
            renderer.sortingOrder = -8500;
            if (world.defaultMat != null) renderer.material = world.defaultMat;

            var stoneTiles = CreateBackgroundTiles(toxicStoneSprites, new Color(0.28f, 0.32f, 0.29f, 1f));
            var soilTiles = CreateBackgroundTiles(toxicSoilSprites, new Color(0.30f, 0.36f, 0.28f, 1f));
            var glowTiles = CreateBackgroundTiles(toxicGlowSprites, new Color(0.22f, 0.42f, 0.25f, 1f));
            // If any of the three tinted tile sets could not be built, the tilemap stays empty.
            if (stoneTiles.Length == 0 || soilTiles.Length == 0 || glowTiles.Length == 0) return;

            int width = (int)world.width;
            int height = (int)world.height;
            int halfWidth = (int)world.halfWidth;
            int halfHeight = (int)world.halfHeight;
            // Snapshot of the foreground as a flat array indexed x + y × width, so the many
            // neighbour counts below do not call GetBlock.
            ushort[] foreground = new ushort[width * height];
            for (int x = 0; x < width; x++)
                for (int y = 0; y < height; y++)
                    foreground[x + y * width] = world.GetBlock(new Vector2Int(x, y));

            int generated = 0;
            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    if (foreground[x + y * width] != 0) continue;
                    // adjacentSolid counts the 3×3 block around the cell and nearbySolid the 9×9
                    // block. Cells more than four blocks from any rock are skipped.
                    int adjacentSolid = CountSolid(foreground, width, height, x, y, 1);
                    int nearbySolid = CountSolid(foreground, width, height, x, y, 4);
                    if (nearbySolid == 0) continue;

                    // Cells touching rock are always filled. Farther cells fill with probability
                    // nearbySolid / 18, so 9 solid neighbours gives 0.5.
                    float fillChance = adjacentSolid > 0
                        ? 1f
                        : Mathf.Clamp01(nearbySolid / 18f);
                    // StableNoise depends only on coordinates, so the same cell makes the same
                    // decision every time it is evaluated.
                    if (StableNoise(x, y) > fillChance) continue;

                    // The right-hand neighbour decides the tile set: soil if it is toxic soil,
                    // glow if it is glow stone, and stone otherwise, including air. At the right
                    // edge the cell checks itself, which is air, so it gets stone.
                    ushort rightTile = foreground[Mathf.Min(x + 1, width - 1) + y * width];
                    TileBase[] tiles = ContainsTile(toxicSoilTiles, rightTile) ? soilTiles :
                        ContainsTile(toxicGlowTiles, rightTile) ? glowTiles : stoneTiles;
                    backgroundTilemap.SetTile(new Vector3Int(x - halfWidth, y - halfHeight, 0),
                        tiles[StableIndex(x, y, tiles.Length)]);
                    generated++;

                    ushort aboveTile = foreground[x + Mathf.Min(y + 1, height - 1) * width];
                    // Only cells touching rock sprout formations. A solid block above makes a
                    // stalactite growing down; otherwise a solid block below makes a stalagmite
                    // growing up.
                    if (adjacentSolid == 0) continue;
                    bool stalactite = aboveTile != 0;
                    bool stalagmite = !stalactite && foreground[x + Mathf.Max(y - 1, 0) * width] != 0;
                    if (!stalactite && !stalagmite) continue;
                    int direction = stalactite ? -1 : 1;
                    // Formations are 1 to 3 cells long and stop early at the world edge or at any
                    // solid cell.
                    int length = 1 + StableIndex(x * 3, y * 5, 3);
                    for (int offset = 1; offset <= length; offset++)
                    {
                        int yy = y + direction * offset;
                        if (yy < 0 || yy >= height || foreground[x + yy * width] != 0) break;
                        backgroundTilemap.SetTile(
                            new Vector3Int(x - halfWidth, yy - halfHeight, 0),
                            tiles[StableIndex(x + offset, yy - offset, tiles.Length)]);
                    }
                }
            }
        }

        /// <summary>
        /// Builds untinted-sprite tiles from the first map only. If any sprite is missing it
        /// returns an empty array, which makes the caller stop.
        /// </summary>
        private static TileBase[] CreateBackgroundTiles(Sprite[][] maps, Color tint)
        {
            if (maps == null || maps.Length == 0 || maps[0] == null) return Array.Empty<TileBase>();
            TileBase[] result = new TileBase[maps[0].Length];
            for (int i = 0; i < result.Length; i++) result[i] = CreateBackgroundTile(maps[0][i], tint);
            return Array.Exists(result, tile => tile == null) ? Array.Empty<TileBase>() : result;
        }

        private static Tile CreateBackgroundTile(Sprite sprite, Color tint)
        {
            if (sprite == null) return null;
            var tile = ScriptableObject.CreateInstance<Tile>();
            tile.sprite = sprite;
            tile.colliderType = UnityEngine.Tilemaps.Tile.ColliderType.None;
            tile.color = tint;
            return tile;
        }

        /// <summary>
        /// Counts solid cells in the (2 × radius + 1) square around (x, y), including the centre.
        /// Cells outside the world are ignored, so edges count fewer.
        /// </summary>
        private static int CountSolid(ushort[] cells, int width, int height, int x, int y, int radius)
        {
            int count = 0;
            for (int xx = -radius; xx <= radius; xx++)
            {
                int xPosition = x + xx;
                if (xPosition < 0 || xPosition >= width) continue;
                for (int yy = -radius; yy <= radius; yy++)
                {
                    int yPosition = y + yy;
                    if (yPosition >= 0 && yPosition < height && cells[xPosition + yPosition * width] != 0) count++;
                }
            }
            return count;
        }

        private static float StableNoise(int x, int y)
        {
            unchecked
            {
                // A coordinate hash. Overflow wraps inside unchecked, the result is masked to 31
                // bits and divided by int.MaxValue, which gives a value from 0 to 1 inclusive.
                return ((((uint)(x * 73856093) ^ (uint)(y * 19349663)) & 0x7fffffffu) /
                    (float)int.MaxValue);
            }
        }

        private static int StableIndex(int x, int y, int length)
        {
            // The clamp handles a noise value of exactly 1, which would otherwise give an index
            // equal to length.
            return length <= 1 ? 0 : Mathf.Clamp((int)(StableNoise(x, y) * length), 0, length - 1);
        }

        /// <summary>
        /// True if the tile index appears in any variant array of the family.
        /// </summary>
        private static bool ContainsTile(ushort[][] maps, ushort tile)
        {
            if (maps == null) return false;
            foreach (ushort[] variants in maps)
            {
                if (variants != null && Array.IndexOf(variants, tile) >= 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Adds eight large, faint green glow sprites within 24 to 150 units above the world's
        /// bottom, plus surface mist. ToxicAmbience receives the cloud list and half the world
        /// width. If the glow sprite is missing, it gets an empty list and no mist is made.
        /// </summary>
        private static void CreateAmbience(WorldGeneration world, Transform parent)
        {
            var ambience = new GameObject("Toxic Caverns Ambience");
            ambience.transform.SetParent(parent, false);

            var glowSprite = FirstSprite(toxicGlowSprites);
            var clouds = new List<Transform>();
            if (glowSprite != null)
            {
                for (int i = 0; i < 8; i++)
                {
                    var cloud = new GameObject("Toxic Ground Cloud");
                    cloud.transform.SetParent(ambience.transform, false);
                    cloud.transform.position = new Vector3(
                        UnityEngine.Random.Range(-(int)world.halfWidth, (int)world.halfWidth),
                        UnityEngine.Random.Range(-(int)world.halfHeight + 24, -(int)world.halfHeight + 150),
                        0f);
                    cloud.transform.localScale = Vector3.one * UnityEngine.Random.Range(5f, 11f);
                    var renderer = cloud.AddComponent<SpriteRenderer>();
                    renderer.sprite = glowSprite;
                    renderer.color = new Color(0.08f, 0.75f, 0.18f, 0.08f);
                    renderer.sortingOrder = -8880;
                    clouds.Add(cloud.transform);
                }
                CreateSurfaceFog(world, ambience.transform, glowSprite);
            }
            ambience.AddComponent<ToxicAmbience>().Configure(clouds, world.halfWidth);
        }

        private static void CreateSurfaceFog(WorldGeneration world, Transform parent, Sprite sprite)
        {
            int width = (int)world.width;
            int height = (int)world.height;
            int emitted = 0;
            // Scans every fourth column from the bottom up, for a solid block with air above it.
            // Each such cell has a 50% chance of mist, with at most two per column, so lower
            // floors are favoured.
            for (int x = 0; x < width; x += 4)
            {
                int perColumn = 0;
                for (int y = 1; y < height - 1 && perColumn < 2; y++)
                {
                    var block = new Vector2Int(x, y);
                    if (world.GetBlock(block) == 0 || world.GetBlock(block + Vector2Int.up) != 0 ||
                        UnityEngine.Random.value > 0.5f) continue;
                    var fog = new GameObject("Toxic Surface Mist");
                    fog.transform.SetParent(parent, false);
                    // Mist sits 0.55 units above the block centre and is stretched wide and flat
                    // by its random scale.
                    fog.transform.position = world.BlockToWorldPos(block) + Vector2.up * 0.55f;
                    fog.transform.localScale = new Vector3(UnityEngine.Random.Range(1.8f, 3.8f), UnityEngine.Random.Range(0.18f, 0.35f), 1f);
                    var renderer = fog.AddComponent<SpriteRenderer>();
                    renderer.sprite = sprite;
                    renderer.color = new Color(0.04f, 0.9f, 0.18f, 0.12f);
                    renderer.sortingOrder = -8875;
                    perColumn++; emitted++;
                }
            }
        }

        /// <summary>
        /// Per-body glow from the bioluminescent gel. Activate sets a ten-minute timer and creates
        /// the light child once. The component destroys itself when time runs out, and its
        /// OnDestroy removes the light object.
        /// </summary>
        private sealed class BioluminescentGelGlow : MonoBehaviour
        {
            private float remaining;
            private Light2D light;

            internal void Activate()
            {
                remaining = 10f * 60f;
                // A second activation while the light exists only re-enables it and resets the
                // timer.
                if (light != null)
                {
                    light.enabled = true;
                    return;
                }

                var lightObject = new GameObject("Bioluminescent Gel Glow");
                lightObject.transform.SetParent(transform, false);
                light = lightObject.AddComponent<Light2D>();
                light.lightType = Light2D.LightType.Point;
                light.shadowsEnabled = false;
                light.blendStyleIndex = 0;
                light.color = new Color(0.15f, 1f, 0.25f, 1f);
                // The intensity is the gringlevine bulb's 1.05 scaled by 2.5, so the gel glows
                // much brighter than a held bulb.
                light.intensity = 1.05f * 2.5f;
                light.falloffIntensity = 0.45f;
                light.pointLightInnerRadius = 6f;
                light.pointLightOuterRadius = 20f;
                ApplyTerrainLightLayers(light);
            }

            private void Update()
            {
                remaining -= Time.deltaTime;
                if (remaining <= 0f) Destroy(this);
            }

            private void OnDestroy()
            {
                if (light != null) Destroy(light.gameObject);
            }
        }

        internal sealed class SlimeBushComfort : MonoBehaviour
        {
            /// <summary>
            /// Raises the local player's happiness by 0.1 each time it runs, whoever made the hit.
            /// It does nothing when there is no player body.
            /// </summary>
            private void BuildingHit(AttackInfo atk)
            {
                Body body = PlayerCamera.main != null ? PlayerCamera.main.body : null;
                if (body == null) return;
                body.happiness += 0.1f;
            }
        }
    }
}
