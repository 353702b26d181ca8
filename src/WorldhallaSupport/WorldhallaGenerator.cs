/*
 * Plugs preset worlds into Worldhalla. Settings come from the preset chosen in PresetForm, from a
 * file named on the command line, or from the blob saved with a world. Every path ends in
 * PresetSettings.Checked, which parses the YAML and rejects broken or oversized presets with a
 * SettingsException. Generate then parses the carried YAML again, builds a Shape and a vanilla
 * engine for the seed, and prepares the engine while that shape is the active world. It hands both
 * to WorldState, which answers Worldhalla's later queries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using ConfigurableBiomeGeneration.Core;
using ConfigurableBiomeGeneration.Game;
using ConfigurableBiomeGeneration.Patches;
using Worldhalla.API;
using Worldhalla.API.Attributes;
using Worldhalla.API.Settings;
using Worldhalla.API.Settings.Controls;
using Worldhalla.API.World;
using Progress = System.IProgress<float>;

namespace ConfigurableBiomeGeneration.WorldhallaSupport
{
    /// <summary>
    /// The generator Worldhalla's world dialog offers for this mod: it builds a world from a biome preset chosen in the dialog
    /// or named on the command line.
    /// </summary>
    [WorldhallaWorldGenerator(Plugin.PluginGuid)]
    public sealed class WorldhallaGenerator : IWorldGenerator, ISettingsHandler
    {
        public WorldhallaGenerator()
        {
            // Construction fails while the mod is inactive, because none of the world-generation
            // patches this generator relies on were applied.
            if (!Plugin.WorldGenEnabled)
                throw new InvalidOperationException("Configurable Biome Generation is inactive (a conflicting world-generation mod is loaded, see its error above)");
        }

        public string Name => Plugin.PluginName;
        public string Moniker => "CBG";
        public string Description => "Biome presets: a land disc with biome rings, a sea ring, mountain ranges, boatable rivers, ponds and scaled poles.";
        public string Version => Plugin.PluginVersion;
        public IWorldGenerator.Feature[] Features => new IWorldGenerator.Feature[0];

        public ISettings DefaultSettings => PresetSettings.Default();

        public string CommandLineUsage => "<preset file name in BepInEx/config/ConfigurableBiomeGeneration/presets, e.g. inverted-compact>";

        public ISettings BuildSettingsFromBinaryBlob(byte[] data) => PresetSettings.Load(data);
        public ISettings BuildSettingsFromCommandLine(string settings) => PresetSettings.FromFile(settings?.Trim());

        /// <summary>The screen Worldhalla shows for this generator: one list of the preset files.</summary>
        public ISettingsForm CreateForm(ISettings current) => new PresetForm(current as PresetSettings ?? PresetSettings.Default());

        public IWorldState Generate(int seed, ISettings settings, Progress progress, CancellationToken cancellation)
        {
            // Settings of another type, or null, fall back to the default preset instead of
            // failing.
            var preset = settings as PresetSettings ?? PresetSettings.Default();
            // The preset is parsed again from the YAML text, which is what the settings carry; a
            // null result puts every problem into the exception message.
            Preset parsed = PresetYaml.Parse(preset.Yaml, out List<string> problems);
            if (parsed == null)
                throw new InvalidOperationException("preset '" + preset.Name + "' is not usable: " + string.Join("; ", problems));

            cancellation.ThrowIfCancellationRequested();
            var shape = new Shape(parsed, seed, preset.Yaml);
            var engine = VanillaEngine.Create(seed);
            progress?.Report(0.05f);
            // EnsurePrepared runs inside the ActiveWorld scope, so code that reads the active
            // world during preparation sees this shape. Disposing the token ends that scope before
            // Generate returns.
            using (ActiveWorld.Use(shape))
                WorldGenPatches.EnsurePrepared(engine, shape);
            // Cancellation is checked before the work and again after preparation; a cancel during
            // preparation is only noticed here.
            cancellation.ThrowIfCancellationRequested();
            progress?.Report(1f);

            // WorldhallaLink is told about the finished world before the state is returned.
            WorldhallaLink.Generated(seed, shape, engine);
            return new WorldState(shape, engine);
        }
    }

    /// <summary>
    /// Worldhalla settings: the preset file's content, carried in the world itself.
    /// The blob is a magic marker followed by the preset name, a newline and the YAML verbatim.
    /// </summary>
    public sealed class PresetSettings : ISettings
    {
        /// <summary>
        /// Every blob starts with the ASCII marker "CBG1", and Load rejects data that does not
        /// begin with it.
        /// </summary>
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("CBG1");
        public string Name { get; }
        public string Yaml { get; }
        /// <summary>
        /// This is set only through Checked after a successful parse, so Summary can use it without
        /// a null check.
        /// </summary>
        private readonly Preset _preset;

        private PresetSettings(string name, string yaml, Preset preset) { Name = name; Yaml = yaml; _preset = preset; }

        /// <summary>
        /// Every factory ends here. Parse problems become a SettingsException that shows at most
        /// the first three of them. The size limit counts the whole blob, marker and name included,
        /// and 65536 bytes is 64 KiB.
        /// </summary>
        public static PresetSettings Checked(string name, string yaml) // show Worldhalla's error instead of generating
        {
            Preset preset = PresetYaml.Parse(yaml, out List<string> problems);
            if (preset == null)
                throw new SettingsException("Preset '" + name + "' has errors: " + string.Join("; ", problems.Take(3)));
            var result = new PresetSettings(name, yaml, preset);
            if (result.SaveToBinaryBlob().Length > 65536) throw new SettingsException("Preset '" + name + "' is larger than 64 KiB");
            return result;
        }

        public static PresetSettings Default()
        {
            // It tries the "inverted-compact" file first. Any failure, whether the file is
            // missing, unreadable or invalid, falls back to the built-in YAML under a "(built-in)"
            // name.
            try { return FromFile(Path.GetFileNameWithoutExtension(PresetTexts.DefaultFileName)); }
            catch (Exception) { return Checked("inverted-compact (built-in)", BuiltInYaml); }
        }

        public static PresetSettings FromFile(string name)
        {
            if (string.IsNullOrEmpty(name)) throw new SettingsException("Name a preset file from BepInEx/config/ConfigurableBiomeGeneration/presets");
            PresetFiles.EnsureDefaults();
            // A null result from Find becomes an error naming the presets folder. The stored name
            // is the matched file's name without its extension, not the text that was passed in.
            string path = PresetFiles.Find(name) ?? throw new SettingsException("No preset '" + name + "' in " + PresetFiles.PresetsDir);
            return Checked(Path.GetFileNameWithoutExtension(path), File.ReadAllText(path));
        }

        public static PresetSettings Load(byte[] data)
        {
            // The data needs the marker plus at least one more byte; anything shorter, null, or
            // with a different prefix is rejected.
            if (data == null || data.Length < Magic.Length + 1 || !data.Take(Magic.Length).SequenceEqual(Magic))
                throw new SettingsException("Unrecognized Configurable Biome Generation settings");
            string text = Encoding.UTF8.GetString(data, Magic.Length, data.Length - Magic.Length);
            // The first newline ends the name, and everything after it, including further
            // newlines, is the YAML. For example, "CBG1inverted-compact\nname: ..." loads with the
            // name "inverted-compact".
            int newline = text.IndexOf('\n');
            if (newline < 0) throw new SettingsException("Configurable Biome Generation settings are truncated");
            return Checked(text.Substring(0, newline), text.Substring(newline + 1));
        }

        public byte[] SaveToBinaryBlob()
        {
            // Newlines in the name become spaces, so the first newline always marks where the YAML
            // starts; a name "a\nb" comes back from Load as "a b".
            byte[] text = Encoding.UTF8.GetBytes(Name.Replace('\n', ' ') + "\n" + Yaml);
            return Magic.Concat(text).ToArray();
        }

        public string Summary()
        {
            var p = _preset;
            // Rings are joined in preset order, which gives "Mistlands > Plains > Swamp >
            // BlackForest > Meadows" for the built-in YAML. A coverage of 0.10 prints as "10%",
            // and a preset without rivers or mountains shows 0.
            string rings = string.Join(" > ", p.Rings.Select(r => r.Biome));
            string shape = p.LandShape == null ? $"land {p.LandRadius:0} m" : $"oval land {p.LandShape.EastWest:0} x {p.LandShape.NorthSouth:0} m";
            return $"{p.Name} ({Name}): world radius {p.WorldRadius:0} m, {shape}, rings {rings}; " +
                   $"{p.Rivers?.MainCount ?? 0} rivers, mountains {(p.Mountains?.Coverage ?? 0f) * 100f:0}%";
        }

        /// <summary>
        /// Default uses this preset when no file can be loaded, and it still passes through Checked
        /// like any file.
        /// </summary>
        private const string BuiltInYaml = PresetTexts.DefaultPreset;
    }

    /// <summary>Worldhalla's create-world screen for this mod: choose a preset file.</summary>
    public sealed class PresetForm : ISettingsForm
    {
        private readonly Select _preset;
        private readonly List<string> _names;
        private readonly PresetSettings _builtIn; // used when no preset file is listed

        public PresetForm(PresetSettings current)
        {
            PresetFiles.EnsureDefaults();
            _names = PresetFiles.List().Select(Path.GetFileNameWithoutExtension).ToList();
            // With no preset files, the current settings become the only entry, and Build returns
            // them unchanged.
            if (_names.Count == 0) { _builtIn = current; _names.Add(current.Name); }
            // FindIndex gives -1 for a name that is not listed, and Math.Max turns that into the
            // first entry.
            int selected = Math.Max(0, _names.FindIndex(n => string.Equals(n, current.Name, StringComparison.OrdinalIgnoreCase)));
            _preset = new Select("Biome preset", _names, selected,
                "Preset file from BepInEx/config/ConfigurableBiomeGeneration/presets. The world keeps a copy; later edits to the file don't change it.");
            Controls = new Control[] { _preset };
        }

        public IReadOnlyList<Control> Controls { get; }

        /// <summary>
        /// The chosen file is read and checked only now, so edits made while the form is open are
        /// picked up, and errors surface as a SettingsException.
        /// </summary>
        public ISettings Build() => _builtIn ?? PresetSettings.FromFile(_names[_preset.Selected]);
    }
}
