/*
 * Holds shared helpers for the flyers plus a reskin of the radiation line. VisceraeMonsters
 * registers the bat as an animal building entity carrying VisceraeFlyer, and Populate spreads bats
 * through a world with density scaled by its loot multiplier. HoldStill freezes a body during
 * heavy fast-forward. VisceraeRadiationLine is a Harmony postfix on RadiationLine.Update. On the
 * custom layer it hides the line's own sprites and tiles a band of strips under it. Anywhere else,
 * it restores them. Its static fields track the single line currently decorated.
 */
using System;
using UnityEngine;
using CUCoreLib.Data;
using CUCoreLib.Helpers;
using CUCoreLib.Registries;

namespace NewDescents
{
    // ---------- Shared helpers ----------
    internal static class VisceraeMonsters
    {
        internal static bool HoldStill(Rigidbody2D body)
        {
            // Below a time scale of 20 nothing happens. At 20 or more, velocity is zeroed and
            // callers skip their steering.
            if (Time.timeScale < 20) return false;
            if (body != null) body.velocity = Vector2.zero;
            return true;
        }

        /// <summary>
        /// One rate feeds both the registry definition and the world spawn, so the two stay in
        /// step.
        /// </summary>
        private const float BatsPerChunk = .12f;

        internal static void Register()
        {
            VisceraeEye.Register();
            // The bat has 40 health and scale 1, and drops bloodtendril.
            RegisterFlyer("fublackbat", "Fublack Bat", "A leathery flyer that nests in the folds of the flesh.",
                Viscerae.BatFrames, 40f, 1f, BatsPerChunk, new[] { VisceraeHazards.Drop("bloodtendril", 0.5f, 0.5f, 1f) });
        }

        private static void RegisterFlyer(string id, string name, string description,
            Sprite[] frames, float health, float scale, float perChunk, ItemDrop[] drops)
        {
            // Without usable frames nothing is registered. Spawn later finds no prefab and
            // returns.
            if (frames == null || frames.Length == 0 || frames[0] == null) return;
            CustomBuildingEntityDefinition definition = new CustomBuildingEntityDefinition
            {
                Name = name,
                Description = description,
                Sprite = frames[0],
                Health = health,
                SortingOrder = 40,
                Scale = Vector3.one * scale,
                Animal = true,
                IgnoreBodyOptimize = true,
                AddRigidbody2D = true,
                RigidbodyBodyType = RigidbodyType2D.Dynamic,
                RigidbodyGravityScale = 0,
                DamagePlayerOnImpact = false,
                RequireGround = false,
                ColliderIsTrigger = false,
                Placement = BuildingPlacementType.Floor,
                GenerationStyle = BuildingGenerationStyle.Random,
                RandomFlip = false,
                SpawnLayers = BuildingEntityRegistry.LayerToMask(Viscerae.LayerNumber),
                SpawnMinPerChunk = perChunk,
                SpawnMaxPerChunk = perChunk * 1.3f,
                ItemsDropOnDestroy = drops,
                AlwaysDrop = drops,
                Components = new[] { typeof(VisceraeFlyer) },
                ConfigurePrefab = prefab =>
                {
                    CircleCollider2D circle = prefab.GetComponent<CircleCollider2D>();
                    if (circle == null || frames[0] == null) return;
                    // The radius is 42% of the smaller sprite dimension, with a floor of 0.1. A 1
                    // × 0.8 sprite gives 0.336.
                    circle.radius = Mathf.Max(.1f, Mathf.Min(
                        frames[0].bounds.size.x, frames[0].bounds.size.y) * .42f);
                    // Centres the collider on the sprite bounds, whatever its pivot.
                    circle.offset = frames[0].bounds.center;
                }
            };
            BuildingEntityRegistry.Register(id, definition);
        }

        internal static void Populate(WorldGeneration world)
        {
            if (world == null) return;
            VisceraeEye.Populate(world);
            Spawn(world, "fublackbat", BatsPerChunk, BatsPerChunk * 1.3f);
        }

        internal static void Spawn(WorldGeneration world, string id, float minPerChunk, float maxPerChunk)
        {
            GameObject prefab;
            if (!BuildingEntityRegistry.TryGetPrefab(id, out prefab) || prefab == null) return;
            // The multiplier is floored at 0.2. A world value of 0.1 becomes 0.2, giving 0.024 to
            // 0.0312 bats per chunk.
            float multiplier = Mathf.Max(.2f, world.lootRarityMultiplier);
            bool wasActive = prefab.activeSelf;
            // The prefab is activated for the call so distributed copies start active. Its
            // original state is then put back.
            prefab.SetActive(true);
            world.DistributeEntities(prefab, minPerChunk * multiplier, maxPerChunk * multiplier,
                1.6f, 0, .6f, false, false, null, false, default, false);
            prefab.SetActive(wasActive);
        }
    }

    // ---------- Radiation line reskin ----------
    internal static class VisceraeRadiationLine
    {
        [HarmonyLib.HarmonyPatch(typeof(RadiationLine), "Update")]
        internal static class VisualPatch
        {
            [HarmonyLib.HarmonyPostfix]
            private static void Reskin(RadiationLine __instance) => Refresh(__instance);
        }

        /// <summary>
        /// The band's strips sit 1.5 units below the line's origin.
        /// </summary>
        private const float Overlap = 1.5f;
        private static RadiationLine decorated;
        private static GameObject bandRoot;
        /// <summary>
        /// Records the world width the band was built for. 0 means no band.
        /// </summary>
        private static uint builtForWidth;
        private static SpriteRenderer[] vanilla = Array.Empty<SpriteRenderer>();

        internal static void Refresh(RadiationLine line)
        {
            WorldGeneration world = WorldGeneration.world;
            Sprite sprite = Viscerae.RadiationBandSprite;
            // Any missing piece, or a world that is not the custom layer, undoes the reskin.
            if (line == null || world == null || sprite == null || !Viscerae.IsLayer(world))
            {
                Restore();
                return;
            }

            // The vanilla renderers are hidden, not destroyed, so they can be restored.
            if (decorated != line)
            {
                // Switching to a different line first restores the previous one.
                Restore();
                decorated = line;
                // Includes inactive children, so renderers enabled later are hidden too.
                vanilla = line.GetComponentsInChildren<SpriteRenderer>(true);
                for (int i = 0; i < vanilla.Length; i++)
                    if (vanilla[i] != null) vanilla[i].enabled = false;
            }

            // The band is rebuilt when it is missing or the world width has changed.
            if (bandRoot == null || builtForWidth != world.width) Build(line, world, sprite);
            // The band shows and hides with the line's active flag.
            if (bandRoot != null) bandRoot.SetActive(line.active);
        }

        private static void Build(RadiationLine line, WorldGeneration world, Sprite sprite)
        {
            Bounds drawn = sprite.bounds;
            float tile = drawn.size.x;
            // A zero-width sprite would never advance the loop below.
            if (tile <= 0) return;
            if (bandRoot != null) UnityEngine.Object.Destroy(bandRoot);
            bandRoot = new GameObject("Viscerae Radiation Band");
            bandRoot.transform.SetParent(line.transform, false);
            builtForWidth = world.width;

            int half = (int)world.halfWidth;
            SpriteRenderer template = vanilla.Length > 0 ? vanilla[0] : null;
            // Strips run from -halfWidth to halfWidth in steps of the sprite width. A half-width
            // of 100 with 4-unit tiles gives 50 strips.
            for (float x = -half; x < half; x += tile)
            {
                var stripGameObject = new GameObject("Viscerae Radiation Strip");
                stripGameObject.transform.SetParent(bandRoot.transform, false);
                // Subtracting the bounds minimum puts each sprite's left and bottom edges at x and
                // -Overlap, regardless of its pivot.
                stripGameObject.transform.localPosition = new Vector3(
                    x - drawn.min.x, -Overlap - drawn.min.y, 0);
                var strip = stripGameObject.AddComponent<SpriteRenderer>();
                strip.sprite = sprite;
                if (template != null)
                {
                    strip.sortingLayerID = template.sortingLayerID;
                    strip.sortingOrder = template.sortingOrder;
                }
                strip.color = new Color(1, .86f, .90f, 1);
            }
        }

        /// <summary>Shows the vanilla renderers again and removes the band.</summary>
        private static void Restore()
        {
            for (int i = 0; i < vanilla.Length; i++)
                if (vanilla[i] != null) vanilla[i].enabled = true;
            vanilla = Array.Empty<SpriteRenderer>();
            if (bandRoot != null) UnityEngine.Object.Destroy(bandRoot);
            bandRoot = null;
            decorated = null;
            // Resetting the width forces a rebuild the next time a line is decorated.
            builtForWidth = 0;
        }

        internal static void LogPatchStatus()
        {
            // Logging happens only when RadiationLine.Update can be found.
            var method = HarmonyLib.AccessTools.Method(typeof(RadiationLine), "Update");
            if (method != null) Patches.LogStatus(method);
        }
    }
}
