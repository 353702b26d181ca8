/*
 * Stand-in for the game's scene objects: the local player with the world's edge push-back, ships,
 * the environment (wind and the global water plane), water volumes and the minimap, which draws
 * the world's map from the world generator or loads it from its cache beside the world save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;

    public Heightmap.Biome GetCurrentBiome() =>
        WorldGenerator.instance?.GetBiome(transform.position.x, transform.position.z) ?? Heightmap.Biome.None;

    /// <summary>Past the push-back start the player is pushed towards the centre, harder towards the world's end.</summary>
    public void EdgeOfWorldKill(float dt)
    {
        Vector3 p = transform.position;
        float d = Utils.LengthXZ(p);
        float start = 10420f, end = 10500f;
        if (d <= start) return;
        float push = (10f + 90f * Mathf.Clamp01((d - start) / (end - start))) * dt;
        float k = Math.Max(0f, d - push) / d;
        transform.position = new Vector3(p.x * k, p.y, p.z * k);
    }
}

public class Ship : MonoBehaviour
{
    public Vector3 m_velocity;

    public void ApplyEdgeForce(float dt)
    {
        Vector3 p = transform.position;
        float d = Utils.LengthXZ(p);
        float start = 10420f, end = 10500f;
        if (d <= start) return;
        float force = Mathf.Clamp01((d - start) / (end - start)) * 8f * dt;
        m_velocity = m_velocity + new Vector3(-p.x / d, 0f, -p.z / d) * force;
    }
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public float m_windIntensity;

    public void Awake()
    {
        instance = this;
    }

    /// <summary>The wind rises to full strength over the last 500 m before the world's end.</summary>
    public void UpdateWind(long sec, float dt)
    {
        Vector3 p = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
        float edge = 10500f;
        float near = Mathf.Clamp01((Utils.LengthXZ(p) - (edge - 500f)) / 500f);
        m_windIntensity = 0.5f + 0.5f * Math.Max(near, Mathf.Sin(sec * 0.01f) * 0.5f);
    }
}

public class WaterVolume : MonoBehaviour
{
    public static readonly List<WaterVolume> Instances = new List<WaterVolume>();
    public MeshRenderer m_waterSurface;
    public float m_depth = 10f;

    public void Awake()
    {
        Instances.Add(this);
        SetupMaterial();
    }

    public void OnDestroy() => Instances.Remove(this);

    private void SetupMaterial()
    {
        if (m_waterSurface != null) m_waterSurface.sharedMaterial.SetFloat("_Depth", m_depth);
    }

    /// <summary>The water level at a point: 30 m with small waves, falling away past the world's end.</summary>
    public float GetWaterSurface(Vector3 point, float waveFactor = 1f)
    {
        float d = Utils.LengthXZ(point);
        float edge = 10500f;
        float level = 30f + Mathf.Sin(point.x * 0.05f) * Mathf.Sin(point.z * 0.05f) * 0.5f * waveFactor;
        return d > edge ? level - (d - edge) : level;
    }
}

public class Minimap : MonoBehaviour
{
    public static Minimap instance;
    public float m_pixelSize = 82f;
    public int m_textureSize = 256;
    /// <summary>Biome colour index per map pixel, row 0 south.</summary>
    public byte[] m_mapTexture;
    private bool m_hasGenerated;
    private string m_cachedMinimapMetaPath;
    private string m_cachedMinimapPath;

    public void Awake()
    {
        instance = this;
    }

    public void Update()
    {
        if (m_hasGenerated || WorldGenerator.instance == null || ZNet.World == null) return;
        World world = ZNet.World;
        string root = SaveSystem.GetWorldsSaveRootPath(world.m_fileSource);
        m_cachedMinimapPath = Path.Combine(root, "minimap", world.m_name + "_" + world.m_seed + ".map");
        m_cachedMinimapMetaPath = m_cachedMinimapPath + ".meta";
        if (!TryLoadMinimapTextureData()) GenerateWorldMap();
        m_hasGenerated = true;
    }

    private bool TryLoadMinimapTextureData()
    {
        if (!File.Exists(m_cachedMinimapPath) || !File.Exists(m_cachedMinimapMetaPath)) return false;
        m_mapTexture = File.ReadAllBytes(m_cachedMinimapPath);
        return m_mapTexture.Length == m_textureSize * m_textureSize;
    }

    private void GenerateWorldMap()
    {
        int n = m_textureSize;
        var texture = new byte[n * n];
        WorldGenerator wg = WorldGenerator.instance;
        Parallel.For(0, n, y =>
        {
            for (int x = 0; x < n; x++)
            {
                float wx = (x - n / 2 + 0.5f) * m_pixelSize, wy = (y - n / 2 + 0.5f) * m_pixelSize;
                var biome = wg.GetBiome(wx, wy);
                texture[y * n + x] = wg.GetBiomeHeight(biome, wx, wy, out _) < 30f ? (byte)0 : (byte)(1 + Math.Log((int)biome, 2));
            }
        });
        m_mapTexture = texture;
        Directory.CreateDirectory(Path.GetDirectoryName(m_cachedMinimapPath));
        File.WriteAllBytes(m_cachedMinimapPath, texture);
        File.WriteAllText(m_cachedMinimapMetaPath, $"texture {n}\npixel {m_pixelSize}\n");
    }
}
