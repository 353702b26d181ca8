/*
 * Stand-in for Jotunn: its GUID, console commands and the command manager that runs them, the
 * drop-down builder of its GUI manager and the network-compatibility attribute.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Configs
{
    /// <summary>Options of a registered console command (the namespace the plugin imports).</summary>
    public sealed class CommandOptions { }
}

namespace Jotunn.Entities
{
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public abstract void Run(string[] args);
        public virtual List<string> CommandOptionList() => new List<string>();
    }
}

namespace Jotunn.Managers
{
    using Jotunn.Entities;

    public sealed class CommandManager
    {
        public static CommandManager Instance { get; } = new CommandManager();
        public readonly Dictionary<string, ConsoleCommand> Commands = new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);

        public void AddConsoleCommand(ConsoleCommand command) => Commands[command.Name] = command;

        /// <summary>What the game's console does with a typed line: the first word names the command, the rest are its arguments.</summary>
        public bool TryRun(string line)
        {
            var words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || !Commands.TryGetValue(words[0], out var command)) return false;
            command.Run(words[1..]);
            return true;
        }
    }

    public sealed class GUIManager
    {
        public static GUIManager Instance { get; } = new GUIManager();

        /// <summary>A GameObject with a RectTransform and a Dropdown, placed under the given parent.</summary>
        public GameObject CreateDropDown(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, int fontSize, float width, float height)
        {
            var go = new GameObject("Dropdown", true);
            var rect = (RectTransform)go.transform;
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(width, height);
            go.transform.parent = parent;
            go.AddComponent<UnityEngine.UI.Dropdown>();
            return go;
        }
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }
    }
}
