/*
 * Stand-in for the game's world generator: a plain vanilla world made from smooth noise. The base
 * height (x200 = metres, water line 0.15) forms continents that fall to the sea past the world
 * radius (10000 m), with the centre squeezed flat within m_minMountainDistance. Biomes come from
 * height, distance and noise; the Ashlands lie past a wobbled circle in the south, the Deep North
 * past one in the north. Rivers join lakes, streams run down from high ground, and the river
 * weight carves them into the biome heights. Every distance constant is written as a literal where
 * it is used, since the plugin finds and replaces those literals.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class Heightmap
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512
    }
}

public struct Vector2i : IEquatable<Vector2i>
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public bool Equals(Vector2i o) => x == o.x && y == o.y;
    public override bool Equals(object o) => o is Vector2i v && Equals(v);
    public override int GetHashCode() => x * 73856093 ^ y * 19349663;
}

public static class Utils
{
    public static float LengthXZ(Vector3 v) => Mathf.Sqrt(v.x * v.x + v.z * v.z);
    public static float Length(float x, float y) => Mathf.Sqrt(x * x + y * y);
}

public static class DUtils
{
    /// <summary>Fractal sum of gradient noise over the x and z of a point, about 0..2.</summary>
    public static float Fbm(Vector3 p, int octaves, float lacunarity, float gain)
    {
        float sum = 0f, amplitude = 1f, x = p.x, z = p.z;
        for (int i = 0; i < octaves; i++)
        {
            sum += Mathf.PerlinNoise(x, z) * amplitude;
            amplitude *= gain;
            x *= lacunarity;
            z *= lacunarity;
        }
        return sum;
    }
}

/// <summary>Cellular noise: the distance to the nearest of one hashed feature point per unit cell.</summary>
public class FastNoise
{
    public enum NoiseType { Cellular }
    public enum CellularDistanceFunction { Euclidean }
    public enum CellularReturnType { Distance }

    private int m_seed;
    private int m_octaves = 1;

    public FastNoise(int seed = 1337) { m_seed = seed; }
    public void SetSeed(int seed) => m_seed = seed;
    /// <summary>
    /// These three setters ignore their argument, and this stub always computes a cellular
    /// Euclidean distance. The FastNoise library would switch noise type, distance function and
    /// return type here.
    /// </summary>
    public void SetNoiseType(NoiseType type) { }
    public void SetCellularDistanceFunction(CellularDistanceFunction f) { }
    public void SetCellularReturnType(CellularReturnType t) { }
    public void SetFractalOctaves(int octaves) => m_octaves = Math.Max(1, octaves);

    /// <summary>
    /// Unlike the library, coordinates are not scaled by a frequency, and octaves are summed even
    /// for cellular noise. Each octave halves its weight and doubles the scale. Dividing by the
    /// summed weights keeps the result in one cell distance's range. With the 2 octaves
    /// WorldGenerator sets, the result is (Cell(x,y) + 0.5·Cell(2x,2y)) / 1.5.
    /// </summary>
    public float GetNoise(float x, float y)
    {
        float sum = 0f, amplitude = 1f, total = 0f;
        for (int o = 0; o < m_octaves; o++)
        {
            sum += Cell(x, y) * amplitude;
            total += amplitude;
            amplitude *= 0.5f;
            x *= 2f;
            y *= 2f;
        }
        return sum / total;
    }

    /// <summary>
    /// Feature points come from a hash of the cell and seed, so distances differ from the library's
    /// cellular noise for the same seed and coordinates.
    /// </summary>
    private float Cell(float x, float y)
    {
        int cx = (int)Math.Floor(x), cy = (int)Math.Floor(y);
        float best = float.MaxValue;
        for (int i = -1; i <= 1; i++)
            for (int j = -1; j <= 1; j++)
            {
                uint h = (uint)((cx + i) * 1619 + (cy + j) * 31337 + m_seed * 6971);
                h = (h ^ (h >> 15)) * 2246822519u;
                h ^= h >> 13;
                float fx = cx + i + (h & 0xFFFF) / 65535f, fy = cy + j + (h >> 16) / 65535f;
                best = Math.Min(best, (fx - x) * (fx - x) + (fy - y) * (fy - y));
            }
        return Mathf.Sqrt(best);
    }
}

public class WorldGenerator
{
    public class River
    {
        public Vector2 p0, p1, center;
        public float widthMin, widthMax;
    }

    private struct RiverPoint
    {
        public Vector2 p;
        public float w;
        public RiverPoint(Vector2 p, float w) { this.p = p; this.w = w; }
    }

    private const float RiverGridSize = 256f;

    public static float ashlandsMinDistance = 12000f;
    public static float ashlandsYOffset = -4000f;

    private static WorldGenerator m_instance;
    private static FastNoise m_noiseGen;

    public World m_world;
    private int m_version;
    private float m_offset0, m_offset1, m_offset2, m_offset3, m_offset4;
    private int m_riverSeed, m_streamSeed;
    private float m_minMountainDistance = 1000f;
    private float maxMarshDistance = 6000f;
    private float minDarklandNoise = 0.4f;
    private List<Vector2> m_lakePoints = new List<Vector2>();
    private List<River> m_rivers = new List<River>();
    private List<River> m_streams = new List<River>();
    private Dictionary<Vector2i, List<RiverPoint>> m_riverPoints = new Dictionary<Vector2i, List<RiverPoint>>();
    private Vector2i m_cachedRiverGrid = new Vector2i(-999999, -999999);
    private RiverPoint[] m_cachedRiverPoints;

    public static WorldGenerator instance => m_instance;

    public WorldGenerator(World world)
    {
        m_world = world;
        m_version = world.m_worldGenVersion;
        // The seed's draws: four offsets, the river and stream seeds, one more offset.
        UnityEngine.Random.InitState(world.m_seed);
        m_offset0 = UnityEngine.Random.Range(-10000, 10000);
        m_offset1 = UnityEngine.Random.Range(-10000, 10000);
        m_offset2 = UnityEngine.Random.Range(-10000, 10000);
        m_offset3 = UnityEngine.Random.Range(-10000, 10000);
        m_riverSeed = UnityEngine.Random.Range(int.MinValue, int.MaxValue);
        m_streamSeed = UnityEngine.Random.Range(int.MinValue, int.MaxValue);
        m_offset4 = UnityEngine.Random.Range(-10000, 10000);
        if (m_noiseGen == null)
        {
            m_noiseGen = new FastNoise(world.m_seed);
            m_noiseGen.SetNoiseType(FastNoise.NoiseType.Cellular);
            m_noiseGen.SetCellularDistanceFunction(FastNoise.CellularDistanceFunction.Euclidean);
            m_noiseGen.SetCellularReturnType(FastNoise.CellularReturnType.Distance);
            m_noiseGen.SetFractalOctaves(2);
            m_noiseGen.SetSeed(0);
        }
        if (!world.m_menu)
        {
            m_lakePoints = FindLakes();
            m_rivers = PlaceRivers();
            m_streams = PlaceStreams();
            foreach (var river in m_rivers) AddRiverPoints(river);
            foreach (var stream in m_streams) AddRiverPoints(stream);
        }
    }

    public static void Initialize(World world)
    {
        m_instance = new WorldGenerator(world);
    }

    public static void Deitialize()
    {
        m_instance = null;
    }

    public int GetSeed() => m_world.m_seed;

    // ------------------------------------------------------------------ heights

    public float GetBaseHeight(float wx, float wy, bool menuTerrain)
    {
        float x = wx + 100000f + m_offset0;
        float y = wy + 100000f + m_offset1;
        if (menuTerrain)
            return 0.2f + Mathf.PerlinNoise(x * 0.002f, y * 0.002f) * 0.1f;
        float h = Mathf.PerlinNoise(x * 0.0007f, y * 0.0007f) * 0.9f
                  + Mathf.PerlinNoise(x * 0.003f, y * 0.003f) * 0.3f
                  + Mathf.PerlinNoise(x * 0.012f, y * 0.012f) * 0.06f
                  - 0.5f;
        float dist = Utils.Length(wx, wy);
        // The spawn area: tall ground is squeezed towards the centre.
        if (dist < m_minMountainDistance && h > 0.28f)
            h = 0.28f + (h - 0.28f) * (dist / m_minMountainDistance);
        float radius = 10000f;
        if (dist > radius)
            h = Mathf.Lerp(h, -0.2f, (dist - radius) / (10500f - radius));
        if (dist > 10490f)
            h = Math.Min(h, -0.2f);
        return h;
    }

    public float GetEdgeHeight(float wx, float wy)
    {
        float dist = Utils.Length(wx, wy);
        float drop = 10490f, end = 10500f;
        if (dist > drop)
            return Mathf.Lerp(-2f, -400f, (dist - drop) / (end - drop));
        float radius = 10000f, slope = 10100f;
        return -2f * Mathf.Clamp01((dist - radius) / (slope - radius));
    }

    public float GetHeight(float wx, float wy)
    {
        Heightmap.Biome biome = GetBiome(wx, wy);
        return GetBiomeHeight(biome, wx, wy, out _);
    }

    public float GetBiomeHeight(Heightmap.Biome biome, float wx, float wy, out Color mask, bool preGeneration = false, bool carveRivers = true)
    {
        mask = new Color(0f, 0f, 0f, 0f);
        float baseHeight = GetBaseHeight(wx, wy, false);
        float h = baseHeight * 200f;
        float x = wx + m_offset3, y = wy + m_offset3;
        switch (biome)
        {
            case Heightmap.Biome.Ocean:
                h += GetEdgeHeight(wx, wy);
                break;
            case Heightmap.Biome.Meadows:
                h += (Mathf.PerlinNoise(x * 0.01f, y * 0.01f) - 0.5f) * 6f;
                mask.a = 1f;
                break;
            case Heightmap.Biome.BlackForest:
                h += (Mathf.PerlinNoise(x * 0.01f, y * 0.01f) - 0.5f) * 14f;
                break;
            case Heightmap.Biome.Swamp:
                // Marsh sits at the water line whatever the base height.
                h = 29f + (Mathf.PerlinNoise(x * 0.02f, y * 0.02f) - 0.5f) * 6f;
                mask.r = 1f;
                break;
            case Heightmap.Biome.Plains:
                h = 30f + (h - 30f) * 0.6f + (Mathf.PerlinNoise(x * 0.005f, y * 0.005f) - 0.5f) * 8f;
                mask.a = 0.5f;
                break;
            case Heightmap.Biome.Mountain:
                h += Math.Abs(Mathf.PerlinNoise(x * 0.004f, y * 0.004f) - 0.5f) * 80f;
                mask.g = 1f;
                break;
            case Heightmap.Biome.Mistlands:
                h += (1f - m_noiseGen.GetNoise(x * 0.01f, y * 0.01f)) * 30f;
                break;
            case Heightmap.Biome.DeepNorth:
                h += (Mathf.PerlinNoise(x * 0.006f, y * 0.006f) - 0.5f) * 10f;
                mask.g = 1f;
                break;
            case Heightmap.Biome.AshLands:
                h = GetAshlandsHeight(wx, wy, out mask);
                break;
        }
        if (biome != Heightmap.Biome.AshLands) h = CreateAshlandsGap(wx, wy, h);
        if (biome != Heightmap.Biome.DeepNorth) h = CreateDeepNorthGap(wx, wy, h);
        if (carveRivers && !preGeneration && biome != Heightmap.Biome.Ocean)
        {
            GetRiverWeight(wx, wy, out float weight, out _);
            h = Mathf.Lerp(h, Math.Min(h, 22f), weight);
        }
        // Past the water edge there is no ground at all.
        if (Utils.Length(wx, wy) > 10500f)
            h = Math.Min(h, -100f);
        return h;
    }

    // ------------------------------------------------------------------ biomes

    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = 0.02f, bool waterAlwaysOcean = false)
    {
        float baseHeight = GetBaseHeight(wx, wy, false);
        if (m_world.m_menu)
            return baseHeight > 0.4f ? Heightmap.Biome.Mountain : Heightmap.Biome.Meadows;
        if (waterAlwaysOcean && GetHeight(wx, wy) <= oceanLevel)
            return Heightmap.Biome.Ocean;
        if (IsAshlands(wx, wy))
            return Heightmap.Biome.AshLands;
        if (!waterAlwaysOcean && baseHeight <= oceanLevel)
            return Heightmap.Biome.Ocean;
        if (IsDeepnorth(wx, wy))
            return baseHeight > 0.4f ? Heightmap.Biome.Mountain : Heightmap.Biome.DeepNorth;
        if (baseHeight > 0.4f)
            return Heightmap.Biome.Mountain;
        float dist = Utils.Length(wx, wy);
        float marsh = Mathf.PerlinNoise((m_offset0 + wx) * 0.001f, (m_offset0 + wy) * 0.001f);
        if (marsh > 0.6f && dist > 2000f && dist < maxMarshDistance && baseHeight > 0.05f && baseHeight < 0.25f)
            return Heightmap.Biome.Swamp;
        float dark = Mathf.PerlinNoise((m_offset4 + wx) * 0.001f, (m_offset4 + wy) * 0.001f);
        if (dark > minDarklandNoise && dist > 6000f + dark * 2000f)
            return Heightmap.Biome.Mistlands;
        float plains = Mathf.PerlinNoise((m_offset1 + wx) * 0.001f, (m_offset1 + wy) * 0.001f);
        if (plains > 0.4f && dist > 3000f + plains * 2000f)
            return Heightmap.Biome.Plains;
        float forest = Mathf.PerlinNoise((m_offset2 + wx) * 0.001f, (m_offset2 + wy) * 0.001f);
        if (forest > 0.4f && dist > 600f + forest * 1000f || dist > 5000f)
            return Heightmap.Biome.BlackForest;
        return Heightmap.Biome.Meadows;
    }

    // ------------------------------------------------------------------ poles

    private static float WorldAngle(float wx, float wy) => Mathf.Sin(Mathf.Atan2(wx, wy) * 20f);

    public static bool IsAshlands(float x, float y)
    {
        double angle = WorldAngle(x, y) * 100f;
        return Utils.Length(x, y + ashlandsYOffset) > ashlandsMinDistance + angle;
    }

    public static bool IsDeepnorth(float x, float y)
    {
        float angle = WorldAngle(x, y) * 100f;
        return Utils.Length(x, y + 4000f) > 12000f + angle;
    }

    public static float GetAshlandsOceanGradient(float x, float y)
    {
        float angle = WorldAngle(x, y) * 100f;
        return (Utils.Length(x, y + ashlandsYOffset) - (ashlandsMinDistance + angle)) / 300f;
    }

    public static float CreateAshlandsGap(float wx, float wy, float height)
    {
        float angle = WorldAngle(wx, wy) * 100f;
        float inside = ashlandsMinDistance + angle - Utils.Length(wx, wy + ashlandsYOffset);
        return Gap(height, inside, 400f);
    }

    public static float CreateDeepNorthGap(float wx, float wy, float height)
    {
        float angle = WorldAngle(wx, wy) * 100f;
        float inside = 12000f + angle - Utils.Length(wx, wy + 4000f);
        return Gap(height, inside, 400f);
    }

    /// <summary>Lowers the ground to sea towards a pole border, over the gap's width inside it.</summary>
    private static float Gap(float height, float inside, float gap)
    {
        if (inside < 0f || inside > gap) return height;
        return Mathf.Lerp(Math.Min(height, 10f), height, inside / gap);
    }

    public static float DeepNorthWaveFade(float wx, float wy)
    {
        float angle = WorldAngle(wx, wy) * 100f;
        return Mathf.Clamp01((Utils.Length(wx, wy + 4000f) - (12000f + angle)) / 200f);
    }

    private float GetAshlandsHeight(float wx, float wy, out Color mask)
    {
        float angle = WorldAngle(wx, wy) * 100f;
        float into = Utils.Length(wx, wy + ashlandsYOffset) - (ashlandsMinDistance + angle);
        // A rim ridge along the border, fading out towards the east and west ends and the world edge.
        float rim = Mathf.Clamp01(1f - Math.Abs(into - 500f) / 1000f);
        float xFade = Mathf.Clamp01(1f - Math.Abs(wx) / 7500f);
        float edgeFade = Mathf.Clamp01((10150f - Utils.Length(wx, wy)) / 600f);
        float lava = Mathf.Clamp01(Mathf.PerlinNoise((wx + m_offset2) * 0.01f, (wy + m_offset2) * 0.01f) * 2f - 1f);
        mask = new Color(0f, 0f, 0f, lava);
        return (GetBaseHeight(wx, wy, false) * 200f * 0.3f + 35f + rim * xFade * 60f - lava * 4f) * edgeFade
               + (1f - edgeFade) * -10f;
    }

    // ------------------------------------------------------------------ lakes, rivers, streams

    public List<Vector2> FindLakes()
    {
        var lakes = new List<Vector2>();
        var rng = new System.Random(m_riverSeed);
        for (int i = 0; i < 1500; i++)
        {
            float x = Mathf.Lerp(-10000f, 10000f, (float)rng.NextDouble());
            float y = Mathf.Lerp(-10000f, 10000f, (float)rng.NextDouble());
            if (GetBaseHeight(x, y, false) > 0.05f) continue;
            bool near = false;
            foreach (var other in lakes)
                if ((other - new Vector2(x, y)).magnitude < 800f) { near = true; break; }
            if (!near) lakes.Add(new Vector2(x, y));
        }
        return lakes;
    }

    public List<River> PlaceRivers()
    {
        var rivers = new List<River>();
        var rng = new System.Random(m_riverSeed);
        float minLength = 2000f, maxLength = 5000f;
        var used = new HashSet<int>();
        for (int i = 0; i < m_lakePoints.Count; i++)
        {
            if (used.Contains(i)) continue;
            for (int j = i + 1; j < m_lakePoints.Count; j++)
            {
                if (used.Contains(j)) continue;
                Vector2 a = m_lakePoints[i], b = m_lakePoints[j];
                float length = (b - a).magnitude;
                if (length < minLength || length > maxLength || !OverLand(a, b)) continue;
                var centre = (a + b) * 0.5f + new Vector2((float)rng.NextDouble() - 0.5f, (float)rng.NextDouble() - 0.5f) * (length * 0.3f);
                float width = 60f + (float)rng.NextDouble() * 40f;
                rivers.Add(new River { p0 = a, p1 = b, center = centre, widthMin = width * 0.6f, widthMax = width });
                used.Add(i);
                used.Add(j);
                break;
            }
        }
        return rivers;
    }

    private bool OverLand(Vector2 a, Vector2 b)
    {
        int land = 0;
        for (int k = 1; k < 10; k++)
        {
            var p = a + (b - a) * (k / 10f);
            if (GetBaseHeight(p.x, p.y, false) > 0.16f) land++;
        }
        return land >= 6;
    }

    public List<River> PlaceStreams()
    {
        var streams = new List<River>();
        var rng = new System.Random(m_streamSeed);
        for (int i = 0; i < 300; i++)
        {
            if (!FindStreamStartPoint(rng, 0.26f, 0.38f, out Vector2 start)) continue;
            double angle = rng.NextDouble() * Math.PI * 2.0;
            float length = 300f + (float)rng.NextDouble() * 500f;
            var end = start + new Vector2((float)Math.Cos(angle), (float)Math.Sin(angle)) * length;
            if (GetBaseHeight(end.x, end.y, false) > 0.2f) continue;
            streams.Add(new River { p0 = start, p1 = end, center = (start + end) * 0.5f, widthMin = 12f, widthMax = 20f });
        }
        return streams;
    }

    public bool FindStreamStartPoint(System.Random rng, float minHeight, float maxHeight, out Vector2 p)
    {
        for (int i = 0; i < 20; i++)
        {
            float x = Mathf.Lerp(-10000f, 10000f, (float)rng.NextDouble());
            float y = Mathf.Lerp(-10000f, 10000f, (float)rng.NextDouble());
            float h = GetBaseHeight(x, y, false);
            if (h > minHeight && h < maxHeight) { p = new Vector2(x, y); return true; }
        }
        p = Vector2.zero;
        return false;
    }

    /// <summary>Samples the river's curve (through its centre point) into the grid of river points.</summary>
    private void AddRiverPoints(River river)
    {
        float length = (river.p1 - river.p0).magnitude;
        int steps = Math.Max(2, (int)(length / (river.widthMin * 0.5f)));
        for (int s = 0; s <= steps; s++)
        {
            float t = s / (float)steps;
            Vector2 p = river.p0 * ((1 - t) * (1 - t)) + river.center * (2 * (1 - t) * t) + river.p1 * (t * t);
            float w = Mathf.Lerp(river.widthMin, river.widthMax, t) * 0.5f;
            var cell = new Vector2i((int)Math.Floor(p.x / RiverGridSize), (int)Math.Floor(p.y / RiverGridSize));
            if (!m_riverPoints.TryGetValue(cell, out var list)) m_riverPoints[cell] = list = new List<RiverPoint>();
            list.Add(new RiverPoint(p, w));
        }
    }

    /// <summary>1 on a river's centre line, falling to 0 at its banks; width is the nearest river's half width.</summary>
    private void GetRiverWeight(float wx, float wy, out float weight, out float width)
    {
        weight = 0f;
        width = 0f;
        var cell = new Vector2i((int)Math.Floor(wx / RiverGridSize), (int)Math.Floor(wy / RiverGridSize));
        RiverPoint[] points;
        // The points of the last cell asked for and its neighbours are kept for the next call.
        lock (m_riverPoints)
        {
            if (!cell.Equals(m_cachedRiverGrid) || m_cachedRiverPoints == null)
            {
                var near = new List<RiverPoint>();
                for (int i = -1; i <= 1; i++)
                    for (int j = -1; j <= 1; j++)
                        if (m_riverPoints.TryGetValue(new Vector2i(cell.x + i, cell.y + j), out var list)) near.AddRange(list);
                m_cachedRiverGrid = cell;
                m_cachedRiverPoints = near.ToArray();
            }
            points = m_cachedRiverPoints;
        }
        foreach (var rp in points)
        {
            float w = 1f - Utils.Length(rp.p.x - wx, rp.p.y - wy) / rp.w;
            if (w > weight) { weight = w; width = rp.w; }
        }
    }
}
