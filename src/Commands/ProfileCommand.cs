/*
 * Registers cbg_profile, which reads the terrain the game builds in the loaded world along straight
 * radii from the centre. One angle walks a single radius on the Unity thread, writes every sample
 * to a CSV file in the previews folder and reports the largest height jump near each ring border
 * and near the coast. "all" hands every radius to JumpSweep on a background thread, writes its
 * jumps to profile_all.csv and posts the summary through PreviewCommand's console queue. Heights
 * come from TerrainMesh over the generator's biomes and biome heights, read under the loaded
 * world's shape on whichever thread samples them.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using ConfigurableBiomeGeneration.Core;
using ConfigurableBiomeGeneration.Game;
using ConfigurableBiomeGeneration.Patches;
using Jotunn.Entities;

namespace ConfigurableBiomeGeneration.Commands
{
    /// <summary>
    /// cbg_profile &lt;angle&gt; [step=2] | cbg_profile all [step=2] [angles=360]: the terrain along one radius of the
    /// loaded world (0 = north, 90 = east), or the height jumps of every radius, written to the previews folder.
    /// </summary>
    internal sealed class ProfileCommand : ConsoleCommand
    {
        public override string Name { get { return "cbg_profile"; } }
        public override string Help { get { return "<angle|all> [step=2] [angles=360] - Configurable Biome Generation: terrain along a radius of the loaded world, or the height jumps of every radius"; } }

        /// <summary>
        /// A malformed number makes Parse throw; that is caught here and printed as cbg_profile
        /// failed.
        /// </summary>
        public override void Run(string[] args)
        {
            try
            {
                Profile(args);
            }
            catch (Exception e)
            {
                PreviewCommand.Print("cbg_profile failed: " + e.Message);
                Log.Error("cbg_profile: " + e);
            }
        }

        private static void Profile(string[] args)
        {
            WorldGenerator wg = ActiveWorld.TerrainGenerator;
            if (wg == null || wg.m_world == null || wg.m_world.m_menu)
            {
                PreviewCommand.Print("cbg_profile: no world is loaded (use cbg_preview in the main menu).");
                return;
            }
            if (args.Length < 1)
            {
                PreviewCommand.Print("Usage: cbg_profile <angle> [step=2] | cbg_profile all [step=2] [angles=360]");
                return;
            }
            float step = args.Length > 1 ? Math.Max(0.5f, float.Parse(args[1], CultureInfo.InvariantCulture)) : 2f;
            Shape shape = ActiveWorld.Global;
            // The same terrain the game meshes: biome heights blended over its 64 m chunks, each
            // call under the loaded world's shape, so any thread can sample it.
            Func<float, float, float> height = (x, z) =>
            {
                using (ActiveWorld.Use(shape))
                    return TerrainMesh.Height(x, z, (bx, bz) => (BiomeId)wg.GetBiome(bx, bz),
                        (b, hx, hz) => wg.GetBiomeHeight((Heightmap.Biome)b, hx, hz, out _, false, true));
            };
            Func<float, float, float> baseHeight = (x, z) =>
            {
                using (ActiveWorld.Use(shape))
                    return WorldGenPatches.BaseHeight(wg, x, z);
            };
            Directory.CreateDirectory(PresetFiles.PreviewsDir);

            if (string.Equals(args[0], "all", StringComparison.OrdinalIgnoreCase))
            {
                // JumpSweep labels its jumps by ring, coast and river, so it needs a preset.
                if (shape == null)
                {
                    PreviewCommand.Print("cbg_profile all: this world is vanilla (no preset), so it has no rings to sweep; use cbg_profile <angle>.");
                    return;
                }
                int angles = args.Length > 2 ? Math.Max(1, int.Parse(args[2], CultureInfo.InvariantCulture)) : 360;
                string file = Path.Combine(PresetFiles.PreviewsDir, "profile_all.csv");
                var worker = new Thread(() =>
                {
                    try
                    {
                        JumpSweep sweep = JumpSweep.Run(shape, height, baseHeight, angles, step);
                        File.WriteAllText(file, sweep.Csv());
                        foreach (string line in sweep.Summary()) PreviewCommand.Post("cbg_profile: " + line);
                        PreviewCommand.Post("cbg_profile: done. Jumps in " + file);
                    }
                    catch (Exception e)
                    {
                        PreviewCommand.Post("cbg_profile failed: " + e.Message);
                        Log.Error("cbg_profile: " + e);
                    }
                }) { IsBackground = true, Name = "CBG profile" };
                worker.Start();
                PreviewCommand.Print(string.Format(CultureInfo.InvariantCulture,
                    "cbg_profile: sweeping {0} radii in {1:0.#} m steps in the background; the console reports when it's done.", angles, step));
                return;
            }

            float angle = float.Parse(args[0], CultureInfo.InvariantCulture);
            double theta = angle * Math.PI / 180.0;
            float sin = (float)Math.Sin(theta), cos = (float)Math.Cos(theta);
            float outer = shape?.W ?? 10500f;
            int borders = shape == null ? 0 : shape.RingCount - 1;
            // Largest jump and where it was, per ring border, then the coast, then the whole radius.
            var worst = new float[borders + 2];
            var worstAt = new float[borders + 2];
            var csv = new StringBuilder("r,x,z,height_m,base_height,biome\n");
            float previous = float.NaN;
            for (float r = 0f; r <= outer; r += step)
            {
                // 0 degrees points along +z (north) and 90 along +x (east).
                float x = sin * r, z = cos * r;
                float h = height(x, z);
                Heightmap.Biome biome;
                using (ActiveWorld.Use(shape))
                    biome = wg.GetBiome(x, z);
                csv.Append(string.Format(CultureInfo.InvariantCulture, "{0:0.0},{1:0.0},{2:0.0},{3:0.00},{4:0.0000},{5}\n", r, x, z, h, baseHeight(x, z), biome));
                if (!float.IsNaN(previous))
                {
                    float jump = Math.Abs(h - previous);
                    Note(worst, worstAt, borders + 1, jump, r);
                    if (shape != null)
                    {
                        float rd = shape.RingDistance(x, z);
                        for (int i = 0; i < borders; i++)
                            if (Math.Abs(rd - shape.RingOuter(i)) < Math.Max(150f, shape.BorderWidth(i) * 0.5f + 30f))
                                Note(worst, worstAt, i, jump, r);
                        float d = shape.IsRound ? r : shape.CleanDistance(x, z);
                        if (d >= shape.L - shape.Coast - 20f && d <= shape.L + 60f)
                            Note(worst, worstAt, borders, jump, r);
                    }
                }
                previous = h;
            }
            string name = "profile_" + angle.ToString("0.##", CultureInfo.InvariantCulture) + ".csv";
            string path = Path.Combine(PresetFiles.PreviewsDir, name);
            File.WriteAllText(path, csv.ToString());
            PreviewCommand.Print(string.Format(CultureInfo.InvariantCulture,
                "cbg_profile {0:0.##} deg, {1:0.#} m steps to {2:0} m: largest jump {3:0.0} m at r {4:0}. Samples in {5}",
                angle, step, outer, worst[borders + 1], worstAt[borders + 1], path));
            if (shape == null)
            {
                PreviewCommand.Print("  vanilla world (no preset): no ring borders.");
                return;
            }
            for (int i = 0; i < borders; i++)
                PreviewCommand.Print(string.Format(CultureInfo.InvariantCulture, "  border {0}|{1} ({2:0} m): largest jump {3:0.0} m at r {4:0}",
                    shape.RingBiome(i), shape.RingBiome(i + 1), shape.RingOuter(i), worst[i], worstAt[i]));
            PreviewCommand.Print(string.Format(CultureInfo.InvariantCulture, "  coast ({0:0} m): largest jump {1:0.0} m at r {2:0}",
                shape.L, worst[borders], worstAt[borders]));
        }

        private static void Note(float[] worst, float[] worstAt, int slot, float jump, float r)
        {
            if (jump <= worst[slot]) return;
            worst[slot] = jump;
            worstAt[slot] = r;
        }
    }
}
