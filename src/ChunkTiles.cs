using HarmonyLib;
using UnityEngine;
using UnityEngine.Tilemaps;

namespace NewDescents
{
    // One cell of ground: the block value, then the chunk's tile, then ChunkUpdated so a
    // revealed chunk picks it up.
    internal static class ChunkTiles
    {
        // While set, SetBlock writes only the one cell and skips the world's own update.
        internal static bool SingleCell;

        internal static void Write(WorldGeneration world, Vector2Int pos, ushort block)
        {
            world.SetBlockNoUpdate(pos, block);
            var chunk = world.GetClosestChunk(pos);
            // Chunk tilemaps are centred on the chunk, so the in-chunk index is shifted down by
            // half a chunk.
            chunk.SetTile(new Vector3Int(pos.x % WorldGeneration.CHUNKSIZE - world.HALFCHUNKSIZE,
                                         pos.y % WorldGeneration.CHUNKSIZE - world.HALFCHUNKSIZE,
                                         0), world.tiles[block]);
        }

        internal static void Notify(WorldGeneration world, Vector2Int chunk)
        {
            // Either the handler array or the chunk's handler may be null, and then nothing is
            // notified.
            world.ChunkUpdated?[chunk.x, chunk.y]?.Invoke();
        }

        [HarmonyPatch(typeof(WorldGeneration), nameof(WorldGeneration.SetBlock), typeof(Vector2Int), typeof(ushort))]
        internal static class SetBlockPatch
        {
            [HarmonyPrefix]
            private static bool OneCell(WorldGeneration __instance, Vector2Int pos, ushort block)
            {
                if (!SingleCell) return true;
                Write(__instance, pos, block);
                Notify(__instance, __instance.BlockToChunkPos(pos));
                // False skips the original SetBlock, so the world's own update never runs.
                return false;
            }
        }
    }
}
