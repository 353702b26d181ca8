/*
 * Stand-in for the game's worlds and menus: a world's name, seed and save file, the save folders,
 * the main menu with its new-world panel, the in-game console and the game's version.
 */
using System.IO;
using UnityEngine;
using UnityEngine.UI;

public static class Version
{
    public static string CurrentVersion => "0.220.5";
}

public class Console : MonoBehaviour
{
    public static Console instance;
    public void Print(string text) => System.Console.Out.WriteLine("[Console] " + text);
}

public static class FileHelpers
{
    public enum FileSource { Auto, Local, Legacy, Cloud }
}

public static class SaveSystem
{
    /// <summary>The folder the game keeps its saves in (set by the host).</summary>
    public static string DataRoot { get; set; } = ".";

    public static string GetWorldsSaveRootPath(FileHelpers.FileSource source) =>
        Path.Combine(DataRoot, source == FileHelpers.FileSource.Cloud ? "worlds" : "worlds_local");
}

public class World
{
    public string m_name = "";
    public string m_worldName = "";
    public string m_seedName = "";
    public int m_seed;
    public int m_worldGenVersion = 2;
    public bool m_menu;
    public FileHelpers.FileSource m_fileSource = FileHelpers.FileSource.Local;
    public AltBiomeWorldData m_biomeData;

    public World() { }

    public World(string name, string seedName)
    {
        m_name = name;
        m_seedName = seedName;
        m_seed = SeedFromText(seedName);
    }

    /// <summary>A stable hash of the seed text.</summary>
    private static int SeedFromText(string text)
    {
        int hash = 5381;
        foreach (char c in text ?? "") hash = unchecked(hash * 33 + c);
        return hash;
    }

    public static World GetMenuWorld() => new World("menu", "") { m_menu = true };

    private static string MetaPath(string name) =>
        Path.Combine(SaveSystem.GetWorldsSaveRootPath(FileHelpers.FileSource.Local), name + ".fwl");

    public static bool HaveWorld(string name) => File.Exists(MetaPath(name));

    public void SaveWorldMetaData()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(MetaPath(m_name)));
        File.WriteAllLines(MetaPath(m_name), new[] { m_name, m_seedName, m_seed.ToString() });
    }

    public static World LoadWorld(string name)
    {
        if (!HaveWorld(name)) return null;
        string[] lines = File.ReadAllLines(MetaPath(name));
        return new World(lines[0], lines[1]) { m_seed = int.Parse(lines[2]) };
    }
}

/// <summary>The main menu and its new-world panel: a world name row, a seed row and the buttons row.</summary>
public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
    public GameObject m_newWorldPanel;
    public InputField m_newWorldName;
    public InputField m_newWorldSeed;
    private World m_world;

    public void Awake()
    {
        instance = this;
        m_newWorldPanel = new GameObject("NewWorldPanel", true) { activeSelf = false };
        m_newWorldName = Row("WorldName", 60f).AddComponent<InputField>();
        m_newWorldSeed = Row("WorldSeed", 0f).AddComponent<InputField>();
        Row("Buttons", -60f);
    }

    private GameObject Row(string name, float y)
    {
        var row = new GameObject(name, true);
        var rect = (RectTransform)row.transform;
        rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = new Vector2(0f, y);
        rect.sizeDelta = new Vector2(300f, 30f);
        row.transform.parent = m_newWorldPanel.transform;
        return row;
    }

    public void OnWorldNew()
    {
        m_newWorldPanel.activeSelf = true;
        m_newWorldName.text = "";
        m_newWorldSeed.text = "";
    }

    /// <summary>Creates the world unless one of that name exists already.</summary>
    public void OnNewWorldDone()
    {
        string name = m_newWorldName.text;
        if (World.HaveWorld(name))
        {
            Console.instance?.Print("A world named '" + name + "' already exists.");
            return;
        }
        m_world = new World(name, m_newWorldSeed.text);
        m_world.SaveWorldMetaData();
        m_newWorldPanel.activeSelf = false;
    }
}
