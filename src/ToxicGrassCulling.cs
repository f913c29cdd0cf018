/*
 * Places decorative grass on custom layers and removes it when the ground under it disappears.
 * Populate scatters tiles of the registered grass types onto a new tilemap, one block above solid
 * ground. It records each tile under the chunk of its supporting block and listens to every
 * chunk's update event, so RemoveUnsupported rechecks only that chunk. ToxicGrassEntity is the
 * building-entity form of the same grass: it registers itself in a shared list and destroys itself
 * when its block empties. Both forms go through DropGrassLoot. Clear releases the listeners,
 * tilemap, cached tiles and entities that this shared static state holds.
 */
using System.Collections.Generic;
using CUCoreLib.Data;
using CUCoreLib.Helpers;
using CUCoreLib.Registries;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Tilemaps;

namespace NewDescents;

/// <summary>
/// Added to every grass variant building through Components. It stays in the shared list while
/// enabled and listens to its own chunk's update event so that it removes itself once unsupported.
/// </summary>
internal sealed class ToxicGrassEntity : MonoBehaviour
{
    private BuildingEntity building;
    private WorldGeneration world;
    private UnityEvent chunkUpdated;
    private UnityAction checkSupport;
    private bool supportRemoved;

    private void OnEnable()
    {
        ToxicGrassCulling.RegisterEntity(this);
    }

    private void Start()
    {
        building = GetComponent<BuildingEntity>();
        world = WorldGeneration.world;
        // Without a building or a chunk event grid, no listener is attached and support is never
        // checked.
        if (!building || world?.ChunkUpdated == null) return;
        Vector2Int chunk = world.BlockToChunkPos(building.blockPlacedOn);
        // Chunk coordinates outside the ChunkUpdated grid are skipped instead of being indexed.
        if (chunk.x < 0 || chunk.y < 0 || chunk.x >= world.ChunkUpdated.GetLength(0) ||
            chunk.y >= world.ChunkUpdated.GetLength(1)) return;
        chunkUpdated = world.ChunkUpdated[chunk.x, chunk.y];
        if (chunkUpdated == null) return;
        // The delegate is stored so that OnDestroy removes the same instance that was added.
        checkSupport = CheckSupport;
        chunkUpdated.AddListener(checkSupport);
        // An immediate first check removes grass that was placed on a block that is already empty.
        CheckSupport();
    }

    private void OnDisable() { ToxicGrassCulling.UnregisterEntity(this); }
    private void OnDestroy()
    {
        if (chunkUpdated != null && checkSupport != null) chunkUpdated.RemoveListener(checkSupport);
    }

    private void CheckSupport()
    {
        // supportRemoved keeps a repeated event from dropping loot and calling Destroy a second
        // time before destruction completes. A block value of 0 counts as empty.
        if (supportRemoved || !world || !building || world.GetBlock(building.blockPlacedOn) != 0) return;
        supportRemoved = true;
        ToxicGrassCulling.DropGrassLoot(transform.position);
        Destroy(gameObject);
    }
}

internal static class ToxicGrassCulling
{
    private sealed class GrassType
    {
        internal readonly Sprite[] Sprites;
        internal readonly float Density;
        internal readonly int Layer;
        internal readonly string DropItem;
        internal readonly float YOffset;

        internal GrassType(Sprite[] sprites, float density, int layer, string dropItem, float yOffset)
        {
            Sprites = sprites; Density = density; Layer = layer; DropItem = dropItem; YOffset = yOffset;
        }
    }

    /// <summary>
    /// Pairs each event with the exact action added to it, so Clear can remove that action again.
    /// </summary>
    private sealed class ChunkListener
    {
        internal UnityEvent Event;
        internal UnityAction Action;
    }

    private static readonly Dictionary<string, GrassType> Types = new();
    private static readonly Dictionary<Sprite, Tile> Tiles = new();
    /// <summary>
    /// The key is the chunk of the supporting block, which is the support coordinates divided by
    /// CHUNKSIZE. The values are the tilemap cells of grass resting in that chunk.
    /// </summary>
    private static readonly Dictionary<Vector2Int, HashSet<Vector3Int>> CellsBySupportChunk = new();
    private static readonly List<ChunkListener> ChunkListeners = new();
    private static readonly List<ToxicGrassEntity> StructureGrass = new();
    private const float SporeDropChance = 0.05f;

    internal const float BladeOffset = -0.3f;
    private static Tilemap tilemap;
    private static WorldGeneration world;
    /// <summary>
    /// Populate sets this to the drop item of the last matching type it processes. DropGrassLoot
    /// uses it for both tiles and entities.
    /// </summary>
    private static string lootItem;

    internal static void Register(string id, Sprite[] sprites, float density, int layer, string dropItem, float yOffset)
    {
        // Types with no sprites are ignored. Registering an existing id again replaces the earlier
        // type.
        if (sprites == null || sprites.Length == 0) return;
        Types[id] = new GrassType(sprites, density, layer, dropItem, yOffset);
    }

    /// <summary>
    /// Registers the type from spriteMaps[0] only. It also registers one building entity per
    /// non-null sprite, with an id made by appending the index: id "grass" at index 2 becomes
    /// "grass2". Null sprites leave gaps in the numbering.
    /// </summary>
    internal static void RegisterVariants(string id, string name, Sprite[][] spriteMaps,
        float density, int layer, string dropItem, float yOffset = BladeOffset)
    {
        if (spriteMaps == null || spriteMaps.Length == 0 || spriteMaps[0] == null) return;
        Register(id, spriteMaps[0], density, layer, dropItem, yOffset);
        for (int index = 0; index < spriteMaps[0].Length; index++)
        {
            Sprite sprite = spriteMaps[0][index];
            if (sprite == null) continue;
            string variantId = id + index;
            var definition = new CustomBuildingEntityDefinition
            {
                Name = name,
                Description = "??? you're not supposed to see this? what?",
                Sprite = sprite, Health = 1f, HitSoundReferenceId = "plant",
                Placement = BuildingPlacementType.TileAxis,
                GenerationStyle = BuildingGenerationStyle.SpawnLayerRandom,
                RequireGround = true, CantHit = true, ColliderIsTrigger = true,
                LayerEnum = BuildingLayer.Decor, SpawnLayers = 0,
                SpawnMinPerChunk = 0f, SpawnMaxPerChunk = 0f,
                SurfaceOffset = -0.52f,
                SortingOrder = -1, RandomFlip = true,
                ItemsDropOnDestroy = System.Array.Empty<ItemDrop>(),
                Components = new[] { typeof(ToxicGrassEntity) },
                ConfigurePrefab = instance =>
                {
                    // Disables the prefab's collider, its BuildingEntity and the component named
                    // CustomBuildingRuntime, whichever of them exist.
                    Collider2D collider = instance ? instance.GetComponent<Collider2D>() : null;
                    if (collider) collider.enabled = false;
                    BuildingEntity building = instance ? instance.GetComponent<BuildingEntity>() : null;
                    if (building) building.enabled = false;
                    var runtime = instance ? instance.GetComponent("CustomBuildingRuntime") as Behaviour : null;
                    if (runtime) runtime.enabled = false;
                }
            };
            BuildingEntityRegistry.Register(variantId, definition);
        }
    }

    internal static void Populate(WorldGeneration targetWorld)
    {
        // Runs only on a custom layer that has a world grid and at least one registered type.
        if (!LayerRouting.IsCustom(targetWorld) ||
            targetWorld.worldGrid == null || Types.Count == 0) return;
        world = targetWorld;
        // Only grass types whose Layer matches the current biome's layer number are placed below.
        int layer = LayerRouting.Current.Biome == LayerRouting.Biome.Toxic ? ToxicCaverns.LayerNumber : Viscerae.LayerNumber;
        var grassRoot = new GameObject("New Descents Grass");
        grassRoot.transform.SetParent(world.worldGrid.transform, false);
        tilemap = grassRoot.AddComponent<Tilemap>();
        TilemapRenderer renderer = grassRoot.AddComponent<TilemapRenderer>();
        renderer.mode = TilemapRenderer.Mode.Chunk;
        renderer.sortingOrder = -1;
        GameObject glowplant = Resources.Load<GameObject>("glowplant");
        SpriteRenderer source = glowplant != null ? glowplant.GetComponent<SpriteRenderer>() : null;
        if (source != null) renderer.sharedMaterial = source.sharedMaterial;
        int width = (int)world.width, height = (int)world.height;
        foreach (GrassType grass in new List<GrassType>(Types.Values))
        {
            if (grass.Layer != layer) continue;
            lootItem = grass.DropItem;
            // The target count is chunkWidth × chunkHeight × Density, so 10 × 8 × 2.5 gives 200
            // blades. The loop gives up after count × 8 random samples, which can leave fewer
            // blades in a crowded or solid world.
            int count = Mathf.RoundToInt(world.chunkWidth * world.chunkHeight * grass.Density);
            for (int placed = 0, attempts = 0; attempts < count * 8 && placed < count; attempts++)
            {
                // y starts at 1 so that at least one row lies below the sample for the support
                // search.
                int x = Random.Range(0, width), y = Random.Range(1, height);
                if (world.GetBlock(new Vector2Int(x, y)) != 0) continue;
                var support = new Vector2Int(x, -1);
                // Scans downward at most CHUNKSIZE rows, stopping at row 0, for the first
                // non-empty block. If none is found, support.y stays -1 and the sample is dropped.
                for (int cy = y - 1, min = Mathf.Max(0, y - WorldGeneration.CHUNKSIZE); cy >= min; cy--)
                    if (world.GetBlock(new Vector2Int(x, cy)) != 0) { support.y = cy; break; }
                if (support.y < 0) continue;
                // The blade goes one block above its support, not at the sampled y. Block
                // coordinates become tile cells by subtracting half the world size, and
                // RemoveUnsupported reverses exactly this mapping.
                var cell = new Vector3Int(
                    support.x - (int)world.halfWidth,
                    support.y + 1 - (int)world.halfHeight, 0);
                // Keeps each cell to at most one blade.
                if (tilemap.HasTile(cell)) continue;
                Sprite sprite = grass.Sprites[Random.Range(0, grass.Sprites.Length)];
                if (sprite == null) continue;
                tilemap.SetTile(cell, GetTile(sprite));
                // Shifts the blade vertically by the type's YOffset and mirrors it horizontally on
                // about half of the placements.
                tilemap.SetTransformMatrix(cell, Matrix4x4.TRS(
                    new Vector3(0f, grass.YOffset, 0f), Quaternion.identity,
                    Random.value > 0.5f ? new Vector3(-1f, 1f, 1f) : Vector3.one));
                TrackCell(support, cell);
                placed++;
            }
        }
        AttachChunkListeners();
    }

    /// <summary>
    /// Caches one Tile per sprite, so every blade with the same sprite shares one tile asset. Clear
    /// destroys these tiles.
    /// </summary>
    private static Tile GetTile(Sprite sprite)
    {
        if (Tiles.TryGetValue(sprite, out Tile tile)) return tile;
        tile = ScriptableObject.CreateInstance<Tile>();
        tile.sprite = sprite;
        tile.colliderType = Tile.ColliderType.None;
        Tiles.Add(sprite, tile);
        return tile;
    }

    private static void TrackCell(Vector2Int support, Vector3Int cell)
    {
        // Support coordinates are non-negative here, so this integer division floors. If CHUNKSIZE
        // were 32, support (70, 5) would land in chunk (2, 0).
        var chunk = new Vector2Int(support.x / WorldGeneration.CHUNKSIZE, support.y / WorldGeneration.CHUNKSIZE);
        if (!CellsBySupportChunk.TryGetValue(chunk, out HashSet<Vector3Int> cells))
        {
            cells = new HashSet<Vector3Int>();
            CellsBySupportChunk.Add(chunk, cells);
        }
        cells.Add(cell);
    }

    private static void AttachChunkListeners()
    {
        if (world?.ChunkUpdated == null) return;
        for (int x = 0; x < world.ChunkUpdated.GetLength(0); x++)
            for (int y = 0; y < world.ChunkUpdated.GetLength(1); y++)
            {
                UnityEvent unityEvent = world.ChunkUpdated[x, y];
                if (unityEvent == null) continue;
                var chunk = new Vector2Int(x, y);
                // chunk is declared inside the loop, so each closure captures its own coordinates
                // rather than the last loop value.
                UnityAction action = () => RemoveUnsupported(chunk);
                unityEvent.AddListener(action);
                ChunkListeners.Add(new ChunkListener { Event = unityEvent, Action = action });
            }
    }

    /// <summary>
    /// Rechecks the grass supported by one chunk and removes blades whose support block is now
    /// empty (0).
    /// </summary>
    private static void RemoveUnsupported(Vector2Int supportChunk)
    {
        if (!world || !tilemap || !CellsBySupportChunk.TryGetValue(supportChunk, out HashSet<Vector3Int> cells)) return;
        var removed = new List<Vector3Int>();
        foreach (Vector3Int cell in cells)
        {
            // Inverts Populate's mapping: the cell is shifted back by half the world size, then
            // one row down to the support.
            var support = new Vector2Int(cell.x + (int)world.halfWidth, cell.y + (int)world.halfHeight - 1);
            if (world.GetBlock(support) != 0) continue;
            tilemap.SetTile(cell, null); removed.Add(cell);
            // Loot spawns at the world position of the grass block, one block above the support.
            DropGrassLoot(world.BlockToWorldPos(support + Vector2Int.up));
        }
        // Removal happens in a second pass because a HashSet cannot be changed while it is being
        // enumerated.
        foreach (Vector3Int cell in removed) cells.Remove(cell);
        // Chunks with no grass left are dropped, so the dictionary holds only chunks that still
        // have blades.
        if (cells.Count == 0) CellsBySupportChunk.Remove(supportChunk);
    }

    internal static void RegisterEntity(ToxicGrassEntity entity)
    {
        if (entity && !StructureGrass.Contains(entity)) StructureGrass.Add(entity);
    }

    internal static void DropGrassLoot(Vector2 position)
    {
        // Drops nothing until Populate has set a loot item. After that it drops with a 5% chance,
        // since any Random.value above 0.05 returns early.
        if (lootItem == null || Random.value > SporeDropChance) return;
        CustomInstantiate.InstantiateReturn(lootItem, position, Quaternion.identity);
    }

    internal static void UnregisterEntity(ToxicGrassEntity entity) { StructureGrass.Remove(entity); }

    internal static void Clear()
    {
        // Listeners are detached first, so no chunk update reaches RemoveUnsupported after the
        // shared state is reset.
        foreach (ChunkListener listener in ChunkListeners)
            if (listener.Event != null && listener.Action != null) listener.Event.RemoveListener(listener.Action);
        ChunkListeners.Clear();
        if (tilemap) Object.Destroy(tilemap.gameObject);
        tilemap = null; world = null; lootItem = null;
        CellsBySupportChunk.Clear();
        foreach (Tile tile in Tiles.Values) if (tile) Object.Destroy(tile);
        Tiles.Clear();
        // Entities already destroyed fail Unity's null check and are skipped.
        for (int index = StructureGrass.Count - 1; index >= 0; index--)
            if (StructureGrass[index]) Object.Destroy(StructureGrass[index].gameObject);
        StructureGrass.Clear();
    }
}
