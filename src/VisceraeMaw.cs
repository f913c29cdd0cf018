using System;
using System.Collections.Generic;
using CUCoreLib.Data;
using CUCoreLib.Registries;
using UnityEngine;

namespace NewDescents
{
    // The Maw
    internal static class VisceraeMaw
    {
        internal const string BuildingId = "maw";
        internal const string TendrilId = "mawtendril";
        internal const string AlertKey = "visceraemawalert";
        internal const string AlertLine = ".!";

        // How long the vine tracks before firing
        internal const float ChargeSeconds = 4.5f;
        // Claim before firing
        internal const float AlertBeforeFiring = 0.1f;
        // Hold on a fading sight
        internal const float LateSeconds = 3.5f;
        // Recovery
        internal const float RechargeHit = 12f;
        // Recovery for missed fire
        internal const float RechargeMiss = 5f;
        // Retry delay
        internal const float RetrySeconds = 1.5f;

        // Body scan
        internal const float ScanSeconds = 0.2f;
        // Scan sight and line of sight
        internal const float SightSeconds = 0.15f;
        // Scan sight memory
        internal const float SightMemorySeconds = 0.5f;
        // Scan range
        internal const float AttackRange = 20f;

        // Click trail
        internal const float ClickSlowSeconds = 0.9f;
        internal const float ClickFastSeconds = 0.075f;
        internal const string ClickClip = "miniClick";
        internal const float ClickVolume = 0.4f;

        // Lower the cast origin below the maw's centre
        internal const float MouthDrop = 0.375f;

        // Cast sounds
        internal const string FireClip = "hookfire";
        internal const string RockClip = "hookhit";
        internal const string YankClip = "hookpull";
        internal const string ReturnClip = "hookreturn";

        internal const float HookSpeed = 100f;
        internal const float TipReach = 0.5f;
        internal const float ReturnSpeed = 80f;
        internal const float RopeLength = 26f;
        internal const float PieceLength = 2f;
        internal const int RopePieces = 14;
        internal const float RockReleaseSeconds = 1f;
        internal const float TileDamage = 50f;

        internal const float AttachPain = 30f;

        // Dragged feed
        internal const float FeedSeconds = 1.6f;
        internal const float BloodPerSecond = 5f;
        // Tug on the body while dragged
        internal const float DragShareOfWalkForce = 0.35f;
        // Ceiling on drag
        internal const float DragMaxSpeed = 4f;

        // Caught then yank
        internal const float YankSpeed = 50f;
        internal const float YankShake = 50f;
        internal const float DockDistance = 0.6f;
        internal const float ReturnTimeout = 2f;
        internal const int HeadroomCells = 4;

        // Maw budget per layer
        internal const int MawsPerLayer = 50;
        // Seat spacing between maws
        private const int MountSpacing = 14;
        // Retries per maw
        private const int TriesPerMaw = 400;

        internal const float RopeDrawRange = 64f;

        internal static void Register()
        {
            RegisterMaw();
            RegisterTendril();
        }

        private static void RegisterMaw()
        {
            Sprite sprite = Viscerae.MawSprite;
            if (sprite == null)
            {
                return;
            }
            CustomBuildingEntityDefinition def = new CustomBuildingEntityDefinition
            {
                Name = "Maw",
                Description = "A sentient vine, launnching hooked tendrils at whatever it can see. Luckily, you're too large to be eaten whole.",
                Sprite = sprite,
                Health = 380f,
                // Plant hit sound
                HitSoundReferenceId = "plant",
                // Background wallwards
                Placement = BuildingPlacementType.Background,
                GenerationStyle = BuildingGenerationStyle.Placed,
                RequireGround = true,
                SpawnLayers = BuildingEntityRegistry.LayerToMask(Viscerae.LayerNumber),
                SurfaceOffset = Viscerae.SurfaceOffset(sprite, BuildingPlacementType.Background),
                RandomFlip = true,
                Layer = LayerMask.NameToLayer("Descriptor"),
                Components = new Type[]
                {
                    typeof(VisceraeMawTrap),
                    typeof(VisceraePulseSquish),
                    typeof(VisceraeAnatomyMarker),
                },
            };
            BuildingEntityRegistry.Register(BuildingId, def);
        }

        // The tendril only ever exists mid-cast
        private static void RegisterTendril()
        {
            Sprite sprite = Viscerae.MawHookSprite;
            if (sprite == null)
            {
                return;
            }
            CustomBuildingEntityDefinition def = new CustomBuildingEntityDefinition
            {
                Name = "Tendril Hook",
                Description = "A tendril of flesh, all too eager to drain blood.",
                Sprite = sprite,
                Health = 220f,
                HitSoundReferenceId = "plant",
                // The rope is part of this object and has to hang wherever it came to grief rather than snapping back to a wall.
                GenerationStyle = BuildingGenerationStyle.Placed,
                RequireGround = false,
                SpawnLayers = BuildingEntityRegistry.LayerToMask(Viscerae.LayerNumber),
                RandomFlip = false,
                ColliderSize = new Vector2(1.25f, 1.5f),
                ColliderOffset = new Vector2(0f, 0.25f),
                SortingOrder = 45,
                Layer = LayerMask.NameToLayer("Descriptor"),
                Components = new Type[]
                {
                    typeof(VisceraeMawTendril),
                },
            };
            BuildingEntityRegistry.Register(TendrilId, def);
        }

        // Seat the layer
        internal static void Place(WorldGeneration world)
        {
            // Does nothing if the maw was never registered, for example when its sprite was
            // missing.
            if (world == null || !BuildingEntityRegistry.IsRegistered(BuildingId))
            {
                return;
            }
            int ground = LayerMask.GetMask("Ground");
            List<Vector2Int> seats = new List<Vector2Int>(MawsPerLayer);
            int placed = 0;
            // At most 50 × 400 = 20000 samples. The loop stops once 50 are seated and may end with
            // fewer.
            int tries = MawsPerLayer * TriesPerMaw;
            for (int i = 0; i < tries && placed < MawsPerLayer; i++)
            {
                // Keeps samples 8 units inside every world edge.
                Vector2 air = new Vector2(
                    UnityEngine.Random.Range(-world.halfWidth + 8f, world.halfWidth - 8f),
                    UnityEngine.Random.Range(-world.halfHeight + 8f, world.halfHeight - 8f));
                // A sample must start in open air.
                if (Physics2D.OverlapPoint(air, ground))
                {
                    continue;
                }
                // Looks upward within one chunk for a ceiling. A hit on an existing building
                // entity is rejected, so maws never seat on other buildings.
                RaycastHit2D hit = Physics2D.Raycast(air, Vector2.up, WorldGeneration.CHUNKSIZE, ground);
                if (!hit || hit.collider.GetComponent<BuildingEntity>() != null)
                {
                    continue;
                }
                // Half a unit past the hit point lands inside the struck block.
                Vector2Int seat = world.WorldToBlockPos(hit.point + Vector2.up * 0.5f);
                // Keeps a two-cell border from the edge of the block grid.
                if (seat.x < 2 || seat.y < 2 || seat.x >= world.width - 2 || seat.y >= world.height - 2)
                {
                    continue;
                }
                if (TooClose(seats, seat))
                {
                    continue;
                }
                // The cells just under the seat must be open.
                if (!HasHeadroom(world, new Vector2Int(seat.x, seat.y - 1)))
                {
                    continue;
                }
                Vector2 position = hit.point - Vector2.up * Viscerae.SurfaceOffset(Viscerae.MawSprite, BuildingPlacementType.Background);
                GameObject spawned = BuildingEntityRegistry.Spawn(BuildingId, position);
                // A failed spawn uses up a try but not the budget.
                if (spawned == null)
                {
                    continue;
                }
                if (spawned.TryGetComponent<BuildingEntity>(out BuildingEntity building))
                {
                    // Seat the block the body actually stands on, not whatever the spawn math found
                    building.blockPlacedOn = seat;
                    // CheckSeating listens per seat chunk; nothing else would recheck the seat.
                    if (building.requireGround && world.ChunkUpdated != null)
                    {
                        Vector2Int chunk = world.BlockToChunkPos(seat);
                        world.ChunkUpdated[chunk.x, chunk.y]?.AddListener(building.CheckSeating);
                    }
                }
                // A spawn without a building component still counts
                seats.Add(seat);
                placed++;
            }
        }

        private static bool TooClose(List<Vector2Int> seats, Vector2Int cell)
        {
            foreach (Vector2Int prior in seats)
            {
                // Distance here is the larger of the two axis gaps. A seat within 13 cells of an
                // earlier one on both axes is rejected.
                if (Mathf.Max(Mathf.Abs(prior.x - cell.x), Mathf.Abs(prior.y - cell.y)) < MountSpacing)
                {
                    return true;
                }
            }
            return false;
        }

        // Open cells next to the standing block
        private static bool HasHeadroom(WorldGeneration world, Vector2Int air)
        {
            // Checks air.y down to air.y - 3; any non-zero block fails.
            for (int i = 0; i < HeadroomCells; i++)
            {
                Vector2Int at = new Vector2Int(air.x, air.y - i);
                if (world.GetBlock(at) != 0)
                {
                    return false;
                }
            }
            return true;
        }

        // How long one click waits given how far along the charge already is. Shortening with the charge sounds like the trap powering up, so the player hears the reel chatter climbing before there is any other warning
        internal static float ClickInterval(float charge)
        {
            // At charge 0 a click waits 0.9 s, at 2.25 s it waits 0.4875 s, and from 4.5 s on it
            // waits 0.075 s.
            return Mathf.Lerp(ClickSlowSeconds, ClickFastSeconds, Mathf.Clamp01(charge / ChargeSeconds));
        }
    }
}
