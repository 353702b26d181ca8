/*
 * Builds a WorldGenerator for a seed without running its constructor. The object is allocated
 * uninitialised, fresh helper objects fill its empty reference fields, and then the world,
 * version, distance constants, river cache fields and seed-derived offsets are written by name
 * through reflection. The offsets come from UnityRandomPort, and VerifyRandomPort compares that
 * port against real UnityEngine.Random draws for four fixed seeds. Create assumes every named
 * field exists; Set throws MissingFieldException when one does not.
 */
using System;
using System.Reflection;
using System.Runtime.Serialization;
using ConfigurableBiomeGeneration.Core;
using HarmonyLib;

namespace ConfigurableBiomeGeneration.Game
{
    /// <summary>
    /// Builds a throwaway <see cref="WorldGenerator"/> for a seed without loading a world.
    /// The per-world offsets are the same Unity-stream values the game draws, and the noise is set up
    /// the way the game sets it up.
    /// </summary>
    internal static class VanillaEngine
    {
        /// <summary>
        /// Read and written with a null target, so the field is static and shared by every
        /// generator in the process, the game's own included.
        /// </summary>
        private static readonly FieldInfo NoiseGen = AccessTools.Field(typeof(WorldGenerator), "m_noiseGen");

        public static WorldGenerator Create(int seed)
        {
            var world = new World { m_name = "cbg_worldhalla", m_seed = seed, m_seedName = "", m_worldGenVersion = 2, m_menu = false };
            // GetUninitializedObject skips every constructor and field initialiser, which is why
            // each field the generator needs is set by hand below.
            var wg = (WorldGenerator)FormatterServices.GetUninitializedObject(typeof(WorldGenerator));
            // Every empty reference field whose type has a parameterless constructor (no strings, arrays or
            // the World) gets a fresh instance.
            foreach (var f in typeof(WorldGenerator).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (!f.FieldType.IsValueType && f.GetValue(wg) == null && f.FieldType != typeof(string)
                    && f.FieldType.GetConstructor(Type.EmptyTypes) != null && !f.FieldType.IsArray
                    && f.FieldType != typeof(World))
                    f.SetValue(wg, Activator.CreateInstance(f.FieldType));
            // These values are written because the skipped constructor never set them; the names
            // must match the game's fields exactly.
            Set(wg, "m_world", world);
            Set(wg, "m_version", 2);
            Set(wg, "m_minMountainDistance", 1000f);
            Set(wg, "maxMarshDistance", 6000f);
            Set(wg, "minDarklandNoise", 0.4f);
            Set(wg, "m_cachedRiverGrid", new Vector2i(-999999, -999999));
            Set(wg, "m_cachedRiverPoints", null);
            // One call draws all seven seed values in the game's order; VerifyRandomPort checks
            // that order.
            UnityRandomPort.WorldOffsets(seed, out var f0, out var f1, out var f2, out var f3, out var f4, out var riverSeed, out var streamSeed);
            Set(wg, "m_offset0", f0);
            Set(wg, "m_offset1", f1);
            Set(wg, "m_offset2", f2);
            Set(wg, "m_offset3", f3);
            Set(wg, "m_offset4", f4);
            Set(wg, "m_riverSeed", riverSeed);
            Set(wg, "m_streamSeed", streamSeed);
            // The static noise generator is built only when nothing has set it yet. An existing
            // instance, from a loaded world or an earlier call, is kept. SetSeed(0) replaces the
            // seed given to the constructor, so the noise built here is the same whatever seed was
            // passed in.
            if (NoiseGen != null && NoiseGen.GetValue(null) == null)
            {
                var fn = new FastNoise(seed);
                fn.SetNoiseType(FastNoise.NoiseType.Cellular);
                fn.SetCellularDistanceFunction(FastNoise.CellularDistanceFunction.Euclidean);
                fn.SetCellularReturnType(FastNoise.CellularReturnType.Distance);
                fn.SetFractalOctaves(2);
                fn.SetSeed(0);
                NoiseGen.SetValue(null, fn);
            }
            return wg;
        }

        private static void Set(WorldGenerator wg, string name, object value)
        {
            // Looks the field up on every call; AccessTools.Field also finds non-public fields.
            var f = AccessTools.Field(typeof(WorldGenerator), name);
            if (f == null) throw new MissingFieldException("WorldGenerator", name);
            f.SetValue(wg, value);
        }

        /// <summary>Check that the port draws the same values Unity's random stream gives for a seed.
        /// Consumes <see cref="UnityEngine.Random"/>, so its state is saved around it.</summary>
        public static bool VerifyRandomPort(out string detail)
        {
            foreach (var seed in new[] { 0, 865226085, -652970500, 123456789 })
            {
                // Saving and restoring the state keeps the game's own random sequence unaffected
                // by this check.
                var saved = UnityEngine.Random.state;
                UnityEngine.Random.InitState(seed);
                // Four offsets, two seeds, one more offset.
                var expected = new System.Collections.Generic.List<int>();
                for (var i = 0; i < 4; i++) expected.Add(UnityEngine.Random.Range(-10000, 10000));
                // The integer Range overload, whose upper bound is exclusive, is used for the two
                // seed draws, matching the port's integer results.
                expected.Add(UnityEngine.Random.Range(int.MinValue, int.MaxValue));
                expected.Add(UnityEngine.Random.Range(int.MinValue, int.MaxValue));
                expected.Add(UnityEngine.Random.Range(-10000, 10000));
                UnityEngine.Random.state = saved;

                UnityRandomPort.WorldOffsets(seed, out var p0, out var p1, out var p2, out var p3, out var p4, out var riverSeed, out var streamSeed);
                // Draw order: offset0..3, river seed, stream seed, offset4.
                var actual = new System.Collections.Generic.List<int> { (int)p0, (int)p1, (int)p2, (int)p3, riverSeed, streamSeed, (int)p4 };
                // Returns at the first mismatch, with the seed and draw index in detail. True
                // requires all seven draws to match for all four seeds.
                for (var i = 0; i < expected.Count; i++)
                    if (expected[i] != actual[i])
                    { detail = $"seed {seed}, draw {i}: Unity {expected[i]}, port {actual[i]}"; return false; }
            }
            detail = "4 seeds match";
            return true;
        }
    }
}
