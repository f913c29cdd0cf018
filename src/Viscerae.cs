/*
 * Sets up layer 7: loads the embedded sprites for its blocks, props, monsters, moodles, effects
 * and backgrounds. Registers its tiles, items, liquids, locale strings, building entities and
 * recipes with the CUCoreLib registries, and exposes entry points for world generation, spawn,
 * environment and camera code. Initialize has to run before RegisterTiles and RegisterBuildings,
 * because those read the sprite fields it fills. If a sprite or sheet is missing, they skip the
 * building or return empty tile arrays. Most entry points begin with IsLayer, so calls for other
 * worlds only restore or remove what this layer put in place. Shared static state includes the
 * registered tile id arrays, the chasm lists filled during generation, and the ambient and fog
 * snapshot that ApplyEnvironment restores when the player leaves.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace NewDescents
{
    /// <summary>
    /// Layer 7 - Viscerae.
    /// A canyon of living tissue, pus, bile and blood.
    /// </summary>
    internal static class Viscerae
    {
        internal const int LayerNumber = 7;
        internal const int LayerIndex = 6;
        internal const string LayerTitle = "Viscerae";
        internal const string LayerTitleKey = "customlayertitle7";

        // Asset folders
        private const string BlockDirectory = "images.Viscerae.blocks.";
        /// <summary>
        /// Each directory is a dotted embedded-resource prefix, and a file name is joined to it by
        /// plain concatenation. For example, MonsterDirectory + "atroeye.png" gives the resource
        /// name that Load or ToxicTilemap receives.
        /// </summary>
        private const string MonsterDirectory = "images.Viscerae.monsters.";
        private const string BuildingDirectory = "images.Viscerae.buildingEntites.";
        private const string MoodleDirectory = "images.Viscerae.moodles.";
        private const string FxDirectory = "images.Viscerae.fx.";
        private const string ItemDirectory = "images.Viscerae.items.";
        private const string BackgroundDirectory = "images.Viscerae.backgrounds.";

        // The biome tile palette, cut from 16x16 sheets.
        internal static ushort[][] fleshTiles;
        /// <summary>
        /// Registered tile indices, filled by RegisterTiles. The outer index is the map and the
        /// inner index is the variant. Each array stays null until registration, and an array is
        /// empty when any variant fails to register. Contains and HasTilemaps handle both of those
        /// cases.
        /// </summary>
        internal static ushort[][] rottedTiles;
        internal static ushort[][] charredTiles;
        internal static ushort[][] tumorTiles;
        internal static ushort[][] boneslimeTiles;
        internal static ushort[][] pusTiles;
        internal static ushort[][] bloodsandTiles;
        internal static ushort[][] bloodrockTiles;

        /// <summary>
        /// Sheets cut by Strip, so each holds either one map of variants or no map at all.
        /// RegisterTiles turns them into the tile arrays above, and bloodgrass goes to
        /// ToxicGrassCulling instead.
        /// </summary>
        private static Sprite[][] fleshSprites;
        private static Sprite[][] rottedSprites;
        internal static Sprite[][] charredSprites;
        internal static Sprite[][] tumorSprites;
        private static Sprite[][] boneslimeSprites;
        private static Sprite[][] pusSprites;
        private static Sprite[][] bloodsandSprites;
        internal static Sprite[][] bloodrockSprites;
        private static Sprite[][] bloodgrassSprites;

        /// <summary>
        /// Single building sprites. Each of RegisterMawflower, RegisterVeinCurtain and
        /// RegisterEyestalk returns without registering anything when its sprite here is null.
        /// </summary>
        private static Sprite mawflowerSprite;
        private static Sprite veinCurtainSprite;
        private static Sprite eyestalkSprite;
        /// <summary>
        /// Four stage sprites each for digestion and assimilation, read 1-based through
        /// GetDigestionMoodle and GetAssimilationMoodle. The single moodles are exposed through
        /// read-only properties near the end of the class.
        /// </summary>
        private static Sprite[] digestionMoodles;
        private static Sprite parasiteMoodle;
        private static Sprite[] assimilationMoodles;
        private static Sprite ichorBurnMoodle;
        private static Sprite bubbleMoodle;
        private static Sprite bubbleBreakMoodle;

        // Monsters
        internal static Sprite[] EyeFrames { get; private set; }
        /// <summary>
        /// EyeHurtFrames and EyeAttachedFrames are cut from the same sheet as EyeFrames, and all
        /// three share the pivot set in Initialize.
        /// </summary>
        internal static Sprite[] EyeHurtFrames { get; private set; }
        internal static Sprite[] EyeAttachedFrames { get; private set; }
        internal static Sprite[] BatFrames { get; private set; }

        // Props
        internal static Sprite ClawSprite { get; private set; }
        internal static Sprite MoteSprite { get; private set; }
        internal static Sprite RadiationBandSprite { get; private set; }
        internal static Sprite BubbleOverlaySprite { get; private set; }
        internal static Sprite[] BubbleBurstFrames { get; private set; }
        internal static Sprite InsanitySprite { get; private set; }
        internal static Sprite[] ParallaxPlanes { get; private set; }
        internal static Sprite[] BloodvineBase { get; private set; }
        internal static Sprite[] BloodvineMiddle { get; private set; }
        internal static Sprite[] BloodvineEnd { get; private set; }
        internal static Sprite[] BileBladderFrames { get; private set; }
        internal static Sprite[] ThornSeedFrames { get; private set; }
        internal static Sprite[] BloodstoneFrames { get; private set; }
        internal static Sprite[] TreeTrunks { get; private set; }
        internal static Sprite[] TreeSections { get; private set; }
        internal static Sprite[] TreeCanopies { get; private set; }
        internal static Sprite BloodgumSprite { get; private set; }
        internal static Sprite[] BubbleRideFrames { get; private set; }
        internal static Sprite[] BubblePopFrames { get; private set; }
        internal static Sprite[] BubbleGrowthFrames { get; private set; }
        internal static Sprite[] BloodPuffFrames { get; private set; }
        internal static Sprite LaserTrapSprite { get; private set; }
        internal static Sprite MawSprite { get; private set; }
        internal static Sprite MawRopeSprite { get; private set; }
        internal static Sprite MawHookSprite { get; private set; }
        internal static Sprite[] LaserFrames { get; private set; }
        internal static Sprite[] YellowLaserFrames { get; private set; }
        internal static Sprite[] CauterBleedSprites { get; private set; }
        internal static Sprite[] CauterBleedBandagedSprites { get; private set; }
        internal static Sprite CarmineBiteSprite { get; private set; }

        /// <summary>
        /// Fourteen ids. RegisterBuildings registers eight of them directly (thornitoxseed,
        /// mawflower, bloodstoneplant, veincurtain, eyestalk, bilebladder, clawnest, bloodvine).
        /// The others are registered by, or looked up through, the other classes that
        /// RegisterBuildings calls.
        /// </summary>
        internal static readonly string[] BuildingIds =
        {
            "thornitoxseed", "mawflower", "bloodstoneplant", "veincurtain", "eyestalk", "bilebladder", "clawnest",
            "galltree", "bloodvine", "bloodgumtree", "bloodbubble", "lasertrap", "maw", "mawtendril"
        };
        /// <summary>
        /// Same names as the monster sheets loaded in Initialize, except that the eye sheet file is
        /// named "atroeye".
        /// </summary>
        internal static readonly string[] MonsterIds = { "atropuseye", "fublackbat" };

        // Registered fluid byte ids.
        internal static byte BileByte { get { return WorldByte("bilefluid"); } }
        internal static byte BloodByte { get { return WorldByte("venousblood"); } }

        /// <summary>
        /// Looks up the world byte the liquid tile registry gave a liquid id, returning 0 when the
        /// lookup fails. Contains treats a tile value of 0 the same way, as "no match".
        /// </summary>
        private static byte WorldByte(string id)
        {
            byte value;
            return CUCoreLib.Registries.LiquidTileRegistry.TryGetWorldByte(id, out value) ? value : (byte)0;
        }

        // ------------------------------------------------------------------------------------------
        // One-time asset load
        // ------------------------------------------------------------------------------------------
        internal static void Initialize()
        {
            // 16x16 biome sheets.
            fleshSprites = Strip(BlockDirectory + "flesh.png", 5);
            rottedSprites = Strip(BlockDirectory + "rottedflesh.png", 5);
            charredSprites = Strip(BlockDirectory + "charredflesh.png", 5);
            tumorSprites = Strip(BlockDirectory + "tumorstone.png", 5);
            // Boneslime is cut into 10 variants, while every other block sheet here gets 5.
            // RegisterTiles therefore creates ten boneslime tile ids.
            boneslimeSprites = Strip(BlockDirectory + "boneslime.png", 10);
            pusSprites = Strip(BlockDirectory + "pus.png", 5);
            bloodsandSprites = Strip(BlockDirectory + "bloodsand.png", 5);
            bloodrockSprites = Strip(BlockDirectory + "bloodrock.png", 5);
            bloodgrassSprites = Strip(BlockDirectory + "bloodgrass.png", 5);
            // RegisterBileBladder uses frame 0 of this sheet as the building sprite, and registers
            // nothing if the sheet gives no frames.
            BileBladderFrames = ToxicTilemap.LoadSprites(BuildingDirectory + "bilebladder.png", 9, 36, 2);
            // Frame 0 is the building sprite. The whole array is later handed to
            // VisceraeVariantSprite in the thorn seed's ConfigureInstance.
            ThornSeedFrames = ToxicTilemap.LoadSprites(BuildingDirectory + "thornitoxseed.png", 16, 32, 6);
            // Five separate images, not a sheet. RegisterBloodstonePlant uses the first as the
            // building sprite and passes all five to VisceraeVariantSprite.
            BloodstoneFrames = new[]
            {
                Load(BuildingDirectory + "bloodstoneplant1.png"), Load(BuildingDirectory + "bloodstoneplant2.png"),
                Load(BuildingDirectory + "bloodstoneplant3.png"), Load(BuildingDirectory + "bloodstoneplant4.png"),
                Load(BuildingDirectory + "bloodstoneplant5.png")
            };
            mawflowerSprite = Load(BuildingDirectory + "mawflower.png");
            veinCurtainSprite = Load(BuildingDirectory + "veincurtain.png");
            eyestalkSprite = Load(BuildingDirectory + "eyestalk.png");
            LaserTrapSprite = Load(BuildingDirectory + "lasertrap.png");
            MawSprite = Load(BuildingDirectory + "maw.png");
            // The maw's rope and hook reload the same resources as BloodvineMiddle[2] and
            // BloodvineEnd[0], so they look like bloodvine pieces.
            MawRopeSprite = Load(BuildingDirectory + "bloodvinemiddle3.png");
            MawHookSprite = Load(BuildingDirectory + "bloodvineend1.png");
            BloodvineBase = new[] { Load(BuildingDirectory + "bloodvinebase1.png"), Load(BuildingDirectory + "bloodvinebase2.png"), Load(BuildingDirectory + "bloodvinebase3.png") };
            BloodvineMiddle = new[] { Load(BuildingDirectory + "bloodvinemiddle1.png"), Load(BuildingDirectory + "bloodvinemiddle2.png"), Load(BuildingDirectory + "bloodvinemiddle3.png") };
            BloodvineEnd = new[] { Load(BuildingDirectory + "bloodvineend1.png"), Load(BuildingDirectory + "bloodvineend2.png"), Load(BuildingDirectory + "bloodvineend3.png") };
            // Tree pieces go through ToxicTilemap.Trim rather than Load. There are 3 trunks, 4
            // middle sections and 3 crowns.
            TreeTrunks = new[] { ToxicTilemap.Trim(BuildingDirectory + "base1.png"), ToxicTilemap.Trim(BuildingDirectory + "base2.png"), ToxicTilemap.Trim(BuildingDirectory + "base3.png") };
            TreeSections = new[] { ToxicTilemap.Trim(BuildingDirectory + "middle1.png"), ToxicTilemap.Trim(BuildingDirectory + "middle2.png"), ToxicTilemap.Trim(BuildingDirectory + "middle3.png"), ToxicTilemap.Trim(BuildingDirectory + "middle4.png") };
            TreeCanopies = new[] { ToxicTilemap.Trim(BuildingDirectory + "crown1.png"), ToxicTilemap.Trim(BuildingDirectory + "crown2.png"), ToxicTilemap.Trim(BuildingDirectory + "crown3.png") };
            BloodgumSprite = Load(BuildingDirectory + "bloodgumtree.png");
            // The ride and pop sets read the same bloodbubble sheet and differ only in the final
            // argument, 0 or 1. That argument selects which frames of the sheet are cut.
            BubbleRideFrames = ToxicTilemap.LoadSprites(BuildingDirectory + "bloodbubble.png", 32, 32, 7, 0);
            BubblePopFrames = ToxicTilemap.LoadSprites(BuildingDirectory + "bloodbubble.png", 32, 32, 7, 1);
            BubbleGrowthFrames = ToxicTilemap.LoadSprites(BuildingDirectory + "bloodbubblegrowth.png", 32, 32, 4);
            // Moodles load through LoadUi, not Load, so they come from the UI sprite loader rather
            // than the 8 pixels-per-unit world loader.
            digestionMoodles = new[] { LoadUi(MoodleDirectory + "digestion1.png"), LoadUi(MoodleDirectory + "digestion2.png"), LoadUi(MoodleDirectory + "digestion3.png"), LoadUi(MoodleDirectory + "digestion4.png") };
            parasiteMoodle = LoadUi(MoodleDirectory + "parasite.png");
            assimilationMoodles = new[] { LoadUi(MoodleDirectory + "assimilation1.png"), LoadUi(MoodleDirectory + "assimilation2.png"), LoadUi(MoodleDirectory + "assimilation3.png"), LoadUi(MoodleDirectory + "assimilation4.png") };
            ichorBurnMoodle = LoadUi(MoodleDirectory + "ichorburn.png");
            bubbleMoodle = LoadUi(MoodleDirectory + "bloodbubble.png");
            bubbleBreakMoodle = LoadUi(MoodleDirectory + "bloodbubblebreak.png");

            // All three eye sets come from one 48x16 sheet. The final argument (0, 1 or 2) picks
            // the set, and the hurt set has a single frame.
            EyeFrames = ToxicTilemap.LoadSprites(MonsterDirectory + "atroeye.png", 48, 16, 4, 0);
            EyeHurtFrames = ToxicTilemap.LoadSprites(MonsterDirectory + "atroeye.png", 48, 16, 1, 1);
            EyeAttachedFrames = ToxicTilemap.LoadSprites(MonsterDirectory + "atroeye.png", 48, 16, 4, 2);
            // Pivot the 48x16 cells around the eye itself.
            Vector2 eyePivot = new Vector2(7f, 7.5f);
            // Repivoting happens after all three sets are loaded. Because they share one pivot,
            // switching between normal, hurt and attached frames keeps the eye in the same place.
            ToxicTilemap.Repivot(EyeFrames, eyePivot);
            ToxicTilemap.Repivot(EyeHurtFrames, eyePivot);
            ToxicTilemap.Repivot(EyeAttachedFrames, eyePivot);
            BatFrames = ToxicTilemap.LoadSprites(MonsterDirectory + "fublackbat.png", 40, 37, 7, 0);

            ClawSprite = Load(BuildingDirectory + "visclimbs.png");
            MoteSprite = Load(FxDirectory + "motes.png");
            // Eight 16x16 puff frames from the fx folder. The burst overlay below is cut at 64x64
            // into three frames.
            BloodPuffFrames = ToxicTilemap.LoadSprites(FxDirectory + "bloodcloudpuff.png", 16, 16, 8, 0);
            BubbleOverlaySprite = Load(FxDirectory + "bloodbubbleoverlay.png");
            BubbleBurstFrames = ToxicTilemap.LoadSprites(FxDirectory + "bloodbubbleoverlayburst.png", 64, 64, 3, 0);
            LaserFrames = new[] { Load(FxDirectory + "laser1.png"), Load(FxDirectory + "laser2.png"), Load(FxDirectory + "laser3.png") };
            YellowLaserFrames = new[] { Load(FxDirectory + "yellowlaser1.png"), Load(FxDirectory + "yellowlaser2.png"), Load(FxDirectory + "yellowlaser3.png") };
            // Wound icons load at 100/3, about 33.3 pixels per unit, instead of the 8 used by
            // Load. The four bleed levels run from strong to small, and the bandaged array follows
            // the same order, so index i matches in both arrays.
            CauterBleedSprites = new[] { LoadWoundIcon(FxDirectory + "strongbleed.png"), LoadWoundIcon(FxDirectory + "bleeding.png"), LoadWoundIcon(FxDirectory + "midBleeding.png"), LoadWoundIcon(FxDirectory + "smallbleeding.png") };
            CauterBleedBandagedSprites = new[] { LoadWoundIcon(FxDirectory + "strongbleedbandaged.png"), LoadWoundIcon(FxDirectory + "bleedingbandaged.png"), LoadWoundIcon(FxDirectory + "midBleedingbandaged.png"), LoadWoundIcon(FxDirectory + "smallbleedingbandaged.png") };
            CarmineBiteSprite = LoadWoundIcon(FxDirectory + "carminebite.png");
            RadiationBandSprite = Load(FxDirectory + "radiationband.png");
            InsanitySprite = LoadUi(FxDirectory + "insanityfx.png");
            // Only this sprite's texture is switched to bilinear filtering, and only when both the
            // sprite and its texture loaded.
            if (InsanitySprite != null && InsanitySprite.texture != null) InsanitySprite.texture.filterMode = FilterMode.Bilinear;

            // Five background planes in file order 1 to 5. Any plane whose resource fails to load
            // is left in the array as whatever Load returned.
            ParallaxPlanes = new Sprite[]
            {
                Load(BackgroundDirectory + "1.png"), Load(BackgroundDirectory + "2.png"), Load(BackgroundDirectory + "3.png"),
                Load(BackgroundDirectory + "4.png"), Load(BackgroundDirectory + "5.png"),
            };
        }

        // ------------------------------------------------------------------------------------------
        // Registrations
        // ------------------------------------------------------------------------------------------
        internal static void RegisterTiles()
        {
            // Visceral flesh: 66 health, 0.02 toxicity and Uncomfy sleep quality. The null means
            // no drop list. Health values in this method are mostly multiples of 66 (132, 198),
            // with the softer blocks lower.
            fleshTiles = RegisterTileVariants("visceraflesh", "Visceral Flesh", fleshSprites, 66.0f, null, 0.02f, Body.SleepQuality.Uncomfy);

            // Rotted and charred flesh keep the default toxicity of 0.02 and
            // default(Body.SleepQuality). Charred flesh has the highest health here, at 198.
            rottedTiles = RegisterTileVariants("rottedflesh", "Rotted Flesh", rottedSprites, 132.0f);
            charredTiles = RegisterTileVariants("charredflesh", "Charred Flesh", charredSprites, 198.0f);

            // Tumorstone is the only block given 0.05 toxicity; all others use 0.02.
            tumorTiles = RegisterTileVariants("tumorstone", "Tumorstone", tumorSprites, 132.0f, null, 0.05f);
            // Boneslime, pus and blood sand are the softest blocks here (55, 50 and 32 health).
            // They get Good or Comfy sleep quality, unlike the harder tissue.
            boneslimeTiles = RegisterTileVariants("boneslime", "Boneslime", boneslimeSprites, 55.0f, null, 0.02f, Body.SleepQuality.Good);
            pusTiles = RegisterTileVariants("pus", "Pus", pusSprites, 50.0f, null, 0.02f, Body.SleepQuality.Comfy);
            bloodsandTiles = RegisterTileVariants("bloodsand", "Blood Sand", bloodsandSprites, 32.0f, null, 0.02f, Body.SleepQuality.Good);
            // Bloodrock uses every default past its health. IsEdibleSurface checks blood sand
            // only, while IsTissue counts both blood sand and bloodrock.
            bloodrockTiles = RegisterTileVariants("bloodrock", "Bloodrock", bloodrockSprites, 132.0f);
        }

        internal static void RegisterMaterialsAndLiquids()
        {
            // Seven Aseprite animations are loaded at 8 frames per second under ids ending in
            // "_anim". Items below name those ids in IconAnimationId, and the bile cup uses
            // gullcup_anim.
            AsepriteAnimation.Load(
                "viscerachunk_anim",
                ItemDirectory + "viscerachunk.ase",
                null,
                8f
            );
            AsepriteAnimation.Load(
                "viscerameat_anim",
                ItemDirectory + "viscerameat.ase",
                null,
                8f
            );
            AsepriteAnimation.Load(
                "bloodtendril_anim",
                ItemDirectory + "bloodtendril.ase",
                null,
                8f
            );
            AsepriteAnimation.Load(
                "bloodgum_anim",
                ItemDirectory + "bloodgum.ase",
                null,
                8f
            );
            AsepriteAnimation.Load(
                "vitreouseye_anim",
                ItemDirectory + "vitreouseye.ase",
                null,
                8f
            );
            AsepriteAnimation.Load(
                "hemostaticassimilator_anim",
                ItemDirectory + "hemostaticassimilator.ase",
                null,
                8f
            );
            AsepriteAnimation.Load(
                "gullcup_anim",
                ItemDirectory + "gullcup.ase",
                null,
                8f
            );

            // Viscera chunk: a small flesh food. Each use feeds the body, adds sickness scaled by
            // assimilation, removes one condition point and raises assimilation by 3.
            string visceraChunkId = "viscerachunk";
            CUCoreLib.Registries.ItemRegistry.Register(visceraChunkId, new CUCoreLib.Data.CustomItemInfo()
            {
                fullName = "Viscera Chunk",
                description = "A lump of the layer's own tissue. Edible, but...",
                IconAnimationId = "viscerachunk_anim",
                category = "nospawn",
                weight = 0.25f,
                value = 3,
                decayMinutes = 25f,
                combineable = true,
                usable = true,
                usableWithLMB = true,
                destroyAtZeroCondition = true,
                tags = "cangetwet",
                scaleWeightWithCondition = true,
                useAction = (Body body, Item item) =>
                {
                    // Both arguments are dereferenced below, so a null body or item ends the use
                    // without any effect or condition loss.
                    if (body == null || item == null) return;
                    BodyEat.Invoke(body, 6f, 0.8f, 1);
                    // The multiplier depends on the body's current assimilation progress and
                    // scales only the sickness added on the next line. With a multiplier of 0.5,
                    // one chunk adds 6 × 0.5 = 3 sickness instead of 6.
                    float assimilationMultiplier = VisceraeAssimilation.FoodSicknessMultiplier(VisceraeAssimilation.Progress(body));
                    body.sicknessAmount += 6f * assimilationMultiplier;
                    // One condition point per bite. Because scaleWeightWithCondition is set, the
                    // item gets lighter as it is eaten.
                    item.condition--;
                    // The flesh comment is given before assimilation is raised, so it runs at the
                    // progress value from before this bite.
                    VisceraeAssimilation.CommentOnFlesh(body);
                    VisceraeAssimilation.Add(body, 3f);
                    Sound.Play("eatFlesh", body.transform.position);
                },
            }, Load(ItemDirectory + "viscerachunk.png"));

            // Viscera meat follows the chunk's steps with larger numbers: BodyEat gets 12.5 and
            // 1.5 instead of 6 and 0.8, and base sickness is 10 instead of 6. It decays a little
            // faster, with 20 decay minutes against 25.
            string visceraMeatId = "viscerameat";
            CUCoreLib.Registries.ItemRegistry.Register(visceraMeatId, new CUCoreLib.Data.CustomItemInfo()
            {
                fullName = "Viscera Meat",
                description = "<i>Hunger is the best spice.</i> ...It doesn't rot, even in your inventory.",
                IconAnimationId = "viscerameat_anim",
                category = "nospawn",
                weight = 0.25f,
                value = 4,
                decayMinutes = 20f,
                combineable = true,
                usable = true,
                usableWithLMB = true,
                destroyAtZeroCondition = true,
                tags = "cangetwet",
                scaleWeightWithCondition = true,
                useAction = (Body body, Item item) =>
                {
                    if (body == null || item == null) return;
                    BodyEat.Invoke(body, 12.5f, 1.5f, 1);
                    float assimilationMultiplier = VisceraeAssimilation.FoodSicknessMultiplier(VisceraeAssimilation.Progress(body));
                    // Worked example: if FoodSicknessMultiplier returns 1.2, one bite adds 10 ×
                    // 1.2 = 12 sickness.
                    body.sicknessAmount += 10f * assimilationMultiplier;
                    item.condition--;
                    VisceraeAssimilation.CommentOnFlesh(body);
                    VisceraeAssimilation.Add(body, 3f);
                    Sound.Play("eatFlesh", body.transform.position);
                },
            }, Load(ItemDirectory + "viscerameat.png"));

            // The blood tendril cannot be used from the hand (usable is false). It only applies to
            // a limb, as a bandage whose wrap and minigame share one dark red colour.
            string bloodTendrilId = "bloodtendril";
            CUCoreLib.Registries.ItemRegistry.Register(bloodTendrilId, new CUCoreLib.Data.CustomItemInfo()
            {
                fullName = "Blood Tendril",
                description = "A vein torn loose, coiling around and sticking to your claws. It would hold a wound shut.",
                IconAnimationId = "bloodtendril_anim",
                category = "nospawn",
                weight = 0.25f,
                value = 4,
                decayMinutes = 40f,
                combineable = true,
                usable = false,
                usableOnLimb = true,
                destroyAtZeroCondition = true,
                tags = "medicine",
                qualities = new List<CraftingQuality>{ new CraftingQuality("foliage", 2f) },
                Bandage = new CUCoreLib.Data.BandageProperties
                {
                    Effectiveness = 8f, SkinHealAmount = 8f, BandageSlowAmount = 18f, PainReduction = 40f,
                    BoneHealTimerReduction = 5f, DislocationTimerReduction = 5f,
                    MinigameColor = new Color(0.75f, 0.12f, 0.25f), WrapSpriteColor = new Color(0.75f, 0.12f, 0.25f),
                },
            }, Load(ItemDirectory + "bloodtendril.png"));

            // Thoxithorn fang and bloodstone are plain crafting materials with no use action. They
            // drop from thorn seeds and bloodstone plants and feed the recipes below.
            string thornFangId = "thoxithornfang";
            CUCoreLib.Registries.ItemRegistry.Register(thornFangId, new CUCoreLib.Data.CustomItemInfo()
            {
                fullName = "Thoxithorn Fang",
                description = "A tooth picked from the ground. Unnervingly sharp.",
                category = "nospawn",
                weight = 0.25f,
                value = 6,
                combineable = true,
            }, Load(ItemDirectory + "thoxithornfang.png"));

            string bloodstoneId = "bloodstone";
            CUCoreLib.Registries.ItemRegistry.Register(bloodstoneId, new CUCoreLib.Data.CustomItemInfo()
            {
                fullName = "Bloodstone",
                description = "Bile and pus hardened onto the end of a tendril. Cold and heavier than it looks.",
                category = "nospawn",
                weight = 0.25f,
                value = 9,
                combineable = true,
            }, Load(ItemDirectory + "bloodstone.png"));

            // Bloodgum has two separate handlers. Using it in the hand goes to
            // VisceraeBubbleShield.Use, and dragging it onto a limb goes to
            // VisceraeGumPoultice.Apply.
            string bloodgumId = "bloodgum";
            CUCoreLib.Registries.ItemRegistry.Register(bloodgumId, new CUCoreLib.Data.CustomItemInfo()
            {
                fullName = "Bloodgum",
                description = "A pustule of flesh taken from a Bloodgum Tree. It's still bleeding from where you picked it off. " +
                              "<color=#FF2E51>Pressed into a wound it keeps closing the skin and keeps it clean.</color>",
                category = "nospawn",
                weight = 0.25f,
                value = 5,
                decayMinutes = 60f,
                combineable = true,
                usable = true,
                usableWithLMB = true,
                usableOnLimb = true,
                destroyAtZeroCondition = true,
                useAction = VisceraeBubbleShield.Use,
                useLimbAction = VisceraeGumPoultice.Apply,
                IconAnimationId = "bloodgum_anim"
            }, Load(ItemDirectory + "bloodgum.png"));
            // Only the limb action is wired, to VisceraeEyeGraft.Graft, so the eye has no effect
            // when used from the hand.
            string vitreousEyeId = "vitreouseye";
            CUCoreLib.Registries.ItemRegistry.Register(vitreousEyeId, new CUCoreLib.Data.CustomItemInfo()
            {
                fullName = "Vitreous Eye",
                description = "An eye torn from a stalk, presumably much larger than your own. It still feels like it's looking at you... " +
                              "<color=#FF2E51>Graft it into your head to replace an eye you have lost.</color>",
                category = "nospawn",
                weight = 0.25f,
                value = 6,
                combineable = true,
                usable = false,
                usableOnLimb = true,
                destroyAtZeroCondition = true,
                useLimbAction = VisceraeEyeGraft.Graft,
                IconAnimationId = "vitreouseye_anim",
            }, Load(ItemDirectory + "vitreouseye.png"));

            string polishedPlateId = "polishedplate";
            CUCoreLib.Registries.ItemRegistry.Register(polishedPlateId, new CUCoreLib.Data.CustomItemInfo()
            {
                fullName = "Polished Calcite Plate",
                description = "A polished plate of calcite material. Strong and smooth to the touch.",
                category = "nospawn",
                weight = 0.25f,
                value = 18,
                combineable = true,
            }, Load(ItemDirectory + "polishedplate.png"));

            // The assimilator is neither combineable nor destroyed at zero condition. Whether it
            // is used up is left to HemostaticAssimilator.Use.
            string hemostaticAssimilatorId = "hemostaticassimilator";
            CUCoreLib.Registries.ItemRegistry.Register(hemostaticAssimilatorId, new CUCoreLib.Data.CustomItemInfo()
            {
                fullName = "Hemostatic Assimilator",
                description = "An organelle that tries to patch together the wounds of whatever it's attached to. " +
                              "<color=#FF2E51>Permanently increases natural regeneration when used.</color>",
                category = "nospawn",
                weight = 0.35f,
                value = 40,
                combineable = false,
                usable = true,
                usableWithLMB = true,
                destroyAtZeroCondition = false,
                useAction = HemostaticAssimilator.Use,
                IconAnimationId = "hemostaticassimilator_anim"
            }, Load(ItemDirectory + "hemostaticassimilator.png"));

            // AddSpawnComponent is chained on the info object, so every spawned thorn slinger
            // carries a VisceraeThornSlingerBehaviour. The empty GunProperties still marks it as a
            // gun for CUCoreLib.
            string thornslingerId = "thornslinger";
            CUCoreLib.Registries.ItemRegistry.Register(thornslingerId, new CUCoreLib.Data.CustomItemInfo()
            {
                fullName = "Thorn Slinger",
                description = "A firearm made from combined flesh and metal. Functions differently depending on the type of ammo slotted into it.",
                category = "nospawn",
                weight = 1.1f,
                value = 45,
                slotRotation = -90f,
                destroyAtZeroCondition = true,
                tags = "cangetwet",
                Gun = new CUCoreLib.Data.GunProperties()
            }.AddSpawnComponent<VisceraeThornSlingerBehaviour>(), Load(ItemDirectory + "thornslinger.png"));
            // Decay minutes are 0 and rotSpeed is negative. It is not destroyed at zero condition,
            // so eating is handled entirely by InfiniteSteak.Use.
            string infiniteSteakId = "infinitesteak";
            CUCoreLib.Registries.ItemRegistry.Register(infiniteSteakId, new CUCoreLib.Data.CustomItemInfo()
            {
                fullName = "Infinite Steak",
                description = "A continuously growing chunk of raw meat. Good as an emergency food source, but sickening if eaten too often.",
                category = "food",
                weight = 1.5f,
                value = 22,
                scaleWeightWithCondition = true,
                destroyAtZeroCondition = false,
                rotSpeed = -0.055533335f,
                decayMinutes = 0f,
                combineable = false,
                usable = true,
                usableWithLMB = true,
                tags = "cangetwet",
                useAction = InfiniteSteak.Use,
            }, Load(ItemDirectory + "infinitesteak.png"));

            // The pouch is worn on the back of the thigh and holds 7 capacity, with no single item
            // heavier than 0.5. Its 45 decay minutes give it a limited lifetime.
            string carmineMaterialPouchId = "carminematerialpouch";
            CUCoreLib.Registries.ItemRegistry.Register(carmineMaterialPouchId, new CUCoreLib.Data.CustomItemInfo()
            {
                fullName = "Carmine Material Pouch",
                description = "A materials pouch made from a fleshy growth. Can hold more than it used to, but lasts considerably less.",
                category = "container",
                weight = 0.9f,
                value = 30,
                decayMinutes = 45f,
                destroyAtZeroCondition = true,
                WornSprite = Load(ItemDirectory + "carminematerialpouch.png"),
                wearable = true,
                desiredWearLimb = "ThighB",
                wearSlotId = "thighback",
                Container = new CUCoreLib.Data.ContainerProperties
                {
                    Capacity = 7f,
                    MaxWeightPerItem = 0.5f,
                    EncumbranceReduction = 0.2f
                }
            }, Load(ItemDirectory + "carminematerialpouch.png"));

            // The backpack sits on the upper torso in the back slot. It adds 0.15 isolation and
            // 0.22 armour on top of its 8 capacity and 0.45 encumbrance reduction.
            string carmineBackpackId = "carminebackpack";
            CUCoreLib.Registries.ItemRegistry.Register(carmineBackpackId, new CUCoreLib.Data.CustomItemInfo()
            {
                fullName = "Carmine Backpack",
                description = "A backpack made from a fleshy material...your supplies seem to decay slower in it.",
                category = "container",
                weight = 1f,
                value = 33,
                decayMinutes = 40f,
                destroyAtZeroCondition = true,
                WornSprite = Load(ItemDirectory + "carminebackpack.png"),
                wearable = true,
                desiredWearLimb = "UpTorso",
                wearSlotId = "back",
                wearableIsolation = 0.15f,
                wearableArmor = 0.22f,
                Container = new CUCoreLib.Data.ContainerProperties
                {
                    Capacity = 8f,
                    EncumbranceReduction = 0.45f
                }
            }, Load(ItemDirectory + "carminebackpack.png"));

            // Cordage is tagged placeable, and its use is handled by BloodvineCordage.Use. Because
            // scaleWeightWithCondition is set, its weight drops as condition falls.
            string bloodvineCordageId = "bloodvinecordage";
            CUCoreLib.Registries.ItemRegistry.Register(bloodvineCordageId, new CUCoreLib.Data.CustomItemInfo()
            {
                fullName = "Bloodvine Cordage",
                description = "A loop of rapidly-unfurling bloodvine. Extended placement range, but must be placed on the underside of tiles.",
                category = "utility",
                weight = 0.6f,
                value = 14,
                scaleWeightWithCondition = true,
                destroyAtZeroCondition = true,
                combineable = false,
                usable = true,
                usableWithLMB = true,
                tags = "placeable",
                useAction = BloodvineCordage.Use,
            }, Load(ItemDirectory + "bloodvinecordage.png"));

            // The handdrill starts with 10 units each of three blood liquids in a 222-unit tank
            // and does not autofill. It can be held only in the hands. The hand action is
            // CarmineHanddrill.Use with autoAttack, and the limb action is
            // CarmineHanddrill.Cauterize.
            string carmineHanddrillId = "carminehanddrill";
            CUCoreLib.Registries.ItemRegistry.Register(carmineHanddrillId, new CUCoreLib.Data.CustomItemInfo()
            {
                fullName = "Carmine Handdrill",
                description = "It runs on blood, and it takes blood out of whatever it cuts. " +
                              "Drag onto your wounds to \"Cauterize\" them.",
                category = "tool",
                weight = 2.2f,
                value = 40,
                capacity = 222f,
                autoFill = false,
                defaultContents = new List<LiquidStack>
                {
                    new LiquidStack("redblood", 10),
                    new LiquidStack("alienblood", 10),
                    new LiquidStack("blood", 10),
                },
                destroyAtZeroCondition = false,
                onlyHoldInHands = true,
                combineable = false,
                usable = true,
                usableWithLMB = true,
                autoAttack = true,
                usableOnLimb = true,
                tags = "tool",
                useAction = CarmineHanddrill.Use,
                useLimbAction = CarmineHanddrill.Cauterize,
            }.AddSpawnComponent<CarmineHanddrillBehaviour>(), Load(ItemDirectory + "carminehanddrill.png"));

            // Each moodle has a name key and a matching key with a "dsc" suffix. Digestion,
            // parasite, assimilation and ichor burn each have four stages, numbered 1 to 4 to
            // match the four stage sprites.
            CUCoreLib.Registries.LocaleRegistry.Register("moodle", "visceraedigestion1", "Being digested");
            CUCoreLib.Registries.LocaleRegistry.Register("moodle", "visceraedigestion1dsc", "The layer has started gnawing away at your skin.");
            CUCoreLib.Registries.LocaleRegistry.Register("moodle", "visceraedigestion2", "Digestion");
            CUCoreLib.Registries.LocaleRegistry.Register("moodle", "visceraedigestion2dsc", "Your blood weeps from where the flesh touched you; your skin will not heal like it normally does.");
            CUCoreLib.Registries.LocaleRegistry.Register("moodle", "visceraedigestion3", "Heavy digestion");
            CUCoreLib.Registries.LocaleRegistry.Register("moodle", "visceraedigestion3dsc", "You are becoming soup. There is not much time left.");
            CUCoreLib.Registries.LocaleRegistry.Register("moodle", "visceraedigestion4", "Dissolving");
            CUCoreLib.Registries.LocaleRegistry.Register("moodle", "visceraedigestion4dsc", "<i>You are being eaten.</i>");
            CUCoreLib.Registries.LocaleRegistry.Register("moodle", "visceraeparasite1", "Parasites");
            CUCoreLib.Registries.LocaleRegistry.Register("moodle", "visceraeparasite1dsc", "Something is living inside you. You feel a faint, persistent hunger.");
            CUCoreLib.Registries.LocaleRegistry.Register("moodle", "visceraeparasite2", "Parasites");
            CUCoreLib.Registries.LocaleRegistry.Register("moodle", "visceraeparasite2dsc", "Something is feeding inside you. You feel a stronger, more persistent hunger.");
            CUCoreLib.Registries.LocaleRegistry.Register("moodle", "visceraeparasite3", "Parasites");
            CUCoreLib.Registries.LocaleRegistry.Register("moodle", "visceraeparasite3dsc", "You are getting consumed from the inside-out.");
            CUCoreLib.Registries.LocaleRegistry.Register("moodle", "visceraeparasite4", "Infestation");
            CUCoreLib.Registries.LocaleRegistry.Register("moodle", "visceraeparasite4dsc", "<i>You are not sure who is feeding whom any more.</i>");
            CUCoreLib.Registries.LocaleRegistry.Register("moodle", "visceraeassimilation1", "Horrified");
            CUCoreLib.Registries.LocaleRegistry.Register("moodle", "visceraeassimilation1dsc", "Something about this place draws you in...");
            CUCoreLib.Registries.LocaleRegistry.Register("moodle", "visceraeassimilation2", "Horrified");
            CUCoreLib.Registries.LocaleRegistry.Register("moodle", "visceraeassimilation2dsc", "The longer you stay, the more it pulls on you.");
            CUCoreLib.Registries.LocaleRegistry.Register("moodle", "visceraeassimilation3", "Horrified");
            CUCoreLib.Registries.LocaleRegistry.Register("moodle", "visceraeassimilation3dsc", "...");
            CUCoreLib.Registries.LocaleRegistry.Register("moodle", "visceraeassimilation4", "Assimilated");
            CUCoreLib.Registries.LocaleRegistry.Register("moodle", "visceraeassimilation4dsc", "<i>You feel as if you are part of the layer.</i>");
            CUCoreLib.Registries.LocaleRegistry.Register("moodle", "visceraeichorburn1", "Ichor Burn");
            CUCoreLib.Registries.LocaleRegistry.Register("moodle", "visceraeichorburn1dsc", "Your skin burns of ichor.");
            CUCoreLib.Registries.LocaleRegistry.Register("moodle", "visceraeichorburn2", "Ichor Burn");
            CUCoreLib.Registries.LocaleRegistry.Register("moodle", "visceraeichorburn2dsc", "You feel uncomfortably exposed.");
            CUCoreLib.Registries.LocaleRegistry.Register("moodle", "visceraeichorburn3", "Ichor Burn");
            CUCoreLib.Registries.LocaleRegistry.Register("moodle", "visceraeichorburn3dsc", "Your skin is failing you.");
            CUCoreLib.Registries.LocaleRegistry.Register("moodle", "visceraeichorburn4", "Ichor Burn");
            CUCoreLib.Registries.LocaleRegistry.Register("moodle", "visceraeichorburn4dsc", "<i>The burn has eaten through.</i>");
            // The bubble moodle text says the first external hit is blocked. The blocking itself
            // is done elsewhere; this only registers the wording.
            CUCoreLib.Registries.LocaleRegistry.Register("moodle", "visceraebloodbubble", "Blood Bubble");
            CUCoreLib.Registries.LocaleRegistry.Register("moodle", "visceraebloodbubbledsc", "On the inside of the bubble, everything looks red. On the outside, you look horrifying. <color=lightblue>The first instance of external damage against you will be fully blocked.</color>");
            CUCoreLib.Registries.LocaleRegistry.Register("moodle", "visceraebloodbubblebreak", "Bubble Failing");
            CUCoreLib.Registries.LocaleRegistry.Register("moodle", "visceraebloodbubblebreakdsc", "<i>The bubble is about to shatter.</i>");

            // Bile. Toxic, drains consciousness, brutal sickness.
            RegisterLiquid("bilefluid", "Bile", "Bitter, acidic, and unnervingly yellow. It smells of decay...",
                new Color(0.85f, 0.95f, 0.45f), Color.white, 6,
                (Body body, CUCoreLib.Data.LiquidTileTouchContext context) =>
                {
                    // The touch callback runs while a body is inside a bile tile, with context
                    // carrying the time step. Nothing happens without both arguments.
                    if (body == null || context == null) return;
                    // Consciousness is moved toward 55, from either side, at 1.6 per second. At
                    // 100 consciousness with a 0.5 s step it becomes 99.2, and once it reaches 55
                    // it stays there.
                    body.consciousness = Mathf.MoveTowards(body.consciousness, 55f, context.DeltaTime * 1.6f);
                    // Sickness rises 0.12 per second of contact, unscaled by assimilation. The
                    // liquid tile's own SicknessPerSecond of 0.08 is set separately in
                    // RegisterLiquid.
                    body.sicknessAmount += context.DeltaTime * 0.12f;
                }, (float amount, Body body) =>
                {
                    // Drinking bile: happiness drops by a tenth of the amount, sickness rises by
                    // 0.35 per unit times the assimilation multiplier, and 0.4 per unit goes to
                    // both parasites and ichor burn.
                    if (body == null) return;
                    body.happiness -= amount * 0.1f;
                    float assimilationMultiplier = VisceraeAssimilation.FoodSicknessMultiplier(VisceraeAssimilation.Progress(body));
                    // Negative amounts are clamped to zero for sickness and ichor. Example: 100
                    // units with a multiplier of 1 adds 35 sickness and 40 to each hazard.
                    body.sicknessAmount += Mathf.Max(0f, amount) * 0.35f * assimilationMultiplier;
                    float ichor = Mathf.Max(0f, amount) * 0.4f;
                    VisceraeHazards.AddParasite(body, ichor);
                    VisceraeHazards.AddIchorBurn(body, ichor);
                }, 0.94f, onInject: (float amount, Limb limb) =>
                {
                    // Injection reaches the body through the limb, so a limb with no body is
                    // ignored.
                    if (limb == null || limb.body == null) return;
                    limb.body.happiness -= amount * 0.1f;
                    // Unlike drinking, injected sickness is not scaled by assimilation.
                    limb.body.sicknessAmount += Mathf.Max(0f, amount) * 0.35f;
                    // Injection weighs three times as much ichor as drinking (1.2 against 0.4 per
                    // unit). Injecting 10 units adds 12 to both parasites and ichor burn.
                    float ichor = Mathf.Max(0f, amount) * 1.2f;
                    VisceraeHazards.AddParasite(limb.body, ichor);
                    VisceraeHazards.AddIchorBurn(limb.body, ichor);
                }, magmaArt: FxDirectory + "biletexture.png", injectable: true);

            // Blood. Drinks as red blood, and the tile itself digests.
            RegisterLiquid("venousblood", "Blood", "Viscous and thick. What a strange color for blood...",
                new Color(0.9f, 0.25f, 0.22f), Color.white, 6,
                (Body body, CUCoreLib.Data.LiquidTileTouchContext context) =>
                {
                    // Blood tiles digest whoever touches them, and broken skin makes it worse.
                    if (body == null || context == null) return;
                    float seconds = context.DeltaTime;
                    // With broken skin, contact adds parasites at 1.2 per second and digestion at
                    // 1.1 per second. Unbroken skin takes only digestion, at 0.35 per second.
                    if (VisceraeHazards.HasBrokenSkin(body))
                    {
                        VisceraeHazards.AddParasite(body, seconds * 1.2f);
                        VisceraeHazards.AddDigestion(body, seconds * 1.1f, contact: true);
                    }
                    else VisceraeHazards.AddDigestion(body, seconds * 0.35f, contact: true);
                }, (float amount, Body body) =>
                {
                    // Drinking this blood does nothing of its own: it forwards to redblood's drink
                    // handler.
                    LiquidType redBlood;
                    // The redblood handler is looked up on each drink, not captured at
                    // registration, so it is whatever handler is installed on redblood at that
                    // moment. If redblood is absent, the drink has no effect.
                    if (body == null || !Liquids.Registry.TryGetValue("redblood", out redBlood)) return;
                    redBlood.onDrink(amount, body);
                }, 0.84f, fillLiquidId: "redblood", unobtainable: true, magmaArt: FxDirectory + "bloodtexture.png");
            // Runs after both liquids are registered. The redBloodHooked flag is set only once the
            // wrap succeeds, so a later call can still install it if redblood was not yet
            // available.
            HookRedBloodDrink();

            // Arthroplast takes its whole liquid definition from VisceraeArthroplast, and no tile
            // is registered for it here.
            CUCoreLib.Registries.LiquidRegistry.Register("arthroplast", VisceraeArthroplast.CreateLiquidInfo());

            // Bile cup made from bile bladder and bile liquid
            string bileCupId = "bilecup";
            // A bile cup starts full with 200 units of bile. Each hand use drinks 100 through the
            // WaterContainerItem component, so a full cup lasts two drinks.
            CUCoreLib.Registries.ItemRegistry.Register(bileCupId, new CUCoreLib.Data.CustomItemInfo()
            {
                fullName = "Bile Cup",
                description = "A bladder wall torn loose and rolled into a cup. It will not hold for long. Best transfer the bile inside quickly.",
                category = "nospawn",
                weight = 0.3f,
                value = 6,
                decayMinutes = 0f,
                capacity = 200f,
                autoFill = false,
                defaultContents = new List<LiquidStack> { new LiquidStack("bilefluid", 200f) },
                destroyAtZeroCondition = true,
                scaleWeightWithCondition = true,
                combineable = false,
                usable = true,
                usableWithLMB = true,
                useAction = (Body body, Item item) => { item.GetComponent<WaterContainerItem>().Drink(body, 100f); },
                IconAnimationId = "gullcup_anim"
            }.AddSpawnComponent<VisceraeBileCupBehaviour>(), Load(ItemDirectory + "gullcup.png"));

            // The weaver is a three-slot container that only takes items tagged "hematite" of up
            // to 1.5 weight. Scrap generation is left to HematiteWeaverBehaviour.
            string hematiteWeaverId = "hematiteweaver";
            CUCoreLib.Registries.ItemRegistry.Register(hematiteWeaverId, new CUCoreLib.Data.CustomItemInfo()
            {
                fullName = "Hematite Weaver",
                description = "A ring of living tissue with a piece of metal caught in the middle of it, still nurtured by flesh. " +
                              "<color=#FF2E51>Infinitely creates scrap metal.</color>",
                category = "container",
                weight = 2f,
                value = 30,
                Container = new CUCoreLib.Data.ContainerProperties
                {
                    Capacity = 3f,
                    EncumbranceReduction = 0f,
                    MaxWeightPerItem = 1.5f,
                    TagRestriction = new[] { "hematite" }
                }
            }.AddSpawnComponent<HematiteWeaverBehaviour>(), Load(ItemDirectory + "scrapgrowth.png"));

            // Tags the vanilla scrap metal as "hematite" so that it passes the weaver's
            // TagRestriction.
            CUCoreLib.Helpers.CUCoreUtils.EditVanillaItem("scrapmetal", (info) =>
            {
                // Stops the tag from being appended twice if this edit runs again. The check is a
                // substring test on the comma-separated tag string.
                if (info.tags.Contains("hematite")) return;
                info.tags += ",hematite";
                // SetTags is called after changing the tag string so the item's parsed tags pick
                // up the new entry.
                info.SetTags();
            });

            // Ancient matter has no decay. Each use sets assimilation to a fixed value instead of
            // adding to it, whatever the current progress.
            string ancientMatterId = "ancientmatter";
            CUCoreLib.Registries.ItemRegistry.Register(ancientMatterId, new CUCoreLib.Data.CustomItemInfo()
            {
                fullName = "Ancient Matter",
                description = "A cold and unnatural dense nodule. It does not feel like the flesh around it. " +
                              "<color=#FF2E51>Swallowing it makes the world forget how much of you it knows.</color>",
                category = "nospawn",
                weight = 0.4f,
                value = 60,
                combineable = true,
                decayMinutes = 0f,
                usable = true,
                usableWithLMB = true,
                destroyAtZeroCondition = true,
                tags = "cangetwet",
                useAction = (Body body, Item item) =>
                {
                    if (body == null || item == null) return;
                    // SetTo overwrites the progress, so eating it at any assimilation level lands
                    // on the same 1.11.
                    VisceraeAssimilation.SetTo(body, 1.11f);
                    item.condition--;
                    Sound.Play("goo", body.transform.position);
                }
            }, Load(ItemDirectory + "ancientmatter.png"));
        }

        /// <summary>
        /// Wraps the vanilla redblood drink handler so that its sickness is scaled by assimilation,
        /// and drinking it inside this layer raises assimilation.
        /// </summary>
        private static void HookRedBloodDrink()
        {
            LiquidType redBlood;
            // Returns without change if the wrap is already installed, redblood is not registered,
            // or redblood has no drink handler to wrap. Without the flag, a second call would wrap
            // the wrapper and scale the sickness twice.
            if (redBloodHooked || !Liquids.Registry.TryGetValue("redblood", out redBlood) || redBlood.onDrink == null) return;

            redBloodHooked = true;
            // The original handler is captured once here, and the wrapper calls it in place of
            // itself.
            LiquidType.OnDrink vanilla = redBlood.onDrink;
            redBlood.onDrink = (float ml, Body body) =>
            {
                if (body == null) return;
                // The multiplier is read before the vanilla handler runs, so it reflects
                // assimilation before this drink.
                float multiplier = VisceraeAssimilation.FoodSicknessMultiplier(VisceraeAssimilation.Progress(body));
                // Only the sickness the vanilla handler adds is rescaled; every other effect of
                // vanilla drinking is left as it is.
                float beforeSickness = body.sicknessAmount;
                vanilla(ml, body);
                float deltaSickness = body.sicknessAmount - beforeSickness;
                // Removes the unwanted share of the added sickness. If vanilla adds 4 and the
                // multiplier is 0.5, 4 × 0.5 = 2 is removed for a net +2. A multiplier of 1.5
                // gives 4 × (1 − 1.5) = −2, which adds 2 more for a net +6. Drinks that add no
                // sickness are left untouched.
                if (deltaSickness > 0f) body.sicknessAmount -= deltaSickness * (1f - multiplier);
                // Assimilation grows by 0.05 per ml only while the current world is this layer.
                // For example, 100 ml adds 5, and negative amounts add nothing.
                if (IsLayer(WorldGeneration.world)) VisceraeAssimilation.Add(body, Mathf.Max(0f, ml) * 0.05f);
            };
        }

        // ------------------------------------------------------------------------------------------
        // Placed things
        // ------------------------------------------------------------------------------------------
        internal static void RegisterBuildings()
        {
            // Each of the following registrations returns quietly when its sprite failed to load
            // in Initialize, so that building is simply absent.
            RegisterThornitoxSeed(); // Thornitox seeds
            RegisterMawflower(); // Biting mawflowers
            RegisterBloodstonePlant(); // Blood crystal plants
            RegisterVeinCurtain(); // Vein curtains
            RegisterEyestalk(); // Eyestalks
            RegisterBileBladder(); // Bile Bladder
            RegisterClawNest(); // Claw nests
            RegisterBloodvine(); // Bloodvine
            VisceraeLaserTrap.Register(); // Automated laser trap
            VisceraeMaw.Register(); // Maw + Mawtendrils

            // Blood grass
            ToxicGrassCulling.RegisterVariants("bloodgrass", "Blood Grass", bloodgrassSprites, 17f, 7, null, -0.5f);

            // Trees specific to this layer
            VisceraeTrees.Register();
            CUCoreLib.Data.CustomBuildingEntityDefinition galltree;
            // If the galltree definition already exists, its SpawnLayers is set to 0, the same
            // value every definition in this file uses.
            if (CUCoreLib.Registries.BuildingEntityRegistry.TryGetDefinition("galltree", out galltree)) galltree.SpawnLayers = 0;
            VisceraeGumtree.Register();

            // Monsters
            VisceraeMonsters.Register();
        }

        /// <summary>
        /// Thoxithorn seeds: ground clusters that drop a fang and sometimes a viscera chunk. Each
        /// instance's sprite is chosen from ThornSeedFrames by VisceraeVariantSprite.
        /// </summary>
        private static void RegisterThornitoxSeed()
        {
            // Uses the first frame only when the array exists and is non-empty; otherwise nothing
            // is registered.
            Sprite sprite = ThornSeedFrames != null && ThornSeedFrames.Length > 0 ? ThornSeedFrames[0] : null;
            if (sprite == null) return;

            string seedId = "thornitoxseed";
            // The per-chunk spawn counts are written as products: 1.5 × 0.6 = 0.9 and 1.8 × 0.6 =
            // 1.08. The other plants below use the same factor of 0.6 in some places.
            CUCoreLib.Registries.BuildingEntityRegistry.Register(seedId, new CUCoreLib.Data.CustomBuildingEntityDefinition
            {
                Name = "Thoxithorn Seed",
                Description = "Teeth that grow out of the crimson landscape in a gruesome imitation of flora.",
                Sprite = sprite,
                Health = 100f,
                HitSoundReferenceId = "plant",
                Placement = CUCoreLib.Data.BuildingPlacementType.Ground,
                GenerationStyle = CUCoreLib.Data.BuildingGenerationStyle.NoiseCluster,
                RequireGround = true,
                SpawnLayers = 0,
                SpawnMinPerChunk = 1.5f * 0.6f,
                SpawnMaxPerChunk = 1.8f * 0.6f,
                SurfaceOffset = SurfaceOffset(sprite, CUCoreLib.Data.BuildingPlacementType.Ground),
                RandomFlip = true,
                Components = new[] { typeof(VisceraeVariantSprite), typeof(VisceraePulseSquish), typeof(VisceraeAnatomyMarker), typeof(VisceraeLootBonus) },
                ItemsDropOnDestroy = new[]
                {
                    CUCoreLib.Registries.BuildingEntityRegistry.AddDrop("thoxithornfang", 1f, 0.7f, 1f),
                    CUCoreLib.Registries.BuildingEntityRegistry.AddDrop("viscerachunk", 0.5f, 0.6f, 1f),
                },
                GuaranteedDropAmount = 2,
                ConfigureInstance = (UnityEngine.GameObject instance) => { instance?.GetComponent<VisceraeVariantSprite>()?.SetVariants(ThornSeedFrames); },
            });
        }
        /// <summary>
        /// The mawflower's biting is handled by VisceraeMawBehaviour. Its spawn range is 0.34 to
        /// 0.408 per chunk, and the upper bound is 1.2 times the lower, as in most definitions
        /// here.
        /// </summary>
        private static void RegisterMawflower()
        {
            if (mawflowerSprite == null) return;

            string mawflowerId = "mawflower";
            CUCoreLib.Registries.BuildingEntityRegistry.Register(mawflowerId, new CUCoreLib.Data.CustomBuildingEntityDefinition
            {
                Name = "Mawflower",
                Description = "Despite the name, it is <i>not</i> a flower. It will munch on you if you get too close.",
                Sprite = mawflowerSprite,
                Health = 100f,
                HitSoundReferenceId = "plant",
                Placement = CUCoreLib.Data.BuildingPlacementType.Ground,
                GenerationStyle = CUCoreLib.Data.BuildingGenerationStyle.NoiseCluster,
                RequireGround = true,
                SpawnLayers = 0,
                SpawnMinPerChunk = 0.34f,
                SpawnMaxPerChunk = 0.408f,
                SurfaceOffset = SurfaceOffset(mawflowerSprite, CUCoreLib.Data.BuildingPlacementType.Ground),
                RandomFlip = true,
                Components = new[] { typeof(VisceraeMawBehaviour), typeof(VisceraeAnatomyMarker) },
                GuaranteedDropAmount = 3
            });
        }
        /// <summary>
        /// The bloodstone plant has two bloodstone drop entries. One has chance 1, the other 0.35,
        /// with different ranges of the last two arguments. GuaranteedDropAmount is 2.
        /// </summary>
        private static void RegisterBloodstonePlant()
        {
            Sprite sprite = BloodstoneFrames != null && BloodstoneFrames.Length > 0 ? BloodstoneFrames[0] : null;
            if (sprite == null) return;

            string bloodstonePlantId = "bloodstoneplant";
            CUCoreLib.Registries.BuildingEntityRegistry.Register(bloodstonePlantId, new CUCoreLib.Data.CustomBuildingEntityDefinition
            {
                Name = "Bloodstone Plant",
                Description = "Bile and pus have seemingly coalesced into the ends of tendrils, hard as a rock.",
                Sprite = sprite,
                Health = 100f,
                HitSoundReferenceId = "stone",
                Placement = CUCoreLib.Data.BuildingPlacementType.Ground,
                GenerationStyle = CUCoreLib.Data.BuildingGenerationStyle.NoiseCluster,
                RequireGround = true,
                SpawnLayers = 0,
                SpawnMinPerChunk = 1f * 0.6f,
                SpawnMaxPerChunk = 1.2f * 0.6f,
                SurfaceOffset = SurfaceOffset(sprite, CUCoreLib.Data.BuildingPlacementType.Ground),
                RandomFlip = true,
                Components = new[] { typeof(VisceraeVariantSprite), typeof(VisceraePulseSquish), typeof(VisceraeAnatomyMarker), typeof(VisceraeLootBonus) },
                ItemsDropOnDestroy = new[]
                {
                    CUCoreLib.Registries.BuildingEntityRegistry.AddDrop("bloodstone", 1f, 0.7f, 1f),
                    CUCoreLib.Registries.BuildingEntityRegistry.AddDrop("bloodstone", 0.35f, 0.5f, 0.9f),
                },
                GuaranteedDropAmount = 2,
                ConfigureInstance = (UnityEngine.GameObject instance) => { instance?.GetComponent<VisceraeVariantSprite>()?.SetVariants(BloodstoneFrames); },
            });
        }
        /// <summary>
        /// The curtain is placed on ceilings, but its surface offset is computed with Wall
        /// placement. SurfaceOffset therefore measures it by sprite height, not width.
        /// </summary>
        private static void RegisterVeinCurtain()
        {
            if (veinCurtainSprite == null) return;

            string curtainId = "veincurtain";
            CUCoreLib.Registries.BuildingEntityRegistry.Register(curtainId, new CUCoreLib.Data.CustomBuildingEntityDefinition
            {
                Name = "Vein Curtain",
                Description = "A fleshy tendril sprouting out from the ground.",
                Sprite = veinCurtainSprite,
                Health = 160f,
                HitSoundReferenceId = "plant",
                Placement = CUCoreLib.Data.BuildingPlacementType.Ceiling,
                GenerationStyle = CUCoreLib.Data.BuildingGenerationStyle.NoiseCluster,
                RequireGround = true,
                SpawnLayers = 0,
                SpawnMinPerChunk = 0.5f,
                SpawnMaxPerChunk = 0.6f,
                SurfaceOffset = SurfaceOffset(veinCurtainSprite, CUCoreLib.Data.BuildingPlacementType.Wall),
                RandomFlip = true,
                Components = new[] { typeof(VisceraeSurfaceFacing), typeof(VisceraePulseSquish), typeof(VisceraeAnatomyMarker) },
                ItemsDropOnDestroy = new[]
                {
                    CUCoreLib.Registries.BuildingEntityRegistry.AddDrop("viscerachunk", 1f, 0.6f, 1f),
                },
                GuaranteedDropAmount = 2,
            });
        }
        /// <summary>
        /// Registers a second description under "eyestalkgazedsc" next to the definition's own
        /// Description. The red "you" wording is kept separate from the normal text.
        /// </summary>
        private static void RegisterEyestalk()
        {
            if (eyestalkSprite == null) return;
            CUCoreLib.Registries.LocaleRegistry.Register("building", "eyestalkgazedsc",
                "An eye growing up out of the ground from a fleshy stalk. It's looking at <color=red>you</color>.");

            string eyestalkId = "eyestalk";
            CUCoreLib.Registries.BuildingEntityRegistry.Register(eyestalkId, new CUCoreLib.Data.CustomBuildingEntityDefinition
            {
                Name = "Eyestalk",
                Description = "An eye growing up out of the ground from a fleshy stalk. It's looking around at anything near it.",
                Sprite = eyestalkSprite,
                Health = 100f,
                HitSoundReferenceId = "plant",
                Placement = CUCoreLib.Data.BuildingPlacementType.Ground,
                GenerationStyle = CUCoreLib.Data.BuildingGenerationStyle.NoiseCluster,
                RequireGround = true,
                SpawnLayers = 0,
                SpawnMinPerChunk = 0.22f,
                SpawnMaxPerChunk = 0.264f,
                SurfaceOffset = SurfaceOffset(eyestalkSprite, CUCoreLib.Data.BuildingPlacementType.Ground),
                UseGlowPlantMaterial = true,
                RandomFlip = true,
                Components = new[] { typeof(VisceraeEyestalkBehaviour), typeof(VisceraePulseSquish), typeof(VisceraeAnatomyMarker) },
                ItemsDropOnDestroy = new[]
                {
                    CUCoreLib.Registries.BuildingEntityRegistry.AddDrop("vitreouseye", 0.6f, 0.3f, 0.9f),
                    CUCoreLib.Registries.BuildingEntityRegistry.AddDrop("bloodtendril", 0.2f, 0.5f, 1f),
                },
                GuaranteedDropAmount = 1,
                ConfigureInstance = (GameObject instance) =>
                {
                    // The tint and the light both use the same purple. The light is a child
                    // object, so it moves with the eyestalk and is destroyed with it.
                    if (instance == null) return;
                    SpriteRenderer spriteRenderer = instance.GetComponent<SpriteRenderer>();
                    if (spriteRenderer != null) spriteRenderer.color = new Color(0.7f, 0.4f, 0.9f); // Purple
                    
                    GameObject lightObject = new GameObject("Viscerae Light"); 
                    // Passing false keeps the child at the parent's local origin rather than its
                    // world position, so the light sits on the eyestalk.
                    lightObject.transform.SetParent(instance.transform, false);
                    UnityEngine.Rendering.Universal.Light2D light = lightObject.AddComponent<UnityEngine.Rendering.Universal.Light2D>();
                    light.lightType = UnityEngine.Rendering.Universal.Light2D.LightType.Point;
                    light.color = new Color(0.7f, 0.4f, 0.9f);
                    light.intensity = 0.6f;
                    // A 2D URP point light with 0.6 intensity and a 3-unit outer radius. It is
                    // added on top of UseGlowPlantMaterial from the definition.
                    light.pointLightOuterRadius = 3f;
                }
            });
        }
        /// <summary>
        /// The bile bladder is wall-mounted, and its only drop entry is a bile cup with chance 1.
        /// Its oozing is handled by VisceraeBileBladderBehaviour.
        /// </summary>
        private static void RegisterBileBladder()
        {
            Sprite sprite = BileBladderFrames != null && BileBladderFrames.Length > 0 ? BileBladderFrames[0] : null;
            if (sprite == null) return;

            string bladderId = "bilebladder";
            CUCoreLib.Registries.BuildingEntityRegistry.Register(bladderId, new CUCoreLib.Data.CustomBuildingEntityDefinition
            {
                Name = "Bile Bladder",
                Description = "An exposed node, one that continuously oozes bile from its pores.",
                Sprite = sprite,
                Health = 100f,
                HitSoundReferenceId = "plant",
                Placement = CUCoreLib.Data.BuildingPlacementType.Wall,
                GenerationStyle = CUCoreLib.Data.BuildingGenerationStyle.NoiseCluster,
                RequireGround = true,
                SpawnLayers = 0,
                SpawnMinPerChunk = 0.5f * 0.6f,
                SpawnMaxPerChunk = 0.6f * 0.6f,
                SurfaceOffset = SurfaceOffset(sprite, CUCoreLib.Data.BuildingPlacementType.Wall),
                RandomFlip = true,
                Components = new[] { typeof(VisceraeBileBladderBehaviour), typeof(VisceraePulseSquish), typeof(VisceraeAnatomyMarker) },
                ItemsDropOnDestroy = new[]
                {
                    CUCoreLib.Registries.BuildingEntityRegistry.AddDrop("bilecup", 1f, 1f, 1f),
                },
                GuaranteedDropAmount = 2,
            });
        }
        /// <summary>
        /// The claw nest takes its sprite from the ClawSprite property, loaded from
        /// "visclimbs.png". It drops viscera chunks from two entries, with chance 1 and chance 0.4.
        /// </summary>
        private static void RegisterClawNest()
        {
            Sprite sprite = ClawSprite;
            if (sprite == null) return;

            string clawNestId = "clawnest";
            CUCoreLib.Registries.BuildingEntityRegistry.Register(clawNestId, new CUCoreLib.Data.CustomBuildingEntityDefinition
            {
                Name = "Claw Nest",
                Description = "A gathering of rot and decay. While it normally feeds on the fleshy terrain, it won't hesitate to feed on your flesh either.",
                Sprite = sprite,
                Health = 100f,
                HitSoundReferenceId = "stone",
                Placement = CUCoreLib.Data.BuildingPlacementType.Ground,
                GenerationStyle = CUCoreLib.Data.BuildingGenerationStyle.NoiseCluster,
                RequireGround = true,
                SpawnLayers = 0,
                SpawnMinPerChunk = 0.26f,
                SpawnMaxPerChunk = 0.312f,
                SurfaceOffset = SurfaceOffset(sprite, CUCoreLib.Data.BuildingPlacementType.Ground),
                RandomFlip = true,
                Components = new[] { typeof(VisceraeClawTrapBehaviour), typeof(VisceraePulseSquish), typeof(VisceraeAnatomyMarker) },
                ItemsDropOnDestroy = new[]
                {
                    CUCoreLib.Registries.BuildingEntityRegistry.AddDrop("viscerachunk", 1f, 0.6f, 1f),
                    CUCoreLib.Registries.BuildingEntityRegistry.AddDrop("viscerachunk", 0.4f, 0.4f, 0.9f),
                },
                GuaranteedDropAmount = 3,
            });
        }
        /// <summary>
        /// Bloodvine is wall-placed and cannot be hit (CantHit). It carries Climbable, and
        /// PlaceCheck delegates to VisceraeVines.Allows. It has the highest spawn rate here, 1.9 to
        /// 2.28 per chunk.
        /// </summary>
        private static void RegisterBloodvine()
        {
            Sprite sprite = BloodvineBase != null && BloodvineBase.Length > 0 ? BloodvineBase[0] : null;
            if (sprite == null) return;

            string bloodvineId = "bloodvine";
            CUCoreLib.Registries.BuildingEntityRegistry.Register(bloodvineId, new CUCoreLib.Data.CustomBuildingEntityDefinition
            {
                Name = "Blood Vine",
                Description = "A collection of arteries, coiled together in a crude imitation of flora.",
                Sprite = sprite,
                Health = 100f,
                HitSoundReferenceId = "plant",
                Placement = CUCoreLib.Data.BuildingPlacementType.Wall,
                GenerationStyle = CUCoreLib.Data.BuildingGenerationStyle.NoiseCluster,
                RequireGround = true,
                CantHit = true,
                SpawnLayers = 0,
                SpawnMinPerChunk = 1.9f,
                SpawnMaxPerChunk = 2.28f,
                SurfaceOffset = SurfaceOffset(sprite, CUCoreLib.Data.BuildingPlacementType.Wall),
                CopyGlowPlantLayer = true,
                RandomFlip = true,
                Components = new[] { typeof(Climbable), typeof(VisceraeVine), typeof(VisceraePulseSquish), typeof(VisceraeAnatomyMarker) },
                PlaceCheck = VisceraeVines.Allows,
                ItemsDropOnDestroy = new[]
                {
                    CUCoreLib.Registries.BuildingEntityRegistry.AddDrop("bloodtendril", 1f, 0.6f, 1f),
                    CUCoreLib.Registries.BuildingEntityRegistry.AddDrop("bloodtendril", 0.3f, 0.5f, 0.9f),
                },
                GuaranteedDropAmount = 3,
            });
        }

        // ------------------------------------------------------------------------------------------
        // Recipes
        // ------------------------------------------------------------------------------------------
        internal static void RegisterRecipes()
        {
            // Polished plate: bile, redblood, a bloodstone and a viscera chunk, plus anything with
            // hammering quality 1. That last entry has destroyItem set to false.
            CUCoreLib.Registries.RecipeRegistry.Register(new Recipe
            {
                items = new List<RecipeItem>
                {
                    new RecipeItem(100f) { isLiquid = true, specificId = "bilefluid" },
                    new RecipeItem(20f) { isLiquid = true, specificId = "redblood" },
                    new RecipeItem() { specific = true, specificId = "bloodstone" },
                    new RecipeItem() { specific = true, specificId = "viscerachunk" },
                    new RecipeItem() { quality = new CraftingQuality("hammering", 1f), destroyItem = false }
                },
                result = new RecipeResult { id = "polishedplate", resultCondition = 1f },
                INT = 15,
                category = Recipes.RecipeCategory.Craft,
            });

            // Scrap cube from a bloodstone, 50 bile and 10 redblood, with a cutting-quality item
            // that has destroyItem set to false.
            CUCoreLib.Registries.RecipeRegistry.Register(new Recipe
            {
                items = new List<RecipeItem>
                {
                    new RecipeItem() { specific = true, specificId = "bloodstone" },
                    new RecipeItem(50f) { isLiquid = true, specificId = "bilefluid" },
                    new RecipeItem(10f) { isLiquid = true, specificId = "redblood" },
                    new RecipeItem() { quality = new CraftingQuality("cutting", 1f), destroyItem = false },
                },
                result = new RecipeResult { id = "scrapcube", resultCondition = 1f },
                INT = 14,
                category = Recipes.RecipeCategory.Craft,
            });

            // The hemostatic assimilator needs one of each of eight Viscerae items, including
            // clottingmush, plus 500 each of bile and redblood. It is the only medical recipe
            // here.
            CUCoreLib.Registries.RecipeRegistry.Register(new Recipe
            {
                items = new List<RecipeItem>
                {
                    new RecipeItem() { specific = true, specificId = "vitreouseye" },
                    new RecipeItem() { specific = true, specificId = "bloodtendril" },
                    new RecipeItem() { specific = true, specificId = "viscerameat" },
                    new RecipeItem() { specific = true, specificId = "viscerachunk" },
                    new RecipeItem() { specific = true, specificId = "bloodstone" },
                    new RecipeItem() { specific = true, specificId = "clottingmush" },
                    new RecipeItem() { specific = true, specificId = "bloodgum" },
                    new RecipeItem() { specific = true, specificId = "polishedplate" },
                    new RecipeItem(500f) { isLiquid = true, specificId = "bilefluid" },
                    new RecipeItem(500f) { isLiquid = true, specificId = "redblood" }
                },
                result = new RecipeResult { id = "hemostaticassimilator" },
                INT = 17,
                category = Recipes.RecipeCategory.Medical,
            });

            // Arthroplast's recipe is registered by its own class, between the medical recipe
            // above and the gun edits below.
            VisceraeArthroplast.RegisterRecipe();

            // Gives four vanilla firearms a "gun" crafting quality. The thorn slinger recipe below
            // requires gun quality 1 with destroyItem false, and any of these guns can meet that.
            CUCoreLib.Helpers.CUCoreUtils.EditVanillaItem ("pistol", info => {
                info.qualities.Add(CUCoreLib.Helpers.CUCoreUtils.CreateCraftingQuality("gun", "Gun"));
            });
            CUCoreLib.Helpers.CUCoreUtils.EditVanillaItem ("rifle", info => {
                info.qualities.Add(CUCoreLib.Helpers.CUCoreUtils.CreateCraftingQuality("gun", "Gun"));
            });
            CUCoreLib.Helpers.CUCoreUtils.EditVanillaItem ("makeshiftrifle", info => {
                info.qualities.Add(CUCoreLib.Helpers.CUCoreUtils.CreateCraftingQuality("gun", "Gun"));
            });
            CUCoreLib.Helpers.CUCoreUtils.EditVanillaItem ("shotgun", info => {
                info.qualities.Add(CUCoreLib.Helpers.CUCoreUtils.CreateCraftingQuality("gun", "Gun"));
            });
            // Thorn slinger: two fangs (listed as two separate entries, one per item), bloodstone,
            // tendril, bloodgum, 30 redblood and a gun.
            CUCoreLib.Registries.RecipeRegistry.Register(new Recipe
            {
                items = new List<RecipeItem>
                {
                    new RecipeItem() { specific = true, specificId = "thoxithornfang" },
                    new RecipeItem() { specific = true, specificId = "thoxithornfang" },
                    new RecipeItem() { specific = true, specificId = "bloodstone" },
                    new RecipeItem() { specific = true, specificId = "bloodtendril" },
                    new RecipeItem() { specific = true, specificId = "bloodgum" },
                    new RecipeItem(30f) { isLiquid = true, specificId = "redblood" },
                    new RecipeItem() { quality = new CraftingQuality("gun", 1f), destroyItem = false }
                },
                result = new RecipeResult { id = "thornslinger", resultCondition = 1f },
                INT = 16,
                category = Recipes.RecipeCategory.Tools,
            });

            // Infinite steak takes five viscera meats, 20 redblood, a heat source and three
            // separate "meat" quality entries, all with destroyItem false.
            CUCoreLib.Registries.RecipeRegistry.Register(new Recipe
            {
                items = new List<RecipeItem>
                {
                    new RecipeItem() { specific = true, specificId = "viscerameat" },
                    new RecipeItem() { specific = true, specificId = "viscerameat" },
                    new RecipeItem() { specific = true, specificId = "viscerameat" },
                    new RecipeItem() { specific = true, specificId = "viscerameat" },
                    new RecipeItem() { specific = true, specificId = "viscerameat" },
                    new RecipeItem(20f) { isLiquid = true, specificId = "redblood" },
                    new RecipeItem() { quality = new CraftingQuality("heatsource", 1f), destroyItem = false },
                    new RecipeItem() { quality = new CraftingQuality("meat", 1f), destroyItem = false },
                    new RecipeItem() { quality = new CraftingQuality("meat", 1f), destroyItem = false },
                    new RecipeItem() { quality = new CraftingQuality("meat", 1f), destroyItem = false }
                },
                result = new RecipeResult { id = "infinitesteak", resultCondition = 1f },
                INT = 15,
                category = Recipes.RecipeCategory.Food,
            });

            // The Carmine pouch is built from the vanilla materialpouch plus two tendrils,
            // bloodgum, a polished plate, redblood and a nails-quality item.
            CUCoreLib.Registries.RecipeRegistry.Register(new Recipe
            {
                items = new List<RecipeItem>
                {
                    new RecipeItem() { specific = true, specificId = "materialpouch" },
                    new RecipeItem() { specific = true, specificId = "bloodtendril" },
                    new RecipeItem() { specific = true, specificId = "bloodtendril" },
                    new RecipeItem() { specific = true, specificId = "bloodgum" },
                    new RecipeItem() { specific = true, specificId = "polishedplate" },
                    new RecipeItem(20f) { isLiquid = true, specificId = "redblood" },
                    new RecipeItem() { quality = new CraftingQuality("nails", 1f), destroyItem = false }
                },
                result = new RecipeResult { id = "carminematerialpouch", resultCondition = 1f },
                INT = 15,
                category = Recipes.RecipeCategory.Backpack,
            });
            // The Carmine backpack starts from the vanilla bigpack and string. It is the only
            // recipe here needing embrashard, and it has no tool quality entry.
            CUCoreLib.Registries.RecipeRegistry.Register(new Recipe
            {
                items = new List<RecipeItem>
                {
                    new RecipeItem() { specific = true, specificId = "string" },
                    new RecipeItem() { specific = true, specificId = "bigpack" },
                    new RecipeItem() { specific = true, specificId = "bloodtendril" },
                    new RecipeItem() { specific = true, specificId = "bloodtendril" },
                    new RecipeItem() { specific = true, specificId = "embrashard" },
                    new RecipeItem() { specific = true, specificId = "bloodgum" },
                    new RecipeItem(20f) { isLiquid = true, specificId = "redblood" }
                },
                result = new RecipeResult { id = "carminebackpack", resultCondition = 1f },
                INT = 15,
                category = Recipes.RecipeCategory.Backpack,
            });
            // The hematite weaver consumes one scrapmetal as its seed, together with tissue parts,
            // redblood and a hammering-quality item. It is filed under the Backpack category.
            CUCoreLib.Registries.RecipeRegistry.Register(new Recipe
            {
                items = new List<RecipeItem>
                {
                    new RecipeItem() { specific = true, specificId = "viscerachunk" },
                    new RecipeItem() { specific = true, specificId = "bloodtendril" },
                    new RecipeItem() { specific = true, specificId = "bloodtendril" },
                    new RecipeItem() { specific = true, specificId = "bloodstone" },
                    new RecipeItem() { specific = true, specificId = "scrapmetal" },
                    new RecipeItem(20f) { isLiquid = true, specificId = "redblood" },
                    new RecipeItem() { quality = new CraftingQuality("hammering", 1f), destroyItem = false }
                },
                result = new RecipeResult { id = "hematiteweaver", resultCondition = 1f },
                INT = 15,
                category = Recipes.RecipeCategory.Backpack,
            });
            // Four separate bloodtendril entries make four tendrils, with rope, bloodgum and 10
            // redblood, for the cordage.
            CUCoreLib.Registries.RecipeRegistry.Register(new Recipe
            {
                items = new List<RecipeItem>
                {
                    new RecipeItem() { specific = true, specificId = "rope" },
                    new RecipeItem() { specific = true, specificId = "bloodtendril" },
                    new RecipeItem() { specific = true, specificId = "bloodtendril" },
                    new RecipeItem() { specific = true, specificId = "bloodtendril" },
                    new RecipeItem() { specific = true, specificId = "bloodtendril" },
                    new RecipeItem() { specific = true, specificId = "bloodgum" },
                    new RecipeItem(10f) { isLiquid = true, specificId = "redblood" }
                },
                result = new RecipeResult { id = "bloodvinecordage", resultCondition = 1f },
                INT = 14,
                category = Recipes.RecipeCategory.Backpack,
            });
            // The handdrill needs hammering quality 2, the highest quality level asked for in
            // these recipes. dontDrainResultLiquid is set on its result, which starts with the
            // default blood contents given at registration.
            CUCoreLib.Registries.RecipeRegistry.Register(new Recipe
            {
                items = new List<RecipeItem>
                {
                    new RecipeItem() { specific = true, specificId = "thoxithornfang" },
                    new RecipeItem() { specific = true, specificId = "thoxithornfang" },
                    new RecipeItem() { specific = true, specificId = "thoxithornfang" },
                    new RecipeItem() { specific = true, specificId = "bloodstone" },
                    new RecipeItem() { specific = true, specificId = "bloodstone" },
                    new RecipeItem() { specific = true, specificId = "viscerameat" },
                    new RecipeItem() { specific = true, specificId = "viscerachunk" },
                    new RecipeItem() { specific = true, specificId = "circuitboard" },
                    new RecipeItem() { quality = new CraftingQuality("hammering", 2f), destroyItem = false }
                },
                result = new RecipeResult { id = "carminehanddrill", resultCondition = 1f, dontDrainResultLiquid = true },
                INT = 16,
                category = Recipes.RecipeCategory.Tools,
            });

            // The activated pulse core uses a pulsecore entry with 0.3 as its argument and 500
            // redblood. Like the handdrill, it sets dontDrainResultLiquid on the result.
            CUCoreLib.Registries.RecipeRegistry.Register(new Recipe
            {
                items = new List<RecipeItem>
                {
                    new RecipeItem(0.3f) { specific = true, specificId = "pulsecore" },
                    new RecipeItem(500f) { isLiquid = true, specificId = "redblood" },
                    new RecipeItem() { specific = true, specificId = "bloodstone" },
                    new RecipeItem() { specific = true, specificId = "viscerameat" },
                    new RecipeItem() { specific = true, specificId = "viscerachunk" },
                    new RecipeItem() { specific = true, specificId = "polishedplate" },
                    new RecipeItem() { quality = new CraftingQuality("hammering", 1f), destroyItem = false }
                },
                result = new RecipeResult { id = "activatedpulsecore", resultCondition = 1f, dontDrainResultLiquid = true },
                INT = 17,
                category = Recipes.RecipeCategory.Tools,
            });

            // Produces 100 water from 200 redblood and a viscera chunk. The sporefilter entry has
            // destroyItem set to false.
            CUCoreLib.Registries.RecipeRegistry.Register(new Recipe
            {
                items = new List<RecipeItem>
                {
                    new RecipeItem(200f) { specific = true, isLiquid = true, specificId = "redblood" },
                    new RecipeItem(0.1f) { specific = true, specificId = "sporefilter", destroyItem = false },
                    new RecipeItem() { specific = true, specificId = "viscerachunk" },
                },
                result = new RecipeResult { id = "water", isLiquid = true, resultCondition = 100f },
                INT = 13,
                category = Recipes.RecipeCategory.Craft,
            });
        }

        // ------------------------------------------------------------------------------------------
        // Helpers
        // ------------------------------------------------------------------------------------------
        internal static bool IsLayer(WorldGeneration world) { return LayerRouting.Is(world, LayerRouting.Biome.Viscerae); }

        /// <summary>
        /// Plain Euclidean range test against the main camera. Squared distances avoid a square
        /// root: dx = 3 and dy = 4 give 25, which passes for range 5 because 25 ≤ 25.
        /// </summary>
        internal static bool NearCamera(Vector2 position, float range)
        {
            PlayerCamera camera = PlayerCamera.main;
            // With no main camera, every position counts as near.
            if (camera == null) return true;
            float dx = camera.transform.position.x - position.x;
            float dy = camera.transform.position.y - position.y;
            return (dx * dx + dy * dy) <= range * range;
        }

        // Level-select card + game-over/advance card: surface header and description for this biome.
        internal static void LoadTitle(WorldGeneration world)
        {
            // For any other world this does nothing, so the layer's presentation never overrides
            // another biome's card.
            if (!IsLayer(world)) return;
            LayerRouting.ApplyPresentation(world);
        }

        // World generation entry point
        internal static void GenerateTerrain(WorldGeneration world)
        {
            if (!IsLayer(world)) return;
            // The three chasm lists are cleared before generation so they hold only this world's
            // chasms. They are read as parallel lists by index.
            ChasmTops.Clear(); ChasmDepths.Clear(); ChasmWidths.Clear();
            VisceraeWorldgen.Generate(world);
            // The revision is bumped only after Generate returns. Code that cached an earlier
            // revision can see that the chasm lists were rebuilt.
            ChasmRevision++;
        }

        // World entity placement entry point
        internal static void PlaceEntities(WorldGeneration world)
        {
            if (!IsLayer(world)) return;
            // Syncs transforms before placement so physics queries made while placing content see
            // objects at their current positions.
            Physics2D.SyncTransforms();
            VisceraeVisuals.CreateBackground(world);
            VisceraeWorldgen.PlaceContent(world);
        }

        /// <summary>
        /// Chasm data for the current world: top position, depth and width share one index per
        /// chasm. GenerateTerrain clears all three lists and only then calls generation.
        /// </summary>
        internal static readonly List<Vector2Int> ChasmTops = new List<Vector2Int>();
        internal static readonly List<int> ChasmDepths = new List<int>();
        internal static readonly List<int> ChasmWidths = new List<int>();
        /// <summary>
        /// Counts terrain generations for this layer, incremented once per GenerateTerrain that
        /// passes IsLayer.
        /// </summary>
        internal static int ChasmRevision;

        // Player spawn placement entry point
        internal static void PlacePlayerAtTop(WorldGeneration world)
        {
            // Spawn placement is delegated to LayerSpawn, and only for this layer.
            if (!IsLayer(world)) return;
            LayerSpawn.Place(world);
        }

        /// <summary>
        /// Set by HookRedBloodDrink once the redblood handler has been wrapped, so the wrap is
        /// installed at most once.
        /// </summary>
        private static bool redBloodHooked;

        // World environment entry point
        private static WorldGeneration tintedWorld;
        /// <summary>
        /// Values saved from tintedWorld before this layer changed them. They are restored, and
        /// tintedWorld cleared, when the layer is left or another world takes its place.
        /// </summary>
        private static Color previousAmbientColor;
        private static Color previousFogColor;
        private static float previousFogAmount;
        /// <summary>
        /// Keeps this layer's environment applied and restores the previous world's environment on
        /// leaving. It is meant to be called repeatedly: the snapshot is taken once per world,
        /// while forceRain and the three Ensure calls run every time.
        /// </summary>
        internal static void ApplyEnvironment(WorldGeneration world)
        {
            // Restores the snapshot when this layer is left or a different world arrives. It must
            // run before the snapshot below so that a world switch first hands the old world
            // back its own ambient light, fog and rain, and only then records the new one.
            if (tintedWorld != null && (tintedWorld != world || !IsLayer(world)))
            {
                if (tintedWorld.ambientLight != null) tintedWorld.ambientLight.color = previousAmbientColor;
                if (tintedWorld.fogSprite != null) tintedWorld.fogSprite.color = previousFogColor;
                tintedWorld.fogAmount = previousFogAmount;
                // forceRain is reset to false rather than to a saved value, because no snapshot of
                // it is taken.
                tintedWorld.forceRain = false;
                tintedWorld = null;
            }
            // Outside this layer, the visuals, heartbeat and ambience helpers are removed on every
            // call, even when nothing was tinted.
            if (!IsLayer(world)) { VisceraeVisuals.Remove(); VisceraeHeartbeat.Remove(); VisceraeAmbience.Remove(); return; }
            // The snapshot is taken only for a new world. A second call for the same world would
            // otherwise record this layer's own tint as the "previous" colours.
            if (tintedWorld != world)
            {
                tintedWorld = world;
                // A missing ambient light or fog sprite is recorded as white. The restore above
                // skips that object anyway.
                previousAmbientColor = world.ambientLight != null ? world.ambientLight.color : Color.white;
                previousFogColor = world.fogSprite != null ? world.fogSprite.color : Color.white;
                previousFogAmount = world.fogAmount;
            }
            // Set again on every call, not only when the world changes. The restore above is the
            // only place in this class that clears it.
            world.forceRain = true;
            // The three Ensure calls run on every call, so they must tolerate being called when
            // their object already exists.
            VisceraeVisuals.Ensure(world);
            VisceraeHeartbeat.Ensure(world);
            VisceraeAmbience.Ensure(world);
        }

        /// <summary>
        /// Minor rain-tint polish after the sky-colour/presence controller has been applied.
        /// </summary>
        internal static void ApplyRainTint(WorldGeneration world)
        {
            // Does nothing outside this layer or when the world has no rain sprite.
            if (!IsLayer(world) || world.rainSprite == null) return;
            world.forceRain = true;
            // Raises fungusRainIntensity to at least 0.06 without lowering a higher value. At 0.02
            // it becomes 0.06; at 0.3 it stays 0.3.
            world.fungusRainIntensity = Mathf.Max(world.fungusRainIntensity, 0.06f);
            // The rain sprite becomes white with its alpha set to that intensity, replacing
            // whatever tint it had.
            world.rainSprite.color = new Color(1f, 1f, 1f, world.fungusRainIntensity);
        }

        /// <summary>
        /// Insanity and the bubble overlay are applied for any world, passing null when there is no
        /// camera. The blur-pass screen tint below is applied only in this layer.
        /// </summary>
        internal static void ApplyScreenDarkness(PlayerCamera camera)
        {
            VisceraeInsanity.Apply(camera != null ? camera.body : null);
            VisceraeBubbleOverlay.Apply(camera != null ? camera.body : null);
            Material blur = camera != null ? camera.blurPass : null;
            // Outside the layer, or with no blur material, the screen tint is switched off instead
            // of applied.
            if (!IsLayer(WorldGeneration.world) || blur == null)
            {
                // The droplet colour is reset to white only if this layer had applied the screen.
                // The flag is cleared either way, so the reset happens once per exit.
                if (VisceraeVisuals.ScreenApplied && blur != null) blur.SetColor("_DropletColor", Color.white);
                VisceraeVisuals.ScreenApplied = false;
                return;
            }
            VisceraeVisuals.ApplyScreen(camera);
        }

        /// <summary>
        /// Stages are 1-based: stage 3 returns digestionMoodles[2]. Stage 0, stage 5 with four
        /// sprites, or sprites never loaded all return null.
        /// </summary>
        internal static Sprite GetDigestionMoodle(int stage)
        {
            if (digestionMoodles == null || stage < 1 || stage > digestionMoodles.Length) return null;
            return digestionMoodles[stage - 1];
        }

        /// <summary>
        /// Read-only access to the moodle sprites loaded in Initialize. They are null before it
        /// runs.
        /// </summary>
        internal static Sprite ParasiteMoodle { get { return parasiteMoodle; } }

        /// <summary>
        /// Same 1-based rule as GetDigestionMoodle, applied to the four assimilation stage sprites.
        /// </summary>
        internal static Sprite GetAssimilationMoodle(int stage)
        {
            if (assimilationMoodles == null || stage < 1 || stage > assimilationMoodles.Length) return null;
            return assimilationMoodles[stage - 1];
        }

        internal static Sprite IchorBurnMoodle { get { return ichorBurnMoodle; } }
        internal static Sprite BubbleMoodle { get { return bubbleMoodle; } }
        internal static Sprite BubbleBreakMoodle { get { return bubbleBreakMoodle; } }

        /// <summary>
        /// Only blood sand tiles count as an edible surface. Tile 0 and unregistered arrays never
        /// match.
        /// </summary>
        internal static bool IsEdibleSurface(ushort tile) { return Contains(bloodsandTiles, tile); }
        internal static bool IsPus(ushort tile) { return Contains(pusTiles, tile); }

        /// <summary>
        /// True for any registered tissue variant except charred flesh, which IsCharred tests on
        /// its own.
        /// </summary>
        internal static bool IsTissue(ushort tile)
        {
            return Contains(fleshTiles, tile) || Contains(rottedTiles, tile) || Contains(tumorTiles, tile) ||
                   Contains(boneslimeTiles, tile) || Contains(pusTiles, tile) || Contains(bloodsandTiles, tile) ||
                   Contains(bloodrockTiles, tile);
        }

        internal static bool IsCharred(ushort tile) { return Contains(charredTiles, tile); }

        /// <summary>
        /// True only if there is at least one map and every map has at least one variant. Null,
        /// empty, or partly empty arrays all fail.
        /// </summary>
        internal static bool HasTilemaps(ushort[][] maps)
        {
            return maps != null && maps.Length > 0 && Array.TrueForAll(maps, variants => variants != null && variants.Length > 0);
        }

        /// <summary>
        /// All eight tile families must have registered fully. A single failed variant empties its
        /// family in RegisterTileVariants and makes this false.
        /// </summary>
        internal static bool AllTilesRegistered()
        {
            return HasTilemaps(fleshTiles) && HasTilemaps(rottedTiles) && HasTilemaps(charredTiles) &&
                   HasTilemaps(tumorTiles) && HasTilemaps(boneslimeTiles) && HasTilemaps(pusTiles) &&
                   HasTilemaps(bloodsandTiles) && HasTilemaps(bloodrockTiles);
        }

        /// <summary>
        /// Picks a random map, then a random variant in it; UnityEngine's integer Range excludes
        /// its upper bound. The arrays must be non-empty (check HasTilemaps first), because
        /// Range(0, 0) returns 0 and indexing an empty array fails.
        /// </summary>
        internal static ushort Pick(ushort[][] maps)
        {
            ushort[] variants = maps[UnityEngine.Random.Range(0, maps.Length)];
            return variants[UnityEngine.Random.Range(0, variants.Length)];
        }

        /// <summary>
        /// Linear search through every variant array. Null inner arrays are skipped, and a tile
        /// value of 0 never matches.
        /// </summary>
        internal static bool Contains(ushort[][] maps, ushort tile)
        {
            if (maps == null || tile == 0) return false;
            foreach (ushort[] variants in maps) if (variants != null && Array.IndexOf(variants, tile) >= 0) return true;
            return false;
        }

        /// <summary>
        /// Builds a fractal FastNoiseLite generator with its fractal gain fixed at 0.5. The seed is
        /// used as given when it is 0 or more; the default of -1 draws a random seed from 0 up to
        /// int.MaxValue exclusive.
        /// </summary>
        internal static FastNoiseLite Noise(FastNoiseLite.NoiseType type, float frequency,
                                            FastNoiseLite.FractalType fractal, int octaves, int seed = -1)
        {
            FastNoiseLite noise = new FastNoiseLite(seed >= 0 ? seed : UnityEngine.Random.Range(0, int.MaxValue));
            noise.SetNoiseType(type);
            noise.SetFrequency(frequency);
            noise.SetFractalType(fractal);
            noise.SetFractalOctaves(octaves);
            noise.SetFractalGain(0.5f);
            return noise;
        }

        /// <summary>
        /// World sprites load from this assembly's embedded resources at 8 pixels per unit. A
        /// 16-pixel tile is therefore 2 world units across.
        /// </summary>
        internal static Sprite Load(string resource)
        {
            return CUCoreLib.Helpers.AssetLoader.LoadEmbeddedSprite(resource, 8f, typeof(Viscerae).Assembly);
        }

        /// <summary>Loads a UI sprite from this assembly's embedded resources.</summary>
        private static Sprite LoadUi(string resource)
        {
            return CUCoreLib.Helpers.AssetLoader.LoadUISprite(resource, typeof(Viscerae).Assembly);
        }

        /// <summary>
        /// Same loader as Load but at 100/3 ≈ 33.3 pixels per unit, so a 100-pixel icon spans 3
        /// units.
        /// </summary>
        private static Sprite LoadWoundIcon(string resource)
        {
            return CUCoreLib.Helpers.AssetLoader.LoadEmbeddedSprite(resource, 100f / 3f, typeof(Viscerae).Assembly);
        }

        /// <summary>Cuts a sheet into a single-variant map.</summary>
        private static Sprite[][] Strip(string resource, int variants)
        {
            // Wraps the cut strip as a single map, e.g. 5 sprites become [[s0..s4]]. An empty cut
            // gives no maps, so RegisterTileVariants returns empty for that family.
            Sprite[] sprites = ToxicTilemap.LoadSprites(resource, 16, 16, variants);
            return sprites.Length > 0 ? new[] { sprites } : Array.Empty<Sprite[]>();
        }

        /// <summary>
        /// Registers a liquid and its world tile in two steps: first the liquid with its drink and
        /// inject handlers, then the tile with its touch handler and movement values. Optional
        /// magma-style art is applied last, to the tile.
        /// </summary>
        private static void RegisterLiquid(string id, string name, string description, Color color, Color tint, int existingByte,
            Action<Body, CUCoreLib.Data.LiquidTileTouchContext> onTouch, LiquidType.OnDrink onDrink, float drag = 0.94f,
            string fillLiquidId = null, bool unobtainable = false, string magmaArt = null, bool injectable = false,
            LiquidType.OnHealthUse onInject = null)
        {
            // Every liquid registered through this helper is worth 9 per litre, whatever its id.
            CUCoreLib.Registries.LiquidRegistry.Register(id, new CUCoreLib.Data.CustomLiquidInfo
            {
                name = name,
                description = description,
                color = color,
                valuePerLiter = 9f,
                unobtainable = unobtainable,
                injectable = injectable,
                onDrink = onDrink,
                onInject = onInject
            });
            // FillLiquidId defaults to the liquid's own id. Venous blood overrides it with
            // "redblood", so filling from its tile gives redblood. The existing byte sets which
            // vanilla liquid visual the tile reuses, and SpawnAmount 0 keeps it from spawning on
            // its own.
            CUCoreLib.Data.CustomLiquidTileInfo liquidTile = new CUCoreLib.Data.CustomLiquidTileInfo
            {
                LiquidId = id,
                FillLiquidId = fillLiquidId ?? id,
                ExistingVisualLiquidByte = (byte)existingByte,
                Tint = tint,
                VisualMode = CUCoreLib.Data.LiquidTileVisualMode.ReplaceWithNoFill,
                SpawnAmount = 0.0f,
                SpawnLayers = 0,
                MaxFloodFill = 96,
                Buoyancy = 0.5f,
                Drag = drag,
                SicknessPerSecond = 0.08f,
                WetnessPerSecond = 22f,
                OnTouch = onTouch
            };
            // The tile is registered under the same id as the liquid. WorldByte later looks up the
            // tile's byte by that id.
            CUCoreLib.Registries.LiquidTileRegistry.Register(id, liquidTile);
            // Magma art takes the resource path and the same tile info object just registered.
            if (magmaArt != null) LiquidVisuals.UseMagmaArt(id, liquidTile, magmaArt);
        }

        /// <summary>
        /// Registers every variant of every map as its own tile and returns the indices in the same
        /// [map][variant] shape. Ids are built as id + "m" + map + "v" + variant, e.g.
        /// "viscerafleshm0v2".
        /// </summary>
        private static ushort[][] RegisterTileVariants(string id, string name, Sprite[][] maps, float health, ItemDrop[] drops = null, float toxicity = 0.02f, Body.SleepQuality sleepQuality = default(Body.SleepQuality))
        {
            // A missing or empty sprite set gives an empty result, which HasTilemaps reports as
            // not registered.
            if (maps == null || maps.Length == 0) return Array.Empty<ushort[]>();

            // One inner array is allocated per map before its variants are registered, so a
            // failure part-way is caught before the result is returned.
            ushort[][] registered = new ushort[maps.Length][];
            for (int map = 0; map < maps.Length; map++)
            {
                // All-or-nothing: one empty map discards everything built so far and returns
                // empty.
                if (maps[map] == null || maps[map].Length == 0) return Array.Empty<ushort[]>();
                registered[map] = new ushort[maps[map].Length];
                for (int variant = 0; variant < maps[map].Length; variant++)
                {
                    string tileId = CUCoreLib.Registries.TileRegistry.Register(id + "m" + map + "v" + variant, new CUCoreLib.Data.CustomTileDefinition
                    {
                        Name = name,
                        Sprite = maps[map][variant],
                        Health = health,
                        Drops = drops,
                        HitSound = "flesh",
                        Toxicity = toxicity,
                        SleepQuality = sleepQuality,
                        GenerationStyle = CUCoreLib.Data.TileGenerationStyle.Full,
                        SpawnLayers = 0
                    });
                    // The registry must return a non-empty id and resolve it to an index. If
                    // either fails for one variant, the whole family comes back empty. TryGetIndex
                    // writes straight into the result slot.
                    if (string.IsNullOrEmpty(tileId) || !CUCoreLib.Registries.TileRegistry.TryGetIndex(tileId, out registered[map][variant]))
                        return Array.Empty<ushort[]>();
                }
            }

            return registered;
        }
        /// <summary>
        /// Offset from the attachment surface: half the sprite's extent along the placement axis in
        /// world units, minus 0.05, and never below 0.05. A 16-pixel-tall ground sprite at 8 pixels
        /// per unit gives 16 / 8 × 0.5 − 0.05 = 0.95.
        /// </summary>
        internal static float SurfaceOffset(Sprite sprite, CUCoreLib.Data.BuildingPlacementType placement)
        {
            // A missing sprite, or one with zero or negative pixels per unit, gets a fixed 0.5.
            // This also keeps the division below from going to infinity.
            if (sprite == null || sprite.pixelsPerUnit <= 0f) return 0.5f;
            // Only Ceiling placement measures width. Ground and Wall both use height, which is why
            // the vein curtain's Wall argument measures its height.
            float axialSize = placement == CUCoreLib.Data.BuildingPlacementType.Ceiling ? sprite.rect.width : sprite.rect.height;
            return Mathf.Max(0.05f, axialSize / sprite.pixelsPerUnit * 0.5f - 0.05f);
        }
    }
}
