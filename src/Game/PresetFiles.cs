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
            var inverted = Path.Combine(PresetsDir, PresetTexts.DefaultFileName);
            // A missing default is written fresh, so a player who deletes it gets it back on the
            // next start. An existing file goes through the compare-and-replace branch below
            // instead.
            if (!File.Exists(inverted))
            {
                File.WriteAllText(inverted, PresetTexts.DefaultPreset);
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
                    File.WriteAllText(inverted, PresetTexts.DefaultPreset);
                    // Logged only when the file was actually replaced; an edited default produces
                    // no message at all.
                    Log.Info($"Updated the unedited default preset {inverted} to this version's default (worlds already created keep their own copy).");
                }
            }
            // The round preset is only ever written when it is missing. Unlike the main default,
            // it is never compared or replaced, so an existing copy stays exactly as it is.
            var round = Path.Combine(PresetsDir, PresetTexts.RoundFileName);
            if (!File.Exists(round))
            {
                File.WriteAllText(round, PresetTexts.RoundPreset);
                Log.Info($"Wrote the round preset {round}");
            }
            // Unconditional overwrite on every call: anything a player writes into README.txt is
            // lost the next time this runs. The file ends in .txt, so List never offers it as a
            // preset.
            File.WriteAllText(Path.Combine(PresetsDir, "README.txt"), PresetTexts.Readme);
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
