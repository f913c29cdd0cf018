/*
 * Builds the Viscerae layer's terrain and then fills it with entities. The work is split into two
 * entry points: Generate lays down blocks, background and liquids, and PlaceContent later puts
 * structures, decor, traps, plants and monsters onto those blocks. Generate works on flat per-cell
 * arrays indexed y * width + x. A hall noise mask becomes a distance field, pockets are carved
 * with a threshold that tightens deep in rock, large chasms are linked by carved tunnels, and each
 * remaining solid cell gets a tissue kind that becomes a tile. Later passes read the written
 * blocks back through world.GetBlock, so the order of calls in Generate decides what each pass
 * sees.
 */
using System;
using System.Collections.Generic;
using CUCoreLib.Data;
using CUCoreLib.Registries;
using UnityEngine;
using UnityEngine.Tilemaps;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;
using Vector2 = UnityEngine.Vector2;
using Vector2Int = UnityEngine.Vector2Int;

namespace NewDescents;

internal static class VisceraeWorldgen
{
    /// <summary>
    /// Per-cell material codes held in Generate's tissue array. Open cells are never assigned one
    /// and keep the array default, which equals Hollow.
    /// </summary>
    private static class Tissue
    {
        internal const byte Hollow = 0;
        internal const byte Flesh = 1;
        internal const byte Rotted = 2;
        internal const byte Charred = 3;
        internal const byte Bloodrock = 4;
        internal const byte Tumorstone = 5;
        internal const byte Boneslime = 6;
    }

    /// <summary>
    /// A cell is hall (distance 0) where the hall noise exceeds HallCut. Every other cell starts at
    /// Unreached and gets its step distance to the nearest hall cell.
    /// </summary>
    private const float HallFrequency = 0.006f;
    private const float HallCut = 0.22f;
    /// <summary>
    /// Within WallReach steps of a hall, pockets use PocketCut. Farther in, the cut falls by
    /// InnerRamp per extra step until it reaches InnerFloor. For example, distance 72 gives -0.10 -
    /// 50 * 0.008 = -0.50, and distance 116 gives -0.852, which is clamped to -0.85. A lower cut
    /// means fewer pockets deep in the rock.
    /// </summary>
    private const int WallReach = 22;
    private const float PocketFrequency = 0.086f;
    private const float PocketCut = -0.10f;
    private const float InnerRamp = 0.008f;
    private const float InnerFloor = -0.85f;

    /// <summary>
    /// ChasmMin is the open-cell count a connected region needs before it is linked to the others.
    /// ChasmLoops caps the extra non-tree links. AnchorBuckets sets both the number of angular
    /// sectors used for anchors and the number of samples taken along a link.
    /// </summary>
    private const int ChasmMin = 2000;
    private const int ChasmLoops = 16;
    private const int AnchorBuckets = 48;
    /// <summary>
    /// GapWobble is the peak sideways offset of a tunnel in cells. MouthRadius is the half-size of
    /// the opening at each tunnel end.
    /// </summary>
    private const float GapWobble = 3f;
    private const int MouthRadius = 4;
    /// <summary>
    /// Thickness is the mean wall distance along a link, with each sample capped at ThickCap. It is
    /// multiplied by ThickWeight and subtracted from the link's length when links are ranked.
    /// </summary>
    private const float ThickWeight = 4f;
    private const int ThickCap = 20;

    /// <summary>
    /// Flow noise above RottedCut gives Rotted. Otherwise bloodrock noise within BloodrockBand of
    /// zero gives Bloodrock, which draws thin bands along its zero contour.
    /// </summary>
    private const float RottedCut = -0.25f;
    private const float BloodrockFrequency = 0.055f;
    private const float BloodrockBand = 0.045f;
    /// <summary>
    /// Grain noise at VeinFrequency shapes the tumorstone seams. Knot noise scaled by VeinKnot
    /// thickens or thins them along their length.
    /// </summary>
    private const float VeinFrequency = 0.04f;
    private const float VeinKnotFrequency = 0.05f;
    private const float VeinKnot = 0.16f;

    // Pus only settles where bile sits, so the coating can never outrun the pools.
    private const int PusRim = 2;

    /// <summary>
    /// Floors are repainted where StableNoise falls below FloorGrass, so about nine in ten open
    /// cells that sit on a floor trigger it.
    /// </summary>
    private const float FloorGrass = 0.90f;

    /// <summary>
    /// CeilingGrowth is the chance threshold for coating ceilings with bloodrock. VineCut is the
    /// value-noise level a ceiling cell needs before a vine hangs from it.
    /// </summary>
    private const float CeilingGrowth = 0.5f;
    private const float VineCut = 0.55f;

    /// <summary>
    /// A throat must be at least ThroatDepth cells deep. Its mid-depth opening must be at least
    /// ThroatMinWidth wide and its bottom landing at least LandingMinWidth wide. Recorded heads are
    /// at least ThroatSpacing columns apart.
    /// </summary>
    private const int ThroatDepth = 18;
    private const int ThroatMinWidth = 3;
    private const int LandingMinWidth = 8;
    private const int ThroatSpacing = 14;
    /// <summary>
    /// Starting distance for non-hall cells. DistanceToHall only ever lowers it.
    /// </summary>
    private const int Unreached = 4096;

    private const float SawbladeRadius = 1.5f;
    /// <summary>
    /// A skullcrusher seat needs an open run at least CrusherWidth wide and CrusherDrop open cells
    /// straight down.
    /// </summary>
    private const int CrusherWidth = 20;
    private const int CrusherDrop = 20;
    /// <summary>
    /// Reset before skullcrushers are distributed and incremented by OpenChasm for each seat it
    /// accepts.
    /// </summary>
    private static int crushersSeated;

    /// <summary>
    /// The number of rows at the top of the layer that receive the previous biome's materials and
    /// entities.
    /// </summary>
    private const int EntranceTransitionRows = 154;
    /// <summary>
    /// Runs terrain passes in a fixed order. The hall mask and distance field come first, then
    /// pocket carving, then chasm linking, and only after that material assignment, so carved
    /// tunnels never receive tissue. The passes that read blocks back (surfaces, vines, throats,
    /// transition, background, bile crust) follow the block write.
    /// </summary>
    internal static void Generate(WorldGeneration world)
    {
        if (!Viscerae.AllTilesRegistered()) return;

        Viscerae.LoadTitle(world);

        int width = (int)world.width;
        int height = (int)world.height;
        // All noise seeds and tile picks in the main passes come from this one generator. Because
        // of that, the number and order of rng draws below fix the layout produced for a given
        // seed.
        var rng = new System.Random(Random.Range(int.MinValue, int.MaxValue));

        // Each Noise call takes one rng draw for its seed. Adding, removing or reordering a field
        // therefore shifts the seeds of every later field and every later tile pick.
        var hall = Noise(FastNoiseLite.NoiseType.OpenSimplex2S, HallFrequency,
            FastNoiseLite.FractalType.FBm, 2, rng);
        var pocket = Noise(FastNoiseLite.NoiseType.Value, PocketFrequency,
            FastNoiseLite.FractalType.FBm, 2, rng);
        // Noise sets gain to 0.5, so these settings must come after it to take effect.
        pocket.SetFractalGain(0.49f);
        pocket.SetFractalWeightedStrength(2.34f);
        // Tide shares the hall frequency and is only used to nudge the pocket frequency cell by
        // cell.
        var tide = Noise(FastNoiseLite.NoiseType.Perlin, HallFrequency,
            FastNoiseLite.FractalType.None, 1, rng);
        // Cellular noise with ridged fractal layers. Its gain is raised to 0.65 on the next line,
        // after Noise has set 0.5.
        var flow = Noise(FastNoiseLite.NoiseType.Cellular, 0.02f,
            FastNoiseLite.FractalType.Ridged, 3, rng);
        flow.SetFractalGain(0.65f);
        var bloodrock = Noise(FastNoiseLite.NoiseType.Perlin, BloodrockFrequency,
            FastNoiseLite.FractalType.None, 1, rng);
        bloodrock.SetDomainWarpType(FastNoiseLite.DomainWarpType.OpenSimplex2);
        bloodrock.SetDomainWarpAmp(18f);
        var grain = Noise(FastNoiseLite.NoiseType.OpenSimplex2S, VeinFrequency,
            FastNoiseLite.FractalType.FBm, 2, rng);
        var knot = Noise(FastNoiseLite.NoiseType.Perlin, VeinKnotFrequency,
            FastNoiseLite.FractalType.None, 1, rng);

        // Pass 1: hall mask plus pocket carving.
        var dist = new int[width * height];
        // Hall cells become 0, the source of the distance transform. Every other cell starts at
        // Unreached.
        for (int x = 0; x < width; x++)
        for (int y = 0; y < height; y++)
            dist[y * width + x] = hall.GetNoise(x, y) > HallCut ? 0 : Unreached;

        DistanceToHall(dist, width, height);

        // After this loop the sign of dist tells a cell's state: 0 is hall, -1 is a carved pocket,
        // and a positive value is solid rock at that many steps from a hall.
        for (int x = 0; x < width; x++)
        for (int y = 0; y < height; y++)
        {
            int i = y * width + x;
            // Hall cells are already open and are left as they are.
            if (dist[i] <= 0) continue;

            float cut = PocketCut;
            if (dist[i] > WallReach)
                cut = Mathf.Max(InnerFloor, PocketCut - (dist[i] - WallReach) * InnerRamp);

            // FastNoiseLite holds a single frequency, so it is reset before each sample. With tide
            // in [-1, 1], the pocket frequency ranges over roughly 0.076 to 0.096.
            pocket.SetFrequency(PocketFrequency + tide.GetNoise(x, y) * 0.01f);
            if (pocket.GetNoise(x, y) <= cut) dist[i] = -1;
        }

        // ConnectChasms only turns solid cells to -1. It therefore has to run before the tissue
        // pass reads dist.
        ConnectChasms(dist, width, height);

        // Pass 2: material.
        var tissue = new byte[width * height];
        int hollow = 0;
        for (int x = 0; x < width; x++)
        for (int y = 0; y < height; y++)
        {
            int i = y * width + x;
            // Open cells keep tissue 0 and get no tile below.
            if (dist[i] <= 0) { hollow++; continue; }

            tissue[i] = Anatomy(flow, bloodrock, x, y);
        }

        // GrowVeins changes only Flesh and BoneRims changes only Rotted. Since both Flesh and
        // Tumorstone count as not Rotted, swapping these two calls would give the same result.
        GrowVeins(tissue, grain, knot, width, height);
        BoneRims(tissue, width, height);

        // Only solid cells are written. Open cells keep whatever block the world already holds.
        for (int x = 0; x < width; x++)
        for (int y = 0; y < height; y++)
        {
            int i = y * width + x;
            if (dist[i] <= 0) continue;

            world.SetBlockNoUpdate(new Vector2Int(x, y), TileFor(tissue[i], rng));
        }

        // These passes read the blocks just written. Vines are hung before throats are found, so
        // vines count as solid when throat rims and widths are measured. Liquids are placed before
        // CrustBilePools, because that pass looks for bile cells.
        PaintSurfaces(world, width, height, rng);
        HangVines(world, width, height, rng);
        FindThroats(world, width, height);
        GenerateEntranceTransition(world);
        PaintBackground(world);
        GenerateLiquids(world);
        CrustBilePools(world, rng);
    }

    /// <summary>
    /// Places structures, decor, traps, plants and monsters once the blocks are down.
    /// </summary>
    internal static void PlaceContent(WorldGeneration world)
    {
        PlaceStructures(world);

        // Placement reads colliders from the physics world, so flush transforms first.
        Physics2D.SyncTransforms();

        // This runs after SyncTransforms, so it sees the colliders of the structures placed above.
        ToxicGrassCulling.Populate(world);
        DistributeDecor(world);
        DistributeTraps(world);

        PlaceEntranceTransitionEntities(world);

        ToxicCaverns.DistributeCustom("galltree", world, VisceraeTrees.Place);
        VisceraeGumtree.Place(world);
        VisceraeMonsters.Populate(world);

        LogCensus();
    }

    private static void PlaceStructures(WorldGeneration world)
    {
        // Keeps the cache at least 50 blocks from each edge. Random.Range with ints excludes its
        // upper bound, and Mathf.Max keeps that bound above the lower one on small worlds. For
        // example, a width of 80 gives Range(50, 51), which always returns 50.
        const int margin = 50;
        var block = new Vector2Int(
            Random.Range(margin, Mathf.Max(margin + 1, (int)world.width - margin)),
            Random.Range(margin, Mathf.Max(margin + 1, (int)world.height - margin)));

        StructureRegistry.Place("ancientcache", world.BlockToWorldPos(block));
    }

    private static void LogCensus()
    {
        // Each Count call scans the scene for live objects of that type, so this reports what
        // actually exists after placement.
        Plugin.Logger.LogInfo($"Viscerae census: {Count<VisceraeEyeLatch>()} atropus eye(s), {Count<VisceraeFlyer>()} fublackbat(s), "
            + $"{Count<VisceraeClawTrapBehaviour>()} claw nest(s), {Count<VisceraeBileBladderBehaviour>()} bile bladder(s), "
            + $"{Count<VisceraeMawBehaviour>()} mawflower(s), {Count<VisceraeEyestalkBehaviour>()} eyestalk(s), "
            + $"{Count<VisceraeLaserTrapBehaviour>()} laser trap(s), {Count<VisceraeMawTrap>()} maw(s).");
    }

    private static int Count<T>() where T : UnityEngine.Object => UnityEngine.Object.FindObjectsOfType<T>().Length;

    // ---- geometry ---------------------------------------------------------------

    /// <summary>Two-pass distance transform: one step per neighbour, diagonals included.</summary>
    private static void DistanceToHall(int[] wall, int width, int height)
    {
        // Forward pass, visiting rows in rising y. Each positive cell takes the minimum of itself
        // and the already-visited left, lower-left, lower and lower-right neighbours plus one.
        // Cells at 0 or below are sources and are skipped.
        for (int y = 0; y < height; y++)
        for (int x = 0; x < width; x++)
        {
            int i = y * width + x;
            if (wall[i] <= 0) continue;

            int d = wall[i];
            if (x > 0) d = Math.Min(d, wall[i - 1] + 1);
            if (y > 0)
            {
                d = Math.Min(d, wall[i - width] + 1);
                if (x > 0) d = Math.Min(d, wall[i - width - 1] + 1);
                if (x < width - 1) d = Math.Min(d, wall[i - width + 1] + 1);
            }
            wall[i] = d;
        }

        // Backward pass, mirroring the first with the right and upper neighbours. Together the two
        // passes give the 8-neighbour step distance. For example, a cell 3 columns and 2 rows from
        // the nearest hall cell ends at 3.
        for (int y = height - 1; y >= 0; y--)
        for (int x = width - 1; x >= 0; x--)
        {
            int i = y * width + x;
            if (wall[i] <= 0) continue;

            int d = wall[i];
            if (x < width - 1) d = Math.Min(d, wall[i + 1] + 1);
            if (y < height - 1)
            {
                d = Math.Min(d, wall[i + width] + 1);
                if (x < width - 1) d = Math.Min(d, wall[i + width + 1] + 1);
                if (x > 0) d = Math.Min(d, wall[i + width - 1] + 1);
            }
            wall[i] = d;
        }
    }

    /// <summary>
    /// Joins every large chasm into one network: a spanning tree of the shortest
    /// anchor-to-anchor links, weighted by the rock they cross, plus the cheapest
    /// extra loops. Smaller pockets are left as they are.
    /// </summary>
    private static void ConnectChasms(int[] wall, int width, int height)
    {
        // label holds each open cell's region id, or -1. stack is used as a first-in-first-out
        // queue, with fill as the read index and n as the write index.
        int cells = width * height;
        var label = new int[cells];
        var stack = new int[cells];
        for (int i = 0; i < cells; i++) label[i] = -1;

        var size = new List<int>();
        var cx = new List<long>();
        var cy = new List<long>();
        // Flood-fills each unlabelled open cell's 4-connected region. Cells are labelled as they
        // are queued, so none is queued twice. The region's size and coordinate sums are recorded
        // for its centroid.
        for (int i = 0; i < cells; i++)
        {
            if (wall[i] > 0 || label[i] >= 0) continue;
            int id = size.Count, fill = 0, n = 0;
            stack[n++] = i; label[i] = id;
            long sx = 0, sy = 0;

            while (fill < n)
            {
                int c = stack[fill++];
                int x = c % width, y = c / width;
                sx += x; sy += y;
                if (x > 0 && wall[c - 1] <= 0 && label[c - 1] < 0) { label[c - 1] = id; stack[n++] = c - 1; }
                if (x < width - 1 && wall[c + 1] <= 0 && label[c + 1] < 0) { label[c + 1] = id; stack[n++] = c + 1; }
                if (y > 0 && wall[c - width] <= 0 && label[c - width] < 0) { label[c - width] = id; stack[n++] = c - width; }
                if (y < height - 1 && wall[c + width] <= 0 && label[c + width] < 0) { label[c + width] = id; stack[n++] = c + width; }
            }
            size.Add(n); cx.Add(sx); cy.Add(sy);
        }

        // Only regions of at least ChasmMin cells get a rank. Ranks are consecutive in scan order,
        // so rank 0 is the large region found first.
        var rank = new int[size.Count];
        int cavernCount = 0;
        for (int i = 0; i < size.Count; i++)
            rank[i] = size[i] >= ChasmMin ? cavernCount++ : -1;
        if (cavernCount < 2) return;

        // Each large region gets up to AnchorBuckets anchor cells, one per angular sector around
        // its centroid. In each sector the anchor is the first cell met in row-major order. Every
        // large region has at least one anchor.
        var anchors = new int[cavernCount][];
        for (int j = 0; j < cavernCount; j++)
        {
            anchors[j] = new int[AnchorBuckets];
            for (int k = 0; k < AnchorBuckets; k++) anchors[j][k] = -1;
        }
        for (int i = 0; i < cells; i++)
        {
            int r = label[i] < 0 ? -1 : rank[label[i]];
            if (r < 0) continue;
            int x = i % width, y = i / width;
            int id = label[i];
            // The angle in [-π, π] is shifted and scaled onto sector indices. An angle of exactly
            // π would give 48, which the next line clamps to 47.
            int bucket = (int)((Math.Atan2(y - (double)cy[id] / size[id], x - (double)cx[id] / size[id]) + Math.PI) / (2 * Math.PI) * AnchorBuckets);
            if (bucket >= AnchorBuckets) bucket = AnchorBuckets - 1;
            if (anchors[r][bucket] < 0) anchors[r][bucket] = i;
        }

        // Every pair of large regions gets a candidate link. Its endpoints are the closest pair of
        // anchors, found by comparing squared distances.
        int pairs = cavernCount * (cavernCount - 1) / 2;
        int[] na = new int[pairs], nb = new int[pairs];
        long[] eDist = new long[pairs];
        int[] pA = new int[pairs], pB = new int[pairs];
        int m = 0;

        for (int a = 0; a < cavernCount; a++)
        for (int b = a + 1; b < cavernCount; b++)
        {
            long best = long.MaxValue;
            int sa = -1, sb = -1;
            for (int ba = 0; ba < AnchorBuckets; ba++)
            {
                int pa = anchors[a][ba];
                if (pa < 0) continue;
                int ax = pa % width, ay = pa / width;
                for (int bb = 0; bb < AnchorBuckets; bb++)
                {
                    int pb = anchors[b][bb];
                    if (pb < 0) continue;
                    int dx = ax - pb % width, dy = ay - pb / width;
                    long d = (long)dx * dx + (long)dy * dy;
                    if (d < best) { best = d; sa = pa; sb = pb; }
                }
            }

            // Samples 47 points along the straight segment between the two anchors. Each sample
            // adds its wall distance, capped at ThickCap, and the sum is then averaged.
            int ax2 = sa % width, ay2 = sa / width, bx = sb % width, by = sb / width;
            double thick = 0;
            for (int s = 1; s < AnchorBuckets; s++)
            {
                double f = (double)s / AnchorBuckets;
                int sx = (int)Math.Round(ax2 + (bx - ax2) * f);
                int sy = (int)Math.Round(ay2 + (by - ay2) * f);
                thick += Math.Min(wall[sy * width + sx], ThickCap);
            }
            thick /= AnchorBuckets - 1;

            // Link cost is the straight length minus ThickWeight times the mean thickness, floored
            // at 1. For example, anchors 60 apart with a mean thickness of 10 cost 60 - 40 = 20,
            // and a mean of 15 or more drops the cost to 1.
            long weighted = (long)Math.Sqrt(best) - (long)(ThickWeight * thick);
            na[m] = a; nb[m] = b; eDist[m] = weighted < 1 ? 1 : weighted;
            pA[m] = sa; pB[m] = sb;
            m++;
        }

        // Prim's algorithm grown from region 0. Each round takes the cheapest link with exactly
        // one end already reached, until all regions are joined.
        var reached = new bool[cavernCount];
        reached[0] = true;
        var treeLinks = new List<int>();
        for (int taken = 1; taken < cavernCount; taken++)
        {
            long best = long.MaxValue;
            int pick = -1;
            for (int p = 0; p < m; p++)
                if (reached[na[p]] != reached[nb[p]] && eDist[p] < best) { best = eDist[p]; pick = p; }
            if (pick < 0) break;
            treeLinks.Add(pick);
            reached[na[pick]] = true; reached[nb[pick]] = true;
        }

        // Links are sorted by cost. The cheapest non-tree links, up to ChasmLoops of them, are
        // then appended to the tree links to form loops.
        var onTree = new bool[m];
        foreach (int p in treeLinks) onTree[p] = true;
        var order = new int[m];
        for (int p = 0; p < m; p++) order[p] = p;
        Array.Sort(order, (p, q) => eDist[p].CompareTo(eDist[q]));

        var joined = treeLinks;
        int extra = 0;
        foreach (int p in order)
        {
            if (onTree[p] || extra >= ChasmLoops) continue;
            joined.Add(p);
            extra++;
        }

        int opened = 0;
        // The link index is passed as salt, so each tunnel gets its own bend count and phase.
        for (int k = 0; k < joined.Count; k++)
            opened += CarveGap(wall, width, height, pA[joined[k]], pB[joined[k]], k);
    }

    /// <summary>A bending tunnel between two anchor cells, wide at the ends and narrow in the middle.</summary>
    private static int CarveGap(int[] wall, int width, int height, int from, int to, int salt)
    {
        int x0 = from % width, y0 = from / width;
        int x1 = to % width, y1 = to / width;
        int dx = x1 - x0, dy = y1 - y0;
        // The step count is the larger of the horizontal and vertical spans, so consecutive
        // centres are at most one cell apart along the main axis.
        int length = Math.Max(Math.Abs(dx), Math.Abs(dy));
        if (length == 0) return 0;

        // bend is between 1.5 and 3.5 waves along the tunnel, and wave is a starting phase. Both
        // come from StableNoise of the salt, so they use no rng draws.
        double bend = 1.5 + 2.0 * StableNoise(salt, 911);
        double wave = 6.2831853 * StableNoise(salt, 733);
        double span = Math.Sqrt((double)dx * dx + (double)dy * dy);
        // Unit vector perpendicular to the tunnel. The wobble offset is applied along it.
        double px = span < 1 ? 1 : -dy / span;
        double py = span < 1 ? 0 : dx / span;

        int opened = OpenDisc(wall, width, height, x0, y0, MouthRadius);
        int prevX = x0, prevY = y0;

        for (int s = 1; s <= length; s++)
        {
            double f = (double)s / length;
            // sin(πf) is zero at both ends, so the tunnel leaves and arrives exactly at its
            // anchors and swings up to GapWobble cells sideways in between.
            double offset = GapWobble * Math.Sin(Math.PI * f) * Math.Sin(6.2831853 * bend * f + wave);
            int x = (int)Math.Round(x0 + dx * f + px * offset);
            int y = (int)Math.Round(y0 + dy * f + py * offset);

            // The radius shrinks toward the middle. It is 4 at both ends, about 2 at a quarter of
            // the way, and 0 (a single cell) at the midpoint.
            double taper = 1 - Math.Sin(Math.PI * f);
            int r = (int)Math.Round(MouthRadius * Math.Pow(taper, 0.6));
            opened += OpenDisc(wall, width, height, x, y, r);
            // Joins the previous centre to this one, so the wobble offset cannot leave gaps in the
            // tunnel.
            opened += OpenLine(wall, width, height, prevX, prevY, x, y);
            prevX = x; prevY = y;
        }
        return opened;
    }

    /// <summary>
    /// Opens the full square of side 2r + 1 around the centre. An r of 0 opens only the centre
    /// cell.
    /// </summary>
    private static int OpenDisc(int[] wall, int width, int height, int cx, int cy, int r)
    {
        int opened = 0;
        for (int y = -r; y <= r; y++)
        for (int x = -r; x <= r; x++)
            opened += Open(wall, width, height, cx + x, cy + y);
        return opened;
    }

    /// <summary>
    /// Walks from one cell to the other in single orthogonal steps. A diagonal move is split into a
    /// horizontal and a vertical step, in an order chosen by a hash, so the path stays 4-connected
    /// like the flood fill that finds regions.
    /// </summary>
    private static int OpenLine(int[] wall, int width, int height, int x0, int y0, int x1, int y1)
    {
        int opened = 0, x = x0, y = y0;
        while (x != x1 || y != y1)
        {
            int sx = Math.Sign(x1 - x), sy = Math.Sign(y1 - y);
            if (sx != 0 && sy != 0)
            {
                if (StableNoise(x * 31 + y, 57) < 0.5f) { opened += Open(wall, width, height, x + sx, y); x += sx; opened += Open(wall, width, height, x, y + sy); y += sy; }
                else { opened += Open(wall, width, height, x, y + sy); y += sy; opened += Open(wall, width, height, x + sx, y); x += sx; }
            }
            else
            {
                x += sx; y += sy;
                opened += Open(wall, width, height, x, y);
            }
        }
        return opened;
    }

    private static int Open(int[] wall, int width, int height, int x, int y)
    {
        // A two-cell border is never opened. The return value counts only cells that were solid
        // before.
        if (x < 2 || y < 2 || x >= width - 2 || y >= height - 2) return 0;
        int i = y * width + x;
        if (wall[i] <= 0) return 0;
        wall[i] = -1;
        return 1;
    }

    private static byte Anatomy(FastNoiseLite material, FastNoiseLite bloodrock, int x, int y)
    {
        // Rotted is tested first, so it takes precedence wherever it overlaps a bloodrock band.
        if (material.GetNoise(x, y) > RottedCut) return Tissue.Rotted;
        if (Mathf.Abs(bloodrock.GetNoise(x, y)) < BloodrockBand) return Tissue.Bloodrock;
        return Tissue.Flesh;
    }

    /// <summary>
    /// Rotted cells at the edge of their patch become boneslime.
    /// </summary>
    private static void BoneRims(byte[] tissue, int width, int height)
    {
        // Neighbours are read from a copy. Without it, cells turned to Boneslime earlier in the
        // scan would make their neighbours look like edges, and whole patches would erode. The
        // outermost rows and columns are not checked.
        var original = (byte[])tissue.Clone();
        for (int y = 1; y < height - 1; y++)
        for (int x = 1; x < width - 1; x++)
        {
            int i = y * width + x;
            if (original[i] != Tissue.Rotted) continue;
            if (original[i - 1] != Tissue.Rotted || original[i + 1] != Tissue.Rotted
                || original[i - width] != Tissue.Rotted || original[i + width] != Tissue.Rotted)
                tissue[i] = Tissue.Boneslime;
        }
    }

    /// <summary>Tumorstone seams running through flesh.</summary>
    private static void GrowVeins(byte[] tissue, FastNoiseLite veins, FastNoiseLite knots, int width, int height)
    {
        for (int y = 1; y < height - 1; y++)
        for (int x = 1; x < width - 1; x++)
        {
            int i = y * width + x;
            if (tissue[i] != Tissue.Flesh) continue;

            // Only flesh with non-negative grain can become tumorstone. It does so where the grain
            // is below VeinKnot times the knot noise, which makes thin seams that vanish where
            // knot is negative, or where any 4-neighbour has negative grain, which marks the edge
            // of a positive region.
            float v = veins.GetNoise(x, y);
            if (v < 0) continue;
            if (v < VeinKnot * knots.GetNoise(x, y)
                || veins.GetNoise(x + 1, y) < 0 || veins.GetNoise(x - 1, y) < 0
                || veins.GetNoise(x, y + 1) < 0 || veins.GetNoise(x, y - 1) < 0)
                tissue[i] = Tissue.Tumorstone;
        }
    }

    private static bool CrustBilePools(WorldGeneration world, System.Random rng)
    {
        byte bile = Viscerae.BileByte;
        // A bile byte of 0 is treated as no bile liquid, and nothing is painted.
        if (FluidManager.main == null || bile == 0) return false;

        int width = (int)world.width;
        int height = (int)world.height;
        int painted = 0;

        for (int x = 0; x < width; x++)
        for (int y = 1; y < height; y++)
        {
            if (FluidManager.main.GetLiquid(x, y) != bile) continue;

            // For each bile cell, the solid cells up to PusRim away to the left, to the right and
            // below are turned to pus.
            for (int d = 1; d <= PusRim; d++)
            {
                if (Rim(world, x - d, y, rng)) painted++;
                if (Rim(world, x + d, y, rng)) painted++;
                if (Rim(world, x, y - d, rng)) painted++;
            }
        }
        return painted > 0;
    }

    private static bool Rim(WorldGeneration world, int x, int y, System.Random rng)
    {
        var pos = new Vector2Int(x, y);
        ushort tile = world.GetBlock(pos);
        // Air and cells that are already pus are skipped, so painted counts only new pus cells.
        if (tile == 0) return false;
        if (Viscerae.Contains(Viscerae.pusTiles, tile)) return false;

        world.SetBlockNoUpdate(pos, Pick(Viscerae.pusTiles, rng));
        return true;
    }

    /// <summary>
    /// Hollow, Flesh and any unknown code all fall to the flesh tiles.
    /// </summary>
    private static ushort TileFor(byte kind, System.Random rng)
    {
        switch (kind)
        {
            case Tissue.Rotted: return Pick(Viscerae.rottedTiles, rng);
            case Tissue.Charred: return Pick(Viscerae.charredTiles, rng);
            case Tissue.Bloodrock: return Pick(Viscerae.bloodrockTiles, rng);
            case Tissue.Tumorstone: return Pick(Viscerae.tumorTiles, rng);
            case Tissue.Boneslime: return Pick(Viscerae.boneslimeTiles, rng);
            default: return Pick(Viscerae.fleshTiles, rng);
        }
    }

    private static void PaintSurfaces(WorldGeneration world, int width, int height, System.Random rng)
    {
        for (int x = 0; x < width; x++)
        for (int y = 0; y < height; y++)
        {
            // Only open cells are considered. An open cell with a floor only tries the floor roll
            // and continues, so the ceiling roll below is taken only by open cells with no floor.
            if (world.GetBlock(new Vector2Int(x, y)) != 0) continue;
            var below = new Vector2Int(x, y - 1);
            ushort underTile = world.GetBlock(below);
            if (underTile != 0)
            {
                // StableNoise depends only on the position, so this roll uses no rng draws. The
                // rng is drawn only by Pick when a floor is actually repainted.
                if (StableNoise(x, y) >= FloorGrass) continue;
                // Bone stays bare.
                if (!Viscerae.Contains(Viscerae.boneslimeTiles, underTile))
                    world.SetBlockNoUpdate(below, Pick(Viscerae.bloodsandTiles, rng));
                continue;
            }

            // Ceilings take bloodrock on a coin toss; bone stays bare here too.
            var above = new Vector2Int(x, y + 1);
            // The offsets make the ceiling roll independent of the floor roll at the same cell.
            ushort overTile = world.GetBlock(above);
            if (overTile != 0 && StableNoise(x + 7919, y - 104723) < CeilingGrowth
                && !Viscerae.Contains(Viscerae.boneslimeTiles, overTile))
                world.SetBlockNoUpdate(above, Pick(Viscerae.bloodrockTiles, rng));
        }
    }

    private static void HangVines(WorldGeneration world, int width, int height, System.Random rng)
    {
        // This Noise call draws the next rng seed, after every tile pick made so far.
        var noise = Noise(FastNoiseLite.NoiseType.Value, 0.09f, FastNoiseLite.FractalType.None, 1, rng);

        for (int x = 2; x < width - 2; x++)
        {
            // Each column is scanned downward. An open cell with a solid block directly above it
            // and vine noise of at least VineCut starts a vine.
            for (int y = height - 3; y > 2; y--)
            {
                if (world.GetBlock(new Vector2Int(x, y)) != 0) continue;
                if (world.GetBlock(new Vector2Int(x, y + 1)) == 0) continue;
                if (noise.GetNoise(x, y) < VineCut) continue;

                // The length is 4 to 10 cells, since Next(0, 7) returns 0 through 6. The vine
                // fills downward through Place, which writes only into open cells. After the
                // boneslime tip, y jumps past the vine and a gap. For example, a length 6 vine at
                // y = 100 leaves the next check at y = 88.
                int length = 4 + rng.Next(0, 7);
                for (int d = 1; d <= length; d++)
                    Place(world, x, y - d, Pick(Viscerae.bloodrockTiles, rng));
                // A boneslime knot at the tip.
                Place(world, x, y - length - 1, Pick(Viscerae.boneslimeTiles, rng));

                // Skip past the vine and a gap.
                y -= length + 5;
            }
        }
    }

    /// <summary>
    /// Records every deep chasm with room to land: its head, its depth and its
    /// width at the head.
    /// </summary>
    private static void FindThroats(WorldGeneration world, int width, int height)
    {
        // One head per throat: without spacing the next column over is the same throat again.
        int lastThroatX = -ThroatSpacing;

        // Walks each column downward through runs of solid and open cells. head is the top open
        // cell of each open run. After the inner loops, floor sits on the solid cell that ends
        // that run.
        for (int x = 2; x < width - 2; x++)
        {
            int floor = height - 4;
            while (floor > 2)
            {
                while (floor > 2 && Solid(world, x, floor)) floor--;
                int head = floor;
                while (floor > 2 && !Solid(world, x, floor)) floor--;

                // Only an open run that has solid directly above its head counts, and only when
                // the column is at least ThroatSpacing from the last recorded throat.
                if (Solid(world, x, head + 1) && x - lastThroatX >= ThroatSpacing)
                {
                    // rim ends at the lowest open cell of the run, so head - rim is the depth. For
                    // example, a head at 300 and a rim at 270 give a depth of 30, which passes
                    // ThroatDepth.
                    int rim = head;
                    while (rim > 2 && !Solid(world, x, rim - 1)) rim--;
                    if (head - rim >= ThroatDepth)
                    {
                        // Checks the horizontal opening halfway down and at the bottom landing.
                        // Only the width at the head itself is stored.
                        int cavern = AirSpan(world, x, (head + rim) / 2, width, out _, out _);
                        int ledge = AirSpan(world, x, rim, width, out _, out _);
                        if (cavern >= ThroatMinWidth && ledge >= LandingMinWidth)
                        {
                            // The three lists are appended together, so the same index refers to
                            // one throat in each.
                            Viscerae.ChasmTops.Add(new Vector2Int(x, head));
                            Viscerae.ChasmDepths.Add(head - rim);
                            Viscerae.ChasmWidths.Add(AirSpan(world, x, head, width, out _, out _));
                            lastThroatX = x;
                        }
                    }
                }

                while (floor > 2 && Solid(world, x, floor)) floor--;
            }
        }
    }

    private static bool Solid(WorldGeneration world, int x, int y) => world.GetBlock(new Vector2Int(x, y)) != 0;

    /// <summary>
    /// Measures the horizontal run of open cells that contains (x, y), limited to columns 1 through
    /// width - 2. It returns 0 when the cell itself is solid. left and right receive the run's
    /// ends.
    /// </summary>
    private static int AirSpan(WorldGeneration world, int x, int y, int width, out int left, out int right)
    {
        left = x;
        right = x;
        if (Solid(world, x, y)) return 0;
        while (left > 1 && !Solid(world, left - 1, y)) left--;
        while (right < width - 2 && !Solid(world, right + 1, y)) right++;
        return right - left + 1;
    }

    /// <summary>
    /// Writes only into open cells inside a one-cell border, so vines never overwrite terrain or
    /// each other.
    /// </summary>
    private static void Place(WorldGeneration world, int x, int y, ushort tile)
    {
        if (x < 1 || x >= world.width - 1 || y < 1 || y >= world.height - 1) return;
        if (world.GetBlock(new Vector2Int(x, y)) != 0) return;
        world.SetBlockNoUpdate(new Vector2Int(x, y), tile);
    }

    /// <summary>
    /// Paints a decorative backdrop on its own tilemap, sorted behind the blocks.
    /// </summary>
    private static void PaintBackground(WorldGeneration world)
    {
        if (world?.worldGrid == null) return;

        // The background lives on its own Tilemap under the world grid, so it does not touch the
        // block data.
        var layer = new GameObject("Viscerae Background Tiles");
        layer.transform.SetParent(world.worldGrid.transform, false);

        var map = layer.AddComponent<Tilemap>();
        var renderer = layer.AddComponent<TilemapRenderer>();
        // The negative sorting order draws this layer behind the block layer.
        renderer.sortingOrder = -8500;
        if (world.defaultMat != null) renderer.material = world.defaultMat;

        // Each group is one set of tiles with its own tint. Backdrop.Put picks the group from the
        // block a painted cell is anchored to.
        var backdrop = new Backdrop(world, map,
            BackgroundTiles(Viscerae.bloodrockSprites, new Color(0.3f, 0.16f, 0.22f, 1f)),
            BackgroundTiles(Viscerae.charredSprites, new Color(0.34f, 0.18f, 0.24f, 1f)),
            BackgroundTiles(Viscerae.tumorSprites, new Color(0.24f, 0.30f, 0.34f, 1f)));

        // Contour runs first. Put refuses cells already painted, so contour cells keep their tiles
        // and the later growths only fill cells still empty.
        if (!backdrop.Ready) return;
        backdrop.Contour();
        backdrop.CeilingDrips();
        backdrop.WallSpikes();
        backdrop.Tendons();
    }

    private static TileBase[] BackgroundTiles(Sprite[][] maps, Color tint)
    {
        // Only the first sprite map is used. If that map is missing or holds any null sprite, an
        // empty array is returned, which makes Backdrop report not Ready.
        if (maps == null || maps.Length == 0 || maps[0] == null) return Array.Empty<TileBase>();

        var tiles = new TileBase[maps[0].Length];
        for (int i = 0; i < tiles.Length; i++)
        {
            if (maps[0][i] == null) return Array.Empty<TileBase>();
            var tile = ScriptableObject.CreateInstance<Tile>();
            tile.sprite = maps[0][i];
            // Background tiles have no collider, so they never block movement.
            tile.colliderType = Tile.ColliderType.None;
            tile.color = tint;
            tiles[i] = tile;
        }
        return tiles;
    }

    /// <summary>
    /// Hashes a coordinate pair into [0, 1] with no stored state. The same inputs always give the
    /// same value, and no rng draws are used. Multiplication is unchecked so that overflow wraps.
    /// The sign bit is masked off before scaling.
    /// </summary>
    internal static float StableNoise(int x, int y)
    {
        unchecked
        {
            int h = x * 73856093 ^ y * 19349663;
            return (h & 0x7fffffff) / 2147483647f;
        }
    }

    /// <summary>
    /// Maps StableNoise onto an index from 0 to length - 1. The clamp covers a noise value of
    /// exactly 1. For example, with length 9, noise 0.5 gives index 4.
    /// </summary>
    internal static int StableIndex(int x, int y, int length)
    {
        if (length <= 1) return 0;
        return Mathf.Clamp(Mathf.FloorToInt(StableNoise(x, y) * length), 0, length - 1);
    }

    /// <summary>Pools of bile and blood.</summary>
    private static void GenerateLiquids(WorldGeneration world)
    {
        if (FluidManager.main == null) return;

        byte bile = Viscerae.BileByte;
        byte blood = Viscerae.BloodByte;
        // Bile is placed before blood. A liquid byte of 0 skips that liquid.
        if (bile != 0) world.PlaceLiquids(20f, bile, 32);
        if (blood != 0) world.PlaceLiquids(40f, blood, 48);
    }

    private static void DistributeDecor(WorldGeneration world)
    {
        foreach (string plant in new[] { "thornitoxseed", "bloodstoneplant", "veincurtain" })
            ToxicCaverns.DistributeCustom(plant, world);
        // Bloodvine goes through its own placement callback. The other three use the default
        // placement.
        ToxicCaverns.DistributeCustom("bloodvine", world, VisceraeVines.Place);
        DistributeVanillaDecor(world);
    }

    private static void DistributeVanillaDecor(WorldGeneration world)
    {
        var corpse = Resources.Load<GameObject>("corpse");
        var animal = Resources.Load<GameObject>("animalcorpse");
        // Both distributions pass a null check, and their densities are scaled by
        // lootRarityMultiplier.
        WorldGeneration.PlaceCheckDelegate noCheck = null;

        if (corpse != null)
            world.DistributeEntities(corpse, 0.90f * world.lootRarityMultiplier, 1.10f * world.lootRarityMultiplier,
                0f, 0f, 0.2f, false, forceClumping: false, check: noCheck, flipX: false, rotation: default, alwaysRotation: false);

        if (animal != null)
            world.DistributeEntities(animal, 0.70f * world.lootRarityMultiplier, 0.85f * world.lootRarityMultiplier, 0f,
                0f, 0.2f, false, forceClumping: false, check: noCheck, flipX: false, rotation: default, alwaysRotation: false);
    }

    private static void DistributeTraps(WorldGeneration world)
    {
        foreach (string hazard in new[] { "clawnest", "bilebladder", "mawflower", "eyestalk" })
            ToxicCaverns.DistributeCustom(hazard, world);

        // Most trap densities below scale with totalTrapRarity. Skullcrusher uses fixed densities
        // and relies on its seat check to limit where it can go.
        float rarity = world.totalTrapRarity;

        DistributeVanillaTrap(world, "spikestabber", 0.34f * rarity, 0.44f * rarity, 0f);
        DistributeVanillaTrap(world, "gunmine", 0.100f * rarity, 0.130f * rarity, yOffset: 0.4f);
        DistributeVanillaTrap(world, "beartrap", 0.120f * rarity, 0.200f * rarity, yOffset: 1.0f);
        DistributeVanillaTrap(world, "wallbiter", 0.120f * rarity, 0.140f * rarity, yOffset: 4.8f);
        DistributeVanillaTrap(world, "cavetick", 0.543750f * rarity, 0.701250f * rarity, 0f);
        DistributeVanillaTrap(world, "jumppad", 0.18f * rarity, 0.28f * rarity, 0f);

        // The counter is reset before the skullcrusher distribution, so after it the counter
        // equals the seats OpenChasm accepted.
        crushersSeated = 0;
        DistributeVanillaTrap(world, "skullcrusher", 0.37f, 0.40f, yOffset: 1f, dir: Vector2.up,
            check: seat => OpenChasm(world, seat));
        SpawnSawblades(world, 0.18f * rarity, 0.24f * rarity);
        VisceraeLaserTrap.Place(world);

        VisceraeMaw.Place(world);
    }

    private static void DistributeVanillaTrap(WorldGeneration world, string resource, float minPerChunk,
        float maxPerChunk, float yOffset, Vector2 dir = default,
        WorldGeneration.PlaceCheckDelegate check = null)
    {
        // A prefab missing from Resources means its trap is skipped.
        var prefab = Resources.Load<GameObject>(resource);
        if (prefab == null) return;

        world.DistributeEntities(prefab, minPerChunk, maxPerChunk, yOffset, 0f, 0.2f, false, forceClumping: false, check: check, flipX: true, rotation: dir, alwaysRotation: false);
    }

    /// <summary>
    /// An open cell hanging from a ceiling, in a run of at least CrusherWidth open
    /// cells, with at least CrusherDrop open cells below it.
    /// </summary>
    private static bool OpenChasm(WorldGeneration world, Vector2Int seat)
    {
        // The seat must be an open cell with solid directly above. Its horizontal open run must be
        // at least CrusherWidth wide.
        if (Solid(world, seat.x, seat.y) || !Solid(world, seat.x, seat.y + 1))
            return false;
        if (AirSpan(world, seat.x, seat.y, (int)world.width, out _, out _) < CrusherWidth)
            return false;

        // Counts open cells straight down, starting at the seat itself, and stops at CrusherDrop.
        // For example, a solid cell 12 below the seat stops the count at 12, and the seat is
        // rejected.
        int depth = 0;
        while (depth < CrusherDrop && !Solid(world, seat.x, seat.y - depth)) depth++;
        if (depth < CrusherDrop)
            return false;

        crushersSeated++;
        return true;
    }

    private static void SpawnSawblades(WorldGeneration world, float minPerChunk, float maxPerChunk)
    {
        var prefab = Resources.Load<GameObject>("sawblade");
        if (prefab == null) return;

        // The target count comes from one chunk's area times a random density from the range, and
        // it is used as the total for this call.
        int perChunk = Mathf.RoundToInt(world.chunkWidth * world.chunkHeight * Random.Range(minPerChunk, maxPerChunk));
        int ground = LayerMask.GetMask("Ground");
        int spawned = 0;

        // Allows 24 attempts per blade. A target of 0 gives 0 attempts.
        for (int attempt = Mathf.Max(perChunk, perChunk * 24); attempt-- > 0 && spawned < perChunk;)
        {
            // Origins are random world positions at least 4 units inside the sides and bottom and
            // 8 units below the top. Origins inside ground are rejected.
            var origin = new Vector2(
                Random.Range(-world.halfWidth + 4f, world.halfWidth - 4f),
                Random.Range(-world.halfHeight + 4f, world.halfHeight - 8f));

            if (Physics2D.OverlapPoint(origin, ground)) continue;

            float pick = Random.value;
            // Casts down, right or left, with about a one-in-three chance each, for up to two
            // chunk sizes.
            Vector2 cast = pick < 0.33f ? Vector2.down : pick < 0.665f ? Vector2.right : Vector2.left;
            RaycastHit2D hit = Physics2D.Raycast(origin, cast, WorldGeneration.CHUNKSIZE * 2f, ground);
            // Hits within one unit of the world edge are rejected.
            if (!hit || Mathf.Abs(hit.point.x) >= world.halfWidth - 1 || Mathf.Abs(hit.point.y) >= world.halfHeight - 1) continue;

            Vector2 across = -cast;
            // Casts back from the hit toward the origin. If ground lies within 2 units, the
            // opening is too tight and the spot is skipped.
            if (Physics2D.Raycast(hit.point + across * 0.25f, across, 2f, ground)) continue;

            var instance = Object.Instantiate(prefab, hit.point, Quaternion.identity);
            var entity = instance.GetComponent<BuildingEntity>();
            if (entity != null)
            {
                // The seat block is half a unit past the hit point along the cast, which places it
                // inside the surface that was struck.
                entity.blockPlacedOn = world.WorldToBlockPos(hit.point + cast * 0.5f);
                // Blades that need ground listen to their chunk's update event, so CheckSeating
                // runs when that chunk changes.
                if (entity.requireGround && world.ChunkUpdated != null)
                {
                    var chunk = world.BlockToChunkPos(entity.blockPlacedOn);
                    world.ChunkUpdated[chunk.x, chunk.y]?.AddListener(entity.CheckSeating);
                }
                var body = instance.GetComponent<Rigidbody2D>();
                if (body != null) { body.bodyType = RigidbodyType2D.Static; entity.ignoreBodyOptimize = true; }
            }
            spawned++;
        }
    }

    /// <summary>
    /// Chooses a random map and then a random tile from it, which takes two rng draws. Returns 0
    /// when there are no maps.
    /// </summary>
    internal static ushort Pick(ushort[][] maps, System.Random rng)
    {
        if (maps == null || maps.Length == 0) return 0;
        var map = maps[rng.Next(maps.Length)];
        return map[rng.Next(map.Length)];
    }

    private static FastNoiseLite Noise(FastNoiseLite.NoiseType type, float frequency,
        FastNoiseLite.FractalType fractal, int octaves, System.Random rng)
    {
        // Takes exactly one rng draw for the seed. The gain set here is the default that callers
        // may override afterward.
        var n = new FastNoiseLite(rng.Next(int.MaxValue));
        n.SetNoiseType(type);
        n.SetFrequency(frequency);
        n.SetFractalType(fractal);
        n.SetFractalOctaves(octaves);
        n.SetFractalGain(0.5f);
        return n;
    }

    /// <summary>
    /// True when the previous layer was vanilla at FrozenDepth.
    /// </summary>
    private static bool FrozenEntrance => LayerRouting.Previous.Biome == LayerRouting.Biome.Vanilla
        && LayerRouting.Previous.Depth == LayerRouting.FrozenDepth;

    /// <summary>
    /// Scatters the previous layer's materials through the top rows of a layer
    /// reached from the toxic or frozen caverns, thinning out with depth.
    /// </summary>
    internal static void GenerateEntranceTransition(WorldGeneration world)
    {
        // Runs only on the Viscerae layer, and only when the layer is taller than the transition
        // band.
        if (!Viscerae.IsLayer(world) || world.height <= EntranceTransitionRows) return;

        bool frozen = FrozenEntrance;
        // A toxic entrance needs all three toxic tile sets. A frozen entrance needs none of them.
        if (!frozen && LayerRouting.Previous.Biome != LayerRouting.Biome.Toxic) return;
        if (!frozen && (!Viscerae.HasTilemaps(ToxicCaverns.slimeTiles)
            || !Viscerae.HasTilemaps(ToxicCaverns.toxicStoneTiles)
            || !Viscerae.HasTilemaps(ToxicCaverns.toxicSoilTiles)))
            return;

        // The band covers the top 154 rows. These noise seeds come from Unity's Random, not from
        // Generate's rng.
        int top = (int)world.height - EntranceTransitionRows;
        var noise = new FastNoiseLite(Random.Range(0, int.MaxValue));
        noise.SetNoiseType(FastNoiseLite.NoiseType.Perlin);
        noise.SetFrequency(0.02f);
        var materialNoise = new FastNoiseLite(Random.Range(0, int.MaxValue));
        materialNoise.SetNoiseType(FastNoiseLite.NoiseType.Cellular);
        materialNoise.SetFrequency(0.015f);

        for (int x = 0; x < world.width; x++)
        for (int y = top; y < world.height; y++)
        {
            var pos = new Vector2Int(x, y);
            if (world.GetBlock(pos) == 0) continue;

            // depth counts rows down from the top, so falloff rises from near 0 at the top to 1 at
            // the bottom of the band. Perlin noise scaled by 0.3 roughens the edge. Cells at 0.9
            // or more are left alone.
            int depth = (int)world.height - y;
            float falloff = Mathf.InverseLerp(0f, EntranceTransitionRows, depth);
            float localNoise = noise.GetNoise(x, y) * 0.3f;
            float value = Mathf.Clamp01(falloff + localNoise);
            if (value >= 0.9f) continue;

            // The replacement chance is 0.2 times (1 - value). For example, depth 31 with zero
            // noise gives value 0.2 and a chance of 0.16, while near the top the chance is close
            // to 0.2.
            float scatter = 0.2f * (1f - value);
            if (Random.value > scatter) continue;

            float matNoise = materialNoise.GetNoise(x, y);
            ushort tile;
            if (frozen)
            {
                // Frozen entrances pick one of two fixed tile ids, split by the material noise.
                tile = (ushort)(matNoise > -0.25f ? 27 : 26);
            }
            else if (matNoise < -0.2f) { var s = ToxicCaverns.slimeTiles; tile = s[Mathf.Abs(x * 7 + y * 13) % s.Length][0]; }
            else if (matNoise < 0.2f) { var s = ToxicCaverns.toxicSoilTiles; tile = s[Mathf.Abs(x * 9 + y * 11) % s.Length][0]; }
            else { var s = ToxicCaverns.toxicStoneTiles; tile = s[Mathf.Abs(x * 11 + y * 17) % s.Length][0]; }

            // Only blocks that were already solid are replaced, so open space and throat records
            // are unaffected.
            world.SetBlockNoUpdate(pos, tile);
        }
    }

    /// <summary>
    /// The previous biome's plants, loot and traps in the transition rows.
    /// </summary>
    internal static void PlaceEntranceTransitionEntities(WorldGeneration world)
    {
        if (!Viscerae.IsLayer(world) || world.height <= EntranceTransitionRows) return;
        // Uses the same entrance conditions as GenerateEntranceTransition, so entities appear only
        // where its materials could have been scattered.
        if (!FrozenEntrance && LayerRouting.Previous.Biome != LayerRouting.Biome.Toxic) return;

        // Converts the band from the row at height - 154 up to the row at height - 2 into a
        // world-space Y range for placement.
        float minY = world.BlockToWorldPos(new Vector2Int(0, (int)world.height - EntranceTransitionRows)).y;
        float maxY = world.BlockToWorldPos(new Vector2Int(0, (int)world.height - 2)).y;

        // A frozen entrance gets the frozen set of plants, loot and traps, and returns before the
        // toxic set.
        if (FrozenEntrance)
        {
            ToxicCaverns.DistributeInYRange(world, Resources.Load<GameObject>("glowplant"), 0.020f, 0.025f, 1.25f, true, minY, maxY);
            ToxicCaverns.DistributeInYRange(world, Resources.Load<GameObject>("heatfern"), 0.025f, 0.030f, 1.8f, true, minY, maxY);
            ToxicCaverns.DistributeInYRange(world, Resources.Load<GameObject>("frigiant"), 0.025f, 0.030f, 1.8f, true, minY, maxY);
            ToxicCaverns.DistributeInYRange(world, Resources.Load<GameObject>("leadbush"), 0.0125f, 0.015f, 0.6f, true, minY, maxY);
            ToxicCaverns.DistributeInYRange(world, Resources.Load<GameObject>("stoneplant"), 0.005f, 0.010f, 1.9f, true, minY, maxY);
            ToxicCaverns.DistributeInYRange(world, Resources.Load<GameObject>("spaceheater"), 0.020f * world.totalLootRarity, 0.0225f * world.totalLootRarity, 1.5f, false, minY, maxY);
            ToxicCaverns.DistributeInYRange(world, Resources.Load<GameObject>("icestalagmite"), 0.200f * world.totalTrapRarity, 0.250f * world.totalTrapRarity, 2.8f, true, minY, maxY);
            ToxicCaverns.DistributeInYRange(world, Resources.Load<GameObject>("snowstrider"), 0.0095f * world.totalTrapRarity, 0.011f * world.totalTrapRarity, 4.8f, false, minY, maxY);
            return;
        }

        // Toxic plants from the registry are placed only if their prefabs are registered.
        if (CUCoreLib.Registries.BuildingEntityRegistry.TryGetPrefab("toxicpinkbloom", out var pink))
            ToxicCaverns.DistributeInYRange(world, pink, 0.055f, 0.055f, 1f, true, minY, maxY);
        if (CUCoreLib.Registries.BuildingEntityRegistry.TryGetPrefab("slimebush", out var slime))
            ToxicCaverns.DistributeInYRange(world, slime, 0.065f, 0.065f, 0.5f, true, minY, maxY);
        if (CUCoreLib.Registries.BuildingEntityRegistry.TryGetPrefab("tonguebush", out var tongue))
            ToxicCaverns.DistributeInYRange(world, tongue, 0.040f, 0.040f, 0.8f, true, minY, maxY);
        if (CUCoreLib.Registries.BuildingEntityRegistry.TryGetPrefab("pulsecrystalnode", out var pulse))
            ToxicCaverns.DistributeInYRange(world, pulse, 0.0225f, 0.0375f, 0.25f, true, minY, maxY);

        var glowPlant = Resources.Load<GameObject>("glowplant");
        var glowShroom = Resources.Load<GameObject>("glowshroom");
        var hydreed = Resources.Load<GameObject>("hydreed");
        var foodBox = Resources.Load<GameObject>("foodbox");
        ToxicCaverns.DistributeInYRange(world, glowPlant, 0.090f, 0.110f, 1.25f, true, minY, maxY);
        ToxicCaverns.DistributeInYRange(world, glowShroom, 0.035f, 0.045f, 1f, true, minY, maxY);
        ToxicCaverns.DistributeInYRange(world, hydreed, 0.040f, 0.050f, 2.6f, true, minY, maxY);
        ToxicCaverns.DistributeInYRange(world, foodBox, 0.015f * world.totalLootRarity, 0.02f * world.totalLootRarity, 3f, true, minY, maxY);

        var gunmine = Resources.Load<GameObject>("gunmine");
        var spike = Resources.Load<GameObject>("spikestabber");
        var grabber = Resources.Load<GameObject>("grabberplant");
        var coil = Resources.Load<GameObject>("coil");
        var beartrap = Resources.Load<GameObject>("beartrap");
        var jumppad = Resources.Load<GameObject>("jumppad");
        var shadecrawler = Resources.Load<GameObject>("shadecrawler");
        var cavetick = Resources.Load<GameObject>("cavetick");
        var overgrown = Resources.Load<GameObject>("overgrowntick");
        // Trap densities scale with totalTrapRarity. Loot such as the food box scales with
        // totalLootRarity.
        float rarity = world.totalTrapRarity;
        ToxicCaverns.DistributeInYRange(world, gunmine, 0.006f * rarity, 0.008f * rarity, 0.4f, false, minY, maxY);
        ToxicCaverns.DistributeInYRange(world, spike, 0.020f * rarity, 0.025f * rarity, 0f, false, minY, maxY);
        ToxicCaverns.DistributeInYRange(world, grabber, 0.015f * rarity, 0.02f * rarity, 0f, false, minY, maxY);
        ToxicCaverns.DistributeInYRange(world, coil, 0.010f * rarity, 0.015f * rarity, 2f, false, minY, maxY);
        ToxicCaverns.DistributeInYRange(world, beartrap, 0.005f * rarity, 0.010f * rarity, 1f, false, minY, maxY);
        ToxicCaverns.DistributeInYRange(world, jumppad, 0.0125f * rarity, 0.0175f * rarity, 0f, false, minY, maxY);
        ToxicCaverns.DistributeInYRange(world, shadecrawler, 0.012f * rarity, 0.0135f * rarity, 2f, false, minY, maxY);
        ToxicCaverns.DistributeInYRange(world, cavetick, 0.036f * rarity, 0.047f * rarity, 0f, false, minY, maxY);
        ToxicCaverns.DistributeInYRange(world, overgrown, 0.004f * rarity, 0.0045f * rarity, 4.8f, false, minY, maxY);
    }

    /// <summary>
    /// Decorative background cells: a contour along the walls, plus spikes from
    /// the walls, drips from the ceilings and tendons spanning narrow gaps.
    /// </summary>
    private sealed class Backdrop
    {
        /// <summary>
        /// Feather divides the count of solid cells within radius 4, which is at most 81, so
        /// contour cells away from walls get a chance of at most about 0.62.
        /// </summary>
        private const float Feather = 130f;
        /// <summary>
        /// Each growth has a per-cell chance and minimum clearance. Tendons also need a gap between
        /// TendonMinGap and TendonMaxGap, exclusive.
        /// </summary>
        private const float SpikeChance = 0.035f;
        private const int SpikeMinRun = 7;
        private const float DripChance = 0.07f;
        private const int DripMinDrop = 10;
        private const float TendonChance = 0.08f;
        private const int TendonMinGap = 6;
        private const int TendonMaxGap = 26;

        private readonly WorldGeneration world;
        private readonly Tilemap tilemap;
        private readonly TileBase[] rock;
        private readonly TileBase[] charred;
        private readonly TileBase[] tumor;
        private readonly int width;
        private readonly int height;
        private readonly int halfWidth;
        private readonly int halfHeight;
        /// <summary>
        /// Marks cells already given a background tile, so later growths cannot repaint them.
        /// </summary>
        private readonly bool[] painted;

        internal int ContourCells;
        internal int GrownCells;

        internal Backdrop(WorldGeneration world, Tilemap tilemap, TileBase[] rock, TileBase[] charred, TileBase[] tumor)
        {
            this.world = world;
            this.tilemap = tilemap;
            this.rock = rock;
            this.charred = charred;
            this.tumor = tumor;
            width = (int)world.width;
            height = (int)world.height;
            halfWidth = (int)world.halfWidth;
            halfHeight = (int)world.halfHeight;
            painted = new bool[width * height];
            // Any empty group leaves the backdrop not Ready, and PaintBackground then does nothing
            // more.
            Ready = rock.Length != 0 && charred.Length != 0 && tumor.Length != 0;
        }

        internal bool Ready { get; }

        internal void Contour()
        {
            for (int x = 0; x < width; x++)
            for (int y = 0; y < height; y++)
            {
                if (Solid(x, y)) continue;

                // Counts solid cells in the 3x3 and 9x9 windows around the cell. A cell touching
                // solid is always painted. Otherwise the chance is nearby / Feather. For example,
                // 40 solid cells nearby gives about 0.31.
                int touching = CountSolid(x, y, 1);
                int nearby = CountSolid(x, y, 4);
                if (nearby == 0) continue;

                // The anchor is the cell to the right, so that block chooses the tile group.
                float chance = touching > 0 ? 1f : Mathf.Clamp01(nearby / Feather);
                if (StableNoise(x, y) <= chance)
                    Put(x, y, x + 1, y, true);
            }
        }

        internal void WallSpikes()
        {
            for (int x = 1; x < width - 1; x++)
            for (int y = 2; y < height - 2; y++)
            {
                if (!Solid(x, y)) continue;

                // Tries the right side first and then the left, each with its own salted roll. A
                // spike also needs at least SpikeMinRun open cells ahead.
                int dir = Face(x, y, 11, SpikeChance);
                // After a spike, the scan skips ahead in y so spikes do not stack on neighbouring
                // rows.
                if (dir != 0 && OpenRun(x + dir, y, dir, 0, SpikeMinRun) >= SpikeMinRun)
                    y += GrowSpike(x, y, dir);
            }
        }

        internal void CeilingDrips()
        {
            for (int x = 1; x < width - 1; x++)
            for (int y = height - 3; y > 2; y--)
            {
                // A drip needs an open cell under a solid block and DripMinDrop open cells below
                // it. After a drip, the scan moves down past it.
                if (!Solid(x, y) && Solid(x, y + 1)
                    && OpenRun(x, y - 1, 0, -1, DripMinDrop) >= DripMinDrop
                    && Roll(x, y, 41, DripChance))
                    y -= GrowDrip(x, y);
            }
        }

        internal void Tendons()
        {
            for (int x = 1; x < width - 2; x++)
            for (int y = 1; y < height - 2; y++)
            {
                if (!Solid(x, y) || Solid(x + 1, y)) continue;

                // Counts open cells to the right, up to TendonMaxGap. A tendon needs solid at x +
                // gap + 1, so a run that ends at the world edge or hits the limit is rejected.
                int gap = OpenRun(x + 1, y, 1, 0, TendonMaxGap);
                if (gap >= TendonMinGap && gap < TendonMaxGap && Solid(x + gap + 1, y)
                    && Roll(x, y, 97, TendonChance))
                    y += GrowTendon(x, y, gap);
            }
        }

        private int GrowSpike(int x, int y, int dir)
        {
            // Length is 7 to 15 and thickness 1 or 2. Slope is one of -0.48, -0.24, 0, 0.24 or
            // 0.48 rows per step.
            int length = 7 + StableIndex(x * 7, y * 3, 9);
            int thickness = 1 + StableIndex(x * 5, y * 11, 2);
            float slope = (StableIndex(x * 13, y * 17, 5) - 2) * 0.24f;
            int prevY = y;

            for (int step = 1; step <= length; step++)
            {
                int rowY = y + Mathf.RoundToInt(slope * step);
                if (Blocked(x + dir * step, rowY)) break;

                // The half-height tapers toward the tip. With thickness 2 and length 9, step 1
                // gives 2, step 5 gives 1 and step 8 gives 0. Each step fills from the previous
                // row to the current one, so a sloped spike stays connected.
                int half = Mathf.Max(0, Mathf.RoundToInt(thickness * (1f - step / (length + 1f))));
                for (int cy = Mathf.Min(prevY, rowY) - half; cy <= Mathf.Max(prevY, rowY) + half; cy++)
                    Put(x + dir * step, cy, x, y, false);
                prevY = rowY;
            }
            // Rows for WallSpikes to skip after this spike.
            return thickness * 2 + 3;
        }

        private int GrowDrip(int x, int y)
        {
            // Length is 8 to 22, sway 0 to 2 cells and thickness 1 or 2. The phase comes from the
            // position, so the same ceiling cell always gives the same drip.
            int length = 8 + StableIndex(x * 3, y * 5, 15);
            int sway = StableIndex(x * 19, y * 29, 3);
            float phase = StableNoise(x * 7, y * 13) * (2f * Mathf.PI);
            int thickness = 1 + StableIndex(x * 37, y * 41, 2);
            int lastX = x, lastY = y;

            for (int step = 0; step <= length; step++)
            {
                // Subtracting sin(phase) keeps step 0 in the starting column.
                int cx = x + Mathf.RoundToInt((Mathf.Sin(step * 0.42f + phase) - Mathf.Sin(phase)) * sway);
                int cy = y - step;
                // Step 0 is not checked because the caller already found it open. The drip stops
                // at the first blocked cell below.
                if (step > 0 && Blocked(cx, cy)) break;

                // Tapers over three quarters of the length, so the drip narrows faster than a
                // spike.
                int half = Mathf.Max(0, Mathf.RoundToInt(thickness * (1f - step / (length * 0.75f + 1f))));
                for (int px = Mathf.Min(lastX, cx) - half; px <= Mathf.Max(lastX, cx) + half; px++)
                    Put(px, cy, x, y + 1, false);
                lastX = cx;
                lastY = cy;
            }

            // Adds a single tip cell below the last row if that cell is open.
            if (!Blocked(lastX, lastY - 1))
                Put(lastX, lastY - 1, x, y + 1, false);
            return length + 4;
        }

        private int GrowTendon(int x, int y, int gap)
        {
            // Sag is 1 to 3 cells at mid-span and follows a half sine. Fringe is 0 or 1 and adds a
            // cell just below each column.
            int sag = 1 + StableIndex(x * 101, y * 103, 3);
            int fringe = StableIndex(x * 107, y * 109, 2);
            int prevY = y;

            for (int step = 1; step < gap; step++)
            {
                int drop = Mathf.RoundToInt(sag * Mathf.Sin((float)step / gap * Mathf.PI));
                int rowY = y - drop;
                for (int cy = Mathf.Min(prevY, rowY); cy <= Mathf.Max(prevY, rowY); cy++)
                    Put(x + step, cy, x, y, false);
                if (fringe > 0)
                    Put(x + step, rowY - 1, x, y, false);
                prevY = rowY;
            }

            // The loop stops at gap - 1, so the cell next to the far wall is painted here and
            // anchored to that wall. The near-wall cell is already painted, so repeating it has no
            // effect.
            Put(x + 1, y, x, y, false);
            Put(x + gap, y, x + gap + 1, y, false);
            return sag + fringe + 4;
        }

        /// <summary>
        /// Refuses cells that are out of range, solid or already painted. Tilemap coordinates are
        /// shifted by half the world size. The tile is chosen by a position hash, so the result is
        /// the same on every run.
        /// </summary>
        private bool Put(int x, int y, int anchorX, int anchorY, bool fromContour)
        {
            if (x < 0 || y < 0 || x >= width || y >= height) return false;

            int i = y * width + x;
            if (painted[i] || Solid(x, y)) return false;

            var tiles = Group(anchorX, anchorY);
            tilemap.SetTile(new Vector3Int(x - halfWidth, y - halfHeight, 0), tiles[StableIndex(x, y, tiles.Length)]);
            painted[i] = true;
            if (fromContour) ContourCells++;
            else GrownCells++;
            return true;
        }

        /// <summary>
        /// Bloodsand or bloodrock anchors select the charred group, tumor anchors the tumor group,
        /// and any other block, including air, the rock group.
        /// </summary>
        private TileBase[] Group(int x, int y)
        {
            ushort block = Block(x, y);
            if (Viscerae.Contains(Viscerae.bloodsandTiles, block) || Viscerae.Contains(Viscerae.bloodrockTiles, block))
                return charred;
            if (!Viscerae.Contains(Viscerae.tumorTiles, block))
                return rock;
            return tumor;
        }

        private int Face(int x, int y, int salt, float chance)
        {
            if (!Blocked(x + 1, y) && Roll(x, y, salt, chance)) return 1;
            if (!Blocked(x - 1, y) && Roll(x, y, salt + 1, chance)) return -1;
            return 0;
        }

        /// <summary>
        /// Counts unblocked cells from the start, stepping by (dx, dy), up to limit. The start cell
        /// is included.
        /// </summary>
        private int OpenRun(int x, int y, int dx, int dy, int limit)
        {
            int run = 0;
            while (run < limit && !Blocked(x + dx * run, y + dy * run)) run++;
            return run;
        }

        /// <summary>
        /// Scans a window of (2 * radius + 1)² cells, centre included.
        /// </summary>
        private int CountSolid(int x, int y, int radius)
        {
            int count = 0;
            for (int ox = -radius; ox <= radius; ox++)
            for (int oy = -radius; oy <= radius; oy++)
                if (Solid(x + ox, y + oy)) count++;
            return count;
        }

        /// <summary>
        /// The salt decorrelates rolls that use the same cell for different purposes.
        /// </summary>
        private static bool Roll(int x, int y, int salt, float chance) =>
            StableNoise(x * 31 + salt, y * 17 - salt) < chance;

        private bool Solid(int x, int y) => Block(x, y) != 0;

        /// <summary>
        /// Unlike Solid, which treats outside cells as air, Blocked treats outside the world as
        /// wall. Growths therefore stop at the edge.
        /// </summary>
        private bool Blocked(int x, int y) => x < 0 || y < 0 || x >= width || y >= height || Solid(x, y);

        private ushort Block(int x, int y)
        {
            if (x < 0 || y < 0 || x >= width || y >= height) return 0;
            return world.GetBlock(new Vector2Int(x, y));
        }
    }
}
