using CUCoreLib.Data;
using CUCoreLib.Registries;
using UnityEngine;

namespace NewDescents
{
    /// <summary>Bloodvine cordage: a loop of vine that hangs a climbable bloodvine under the tile it's aimed at</summary>
    internal static class BloodvineCordage
    {
        internal const string ItemId = "bloodvinecordage";
        internal const string VineId = "bloodvine";

        /// <summary>How far from the body it reaches - well past arm's length</summary>
        internal const float Reach = 12f;

        /// <summary>What one vine uses up of a whole loop</summary>
        internal const float ConditionPerVine = 0.25f;

        internal static void Use(Body body, Item item)
        {
            WorldGeneration world = WorldGeneration.world;
            if (body == null || item == null || world == null || item.condition <= 0f)
                return;

            Vector2 aim = body.targetLookPos;
            if (Vector2.Distance(body.transform.position, aim) > Reach)
                return;

            // only the underside of a tile takes it: the tile aimed at is solid, the cell under it open
            Vector2Int tile = world.WorldToBlockPos(aim);
            Vector2Int below = tile + Vector2Int.down;
            if (world.GetBlock(tile) == 0 || world.GetBlock(below) != 0)
                return;

            if (!BuildingEntityRegistry.TryGetDefinition(VineId, out CustomBuildingEntityDefinition definition))
                return;

            // seated as the ceiling vines are: its top just into the tile's underside
            GameObject vine = BuildingEntityRegistry.Spawn(VineId, world.BlockToWorldPos(below) + Vector2.up * (0.5f - definition.SurfaceOffset));
            if (vine == null)
                return;

            if (vine.TryGetComponent(out BuildingEntity building))
            {
                // anchored to the tile, so breaking it brings the vine down
                building.blockPlacedOn = tile;
                building.requireGround = true;
                if (world.ChunkUpdated != null)
                {
                    Vector2Int chunk = world.BlockToChunkPos(tile);
                    world.ChunkUpdated[chunk.x, chunk.y]?.AddListener(building.CheckSeating);
                }
            }

            // the last vine leaves it at zero, where its destroyAtZeroCondition flag has the game take it away
            item.condition = Mathf.Max(0f, item.condition - ConditionPerVine);
        }

        /// <summary>Nothing is patched: the cordage works through its use action, so this reports that the action is in place</summary>
        internal static void LogPatchStatus()
        {
            if (ItemRegistry.TryGetItemInfo(ItemId, out _))
                Plugin.Logger.LogInfo("Bloodvine cordage: use action registered, no patches needed.");
            else
                Plugin.Logger.LogWarning("Bloodvine cordage: item not registered.");
        }
    }
}
