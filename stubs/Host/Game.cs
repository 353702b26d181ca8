/*
 * The game's side of the host: the main menu with its world generator, and the host verbs that do
 * what a player does with the game's own screens. Playing a world runs the game's flows in the
 * game's order: the world generator, the environment and its water, the alt biomes, the locations,
 * the minimap and the player; each frame then runs the player's edge check, the wind and the
 * minimap. The locations and alt biomes are small built-in lists where the game has its assets.
 */
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Worldhalla.API.Settings;
using Worldhalla.API.Settings.Controls;
using Worldhalla.Plugin;

public static class Game
{
    private static World s_world;
    private static long s_frames;

    private static void Say(string line) => System.Console.Out.WriteLine("[Host] " + line);

    private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    public static void ShowMainMenu()
    {
        Console.instance = new GameObject("Console").AddComponent<Console>();
        new GameObject("Menu").AddComponent<FejdStartup>().Awake();
        WorldGenerator.Initialize(World.GetMenuWorld());
    }

    /// <summary>Runs a host verb; false when the words name none.</summary>
    public static bool Run(string[] words)
    {
        switch (words[0])
        {
            case "new": NewWorld(words[1], words[2], words[3]); return true;
            case "play":
            case "join":
                if (s_world != null) { Say("log out first"); return true; }
                var world = World.LoadWorld(words[1]);
                if (world == null) Say("no world named '" + words[1] + "'");
                else if (words[0] == "play") Play(world);
                else Join(world, words.Skip(2).ToArray());
                return true;
            case "move": Move(Number(words[1]), Number(words[2])); return true;
            case "look": Look(); return true;
            case "logout": Logout(); return true;
        }
        return false;
    }

    /// <summary>The new-world panel: name, seed, the preset drop-down entry ("vanilla" for its first), then done.</summary>
    private static void NewWorld(string name, string seed, string preset)
    {
        if (preset != "vanilla" && BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(WorldhallaPlugin.Guid))
        {
            WorldhallaNewWorld(name, seed, preset);
            return;
        }
        var menu = FejdStartup.instance;
        menu.OnWorldNew();
        menu.m_newWorldName.text = name;
        menu.m_newWorldSeed.text = seed;
        var dropdown = menu.m_newWorldPanel.transform.Cast<Transform>().Select(t => t.GetComponent<Dropdown>()).FirstOrDefault(d => d != null);
        if (dropdown != null)
        {
            Say("preset drop-down: " + string.Join(" | ", dropdown.options));
            int pick = preset == "vanilla" ? 0 : dropdown.options.FindIndex(o => o.EndsWith(": " + preset));
            if (pick < 0) { Say("no drop-down entry for '" + preset + "'"); return; }
            dropdown.value = pick;
        }
        else Say("the new-world panel has no preset drop-down");
        bool existed = World.HaveWorld(name);
        menu.OnNewWorldDone();
        if (!existed && World.HaveWorld(name)) Say("created world '" + name + "' (seed " + seed + ")");
    }

    /// <summary>
    /// Worldhalla's create-world dialog: a generator named by its moniker with its default settings,
    /// or this plugin's generator ("CBG") whose form's preset Select takes the named preset.
    /// </summary>
    private static void WorldhallaNewWorld(string name, string seed, string choice)
    {
        var generators = WorldhallaPlugin.Generators();
        Say("Worldhalla generators: " + string.Join(", ", generators.Select(g => g.generator.Name + " (" + g.generator.Moniker + ")")));
        var pick = generators.FirstOrDefault(g => string.Equals(g.generator.Moniker, choice, StringComparison.OrdinalIgnoreCase));
        ISettings settings;
        try
        {
            if (pick.generator != null) settings = ((ISettingsHandler)pick.generator).DefaultSettings;
            else
            {
                pick = generators.First(g => g.generator.Moniker == "CBG");
                var handler = (ISettingsHandler)pick.generator;
                var form = handler.CreateForm(handler.DefaultSettings);
                var select = form.Controls.OfType<Select>().First();
                Say("form '" + select.Label + "': " + string.Join(" | ", select.Options));
                select.Selected = select.Options.ToList().IndexOf(choice);
                if (select.Selected < 0) { Say("no option '" + choice + "'"); return; }
                settings = form.Build();
            }
        }
        catch (SettingsException e)
        {
            Say("Worldhalla refused the settings: " + e.Message);
            return;
        }
        if (World.HaveWorld(name)) { Say("a world named '" + name + "' exists"); return; }
        WorldhallaPlugin.CreateWorld(name, seed, pick.guid, settings);
        Say("created world '" + name + "' (seed " + seed + ")");
    }

    private static void Play(World world)
    {
        s_world = world;
        new GameObject("ZNet").AddComponent<ZNet>().Setup(true, world);
        LoadScene(world);
    }

    /// <summary>
    /// A client joining a server that plays the world: the server starts it, both ends connect,
    /// the server sends its peer info, and the client loads the world the server named, with its
    /// own saves in the "client" folder. "nomod" plays a server without the plugin (peer info
    /// only); "protocol n" one whose plugin speaks another protocol.
    /// </summary>
    private static void Join(World served, string[] how)
    {
        var server = new GameObject("Server").AddComponent<ZNet>();
        server.Setup(true, served);
        WorldGenerator.Initialize(served);
        var toServer = new ZRpc();
        var toClient = new ZRpc();
        ZRpc.Link(toServer, toClient);
        var client = new GameObject("ZNet").AddComponent<ZNet>();
        client.Setup(false, null);
        client.OnNewConnection(new ZNetPeer(toServer));
        server.OnNewConnection(new ZNetPeer(toClient));
        if (how.Length == 0) server.SendPeerInfo(toClient);
        else
        {
            if (how[0] == "protocol")
            {
                var pkg = new ZPackage();
                pkg.Write(int.Parse(how[1], CultureInfo.InvariantCulture));
                pkg.Write("9.9.9");
                pkg.Write(false);
                pkg.Write("");
                toClient.Invoke("CBG_WorldPreset", pkg);
            }
            toClient.Invoke("PeerInfo", server.PeerInfo());
        }
        WorldGenerator.Deitialize();
        s_serverData = SaveSystem.DataRoot;
        SaveSystem.DataRoot = System.IO.Path.Combine(SaveSystem.DataRoot, "client");
        s_world = ZNet.World;
        LoadScene(s_world);
    }

    private static string s_serverData;

    /// <summary>What loading a world does, after the network knows the world.</summary>
    private static void LoadScene(World world)
    {
        WorldGenerator.Initialize(world);
        var main = new GameObject("_GameMain");
        var plane = new GameObject("WaterPlane");
        plane.transform.parent = main.transform;
        var surface = new GameObject("watersurface");
        surface.transform.parent = plane.transform;
        surface.AddComponent<MeshRenderer>().sharedMaterial = WaterMaterial();
        main.AddComponent<EnvMan>().Awake();
        for (int i = 0; i < 2; i++)
        {
            var volume = new GameObject("WaterVolume" + i).AddComponent<WaterVolume>();
            volume.m_waterSurface = volume.gameObject.AddComponent<MeshRenderer>();
            volume.m_waterSurface.sharedMaterial = WaterMaterial();
            volume.Awake();
        }
        if (ZNet.instance.IsServer())
        {
            AltBiomeList.m_altBiomes = Content.AltBiomes;
            world.m_biomeData = new AltBiomeWorldData();
            world.m_biomeData.Generate(WorldGenerator.instance);
            var zones = new GameObject("ZoneSystem").AddComponent<ZoneSystem>();
            zones.Awake();
            zones.m_locations = Content.Locations;
            zones.GenerateLocationsTimeSliced();
        }
        new GameObject("Minimap").AddComponent<Minimap>().Awake();
        Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
        var start = ZoneSystem.instance?.m_locationInstances.Values.FirstOrDefault(l => l.m_location.m_prefabName == "StartTemple");
        Move(start?.m_position.x ?? 0f, start?.m_position.z ?? 0f);
        Say("playing world '" + world.m_name + "' (seed " + world.m_seedName + ")");
    }

    private static Material WaterMaterial()
    {
        var m = new Material();
        m.SetFloat("_WaterEdge", 10500f);
        m.SetColor("_SurfaceColor", new Color(0.2f, 0.4f, 0.6f));
        m.SetColor("_AshlandsSurfaceColor", new Color(0.6f, 0.3f, 0.2f));
        m.SetColor("_ColorTop", new Color(0.1f, 0.3f, 0.5f));
        m.SetColor("_AshlandsColorTop", new Color(0.5f, 0.2f, 0.1f));
        m.SetColor("_ColorBottom", new Color(0.0f, 0.1f, 0.3f));
        m.SetColor("_AshlandsColorBottom", new Color(0.3f, 0.1f, 0.0f));
        m.SetColor("_ColorBottomShallow", new Color(0.1f, 0.5f, 0.5f));
        m.SetColor("_AshlandsColorBottomShallow", new Color(0.5f, 0.3f, 0.1f));
        return m;
    }

    private static void Move(float x, float z)
    {
        if (Player.m_localPlayer == null) { Say("no world is played"); return; }
        Player.m_localPlayer.transform.position = new Vector3(x, WorldGenerator.instance.GetHeight(x, z), z);
    }

    /// <summary>What the game shows: where the player stands, the biome, the ground and the water.</summary>
    private static void Look()
    {
        if (Player.m_localPlayer == null) { Say("no world is played"); return; }
        Vector3 p = Player.m_localPlayer.transform.position;
        var global = EnvMan.instance.transform.Find("WaterPlane").Find("watersurface").GetComponent<MeshRenderer>().sharedMaterial;
        Say(FormattableString.Invariant($"look: position ({p.x:0.0}, {p.z:0.0}), biome {Player.m_localPlayer.GetCurrentBiome()}, terrain {WorldGenerator.instance.GetHeight(p.x, p.z):0.00} m; ")
            + FormattableString.Invariant($"water edge {global.GetFloat("_WaterEdge"):0} (volumes {string.Join(", ", WaterVolume.Instances.Select(v => v.m_waterSurface.sharedMaterial.GetFloat("_WaterEdge").ToString("0", CultureInfo.InvariantCulture)))}), ")
            + "surface colour " + global.GetColor("_SurfaceColor"));
    }

    private static void Logout()
    {
        if (s_world == null) { Say("no world is played"); return; }
        foreach (var volume in WaterVolume.Instances.ToList()) volume.OnDestroy();
        Player.m_localPlayer = null;
        Minimap.instance = null;
        EnvMan.instance = null;
        ZoneSystem.instance = null;
        ZNet.instance = null;
        WorldGenerator.Deitialize();
        WorldGenerator.Initialize(World.GetMenuWorld());
        if (s_serverData != null) SaveSystem.DataRoot = s_serverData;
        s_serverData = null;
        Say("logged out of '" + s_world.m_name + "'");
        s_world = null;
    }

    public static void Frame(float dt)
    {
        s_frames++;
        if (Player.m_localPlayer == null) return;
        Player.m_localPlayer.EdgeOfWorldKill(dt);
        EnvMan.instance?.UpdateWind(s_frames / 20, dt);
        Minimap.instance?.Update();
    }
}
