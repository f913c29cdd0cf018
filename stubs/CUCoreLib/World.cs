// A small replacement of CUCoreLib: structures and surface finding on the game's block grid.
using System.Collections.Generic;
using CUCoreLib.Data;
using CUCoreLib.Registries;
using UnityEngine;

namespace CUCoreLib.Worldgen
{
    public class StructureDefinition
    {
        public string Id;
        public int Width, Height;
        public int[] SpawnCounts;
        public readonly List<(Vector2Int offset, int block)> Blocks = new List<(Vector2Int, int)>();
        public readonly List<(Vector2Int offset, string id)> Entities = new List<(Vector2Int, string)>();
        public readonly List<(Vector2Int offset, int liquid)> Liquids = new List<(Vector2Int, int)>();

        // Writes the blocks, then the liquids, then spawns the entities around the centre block.
        public bool Place(WorldGeneration world, Vector2Int center)
        {
            foreach (var (offset, block) in Blocks) TileRegistry.SetBlockNoUpdate(world, center + offset, (ushort)block);
            if (FluidManager.main)
                foreach (var (offset, liquid) in Liquids)
                {
                    Vector2Int p = center + offset;
                    if (p.x >= 0 && p.y >= 0 && p.x < world.width && p.y < world.height) FluidManager.main.SetLiquid(p.x, p.y, (byte)liquid);
                }
            foreach (var (offset, id) in Entities)
            {
                Vector2 pos = world.BlockToWorldPos(center + offset);
                if (BuildingEntityRegistry.IsRegistered(id))
                {
                    GameObject go = BuildingEntityRegistry.Spawn(id, pos);
                    if (go && go.TryGetComponent(out BuildingEntity entity)) entity.blockPlacedOn = center + offset + Vector2Int.down;
                }
                else Utils.Create(id, pos, 0f);
            }
            return true;
        }
    }
}

namespace CUCoreLib.Placement
{
    public static class Surfaces
    {
        static bool Solid(WorldGeneration world, Vector2Int p) =>
            p.x >= 0 && p.y >= 0 && p.x < world.width && p.y < world.height && world.GetBlock(p) != 0;

        // The first solid block at or below the start, within the given depth.
        public static bool FindBelow(WorldGeneration world, Vector2Int start, int depth, out Vector2Int lip)
        {
            lip = start;
            if (Solid(world, start)) return false;
            for (int i = 1; i <= depth; i++)
                if (Solid(world, lip = start + Vector2Int.down * i)) return true;
            return false;
        }

        // An air cell next to a surface that the placement type accepts; normal points out of that surface.
        public static bool TrySeat(WorldGeneration world, Vector2Int cell, BuildingPlacementType placement, out Vector2Int on, out Vector2 normal)
        {
            on = cell;
            normal = Vector2.zero;
            if (Solid(world, cell) || cell.x < 0 || cell.y < 0 || cell.x >= world.width || cell.y >= world.height) return false;
            if (placement == BuildingPlacementType.Background) return true;
            var sides = new List<Vector2Int>();
            if (placement != BuildingPlacementType.Ceiling) sides.Add(Vector2Int.down);
            if (placement == BuildingPlacementType.Ceiling || placement == BuildingPlacementType.OnCeilingOrGround || placement == BuildingPlacementType.Wall
                || placement == BuildingPlacementType.TileAxis) sides.Add(Vector2Int.up);
            if (placement == BuildingPlacementType.Wall || placement == BuildingPlacementType.TileAxis) { sides.Add(Vector2Int.left); sides.Add(Vector2Int.right); }
            foreach (Vector2Int side in sides)
                if (Solid(world, cell + side))
                {
                    on = cell + side;
                    normal = -(Vector2)side;
                    return true;
                }
            return false;
        }
    }
}
