// A small replacement of CUCoreLib: the registries that turn definitions into game content.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using CUCoreLib.Data;
using CUCoreLib.Helpers;
using CUCoreLib.Placement;
using CUCoreLib.Saving;
using CUCoreLib.Worldgen;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace CUCoreLib.Registries
{
    // The texts live in the game's own locale tables, so Locale.GetMoodle/GetBuilding/GetOther return them.
    public static class LocaleRegistry
    {
        public static void Register(string category, string key, string text) => Locale.Set(category, key, text);

        public static bool TryGet(string category, string key, out string text)
        {
            text = null;
            return key != null && Locale.tables.TryGetValue(category, out var map) && map.TryGetValue(key, out text);
        }

        public static string Get(string key, string fallback) => TryGet("other", key, out var text) ? text : fallback;

        public static string Get(string category, string key, string fallback) => TryGet(category, key, out var text) ? text : fallback;
    }

    public static class ItemRegistry
    {
        internal static readonly Dictionary<string, CustomItemInfo> Items = new Dictionary<string, CustomItemInfo>();
        internal static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();

        public static void Register(string id, CustomItemInfo info, Sprite icon)
        {
            Items[id] = info;
            if (Prefabs.TryGetValue(id, out var old)) UnityEngine.Object.DestroyImmediate(old);
            GameObject prefab = Prefabs[id] = Assets.CreatePrefab(id);
            prefab.layer = LayerMask.NameToLayer("Item");
            prefab.AddComponent<SpriteRenderer>().sprite = icon;
            var box = prefab.AddComponent<BoxCollider2D>();
            if (icon) box.size = icon.bounds.size;
            prefab.AddComponent<Rigidbody2D>();
            var stats = new ItemInfo
            {
                fullName = info.fullName, description = info.description, category = info.category, tags = info.tags ?? "",
                weight = info.weight, usable = info.usable, usableWithLMB = info.usableWithLMB, usableOnLimb = info.usableOnLimb,
                destroyAtZeroCondition = info.destroyAtZeroCondition, wearable = info.wearable, wearSlotId = info.wearSlotId,
                desiredWearLimb = info.desiredWearLimb, wearableArmor = info.wearableArmor, rec = info.rec ?? new Recognition(0),
                qualities = info.qualities ?? new List<CraftingQuality>(),
                // Condition falls by rotSpeed per 100 s: a decay time in minutes gives the speed that empties it in that time.
                rotSpeed = info.rotSpeed != 0f || info.decayMinutes <= 0f ? info.rotSpeed : 100f / (60f * info.decayMinutes),
            };
            stats.SetTags();
            prefab.AddComponent<Item>().id = id;
            if (info.capacity > 0f || info.defaultContents != null)
            {
                var water = prefab.AddComponent<WaterContainerItem>();
                water.Capacity = info.capacity > 0f ? info.capacity : water.Capacity;
                water.stack = (info.defaultContents ?? new List<LiquidStack>()).Select(s => new LiquidStack(s.liquidId, s.amount)).ToList();
            }
            if (info.Container != null)
            {
                var c = prefab.AddComponent<Container>();
                c.capacity = info.Container.Capacity;
                c.maxWeightPerItem = info.Container.MaxWeightPerItem;
                c.encumbranceReduction = info.Container.EncumbranceReduction;
                c.tagRestriction = info.Container.TagRestriction;
            }
            if (info.Gun != null) prefab.AddComponent<GunScript>();
            if (info.Light != null)
            {
                var light = new GameObject("Light 2D").AddComponent<UnityEngine.Rendering.Universal.Light2D>();
                light.transform.SetParent(prefab.transform, false);
                light.lightType = UnityEngine.Rendering.Universal.Light2D.LightType.Point;
                light.intensity = info.Light.Intensity;
                light.color = info.Light.Color;
                light.falloffIntensity = info.Light.FalloffIntensity;
                light.pointLightInnerRadius = info.Light.PointLightInnerRadius;
                light.pointLightOuterRadius = info.Light.PointLightOuterRadius;
            }
            if (info.IconAnimationId != null || info.WornSprite)
            {
                var look = prefab.AddComponent<ItemLook>();
                look.AnimationId = info.IconAnimationId;
                look.Icon = icon;
                look.Worn = info.WornSprite;
            }
            foreach (Type t in info.SpawnComponents) prefab.AddComponent(t);
            Assets.Register(id, prefab);
            Item.GlobalItems[id] = stats;
            if (info.DropPool != DropPool.None)
            {
                string pool = info.DropPool.ToString();
                if (!ItemLootPool.pool.TryGetValue(pool, out var ids)) ItemLootPool.pool[pool] = ids = new List<string>();
                if (!ids.Contains(id)) ids.Add(id);
            }
        }

        public static bool TryGetItemInfo(string id, out CustomItemInfo info) => Items.TryGetValue(id ?? "", out info);

        public static float GetCustomData(Item item, string key, float defaultValue) =>
            item && item.TryGetComponent(out ItemCustomData data) && data.values.TryGetValue(key, out float v) ? v : defaultValue;

        public static void SetCustomData(Item item, string key, float value)
        {
            if (!item) return;
            var data = item.GetComponent<ItemCustomData>() ?? item.gameObject.AddComponent<ItemCustomData>();
            data.values[key] = value;
        }

        // The item's own use hooks, run in place of the game's generic use; false when it has none.
        internal static bool Use(Body body, Item item, Limb limb)
        {
            if (!item || !Items.TryGetValue(item.id ?? "", out var info)) return false;
            if (limb != null)
            {
                if (info.useLimbAction != null) info.useLimbAction(limb, item);
                else if (info.Bandage != null) Bandage(info.Bandage, limb, item);
                else return false;
            }
            else if (info.useAction != null) info.useAction(body, item);
            else return false;
            return true;
        }

        // Bandages go through the game's bandage minigame when there is one; its angle (0-12) sets the quality.
        static void Bandage(BandageProperties b, Limb limb, Item item)
        {
            Action<float> apply = angle =>
            {
                float q = Mathf.Clamp01(angle / 12f);
                limb.bandageSlowAmount += b.BandageSlowAmount * b.Effectiveness * q;
                limb.skinHealAmount += b.SkinHealAmount * q;
                limb.pain -= b.PainReduction * q;
                limb.boneHealTimer -= b.BoneHealTimerReduction * q;
                limb.dislocationTimer -= b.DislocationTimerReduction * q;
                item.condition -= q;
            };
            if (b.WrapSpritePath != null)
                limb.CreateTemporarySprite(Resources.Load<Sprite>(b.WrapSpritePath), 0f, b.WrapSpriteColor, true, 1000f);
            if (MinigameBase.main) MinigameBase.main.StartMinigame(new BandageMinigame(apply, b.MinigameColor, limb), item);
            else apply(12f);
        }
    }

    public static class BuildingEntityRegistry
    {
        internal static readonly Dictionary<string, CustomBuildingEntityDefinition> Definitions = new Dictionary<string, CustomBuildingEntityDefinition>();
        static readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();

        public static void Register(string id, CustomBuildingEntityDefinition def)
        {
            Definitions[id] = def;
            if (prefabs.TryGetValue(id, out var old)) UnityEngine.Object.DestroyImmediate(old);
            GameObject go = prefabs[id] = Assets.CreatePrefab(id);
            go.transform.localScale = def.Scale;
            if (def.Layer.HasValue) go.layer = def.Layer.Value;
            else if (def.Animal) go.layer = LayerMask.NameToLayer("Body");
            var renderer = go.AddComponent<SpriteRenderer>();
            renderer.sprite = def.Sprite;
            renderer.sortingOrder = def.SortingOrder;
            GameObject reference = Resources.Load<GameObject>(def.RenderReferenceId ?? (def.UseGlowPlantMaterial || def.CopyGlowPlantLayer ? "glowplant" : ""));
            var refRenderer = reference ? reference.GetComponentInChildren<SpriteRenderer>(true) : null;
            if (refRenderer && (def.UseGlowPlantMaterial || def.RenderReferenceId != null))
            {
                renderer.sharedMaterial = refRenderer.sharedMaterial;
                renderer.sortingLayerID = refRenderer.sortingLayerID;
            }
            if (reference && def.CopyGlowPlantLayer && !def.Layer.HasValue) go.layer = reference.layer;
            var box = go.AddComponent<BoxCollider2D>();
            box.size = def.ColliderSize != Vector2.zero ? def.ColliderSize : def.Sprite ? (Vector2)def.Sprite.bounds.size : Vector2.one;
            box.offset = def.ColliderOffset;
            box.isTrigger = def.ColliderIsTrigger;
            if (def.AddRigidbody2D)
            {
                var rb = go.AddComponent<Rigidbody2D>();
                rb.bodyType = def.RigidbodyBodyType;
                rb.gravityScale = def.RigidbodyGravityScale;
            }
            var entity = go.AddComponent<BuildingEntity>();
            entity.id = id;
            entity.health = def.Health;
            entity.fullName = def.Name;
            entity.description = def.Description;
            entity.hitSound = def.HitSoundReferenceId;
            entity.requireGround = def.RequireGround;
            entity.cantHit = def.CantHit;
            entity.animal = def.Animal;
            entity.ignoreBodyOptimize = def.IgnoreBodyOptimize;
            entity.itemsDropOnDestroy = def.ItemsDropOnDestroy ?? new ItemDrop[0];
            entity.alwaysDrop = def.AlwaysDrop ?? new ItemDrop[0];
            entity.guaranteedDropAmount = def.GuaranteedDropAmount;
            entity.itemCategoriesToAdd = def.ItemCategoriesToAdd ?? new string[0];
            go.AddComponent<CustomBuildingRuntime>().Id = id;
            foreach (Type t in def.Components ?? Type.EmptyTypes) go.AddComponent(t);
            def.ConfigurePrefab?.Invoke(go);
            LocaleRegistry.Register("building", id, def.Name);
            LocaleRegistry.Register("building", id + "dsc", def.Description);
        }

        public static bool TryGetDefinition(string id, out CustomBuildingEntityDefinition def) => Definitions.TryGetValue(id ?? "", out def);
        public static bool TryGetPrefab(string id, out GameObject prefab) => prefabs.TryGetValue(id ?? "", out prefab);
        public static bool IsRegistered(string id) => id != null && Definitions.ContainsKey(id);
        public static int LayerToMask(int layerNumber) => layerNumber < 1 || layerNumber > 31 ? 0 : 1 << (layerNumber - 1);

        public static ItemDrop AddDrop(string itemId, float chance, float conditionMin = 1f, float conditionMax = 1f) =>
            new ItemDrop { id = itemId, chance = chance, conditionMin = conditionMin, conditionMax = Mathf.Max(conditionMin, conditionMax) };

        public static GameObject Spawn(string id, Vector3 position) => Spawn(id, position, Quaternion.identity);

        public static GameObject Spawn(string id, Vector3 position, Quaternion rotation)
        {
            if (!prefabs.TryGetValue(id ?? "", out var prefab) || !prefab) return null;
            var def = Definitions[id];
            GameObject go = UnityEngine.Object.Instantiate(prefab, position, rotation);
            go.name = id;
            go.SetActive(true);
            if (def.RandomFlip && UnityEngine.Random.value < 0.5f && go.TryGetComponent(out SpriteRenderer sr)) sr.flipX = !sr.flipX;
            def.ConfigureInstance?.Invoke(go);
            return go;
        }

        // Seats the entity on the first solid block below the probe.
        public static GameObject PlaceOnSurface(string id, Vector2 probe)
        {
            WorldGeneration world = WorldGeneration.world;
            if (!world || !TryGetDefinition(id, out var def)) return null;
            if (!Surfaces.FindBelow(world, world.WorldToBlockPos(probe), 64, out Vector2Int lip)) return null;
            GameObject go = Spawn(id, world.BlockToWorldPos(lip) + Vector2.up * (0.5f + def.SurfaceOffset));
            if (go && go.TryGetComponent(out BuildingEntity entity)) entity.blockPlacedOn = lip;
            return go;
        }

        // Places the building per chunk where the world's layer is in its SpawnLayers.
        public static void DistributeInWorld(string id, WorldGeneration world)
        {
            if (!world || !TryGetDefinition(id, out var def)) return;
            if ((def.SpawnLayers & LayerToMask(world.biomeDepth + 1)) == 0 || def.GenerationStyle == BuildingGenerationStyle.Placed) return;
            int size = WorldGeneration.CHUNKSIZE;
            bool clustered = def.GenerationStyle == BuildingGenerationStyle.NoiseCluster || def.GenerationStyle == BuildingGenerationStyle.FoliageBlobs
                || def.GenerationStyle == BuildingGenerationStyle.Simplex;
            float seed = UnityEngine.Random.value * 1000f;
            for (int cx = 0; cx < world.width; cx += size)
                for (int cy = 0; cy < world.height; cy += size)
                {
                    float want = UnityEngine.Random.Range(def.SpawnMinPerChunk, def.SpawnMaxPerChunk);
                    int count = (int)want + (UnityEngine.Random.value < want - (int)want ? 1 : 0);
                    for (int tries = 0; count > 0 && tries < count * 20; tries++)
                    {
                        var cell = new Vector2Int(cx + UnityEngine.Random.Range(0, size), cy + UnityEngine.Random.Range(0, size));
                        if (clustered && Mathf.PerlinNoise(seed + cell.x * 0.08f, seed + cell.y * 0.08f) < 0.45f) continue;
                        if (!Surfaces.TrySeat(world, cell, def.Placement, out Vector2Int on, out Vector2 normal)) continue;
                        if (def.PlaceCheck != null && !def.PlaceCheck(on)) continue;
                        Vector2 pos = world.BlockToWorldPos(cell) - normal * 0.5f + normal * def.SurfaceOffset;
                        if (normal == Vector2.zero) pos = world.BlockToWorldPos(cell);
                        float angle = normal == Vector2.zero ? 0f : Vector2.SignedAngle(Vector2.up, normal);
                        GameObject go = Spawn(id, pos, Quaternion.Euler(0f, 0f, angle));
                        if (go && go.TryGetComponent(out BuildingEntity entity)) entity.blockPlacedOn = on;
                        count--;
                    }
                }
        }
    }

    public static class RecipeRegistry
    {
        public static void Register(Recipe recipe)
        {
            if (recipe == null || Recipes.recipes.Contains(recipe)) return;
            Recipes.recipes.Add(recipe);
        }
    }

    public static class TileRegistry
    {
        static readonly Dictionary<string, ushort> indices = new Dictionary<string, ushort>();
        internal static readonly Dictionary<ushort, CustomTileDefinition> Definitions = new Dictionary<ushort, CustomTileDefinition>();

        // Appends the tile to the game's tile table (or replaces its earlier entry) and returns its internal name.
        public static string Register(string id, CustomTileDefinition def)
        {
            if (string.IsNullOrEmpty(id) || def == null) return null;
            var tile = ScriptableObject.CreateInstance<UnityEngine.Tilemaps.Tile>();
            tile.sprite = def.Sprite;
            tile.name = id;
            var info = new BlockInfo { id = id, fullName = def.Name, health = def.Health, hitsound = def.HitSound, drops = def.Drops ?? new ItemDrop[0] };
            if (indices.TryGetValue(id, out ushort index)) WorldTiles.Set(index, tile, info);
            else indices[id] = index = WorldTiles.Add(tile, info);
            Definitions[index] = def;
            return id;
        }

        public static bool TryGetIndex(string name, out ushort index)
        {
            index = 0;
            return name != null && indices.TryGetValue(name, out index);
        }

        public static bool SetBlockNoUpdate(WorldGeneration world, Vector2Int pos, ushort tile)
        {
            if (!world || pos.x < 0 || pos.y < 0 || pos.x >= world.width || pos.y >= world.height || tile >= WorldTiles.Count) return false;
            world.SetBlockNoUpdate(pos, tile);
            return true;
        }
    }

    public static class LiquidRegistry
    {
        internal static readonly Dictionary<string, CustomLiquidInfo> Liquids = new Dictionary<string, CustomLiquidInfo>();

        public static void Register(string id, CustomLiquidInfo info)
        {
            Liquids[id] = info;
            global::Liquids.Registry[id] = new LiquidType
            {
                id = id, name = info.name, description = info.description, color = info.color, valuePerLiter = info.valuePerLiter,
                unobtainable = info.unobtainable, healthUsable = info.healthUsable, injectable = info.injectable,
                injectionSickness = info.injectionSickness, onDrink = info.onDrink, onHealthUse = info.onHealthUse, onInject = info.onInject,
            };
        }
    }

    public static class LiquidTileRegistry
    {
        internal static readonly List<(string id, CustomLiquidTileInfo info)> Tiles = new List<(string, CustomLiquidTileInfo)>();

        public static void Register(string id, CustomLiquidTileInfo info)
        {
            int i = Tiles.FindIndex(t => t.id == id);
            if (i >= 0) Tiles[i] = (id, info);
            else Tiles.Add((id, info));
        }

        // Custom liquids take the bytes after the game's own liquids, in registration order.
        public static bool TryGetWorldByte(string id, out byte b)
        {
            int i = Tiles.FindIndex(t => t.id == id);
            b = i < 0 ? (byte)0 : (byte)(FluidManager.VanillaLiquidCount + 1 + i);
            return i >= 0;
        }

        public static bool TryGetTileId(byte b, out string id)
        {
            int i = b - FluidManager.VanillaLiquidCount - 1;
            id = i >= 0 && i < Tiles.Count ? Tiles[i].id : null;
            return id != null;
        }

        internal static CustomLiquidTileInfo Info(byte b) => TryGetTileId(b, out string id) ? Tiles.First(t => t.id == id).info : null;

        public static bool Place(string id, Vector2Int cell)
        {
            if (!FluidManager.main || !TryGetWorldByte(id, out byte b)) return false;
            FluidManager.main.SetLiquid(cell.x, cell.y, b);
            return true;
        }
    }

    public static class StructureRegistry
    {
        static readonly Dictionary<string, StructureDefinition> structures = new Dictionary<string, StructureDefinition>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool RegisterFromEmbeddedJson(string id, string resourceName, Assembly asm)
        {
            string json = AssetLoader.LoadEmbeddedText(resourceName, asm ?? Assembly.GetCallingAssembly());
            if (string.IsNullOrWhiteSpace(json)) return false;
            try
            {
                JObject root = JObject.Parse(json);
                var layers = ((JArray)root["layers"]).Select(l => l["rows"].Select(r => (string)r).ToArray()).ToList();
                var structure = ParseStringGrid(id, (int)root["width"], (int)root["height"], layers,
                    root["blockMap"]?.ToObject<Dictionary<char, int>>() ?? new Dictionary<char, int>(),
                    root["entityMap"]?.ToObject<Dictionary<char, string>>() ?? new Dictionary<char, string>(),
                    root["liquidMap"]?.ToObject<Dictionary<char, int>>() ?? new Dictionary<char, int>());
                if (structure == null) return false;
                structures[id] = structure;
                return true;
            }
            catch (Exception) { return false; }
        }

        // Turns the rows (top first) into cells placed relative to the structure's centre.
        public static StructureDefinition ParseStringGrid(string id, int width, int height, List<string[]> layers,
            Dictionary<char, int> blockMap, Dictionary<char, string> entityMap, Dictionary<char, int> liquidMap)
        {
            if (width <= 0 || height <= 0 || layers == null) return null;
            var s = new StructureDefinition { Id = id, Width = width, Height = height };
            foreach (string[] rows in layers)
                for (int y = 0; y < rows.Length && y < height; y++)
                    for (int x = 0; x < rows[y].Length && x < width; x++)
                    {
                        char c = rows[y][x];
                        var offset = new Vector2Int(x - width / 2, height - 1 - y - height / 2);
                        if (c == '*' || c == ' ' || c == '.') continue;
                        if (c == '0') { s.Blocks.Add((offset, 0)); continue; }
                        if (blockMap != null && blockMap.TryGetValue(c, out int block)) s.Blocks.Add((offset, block));
                        if (entityMap != null && entityMap.TryGetValue(c, out string entity)) s.Entities.Add((offset, entity));
                        if (liquidMap != null && liquidMap.TryGetValue(c, out int liquid)) s.Liquids.Add((offset, liquid));
                    }
            return s;
        }

        public static bool TrySetSpawnCounts(string id, int[] counts)
        {
            if (!structures.TryGetValue(id ?? "", out var s) || counts == null) return false;
            s.SpawnCounts = (int[])counts.Clone();
            return true;
        }

        public static bool Place(string id, Vector2 worldPos) =>
            structures.TryGetValue(id ?? "", out var s) && WorldGeneration.world && s.Place(WorldGeneration.world, WorldGeneration.world.WorldToBlockPos(worldPos));
    }

    public static class MoodleRegistry
    {
        public class Moodle
        {
            public string Id, IconId, Name, Description;
            public int Kind, Intensity;
            public Sprite Icon;
            public bool Critical, Flag2, Flag3;
            public float Until;
        }

        static readonly Dictionary<string, Moodle> active = new Dictionary<string, Moodle>();
        static readonly List<(Type type, Func<Body, BodyStatus, StatusMoodleDefinition> provider)> providers = new List<(Type, Func<Body, BodyStatus, StatusMoodleDefinition>)>();

        // The moodles shown now for the local player.
        public static IEnumerable<Moodle> Active => active.Values.Where(m => m.Until >= Time.time).ToList();

        public static void AddMoodle(int kind, Sprite icon, string name, string description, bool critical, bool b2, bool b3, string id, float lifetime) =>
            active[id ?? name] = new Moodle { Id = id, Kind = kind, Icon = icon, Name = name, Description = description, Critical = critical, Flag2 = b2, Flag3 = b3, Until = Time.time + lifetime };

        public static void AddMoodle(int kind, string iconId, string name, string description, bool critical, bool b2, bool b3, string id, float lifetime)
        {
            AddMoodle(kind, (Sprite)null, name, description, critical, b2, b3, id, lifetime);
            active[id ?? name].IconId = iconId;
        }

        public static void RegisterBody<T>(Func<Body, T, StatusMoodleDefinition> provider) where T : BodyStatus, new()
        {
            providers.RemoveAll(p => p.type == typeof(T));
            providers.Add((typeof(T), (body, status) => provider(body, (T)status)));
        }

        // Polls the status providers for the local player's body.
        internal static void Poll()
        {
            Body body = PlayerCamera.main ? PlayerCamera.main.body : null;
            if (!body) return;
            foreach (var (type, provider) in providers)
            {
                string id = "status:" + type.FullName;
                StatusMoodleDefinition def = provider(body, StatusExtensions.Get(body, type));
                if (def == null) { active.Remove(id); continue; }
                active[id] = new Moodle { Id = id, Icon = def.IconSprite, IconId = def.IconId, Name = def.Name, Description = def.Description,
                    Intensity = def.Intensity, Critical = def.Critical, Until = Time.time + 0.25f };
            }
        }
    }

    public static class ModOptionsRegistry
    {
        internal static readonly Dictionary<string, ModOptionDefinition> Options = new Dictionary<string, ModOptionDefinition>();

        // The option becomes a game setting in the Mods tab (keeping a value already stored under its id);
        // its callback runs with the value now and whenever the setting changes.
        public static void Register(ModOptionDefinition def)
        {
            Setting old = Settings.Get<Setting>(def.Id);
            Setting setting = def.IsBool
                ? new SettingBool { value = old is SettingBool b ? b.value : def.DefaultValue }
                : (Setting)new SettingDropdown { value = old is SettingDropdown d ? d.value : def.DefaultIndex, options = def.Choices.Select(c => c.Label).ToList() };
            setting.name = def.Id;
            setting.displayName = def.Label;
            setting.description = def.Description;
            setting.category = Setting.SettingCategory.Mods;
            setting.onChanged = Fire;
            Settings.Add(setting);
            Options[def.Id] = def;
            Fire(setting);
        }

        static void Fire(Setting setting)
        {
            if (!Options.TryGetValue(setting.name, out var def)) return;
            if (setting is SettingBool b) def.OnBoolChanged?.Invoke(b.value);
            else if (setting is SettingDropdown d) def.OnDropdownChanged?.Invoke(d.value);
        }

        // Runs every callback with its stored value.
        internal static void FireAll()
        {
            foreach (string id in Options.Keys.ToList())
                if (Settings.Get<Setting>(id) is Setting s) Fire(s);
        }
    }

    public static class SaveRegistry
    {
        internal static readonly Dictionary<string, ICustomSaveProvider> Providers = new Dictionary<string, ICustomSaveProvider>();

        internal static readonly Dictionary<string, ICustomSaveProvider> WorldProviders = new Dictionary<string, ICustomSaveProvider>();

        public static void RegisterGlobalProvider(string key, ICustomSaveProvider provider) => Providers[key] = provider;
        // Data of the world the save was made in, restored only into that world (see SaveCoordinator.ApplyWorldProviders).
        public static void RegisterWorldProvider(string key, ICustomSaveProvider provider) => WorldProviders[key] = provider;

    }
}
