using System.Collections.Generic;
using CUCoreLib.Data;
using CUCoreLib.Registries;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace NewDescents;

/// <summary>
/// The Bloodgum tree. 180 HP of gnarled, leaning wood that grows on cliff lips and
/// holds a bubble of blood in its crown. When the bubble is gone, the tree grows a
/// new one.
/// </summary>
internal static class VisceraeGumtree
{
    internal const string TreeId = "bloodgumtree";
    internal const string BubbleId = "bloodbubble";

    /// <summary>Least distance in cells, along either axis, between two trees.</summary>
    private const int TreeSpacing = 6;

    /// <summary>Cells of open air needed below the cell beside the lip.</summary>
    private const int LedgeDepth = 5;

    /// <summary>How far to each side the canopy needs headroom, in cells.</summary>
    private const int CanopyReach = 2;

    /// <summary>How far below the top of the tree the bubble rides.</summary>
    private const float BubbleDrop = 2.125f;
    
    /// <summary>
    /// One and a half cells up from the lip's cell, the point the tree is placed from.
    /// </summary>
    private const float ProbeHeight = 1.5f;

    /// <summary>Seconds for a new bubble to grow to full size.</summary>
    internal const float RegrowSeconds = 90f;

    private const int TreeSortingOrder = 5;
    private const int BubbleSortingOrder = 10;

    private static readonly Color BubbleGlow = new(1f, 0.45f, 0.62f);
    private static int heightCells;
    private static float heightUnits;

    internal static void Register()
    {
        Sprite tree = Viscerae.BloodgumSprite;
        if (tree != null && tree.pixelsPerUnit > 0f)
        {
            // Sprite height in world units. For example, 96 px at 32 px per unit gives 3 units and
            // 3 cells. heightCells is at least 1, so the headroom scan always checks a row.
            heightUnits = tree.rect.height / tree.pixelsPerUnit;
            heightCells = Mathf.Max(1, Mathf.FloorToInt(heightUnits));

            CustomBuildingEntityDefinition entity = new()
            {
                Name = "Bloodgum Tree",
                Description = "Gnarled and leaning, a bubble of blood accumulates above.",
                Sprite = tree,
                Health = 180f,
                HitSoundReferenceId = "plant",
                Placement = BuildingPlacementType.OnCeilingOrGround,
                GenerationStyle = BuildingGenerationStyle.OnSurfaceEdge,
                RequireGround = true,
                SpawnLayers = BuildingEntityRegistry.LayerToMask(Viscerae.LayerNumber),
                SurfaceOffset = Viscerae.SurfaceOffset(tree, BuildingPlacementType.OnCeilingOrGround),
                SortingOrder = TreeSortingOrder,
                RandomFlip = true,
                Components = [
                    typeof(VisceraePulseSquish),
                    typeof(VisceraeAnatomyMarker),
                    typeof(VisceraeGumtreeBehaviour),
                ],
                ItemsDropOnDestroy = [
                    BuildingEntityRegistry.AddDrop("bloodgum", 1.0f, 0.6f, 1.0f),
                    BuildingEntityRegistry.AddDrop("viscerachunk", 0.6f, 0.5f, 1.0f),
                ],
            };
            BuildingEntityRegistry.Register(TreeId, entity);
        }

        Sprite[] bubble = Viscerae.BubbleRideFrames;
        if (bubble != null && bubble.Length > 0 && bubble[0] != null)
        {
            // The bubble's health holds its growth progress. A bubble that starts below full
            // health resumes growing from that point in its Start.
            CustomBuildingEntityDefinition entity = new()
            {
                Name = "Blood Bubble",
                Description = "A bubble made from a thin film of blood, lighter than air. It seems like you could go in it if you tried...",
                Sprite = bubble[0],
                Health = FullHealth,
                CantHit = true,
                RequireGround = false,
                ColliderIsTrigger = false,
                Layer = LayerMask.NameToLayer("Descriptor"),
                Placement = BuildingPlacementType.OnCeilingOrGround,
                GenerationStyle = BuildingGenerationStyle.OnSurfaceEdge,
                SpawnLayers = BuildingEntityRegistry.LayerToMask(Viscerae.LayerNumber),
                SurfaceOffset = 0.5f,
                SortingOrder = BubbleSortingOrder,
                RandomFlip = false,
                Components = [typeof(VisceraeBubbleBehaviour), typeof(VisceraePulseSquish)],
                ConfigurePrefab = instance => {
                    if (instance == null)
                        return;
                        
                    GameObject child = new("Blood Bubble Glow");
                    // worldPositionStays is false, so the glow sits at the bubble's own origin.
                    child.transform.SetParent(instance.transform, false);
                        
                    Light2D glow = child.AddComponent<Light2D>();
                    glow.lightType = Light2D.LightType.Point;
                    glow.shadowsEnabled = false;
                    glow.blendStyleIndex = 0;
                    glow.color = BubbleGlow;
                    glow.intensity = 0.6f;
                    glow.falloffIntensity = 0.5f;
                    glow.pointLightInnerRadius = 0.3f;
                    glow.pointLightOuterRadius = 2.6f;
                    VisceraeVisuals.ApplyLightSortingLayers(glow);
                },
            };
            BuildingEntityRegistry.Register(BubbleId, entity);
        }
    }

    internal static void Place(WorldGeneration world)
    {
        // heightCells stays 0 when the tree sprite was missing and the tree was never registered.
        // Then no trees are placed.
        if (heightCells <= 0)
            return;

        int trees = 0;
        int occupied = 0;
        List<Vector2Int> placed = new List<Vector2Int>();
        
        int width = (int)world.width;
        int height = (int)world.height;
        // The two-cell margin keeps the CanopyReach sideways probes inside the grid.
        for (int y = 2; y < height - 2; y++)
        {
            for (int x = 2; x < width - 2; x++)
            {
                Vector2Int floor = new(x, y);
                // Spacing is checked only against trees already placed in this scan. Rows run
                // bottom-up and left-first, so the first valid lip in that order wins.
                if (!IsCliffLip(world, floor, placed))
                    continue;

                // Aims at the air cell above the lip, 1.5 cells above the lip cell's centre.
                Vector2 spawnPos = world.BlockToWorldPos(floor) + Vector2.up * ProbeHeight;
                var tree = BuildingEntityRegistry.PlaceOnSurface(TreeId, spawnPos);
                // A failed placement is not recorded, so it never blocks nearby lips.
                if (!tree)
                    continue;

                placed.Add(floor);
                trees++;

                if (Viscerae.BubbleRideFrames == null || Viscerae.BubbleRideFrames.Length == 0)
                    continue;
                // Uses the same formula as CrownOf, so the tree's Adopt finds this bubble. With
                // heightUnits 3, the crown is 0.5 + 3 - 2.125 = 1.375 units above the lip cell's
                // centre.
                Vector2 crown = world.BlockToWorldPos(floor) + Vector2.up * ((0.5f + heightUnits) - BubbleDrop);
                if (BuildingEntityRegistry.Spawn(BubbleId, crown) != null)
                    occupied++;
            }
        }
    }

    /// <summary>Where the bubble of the given tree rides, or zero when there is no world or tree.</summary>
    internal static Vector2 CrownOf(BuildingEntity tree)
    {
        WorldGeneration world = WorldGeneration.world;
        if (!world || !tree || heightUnits <= 0f)
            return Vector2.zero;
        // blockPlacedOn gives back the lip cell that Place used, so this matches the spawn point
        // there.
        return world.BlockToWorldPos(tree.blockPlacedOn) + Vector2.up * ((0.5f + heightUnits) - BubbleDrop);
    }

    /// <summary>
    /// Whether a tree can grow from this cell. A valid lip is a solid cell with air above
    /// it, open air beside it on at least one side down to <see cref="LedgeDepth"/> cells,
    /// headroom for the canopy, and no other tree within <see cref="TreeSpacing"/> cells.
    /// </summary>
    private static bool IsCliffLip(WorldGeneration world, Vector2Int floor, List<Vector2Int> stand)
    {
        if (world.GetBlock(floor) == 0)
            return false;
        if (world.GetBlock(floor + new Vector2Int(0, 1)) != 0)
            return false;
        if (!IsLedge(world, floor, -1) && !IsLedge(world, floor, 1))
            return false;
        if (!HasHeadroom(world, floor))
            return false;

        // Chebyshev distance. A tree at (10,4) blocks (15,8), since 5 < 6, but not (16,4).
        foreach (Vector2Int s in stand)
            if (Mathf.Max(Mathf.Abs(s.x - floor.x), Mathf.Abs(s.y - floor.y)) < TreeSpacing)
                return false;

        return true;
    }

    private static bool IsLedge(WorldGeneration world, Vector2Int floor, int side)
    {
        Vector2Int foot = floor + new Vector2Int(side, 0);
        // The cell beside the lip and the LedgeDepth cells under it must all be air, six cells in
        // one column.
        if (world.GetBlock(foot) != 0)
            return false;
        for (var descent = 1; descent <= LedgeDepth; descent++)
            if (world.GetBlock(foot + new Vector2Int(0, -descent)) != 0)
                return false;
        return true;
    }

    private static bool HasHeadroom(WorldGeneration world, Vector2Int floor)
    {
        // Checks heightCells rows above the lip, five columns wide.
        for (var up = 1; up <= heightCells; up++)
            for (var dx = -CanopyReach; dx <= CanopyReach; dx++)
                if (world.GetBlock(floor + new Vector2Int(dx, up)) != 0)
                    return false;
        return true;
    }

    /// <summary>The nearest living bubble within reach of this crown, or null when there is none.</summary>
    internal static VisceraeBubbleBehaviour Adopt(Vector2 crown)
    {
        VisceraeBubbleBehaviour nearest = null;
        // Starting at AdoptReach means only bubbles strictly closer than 2.5 count.
        float nearestDist = AdoptReach;
        foreach (VisceraeBubbleBehaviour bubble in VisceraeBubbleBehaviour.Live)
        {
            // Skips entries already destroyed on the Unity side.
            if (!bubble)
                continue;
            float dist = Vector2.Distance(bubble.transform.position, crown);
            // The negated test also rejects a NaN distance.
            if (!(dist < nearestDist))
                continue;
            nearestDist = dist;
            nearest = bubble;
        }

        return nearest;
    }

    internal static VisceraeBubbleBehaviour Fruit(Vector2 crown)
    {
        if (Viscerae.BubbleRideFrames == null || Viscerae.BubbleRideFrames.Length == 0)
            return null;
        // Returns null when there are no ride frames or the spawn fails. The caller then retries.
        GameObject spawned = BuildingEntityRegistry.Spawn(BubbleId, crown);
        VisceraeBubbleBehaviour bubble = spawned ? spawned.GetComponent<VisceraeBubbleBehaviour>() : null;
        if (bubble)
            bubble.Grow();
        return bubble;
    }

    internal const float FullHealth = 100f;
    internal const float SproutHealth = 1f;
    internal const int FinishedFrame = 0;
    private const float AdoptReach = 2.5f;
}

/// <summary>
/// Keeps a Bloodgum tree's bubble: adopts the one at its crown, grows a new one when it
/// is gone, and takes it along when the tree is destroyed.
/// </summary>
internal sealed class VisceraeGumtreeBehaviour : MonoBehaviour
{
    private VisceraeBubbleBehaviour bubble;
    private Vector2 crown;
    private float retry;

    private void Start()
    {
        // Done in Start, after the Place loop has spawned the crown bubble and its Awake has added
        // it to Live.
        crown = VisceraeGumtree.CrownOf(GetComponent<BuildingEntity>());
        bubble = VisceraeGumtree.Adopt(crown);
    }

    private void Update()
    {
        // A riding or popping bubble still counts, so regrowth waits until it destroys itself. A
        // failed Fruit is retried at most once a second.
        if (bubble || Time.time < retry)
            return;
        bubble = VisceraeGumtree.Fruit(crown);
        retry = Time.time + 1f;
    }

    private void OnDestroy()
    {
        // The bubble goes with the tree.
        if (bubble)
            Destroy(bubble.gameObject);
    }
}
