/*
 * Defines a mounted laser emitter building through named tuning constants, a registration step and
 * a world-generation pass that scatters instances. Register must run first: it sets MuzzleReach
 * from the sprite, and Place returns at once if the id was never registered. Place picks random
 * open points, casts a ray to a nearby ground surface, and checks map bounds and spacing. It then
 * asks TryAim for a tilted direction with clear space in front of the muzzle before spawning. Each
 * accepted block is kept so that later candidates respect MountSpacing.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using CUCoreLib.Data;
using CUCoreLib.Placement;
using CUCoreLib.Registries;
using UnityEngine;
using Random = UnityEngine.Random;

namespace NewDescents;

internal static class VisceraeLaserTrap
{
    internal const string BuildingId = "lasertrap";

    internal const int TrapsPerLayer = 25;

    private const int MountSpacing = 48;

    internal const float OnSeconds = 3f;
    internal const float OffSeconds = 3f;
    /// <summary>
    /// Derived from the two phases: 3 + 3 gives a 6-second cycle.
    /// </summary>
    internal const float CycleSeconds = OnSeconds + OffSeconds;
    internal const float Range = 200f;

    internal const float TaperLength = 40f;

    internal const int MaxReflections = 2;

    internal const float BlockDamagePerSecond = 150f;
    internal const float CharredDamagePerSecond = 24f;
    internal const float CharAtRemainingHealth = 20f;
    internal const float SizzleInterval = 0.5f;

    internal const float FailHealth = 325f;
    internal const float MaxHealth = 650f;
    internal const float ExplodeAfterSeconds = 2f;

    internal const float ThingDamagePerSecond = 600f;

    internal const float ConditionPerDamage = 0.005f;

    internal const float SplashRadius = 1.5f;
    internal const float SplashInterval = 0.1f;
    internal const float SkinDamagePerSecond = 375f;
    internal const float PainPerSecond = 450f;
    internal const float RadiationPerSecond = 0.4f;

    internal const float BurnWearSeconds = 2f;
    internal const float BurnWearFloor = 0.2f;

    internal const float CauterisePerSecond = 7.5f;

    internal const float HeatTarget = 40.5f;
    internal const float HeatPerSecond = 2.5f;
    internal const float ScaldInterval = 1f;

    internal const float SparkInterval = 0.2f;
    internal const float SparkEjection = 4f;
    internal const int SparksPerBurst = 5;

    internal const int SparkPool = 24;
    internal const float SparkInset = 0.2f;
    internal const float SparkSpread = 55f;
    internal const float SparkSpeedMin = 2f;
    internal const float SparkSpeedMax = 9f;
    internal const float SparkLifeMin = 0.35f;
    internal const float SparkLifeMax = 0.8f;
    internal const float SparkDrag = 1.5f;
    internal const float SparkBounce = 0.35f;
    internal const float SparkSize = 0.25f;
    internal const float SparkMaxStep = 0.04f;

    internal const float SparkGravityShare = 0.17f;

    internal static readonly Color SparkHot = new Color(1f, 0.97f, 0.6f);
    internal static readonly Color SparkTail = new Color(1f, 0.45f, 0.1f);

    internal const float HumVolume = 1.5f;
    internal const float HumRange = 50f;
    internal const float HumPitchMin = 0.9f;
    internal const float HumPitchMax = 1.1f;

    internal const float MuzzleGlowRadius = 3.2f;
    internal const float ImpactGlowRadius = 9f;

    internal const float GlowIdle = 0.5f;
    internal const float GlowFiring = 1.35f;
    internal static readonly Color GlowColor = new Color(0.32f, 1f, 0.42f);

    /// <summary>
    /// Not const because Register overwrites it with half the sprite width in world units; it stays
    /// 1.5 if Register returns early.
    /// </summary>
    internal static float MuzzleReach = 1.5f;

    private const float MinClearAhead = 4f;

    private const int TiltTries = 6;
    private const float MaxTilt = 90f;

    internal static void Register()
    {
        Sprite sprite = Viscerae.LaserTrapSprite;
        // With no sprite, or a non-positive pixels-per-unit, nothing is registered, so Place later
        // does nothing.
        if (sprite == null || sprite.pixelsPerUnit <= 0f) return;

        Rect rect = sprite.rect;
        // For example, a 48-pixel-wide sprite at 16 pixels per unit gives 48 / 16 * 0.5 = 1.5
        // units.
        MuzzleReach = rect.width / sprite.pixelsPerUnit * 0.5f;

        CustomBuildingEntityDefinition def = new CustomBuildingEntityDefinition
        {
            Name = "Old Machinery",
            Description = "An emitter of some forgotten make. It's still warm, and very much still deadly.",
            Sprite = sprite,
            Health = MaxHealth,

            HitSoundReferenceId = "metal",
            Metallic = true,

            Placement = BuildingPlacementType.Floor,
            GenerationStyle = BuildingGenerationStyle.Prefer,

            SpawnLayers = BuildingEntityRegistry.LayerToMask(Viscerae.LayerNumber),
            SurfaceOffset = Viscerae.SurfaceOffset(sprite, BuildingPlacementType.Wall),
            RandomFlip = false,

            Layer = LayerMask.NameToLayer("Ground"),
            ColliderIsTrigger = false,
            RequireGround = true,

            ItemsDropOnDestroy = new[]
            {
                BuildingEntityRegistry.AddDrop("embrashard", 1f),
                BuildingEntityRegistry.AddDrop("flexiglass", 0.2f, 0.5f),
                BuildingEntityRegistry.AddDrop("ilmenitechunk", 0.1f),
                BuildingEntityRegistry.AddDrop("titaniumsheet", 0.1f),
                BuildingEntityRegistry.AddDrop("titaniumrod", 0.1f),
                BuildingEntityRegistry.AddDrop("titaniumslab", 0.1f),
                BuildingEntityRegistry.AddDrop("pulsecore", 0.1f, 0.1f, 0.9f),
            },

            GuaranteedDropAmount = 2,

            Components = new[] {typeof(VisceraeLaserTrapBehaviour)}
        };

        BuildingEntityRegistry.Register(BuildingId, def);
    }

    internal static void Place(WorldGeneration world)
    {
        if (world == null || !BuildingEntityRegistry.IsRegistered(BuildingId)) return;

        int ground = LayerMask.GetMask("Ground");
        List<Vector2Int> seats = new List<Vector2Int>(TrapsPerLayer);
        int placed = 0;
        // There are at most 10000 attempts, and the loop stops once 25 traps are placed, so a
        // crowded or solid world may end with fewer.
        for (int tries = 0; tries < 10000 && placed < TrapsPerLayer; tries++)
        {
            // Candidates stay 8 units inside the world's half extents around the origin.
            Vector2 spot = new Vector2(
                Random.Range(-(float)world.halfWidth + 8f, (float)world.halfWidth - 8f),
                Random.Range(-(float)world.halfHeight + 8f, (float)world.halfHeight - 8f));

            // Points inside ground are skipped, so the ray always starts in open space.
            if (Physics2D.OverlapPoint(spot, ground)) continue;

            float roll = Random.value;
            // Ray direction weights are down 30%, up 30%, right 20% and left 20%.
            Vector2 outOf = roll < 0.3f ? Vector2.down
                          : roll < 0.6f ? Vector2.up
                          : roll < 0.8f ? Vector2.right
                          : Vector2.left;

            RaycastHit2D hit = Physics2D.Raycast(spot, outOf, WorldGeneration.CHUNKSIZE, ground);
            // This skips rays that reach no ground within one chunk, and rays that hit another
            // building rather than terrain.
            if (!hit || hit.collider.GetComponent<BuildingEntity>() != null) continue;

            Vector2 facing = -outOf;

            // The seat is pushed off the hit surface along facing, back toward the open start
            // point.
            Vector2 seat = hit.point + facing * Viscerae.SurfaceOffset(Viscerae.LaserTrapSprite, BuildingPlacementType.Wall);
            // Half a unit past the hit point along the ray lands inside the solid block that was
            // hit; that block is recorded as the mount.
            Vector2Int at = world.WorldToBlockPos(hit.point + outOf * 0.5f);
            // Blocks within two cells of any map edge are rejected.
            if (at.x < 2 || at.y < 2 || at.x >= world.width - 2 || at.y >= world.height - 2) continue;
            if (TooClose(seats, at)) continue;

            if (!TryAim(seat, facing, ground, out float pointAt)) continue;

            // pointAt is the rotation TryAim found, so the spawned trap already has a clear line
            // in front of its muzzle.
            GameObject go = BuildingEntityRegistry.Spawn(BuildingId, seat, Quaternion.Euler(0f, 0f, pointAt));
            if (go == null) continue;

            if (go.TryGetComponent(out BuildingEntity entity))
            {
                entity.blockPlacedOn = at;
                // Subscribing to the chunk's update event lets the entity re-check its seating
                // when that chunk changes.
                if (entity.requireGround && world.ChunkUpdated != null)
                {
                    Vector2Int chunk = world.BlockToChunkPos(at);
                    world.ChunkUpdated[chunk.x, chunk.y]?.AddListener(entity.CheckSeating);
                }
            }

            // Only spawned traps are recorded, so failed spawns neither block nearby spots nor
            // count toward the target.
            seats.Add(at);
            placed++;
        }
    }

    private static bool TooClose(List<Vector2Int> seats, Vector2Int cell)
    {
        foreach (Vector2Int other in seats)
            if (Mathf.Max(Mathf.Abs(other.x - cell.x), Mathf.Abs(other.y - cell.y)) < MountSpacing) return true;
        return false;
    }

    private static bool TryAim(Vector2 seat, Vector2 outOf, int ground, out float angle)
    {
        // This is the base angle of the given direction in degrees; Place passes the facing, which
        // points away from the wall.
        float inward = Mathf.Atan2(outOf.y, outOf.x) * Mathf.Rad2Deg;
        for (int i = 0; i < TiltTries; i++)
        {
            // Each try tilts up to 90 degrees either side, which keeps the blast on the open side
            // of the surface.
            float blastAngle = inward + Random.Range(-MaxTilt, MaxTilt);
            float rad = blastAngle * Mathf.Deg2Rad;
            Vector2 blast = new Vector2(Mathf.Cos(rad), Mathf.Sin(rad));
            // The probe starts at the muzzle, MuzzleReach out from the seat, and needs no ground
            // within 4 units ahead.
            if (!Physics2D.Raycast(seat + blast * MuzzleReach, blast, MinClearAhead, ground))
            {
                // The returned rotation is the clear blast direction turned half a turn. For
                // example, a blast at 30 degrees yields 210.
                angle = blastAngle + 180f;
                return true;
            }
        }

        // After six blocked tries the caller abandons this spot.
        angle = 0f;
        return false;
    }
}
