// A small replacement of CUCoreLib: the plug-in itself, its patches on the game, and its runtime components.
using System;
using System.Collections.Generic;
using BepInEx;
using CUCoreLib.Data;
using CUCoreLib.Helpers;
using CUCoreLib.Registries;
using CUCoreLib.Saving;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;

namespace CUCoreLib
{
    [BepInPlugin("net.cucorelib", "CUCoreLib", "1.0.0")]
    public class CUCoreLibPlugin : BaseUnityPlugin
    {
        internal static BepInEx.Logging.ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
            new Harmony("net.cucorelib").PatchAll(typeof(CUCoreLibPlugin).Assembly);
        }

        private void Update()
        {
            CUCoreUtils.ApplyPendingEdits();
            MoodleRegistry.Poll();
        }
    }

    // The statuses and modifiers this library keeps on a body.
    internal class BodyStatuses : MonoBehaviour
    {
        public readonly Dictionary<Type, BodyStatus> Statuses = new Dictionary<Type, BodyStatus>();
        public float ImmunityModifier;

        public static BodyStatuses Of(Body body) => body.GetComponent<BodyStatuses>() ?? body.gameObject.AddComponent<BodyStatuses>();
    }

    // Per-instance item values, saved with the run.
    [Saveable]
    internal class ItemCustomData : MonoBehaviour
    {
        public Dictionary<string, float> values = new Dictionary<string, float>();
    }

    // Shows the item's worn sprite while a limb wears it, else its registered icon animation, else its icon.
    internal class ItemLook : MonoBehaviour
    {
        public string AnimationId;
        public Sprite Icon, Worn;
        SpriteRenderer spriteRenderer;

        private void Awake() => spriteRenderer = GetComponent<SpriteRenderer>();

        private void Update()
        {
            if (!spriteRenderer) return;
            bool worn = Worn && transform.parent && transform.parent.GetComponent<Limb>();
            spriteRenderer.sprite = worn ? Worn : AssetLoader.GetCachedSpriteAnimation(AnimationId)?.FrameAt(Time.time) ?? Icon;
        }
    }

    // Added to every registered building: ties the instance to its live definition and, for one that needs ground,
    // has the chunk of the block it stands on check its seating whenever that chunk changes.
    public class CustomBuildingRuntime : MonoBehaviour
    {
        public string Id;
        UnityEvent chunkUpdated;
        UnityAction checkSeating;

        private void Start()
        {
            WorldGeneration world = WorldGeneration.world;
            if (!world || world.ChunkUpdated == null || !TryGetComponent(out BuildingEntity entity) || !entity.requireGround) return;
            Vector2Int chunk = world.BlockToChunkPos(entity.blockPlacedOn);
            chunkUpdated = world.ChunkUpdated[chunk.x, chunk.y];
            chunkUpdated?.AddListener(checkSeating = entity.CheckSeating);
        }

        private void OnDestroy() => chunkUpdated?.RemoveListener(checkSeating);
    }

    [HarmonyPatch]
    internal static class GamePatches
    {
        // Custom items run their own use hooks in place of the game's generic use.
        [HarmonyPatch(typeof(Body), nameof(Body.UseItem)), HarmonyPrefix, HarmonyPriority(Priority.Last)]
        static bool UseItem(Body __instance, Item item) =>
            !(item && item.Stats != null && item.Stats.usable && __instance.alive && ItemRegistry.Use(__instance, item, null));

        [HarmonyPatch(typeof(Body), nameof(Body.UseItemInHand)), HarmonyPrefix, HarmonyPriority(Priority.Last)]
        static bool UseItemInHand(Body __instance) =>
            !__instance.conscious || !(__instance.GetItem(__instance.handSlot) is Item item) || item.Stats?.usableWithLMB != true || UseItem(__instance, item);

        [HarmonyPatch(typeof(Body), nameof(Body.UseItemOnLimb)), HarmonyPrefix, HarmonyPriority(Priority.Last)]
        static bool UseItemOnLimb(Item item, Limb limb) =>
            !(item && limb && item.Stats != null && item.Stats.usableOnLimb && ItemRegistry.Use(limb.body, item, limb));

        [HarmonyPatch(typeof(Body), nameof(Body.FullHeal)), HarmonyPostfix]
        static void FullHeal(Body __instance) => CUCoreUtils.RaiseHeal(__instance);

        [HarmonyPatch(typeof(Body), nameof(Body.LastStand)), HarmonyPostfix]
        static void LastStand(Body __instance) => CUCoreUtils.RaiseLastStand(__instance);

        // Custom liquid tiles touching a body: sickness and the tile's own touch hook, once per body and frame.
        [HarmonyPatch(typeof(Body), "HandleVariableUpdates"), HarmonyPostfix]
        static void TouchLiquids(Body __instance)
        {
            if (!FluidManager.main || !WorldGeneration.world || __instance.limbs == null) return;
            foreach (Limb limb in __instance.limbs)
            {
                if (!limb) continue;
                Vector2Int cell = WorldGeneration.world.WorldToBlockPos(limb.transform.position);
                CustomLiquidTileInfo info = LiquidTileRegistry.Info(FluidManager.main.GetLiquid(cell.x, cell.y));
                if (info == null) continue;
                __instance.sicknessAmount += info.SicknessPerSecond * Time.deltaTime;
                info.OnTouch?.Invoke(__instance, new LiquidTileTouchContext { DeltaTime = Time.deltaTime, Cell = cell });
                return;
            }
        }

        // The menu is up: pending item edits apply and option callbacks get their stored values.
        [HarmonyPatch(typeof(PreRunScript), "Start"), HarmonyPostfix]
        static void MenuStart()
        {
            CUCoreUtils.ApplyPendingEdits();
            ModOptionsRegistry.FireAll();
        }

        // Mod option rows tell their description on hover.
        [HarmonyPatch(typeof(SettingsMenu), nameof(SettingsMenu.SelectTab)), HarmonyPostfix]
        static void SelectTab(List<GameObject> ___spawnedSettings)
        {
            foreach (GameObject row in ___spawnedSettings)
                if (row && ModOptionsRegistry.Options.TryGetValue(row.name, out ModOptionDefinition def))
                {
                    var tip = row.GetComponent<UITooltip>() ?? row.AddComponent<UITooltip>();
                    tip.title = def.Label;
                    tip.description = def.Description;
                }
        }

        // Custom liquid tiles get their particle prefabs after the game's own, read from their definitions now
        // (after other mods' prefixes have set their visuals).
        [HarmonyPatch(typeof(FluidManager), "Start"), HarmonyPrefix, HarmonyPriority(Priority.Low)]
        static void AddLiquidPrefabs(FluidManager __instance)
        {
            List<GameObject> list = __instance.LiquidParticlePrefabs;
            if (list.Count > FluidManager.VanillaLiquidCount) list.RemoveRange(FluidManager.VanillaLiquidCount, list.Count - FluidManager.VanillaLiquidCount);
            foreach (var (id, info) in LiquidTileRegistry.Tiles)
            {
                int source = Mathf.Clamp(info.ExistingVisualLiquidByte - 1, 0, FluidManager.VanillaLiquidCount - 1);
                Material look = list.Count > source && list[source] && list[source].TryGetComponent(out ParticleSystemRenderer r) ? r.sharedMaterial : null;
                GameObject prefab = Assets.CreatePrefab("liquid " + id);
                prefab.AddComponent<ParticleSystem>();
                // A surface tile draws with its own material; otherwise (or without one) it is the existing liquid's look, tinted.
                prefab.GetComponent<ParticleSystemRenderer>().sharedMaterial = info.VisualMode == LiquidTileVisualMode.SurfaceTile && info.VisualMaterial
                    ? info.VisualMaterial : look ? new Material(look) { color = info.Tint } : info.VisualMaterial;
                list.Add(prefab);
            }
        }

        [HarmonyPatch(typeof(SaveSystem), nameof(SaveSystem.SaveGame)), HarmonyPostfix]
        static void SaveGame() => SaveCoordinator.Store();

        [HarmonyPatch(typeof(SaveSystem), nameof(SaveSystem.TryLoadGame)), HarmonyPostfix]
        static void TryLoadGame(bool __result)
        {
            if (__result) SaveCoordinator.Load();
        }
    }
}
