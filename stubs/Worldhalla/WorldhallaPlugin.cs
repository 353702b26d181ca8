/*
 * Stand-in for the Worldhalla plugin: it finds the world generators by their attribute, offers
 * them in its create-world dialog beside a plain generator of its own, keeps each world's
 * generator GUID and settings blob beside the world save ("<world>.worldhalla": the GUID on the
 * first line, the blob after it), and when such a world is played it calls the generator's
 * Generate inside WorldGenerator.Initialize and answers the world's terrain from the returned
 * world state. "-worldhalla-create <world> <seed> <generator GUID> <settings>" creates a world at
 * the main menu from the generator's command-line settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Worldhalla.API;
using Worldhalla.API.Attributes;
using Worldhalla.API.Settings;
using Worldhalla.API.World;
using Worldhalla.Plugin.Core.Extensions;

namespace Worldhalla.Plugin.Core.Extensions
{
    public sealed class GeneratorBinding
    {
        public string Guid { get; set; }
        public byte[] Settings { get; set; }
    }

    public static class WorldExtensions
    {
        public static string BindingPath(global::World world) =>
            Path.Combine(SaveSystem.GetWorldsSaveRootPath(world.m_fileSource), world.m_name + ".worldhalla");

        /// <summary>The generator recorded for a world, or null for a vanilla-format world.</summary>
        public static GeneratorBinding GetGenerator(this global::World world)
        {
            string path = BindingPath(world);
            if (!File.Exists(path)) return null;
            byte[] data = File.ReadAllBytes(path);
            int newline = Array.IndexOf(data, (byte)'\n');
            return newline < 0
                ? new GeneratorBinding { Guid = Encoding.UTF8.GetString(data), Settings = new byte[0] }
                : new GeneratorBinding { Guid = Encoding.UTF8.GetString(data, 0, newline), Settings = data[(newline + 1)..] };
        }
    }
}

namespace Worldhalla.Plugin
{
    [BepInPlugin(Guid, "Worldhalla", "1.0.0")]
    public class WorldhallaPlugin : BaseUnityPlugin
    {
        public const string Guid = "dev.gurebu.worldhalla";
        private static List<(string guid, IWorldGenerator generator)> s_generators;
        private static IWorldState s_state;
        private static WorldhallaPlugin s_instance;
        private bool _commandLineDone;

        private void Awake()
        {
            s_instance = this;
            var harmony = new Harmony(Guid);
            var wg = typeof(WorldGenerator);
            harmony.Patch(AccessTools.Method(wg, nameof(WorldGenerator.Initialize)),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(WorldhallaPlugin), nameof(InitializePostfix))) { priority = Priority.First });
            harmony.Patch(AccessTools.Method(wg, nameof(WorldGenerator.Deitialize)),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(WorldhallaPlugin), nameof(DeitializePostfix))));
            harmony.Patch(AccessTools.Method(wg, nameof(WorldGenerator.GetBiome)),
                prefix: new HarmonyMethod(AccessTools.Method(typeof(WorldhallaPlugin), nameof(GetBiomePrefix))));
            harmony.Patch(AccessTools.Method(wg, nameof(WorldGenerator.GetBiomeHeight)),
                prefix: new HarmonyMethod(AccessTools.Method(typeof(WorldhallaPlugin), nameof(GetBiomeHeightPrefix))));
            harmony.Patch(AccessTools.Method(wg, nameof(WorldGenerator.IsAshlands)),
                prefix: new HarmonyMethod(AccessTools.Method(typeof(WorldhallaPlugin), nameof(IsAshlandsPrefix))));
            harmony.Patch(AccessTools.Method(wg, nameof(WorldGenerator.IsDeepnorth)),
                prefix: new HarmonyMethod(AccessTools.Method(typeof(WorldhallaPlugin), nameof(IsDeepnorthPrefix))));
        }

        /// <summary>Every generator class marked with the attribute in the loaded assemblies, and Worldhalla's own.</summary>
        public static List<(string guid, IWorldGenerator generator)> Generators()
        {
            if (s_generators != null) return s_generators;
            s_generators = new List<(string, IWorldGenerator)> { (FlatGenerator.Guid, new FlatGenerator()) };
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                foreach (var type in assembly.GetTypes())
                {
                    var mark = type.GetCustomAttribute<WorldhallaWorldGeneratorAttribute>();
                    if (mark == null || !typeof(IWorldGenerator).IsAssignableFrom(type)) continue;
                    try { s_generators.Add((mark.Guid, (IWorldGenerator)Activator.CreateInstance(type))); }
                    catch (TargetInvocationException e) { s_instance.Logger.LogError($"Generator {mark.Guid} is unavailable: {e.InnerException?.Message}"); }
                }
            return s_generators;
        }

        /// <summary>The create-world dialog's last step: the world, its save and its generator binding.</summary>
        public static global::World CreateWorld(string name, string seed, string guid, ISettings settings)
        {
            var world = new global::World(name, seed);
            world.SaveWorldMetaData();
            byte[] blob = settings.SaveToBinaryBlob();
            File.WriteAllBytes(WorldExtensions.BindingPath(world), Encoding.UTF8.GetBytes(guid + "\n").Concat(blob).ToArray());
            s_instance.Logger.LogInfo($"Created world '{name}' with generator {guid}: {settings.Summary()}");
            return world;
        }

        private void Update()
        {
            if (_commandLineDone || FejdStartup.instance == null) return;
            _commandLineDone = true;
            string[] args = Environment.GetCommandLineArgs();
            int i = Array.IndexOf(args, "-worldhalla-create");
            if (i < 0 || i + 4 >= args.Length) return;
            var (guid, generator) = Generators().FirstOrDefault(g => g.guid == args[i + 3]);
            if (generator is not ISettingsHandler handler) { Logger.LogError("No generator " + args[i + 3]); return; }
            try { CreateWorld(args[i + 1], args[i + 2], guid, handler.BuildSettingsFromCommandLine(args[i + 4])); }
            catch (SettingsException e) { Logger.LogError("Command-line settings refused: " + e.Message); }
        }

        private static void InitializePostfix(global::World world)
        {
            s_state = null;
            var binding = world?.GetGenerator();
            if (world == null || world.m_menu || binding == null) return;
            var (_, generator) = Generators().FirstOrDefault(g => g.guid == binding.Guid);
            if (generator == null) { s_instance.Logger.LogError($"World '{world.m_name}' needs generator {binding.Guid}, which is not installed."); return; }
            try
            {
                ISettings settings = ((ISettingsHandler)generator).BuildSettingsFromBinaryBlob(binding.Settings);
                s_state = generator.Generate(world.m_seed, settings, null, CancellationToken.None);
                s_instance.Logger.LogInfo($"World '{world.m_name}' generated by {generator.Name} ({binding.Guid}), world size {(s_state as IWorldGeography)?.WorldSize ?? 20000f:0} m: {settings.Summary()}");
            }
            catch (SettingsException e)
            {
                s_instance.Logger.LogError($"World '{world.m_name}' has unusable settings for {generator.Name}: {e.Message}");
            }
        }

        private static void DeitializePostfix() => s_state = null;

        /// <summary>Only the loaded world's generator answers from the world state; a generator's own engine stays plain.</summary>
        private static bool Answers(WorldGenerator generator) => s_state != null && ReferenceEquals(generator, WorldGenerator.instance);

        private static bool GetBiomePrefix(WorldGenerator __instance, float wx, float wy, ref Heightmap.Biome __result)
        {
            if (!Answers(__instance)) return true;
            __result = (Heightmap.Biome)s_state.GetBiome(wx, wy);
            return false;
        }

        private static bool GetBiomeHeightPrefix(WorldGenerator __instance, Heightmap.Biome biome, float wx, float wy, out Color mask, ref float __result)
        {
            mask = default;
            if (!Answers(__instance)) return true;
            var point = s_state.RenderPoint(wx, wy, (Biome)biome);
            mask = new Color(point.dirt, point.snow, point.pave, point.fertility);
            __result = point.height + 30f;
            return false;
        }

        private static bool IsAshlandsPrefix(float x, float y, ref bool __result)
        {
            if (s_state is not IWorldGeography geography) return true;
            __result = geography.IsAshlands(x, y);
            return false;
        }

        private static bool IsDeepnorthPrefix(float x, float y, ref bool __result)
        {
            if (s_state is not IWorldGeography geography) return true;
            __result = geography.IsDeepNorth(x, y);
            return false;
        }
    }

    /// <summary>Worldhalla's own plain generator: Meadows at 10 m above the water out to 10000 m, ocean beyond.</summary>
    public sealed class FlatGenerator : IWorldGenerator, ISettingsHandler, ISettings, IWorldState
    {
        public const string Guid = "dev.gurebu.worldhalla.flat";
        public string Name => "Flat";
        public string Moniker => "FLAT";
        public string Description => "Flat meadows";
        public string Version => "1.0.0";
        public IWorldGenerator.Feature[] Features => new IWorldGenerator.Feature[0];
        public ISettings DefaultSettings => this;
        public string CommandLineUsage => "(no settings)";
        public ISettings BuildSettingsFromBinaryBlob(byte[] data) => this;
        public ISettings BuildSettingsFromCommandLine(string settings) => this;
        public ISettingsForm CreateForm(ISettings current) => null;
        public byte[] SaveToBinaryBlob() => new byte[0];
        public string Summary() => "flat meadows";
        public IWorldState Generate(int seed, ISettings settings, IProgress<float> progress, CancellationToken cancellation) => this;
        public Biome GetBiome(float x, float y) => x * x + y * y < 1e8f ? Biome.Meadows : Biome.Ocean;
        public float GetForestation(float x, float y) => 0f;
        public IWorldState.PointData RenderPoint(float x, float y, Biome biome) =>
            new IWorldState.PointData { biome = biome, height = biome == Biome.Ocean ? -20f : 10f };
    }
}
