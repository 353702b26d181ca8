/*
 * Stand-in for the game's location placement. Each enabled location is placed by its own
 * iterator: random zones within its distance range, then the biome, distance from the centre,
 * altitude, terrain delta, vegetation and spacing checks, and an instance per placed location.
 * The host hands it a small built-in list of locations where the game has its assets.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public class ZoneLocation
    {
        public bool m_enable = true;
        public string m_name = "";
        public string m_prefabName = "";
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
        public int m_quantity;
        public bool m_unique;
        public bool m_centerFirst;
        public float m_minDistance, m_maxDistance;
        public float m_minDistanceFromCenter, m_maxDistanceFromCenter;
        public float m_minDistanceFromSimilar, m_maxDistanceFromSimilar;
        public float m_minAltitude = -1000f, m_maxAltitude = 1000f;
        public float m_minTerrainDelta, m_maxTerrainDelta = 10f;
        public float m_minimumVegetation, m_maximumVegetation = 1f;
        public bool m_inForest;
    }

    public class LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
    }

    public const float ZoneSize = 64f;
    public static ZoneSystem instance;
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    public Dictionary<Vector2i, LocationInstance> m_locationInstances = new Dictionary<Vector2i, LocationInstance>();

    public bool LocationsGenerated { get; set; }

    public void Awake()
    {
        instance = this;
    }

    /// <summary>Places every enabled location, one after another, then marks the locations as generated.</summary>
    public void GenerateLocationsTimeSliced()
    {
        var stopwatch = Stopwatch.StartNew();
        m_locationInstances.Clear();
        foreach (var location in m_locations.Where(l => l.m_enable && l.m_quantity > 0).OrderByDescending(l => l.m_centerFirst).ToList())
        {
            IEnumerator placing = GenerateLocationsTimeSliced(location, stopwatch, new ZPackage());
            while (placing.MoveNext()) { }
        }
        LocationsGenerated = true;
    }

    public Vector2i GetRandomZone(float range)
    {
        int zones = (int)(Math.Min(range, 10000f) / ZoneSize);
        return new Vector2i(UnityEngine.Random.Range(-zones, zones), UnityEngine.Random.Range(-zones, zones));
    }

    private static int StableHash(string s)
    {
        int h = 17;
        foreach (char c in s) h = unchecked(h * 31 + c);
        return h;
    }

    public IEnumerator GenerateLocationsTimeSliced(ZoneLocation location, Stopwatch timeSliceStopwatch, ZPackage zpackage)
    {
        WorldGenerator wg = WorldGenerator.instance;
        UnityEngine.Random.InitState(wg.GetSeed() + StableHash(location.m_prefabName));
        int placed = m_locationInstances.Values.Count(i => i.m_location == location);
        float range = location.m_maxDistance > 0f ? location.m_maxDistance : 10000f;
        for (int attempt = 0; attempt < 400 + 200 * location.m_quantity && placed < location.m_quantity; attempt++)
        {
            if (timeSliceStopwatch.ElapsedMilliseconds > 100)
            {
                timeSliceStopwatch.Restart();
                yield return null;
            }
            Vector2i zone = location.m_centerFirst && attempt < 50
                ? new Vector2i(UnityEngine.Random.Range(-attempt / 10 - 1, attempt / 10 + 1), UnityEngine.Random.Range(-attempt / 10 - 1, attempt / 10 + 1))
                : GetRandomZone(range);
            if (m_locationInstances.ContainsKey(zone)) continue;
            var point = new Vector3((zone.x + UnityEngine.Random.Range(0.2f, 0.8f)) * ZoneSize, 0f, (zone.y + UnityEngine.Random.Range(0.2f, 0.8f)) * ZoneSize);
            float distance = point.magnitude;
            if (location.m_minDistance > 0f && distance < location.m_minDistance) continue;
            if (location.m_maxDistance > 0f && distance > location.m_maxDistance) continue;
            float fromCenter = Utils.LengthXZ(point);
            if (location.m_minDistanceFromCenter > 0f && fromCenter < location.m_minDistanceFromCenter) continue;
            if (location.m_maxDistanceFromCenter > 0f && fromCenter > location.m_maxDistanceFromCenter) continue;
            if ((wg.GetBiome(point.x, point.z) & location.m_biome) == 0) continue;
            float height = wg.GetHeight(point.x, point.z);
            float altitude = height - 30f;
            if (altitude < location.m_minAltitude || altitude > location.m_maxAltitude) continue;
            float low = height, high = height;
            for (int k = 0; k < 4; k++)
            {
                float h = wg.GetHeight(point.x + (k == 0 ? 10f : k == 1 ? -10f : 0f), point.z + (k == 2 ? 10f : k == 3 ? -10f : 0f));
                low = Math.Min(low, h);
                high = Math.Max(high, h);
            }
            if (high - low < location.m_minTerrainDelta || high - low > location.m_maxTerrainDelta) continue;
            float vegetation = Mathf.PerlinNoise(point.x * 0.01f, point.z * 0.01f);
            if (vegetation < location.m_minimumVegetation || vegetation > location.m_maximumVegetation) continue;
            if (location.m_inForest && vegetation < 0.5f) continue;
            if (!SpacingOk(location, point)) continue;
            point.y = height;
            m_locationInstances[zone] = new LocationInstance { m_location = location, m_position = point };
            placed++;
        }
    }

    /// <summary>At least the minimum distance from each similar location, and within the maximum of one once any is placed.</summary>
    private bool SpacingOk(ZoneLocation location, Vector3 point)
    {
        bool anySimilar = false, nearOne = false;
        foreach (var other in m_locationInstances.Values)
        {
            if (other.m_location.m_prefabName != location.m_prefabName) continue;
            anySimilar = true;
            float d = Utils.LengthXZ(other.m_position - point);
            if (d < location.m_minDistanceFromSimilar) return false;
            if (d <= location.m_maxDistanceFromSimilar) nearOne = true;
        }
        return location.m_maxDistanceFromSimilar <= 0f || !anySimilar || nearOne;
    }
}
