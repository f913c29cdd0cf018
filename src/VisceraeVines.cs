/*
 * Places blood vines at a minimum spacing and shapes each vine as it wakes. Place clears the
 * accepted anchors before distributing, and Allows records each anchor it passes. A vine measures
 * the open drop below its seat and fills most of it with position-picked pieces. It then bakes
 * them into one hanging sprite and lays climb points and collider along the same length.
 */
using System.Collections.Generic;
using CUCoreLib.Helpers;
using UnityEngine;

namespace NewDescents
{
    internal static class VisceraeVines
    {
        private const int VineSpacing = 4;
        private static readonly List<Vector2Int> anchors = new List<Vector2Int>();
        private static int placed;

        internal static void Place(WorldGeneration world)
        {
            placed = 0;
            anchors.Clear();
            CUCoreLib.Registries.BuildingEntityRegistry.DistributeInWorld("bloodvine", world);
        }

        internal static bool Allows(Vector2Int anchor)
        {
            foreach (Vector2Int prior in anchors)
            {
                // A larger axis gap under VineSpacing rejects the anchor.
                if (Mathf.Max(Mathf.Abs(prior.x - anchor.x), Mathf.Abs(prior.y - anchor.y)) < VineSpacing)
                    return false;
            }
            placed++;
            anchors.Add(anchor);
            return true;
        }
    }

    internal sealed class VisceraeVine : MonoBehaviour
    {
        private const float PieceHeight = 2f;
        private const int MinSections = 4;
        private const int MaxSections = 40;
        private const float MinFill = 0.75f;
        private const float MaxFill = 0.95f;

        private void Awake()
        {
            SpriteRenderer renderer = GetComponent<SpriteRenderer>();
            if (renderer == null) return;

            Vector2Int seat = WorldGeneration.world != null ? WorldGeneration.world.WorldToBlockPos((Vector2)transform.position) : Vector2Int.zero;
            Sprite baseSprite = Pick(Viscerae.BloodvineBase, seat.x - 3, seat.y + 7);
            Sprite tipSprite = Pick(Viscerae.BloodvineEnd, seat.x + 11, seat.y - 5);
            if (baseSprite == null || tipSprite == null) return;

            renderer.sprite = baseSprite;
            // room counts middle pieces: the drop less one for the base, capped at MaxSections,
            // then trimmed; the tip sits tip piece-heights below the seat.
            int room = FillRoom(Mathf.Min(DropPieces(WorldGeneration.world, transform.position) - 1, MaxSections), seat);
            Sprite middleSprite = Pick(Viscerae.BloodvineMiddle, seat.x + 5, seat.y - 13);
            int tip = room + 1;

            Bake(renderer, baseSprite, middleSprite, tipSprite, tip);

            Climbable ride = GetComponent<Climbable>();
            if (ride != null) ride.points = Track(tip);

            BoxCollider2D box = GetComponent<BoxCollider2D>();
            if (box == null) return;
            // Spans all pieces with its top edge one unit above the seat, so tip 3 gives height 8,
            // running from -7 to +1.
            box.size = new Vector2(PieceHeight, PieceHeight * (tip + 1));
            box.offset = new Vector2(0f, 1f - box.size.y * 0.5f);
        }

        /// <summary>
        /// Index 0 is the tip at the bottom and the base comes last on top, one step apart; the
        /// last argument points to the middle of the base piece.
        /// </summary>
        private static void Bake(SpriteRenderer renderer, Sprite baseSprite, Sprite middle, Sprite tipSprite, int tip)
        {
            int cells = tip + 1;
            int step = Mathf.RoundToInt(PieceHeight * baseSprite.pixelsPerUnit);
            Sprite[] parts = new Sprite[cells];
            int[] start = new int[cells];
            for (int index = 0; index < cells; index++)
            {
                parts[index] = index == 0 ? tipSprite : (index == cells - 1 ? baseSprite : middle);
                start[index] = step * index;
            }

            Sprite baked = ToxicTilemap.Stack("bloodvine", parts, start, step * (cells - 1) + step * 0.5f);
            if (baked != null) renderer.sprite = baked;
        }

        /// <summary>
        /// Points run from the tip up to the seat, plus one point half a piece above it.
        /// </summary>
        private List<Vector2> Track(int tip)
        {
            List<Vector2> track = new List<Vector2>();
            for (int step = tip; step >= 0; step--)
                track.Add((Vector2)transform.position + Vector2.up * (-PieceHeight * step));
            track.Add((Vector2)transform.position + Vector2.up * (PieceHeight * 0.5f));
            return track;
        }

        /// <summary>
        /// Open blocks straight below are counted up to 84, then one is dropped and the rest
        /// halved, so 11 open blocks give 5.
        /// </summary>
        private static int DropPieces(WorldGeneration world, Vector3 top)
        {
            if (world == null) return MaxSections + 1;
            Vector2Int seat = world.WorldToBlockPos((Vector2)top);
            int open = 0;
            while (open < (MaxSections + 2) * 2
                && world.GetBlock(new Vector2Int(seat.x, seat.y - open - 1)) == 0)
                open++;
            return (open - 1) / 2;
        }

        /// <summary>
        /// Keeps 75 to 95 percent of room, rounded up, but at least min(MinSections, room): room 10
        /// at fill 0.8 gives 8, and room 3 stays 3.
        /// </summary>
        private static int FillRoom(int room, Vector2Int seat)
        {
            if (room <= 0) return 0;
            float fill = MinFill + (MaxFill - MinFill) * VisceraeWorldgen.StableNoise(seat.x + 17, seat.y - 23);
            return Mathf.Max(Mathf.Min(MinSections, room), Mathf.CeilToInt(room * fill));
        }

        private static Sprite Pick(Sprite[] sprites, int x, int y)
        {
            return sprites == null || sprites.Length == 0 ? null : sprites[VisceraeWorldgen.StableIndex(x, y, sprites.Length)];
        }
    }
}
