/*
 * The host's small built-in game content where the game has its assets: a few locations (every
 * name of the plugin's default guaranteed list and two common ones) and a few alt biomes.
 */
using System.Collections.Generic;
using UnityEngine;
using B = Heightmap.Biome;

public static class Content
{
    private static ZoneSystem.ZoneLocation Location(string name, B biome, int quantity, float minDistance, float maxDistance,
        float minAltitude = 1f, float maxTerrainDelta = 6f, float minSimilar = 0f, bool centreFirst = false) =>
        new ZoneSystem.ZoneLocation
        {
            m_name = name, m_prefabName = name, m_prefab = new GameObject(name), m_biome = biome, m_quantity = quantity,
            m_minDistance = minDistance, m_maxDistance = maxDistance, m_minAltitude = minAltitude, m_maxTerrainDelta = maxTerrainDelta,
            m_minDistanceFromSimilar = minSimilar, m_centerFirst = centreFirst, m_unique = quantity == 1,
        };

    /// <summary>The same objects for every world, as the game keeps its location list.</summary>
    public static readonly List<ZoneSystem.ZoneLocation> Locations = new List<ZoneSystem.ZoneLocation>
    {
        Location("StartTemple", B.Meadows, 1, 0f, 500f, centreFirst: true),
        Location("Eikthyrnir", B.Meadows, 3, 0f, 1000f, minSimilar: 300f),
        Location("GDKing", B.BlackForest, 4, 1000f, 4000f, minSimilar: 1000f),
        Location("Bonemass", B.Swamp, 5, 2000f, 6000f, minAltitude: -4f, minSimilar: 1000f),
        Location("Dragonqueen", B.Mountain, 3, 3000f, 8000f, minAltitude: 80f, maxTerrainDelta: 20f, minSimilar: 1000f),
        Location("GoblinKing", B.Plains, 4, 3000f, 8000f, minSimilar: 1000f),
        Location("Mistlands_DvergrBossEntrance1", B.Mistlands, 5, 6000f, 10000f, maxTerrainDelta: 12f, minSimilar: 1000f),
        Location("FaderLocation", B.AshLands, 5, 0f, 0f, maxTerrainDelta: 20f, minSimilar: 1000f),
        Location("Vendor_BlackForest", B.BlackForest, 10, 1500f, 5000f, minSimilar: 500f),
        Location("Hildir_camp", B.Meadows | B.BlackForest, 3, 1000f, 5000f, minSimilar: 1000f),
        Location("Hildir_cave", B.Mountain, 3, 2000f, 8000f, minAltitude: 120f, maxTerrainDelta: 4f, minSimilar: 1000f),
        Location("BogWitch_Camp", B.Swamp, 4, 2000f, 6000f, minAltitude: -2f, minSimilar: 800f),
        Location("Crypt", B.BlackForest, 40, 600f, 6000f, minSimilar: 200f),
        Location("Runestone_Plains", B.Plains, 20, 3000f, 9000f, minSimilar: 300f),
    };

    /// <summary>The same objects for every world, like the locations.</summary>
    public static readonly List<AltBiome> AltBiomes = new List<AltBiome>
    {
        new AltBiome { m_name = "Meadows_Flowers", m_biome = B.Meadows, m_minDistanceFromCenter = 1000f, m_minEdgeSize = 20, m_minAvgHeight = 32f },
        new AltBiome { m_name = "BlackForest_Burnt", m_biome = B.BlackForest, m_minDistanceFromCenter = 3000f, m_requireNeighbor = B.Swamp, m_minAmountSpawned = 1 },
        new AltBiome { m_name = "Plains_Dunes", m_biome = B.Plains, m_minDistanceFromCenter = 5000f, m_aboveWorldY = -8000f, m_minAmountSpawned = 2, m_addLocations = { "GoblinCamp" } },
        new AltBiome { m_name = "Mistlands_Crystal", m_biome = B.Mistlands, m_minDistanceFromCenter = 7000f, m_minAvgHeight = 50f, m_notNeighbor = B.Plains },
    };
}
