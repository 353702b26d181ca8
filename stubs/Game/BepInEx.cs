/*
 * Stand-in for BepInEx: the plugin attributes, the base plugin class with its logger and config
 * file, the loaded-plugin table and the paths. The host program fills these the way BepInEx's
 * loader does.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public System.Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.Parse(Version);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInIncompatibility : Attribute
    {
        public string IncompatibilityGUID { get; }
        public BepInIncompatibility(string IncompatibilityGUID) { this.IncompatibilityGUID = IncompatibilityGUID; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; }
    }

    /// <summary>A plugin: its Logger and its ConfigFile are handed in by the loader before Awake.</summary>
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public ManualLogSource Logger { get; internal set; }
        public ConfigFile Config { get; internal set; }

        /// <summary>What the loader does before Awake: name the log source and open &lt;config&gt;/&lt;GUID&gt;.cfg.</summary>
        public void Setup(BepInPlugin meta)
        {
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Bootstrap
{
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
    }

    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    /// <summary>Writes each line to standard output as "[Level: Source] message".</summary>
    public class ManualLogSource
    {
        private static readonly object Lock = new object();
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        /// <summary>
        /// Writes straight to standard output under a lock, unlike BepInEx, where a log source only
        /// raises an event that its registered listeners write out.
        /// </summary>
        private void Write(string level, object data)
        {
            lock (Lock) System.Console.Out.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>A config file of "[Section]" headers and "Key = Value" lines; every change is saved at once.</summary>
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<(string, string), string> _stored = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    int eq = line.IndexOf('=');
                    _stored[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        /// <summary>The entry of a section and key: the one bound before, or a new one holding the stored value.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var bound = _entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Section == section && e.Key == key);
            if (bound != null) return bound;
            var entry = new ConfigEntry<T>(this, section, key, description, defaultValue);
            // A stored value that does not convert makes Convert.ChangeType throw out of Bind in
            // this stub, while BepInEx logs a warning and keeps the default value.
            if (_stored.TryGetValue((section, key), out var text))
                entry.SetSilently((T)Convert.ChangeType(text, typeof(T), System.Globalization.CultureInfo.InvariantCulture));
            _entries.Add(entry);
            Save();
            return entry;
        }

        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            // Only bound entries are written, so a stored key that nothing has bound yet is
            // dropped from the file on the first save; BepInEx writes such orphaned entries back.
            var lines = new List<string>();
            foreach (var group in _entries.GroupBy(e => e.Section))
            {
                lines.Add("[" + group.Key + "]");
                lines.Add("");
                foreach (var e in group)
                {
                    lines.Add("## " + e.Description);
                    lines.Add(e.Key + " = " + e.BoxedValue);
                    lines.Add("");
                }
            }
            File.WriteAllLines(_path, lines);
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; protected set; }
        public string Key { get; protected set; }
        public string Description { get; protected set; }
        public abstract object BoxedValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, string description, T value)
        {
            _file = file; Section = section; Key = key; Description = description; _value = value;
        }

        internal void SetSilently(T value) => _value = value;

        public T Value
        {
            get => _value;
            // Saves the file but raises no SettingChanged event, unlike BepInEx, which raises one
            // on each change of value.
            set { _value = value; _file.Save(); }
        }

        public override object BoxedValue => _value;
    }
}
