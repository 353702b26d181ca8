/*
 * Manages the mod's files on disk. It seeds the presets folder with the shipped presets and a
 * README that is rewritten on every call, lists and locates preset files by name, and parses them
 * into Preset objects while logging every failure. It also keeps a per-world copy of the chosen
 * preset beside the world save: AssignToWorld writes or removes that copy when a world is created,
 * and ReadWorldPreset reads it back on later loads, so a world keeps the text it was created with.
 * A world's copy is named after its m_worldName, or after m_name when that is empty. Every path is
 * rebuilt from PresetsDir or the game's save roots on each call; nothing is cached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using ConfigurableBiomeGeneration.Core;

namespace ConfigurableBiomeGeneration.Game
{
    /// <summary>
    /// Where the mod keeps files on disk: preset definitions, the per-world preset copies, and preview images.
    /// </summary>
    internal static class PresetFiles
    {
        /// <summary>A world's preset lives next to the world save as &lt;world name&gt;.cbg.yaml.</summary>
        public const string WorldSuffix = ".cbg.yaml";

        /// <summary>The mod's own folder inside BepInEx/config.</summary>
        public static string RootDir => Path.Combine(Paths.ConfigPath, "ConfigurableBiomeGeneration");

        /// <summary>Every file in this folder (.yaml / .yml) is a selectable preset. Editing a file here has no
        /// effect on worlds that already exist: while a world is being created its preset is copied next to the
        /// world save, and worlds use that copy after that.</summary>
        public static string PresetsDir => Path.Combine(RootDir, "presets");

        /// <summary>Preview renders (cbg_preview) land here.</summary>
        public static string PreviewsDir => Path.Combine(RootDir, "previews");

        /// <summary>Creates the folders and the shipped presets/README.txt. The default preset is only written when
        /// missing, so a player's edits to it survive; the README is rewritten each start so it tracks this version.</summary>
        public static void EnsureDefaults()
        {
            // CreateDirectory also creates RootDir, and it does nothing when the folders already
            // exist, so this line can run on every start. Every later write in this method goes
            // into this folder.
            Directory.CreateDirectory(PresetsDir);
            // The default preset's file name is fixed. Changing it here leaves any file with the
            // old name in place and writes a new default beside it.
            var inverted = Path.Combine(PresetsDir, "inverted-compact.yaml");
            // A missing default is written fresh, so a player who deletes it gets it back on the
            // next start. An existing file goes through the compare-and-replace branch below
            // instead.
            if (!File.Exists(inverted))
            {
                // The same literal is written again in the replacement branch below. The two texts
                // must stay identical, or a freshly written default and a replaced one will
                // differ.
                File.WriteAllText(inverted,
                    "# Configurable Biome Generation preset. Every field is explained in README.txt next to this file.\n"
                    + "# A world copies its preset when it is created (<world>.cbg.yaml next to the world save),\n"
                    + "# so editing this file later does not change worlds that already exist.\n"
                    + "name: Inverted Compact\nworldRadius: 2500\nedgeSize: 100\n"
                    + "# Oval land, long side east-west. Every ring keeps its width in metres all the way round, so the\n"
                    + "# extra room goes to the middle: the Mistlands grows most. The coast keeps poleGap of sea to the\n"
                    + "# Ashlands / Deep North and edgeGap to the world edge.\n"
                    + "landShape: { eastWest: 2300, northSouth: 1900, poleGap: 150, edgeGap: 150 }\n"
                    + "flattenCentre: false\n"
                    + "borderNoise: { amplitude: 120, wavelength: 600 }\nborderBlend: 200\n"
                    + "borderBlendOverrides: { Mistlands-Plains: 300, Plains-Swamp: 120, Swamp-BlackForest: 120 }\n"
                    + "rings:\n"
                    + "  - { biome: Mistlands,   to: 0.21 }\n"
                    + "  - { biome: Plains,      to: 0.40 }\n"
                    + "  - { biome: Swamp,       to: 0.58 }\n"
                    + "  - { biome: BlackForest, to: 0.82 }\n"
                    + "  - { biome: Meadows,     to: 1.00 }\n"
                    + "mountains: { coverage: 0.10, style: ridges, foothillWidth: 250, minBaseHeight: 0.4, allowedRings: [Swamp, BlackForest] }\n"
                    + "rivers: { mainCount: 6, reachCentre: true, tributaries: 2, minWidth: 30, maxWidth: 50, depth: 6, meander: 0.35, marshWidth: [2, 6] }\n"
                    + "ponds: { perKm2: 3, minRadius: 15, maxRadius: 70, depth: 4, connectToRivers: 0.3 }\n"
                    + "biomeHeight: { Swamp: { waterTarget: 0.5 } }\n"
                    + "poles: { scaleWithWorld: true }\nlocations: { countMultiplier: auto, invertDistances: true }\n"
                    + "# Optional (defaults shown):\n"
                    + "# coastWidth: 150\n# landFloor: 0.17\n# seaDepth: 30\n"
                    + "# mountains: wavelength 700, lift 0.4\n"
                    + "# rivers: centreLake 90, bank 30, vanillaStreams false\n");
                // Logged only when the file did not exist, so the log shows when the default was
                // created.
                Log.Info($"Wrote the default preset {inverted}");
            }
            else
            {
                // Keep the shipped default in step with this version: replace the preset only when it is still the
                // previous version's untouched shipped default. A player who edited it, or added their own presets,
                // keeps theirs; worlds already created keep their own copy either way.
                var current = Normalise(File.ReadAllText(inverted));
                // Normalise removes line-ending and leading/trailing whitespace differences, so a
                // file whose line endings were converted still matches a known shipped text. Any
                // other difference, even one changed number or comment, counts as a player's edit
                // and leaves the file untouched. When PresetTexts.PreviousDefaults is empty, Any
                // is false and the file is never replaced.
                if (PresetTexts.PreviousDefaults.Any(old => Normalise(old) == current))
                {
                    // Overwrites the whole file with the same text that is written for a missing
                    // default above.
                    File.WriteAllText(inverted,
                        "# Configurable Biome Generation preset. Every field is explained in README.txt next to this file.\n"
                        + "# A world copies its preset when it is created (<world>.cbg.yaml next to the world save),\n"
                        + "# so editing this file later does not change worlds that already exist.\n"
                        + "name: Inverted Compact\nworldRadius: 2500\nedgeSize: 100\n"
                        + "# Oval land, long side east-west. Every ring keeps its width in metres all the way round, so the\n"
                        + "# extra room goes to the middle: the Mistlands grows most. The coast keeps poleGap of sea to the\n"
                        + "# Ashlands / Deep North and edgeGap to the world edge.\n"
                        + "landShape: { eastWest: 2300, northSouth: 1900, poleGap: 150, edgeGap: 150 }\n"
                        + "flattenCentre: false\n"
                        + "borderNoise: { amplitude: 120, wavelength: 600 }\nborderBlend: 200\n"
                        + "borderBlendOverrides: { Mistlands-Plains: 300, Plains-Swamp: 120, Swamp-BlackForest: 120 }\n"
                        + "rings:\n"
                        + "  - { biome: Mistlands,   to: 0.21 }\n"
                        + "  - { biome: Plains,      to: 0.40 }\n"
                        + "  - { biome: Swamp,       to: 0.58 }\n"
                        + "  - { biome: BlackForest, to: 0.82 }\n"
                        + "  - { biome: Meadows,     to: 1.00 }\n"
                        + "mountains: { coverage: 0.10, style: ridges, foothillWidth: 250, minBaseHeight: 0.4, allowedRings: [Swamp, BlackForest] }\n"
                        + "rivers: { mainCount: 6, reachCentre: true, tributaries: 2, minWidth: 30, maxWidth: 50, depth: 6, meander: 0.35, marshWidth: [2, 6] }\n"
                        + "ponds: { perKm2: 3, minRadius: 15, maxRadius: 70, depth: 4, connectToRivers: 0.3 }\n"
                        + "biomeHeight: { Swamp: { waterTarget: 0.5 } }\n"
                        + "poles: { scaleWithWorld: true }\nlocations: { countMultiplier: auto, invertDistances: true }\n"
                        + "# Optional (defaults shown):\n"
                        + "# coastWidth: 150\n# landFloor: 0.17\n# seaDepth: 30\n"
                        + "# mountains: wavelength 700, lift 0.4\n"
                        + "# rivers: centreLake 90, bank 30, vanillaStreams false\n");
                    // Logged only when the file was actually replaced; an edited default produces
                    // no message at all.
                    Log.Info($"Updated the unedited default preset {inverted} to this version's default (worlds already created keep their own copy).");
                }
            }
            // The round preset is only ever written when it is missing. Unlike the main default,
            // it is never compared or replaced, so an existing copy stays exactly as it is.
            var round = Path.Combine(PresetsDir, "inverted-compact-round.yaml");
            if (!File.Exists(round))
            {
                // The text comes from PresetTexts.RoundPreset, not from an inline literal like the
                // main default.
                File.WriteAllText(round, PresetTexts.RoundPreset);
                Log.Info($"Wrote the round preset {round}");
            }
            // Unconditional overwrite on every call: anything a player writes into README.txt is
            // lost the next time this runs. The file ends in .txt, so List never offers it as a
            // preset.
            File.WriteAllText(Path.Combine(PresetsDir, "README.txt"),
                "Configurable Biome Generation - presets\n"
                + "========================================\n\n"
                + "Every *.yaml / *.yml file in this folder is a preset. The new-world screen lists them in the\n"
                + "'Biome preset' drop-down (plus 'Vanilla (off)', the default). When you create a world with a\n"
                + "preset, the preset is copied next to the world save as <worldname>.cbg.yaml. That copy is what\n"
                + "the world uses from then on: editing or deleting the files here never changes an existing world,\n"
                + "and a world without a .cbg.yaml generates exactly like vanilla.\n\n"
                + "This README is rewritten every time the game starts. inverted-compact.yaml is only written when\n"
                + "it is missing, so your edits to it stay. Copy it to a new file name to make your own presets.\n\n"
                + "Units: distances are metres from the world centre. 'Base height' is Valheim's internal terrain\n"
                + "value before biome detail is added: x200 gives metres, the water line is 30 m (base 0.15).\n\n"
                + "Fields\n------\n"
                + "name             Display name (shown in the log and the preview legend).\n\n"
                + "worldRadius      Radius of the playable world in metres (vanilla 10000). Allowed 1000..10000.\n"
                + "                 Replaces vanilla's 10000 everywhere the generator, the world edge (push-back,\n"
                + "                 wind, water drop), location placement and the minimap depend on it.\n\n"
                + "edgeSize         Width of the edge ocean past worldRadius (vanilla 500). The world ends at\n"
                + "                 worldRadius + edgeSize. Allowed 50..1000.\n\n"
                + "landRadius       Everything inside this radius is land (apart from the coast band and small\n"
                + "                 dips); between landRadius and worldRadius is a sea ring. Must be at most\n"
                + "                 worldRadius, and landRadius + borderNoise.amplitude must not pass worldRadius.\n\n"
                + "landShape        Optional: oval land instead of a circle (replaces landRadius). Missing = round.\n"
                + "  eastWest       Semi-axis (m) of the coastline towards east and west.\n"
                + "  northSouth     Semi-axis (m) towards north and south (keep it at about 1900 in a 2500 m world\n"
                + "                 so the coast stays clear of the Ashlands and Deep North).\n"
                + "  poleGap        [150] Least sea (m) between the coast and the Ashlands / Deep North regions.\n"
                + "                 Where the oval (plus border noise) would come closer, the coast is pulled back\n"
                + "                 locally; only the outer ~400 m move, the inner rings keep their shape. 0 = off.\n"
                + "  edgeGap        [150] Least sea (m) between the coast and worldRadius, the same way. 0 = off.\n"
                + "                 On oval land every ring border is an ellipse with both semi-axes the same\n"
                + "                 number of metres shorter than the coast's, so rings keep about the same width\n"
                + "                 all the way round and the extra east-west room goes to the middle (the\n"
                + "                 Mistlands grows most). Ring 'to' values count from the centre to the coast along\n"
                + "                 the shorter axis: to 0.82 lies 18% of that axis (342 m with northSouth 1900)\n"
                + "                 inside the coast. With eastWest 2300 / northSouth 1900 the Mistlands (to 0.21)\n"
                + "                 is an 800 x 400 m oval. Location distance limits, alt-biome slices, rivers and\n"
                + "                 ponds follow the oval too.\n\n"
                + "flattenCentre    Vanilla squeezes tall terrain within about 1000 m of the centre so the spawn\n"
                + "                 has no high mountains. false (default) turns that off; true keeps it.\n\n"
                + "borderNoise      Makes ring borders and the coast wobble instead of being perfect circles.\n"
                + "  amplitude      How far (m) a border wanders in or out. 0 = perfect circles.\n"
                + "  wavelength     Typical distance (m) between two bulges. The noise is seeded from the world seed.\n\n"
                + "borderBlend      [200] Width (m) of the band across each ring border where the terrain of the two\n"
                + "                 rings is mixed (half on each side, smooth), so biomes with different height rules\n"
                + "                 (Swamp vs Black Forest, Plains vs Mistlands...) meet without a step. Inside the land\n"
                + "                 radius the terrain is one smooth function of position whatever biome the game asks\n"
                + "                 for, so its 64 m terrain chunks always meet. 0 = no mixing.\n\n"
                + "borderBlendOverrides  Band width for particular borders, e.g. { Mistlands-Plains: 300,\n"
                + "                 Plains-Swamp: 120 } (either order). Default: Mistlands-Plains 300 (the Mistlands\n"
                + "                 height function is very different), Plains-Swamp and Swamp-BlackForest 120 (so\n"
                + "                 the Swamp stays wet up to its edges).\n\n"
                + "rings            The land biomes from the centre outwards. Each ring has:\n"
                + "  biome          Meadows, BlackForest, Swamp, Plains, Mistlands, Mountain, AshLands, DeepNorth or Ocean.\n"
                + "  to             Outer edge of the ring as a fraction of landRadius (0..1). Each 'to' must be\n"
                + "                 larger than the one before, and the last ring must end at 1.0 (the coast).\n\n"
                + "mountains        Where Mountain appears.\n"
                + "  coverage       Share of the land (inside landRadius) that should be Mountain, 0..0.6\n"
                + "                 (default 0.10). A smooth mountain layer raises the ground in the allowed rings\n"
                + "                 over wide foothills; its threshold is calibrated for each world seed so the\n"
                + "                 share comes out about right. Mountain is where the base height passes\n"
                + "                 minBaseHeight, as in vanilla, so the snow sits on the upper slopes.\n"
                + "                 Vanilla high ground counts too. 0 = only vanilla's own high ground.\n"
                + "  style          ridges (long ranges, default) or blobs (rounder massifs).\n"
                + "  wavelength     [700] Typical spacing (m) between ranges.\n"
                + "  lift           [0.4] Base height added at the core of a range (0.4 = peaks around 200 m).\n"
                + "  foothillWidth  [250] Metres over which the ground climbs from the surrounding land into a range.\n"
                + "                 The mountain layer is one continuous height field: wider = gentler slopes.\n"
                + "  minBaseHeight  Base height above which terrain becomes Mountain (vanilla 0.4).\n"
                + "  allowedRings   Ring biomes that may have mountains (e.g. [Swamp, BlackForest]). In the other\n"
                + "                 rings tall terrain is squeezed below the mountain line, like vanilla's spawn area.\n\n"
                + "rivers           The world's own rivers (vanilla's big rivers are off in preset worlds).\n"
                + "  mainCount      Main rivers, spread evenly round the circle with some jitter (0..16, 0 = none).\n"
                + "                 Each starts in the sea ring and winds inwards through every ring.\n"
                + "  reachCentre    true: the main rivers meet in a lake at the centre. false: they end at the\n"
                + "                 inner ring's edge.\n"
                + "  tributaries    Branches per main river (0..6); each ends in a pond.\n"
                + "  minWidth       Water width (m) upstream / at the centre (default 30).\n"
                + "  maxWidth       Water width (m) at the mouth (default 50).\n"
                + "  depth          Bed depth (m) below the water line along the whole river (default 6), so a\n"
                + "                 Karve or Longship can sail from the ocean to the centre.\n"
                + "  meander        0 = straight spokes .. 1 = very winding (default 0.35).\n"
                + "  centreLake     [90] Radius (m) of the centre lake.\n"
                + "  marshWidth     [2, 6] Width range (m) of the marsh shelf along the banks: a shallow, tufted\n"
                + "                 strip from about 1 m under water to 0.3 m above, varying every 20-40 m and\n"
                + "                 separately on each bank; the waterline itself wanders. Narrower in mountain\n"
                + "                 gorges and in the inner ring. Ponds get half of it.\n"
                + "  bank           [30] Narrowest bank (m) between the shelf and the terrain; banks widen with\n"
                + "                 the height they climb (about 3 m per metre, up to 200 m).\n"
                + "  vanillaStreams [false] Keep vanilla's small streams as well.\n"
                + "                 Rivers are carved last, after every biome and mountain adjustment, and the ring\n"
                + "                 biome continues along them (no Mountain biome in a river gorge).\n\n"
                + "ponds            Ponds and small lakes on the land rings (not in the inner ring, not on mountains).\n"
                + "  perKm2         How many per km2 of land (default 3).\n"
                + "  minRadius      Smallest radius in metres (default 15).\n"
                + "  maxRadius      Largest radius in metres (default 70). Shores are noise-shaped, not circles.\n"
                + "  depth          Depth below the water line in metres (default 4).\n"
                + "  connectToRivers  Share of the ponds that sit on a river (default 0.3).\n\n"
                + "biomeHeight      Per-biome terrain adjustment, e.g. { Swamp: { waterTarget: 0.25 } }.\n"
                + "  offset         Metres added to that biome's terrain (before rivers and ponds).\n"
                + "  waterTarget    Instead of guessing an offset: the share (0..0.95) of that biome's ground that\n"
                + "                 should lie under the water line before rivers and ponds. The offset is\n"
                + "                 calibrated for each world seed (for Swamp: measured on the finished terrain\n"
                + "                 of everything labelled Swamp). Default: Swamp waterTarget 0.5 (vanilla marsh\n"
                + "                 sits almost entirely under water in a world like this).\n\n"
                + "poles            Ashlands (south) and Deep North (north).\n"
                + "  scaleWithWorld true: vanilla's shapes, circle radii, offsets, the sea gap, the Ashlands\n"
                + "                 terrain/lava constants and the Ashlands water colour are scaled by\n"
                + "                 worldRadius / 10000, so both sit at their ends of the world past a sea gap.\n"
                + "                 false: vanilla sizes (in a small world they then mostly lie outside it).\n\n"
                + "locations        Points of interest (dungeons, bosses, traders, the start temple).\n"
                + "  countMultiplier  auto = (worldRadius / 10000)^2, or a number between 0 and 1. Every location\n"
                + "                 vanilla places keeps at least 1.\n"
                + "  invertDistances  true: vanilla's distance limits are mirrored over landRadius (vanilla's\n"
                + "                 centre becomes the coast), matching rings that run from Mistlands in the middle\n"
                + "                 to Meadows at the coast. false: they are only scaled by landRadius / 10000.\n"
                + "                 Ashlands- and Deep North-only locations are always scaled, never mirrored.\n"
                + "                 Distances to similar locations are scaled by worldRadius / 10000, and a ring\n"
                + "                 that has little room (the small Mistlands centre) gets fewer locations instead of\n"
                + "                 failing. Any location that ends below half its count gets a second pass with\n"
                + "                 looser altitude, slope, vegetation and spacing (never another biome); boss\n"
                + "                 altars, Haldor, Hildir (camp and cave), the Bog Witch and the start temple get a\n"
                + "                 third, looser pass if still missing (list: Locations / Guaranteed in the BepInEx\n"
                + "                 config). The log ends with a table of requested and placed counts.\n\n"
                + "Fields that are missing from a preset use the defaults described here, so a preset written by\n"
                + "an older version of the mod gets mountains, rivers, ponds and the Swamp adjustment as well.\n\n"
                + "Optional fields (defaults in brackets)\n--------------------------------------\n"
                + "coastWidth       [150]  Band (m) inside landRadius where land blends down into the sea ring.\n"
                + "landFloor        [0.17] Base height low land is lifted to inside landRadius. 0.17 is just above\n"
                + "                        the water line once biome detail is added; lower values leave more lakes.\n"
                + "seaDepth         [30]   Depth (m) of the sea ring below the water line (deep enough for serpents).\n\n"
                + "Console commands (F5; launch the game with -console)\n----------------------------------------------------\n"
                + "cbg_preview <preset> <seed> [size]   Writes <seed>_height.png, _biome.png, _rivers.png and\n"
                + "                                     _legend.txt to ../previews/ without loading a world. The\n"
                + "                                     legend checks that boats can reach the centre on every river.\n"
                + "                                     <preset> is a file name here (without .yaml) or 'vanilla'.\n"
                + "cbg_probe [x z]                      Biome, base height, terrain height and ring at a point of\n"
                + "                                     the loaded world (default: where you stand).\n"
                + "cbg_profile <angle> [step=2]         Walks a radius of the loaded world (0 = north, 90 = east)\n"
                + "                                     and writes the terrain the game builds there to\n"
                + "                                     ../previews/profile_<angle>.csv; logs the largest height\n"
                + "                                     jump near each ring border and the coast.\n"
                + "cbg_profile all [step=2] [angles=360] Sweeps every radius in the background; every jump over\n"
                + "                                     2.5 m per 2 m goes to ../previews/profile_all.csv and a\n"
                + "                                     summary by place (ring border, river bank, mountain...)\n"
                + "                                     goes to the console.\n");
        }

        /// <summary>
        /// Converts \r\n to \n and trims both ends. Interior whitespace and lone \r characters are
        /// still compared as they are. Example: "a\r\nb\n" and "a\nb" both become "a\nb", so they
        /// count as the same text.
        /// </summary>
        private static string Normalise(string s) => s.Replace("\r\n", "\n").Trim();

        /// <summary>File names (not paths) of all presets, sorted, case-insensitive.</summary>
        public static List<string> List()
        {
            // With no presets folder there is nothing to list. Returning an empty list here spares
            // callers the exception Directory.GetFiles throws for a missing folder.
            if (!Directory.Exists(PresetsDir)) return new List<string>();
            // GetFiles is not recursive, so files in subfolders are ignored. The extension test
            // ignores case, so X.YAML is accepted. Results are bare file names sorted by ordinal
            // comparison ignoring case, which puts "B.yaml" and "b.yml" next to each other.
            return Directory.GetFiles(PresetsDir)
                .Where(f => f.EndsWith(".yaml", StringComparison.OrdinalIgnoreCase)
                         || f.EndsWith(".yml", StringComparison.OrdinalIgnoreCase))
                .Select(Path.GetFileName).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>Full path for a preset given as a file name (.yaml / .yml tried in that order), or null.</summary>
        public static string Find(string name)
        {
            // Null, empty or whitespace-only names give null before any path is built.
            if (string.IsNullOrWhiteSpace(name)) return null;
            // The name as given is tried first, so "inverted-compact" and "inverted-compact.yaml"
            // resolve to the same file. For a name without an extension, .yaml wins over .yml when
            // both exist.
            foreach (var candidate in new[] { name, name + ".yaml", name + ".yml" })
            {
                // Candidates are looked up inside PresetsDir only, so a preset kept anywhere else
                // is not found by name.
                var path = Path.Combine(PresetsDir, candidate);
                // The first candidate that exists as a file wins; a folder with a matching name
                // does not count.
                if (File.Exists(path)) return path;
            }
            // Null tells the caller the preset was not found. Nothing is logged here, so the
            // caller decides how to report it.
            return null;
        }

        /// <summary>Parses a preset file; logs the errors and returns null when it is broken.</summary>
        public static Preset Load(string path, string what)
        {
            string text;
            // Any read failure, such as a missing file, denied access or an I/O error, is logged
            // under the what label and becomes null. That is the same result as a file that fails
            // to parse, so callers need only one null check.
            try { text = File.ReadAllText(path); }
            catch (Exception ex) { Log.Error($"{what}: can't read {path}: {ex.Message}"); return null; }
            // The path is appended to the label, so parse errors name the file they came from.
            return Parse(text, $"{what} ({path})");
        }

        /// <summary>
        /// Takes text rather than a path, so a world's copy returned by ReadWorldPreset can be
        /// parsed with the same error logging as a preset file.
        /// </summary>
        public static Preset Parse(string text, string what)
        {
            // PresetYaml.Parse reports its problems through errors. A null preset is the only
            // signal this method acts on.
            var preset = PresetYaml.Parse(text, out var errors);
            // Errors are logged one per indented line under the label. Anything left in errors
            // when a preset is returned is not logged here.
            if (preset == null)
                Log.Error($"{what} is not a usable preset:\n  " + string.Join("\n  ", errors));
            // Returns whatever PresetYaml.Parse produced, without further checks.
            return preset;
        }

        // ---- per-world copy -------------------------------------------------

        private static string WorldName(World world) =>
            !string.IsNullOrEmpty(world.m_worldName) ? world.m_worldName : world.m_name;

        /// <summary>
        /// Only cloud saves keep their own root. Every other file source maps to the local save
        /// root, so the preset copy for those worlds always sits in the local worlds folder.
        /// </summary>
        private static FileHelpers.FileSource WorldFolderSource(World world) =>
            world.m_fileSource == FileHelpers.FileSource.Cloud ? FileHelpers.FileSource.Cloud : FileHelpers.FileSource.Local;

        /// <summary>The preset copy next to a world's save (where Valheim keeps it).</summary>
        public static string WorldPresetPath(World world) =>
            Path.Combine(SaveSystem.GetWorldsSaveRootPath(WorldFolderSource(world)), WorldName(world) + WorldSuffix);

        /// <summary>The world's preset copy as text and where it was found; null when the world has none. The world's
        /// own folder is tried first, then the local save folder.</summary>
        public static string ReadWorldPreset(World world, out string path)
        {
            // The first candidate is the path AssignToWorld writes to. When nothing is found, path
            // is left pointing at it, so the out value is always set.
            path = WorldPresetPath(world);
            if (File.Exists(path)) return File.ReadAllText(path);
            // For a non-cloud world this is the same string as the first path, and the comparison
            // below skips it. Only cloud worlds get a second look in the local folder.
            var local = Path.Combine(SaveSystem.GetWorldsSaveRootPath(FileHelpers.FileSource.Local), WorldName(world) + WorldSuffix);
            if (local != path && File.Exists(local))
            {
                // path now reports where the text actually came from: the local folder rather than
                // the world's own root.
                path = local;
                return File.ReadAllText(local);
            }
            // Null means there is no copy in either place, and the world is treated as vanilla.
            return null;
        }

        /// <summary>The world's preset copy next to its save: copies <paramref name="presetFile"/> over any existing
        /// copy, or removes the copy when <paramref name="presetFile"/> is null (vanilla world).</summary>
        public static void AssignToWorld(World world, string presetFile)
        {
            // Always the world's own save root, with no local fallback as in ReadWorldPreset. For
            // a cloud world, a copy left in the local folder is therefore neither overwritten nor
            // deleted here.
            var path = WorldPresetPath(world);
            // Null is the vanilla choice. There is nothing to copy, but an old copy must go: a
            // leftover file with the same world name would make ReadWorldPreset treat the new
            // vanilla world as a preset world.
            if (presetFile == null)
            {
                // Deleting only when the file is present keeps the log quiet for a vanilla world
                // that never had a copy.
                if (File.Exists(path)) { File.Delete(path); Log.Info($"World '{WorldName(world)}' is vanilla: removed the old {path}"); }
                // Returns early so the copy steps below never run with a null source.
                return;
            }
            // The save root may not exist yet, for example before the first world is saved, and
            // File.Copy does not create folders.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // overwrite: true replaces a copy left by an earlier world with the same name. A
            // missing presetFile makes File.Copy throw, and nothing here catches the exception.
            File.Copy(presetFile, path, overwrite: true);
            // Only the source's file name is logged; the destination is logged as its full path.
            Log.Info($"World '{WorldName(world)}' uses preset {Path.GetFileName(presetFile)}: copied to {path}");
        }
    }
}
