/*
 * Starts the mod in order: logging, config, the preset folder, then a check for conflicting mods.
 * Only when no conflicting world-generation mod is loaded does it apply every Harmony patch group
 * and register the console commands. WorldGenEnabled records whether that succeeded, and the
 * per-frame work and the Worldhalla generator both check it. Each frame it flushes preview output,
 * advances the water tint and steps a one-time command-line preview. PluginConfig parses the
 * guaranteed-locations setting and caches the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using ConfigurableBiomeGeneration.Commands;
using ConfigurableBiomeGeneration.Core;
using ConfigurableBiomeGeneration.Game;
using ConfigurableBiomeGeneration.Patches;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ConfigurableBiomeGeneration
{
    /// <summary>
    /// Biome-preset world generation: the shape of a world (sea ring, oval land, scaled poles, rivers, ponds, guaranteed locations)
    /// comes from a preset file (BepInEx/config/ConfigurableBiomeGeneration/presets). When Worldhalla is installed, new preset worlds
    /// are made through its create-world dialog instead of this mod's own preset drop-down.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [BepInDependency("com.ValheimModding.YamlDotNetDetector", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("expand_world_size", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("expand_world_data", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("expand_world_rivers", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(WorldhallaLink.PluginGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInIncompatibility("BetterContinents")]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "ValvoVex.ConfigurableBiomeGeneration";
        public const string PluginName = "Configurable Biome Generation";
        public const string PluginVersion = "1.0.2";

        /// <summary>
        /// This is set true only as the last step of Awake, so it stays false when the conflict
        /// check returns early or when any patch step throws.
        /// </summary>
        internal static bool WorldGenEnabled { get; private set; }

        private readonly Harmony _harmony = new Harmony(PluginGuid);

        private bool _cliDone;
        private bool _cliStarted;


        private void Awake()
        {
            Log.Init(Logger);
            PluginConfig.Bind(Config);
            Log.Guard("Preset folder", PresetFiles.EnsureDefaults);

            // Each loaded plugin's GUID and version go through ModCompatRules; any match leaves
            // the whole mod inactive and is named in the error.
            var conflicts = Chainloader.PluginInfos.Values
                .Where(p => ModCompatRules.Conflicts(p.Metadata.GUID, p.Metadata.Version))
                .Select(p => $"{p.Metadata.Name} {p.Metadata.Version} ({p.Metadata.GUID})").ToList();
            if (conflicts.Count > 0)
            {
                Log.Error("Configurable Biome Generation is INACTIVE: " + string.Join(", ", conflicts) + " also change(s) world generation. "
                          + "No world-generation patches were applied and every world generates as that mod / vanilla decides. Disable Expand World Size, Data "
                          + "and Rivers and Better Continents, and update Riverheim to 1.3 or newer (a Worldhalla generator), to use biome presets.");
                return;
            }

            WorldGenPatches.Apply(_harmony);
            LocationPatches.Apply(_harmony);
            AltBiomePatches.Apply(_harmony);
            MapAndWaterPatches.Apply(_harmony);
            NetworkPatches.Apply(_harmony);
            // With Worldhalla present, its create-world dialog replaces this mod's own preset
            // drop-down, so NewWorldPanel is patched only when Worldhalla is absent.
            if (WorldhallaLink.Loaded)
                Log.Info("Worldhalla is installed: new preset worlds are made through its create-world dialog (generator '" + PluginName + "'); this mod's own preset drop-down is off. "
                         + "Existing standalone preset worlds still load.");
            else
                NewWorldPanel.Apply(_harmony);

            CommandManager.Instance.AddConsoleCommand(new PreviewCommand());
            CommandManager.Instance.AddConsoleCommand(new ProbeCommand());
            CommandManager.Instance.AddConsoleCommand(new ProfileCommand());
            WorldGenEnabled = true;
        }

        private void Start()
        {
            if (WorldGenEnabled && WorldhallaLink.Loaded)
            {
                // This runs only when the Worldhalla generator will be offered. A mismatch is
                // logged as an error but disables nothing.
                if (VanillaEngine.VerifyRandomPort(out string random))
                {
                    Log.Info("Worldhalla generator ready (GUID " + PluginGuid + "); seed offsets checked against UnityEngine.Random: " + random + ".");
                }
                else
                {
                    Log.Error("Worldhalla worlds of this generator would not match this game version's seed offsets (" + random + "). Don't create Worldhalla worlds with it until the mod is updated.");
                }
            }

            Log.Info($"{PluginName} {PluginVersion} loaded (Valheim {Version.CurrentVersion}, network 42); " +
                     $"world-gen patches {(WorldGenEnabled ? "active" : "OFF (conflicting mod)")}. " +
                     $"Presets: {PresetFiles.PresetsDir} ({string.Join(", ", PresetFiles.List())}).");
        }

        private void Update()
        {
            if (!WorldGenEnabled) return;

            PreviewCommand.Flush();
            // Guard stops a throwing tint update from flooding the log every frame and reports
            // only its first exception.
            Log.Guard("Water tint", () => MapAndWaterPatches.WaterTint.Update(Time.deltaTime));
            CommandLinePreview();
        }

        /// <summary>
        /// Runs the "-cbg-preview &lt;a&gt; &lt;b&gt; [size] [quit]" arguments across several
        /// frames. It waits for the main menu, starts one PreviewCommand, then waits until that
        /// command stops running, flushes its output and quits if asked. _cliStarted and _cliDone
        /// make each phase happen only once.
        /// </summary>
        private void CommandLinePreview()
        {
            if (_cliDone) return;
            string[] args = System.Environment.GetCommandLineArgs();
            int i = System.Array.IndexOf(args, "-cbg-preview");
            // If the flag is missing, or fewer than two values follow it, the check is switched
            // off for the rest of the session.
            if (i < 0 || i + 2 >= args.Length) { _cliDone = true; return; }
            if (!_cliStarted)
            {
                // It returns without setting any flag, so the same check is tried again next frame
                // until both instances exist.
                if (FejdStartup.instance == null || WorldGenerator.instance == null) return; // not at the main menu yet
                // The fourth value counts as the size only if it parses as an integer. For
                // example, "-cbg-preview a b quit" gives size "1024" because "quit" fails to
                // parse, and the quit check below still finds it.
                string size = args.Length > i + 3 && int.TryParse(args[i + 3], out _) ? args[i + 3] : "1024";
                new PreviewCommand().Run(new[] { args[i + 1], args[i + 2], size });
                _cliStarted = true;
            }
            else if (!PreviewCommand.Running)
            {
                PreviewCommand.Flush();
                _cliDone = true;
                // Any "quit" from the flag onward counts, whether or not a size was given.
                if (args.Skip(i).Contains("quit")) { Log.Info("Command-line preview finished; quitting."); Application.Quit(); }
            }
        }

        private void OnDestroy()
        {
            _harmony.UnpatchSelf();
        }

    }

    /// <summary>
    /// Bind must run before GuaranteedLocations can read the live setting; until then the built-in
    /// default list is parsed.
    /// </summary>
    internal static class PluginConfig
    {
        public const string DefaultGuaranteed = "StartTemple, Eikthyrnir, GDKing, Bonemass, Dragonqueen, GoblinKing, Mistlands_DvergrBossEntrance1, FaderLocation, Vendor_BlackForest, Hildir_camp, Hildir_cave, BogWitch_Camp";
        /// <summary>
        /// Bind treats a stored value equal to one of these as an outdated default and replaces it
        /// with DefaultGuaranteed.
        /// </summary>
        private static readonly string[] OldDefaults =
        {
            "StartTemple, Eikthyrnir, GDKing, Bonemass, Dragonqueen, GoblinKing, Mistlands_DvergrBossEntrance1, FaderLocation, Vendor_BlackForest, Hildir_camp, BogWitch_Camp"
        };
        private static BepInEx.Configuration.ConfigEntry<string> s_guaranteed;
        private static string s_cacheSource;
        private static string[] s_cache = new string[0];

        public static void Bind(BepInEx.Configuration.ConfigFile config)
        {
            s_guaranteed = config.Bind("Locations", "Guaranteed", DefaultGuaranteed,
                "Location prefab names (comma-separated) that a preset world must have at least one of. If vanilla's placement (with the preset's limits) places "
                + "none, it gets an extra, very relaxed pass (every location below half its quantity already gets one relaxed pass). The biome is never relaxed. Server / single player only.");
            // The match is exact after trimming the ends, so any list the user has edited, even by
            // spacing or case, is kept.
            if (Array.IndexOf(OldDefaults, s_guaranteed.Value.Trim()) >= 0)
            {
                s_guaranteed.Value = DefaultGuaranteed;
                Log.Info("Locations / Guaranteed: updated from an older default (now includes Hildir_cave).");
            }
        }

        public static string[] GuaranteedLocations()
        {
            string source = s_guaranteed?.Value ?? DefaultGuaranteed;
            // It re-splits only when the config string is a different instance from the one last
            // parsed. An unchanged value returns the same cached array, which callers share.
            if (!ReferenceEquals(source, s_cacheSource))
            {
                // Commas and semicolons both separate names, and blank entries are dropped: "A, ;B
                // ,, C" yields A, B and C.
                s_cache = source.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
                s_cacheSource = source;
            }
            return s_cache;
        }
    }
}
