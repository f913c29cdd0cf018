// Stand-in for the game's world: the block grid in chunked tilemaps, the generation pipeline run as coroutines,
// layer descent, block damage, entity distribution and explosions. Vanilla layers are a plain noise fill.
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Events;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using UnityEngine.Tilemaps;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

/// <summary>
/// Block indices in a ushort grid point into the static blockTypes table, which WorldTiles extends
/// and RefreshTiles copies into tiles. Awake sizes the grid and makes one tilemap and one
/// UnityEvent per 16-by-16 chunk; Start then runs GenerateWorld, which steps through the generation
/// coroutines in order and redraws every chunk from the grid after the terrain step.
/// SetBlockNoUpdate writes only the grid, so bulk writes need a later UpdateWorld, while SetBlock
/// also redraws the cell and raises its chunk's event. DamageBlock adds damage per cell until it
/// reaches the block's health, then empties the cell.
/// </summary>
public class BlockInfo
{
    public string id, fullName, hitsound = "stone";
    public float health = 100f;
    public TileBase tile;
    public ItemDrop[] drops = new ItemDrop[0];
}

public class BlockDamage
{
    public Vector2Int pos;
    public float damage;
    public GameObject sprite;
    public void DestroySprite() { if (sprite != null) Object.Destroy(sprite); sprite = null; }
}

// The game's tile table: index -> tile and block info.
public static class WorldTiles
{
    public static int Count => WorldGeneration.blockTypes.Count;

    public static ushort Add(TileBase tile, BlockInfo info)
    {
        info.tile = tile;
        WorldGeneration.blockTypes.Add(info);
        return (ushort)(Count - 1);
    }

    public static void Set(ushort index, TileBase tile, BlockInfo info)
    {
        info.tile = tile;
        WorldGeneration.blockTypes[index] = info;
    }
}

public class LayerModifier
{
    public static LayerModifier[] availableModifiers = { new FloodedModifier(), new DryModifier(), new FoggyModifier() };
    public virtual void Apply(WorldGeneration world) { }
}
public class FloodedModifier : LayerModifier { public override void Apply(WorldGeneration world) => world.liquidMultiplier = 3f; }
public class DryModifier : LayerModifier { public override void Apply(WorldGeneration world) => world.liquidMultiplier = 0f; }
public class FoggyModifier : LayerModifier { public override void Apply(WorldGeneration world) => world.fogAmount = Mathf.Max(world.fogAmount, 0.6f); }

public class WorldGeneration : MonoBehaviour
{
    public enum OverrideSceneType { none, tutorial, ending }
    public delegate bool PlaceCheckDelegate(Vector2Int pos);

    public const int CHUNKSIZE = 16;
    public static WorldGeneration world;
    public static RunSettings runSettings;
    public static bool unchipped;
    public static int deepestLayerReached;
    // The vanilla block table; a world's tiles are built from it, so tiles added here before a world wakes get indices.
    public static readonly List<BlockInfo> blockTypes = VanillaBlocks();
    private static float[] biomeProfileNoise = { 0.1f, 0.1f, 0.15f, 0.2f, 0.25f, 0.3f, 0.3f, 0.35f, 0.4f, 0.45f, 0.5f, 0.5f };

    public uint width = 128, height = 256, halfWidth, halfHeight;
    public int chunkWidth, chunkHeight, HALFCHUNKSIZE = CHUNKSIZE / 2;
    public int amountOfLayers = 12, biomeDepth, debugStartDepth;
    public OverrideSceneType biomeOverride;
    public Body body;
    public Grid worldGrid;
    public string[] biomeTitles;
    public AnimationCurve[] temperatureCurves;
    public AudioClip[] backgroundDrones;
    public VolumeProfile[] biomeProfiles;
    private Sprite[] layerGenerationImages;
    public TileBase[] tiles;
    public UnityEvent[,] ChunkUpdated;
    public Tilemap[,] chunks;
    public Tilemap backgroundTilemap;
    public ushort[,] blocks;
    public List<BlockDamage> blockDamages = new List<BlockDamage>();
    public float totalTrapRarity = 1f, lootRarityMultiplier = 1f, totalLootRarity = 1f, liquidMultiplier = 1f, totalTraveled;
    public Light2D ambientLight;
    public SpriteRenderer fogSprite, rainSprite;
    public float fogAmount, fungusRainIntensity;
    public bool forceRain;
    public Material defaultMat;
    public AudioMixerGroup soundMixerGroup;
    public GameObject savePanel;
    public TMP_Text loadingText;
    public bool generatingWorld, worldExists;
    private float lightTimer;
    // The scene's roots and the world grid's own children: what Clear keeps.
    private readonly HashSet<GameObject> sceneObjects = new HashSet<GameObject>();

    static List<BlockInfo> VanillaBlocks()
    {
        var named = new Dictionary<int, (string, float, string)>
        {
            [1] = ("dirt", 50f, "dirt"), [2] = ("stone", 100f, "stone"), [15] = ("jungledirtvariant", 50f, "dirt"),
            [16] = ("jungledirt", 50f, "dirt"), [19] = ("junglestone", 100f, "stone"), [23] = ("junglesoil", 40f, "dirt"),
            [24] = ("treetrunk", 80f, "wood"), [25] = ("treeleaves", 20f, "plant"), [26] = ("ice", 120f, "stone"),
            [27] = ("snow", 30f, "dirt"), [35] = ("ilmenite", 200f, "stone"),
        };
        var list = new List<BlockInfo> { new BlockInfo { id = "air", fullName = "Air", health = 0f } };
        for (int i = 1; i <= 35; i++)
        {
            var (name, health, sound) = named.TryGetValue(i, out var n) ? n : ("block" + i, 100f, "stone");
            Tile tile = ScriptableObject.CreateInstance<Tile>();
            tile.name = name;
            tile.colliderType = Tile.ColliderType.Grid;
            tile.color = Color.HSVToRGB(i * 0.13f % 1f, 0.4f, 0.6f);
            list.Add(new BlockInfo { id = name, fullName = name, health = health, hitsound = sound, tile = tile });
        }
        return list;
    }

    void Awake()
    {
        world = this;
        halfWidth = width / 2; halfHeight = height / 2;
        chunkWidth = (int)width / CHUNKSIZE; chunkHeight = (int)height / CHUNKSIZE;
        biomeDepth = debugStartDepth;
        if (runSettings == null) runSettings = RunSettings.presets[2];
        biomeTitles = new string[amountOfLayers];
        temperatureCurves = new AnimationCurve[amountOfLayers];
        backgroundDrones = new AudioClip[amountOfLayers];
        biomeProfiles = new VolumeProfile[amountOfLayers];
        layerGenerationImages = new Sprite[amountOfLayers];
        for (int i = 0; i < amountOfLayers; i++)
        {
            biomeTitles[i] = Locale.GetOther("layertitle" + (i + 1));
            float top = i == 5 ? -15f : i == 8 ? 45f : 22f - i;
            temperatureCurves[i] = AnimationCurve.Linear(0f, top, 1f, top - 5f);
            biomeProfiles[i] = ScriptableObject.CreateInstance<VolumeProfile>();
            biomeProfiles[i].components.Add(ScriptableObject.CreateInstance<ColorAdjustments>());
            biomeProfiles[i].components.Add(ScriptableObject.CreateInstance<WhiteBalance>());
        }
        if (worldGrid == null) worldGrid = new GameObject("Grid").AddComponent<Grid>();
        RefreshTiles();
        blocks = new ushort[width, height];
        chunks = new Tilemap[chunkWidth, chunkHeight];
        ChunkUpdated = new UnityEvent[chunkWidth, chunkHeight];
        int ground = LayerMask.NameToLayer("Ground");
        for (int x = 0; x < chunkWidth; x++)
            for (int y = 0; y < chunkHeight; y++)
            {
                var chunk = new GameObject("Chunk " + x + "," + y);
                chunk.transform.SetParent(worldGrid.transform, false);
                chunk.transform.position = new Vector3(x * CHUNKSIZE + HALFCHUNKSIZE - halfWidth, y * CHUNKSIZE + HALFCHUNKSIZE - halfHeight, 0f);
                if (ground >= 0) chunk.layer = ground;
                chunks[x, y] = chunk.AddComponent<Tilemap>();
                chunk.AddComponent<TilemapRenderer>();
                chunk.AddComponent<TilemapCollider2D>();
                ChunkUpdated[x, y] = new UnityEvent();
            }
        var background = new GameObject("Background");
        background.transform.SetParent(worldGrid.transform, false);
        backgroundTilemap = background.AddComponent<Tilemap>();
        backgroundTilemap.color = new Color(0.4f, 0.4f, 0.4f);
        background.AddComponent<TilemapRenderer>().sortingOrder = -10;
        foreach (Transform own in worldGrid.transform) sceneObjects.Add(own.gameObject);
    }

    void Start()
    {
        foreach (GameObject root in SceneManager.GetActiveScene().GetRootGameObjects()) sceneObjects.Add(root);
        if (body == null && PlayerCamera.main != null) body = PlayerCamera.main.body;
        if (SaveSystem.loadedRun) SaveSystem.TryLoadGame();
        StartCoroutine(GenerateWorld());
    }

    void Update()
    {
        if (body == null && PlayerCamera.main != null) body = PlayerCamera.main.body;
        fungusRainIntensity = Mathf.MoveTowards(fungusRainIntensity, forceRain ? 0.5f : 0f, Time.deltaTime * 0.05f);
        if (rainSprite != null)
        {
            rainSprite.enabled = fungusRainIntensity > 0f;
            rainSprite.color = new Color(1f, 1f, 1f, fungusRainIntensity);
        }
        if (!worldExists || generatingWorld || body == null) return;
        if (biomeDepth == 5) body.snowAmount = Mathf.MoveTowards(body.snowAmount, 1f, Time.deltaTime * 0.0125f);
        if (savePanel != null && !savePanel.activeSelf && body.transform.position.y < -(float)halfHeight) savePanel.SetActive(true);
        lightTimer -= Time.deltaTime;
        if (lightTimer <= 0f) { lightTimer = 1f; UpdateAmbientLight(); }
    }

    IEnumerator GenerateWorld()
    {
        Func<IEnumerator>[] steps = { WorldPreprocess, WorldGenerateTerrain, WorldCreateBackground, WorldPlacePlayer, WorldPlaceEntities, WorldPlaceChip, FinishWorldGeneration };
        generatingWorld = true;
        for (int i = 0; i < steps.Length; i++)
        {
            IEnumerator step = steps[i]();
            while (step != null && step.MoveNext()) yield return step.Current;
            if (i == 1) UpdateWorld();
        }
    }

    public IEnumerator RegenerateWorld(bool twice)
    {
        generatingWorld = true;
        if (savePanel != null) savePanel.SetActive(false);
        if (twice) biomeDepth = biomeDepth + 2;
        else biomeDepth = biomeDepth + 1;
        totalTraveled += twice ? 2f : 1f;
        Clear();
        yield return null;
        IEnumerator generation = GenerateWorld();
        while (generation.MoveNext()) yield return generation.Current;
    }

    public IEnumerator WorldPreprocess()
    {
        generatingWorld = true;
        worldExists = false;
        SetLoadingText("genpreprocess");
        RefreshTiles();
        if (FluidManager.main != null) FluidManager.main.Clear();
        RunSettings run = runSettings ?? RunSettings.presets[2];
        lootRarityMultiplier = run.lootRarity;
        totalLootRarity = run.lootRarity * (1f + biomeDepth * 0.05f);
        totalTrapRarity = run.trapRarity * (1f + biomeDepth * 0.1f);
        liquidMultiplier = 1f;
        fogAmount = 0f;
        forceRain = false;
        if (biomeDepth == 5) fogAmount = 0.35f;
        ApplyLayerModifiers();
        yield return null;
    }

    // About one layer in three gets a random modifier from the pool.
    void ApplyLayerModifiers()
    {
        LayerModifier[] pool = LayerModifier.availableModifiers;
        if (pool == null || pool.Length == 0 || Random.value > 0.3f) return;
        pool[Random.Range(0, pool.Length)].Apply(this);
    }

    public IEnumerator WorldGenerateTerrain()
    {
        SetLoadingText("gencreatingterrain");
        // Upper and lower ground of the layer: soil over stone, jungle soil and stone, snow over ice.
        ushort upper = (ushort)(biomeDepth == 4 ? 23 : biomeDepth == 5 ? 27 : 1), lower = (ushort)(biomeDepth == 4 ? 19 : biomeDepth == 5 ? 26 : 2);
        var caves = new FastNoiseLite(Random.Range(0, int.MaxValue));
        caves.SetFrequency(0.04f);
        caves.SetFractalType(FastNoiseLite.FractalType.FBm);
        for (int x = 0; x < width; x++)
        {
            for (int y = 0; y < height; y++)
            {
                bool open = y >= height - 8 || (x > 0 && x < width - 1 && caves.GetNoise(x, y) < -0.1f);
                SetBlockNoUpdate(new Vector2Int(x, y), open ? (ushort)0 : y > height * 0.8f ? upper : lower);
            }
            if (x % 32 == 31) yield return null;
        }
        PlaceLiquids(8f * liquidMultiplier, 1, 24);
    }

    public IEnumerator WorldCreateBackground()
    {
        SetLoadingText("gencreatingbackground");
        backgroundTilemap.ClearAllTiles();
        for (int x = 0; x < width; x++)
            for (int y = 0; y < height - 8; y++)
                backgroundTilemap.SetTile(new Vector3Int(x - (int)halfWidth, y - (int)halfHeight, 0), tiles[2]);
        yield return null;
    }

    public IEnumerator WorldPlaceEntities()
    {
        SetLoadingText("genplacingentities");
        GenerateLifePods(Random.Range(0.088f, 0.1f));
        UpdateWorld();
        yield return new WaitForFixedUpdate();
        Physics2D.SyncTransforms();
        Distribute("corpse", 1f * lootRarityMultiplier, 1.2f * lootRarityMultiplier, 0f);
        Distribute("foodbox", 0.3f * totalLootRarity, 0.4f * totalLootRarity, 0f);
        Distribute("spikestabber", 0.3f * totalTrapRarity, 0.4f * totalTrapRarity, 0f);
        Distribute("gunmine", 0.1f * totalTrapRarity, 0.15f * totalTrapRarity, 0.4f);
        Distribute("caveticks", 0.1f * totalTrapRarity, 0.15f * totalTrapRarity, 0.5f);
    }

    void Distribute(string id, float min, float max, float yOffset)
    {
        GameObject prefab = Resources.Load<GameObject>(id);
        if (prefab != null) DistributeEntities(prefab, min, max, yOffset, 0f, 0f);
    }

    public IEnumerator WorldPlaceChip()
    {
        GameObject chip = unchipped ? Resources.Load<GameObject>("chip") : null;
        if (chip != null)
        {
            float perChunk = 1f / (chunkWidth * chunkHeight);
            DistributeEntities(chip, perChunk, perChunk, 0.5f, 0f, 0f);
        }
        yield break;
    }

    public IEnumerator WorldPlacePlayer()
    {
        if (body == null && PlayerCamera.main != null) body = PlayerCamera.main.body;
        if (body != null)
        {
            Vector2 spawn = BlockToWorldPos(FindSpawn()) + Vector2.up * 0.5f;
            body.transform.position = spawn;
            if (body.rb != null) body.rb.velocity = Vector2.zero;
            if (PlayerCamera.main != null)
                PlayerCamera.main.transform.position = new Vector3(spawn.x, spawn.y, PlayerCamera.main.transform.position.z);
        }
        yield return null;
    }

    // The highest open cell standing on a block with room above, searched outward from the middle column.
    Vector2Int FindSpawn()
    {
        int mid = (int)halfWidth;
        for (int offset = 0; offset < halfWidth; offset++)
            foreach (int x in new[] { mid + offset, mid - offset })
                for (int y = (int)height - 3; y > 0; y--)
                    if (GetBlock(new Vector2Int(x, y - 1)) != 0 && GetBlock(new Vector2Int(x, y)) == 0 && GetBlock(new Vector2Int(x, y + 1)) == 0)
                        return new Vector2Int(x, y);
        return new Vector2Int(mid, (int)height - 2);
    }

    public IEnumerator FinishWorldGeneration()
    {
        UpdateAmbientLight();
        if (PlayerCamera.main != null && PlayerCamera.main.backgroundSnow != null)
            PlayerCamera.main.backgroundSnow.SetActive(biomeDepth == 5);
        if (MusicManager.main != null) MusicManager.main.SetBackgroundDrone(LayerEntry(backgroundDrones));
        SetLoadingText(null);
        generatingWorld = false;
        worldExists = true;
        yield return null;
    }

    T LayerEntry<T>(T[] array) => array == null || array.Length == 0 ? default : array[Mathf.Clamp(biomeDepth, 0, array.Length - 1)];

    public void UpdateAmbientLight()
    {
        float layer = (float)biomeDepth / Mathf.Max(1, amountOfLayers - 1);
        float down = body != null ? Mathf.InverseLerp(halfHeight, -(float)halfHeight, body.transform.position.y) : 0f;
        float v = Mathf.Lerp(1f, 0.35f, layer) * Mathf.Lerp(1f, 0.8f, down);
        if (ambientLight != null) ambientLight.color = new Color(v, v, v, 1f);
        if (fogSprite != null) fogSprite.color = new Color(1f, 1f, 1f, fogAmount);
    }

    public void SetLoadingText(string key)
    {
        if (loadingText == null) return;
        loadingText.text = key == null ? "" : Locale.GetOther(key);
        loadingText.gameObject.SetActive(key != null);
    }

    public void ContinueRun()
    {
        if (savePanel != null) savePanel.SetActive(false);
        deepestLayerReached = Mathf.Max(deepestLayerReached, biomeDepth + 1);
        StartCoroutine(RegenerateWorld(false));
    }

    public void SaveAndExit()
    {
        if (savePanel != null) savePanel.SetActive(false);
        deepestLayerReached = Mathf.Max(deepestLayerReached, biomeDepth + 1);
        biomeDepth = biomeDepth + 1;
        SaveSystem.SaveGame();
        SceneManager.LoadScene("MainMenu");
    }

    public void Clear()
    {
        blocks = new ushort[width, height];
        foreach (BlockDamage damage in blockDamages) damage.DestroySprite();
        blockDamages.Clear();
        foreach (Tilemap chunk in chunks) chunk.ClearAllTiles();
        backgroundTilemap.ClearAllTiles();
        if (FluidManager.main != null) FluidManager.main.Clear();
        worldExists = false;
        GameObject player = body != null ? body.transform.root.gameObject : null;
        foreach (GameObject root in SceneManager.GetActiveScene().GetRootGameObjects())
            if (!sceneObjects.Contains(root) && root != player) Destroy(root);
        foreach (Transform child in worldGrid.transform)
            if (!sceneObjects.Contains(child.gameObject)) Destroy(child.gameObject);
    }

    void RefreshTiles()
    {
        tiles = new TileBase[blockTypes.Count];
        for (int i = 0; i < tiles.Length; i++) tiles[i] = blockTypes[i].tile;
    }

    // Rebuilds every chunk's tiles from the block grid.
    public void UpdateWorld()
    {
        RefreshTiles();
        foreach (Tilemap chunk in chunks) chunk.ClearAllTiles();
        for (int x = 0; x < width; x++)
            for (int y = 0; y < height; y++)
                if (blocks[x, y] != 0) GetClosestChunk(new Vector2Int(x, y)).SetTile(ChunkCell(x, y), tiles[blocks[x, y]]);
        for (int x = 0; x < chunkWidth; x++)
            for (int y = 0; y < chunkHeight; y++) ChunkUpdated[x, y].Invoke();
    }

    Vector3Int ChunkCell(int x, int y) => new Vector3Int(x % CHUNKSIZE - HALFCHUNKSIZE, y % CHUNKSIZE - HALFCHUNKSIZE, 0);

    bool InBounds(Vector2Int pos) => pos.x >= 0 && pos.y >= 0 && pos.x < width && pos.y < height;

    public ushort GetBlock(Vector2Int pos) => InBounds(pos) ? blocks[pos.x, pos.y] : (ushort)0;

    public void SetBlockNoUpdate(Vector2Int pos, ushort block)
    {
        if (InBounds(pos)) blocks[pos.x, pos.y] = block;
    }

    public void SetBlock(Vector2Int pos, ushort block)
    {
        if (!InBounds(pos)) return;
        SetBlockNoUpdate(pos, block);
        GetClosestChunk(pos).SetTile(ChunkCell(pos.x, pos.y), block < blockTypes.Count ? blockTypes[block].tile : null);
        Vector2Int chunk = BlockToChunkPos(pos);
        ChunkUpdated[chunk.x, chunk.y]?.Invoke();
    }

    public BlockInfo GetBlockInfo(ushort block) => block > 0 && block < blockTypes.Count ? blockTypes[block] : null;

    public void DamageBlock(Vector2Int pos, float damage, bool ignoreLoot, bool byPlayer, bool silent)
    {
        BlockInfo info = GetBlockInfo(GetBlock(pos));
        if (info == null) return;
        BlockDamage entry = blockDamages.Find(d => d.pos == pos);
        if (entry == null)
        {
            entry = new BlockDamage { pos = pos, sprite = new GameObject("BlockDamage") };
            entry.sprite.transform.position = BlockToWorldPos(pos);
            blockDamages.Add(entry);
        }
        entry.damage += damage;
        if (!silent) Sound.Play(info.hitsound, BlockToWorldPos(pos), false, true);
        if (entry.damage < info.health) return;
        entry.DestroySprite();
        blockDamages.Remove(entry);
        if (!ignoreLoot)
            foreach (ItemDrop drop in info.drops)
                if (Random.value < drop.chance) SpawnDrop(drop, BlockToWorldPos(pos));
        SetBlock(pos, 0);
    }

    public static void SpawnDrop(ItemDrop drop, Vector2 pos)
    {
        GameObject spawned = Utils.Create(drop.id, pos, 0f);
        Item item = spawned != null ? spawned.GetComponent<Item>() : null;
        if (item != null) item.condition = Random.Range(drop.conditionMin, drop.conditionMax);
    }

    public Vector2 BlockToWorldPos(Vector2Int pos) => new Vector2(pos.x - halfWidth + 0.5f, pos.y - halfHeight + 0.5f);

    public Vector2Int WorldToBlockPos(Vector2 pos) => new Vector2Int(Mathf.FloorToInt(pos.x + halfWidth), Mathf.FloorToInt(pos.y + halfHeight));

    public Vector2Int BlockToChunkPos(Vector2Int pos) => new Vector2Int(Mathf.Clamp(pos.x / CHUNKSIZE, 0, chunkWidth - 1), Mathf.Clamp(pos.y / CHUNKSIZE, 0, chunkHeight - 1));

    public Tilemap GetClosestChunk(Vector2Int pos)
    {
        Vector2Int chunk = BlockToChunkPos(pos);
        return chunks[chunk.x, chunk.y];
    }

    public void GenerateLifePods(float amount)
    {
        GameObject pod = Resources.Load<GameObject>("lifepod");
        if (pod != null) DistributeEntities(pod, amount, amount, 0.5f, 0f, 0f);
    }

    // About amount/25 pools per chunk, each filling up to size open cells from the floor below a random open cell.
    public void PlaceLiquids(float amount, byte liquid, int size)
    {
        if (FluidManager.main == null || liquid == 0) return;
        int pools = Mathf.RoundToInt(chunkWidth * chunkHeight * amount / 25f);
        for (int i = 0; i < pools; i++)
        {
            var start = new Vector2Int(Random.Range(0, (int)width), Random.Range(0, (int)height - 8));
            if (GetBlock(start) != 0) continue;
            while (start.y > 0 && GetBlock(start + Vector2Int.down) == 0) start += Vector2Int.down;
            FluidManager.main.StartFill(start, liquid, size);
        }
    }

    public void GenerateBlockCircle(Vector2 center, int radius, ushort tile, float density, float roughness, bool onlySolid, bool onlyAir, bool update)
    {
        Vector2Int c = WorldToBlockPos(center);
        for (int x = c.x - radius; x <= c.x + radius; x++)
            for (int y = c.y - radius; y <= c.y + radius; y++)
            {
                var pos = new Vector2Int(x, y);
                float reach = radius * (1f - roughness * Random.value);
                if (!InBounds(pos) || (pos - c).sqrMagnitude > reach * reach || Random.value > density) continue;
                ushort current = GetBlock(pos);
                if ((onlySolid && current == 0) || (onlyAir && current != 0)) continue;
                if (update) SetBlock(pos, tile);
                else SetBlockNoUpdate(pos, tile);
            }
    }

    // Places prefab copies on surfaces facing `rotation` (up by default), minPerChunk..maxPerChunk per chunk.
    public void DistributeEntities(GameObject prefab, float minPerChunk, float maxPerChunk, float yOffset, float randomRotation,
        float yOffsetDeviation, bool inAir = false, bool forceClumping = false, PlaceCheckDelegate check = null,
        bool flipX = false, Vector2 rotation = default, bool alwaysRotation = false)
    {
        if (prefab == null) return;
        Vector2 dir = rotation == Vector2.zero ? Vector2.up : rotation.normalized;
        var step = new Vector2Int(Mathf.RoundToInt(dir.x), Mathf.RoundToInt(dir.y));
        for (int cx = 0; cx < chunkWidth; cx++)
            for (int cy = 0; cy < chunkHeight; cy++)
            {
                float roll = Random.Range(minPerChunk, maxPerChunk);
                int count = Mathf.FloorToInt(roll) + (Random.value < roll - Mathf.Floor(roll) ? 1 : 0);
                var origin = new Vector2Int(cx * CHUNKSIZE, cy * CHUNKSIZE);
                Vector2Int anchor = origin + new Vector2Int(Random.Range(0, CHUNKSIZE), Random.Range(0, CHUNKSIZE));
                for (int i = 0; i < count; i++)
                    for (int tries = 0; tries < 16; tries++)
                    {
                        Vector2Int cell = forceClumping ? anchor + new Vector2Int(Random.Range(-3, 4), Random.Range(-3, 4))
                            : origin + new Vector2Int(Random.Range(0, CHUNKSIZE), Random.Range(0, CHUNKSIZE));
                        if (!InBounds(cell) || (inAir ? GetBlock(cell) != 0 : GetBlock(cell) == 0 || GetBlock(cell + step) != 0)) continue;
                        if (check != null && !check(cell)) continue;
                        PlaceEntity(prefab, cell, dir, inAir, yOffset + Random.Range(-yOffsetDeviation, yOffsetDeviation), randomRotation, flipX, alwaysRotation);
                        break;
                    }
            }
    }

    void PlaceEntity(GameObject prefab, Vector2Int cell, Vector2 dir, bool inAir, float offset, float randomRotation, bool flipX, bool alwaysRotation)
    {
        Vector2 pos = BlockToWorldPos(cell) + dir * ((inAir ? 0f : 0.5f) + offset);
        float angle = inAir && !alwaysRotation ? 0f : Vector2.SignedAngle(Vector2.up, dir);
        GameObject spawned = Instantiate(prefab, pos, Quaternion.Euler(0f, 0f, angle + Random.Range(-randomRotation, randomRotation)));
        if (flipX && Random.value < 0.5f)
        {
            Vector3 scale = spawned.transform.localScale;
            spawned.transform.localScale = new Vector3(-scale.x, scale.y, scale.z);
        }
        BuildingEntity building = spawned.GetComponent<BuildingEntity>();
        if (building == null || inAir) return;
        building.blockPlacedOn = cell;
        Vector2Int chunk = BlockToChunkPos(cell);
        if (building.requireGround) ChunkUpdated[chunk.x, chunk.y].AddListener(building.CheckSeating);
    }

    public static void CreateExplosion(ExplosionParams param)
    {
        if (param == null) return;
        Vector2 centre = param.position;
        Sound.Play("explosion", centre, false, true);
        WorldGeneration w = world;
        if (w != null && param.structuralDamage > 0f)
        {
            Vector2Int c = w.WorldToBlockPos(centre);
            int r = Mathf.CeilToInt(param.range);
            for (int x = c.x - r; x <= c.x + r; x++)
                for (int y = c.y - r; y <= c.y + r; y++)
                {
                    var cell = new Vector2Int(x, y);
                    float falloff = 1f - Vector2.Distance(w.BlockToWorldPos(cell), centre) / param.range;
                    if (falloff > 0f) w.DamageBlock(cell, param.structuralDamage * falloff, false, false, true);
                }
        }
        foreach (Limb limb in FindObjectsOfType<Limb>())
        {
            Vector2 away = (Vector2)limb.transform.position - centre;
            float falloff = 1f - away.magnitude / param.range;
            if (falloff <= 0f) continue;
            if (limb.rb != null) limb.rb.velocity += away.normalized * param.velocity * falloff;
            if (Random.value < param.skinDamageChance) limb.skinHealth -= Roll(param.skinDamage) * falloff;
            limb.muscleHealth -= Roll(param.muscleDamage) * falloff;
            if (Random.value < param.bleedChance) limb.bleedAmount += Roll(param.bleedAmount) * falloff;
            if (Random.value < param.boneBreakChance * falloff) limb.broken = true;
            if (Random.value < param.dislocationChance * falloff) limb.dislocated = true;
            if (Random.value < param.shrapnelChance * falloff) limb.hasShrapnel = true;
        }
        foreach (BuildingEntity building in FindObjectsOfType<BuildingEntity>())
        {
            float falloff = 1f - Vector2.Distance(building.transform.position, centre) / param.range;
            if (falloff > 0f) building.Damage(param.structuralDamage * falloff);
        }
    }

    static float Roll(RangeF range) => (object)range == null ? 0f : Random.Range(range.min, range.max);
}
