/*
 * Stand-in for the game's alt biomes. A world's biome data samples the world on a 12 m map grid
 * inside the water edge, cuts each biome's points into sectors by flood fill, and adds the listed
 * alt biomes to the sectors that meet their limits (distance from the centre, position, edge size,
 * average height and neighbours). The host fills AltBiomeList with a small built-in list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

public class AltBiome
{
    public string m_name = "";
    public Heightmap.Biome m_biome;
    public bool m_enabled = true;
    public float m_minDistanceFromCenter;
    public float m_aboveWorldX = -100000f, m_belowWorldX = 100000f, m_aboveWorldY = -100000f, m_belowWorldY = 100000f;
    public int m_minEdgeSize, m_maxEdgeSize = int.MaxValue;
    public float m_minAvgHeight = -1000f, m_maxAvgHeight = float.MaxValue;
    public Heightmap.Biome m_requireNeighbor, m_notNeighbor;
    public int m_minAmountSpawned, m_maxAmountSpawned = 3;
    public List<string> m_addLocations = new List<string>();
    public readonly List<BiomeSector> Sectors = new List<BiomeSector>();
}

public static class AltBiomeList
{
    public static List<AltBiome> m_altBiomes = new List<AltBiome>();
}

public class BiomeSector
{
    public Heightmap.Biome Biome;
    public readonly List<Vector2i> Points = new List<Vector2i>();
    public readonly HashSet<BiomeSector> Neighbours = new HashSet<BiomeSector>();
    public readonly List<AltBiome> AltBiomes = new List<AltBiome>();
    public int EdgeCount;
    public Vector2 Center;
    public float DistanceFromCenter;
    public float HeightAvg;

    /// <summary>One alt biome per sector, and only one whose limits the sector meets.</summary>
    public bool CanAddModifier(AltBiome alt) =>
        alt.m_enabled && alt.m_biome == Biome && AltBiomes.Count == 0
        && DistanceFromCenter >= alt.m_minDistanceFromCenter
        && Center.x >= alt.m_aboveWorldX && Center.x <= alt.m_belowWorldX
        && Center.y >= alt.m_aboveWorldY && Center.y <= alt.m_belowWorldY
        && EdgeCount >= alt.m_minEdgeSize && EdgeCount <= alt.m_maxEdgeSize
        && HeightAvg >= alt.m_minAvgHeight && HeightAvg <= alt.m_maxAvgHeight
        && (alt.m_requireNeighbor == Heightmap.Biome.None || Neighbours.Any(n => n.Biome == alt.m_requireNeighbor))
        && (alt.m_notNeighbor == Heightmap.Biome.None || Neighbours.All(n => n.Biome != alt.m_notNeighbor));

    public void AddModifier(AltBiome alt)
    {
        AltBiomes.Add(alt);
        alt.Sectors.Add(this);
    }
}

public class BiomeTypeInfo
{
    public readonly List<Vector2i> AllPoints = new List<Vector2i>();
    public readonly List<Vector2i> AllPointsAboveSeaLevel = new List<Vector2i>();
    public readonly List<BiomeSector> Sectors = new List<BiomeSector>();
}

public class AltBiomeWorldData
{
    public const float CellSize = 12f;
    public const int MaxSectorPoints = 1500;
    private const int MapSize = 1750;

    public int Size => MapSize;
    public readonly Dictionary<Heightmap.Biome, BiomeTypeInfo> Biomes = new Dictionary<Heightmap.Biome, BiomeTypeInfo>();
    public readonly List<BiomeSector> Sectors = new List<BiomeSector>();
    public BiomeSector[,] PointSectors = new BiomeSector[MapSize, MapSize];
    private readonly Heightmap.Biome[] m_pointBiome = new Heightmap.Biome[MapSize * MapSize];
    private readonly float[] m_pointHeight = new float[MapSize * MapSize];

    public static float MapSpaceToWorldSpace(int i) => (i - MapSize / 2 + 0.5f) * CellSize;

    /// <summary>Builds the data of the loaded world: points, sectors, alt biomes.</summary>
    public void Generate(WorldGenerator wg)
    {
        GenerateBiomePoints(wg);
        GenerateSectors();
        GenerateAltBiomes();
    }

    private void GenerateBiomePoints(WorldGenerator wg)
    {
        double waterEdgeSqr = 110250000.0;
        Parallel.For(0, MapSize, y =>
        {
            float wy = MapSpaceToWorldSpace(y);
            for (int x = 0; x < MapSize; x++)
            {
                float wx = MapSpaceToWorldSpace(x);
                if ((double)wx * wx + (double)wy * wy > waterEdgeSqr) continue;
                var biome = wg.GetBiome(wx, wy);
                m_pointBiome[y * MapSize + x] = biome;
                m_pointHeight[y * MapSize + x] = wg.GetBiomeHeight(biome, wx, wy, out _);
            }
        });
        for (int y = 0; y < MapSize; y++)
            for (int x = 0; x < MapSize; x++)
            {
                var biome = m_pointBiome[y * MapSize + x];
                if (biome == Heightmap.Biome.None) continue;
                if (!Biomes.TryGetValue(biome, out var info)) Biomes[biome] = info = new BiomeTypeInfo();
                info.AllPoints.Add(new Vector2i(x, y));
                if (m_pointHeight[y * MapSize + x] > 30f) info.AllPointsAboveSeaLevel.Add(new Vector2i(x, y));
            }
    }

    private void GenerateSectors()
    {
        foreach (var pair in Biomes)
            foreach (var start in pair.Value.AllPoints)
            {
                if (PointSectors[start.x, start.y] != null) continue;
                var sector = new BiomeSector { Biome = pair.Key };
                var queue = new Queue<Vector2i>();
                queue.Enqueue(start);
                PointSectors[start.x, start.y] = sector;
                while (queue.Count > 0 && sector.Points.Count < MaxSectorPoints)
                {
                    var p = queue.Dequeue();
                    sector.Points.Add(p);
                    foreach (var n in Around(p))
                        if (tryFill(sector, (short)n.x, (short)n.y))
                        {
                            PointSectors[n.x, n.y] = sector;
                            queue.Enqueue(n);
                        }
                }
                // Points queued past the size limit start sectors of their own.
                foreach (var left in queue) PointSectors[left.x, left.y] = null;
                Finish(sector);
                pair.Value.Sectors.Add(sector);
                Sectors.Add(sector);
            }
        foreach (var sector in Sectors)
            foreach (var p in sector.Points)
                foreach (var n in Around(p))
                {
                    var other = SectorAt(n);
                    if (other != null && other != sector) sector.Neighbours.Add(other);
                }
    }

    private static Vector2i[] Around(Vector2i p) =>
        new[] { new Vector2i(p.x - 1, p.y), new Vector2i(p.x + 1, p.y), new Vector2i(p.x, p.y - 1), new Vector2i(p.x, p.y + 1) };

    /// <summary>The sector holding a map point; null off the map or before the point is taken.</summary>
    private BiomeSector SectorAt(Vector2i n) => n.x >= 0 && n.y >= 0 && n.x < MapSize && n.y < MapSize ? PointSectors[n.x, n.y] : null;

    /// <summary>Whether the point can join the sector: on the map, of the sector's biome and not taken yet.</summary>
    private bool tryFill(BiomeSector pSector, short x, short y)
    {
        if (x < 0 || y < 0 || x >= MapSize || y >= MapSize) return false;
        return PointSectors[x, y] == null && m_pointBiome[y * MapSize + x] == pSector.Biome;
    }

    private void Finish(BiomeSector sector)
    {
        float sx = 0f, sy = 0f, sh = 0f;
        foreach (var p in sector.Points)
        {
            sx += MapSpaceToWorldSpace(p.x);
            sy += MapSpaceToWorldSpace(p.y);
            sh += m_pointHeight[p.y * MapSize + p.x];
            bool edge = false;
            foreach (var n in Around(p))
                edge |= SectorAt(n) != sector;
            if (edge) sector.EdgeCount++;
        }
        int count = Math.Max(1, sector.Points.Count);
        sector.Center = new Vector2(sx / count, sy / count);
        sector.DistanceFromCenter = sector.Center.magnitude;
        sector.HeightAvg = sh / count;
    }

    /// <summary>Each enabled alt biome takes up to its maximum of the sectors that meet its limits, in a seeded order.</summary>
    private void GenerateAltBiomes()
    {
        var rng = new System.Random(Sectors.Count);
        foreach (var alt in AltBiomeList.m_altBiomes)
        {
            alt.Sectors.Clear();
            if (!alt.m_enabled || !Biomes.TryGetValue(alt.m_biome, out var info)) continue;
            foreach (var sector in info.Sectors.OrderBy(_ => rng.Next()).ToList())
                if (alt.Sectors.Count < alt.m_maxAmountSpawned && sector.CanAddModifier(alt))
                    sector.AddModifier(alt);
        }
    }
}
