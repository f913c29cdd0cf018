using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace NewDescents;

/// Places the player on a layer this mod generates. The search walks a band of columns
/// outward from the world's centre and takes the highest floor that opens into a cavern
/// large enough, preferring one with room for the body, solid footing and no liquid nearby.
internal static class LayerSpawn
{
    /// <summary>
    /// The search first asks for a floor opening into at least this many connected open cells.
    /// </summary>
    const int MainCave = 2000;
    const int AnyCave = 400;   // and failing that, a smaller cavity.
    /// <summary>
    /// Columns searched on each side of the centre before the search widens to the whole world.
    /// </summary>
    const int Band = 96;
    const int Footing = 2;     // solid ground this many cells either side of the feet.
    /// <summary>
    /// Every column within this many cells of the feet must have ground no more than MaxStep cells
    /// below the feet row, or the floor is refused.
    /// </summary>
    const int LedgeReach = 5;
    const int MaxStep = 4;
    const int DryReach = 8;    // this far either side of the feet…
    const int DryRise = 10;    // …and nothing liquid from just below the feet to this high above them.
    /// <summary>
    /// Keeps the seated collider just clear of the floor; it also counts toward the height the body
    /// needs.
    /// </summary>
    const float SeatLift = 0.05f;
    const float TrapRadius = 24f;
    const float MonsterRadius = 40f;
    const float BeamRange = 200f;
    const float BeamClearance = 2f;

    static WorldGeneration placedWorld;
    static Vector2Int placedCell;
    static bool placedSafe;

    internal static void Place(WorldGeneration world)
    {
        // Cleared first, so a failed placement leaves nothing for Secure to recheck or clear.
        placedWorld = null;
        if (PlayerCamera.main == null || PlayerCamera.main.body == null)
        {
            return;
        }

        int width = (int)world.width;
        int height = (int)world.height;
        int centre = width / 2;

        bool safe = true;
        // Fallback order: a main cave inside the band, any cave inside the band, then any cave
        // across every column, since a band of centre reaches both edges.
        Vector2Int? floor = ShallowestFloor(world, width, height, centre, Band, MainCave, true)
            ?? ShallowestFloor(world, width, height, centre, Band, AnyCave, true)
            ?? ShallowestFloor(world, width, height, centre, centre, AnyCave, true);
        if (!floor.HasValue)
        {
            safe = false;
            // placedSafe remembers which test this floor passed, so Secure rechecks it by the same
            // test.
            floor = ShallowestFloor(world, width, height, centre, Band, MainCave, false)
                ?? ShallowestFloor(world, width, height, centre, centre, AnyCave, false);
        }

        if (!floor.HasValue)
        {
            return;
        }

        placedWorld = world;
        placedCell = floor.Value;
        placedSafe = safe;
        Seat(world, PlayerCamera.main.body, placedCell);
        ClearSpawnLiquids(world, placedCell);
    }

    /// Keeps the spawn of a layer owned by this mod safe: re-places the player when the
    /// chosen floor no longer holds, clears hazards around the body and liquids at the spawn.
    internal static void Secure(WorldGeneration world)
    {
        if (!(ToxicCaverns.IsLayer(world) || Viscerae.IsLayer(world)))
        {
            return;
        }

        if (PlayerCamera.main == null || PlayerCamera.main.body == null)
        {
            return;
        }

        if (placedWorld == world)
        {
            // A floor that was only ever a plain floor is held to that test; holding it to the
            // safe test would re-place the player on every call.
            if (!(placedSafe ? IsSafeFloor(world, placedCell) : IsFloor(world, placedCell.x, placedCell.y)))
            {
                Place(world);
            }
        }

        // Seat moves transforms directly; syncing lets the beam raycasts see the moved body and
        // ground.
        Physics2D.SyncTransforms();
        Body body = PlayerCamera.main.body;
        // Example: a body 3 units tall gives a reach of 1.5 + 2 = 3.5.
        float beamReach = (BodySize(body).y * 0.5f) + BeamClearance;
        ClearHazards(world, body.transform.position, beamReach);
        if (placedWorld == world)
        {
            ClearSpawnLiquids(world, placedCell);
        }
    }

    static Vector2Int? ShallowestFloor(
        WorldGeneration world, int width, int height, int centre, int band, int minCave, bool safe) {
        // Collects every floor in the band, then sorts it highest first, nearest the centre next,
        // and smaller x last, so the pick is deterministic.
        List<Vector2Int> floors = new List<Vector2Int>();
        for (int step = 0; step <= band; step++)
        {
            for (int i = 0; i < 2; i++)
            {
                if (step == 0 && i == 1)
                {
                    continue; // the centre column was already taken at step zero.
                }

                int x = centre + (i == 0 ? -step : step);
                if (x < 2 || x > width - 3)
                {
                    continue;
                }

                // Stopping at 3 and height - 4 keeps the y - 1 and y + 2 probes of IsFloor inside
                // the world.
                for (int y = height - 4; y > 2; y--)
                {
                    if (IsFloor(world, x, y))
                    {
                        floors.Add(new Vector2Int(x, y));
                    }
                }
            }
        }

        floors.Sort((Vector2Int a, Vector2Int b) =>
        {
            if (a.y != b.y)
            {
                return b.y.CompareTo(a.y);
            }

            int distanceA = Mathf.Abs(a.x - centre);
            int distanceB = Mathf.Abs(b.x - centre);
            if (distanceA == distanceB)
            {
                return a.x.CompareTo(b.x);
            }

            return distanceA.CompareTo(distanceB);
        });

        foreach (Vector2Int floor in floors)
        {
            // The cheap safety test runs before the flood fill; the first floor passing both wins.
            if (safe && !IsSafeFloor(world, floor))
            {
                continue;
            }

            if (BigEnough(world, width, height, floor, minCave))
            {
                return floor;
            }
        }

        return null;
    }

    /// <summary>
    /// An open cell resting on a solid one, with two more open cells above it.
    /// </summary>
    static bool IsFloor(WorldGeneration world, int x, int y) {
        return Open(world, x, y) && !Open(world, x, y - 1)
            && Open(world, x, y + 1) && Open(world, x, y + 2);
    }

    /// Room for the whole body, solid ground under its feet, no deep drop beside them,
    /// and no liquid around where the player stands.
    static bool IsSafeFloor(WorldGeneration world, Vector2Int cell) {
        Vector2 size = BodySize(PlayerCamera.main.body);
        // Example: a body 2.6 tall needs ceil(2.65) = 3 open rows; a width of 2 gives half =
        // ceil(0.5) = 1, so three columns.
        int rise = Mathf.CeilToInt(size.y + SeatLift);
        int half = Mathf.CeilToInt(size.x * 0.5f - 0.5f);

        // the body has to fit.
        for (int dx = -half; dx <= half; dx++)
        {
            for (int dy = 0; dy < rise; dy++)
            {
                if (!Open(world, cell.x + dx, cell.y + dy))
                {
                    return false;
                }
            }
        }

        // solid footing under and beside the feet.
        for (int i = -Footing; i <= Footing; i++)
        {
            if (Open(world, cell.x + i, cell.y - 1))
            {
                return false;
            }
        }

        // and no deep drop within reach of either end of the ledge.
        for (int i = -LedgeReach; i <= LedgeReach; i++)
        {
            int depth = 0;
            // Counts open cells below the feet row, stopping one past MaxStep; a depth of 5 is a
            // drop of more than 4 cells.
            while (depth <= MaxStep && Open(world, cell.x + i, cell.y - 1 - depth))
            {
                depth += 1;
            }

            if (depth > MaxStep)
            {
                return false;
            }
        }

        FluidManager manager = FluidManager.main;
        if (manager == null)
        {
            // Without a fluid manager the liquid check is skipped and the floor counts as safe.
            return true;
        }

        for (int dx = -DryReach; dx <= DryReach; dx++)
        {
            for (int dy = -1; dy <= DryRise; dy++)
            {
                if (manager.GetLiquid(cell.x + dx, cell.y + dy) != 0)
                {
                    return false;
                }
            }
        }

        return true;
    }

    static bool Open(WorldGeneration world, int x, int y) {
        // Only block 0 counts as open.
        return world.GetBlock(new Vector2Int(x, y)) == 0;
    }

    /// The body's original collider size.
    static readonly AccessTools.FieldRef<Body, Vector2> OrigColSize =
        AccessTools.FieldRefAccess<Body, Vector2>("origColSize");

    static Vector2 BodySize(Body body) {
        return OrigColSize(body);
    }

    static void Seat(WorldGeneration world, Body body, Vector2Int cell) {
        // The bottom of the feet cell lies half a unit below the position BlockToWorldPos returns.
        float floorY = world.BlockToWorldPos(cell).y - 0.5f;
        Vector2 position = new Vector2(
            world.BlockToWorldPos(cell).x,
            floorY + BodySize(body).y * 0.5f + SeatLift);
        body.transform.position = position;
        PlayerCamera.main.transform.position = position;
    }

    static readonly HashSet<string> Traps = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "spikestabber", "sidestabber", "sidestabberflip", "gunmine", "beartrap",
        "barbedwirefence", "coil", "jumppad", "grabberplant", "bananaplant", "sawblade",
        "skullcrusher", "wallbiter", "clawnest", "bilebladder", "mawflower", "eyestalk",
        "maw", "mawtendril",
    };

    static readonly HashSet<string> Monsters = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "cavetick", "caveticks", "overgrowntick", "shadecrawler", "thornbackyoung", "atropuseye",
    };

    /// Removes traps and monsters near the spawn, and turrets and laser traps whose beam
    /// passes within reach of it. A beam is tested by where it comes closest to the player.
    static int ClearHazards(WorldGeneration world, Vector2 spawn, float beamReach) {
        int removed = 0;
        // Only scene roots are matched by name; children go with their root, and Destroy takes
        // effect at the end of the frame.
        foreach (GameObject root in SceneManager.GetActiveScene().GetRootGameObjects())
        {
            // Set lookups ignore case, while the "turret" and "lasertrap" checks below are
            // case-sensitive.
            string name = root.name.Replace("(Clone)", string.Empty).Trim();
            Vector2 position = root.transform.position;
            float distance = Vector2.Distance(position, spawn);

            bool hazard;
            if (Traps.Contains(name))
            {
                hazard = distance < TrapRadius;
            }
            else if (Monsters.Contains(name))
            {
                hazard = distance < MonsterRadius;
            }
            else if (name == "turret")
            {
                hazard = BeamPasses(root.transform, position,
                    root.transform.right * Mathf.Sign(root.transform.localScale.x), spawn, beamReach);
            }
            else if (name == "lasertrap")
            {
                hazard = BeamPasses(root.transform, position,
                    -(Vector2)root.transform.right, spawn, beamReach);
            }
            else
            {
                continue;
            }

            if (hazard)
            {
                UnityEngine.Object.Destroy(root);
                removed++;
            }
        }

        return removed;
    }

    /// <summary>
    /// At most 64 hits are examined per beam.
    /// </summary>
    static readonly RaycastHit2D[] BeamHits = new RaycastHit2D[64];

    /// A beam runs until it meets ground that belongs neither to its own device nor to a building.
    static bool BeamPasses(Transform source, Vector2 origin, Vector2 direction, Vector2 spawn, float reach) {
        direction.Normalize();
        Vector2 end = origin + direction * BeamRange;

        int hits = Physics2D.RaycastNonAlloc(origin, direction, BeamHits, BeamRange, LayerMask.GetMask("Ground"));
        for (int i = 0; i < hits; i++)
        {
            RaycastHit2D hit = BeamHits[i];
            if (hit.transform.root == source || hit.collider.GetComponentInParent<BuildingEntity>() != null)
            {
                continue;
            }

            end = hit.point;
            break;
        }

        Vector2 span = end - origin;
        // Projects the spawn onto the beam segment, clamped to its ends; the floor on the divisor
        // covers a beam that meets ground at its origin. Example: origin (0,0), end (10,0), spawn
        // (4,3) gives along 0.4 and a distance of 3.
        float along = Mathf.Clamp01(Vector2.Dot(spawn - origin, span) / Mathf.Max(span.sqrMagnitude, 0.0001f));
        return Vector2.Distance(origin + span * along, spawn) < reach;
    }

    static bool BigEnough(WorldGeneration world, int width, int height, Vector2Int start, int minCave) {
        // Four-way flood fill over open cells, indexed y * width + x; it stops as soon as minCave
        // cells are seen, so its cost stays bounded.
        HashSet<int> seen = new HashSet<int> { (start.y * width) + start.x };
        Queue<int> queue = new Queue<int>(seen);
        while (queue.Count > 0 && seen.Count < minCave)
        {
            int index = queue.Dequeue();
            int x = index % width;
            int y = index / width;
            Add(world, width, height, seen, queue, x - 1, y);
            Add(world, width, height, seen, queue, x + 1, y);
            Add(world, width, height, seen, queue, x, y - 1);
            Add(world, width, height, seen, queue, x, y + 1);
        }

        return seen.Count >= minCave;
    }

    static void Add(WorldGeneration world, int width, int height, HashSet<int> seen, Queue<int> queue, int x, int y) {
        // The outer one-cell border is never entered.
        if (x < 1 || y < 1 || x > width - 2 || y > height - 2)
        {
            return;
        }

        int index = (y * width) + x;
        if (seen.Contains(index) || !Open(world, x, y))
        {
            return;
        }

        seen.Add(index);
        queue.Enqueue(index);
    }

    static void ClearSpawnLiquids(WorldGeneration world, Vector2Int cell) {
        if (world == null || FluidManager.main == null)
        {
            return;
        }

        // An ellipse centred one cell above the feet: radius 8 sideways and below, 40 upward.
        Vector2Int centre = cell + Vector2Int.up;
        // The cleared area reaches five times as far upward as it does sideways and down.
        float rise = 5f;
        for (int x = centre.x - 8; x <= centre.x + 8; x++)
        {
            for (int y = centre.y - 8; y <= centre.y + 40; y++)
            {
                int dx = x - centre.x;
                float dy = y - centre.y;
                if (dy > 0f)
                {
                    dy /= rise;
                }

                // Example: 40 cells above the centre, dy scales to 8, so only dx = 0 is cleared
                // there.
                if ((dx * dx) + (dy * dy) <= 64f)
                {
                    FluidManager.main.SetLiquid(x, y, 0);
                }
            }
        }
    }
}
