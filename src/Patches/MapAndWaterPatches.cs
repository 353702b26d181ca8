/*
 * Patches the minimap and the water so that a preset world's map scale, cached map and sea edge
 * follow the active preset's width. Apply registers every hook and subscribes to
 * ActiveWorld.GlobalChanged, so a change of preset pushes the water edge again and resets the
 * tint. Minimap.Awake records the unscaled pixel size, and Minimap.Update derives the scale from
 * it until the map has been generated. The cache-load prefix compares a key file with a freshly
 * built key; GenerateWorldMap deletes that file before drawing and writes it afterwards. Water
 * materials get the edge at setup, when EnvMan wakes and on every preset change, and WaterTint
 * blends their colours towards the Ashlands set.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace ConfigurableBiomeGeneration.Patches
{
    // Worlds created with a preset can have a wider or narrower sea, so the water shader is told where
    // the edge is. The minimap's scale follows the world's size. Its cached image is reused only while
    // the cache key saved next to it (seed, preset, mod version, sizes) still matches this world.
    internal static class MapAndWaterPatches
    {
        /// <summary>
        /// First line of every cache key, so changing this text makes every saved key stop matching
        /// and every preset map is drawn again once.
        /// </summary>
        private const string CacheKeyVersion = "CBG minimap cache 1";
        /// <summary>
        /// Shader property ID looked up once and shared by every SetFloat call for the water edge.
        /// </summary>
        private static readonly int WaterEdgeId = Shader.PropertyToID("_WaterEdge");
        // vanilla's minimap scale (Minimap.Awake)
        private static float s_vanillaPixelSize = -1f;
        /// <summary>
        /// Reads Minimap's private flag that tells whether the map texture has already been
        /// generated.
        /// </summary>
        private static readonly AccessTools.FieldRef<Minimap, bool> HasGenerated =
            AccessTools.FieldRefAccess<Minimap, bool>("m_hasGenerated");
        /// <summary>
        /// Path of the cache metadata file that Minimap keeps; the key file is stored beside it.
        /// </summary>
        private static readonly AccessTools.FieldRef<Minimap, string> MetaPath =
            AccessTools.FieldRefAccess<Minimap, string>("m_cachedMinimapMetaPath");

        /// <summary>
        /// Registers all of this class's hooks and subscribes to preset changes.
        /// </summary>
        public static void Apply(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(Minimap), "Awake"),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(MapAndWaterPatches), nameof(MinimapAwakePostfix))));
            // the scale is set before Minimap.Update draws the map
            harmony.Patch(AccessTools.Method(typeof(Minimap), "Update"),
                prefix: new HarmonyMethod(AccessTools.Method(typeof(MapAndWaterPatches), nameof(MinimapUpdatePrefix))));
            harmony.Patch(AccessTools.Method(typeof(Minimap), "TryLoadMinimapTextureData"),
                prefix: new HarmonyMethod(AccessTools.Method(typeof(MapAndWaterPatches), nameof(TryLoadCachePrefix))));
            ApplyMapGeneration(harmony);

            harmony.Patch(AccessTools.Method(typeof(WaterVolume), "SetupMaterial"),
                prefix: new HarmonyMethod(AccessTools.Method(typeof(MapAndWaterPatches), nameof(WaterSetupPrefix))));
            harmony.Patch(AccessTools.Method(typeof(EnvMan), "Awake"),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(MapAndWaterPatches), nameof(EnvManAwakePostfix))));
            // Water that already exists keeps its material, so the edge is pushed again; the shape
            // argument is ignored because RefreshWaterEdge reads ActiveWorld.Global itself.
            ConfigurableBiomeGeneration.Game.ActiveWorld.GlobalChanged += shape => Log.Guard("Water edge refresh", () => RefreshWaterEdge());
        }

        private static void MinimapAwakePostfix(Minimap __instance)
        {
            // Runs before any Update can rescale the field, so this holds the unscaled base; each
            // Awake overwrites it.
            s_vanillaPixelSize = __instance.m_pixelSize;
        }

        private static void MinimapUpdatePrefix(Minimap __instance)
        {
            // After generation the scale is left alone, because the drawn texture was made at that
            // scale; without a world generator there is nothing to draw yet.
            if (HasGenerated(__instance) || WorldGenerator.instance == null || s_vanillaPixelSize <= 0f)
            {
                return;
            }
            var shape = ConfigurableBiomeGeneration.Game.ActiveWorld.Global;
            // The scale grows linearly with the preset width against 10500, the same value
            // WaterEdge falls back to: a base of 12 with W = 21000 gives 24 m per pixel, so the
            // texture covers twice the distance. With no preset the unscaled base comes back.
            float pixelSize = shape == null ? s_vanillaPixelSize : s_vanillaPixelSize * shape.W / 10500f;
            // Approximately stops the field from being rewritten and logged on every frame once
            // the value is in place.
            if (!Mathf.Approximately(pixelSize, __instance.m_pixelSize))
            {
                __instance.m_pixelSize = pixelSize;
                Log.Info($"Minimap: {pixelSize:0.##} m per pixel ({__instance.m_textureSize} px cover {pixelSize * __instance.m_textureSize:0} m).");
            }
        }

        private static string KeyPath(Minimap minimap)
        {
            string meta = MetaPath(minimap);
            // CBG is appended to the metadata path; with no metadata path there is nowhere to keep
            // a key, and callers treat null as having no key file.
            return string.IsNullOrEmpty(meta) ? null : meta + "CBG";
        }

        private static string CacheKey(Minimap minimap, ConfigurableBiomeGeneration.Core.Shape shape)
        {
            // Null means no key can be built: TryLoadCachePrefix then always redraws, and
            // GenerateWorldMapPostfix writes nothing.
            if (shape?.SourceText == null || ZNet.World == null)
            {
                return null;
            }
            string preset;
            using (var sha = SHA256.Create())
            {
                // The preset text goes in as an uppercase hex SHA-256 with no dashes, so any edit
                // to the text changes the key while the key stays short.
                preset = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(shape.SourceText))).Replace("-", "");
            }
            // The lines are joined with newlines and compared as one string, so every field must
            // match exactly. The round-trip format keeps a tiny change in scale from being hidden
            // by rounding, and invariant culture keeps the text the same in every locale.
            return string.Join("\n", new[]
            {
                CacheKeyVersion,
                "mod " + Plugin.PluginVersion,
                "seed " + ZNet.World.m_seed.ToString(CultureInfo.InvariantCulture),
                "preset " + preset,
                "texture " + minimap.m_textureSize.ToString(CultureInfo.InvariantCulture),
                "pixel " + minimap.m_pixelSize.ToString("R", CultureInfo.InvariantCulture),
                "worldhalla " + (ConfigurableBiomeGeneration.Game.ActiveWorld.WorldhallaOwned ? "yes" : "no"),
            });
        }

        // Vanilla only checks that the saved sizes match. The cache key ties the map to the preset,
        // seed and mod version: if it is missing or out of date, the map is drawn again.
        private static bool TryLoadCachePrefix(Minimap __instance, ref bool __result)
        {
            // Returning false with __result false skips the vanilla loader and reports that there
            // is no cache; returning true lets vanilla load its files as usual.
            ConfigurableBiomeGeneration.Core.Shape shape = ConfigurableBiomeGeneration.Game.ActiveWorld.Global;
            string keyPath = KeyPath(__instance);
            // A vanilla world that still has a key file was last drawn with a preset, so its
            // cached texture would be wrong: the key is deleted and loading is refused. Without a
            // key file, vanilla's own size checks decide.
            if (shape == null)
            {
                if (keyPath != null && File.Exists(keyPath))
                {
                    Log.Guard("Minimap cache", () => File.Delete(keyPath));
                    Log.Info("Minimap: the cached map was drawn for a preset world; this world is vanilla now, so it is redrawn.");
                    __result = false;
                    return false;
                }
                return true;
            }
            string key = CacheKey(__instance, shape);
            string metaText = null;
            // A failed read leaves metaText null and is then treated like a missing key.
            if (key != null && keyPath != null && File.Exists(keyPath))
            {
                try
                {
                    metaText = File.ReadAllText(keyPath);
                }
                catch (Exception e)
                {
                    Log.Warning($"Minimap: could not read the cache key ({e.Message}); redrawing the map.");
                }
            }
            // Only an exact match with a key that could be built lets vanilla load; a null key
            // never matches, even when a stored key exists.
            if (key != null && metaText == key)
            {
                Log.Info("Minimap: the cached map matches this world (seed, preset, mod version, size): loading it.");
                return true;
            }
            Log.Info(key == null
                ? "Minimap: drawing the map (no cache key for this world)."
                : metaText == null
                    ? "Minimap: no cached map for this preset world yet: drawing it."
                    : "Minimap: the cached map is out of date (seed, preset, mod version or size changed): redrawing it.");
            __result = false;
            return false;
        }

        private static void ApplyMapGeneration(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(Minimap), "GenerateWorldMap"),
                prefix: new HarmonyMethod(AccessTools.Method(typeof(MapAndWaterPatches), nameof(GenerateWorldMapPrefix))),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(MapAndWaterPatches), nameof(GenerateWorldMapPostfix))));
        }

        /// <summary>
        /// Deleting the key before drawing means that a failed draw or a failed write afterwards
        /// leaves no key that could match the new texture.
        /// </summary>
        private static void GenerateWorldMapPrefix(Minimap __instance)
        {
            string keyPath = KeyPath(__instance);
            if (keyPath != null && File.Exists(keyPath))
            {
                Log.Guard("Minimap cache key", () => File.Delete(keyPath));
            }
        }

        private static void GenerateWorldMapPostfix(Minimap __instance)
        {
            ConfigurableBiomeGeneration.Core.Shape shape = ConfigurableBiomeGeneration.Game.ActiveWorld.Global;
            string keyPath = KeyPath(__instance);
            string meta = MetaPath(__instance);
            // The key is written only when vanilla's metadata file exists after drawing, so it
            // always sits beside a saved texture.
            if (shape == null || keyPath == null || string.IsNullOrEmpty(meta) || !File.Exists(meta))
            {
                return;
            }
            // Built after drawing, so it records the pixel size the map was actually drawn with.
            string cacheKey = CacheKey(__instance, shape);
            if (cacheKey == null)
            {
                return;
            }
            try
            {
                File.WriteAllText(keyPath, cacheKey);
                Log.Info("Minimap: saved the drawn map's cache key; the next load of this world reuses the map.");
            }
            catch (Exception e)
            {
                Log.Warning($"Minimap: could not write the cache key ({e.Message}); the map will be drawn again next time.");
            }
        }

        /// <summary>
        /// The preset's width, or 10500 when no preset is active; the minimap scale uses the same
        /// 10500.
        /// </summary>
        private static float WaterEdge => ConfigurableBiomeGeneration.Game.ActiveWorld.Global?.W ?? 10500f;

        private static void WaterSetupPrefix(WaterVolume __instance)
        {
            Log.Guard("WaterVolume.SetupMaterial", () =>
            {
                // The edge is read at setup time, so volumes created after a preset change get the
                // current value; volumes that already exist are updated by RefreshWaterEdge.
                if (__instance.m_waterSurface != null)
                {
                    __instance.m_waterSurface.sharedMaterial.SetFloat(WaterEdgeId, WaterEdge);
                    // The first material that has Ashlands colour properties supplies the original
                    // colours that WaterTint blends between.
                    WaterTint.Init(__instance.m_waterSurface.sharedMaterial);
                }
            });
        }

        private static void EnvManAwakePostfix(EnvMan __instance)
        {
            Log.Guard("EnvMan water edge", () => RefreshWaterEdge());
        }

        private static Material GlobalWaterMaterial()
        {
            // Finds the global sea plane by child names under EnvMan; if any step is missing the
            // result is null and that material is skipped.
            Transform surface = EnvMan.instance?.transform.Find("WaterPlane")?.Find("watersurface");
            if (surface == null)
            {
                return null;
            }
            return surface.GetComponent<MeshRenderer>()?.sharedMaterial;
        }

        /// <summary>
        /// Sets the edge on every live water volume and on the global plane, then resets the tint,
        /// which writes the originals back in any world, so a tinting preset starts again from
        /// the normal colours.
        /// </summary>
        internal static void RefreshWaterEdge()
        {
            float edge = WaterEdge;
            foreach (WaterVolume volume in WaterVolume.Instances)
            {
                if (volume != null && volume.m_waterSurface != null)
                {
                    volume.m_waterSurface.sharedMaterial.SetFloat(WaterEdgeId, edge);
                }
            }
            Material global = GlobalWaterMaterial();
            if (global != null)
            {
                global.SetFloat(WaterEdgeId, edge);
                WaterTint.Init(global);
            }
            WaterTint.Reset();
        }

        // Blends the water's colors towards its Ashlands colors while the local player is in the Ashlands,
        // for presets whose pole scale is below 1; the vanilla colors come back on every reset.
        internal static class WaterTint
        {
            /// <summary>
            /// Set once by Init; the colours below are its snapshot of one material's original
            /// values, each normal colour paired with its Ashlands counterpart.
            /// </summary>
            private static bool s_init;
            private static Color s_surface;
            private static Color s_ashSurface;
            private static Color s_top;
            private static Color s_ashTop;
            private static Color s_bottom;
            private static Color s_ashBottom;
            private static Color s_shallow;
            private static Color s_ashShallow;
            /// <summary>
            /// Blend amount from 0, the normal colours, to 1, the Ashlands colours.
            /// </summary>
            private static float s_progress;
            /// <summary>
            /// True once Apply has written blended colours, so Reset knows whether the originals
            /// must be written back.
            /// </summary>
            private static bool s_applied;

            public static void Init(Material mat)
            {
                // Only the first suitable material is sampled and later calls return here. Update
                // does nothing until this has run, so the snapshot is always taken before any
                // blended colour is written.
                if (s_init || mat == null || !mat.HasProperty("_AshlandsSurfaceColor"))
                {
                    return;
                }
                s_init = true;
                s_surface = mat.GetColor("_SurfaceColor");
                s_ashSurface = mat.GetColor("_AshlandsSurfaceColor");
                s_top = mat.GetColor("_ColorTop");
                s_ashTop = mat.GetColor("_AshlandsColorTop");
                s_bottom = mat.GetColor("_ColorBottom");
                s_ashBottom = mat.GetColor("_AshlandsColorBottom");
                s_shallow = mat.GetColor("_ColorBottomShallow");
                s_ashShallow = mat.GetColor("_AshlandsColorBottomShallow");
            }

            public static void Reset()
            {
                // Progress drops to 0 and the saved originals are written back once, so a tinting
                // preset's next Update applies again from there and any other world keeps them.
                s_progress = 0f;
                if (s_applied)
                {
                    ForEachMaterial(RestoreVanilla);
                    s_applied = false;
                }
            }

            private static bool Active
            {
                get
                {
                    var shape = ConfigurableBiomeGeneration.Game.ActiveWorld.Global;
                    // Only presets with PoleScale below 1, within a small tolerance, tint the
                    // water; for all others Update leaves the materials untouched.
                    return s_init && shape != null && shape.PoleScale < 0.999f;
                }
            }

            public static void Update(float dt)
            {
                if (!Active)
                {
                    return;
                }
                Player player = Player.m_localPlayer;
                // The target is 1 in the Ashlands and 0 anywhere else or when there is no local
                // player.
                float target = player != null && player.GetCurrentBiome() == Heightmap.Biome.AshLands ? 1f : 0f;
                // Work stops once the blend has settled, but never before the first application,
                // so the materials are written at least once.
                if (s_applied && Mathf.Approximately(target, s_progress))
                {
                    return;
                }
                // The blend moves 0.1 per unit of dt, so a full change takes ten units: dt 0.5
                // moves it by 0.05.
                s_progress = Mathf.MoveTowards(s_progress, target, 0.1f * dt);
                s_applied = true;
                ForEachMaterial(Apply);
            }

            private static void ForEachMaterial(Action<Material> action)
            {
                foreach (WaterVolume volume in WaterVolume.Instances)
                {
                    if (volume != null && volume.m_waterSurface != null)
                    {
                        action(volume.m_waterSurface.sharedMaterial);
                    }
                }
                Material global = GlobalWaterMaterial();
                if (global != null)
                {
                    action(global);
                }
            }

            private static void Apply(Material mat)
            {
                // The normal and the Ashlands property both get the same blended colour, so the
                // two sets agree while the tint is active; RestoreVanilla writes the separate
                // originals back.
                Color surface = Color.Lerp(s_surface, s_ashSurface, s_progress);
                Color top = Color.Lerp(s_top, s_ashTop, s_progress);
                Color bottom = Color.Lerp(s_bottom, s_ashBottom, s_progress);
                Color shallow = Color.Lerp(s_shallow, s_ashShallow, s_progress);
                mat.SetColor("_SurfaceColor", surface);
                mat.SetColor("_AshlandsSurfaceColor", surface);
                mat.SetColor("_ColorTop", top);
                mat.SetColor("_AshlandsColorTop", top);
                mat.SetColor("_ColorBottom", bottom);
                mat.SetColor("_AshlandsColorBottom", bottom);
                mat.SetColor("_ColorBottomShallow", shallow);
                mat.SetColor("_AshlandsColorBottomShallow", shallow);
            }

            private static void RestoreVanilla(Material mat)
            {
                mat.SetColor("_SurfaceColor", s_surface);
                mat.SetColor("_AshlandsSurfaceColor", s_ashSurface);
                mat.SetColor("_ColorTop", s_top);
                mat.SetColor("_AshlandsColorTop", s_ashTop);
                mat.SetColor("_ColorBottom", s_bottom);
                mat.SetColor("_AshlandsColorBottom", s_ashBottom);
                mat.SetColor("_ColorBottomShallow", s_shallow);
                mat.SetColor("_AshlandsColorBottomShallow", s_ashShallow);
            }
        }
    }
}
