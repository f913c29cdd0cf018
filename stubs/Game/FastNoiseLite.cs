// Stand-in for the game's bundled 2D noise class: seeded value, Perlin, simplex-style and cellular noise with
// FBm / ridged / ping-pong fractals, written from what the plug-in calls. Domain warp settings are stored only.
using System;

public class FastNoiseLite
{
    public enum NoiseType { OpenSimplex2, OpenSimplex2S, Cellular, Perlin, Value }
    public enum FractalType { None, FBm, Ridged, PingPong }
    public enum DomainWarpType { OpenSimplex2, BasicGrid }
    public enum CellularDistanceFunction { Euclidean, EuclideanSq, Manhattan }

    int seed;
    /// <summary>
    /// Lacunarity and ping-pong strength have no setter in this stub, so they always stay at 2,
    /// whereas the library lets them be changed with SetFractalLacunarity and
    /// SetFractalPingPongStrength.
    /// </summary>
    float frequency = 0.01f, gain = 0.5f, lacunarity = 2f, weightedStrength, pingPongStrength = 2f, warpAmp = 1f;
    int octaves = 3;
    NoiseType noiseType = NoiseType.OpenSimplex2;
    FractalType fractalType = FractalType.None;
    /// <summary>
    /// Cellular noise defaults to Euclidean distance in this stub, while the library's default is
    /// EuclideanSq.
    /// </summary>
    CellularDistanceFunction distance = CellularDistanceFunction.Euclidean;
    DomainWarpType warpType = DomainWarpType.OpenSimplex2;

    public FastNoiseLite(int seed = 1337) { this.seed = seed; }

    public void SetFrequency(float value) => frequency = value;
    public void SetNoiseType(NoiseType value) => noiseType = value;
    public void SetFractalType(FractalType value) => fractalType = value;
    public void SetFractalOctaves(int value) => octaves = Math.Max(1, value);
    public void SetFractalGain(float value) => gain = value;
    public void SetFractalWeightedStrength(float value) => weightedStrength = value;
    public void SetCellularDistanceFunction(CellularDistanceFunction value) => distance = value;
    public void SetDomainWarpType(DomainWarpType value) => warpType = value;
    public void SetDomainWarpAmp(float value) => warpAmp = value;

    // Roughly in [-1, 1].
    public float GetNoise(float x, float y)
    {
        x *= frequency; y *= frequency;
        if (fractalType == FractalType.None) return Single(seed, x, y);
        float sum = 0f, amp = 1f, total = 0f;
        for (int i = 0; i < octaves; i++)
        {
            float n = Single(seed + i, x, y), v;
            if (fractalType == FractalType.Ridged) v = 1f - 2f * Math.Abs(n);
            else if (fractalType == FractalType.PingPong)
            {
                float t = (n + 1f) * pingPongStrength;
                t -= 2f * (float)Math.Floor(t * 0.5f);
                v = (t < 1f ? t : 2f - t) * 2f - 1f;
            }
            else v = n;
            sum += v * amp; total += amp;
            amp *= 1f + weightedStrength * ((Math.Min(v, 1f) + 1f) * 0.5f - 1f);
            amp *= gain;
            x *= lacunarity; y *= lacunarity;
        }
        return total > 0f ? sum / total : 0f;
    }

    float Single(int s, float x, float y)
    {
        switch (noiseType)
        {
            case NoiseType.Value: return ValueNoise(s, x, y);
            case NoiseType.Perlin: return Perlin(s, x, y);
            case NoiseType.Cellular: return Cellular(s, x, y);
            case NoiseType.OpenSimplex2S: return Simplex(s, x, y, 2f / 3f, 16f);
            default: return Simplex(s, x, y, 0.5f, 90f);
        }
    }

    /// <summary>
    /// This hash, and the noise built on it, differ from the library's own prime-based hashing, so
    /// a given seed and point give different values here than in the library.
    /// </summary>
    static int Hash(int s, int x, int y, int k = 0)
    {
        unchecked
        {
            uint h = (uint)s * 0x9E3779B1u ^ (uint)x * 0x85EBCA77u ^ (uint)y * 0xC2B2AE3Du ^ (uint)k * 0x27D4EB2Fu;
            h ^= h >> 15; h *= 0x2C1B3C6Du; h ^= h >> 12; h *= 0x297A2D39u; h ^= h >> 15;
            return (int)(h & 0x7FFFFFFF);
        }
    }

    static float Unit(int s, int x, int y, int k = 0) => Hash(s, x, y, k) / (float)int.MaxValue;

    static float Fade(float t) => t * t * (3f - 2f * t);

    static float Lerp(float a, float b, float t) => a + (b - a) * t;

    static float ValueNoise(int s, float x, float y)
    {
        int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
        float fx = Fade(x - x0), fy = Fade(y - y0);
        float a = Lerp(Unit(s, x0, y0), Unit(s, x0 + 1, y0), fx);
        float b = Lerp(Unit(s, x0, y0 + 1), Unit(s, x0 + 1, y0 + 1), fx);
        return Lerp(a, b, fy) * 2f - 1f;
    }

    static float Gradient(int s, int cx, int cy, float dx, float dy)
    {
        double angle = Unit(s, cx, cy, 7) * Math.PI * 2.0;
        return (float)(Math.Cos(angle) * dx + Math.Sin(angle) * dy);
    }

    static float Perlin(int s, float x, float y)
    {
        int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
        float dx = x - x0, dy = y - y0, fx = Fade(dx), fy = Fade(dy);
        float a = Lerp(Gradient(s, x0, y0, dx, dy), Gradient(s, x0 + 1, y0, dx - 1f, dy), fx);
        float b = Lerp(Gradient(s, x0, y0 + 1, dx, dy - 1f), Gradient(s, x0 + 1, y0 + 1, dx - 1f, dy - 1f), fx);
        return Clamp(Lerp(a, b, fy) * 1.414f);
    }

    // Triangular-lattice gradient noise; radius2 sets the kernel size, scale brings the sum to about [-1, 1].
    static float Simplex(int s, float x, float y, float radius2, float scale)
    {
        const float Skew = 0.36602540f, Unskew = 0.21132487f;
        float t = (x + y) * Skew;
        int i = (int)Math.Floor(x + t), j = (int)Math.Floor(y + t);
        float sum = 0f;
        for (int ci = i - 1; ci <= i + 2; ci++)
            for (int cj = j - 1; cj <= j + 2; cj++)
            {
                float u = (ci + cj) * Unskew;
                float dx = x - (ci - u), dy = y - (cj - u);
                float f = radius2 - dx * dx - dy * dy;
                if (f <= 0f) continue;
                f *= f;
                sum += f * f * Gradient(s, ci, cj, dx, dy);
            }
        return Clamp(sum * scale);
    }

    float Cellular(int s, float x, float y)
    {
        int cx = (int)Math.Round(x), cy = (int)Math.Round(y);
        float best = float.MaxValue;
        for (int i = cx - 1; i <= cx + 1; i++)
            for (int j = cy - 1; j <= cy + 1; j++)
            {
                float dx = i + (Unit(s, i, j, 1) - 0.5f) * 0.9f - x, dy = j + (Unit(s, i, j, 2) - 0.5f) * 0.9f - y;
                float d = distance == CellularDistanceFunction.Manhattan ? Math.Abs(dx) + Math.Abs(dy)
                    : distance == CellularDistanceFunction.EuclideanSq ? dx * dx + dy * dy
                    : (float)Math.Sqrt(dx * dx + dy * dy);
                if (d < best) best = d;
            }
        return Clamp(best * 2f - 1f);
    }

    static float Clamp(float v) => v < -1f ? -1f : v > 1f ? 1f : v;
}
