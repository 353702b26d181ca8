/*
 * Adds a preset drop-down to the new-world panel and records the chosen preset file for the world
 * once it is created. The first time the panel opens, the drop-down is created and the rows below
 * the name field are moved down to make room; every opening refills it from the preset files. On
 * confirm, a prefix notes whether the name already existed, and a postfix assigns the chosen file,
 * or null for vanilla, only when a new world with that name now exists. Drop-down index 0 is
 * vanilla, and index i maps to s_files[i - 1].
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace ConfigurableBiomeGeneration.Patches
{
    // Adds a 'Biome preset' drop-down under the world name in the new-world panel and assigns the chosen
    // preset to the world once it has been created.
    internal static class NewWorldPanel
    {
        private const string VanillaOption = "Vanilla (off)";
        private const float Gap = 6f;
        /// <summary>
        /// Created once and reused every later time the panel opens.
        /// </summary>
        private static Dropdown s_dropdown;
        /// <summary>
        /// Preset files in drop-down order, offset by one for the vanilla entry.
        /// </summary>
        private static readonly List<string> s_files = new List<string>();
        private static readonly AccessTools.FieldRef<FejdStartup, World> MenuWorld =
            AccessTools.FieldRefAccess<FejdStartup, World>("m_world");

        public static void Apply(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(FejdStartup), "OnWorldNew"),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(NewWorldPanel), nameof(OnWorldNewPostfix))));
            harmony.Patch(AccessTools.Method(typeof(FejdStartup), "OnNewWorldDone"),
                prefix: new HarmonyMethod(AccessTools.Method(typeof(NewWorldPanel), nameof(OnNewWorldDonePrefix))),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(NewWorldPanel), nameof(OnNewWorldDonePostfix))));
        }

        private static void OnWorldNewPostfix(FejdStartup __instance)
        {
            Log.Guard("New-world preset drop-down", () =>
            {
                if (s_dropdown == null)
                {
                    Create(__instance);
                }
                Refresh();
            });
        }

        private static void Create(FejdStartup menu)
        {
            RectTransform nameField = menu.m_newWorldName.GetComponent<RectTransform>();
            var panel = (RectTransform)nameField.parent;
            Vector2 fieldSize = nameField.rect.size;
            // The drop-down is at least 30 tall, and the rows move down by its height plus the
            // gap: a 40-tall name field gives a shift of 46.
            float height = Mathf.Max(30f, fieldSize.y);
            float shift = height + Gap;

            // everything below the name field in the same anchoring moves down to make room
            var moved = new StringBuilder();
            foreach (RectTransform child in panel.Cast<Transform>().OfType<RectTransform>())
            {
                // Hidden children are left where they are.
                if (child == nameField || !child.gameObject.activeSelf)
                {
                    continue;
                }
                // Only children more than 1 unit below the name field that share its anchors are
                // moved, since positions under other anchors can't be compared.
                if (child.anchoredPosition.y < nameField.anchoredPosition.y - 1f &&
                    child.anchorMin == nameField.anchorMin && child.anchorMax == nameField.anchorMax)
                {
                    child.anchoredPosition -= new Vector2(0f, shift);
                    moved.Append(" " + child.name);
                }
            }

            GameObject dropdownObject = GUIManager.Instance.CreateDropDown(panel, nameField.anchorMin, nameField.anchorMax,
                Vector2.zero, 18, fieldSize.x, height);
            dropdownObject.name = "CBG_BiomePreset";
            RectTransform rect = dropdownObject.GetComponent<RectTransform>();
            rect.pivot = nameField.pivot;
            // Takes the space the moved rows left free, directly under the name field, at the same
            // width.
            rect.anchoredPosition = nameField.anchoredPosition - new Vector2(0f, shift);
            rect.sizeDelta = new Vector2(nameField.sizeDelta.x, height);
            dropdownObject.transform.SetSiblingIndex(nameField.GetSiblingIndex() + 1);
            s_dropdown = dropdownObject.GetComponent<Dropdown>();

            // Logs each child's name, position and size so the resulting layout can be checked.
            string layout = string.Join("; ", panel.Cast<Transform>().OfType<RectTransform>()
                .Select(c => $"{c.name} {c.anchoredPosition} {c.sizeDelta}"));
            Log.Info(string.Format("New-world panel: 'Biome preset' drop-down added under the world name in '{0}' at {1}, size {2}; moved down by {3:0}:{4}. ",
                    panel.name, rect.anchoredPosition, rect.sizeDelta, shift, moved.Length == 0 ? " nothing" : moved.ToString())
                + "Panel layout: " + layout);
        }

        private static void Refresh()
        {
            Game.PresetFiles.EnsureDefaults();
            s_files.Clear();
            s_files.AddRange(Game.PresetFiles.List());
            // Options are rebuilt on every opening, so preset files added since the last time show
            // up.
            s_dropdown.ClearOptions();
            var options = new List<string> { "Biome preset: " + VanillaOption };
            options.AddRange(s_files.Select(f => "Biome preset: " + Path.GetFileNameWithoutExtension(f)));
            s_dropdown.AddOptions(options);
            // Each opening starts at vanilla, so a preset is used only when it is picked for this
            // world.
            s_dropdown.value = 0;
            s_dropdown.RefreshShownValue();
        }

        // the chosen preset file, or null for vanilla
        private static string Chosen()
        {
            // An index out of range counts as vanilla, such as value 2 when only one file is
            // listed.
            if (s_dropdown == null || s_dropdown.value <= 0 || s_dropdown.value > s_files.Count)
            {
                return null;
            }
            // Index 3 selects s_files[2], combined with the presets folder.
            return Path.Combine(Game.PresetFiles.PresetsDir, s_files[s_dropdown.value - 1]);
        }

        private static void OnNewWorldDonePrefix(FejdStartup __instance, out bool __state)
        {
            // a world of that name already existed: it is not a new world
            __state = World.HaveWorld(__instance.m_newWorldName.text);
        }

        private static void OnNewWorldDonePostfix(FejdStartup __instance, bool __state)
        {
            Log.Guard("New world preset", () =>
            {
                string name = __instance.m_newWorldName.text;
                World world = MenuWorld(__instance);
                // Skips a name that existed before, a menu world that is not the one just named,
                // and a creation that left no world with that name.
                if (__state || world == null || world.m_name != name || !World.HaveWorld(name))
                {
                    return;
                }
                string file = Chosen();
                // A preset that fails to load is not assigned, so the world is recorded as vanilla
                // instead.
                if (file != null && Game.PresetFiles.Load(file, "New world preset") == null)
                {
                    Log.Error($"World '{name}' was created as VANILLA: the chosen preset {Path.GetFileName(file)} has errors (see above).");
                    file = null;
                }
                // Also called with null, so a vanilla choice is passed on as well.
                Game.PresetFiles.AssignToWorld(world, file);
            });
        }
    }
}
