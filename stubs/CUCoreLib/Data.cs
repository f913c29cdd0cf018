// A small replacement of CUCoreLib: the definition and option types its registries take.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CUCoreLib.Data
{
    public abstract class BodyStatus { }

    [AttributeUsage(AttributeTargets.Class)]
    public class StatusOptionsAttribute : Attribute
    {
        public string Key;
        public bool SaveEnabled, ClientAuthoritative;
    }

    // Components marked with it are saved with their object (public fields, or [JsonProperty] ones).
    [AttributeUsage(AttributeTargets.Class)]
    public class SaveableAttribute : Attribute { }

    public enum DropPool { None, TraderCommon, FarSuperiorLoot }

    public class LightProperties
    {
        public float Intensity = 1f, FalloffIntensity = 0.5f, PointLightInnerRadius, PointLightOuterRadius = 5f;
        public Color Color = Color.white;
    }

    public class BandageProperties
    {
        public float Effectiveness = 1f, SkinHealAmount, BandageSlowAmount, PainReduction, BoneHealTimerReduction, DislocationTimerReduction;
        public string WrapSpritePath;
        public Color WrapSpriteColor = Color.white, MinigameColor = Color.white;
    }

    public class GunProperties { }

    public class ContainerProperties
    {
        public float Capacity, MaxWeightPerItem = float.MaxValue, EncumbranceReduction;
        public string[] TagRestriction;
    }

    public class CustomItemInfo
    {
        public string fullName, description, category = "nospawn", tags = "", IconAnimationId, desiredWearLimb, wearSlotId;
        public float weight = 1f, decayMinutes, rotSpeed, slotRotation, capacity, wearableIsolation, wearableArmor;
        public int value;
        public bool combineable, usable, usableWithLMB, usableOnLimb, destroyAtZeroCondition, scaleWeightWithCondition,
            autoFill, onlyHoldInHands, autoAttack, wearable;
        public Recognition rec;
        public List<CraftingQuality> qualities;
        public List<LiquidStack> defaultContents;
        public Sprite WornSprite;
        public Action<Body, Item> useAction;
        public Action<Limb, Item> useLimbAction;
        public LightProperties Light;
        public BandageProperties Bandage;
        public GunProperties Gun;
        public ContainerProperties Container;
        public DropPool DropPool;
        public readonly List<Type> SpawnComponents = new List<Type>();

        public CustomItemInfo AddSpawnComponent<T>() where T : MonoBehaviour
        {
            SpawnComponents.Add(typeof(T));
            return this;
        }
    }

    public class CustomLiquidInfo
    {
        public string name, description;
        public Color color = Color.white;
        public float valuePerLiter, injectionSickness;
        public bool unobtainable, healthUsable, injectable;
        public LiquidType.OnDrink onDrink;
        public LiquidType.OnHealthUse onHealthUse, onInject;
    }

    public enum LiquidTileVisualMode { SurfaceTile, ReplaceWithNoFill }

    public class LiquidTileTouchContext
    {
        public float DeltaTime;
        public Vector2Int Cell;
    }

    public class CustomLiquidTileInfo
    {
        public string LiquidId, FillLiquidId;
        public float SpawnAmount, SicknessPerSecond, Buoyancy, Drag = 1f, WetnessPerSecond;
        public int SpawnLayers, MaxFloodFill = 32;
        public LiquidTileVisualMode VisualMode;
        public Color Tint = Color.white;
        public byte ExistingVisualLiquidByte;
        public Material VisualMaterial;
        public Action<Body, LiquidTileTouchContext> OnTouch;
    }

    public enum TileGenerationStyle { Simplex, Full }

    public class CustomTileDefinition
    {
        public string Name, HitSound = "stone";
        public Sprite Sprite;
        public float Health = 100f, Toxicity;
        public Body.SleepQuality SleepQuality;
        public int SpawnLayers;
        public TileGenerationStyle GenerationStyle;
        public ItemDrop[] Drops;
    }

    public enum BuildingPlacementType { Ground, Wall, Ceiling, Floor, Background, OnCeilingOrGround, StructureTile, TileAxis }

    public enum BuildingGenerationStyle { NoiseCluster, FoliageBlobs, Simplex, SpawnLayerRandom, OnSurfaceEdge, Placed, Prop, Prefer, Individual, Random }

    public enum BuildingLayer { Default, Decor }

    public class CustomBuildingEntityDefinition
    {
        public string Name, Description, HitSoundReferenceId, RenderReferenceId;
        public Sprite Sprite;
        public float Health = 100f;
        public Vector3 Scale = Vector3.one;
        public int SortingOrder;
        public BuildingPlacementType Placement;
        public BuildingGenerationStyle GenerationStyle;
        public int SpawnLayers;
        public float SpawnMinPerChunk, SpawnMaxPerChunk, SurfaceOffset = 0.5f;
        public Func<Vector2Int, bool> PlaceCheck;
        public bool RequireGround, CantHit, ColliderIsTrigger = true, RandomFlip, UseGlowPlantMaterial, CopyGlowPlantLayer,
            Animal, IgnoreBodyOptimize, AddRigidbody2D, DamagePlayerOnImpact, Metallic;
        public RigidbodyType2D RigidbodyBodyType = RigidbodyType2D.Static;
        public float RigidbodyGravityScale = 1f;
        public Vector2 ColliderSize, ColliderOffset;
        public int? Layer;
        public BuildingLayer LayerEnum;
        public ItemDrop[] ItemsDropOnDestroy, AlwaysDrop;
        public int GuaranteedDropAmount;
        public string[] ItemCategoriesToAdd;
        public Type[] Components;
        public Action<GameObject> ConfigurePrefab, ConfigureInstance;
    }

    public class StatusMoodleDefinition
    {
        public int Intensity;
        public Sprite IconSprite;
        public string IconId;
        public bool Critical;
        public string Name, Description;
    }

    public class ModDropdownChoice
    {
        public string Id, Label;
        public ModDropdownChoice(string id, string label) { Id = id; Label = label; }
    }

    public class ModOptionDefinition
    {
        public string Id, Label, Description, Tag;
        public bool IsBool;
        public int DefaultIndex;
        public bool DefaultValue;
        public ModDropdownChoice[] Choices;
        public Action<int> OnDropdownChanged;
        public Action<bool> OnBoolChanged;

        public static ModOptionDefinition Dropdown(string id, string label, string description, string tag, int defaultIndex,
            ModDropdownChoice[] choices, Action<int> onChanged) =>
            new ModOptionDefinition { Id = id, Label = label, Description = description, Tag = tag, DefaultIndex = defaultIndex, Choices = choices, OnDropdownChanged = onChanged };

        public static ModOptionDefinition Bool(string id, string label, string description, string tag, bool defaultValue, Action<bool> onChanged) =>
            new ModOptionDefinition { Id = id, Label = label, Description = description, Tag = tag, IsBool = true, DefaultValue = defaultValue, OnBoolChanged = onChanged };
    }

    public class RegisteredSpriteAnimation
    {
        public string Id;
        public Sprite[] Frames;
        public float FramesPerSecond;
        public bool Loop;

        public Sprite FrameAt(float time)
        {
            if (Frames == null || Frames.Length == 0) return null;
            int i = (int)(time * FramesPerSecond);
            return Frames[Loop ? i % Frames.Length : Mathf.Min(i, Frames.Length - 1)];
        }
    }
}
