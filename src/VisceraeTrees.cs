/*
 * Registers the gall tree as a generated prop and builds each placed tree's tall sprite from
 * stacked parts. Register measures the tallest part sprites. The placement check uses those
 * heights to count how many trunk sections fit in the open rows above a floor cell, and keeps
 * accepted trees apart using a list that Place clears before each run. At start, Compose picks a
 * trunk, that many sections and a crown by floor position, bakes them into one sprite and fits the
 * collider to the column.
 */
using System.Collections.Generic;
using CUCoreLib.Data;
using CUCoreLib.Registries;
using UnityEngine;

namespace NewDescents
{
    internal static class VisceraeTrees
    {
        internal const string TreeId = "galltree";
        private const int MinSections = 3;
        private const int MaxSections = 7;
        private const int CanopyReach = 2;
        private const int TreeSpacing = 4;
        private const int CanopyLap = 1;

        /// <summary>
        /// Pixel heights set by Register and read by CellsTall, so placement depends on Register
        /// having run.
        /// </summary>
        private static int trunkRows;
        private static int canopyRows;
        private static readonly List<Vector2Int> stand = new List<Vector2Int>();
        private static int placed;

        internal static void Register()
        {
            Sprite[] trunks = Viscerae.TreeTrunks;
            Sprite[] sections = Viscerae.TreeSections;
            Sprite[] canopies = Viscerae.TreeCanopies;
            // With any part array missing or empty, nothing is registered.
            if (trunks == null || sections == null || canopies == null || trunks.Length == 0 || sections.Length == 0 || canopies.Length == 0) return;

            trunkRows = Mathf.Max(Tallest(trunks), Tallest(sections));
            canopyRows = Tallest(canopies);

            BuildingEntityRegistry.Register(TreeId, new CustomBuildingEntityDefinition
            {
                Name = "Gall Tree",
                Description = "A large trunk of flesh and pustules.",
                Sprite = trunks[0],
                Health = 220f,
                HitSoundReferenceId = "plant",
                Placement = BuildingPlacementType.StructureTile,
                GenerationStyle = BuildingGenerationStyle.Prop,
                RequireGround = true,
                SpawnLayers = BuildingEntityRegistry.LayerToMask(Layers.structure),
                SpawnMinPerChunk = 1.4f,
                SpawnMaxPerChunk = 1.9f,
                SurfaceOffset = Viscerae.SurfaceOffset(trunks[0], BuildingPlacementType.StructureTile),
                RandomFlip = true,
                Components = new[] { typeof(VisceraeTreeBehaviour), typeof(VisceraePulseSquish), typeof(VisceraeAnatomyMarker) },
                ItemsDropOnDestroy = new[]
                {
                    BuildingEntityRegistry.AddDrop("viscerameat", 1.0f, 0.6f, 1f),
                    BuildingEntityRegistry.AddDrop("viscerameat", 0.45f, 0.4f, 0.9f),
                    BuildingEntityRegistry.AddDrop("bloodsac", 0.35f, 0.6f, 1f),
                    BuildingEntityRegistry.AddDrop("bloodtendril", 0.7f, 0.5f, 1f),
                    BuildingEntityRegistry.AddDrop("stick", 0.33f, 0.9f, 1f),
                    BuildingEntityRegistry.AddDrop("woodscraps", 0.33f, 0.9f, 1f),
                    BuildingEntityRegistry.AddDrop("woodpanel", 0.33f, 0.9f, 1f)
                },
                PlaceCheck = Fits
            });
        }

        internal static void Place(WorldGeneration world)
        {
            placed = 0;
            stand.Clear();
            BuildingEntityRegistry.DistributeInWorld(TreeId, world);
        }

        /// <summary>
        /// Trees must fit at least MinSections and keep a larger axis gap of at least TreeSpacing
        /// from every accepted tree: one at (10,5) blocks (13,8) but not (14,5). Accepted floors
        /// are recorded, so check order decides close calls.
        /// </summary>
        private static bool Fits(Vector2Int floor)
        {
            if (SectionsFor(WorldGeneration.world, floor) < MinSections) return false;
            foreach (Vector2Int prior in stand)
            {
                if (Mathf.Max(Mathf.Abs(prior.x - floor.x), Mathf.Abs(prior.y - floor.y)) < TreeSpacing) return false;
            }
            placed++;
            stand.Add(floor);
            return true;
        }

        /// <summary>
        /// Starts at MinSections plus StableIndex's pick among five counts, capped at MaxSections,
        /// and steps down until the tree fits the clear rows. Returns 0 for no world, an empty
        /// floor, or no fit even at three.
        /// </summary>
        internal static int SectionsFor(WorldGeneration world, Vector2Int floor)
        {
            if (world == null || world.GetBlock(floor) == 0) return 0;
            int clear = Clearance(world, floor, CellsTall(MaxSections));
            for (int sections = Mathf.Min(MinSections + VisceraeWorldgen.StableIndex(floor.x, floor.y, MaxSections - MinSections + 1), MaxSections);
                sections >= MinSections;
                sections--)
            {
                if (CellsTall(sections) <= clear) return sections;
            }
            return 0;
        }

        internal static void Compose(GameObject instance)
        {
            if (!instance.TryGetComponent<BuildingEntity>(out BuildingEntity entity)) return;
            SpriteRenderer renderer = instance.GetComponent<SpriteRenderer>();
            BoxCollider2D collider = instance.GetComponent<BoxCollider2D>();
            if (renderer == null || collider == null) return;

            Sprite[] trunks = Viscerae.TreeTrunks;
            Sprite[] midWood = Viscerae.TreeSections;
            Sprite[] topWood = Viscerae.TreeCanopies;
            if (trunks == null || midWood == null || topWood == null || trunks.Length == 0 || midWood.Length == 0 || topWood.Length == 0) return;

            Vector2Int floor = entity.blockPlacedOn;
            // Floored at MinSections, so a tree still gets a column if SectionsFor now returns 0.
            int sections = Mathf.Max(MinSections, SectionsFor(WorldGeneration.world, floor));
            List<Sprite> parts = new List<Sprite>(sections + 1) { Pick(trunks, floor.x - 7, floor.y + 11) };
            for (int cell = 0; cell < sections; cell++) parts.Add(Pick(midWood, floor.x + cell * 31, floor.y - cell * 17));

            // pieceStart holds each piece's bottom pixel row plus a slot for the crown. A 16-row
            // trunk and three 16-row sections start at 0, 16, 32 and 48, giving cellsTall 64 and a
            // crown at 63, one row of overlap.
            int[] pieceStart = new int[parts.Count + 1];
            int widest = 0, cellY = 0;
            for (int piece = 0; piece < parts.Count; piece++)
            {
                pieceStart[piece] = cellY;
                widest = Mathf.Max(widest, Wide(parts[piece]));
                cellY += Tall(parts[piece]);
            }
            int cellsTall = cellY;

            Sprite crown = Pick(topWood, floor.x + 13, floor.y - 29);
            pieceStart[parts.Count] = cellsTall - 1;
            List<Sprite> overlaid = new List<Sprite>(parts) { crown };

            Sprite baked = ToxicTilemap.Stack("galltree", overlaid, pieceStart, Tall(parts[0]) * 0.5f);
            if (baked == null) return;
            renderer.sprite = baked;

            // The box covers trunk and sections but not the crown; at 16 pixels per unit the
            // 64-row column is 4 units tall, with its center raised (64 - 16) * 0.5 / 16 = 1.5.
            float scale = baked.pixelsPerUnit;
            collider.size = new Vector2(widest / scale, cellsTall / scale);
            collider.offset = new Vector2(0f, (cellsTall - Tall(parts[0])) * 0.5f / scale);
        }

        private static Sprite Pick(Sprite[] parts, int x, int y) { return parts[VisceraeWorldgen.StableIndex(x, y, parts.Length)]; }
        /// <summary>
        /// Upper bound of the stacked height in pixels, with the crown overlap row removed,
        /// ceiling-divided by 8: 16-row parts, a 24-row crown and three sections give (64 + 24 - 1
        /// + 7) / 8 = 11.
        /// </summary>
        private static int CellsTall(int sections) { return (trunkRows * (sections + 1) + canopyRows - 1 + 7) / 8; }

        /// <summary>
        /// Counts empty rows above the floor, checking each across five columns centered on it, and
        /// stops at the first non-zero block or at cap.
        /// </summary>
        private static int Clearance(WorldGeneration world, Vector2Int floor, int cap)
        {
            int clear = 0;
            while (clear < cap)
            {
                int y = floor.y + 1 + clear;
                for (int dx = -CanopyReach; dx <= CanopyReach; dx++)
                {
                    if (world.GetBlock(new Vector2Int(floor.x + dx, y)) != 0)
                        return clear;
                }
                clear++;
            }
            return clear;
        }

        private static int Wide(Sprite sprite) { return Mathf.RoundToInt(sprite.rect.width); }
        private static int Tall(Sprite sprite) { return Mathf.RoundToInt(sprite.rect.height); }

        /// <summary>
        /// Null entries are skipped, and an all-null array gives 0.
        /// </summary>
        private static int Tallest(Sprite[] sprites)
        {
            int tall = 0;
            foreach (Sprite sprite in sprites)
            {
                if (sprite != null) tall = Mathf.Max(tall, Tall(sprite));
            }
            return tall;
        }
    }

    internal sealed class VisceraeTreeBehaviour : MonoBehaviour
    {
        private void Start() { VisceraeTrees.Compose(gameObject); }
    }

    /// <summary>
    /// SetVariants must run before Start; with fewer than two variants the default sprite stays.
    /// </summary>
    internal sealed class VisceraeVariantSprite : MonoBehaviour
    {
        private Sprite[] variants;
        internal void SetVariants(Sprite[] frames) { variants = frames; }
        private void Start()
        {
            if (variants == null || variants.Length < 2) return;
            SpriteRenderer renderer = GetComponent<SpriteRenderer>();
            BuildingEntity entity = GetComponent<BuildingEntity>();
            if (renderer == null || entity == null) return;
            Vector2Int floor = entity.blockPlacedOn;
            renderer.sprite = variants[VisceraeWorldgen.StableIndex(floor.x, floor.y, variants.Length)];
        }
    }
}
