/*
 * Registers two console commands that read the world generator. cbg_preview resolves a preset, or
 * none for vanilla, on the Unity thread and builds a WorldGenerator for the seed inside an
 * ActiveWorld scope. It then hands the generator to a background Job, which samples every pixel in
 * parallel, runs the optional river analysis and writes three PNGs and a legend, posting progress
 * lines to a locked queue that Flush prints. A static interlocked flag allows one preview at a
 * time: Start claims it, and the job's finally block clears it, or Start does if launching fails.
 * PreviewStats turns the sampled arrays into area and share figures, while cbg_probe reports
 * heights, ring, mountain and river details at one point of the loaded world.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ConfigurableBiomeGeneration.Core;
using ConfigurableBiomeGeneration.Game;
using ConfigurableBiomeGeneration.Patches;
using HarmonyLib;
using Jotunn.Entities;
using UnityEngine;

namespace ConfigurableBiomeGeneration.Commands
{
    /// <summary>
    /// cbg_preview &lt;preset|vanilla&gt; &lt;seed&gt; [size]: builds the preset's world generator for the seed in a scratch World
    /// and renders the height / biome / river maps plus share-of-land and river measurements to the previews folder.
    /// Heavy: a river weight per pixel over the whole disc. Runs on a worker thread; progress lines are queued for
    /// the console. Also saves a legend with what the colours mean.
    /// </summary>
    internal sealed class PreviewCommand : ConsoleCommand
    {
        public override string Name { get { return "cbg_preview"; } }
        public override string Help { get { return "<preset|vanilla> <seed> [size=1024] - Configurable Biome Generation: height, biome and river maps for a preset and seed"; } }

        /// <summary>
        /// Completion options for the first argument: "vanilla" first, then each listed preset path
        /// reduced to its file name without extension.
        /// </summary>
        public override List<string> CommandOptionList()
        {
            return new List<string>(new[] { "vanilla" }.Concat(PresetFiles.List().Select(Path.GetFileNameWithoutExtension)));
        }

        // -------------------------------------------------------------- console output on the Unity thread

        private static readonly Queue<string> Pending = new Queue<string>();

        /// <summary>
        /// True from the moment Start claims s_running until the job's finally block, or Start's
        /// own cleanup, sets it back to 0; read with Volatile.Read because the worker thread writes
        /// the flag.
        /// </summary>
        internal static bool Running
        {
            get { return Volatile.Read(ref s_running) != 0; }
        }

        /// <summary>
        /// 0 means idle and 1 means a preview is claimed; it is an int rather than a bool so
        /// Interlocked.CompareExchange can claim it atomically.
        /// </summary>
        private static int s_running;

        /// <summary>
        /// Any exception thrown before the worker starts (preset loading, reflection, world
        /// building) is caught here and printed; exceptions on the worker are handled inside
        /// Job.Run instead.
        /// </summary>
        public override void Run(string[] args)
        {
            try
            {
                Start(args);
            }
            catch (Exception e)
            {
                Print("cbg_preview failed: " + e.Message);
                Log.Error("cbg_preview: " + e);
            }
        }

        /// <summary>
        /// Always logs, and prints to the in-game console only when one exists; it touches the
        /// Unity console, so worker code goes through Post instead.
        /// </summary>
        internal static void Print(string line)
        {
            Log.Info(line);
            if (Console.instance != null) Console.instance.Print(line);
        }

        /// <summary>Thread-safe progress line; Flush prints it on the Unity thread.</summary>
        internal static void Post(string line)
        {
            lock (Pending) Pending.Enqueue(line);
        }

        /// <summary>
        /// Drains in arrival order under the same lock Post takes, so a worker posting during the
        /// drain waits until the queue is empty.
        /// </summary>
        internal static void Flush()
        {
            lock (Pending) { while (Pending.Count > 0) Print(Pending.Dequeue()); }
        }

        /// <summary>
        /// Arguments are checked and the preset loaded before the running flag is claimed, so a bad
        /// argument never blocks a later preview.
        /// </summary>
        private static void Start(string[] args)
        {
            if (args.Length < 2)
            {
                Print("Usage: cbg_preview <preset|vanilla> <seed> [size=1024]. Presets: " +
                      string.Join(", ", PresetFiles.List()));
                return;
            }
            // Defaults to 1024; a size argument that isn't an integer is ignored, and a valid one
            // is clamped, so 100 becomes 128 and 9000 becomes 4096.
            int size = 1024;
            if (args.Length > 2 && int.TryParse(args[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsedSize))
                size = Mathf.Clamp(parsedSize, 128, 4096);
            string which = args[0];
            string seed = args[1];

            Shape shape = null;
            Preset preset = null;
            // Any argument other than "vanilla" (case ignored) must name a preset file; vanilla
            // leaves shape and preset null, which every later step reads as the unmodified
            // generator.
            if (!string.Equals(which, "vanilla", StringComparison.OrdinalIgnoreCase))
            {
                string path = PresetFiles.Find(which);
                if (path == null)
                {
                    Print("cbg_preview: no preset '" + which + "' in " + PresetFiles.PresetsDir + ". Presets: " +
                          string.Join(", ", PresetFiles.List()));
                    return;
                }
                preset = PresetFiles.Load(path, "cbg_preview");
                if (preset == null)
                {
                    Print("cbg_preview: " + Path.GetFileName(path) + " has errors (see the log).");
                    return;
                }
            }
            // Atomically swaps 0 for 1; a non-zero result means another job holds the flag, and
            // this call returns without touching it.
            if (Interlocked.CompareExchange(ref s_running, 1, 0) != 0)
            {
                Print("cbg_preview: a preview is already running.");
                return;
            }
            // launched stays false unless worker.Start returned, so the finally block releases the
            // flag after any failure between claiming it and starting the thread.
            bool launched = false;
            try
            {
                // Bound lazily on the first preview; the worker's vanilla branch then calls this
                // cached delegate for every pixel without reflection.
                if (s_riverWeight == null)
                    s_riverWeight = AccessTools.MethodDelegate<RiverWeightFn>(
                        AccessTools.Method(typeof(WorldGenerator), "GetRiverWeight"));
                // m_menu is false, the same flag cbg_probe checks to reject the menu world; the
                // seed string yields world.m_seed, which the Shape is built from.
                World world = new World("cbg_preview", seed) { m_menu = false };
                if (preset != null) shape = new Shape(preset, world.m_seed, null);
                Print("cbg_preview: building the world generator for seed '" + seed + "' (" + (shape == null ? "vanilla" : shape.Describe()) + "); rivers take a few seconds...");
                WorldGenerator wg;
                var ctor = AccessTools.Constructor(typeof(WorldGenerator), new Type[] { typeof(World) });
                // The constructor and preparation run with this preset as the active shape, so
                // code reading ActiveWorld during construction sees it; the scope closes before
                // the worker starts, which is why the worker opens its own.
                using (ActiveWorld.Use(shape))
                {
                    wg = (WorldGenerator)ctor.Invoke(new object[] { world });
                    if (shape != null)
                    {
                        WorldGenPatches.EnsurePrepared(wg, shape);
                        Print("cbg_preview: " + WorldGenPatches.PrepareSummary(shape));
                    }
                }
                // The previews folder is created here on the Unity thread, before the worker
                // writes into it.
                Directory.CreateDirectory(PresetFiles.PreviewsDir);
                // The label is the found file's name without extension, so the legend shows the
                // preset file's name rather than exactly what was typed.
                string label = preset == null ? "vanilla" : Path.GetFileNameWithoutExtension(PresetFiles.Find(which));
                // The Job carries everything the thread needs; IsBackground lets the process exit
                // without waiting for a running preview.
                var worker = new Thread(new Job(wg, shape, seed, label, size).Run) { IsBackground = true, Name = "CBG preview" };
                worker.Start();
                launched = true;
                Print(string.Format("cbg_preview: rendering {0}x{1}; the console reports when it's done.", size, size));
            }
            finally
            {
                if (!launched) Interlocked.Exchange(ref s_running, 0);
            }
        }

        /// <summary>
        /// One preview's generator and parameters; Run executes on the worker thread and is
        /// responsible for clearing s_running.
        /// </summary>
        private sealed class Job
        {
#pragma warning disable IDE1006
            private readonly WorldGenerator _wg;
            private readonly Shape _shape;
            private readonly string _seed;
            private readonly string _label;
            private readonly int _size;
#pragma warning restore IDE1006

            public Job(WorldGenerator wg, Shape shape, string seed, string label, int size)
            {
                _wg = wg;
                _shape = shape;
                _seed = seed;
                _label = label;
                _size = size;
            }

            /// <summary>
            /// Sampling, analysis, image writing and statistics all run off the Unity thread, so
            /// every console line goes through Post.
            /// </summary>
            public void Run()
            {
                try
                {
                    Stopwatch sw = Stopwatch.StartNew();
                    int n = _size;
                    // The view square spans -extent..extent on both axes: the shape's W, or 10500
                    // m for vanilla. With 1024 px and 10500 m, the step is 21000 / 1024 ≈ 20.51 m
                    // per pixel.
                    float extent = _shape?.W ?? 10500f;
                    float step = (2f * extent) / n;
                    var heights = new float[n * n];
                    var biomes = new Heightmap.Biome[n * n];
                    var rivers = new byte[n * n * 3];
                    int rowsDone = 0;
                    // Rows are spread over all cores but one, and at least one; each row writes
                    // only its own slice of the three arrays, so they need no locking.
                    Parallel.For(0, n, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 1) }, y =>
                    {
                        // Each row may run on a different pool thread, so the shape scope is
                        // opened inside the loop body, where the sampling happens.
                        using (ActiveWorld.Use(_shape))
                        {
                            // Row 0 is the northern edge and wy decreases downwards, so north (+z)
                            // is up in the image; pixel centres are sampled, so with a 20.51 m
                            // step row 0 sits at about 10489.7 m.
                            float wy = extent - (y + 0.5f) * step;
                            for (int x = 0; x < n; x++)
                            {
                                float wx = -extent + (x + 0.5f) * step;
                                int i = y * n + x;
                                // The height is computed for the biome just found, so the height
                                // and biome maps always agree pixel for pixel.
                                Heightmap.Biome b = _wg.GetBiome(wx, wy);
                                biomes[i] = b;
                                heights[i] = _wg.GetBiomeHeight(b, wx, wy, out _, false, true);
                                float weight;
                                // Presets with water use the shape's own river mask, and pond
                                // points outside any river get a fixed 0.55, which the grey
                                // conversion turns into 140 (0.55 × 255 = 140.25, rounded);
                                // everything else uses the vanilla delegate.
                                if (_shape?.Water != null)
                                {
                                    weight = _shape.Water.RiverMask(wx, wy);
                                    if (weight <= 0f && _shape.Water.InPond(wx, wy)) weight = 0.55f;
                                }
                                else
                                {
                                    s_riverWeight(_wg, wx, wy, out weight, out _);
                                }
                                // Weights outside 0..1 are clamped, so 1.2 gives 255 and a
                                // negative weight gives 0; the same byte goes to R, G and B for a
                                // grey pixel.
                                byte gray = (byte)Mathf.Clamp(Mathf.RoundToInt(weight * 255f), 0, 255);
                                rivers[i * 3] = rivers[i * 3 + 1] = rivers[i * 3 + 2] = gray;
                            }
                        }
                        // Increment returns a distinct count to each thread, so every milestone is
                        // posted once. With n = 1024 the interval is 256, posting 25%, 50% and
                        // 75%; the last row is skipped because the done line follows.
                        int done = Interlocked.Increment(ref rowsDone);
                        if (done % Math.Max(1, n / 4) == 0 && done < n)
                            PreviewCommand.Post(string.Format("cbg_preview: {0}%", done * 100 / n));
                    });

                    PreviewAnalysis analysis = null;
                    // Only presets with water get the river analysis; otherwise PreviewStats
                    // receives null and prints no river lines.
                    if (_shape?.Water != null)
                    {
                        PreviewCommand.Post("cbg_preview: checking the rivers (boat-depth flood fill, widths and depths)...");
                        // The analysis gets GetHeight as a callback so it can query terrain
                        // heights itself, and the biomes are converted to BiomeId; both run under
                        // the preset's scope.
                        using (ActiveWorld.Use(_shape))
                            analysis = new PreviewAnalysis(_shape, n, extent, heights, (x, z) => _wg.GetHeight(x, z),
                                                           biomes.Select(b => (BiomeId)b).ToArray());
                    }

                    // Statistics are built from the same arrays the images use, so the printed
                    // shares match the maps.
                    var stats = new PreviewStats(n, extent, _shape, biomes, heights, analysis);

                    // The cleaned seed prefixes all four outputs, so a later preview of the same
                    // seed overwrites the earlier files even when the preset differs.
                    string safe = SafeFileName(_seed);
                    string dir = PresetFiles.PreviewsDir;
                    // Each image is n × n with 3 bytes per pixel in row-major order, top row
                    // north, matching the sampling loop.
                    PngWriter.WriteRgb(Path.Combine(dir, safe + "_height.png"), n, n, HeightImage(n, heights));
                    PngWriter.WriteRgb(Path.Combine(dir, safe + "_biome.png"), n, n, BiomeImage(n, biomes, heights));
                    PngWriter.WriteRgb(Path.Combine(dir, safe + "_rivers.png"), n, n, rivers);
                    File.WriteAllText(Path.Combine(dir, safe + "_legend.txt"), stats.Legend(_seed, _label));
                    // Summary is enumerated here for the console and again inside Legend, so the
                    // file and the console show the same figures.
                    foreach (string line in stats.Summary(_seed, _label)) PreviewCommand.Post("cbg_preview: " + line);
                    PreviewCommand.Post(string.Format("cbg_preview: done in {0:0.0} s. Files in {1}: {2}_height.png, {3}_biome.png, {4}_rivers.png, {5}_legend.txt",
                        sw.Elapsed.TotalSeconds, dir, safe, safe, safe, safe));
                }
                catch (Exception e)
                {
                    PreviewCommand.Post("cbg_preview failed: " + e.Message);
                    Log.Error("cbg_preview: " + e);
                }
                finally
                {
                    // Reached on success and failure alike, so a failed render still frees the
                    // flag for the next cbg_preview.
                    Interlocked.Exchange(ref s_running, 0);
                }
            }

            /// <summary>
            /// Worked numbers: 30 m gives grey 60, 180 m gives 60 + 150 / 300 × 195 = 157.5,
            /// truncated to 157, and 330 m or more clamps to 255. Below the line, 0 m is t = 0.5,
            /// giving RGB (10, 60, 145), and -30 m or deeper gives (0, 30, 90).
            /// </summary>
            private static byte[] HeightImage(int n, float[] h)
            {
                var px = new byte[n * n * 3];
                // Land = grey, brighter with height; under water = blue, darker with depth.
                for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    int i = y * n + x;
                    float v = h[i];
                    byte r, g, b;
                    if (v >= 30f)
                    {
                        byte l = (byte)Mathf.Clamp(60f + (v - 30f) / 300f * 195f, 60f, 255f);
                        r = g = b = l;
                    }
                    else
                    {
                        float t = Mathf.Clamp01((30f - v) / 60f);     // 0..1 with depth 0..60
                        b = (byte)(200f - 110f * t);
                        g = (byte)(90f - 60f * t);
                        r = (byte)(20f * (1f - t));
                    }
                    // shoreline: where the right or lower neighbour is on the other side of the 30 line
                    bool edge = (v >= 30f) != (x + 1 < n ? h[i + 1] >= 30f : v >= 30f) ||
                                (v >= 30f) != (y + 1 < n ? h[i + n] >= 30f : v >= 30f);
                    // At the last column or row the missing neighbour counts as the same side, so
                    // the image border never shows a false shoreline; only right and lower
                    // neighbours are compared, so red lands on the upper or left pixel of each
                    // crossing.
                    if (edge)
                    {
                        r = 220;
                        g = 40;
                        b = 40;
                    }
                    px[i * 3] = r;
                    px[i * 3 + 1] = g;
                    px[i * 3 + 2] = b;
                }
                return px;
            }

            /// <summary>
            /// Walks the arrays in their row-major order. A land biome below 30 m is averaged with
            /// Ocean, so Meadows (122, 196, 86) under water becomes (76, 133, 113).
            /// </summary>
            private static byte[] BiomeImage(int n, Heightmap.Biome[] biomes, float[] heights)
            {
                var px = new byte[n * n * 3];
                for (int i = 0; i < biomes.Length; i++)
                {
                    Color32 c = BiomeColor(biomes[i]);
                    // land biome under water: half-tinted with the Ocean colour
                    if (biomes[i] != Heightmap.Biome.Ocean && heights[i] < 30f)
                    {
                        Color32 o = BiomeColor(Heightmap.Biome.Ocean);
                        c = new Color32((byte)((c.r + o.r) / 2), (byte)((c.g + o.g) / 2), (byte)((c.b + o.b) / 2), 255);
                    }
                    px[i * 3] = c.r;
                    px[i * 3 + 1] = c.g;
                    px[i * 3 + 2] = c.b;
                }
                return px;
            }

            /// <summary>
            /// Each character invalid in a file name becomes an underscore, so a seed such as a/b
            /// names its files a_b_height.png and so on.
            /// </summary>
            private static string SafeFileName(string s)
            {
                var sb = new StringBuilder();
                foreach (char c in s) sb.Append(Path.GetInvalidFileNameChars().Contains(c) ? '_' : c);
                return sb.ToString();
            }
        }

        /// <summary>Biome colour for the rendered map (also printed in the legend).</summary>
        internal static Color32 BiomeColor(Heightmap.Biome biome)
        {
            // Any value not listed here falls through to magenta, so it stands out on the map and
            // in the legend.
            switch (biome)
            {
                case Heightmap.Biome.Meadows: return new Color32(122, 196, 86, 255);
                case Heightmap.Biome.BlackForest: return new Color32(38, 92, 46, 255);
                case Heightmap.Biome.Swamp: return new Color32(120, 96, 60, 255);
                case Heightmap.Biome.Mountain: return new Color32(235, 235, 240, 255);
                case Heightmap.Biome.Plains: return new Color32(230, 206, 90, 255);
                case Heightmap.Biome.Mistlands: return new Color32(132, 104, 160, 255);
                case Heightmap.Biome.AshLands: return new Color32(178, 52, 30, 255);
                case Heightmap.Biome.DeepNorth: return new Color32(160, 220, 235, 255);
                case Heightmap.Biome.Ocean: return new Color32(30, 70, 140, 255);
                default: return new Color32(255, 0, 255, 255);
            }
        }

        // delegate to the private vanilla river-weight method (materialised once, on the Unity thread)
        private delegate void RiverWeightFn(WorldGenerator wg, float wx, float wy, out float weight, out float width);

        /// <summary>
        /// Null until the first preview; it is written in Start before the worker is started, so
        /// the worker thread sees the bound delegate.
        /// </summary>
        private static RiverWeightFn s_riverWeight;
    }

    // ---------------------------------------------------------------- analysis numbers for the legend/summary

    /// <summary>Counts of biomes (world disc vs the land circle inside) and ring membership, for the legend text.</summary>
    internal sealed class PreviewStats
    {
        private readonly int _n;
        private readonly float _extent;
        private readonly Shape _shape;
        /// <summary>
        /// Pixel counts per biome inside the world radius at any height; _worldDry counts the
        /// subset at or above the 30 m line.
        /// </summary>
        private readonly Dictionary<Heightmap.Biome, long> _world = new Dictionary<Heightmap.Biome, long>();
        private readonly Dictionary<Heightmap.Biome, long> _worldDry = new Dictionary<Heightmap.Biome, long>();
        private long _worldPixels;
        /// <summary>
        /// Counts for pixels whose land distance is at most L: all of them, the dry ones, the
        /// non-Ocean ones and the Mountain ones.
        /// </summary>
        private long _landDiscPixels;
        private long _landDiscDry;
        private long _landDiscLandBiome;
        /// <summary>
        /// Swamp pixels anywhere in the world disc, and how many of them lie below the water line.
        /// </summary>
        private long _swamp;
        private long _swampWet;
        private long _landDiscMountain;
        /// <summary>
        /// Square metres per pixel; at 1024 px over ±10500 m that is about 20.51² ≈ 420.6 m².
        /// </summary>
        private readonly float _pixelArea;
        private readonly PreviewAnalysis _analysis;

        /// <summary>
        /// Pixel coordinates are recomputed with the same formula as Job.Run, so index i here
        /// refers to the same point the arrays were filled at.
        /// </summary>
        public PreviewStats(int n, float extent, Shape shape, Heightmap.Biome[] biomes, float[] heights,
                            PreviewAnalysis analysis)
        {
            _analysis = analysis;
            _n = n;
            _extent = extent;
            _shape = shape;
            float step = (2f * extent) / n;
            _pixelArea = step * step;
            // Vanilla uses 10000 m for both the world radius and the land radius, so its land disc
            // equals its world disc.
            float r = shape?.R ?? 10000f;
            float l = shape?.L ?? 10000f;
            for (int y = 0; y < n; y++)
            {
                float wy = extent - (y + 0.5f) * step;
                for (int x = 0; x < n; x++)
                {
                    float wx = -extent + (x + 0.5f) * step;
                    // Corners of the view square lie beyond R and are skipped before any counting,
                    // so they belong to no total.
                    if (Mathf.Sqrt(wx * wx + wy * wy) > r) continue;       // outside the world disc (the view square's corners)
                    int i = y * n + x;
                    Heightmap.Biome b = biomes[i];
                    bool dry = heights[i] >= 30f;
                    _worldPixels++;
                    _world[b] = (_world.TryGetValue(b, out long c) ? c : 0L) + 1;
                    if (dry) _worldDry[b] = (_worldDry.TryGetValue(b, out long fc) ? fc : 0L) + 1;
                    // land circle: a plain radius for the round preset; the cleaned oval's own distance for an oval one
                    float d = shape == null || shape.IsRound ? Mathf.Sqrt(wx * wx + wy * wy) : shape.CleanDistance(wx, wy);
                    // The land-disc test sits after the world-disc test, so a point within L but
                    // beyond R is never counted.
                    if (d <= l)
                    {
                        _landDiscPixels++;
                        if (dry) _landDiscDry++;
                        if (b != Heightmap.Biome.Ocean) _landDiscLandBiome++;
                        if (b == Heightmap.Biome.Mountain) _landDiscMountain++;
                    }
                    if (b == Heightmap.Biome.Swamp)
                    {
                        _swamp++;
                        if (!dry) _swampWet++;
                    }
                }
            }
        }

        /// <summary>
        /// Returns 0.0% for an empty whole, such as a map with no Swamp; otherwise 37 of 250 gives
        /// 14.8%.
        /// </summary>
        private static string Pct(long part, long whole)
        {
            return whole == 0 ? "0.0%" : (100.0 * part / whole).ToString("0.0", CultureInfo.InvariantCulture) + "%";
        }

        /// <summary>
        /// Pixels times square metres per pixel, divided by 1e6; a million pixels at 420.57 m² each
        /// prints as 420.57 km2.
        /// </summary>
        private string Km2(long pixels)
        {
            return (pixels * _pixelArea / 1e6).ToString("0.00", CultureInfo.InvariantCulture) + " km2";
        }

        /// <summary>
        /// A biome that never appeared counts as zero, which Summary reports as MISSING.
        /// </summary>
        private long Count(Heightmap.Biome b) { return _world.TryGetValue(b, out long c) ? c : 0L; }

        /// <summary>Summary lines: share of the land disc, plus how much of it lies under water, and the special biomes.</summary>
        public IEnumerable<string> Summary(string seed, string label)
        {
            // Defaults to 10000 m for vanilla, the same land radius the constructor counted with.
            float landRadius = _shape?.L ?? 10000f;
            // the summary says which notion of land each number uses (a plain "land radius" reads as a circle otherwise)
            string landDesc = _shape == null || _shape.IsRound
                ? string.Format("land radius ({0:0} m)", landRadius)
                : string.Format("oval land ({0:0} x {1:0} m)", _shape.AxisEW, _shape.AxisNS);
            // The dry share and the land-biome share are taken over the same land area; the gap
            // between them is land biome lying below the water line.
            yield return "seed '" + seed + "', preset " + label + ": dry land inside the " + landDesc
                   + " " + Pct(_landDiscDry, _landDiscPixels) + ", land biome " + Pct(_landDiscLandBiome, _landDiscPixels);
            // Lists only biomes that appeared in the world disc, largest first.
            yield return "biome share of the world disc: " + string.Join(", ",
                _world.OrderByDescending(kv => kv.Value).Select(kv => string.Format("{0} {1}", kv.Key, Pct(kv.Value, _worldPixels))));
            // AshLands and DeepNorth read MISSING when no pixel in the world disc carries them,
            // and otherwise show their area.
            yield return "Ashlands " + (Count(Heightmap.Biome.AshLands) > 0 ? "present (" + Km2(Count(Heightmap.Biome.AshLands)) + ")" : "MISSING") +
                   ", Deep North " + (Count(Heightmap.Biome.DeepNorth) > 0 ? "present (" + Km2(Count(Heightmap.Biome.DeepNorth)) + ")" : "MISSING") +
                   "; Swamp under water " + Pct(_swampWet, _swamp) + "; Mountain " + Pct(_landDiscMountain, _landDiscPixels) + " of the land disc";
            // River lines are appended only when Job.Run produced an analysis, which happens only
            // for presets with water.
            if (_analysis != null)
                foreach (string line in _analysis.Lines()) yield return line;
        }

        /// <summary>The legend txt: what the colours are, the resolution, the share table and the ring list/geometry.</summary>
        public string Legend(string seed, string label)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Configurable Biome Generation preview - seed '" + seed + "', preset " + label);
            sb.AppendLine(_shape == null ? "Vanilla world (radius 10000 m, water edge 10500 m)." : _shape.Describe());
            // Metres per pixel is 2 · extent / n, the same step the sampling used; 21000 / 1024
            // prints as 20.51.
            sb.AppendLine(string.Format("Image: {0}x{0} px covering {1:0}..{2:0} m in x and z, north (+z) up, {3:0.##} m per pixel.",
                _n, -_extent, _extent, 2f * _extent / _n));
            sb.AppendLine();
            sb.AppendLine("Colours (_biome.png; land biomes under the water line are drawn half-tinted with the Ocean colour):");
            // A fixed order that lists every coloured biome, even ones absent from this map.
            Heightmap.Biome[] biomes = { Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain,
                                         Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth, Heightmap.Biome.Ocean };
            foreach (var b in biomes)
            {
                Color32 c = PreviewCommand.BiomeColor(b);
                // Hex and decimal forms of the same channels; Ocean prints as #1E468C (30, 70,
                // 140).
                sb.AppendLine(string.Format("  {0,-12} #{1:X2}{2:X2}{3:X2}  ({1}, {2}, {3})", b, c.r, c.g, c.b));
            }
            sb.AppendLine("_height.png: grey = above the 30 m water line (darker = lower, white = 330 m), blue = under water (darker = deeper), red = the shoreline.");
            sb.AppendLine(_shape?.Water != null
                ? "_rivers.png: the preset's rivers (white = centre line, fading to the water edge) and ponds / lakes (grey)."
                : "_rivers.png: vanilla river and stream weight (white = river centre).");
            sb.AppendLine();

            float worldRadius = _shape?.R ?? 10000f;
            sb.AppendLine(string.Format("Area per biome inside the world radius ({0:0} m; {1}):", worldRadius, Km2(_worldPixels)));
            // Each row gives the biome's share of the world disc, its area, and the share of that
            // biome's own pixels that are dry.
            foreach (var kv in _world.OrderByDescending(kv => kv.Value))
            {
                long dry = _worldDry.TryGetValue(kv.Key, out long d) ? d : 0L;
                sb.AppendLine(string.Format("  {0,-12} {1,7}  {2,11}   above water: {3}", kv.Key, Pct(kv.Value, _worldPixels), Km2(kv.Value), Pct(dry, kv.Value)));
            }
            sb.AppendLine();
            // The console summary is repeated after the table, so the file holds every printed
            // figure.
            foreach (string line in Summary(seed, label)) sb.AppendLine(line);
            if (_shape != null)
            {
                sb.AppendLine();
                sb.AppendLine("Rings (border noise moves each border by up to +-" + _shape.Amplitude.ToString("0", CultureInfo.InvariantCulture) + " m):");
                // One line per ring with its biome, inner and outer distance, and whether
                // mountains may appear there.
                for (int i = 0; i < _shape.RingCount; i++)
                    sb.AppendLine(string.Format("  {0}: {1,-12} {2:0}-{3:0} m{4}", i, _shape.RingBiome(i),
                        _shape.RingInner(i), _shape.RingOuter(i), _shape.MountainsAllowed(i) ? "  (mountains allowed)" : ""));
                if (_shape.IsRound)
                    sb.AppendLine(string.Format("  sea ring {0:0}-{1:0} m, edge ocean to {2:0} m",
                        _shape.L, _shape.R, _shape.W));
                else
                    sb.AppendLine(string.Format(
                        "  oval land {0:0} m east-west x {1:0} m north-south; ring ranges are measured {2:0} m in from the coast (each ring keeps its width all round); sea to {3:0} m, edge ocean to {4:0} m",
                        _shape.AxisEW, _shape.AxisNS, _shape.L, _shape.R, _shape.W));
            }
            return sb.ToString();
        }
    }

    // ---------------------------------------------------------------- cbg_probe: reads the loaded world's generator at a point

    /// <summary>
    /// cbg_probe [x z]: for the player's position (or the given coordinates): the vanilla and the preset base
    /// height, the final terrain height, the biome, the ring and the mountain noise/threshold. Works while standing in a
    /// loaded world; tells you when there isn't one. Cheap (no world building).
    /// </summary>
    internal sealed class ProbeCommand : ConsoleCommand
    {
        public override string Name { get { return "cbg_probe"; } }
        public override string Help { get { return "[x z] - Configurable Biome Generation: biome, base height, terrain height and ring at a point of the loaded world"; } }

        /// <summary>
        /// A malformed coordinate makes float.Parse throw; that is caught here and printed as
        /// cbg_probe failed.
        /// </summary>
        public override void Run(string[] args)
        {
            try
            {
                Probe(args);
            }
            catch (Exception e)
            {
                PreviewCommand.Print("cbg_probe failed: " + e.Message);
                Log.Error("cbg_probe: " + e);
            }
        }

        private static void Probe(string[] args)
        {
            WorldGenerator wg = ActiveWorld.TerrainGenerator;
            // The menu world counts as not loaded, so the probe turns it away just like a missing
            // generator.
            if (wg == null || wg.m_world == null || wg.m_world.m_menu)
            {
                PreviewCommand.Print("cbg_probe: no world is loaded (use cbg_preview in the main menu).");
                return;
            }
            float x, z;
            // Explicit coordinates win over the player position; a single argument is ignored and
            // the player's position is used.
            if (args.Length >= 2)
            {
                x = float.Parse(args[0], CultureInfo.InvariantCulture);
                z = float.Parse(args[1], CultureInfo.InvariantCulture);
            }
            else if (Player.m_localPlayer != null)
            {
                // Unity's y is height, so the horizontal position is x and z.
                Vector3 p = Player.m_localPlayer.transform.position;
                x = p.x;
                z = p.z;
            }
            else
            {
                PreviewCommand.Print("Usage: cbg_probe <x> <z>");
                return;
            }
            // A null Global means vanilla; the rest of the method treats that null as no preset.
            Shape shape = ActiveWorld.Global;
            using (ActiveWorld.Use(shape))
            {
                float vanilla, preset;
                // The first call, with SkipShape set, is reported as the vanilla value; the
                // finally clears the flag even if the call throws, so later height calls are not
                // left with it set.
                WorldGenPatches.SkipShape = true;
                try
                {
                    vanilla = WorldGenPatches.BaseHeight(wg, x, z);
                }
                finally
                {
                    WorldGenPatches.SkipShape = false;
                }
                // The same call with the flag cleared is reported as the preset value, so the two
                // printed numbers show how the shape changed the base height.
                preset = WorldGenPatches.BaseHeight(wg, x, z);
                Heightmap.Biome biome = wg.GetBiome(x, z);
                float height = wg.GetHeight(x, z);
                float dist = Mathf.Sqrt(x * x + z * z);
                // The last figure is the signed distance to the 30 m water line, so a terrain
                // height of 12.5 m prints -17.5 m.
                PreviewCommand.Print(string.Format("cbg_probe ({0:0}, {1:0}), {2:0} m from the centre: {3}, terrain {4:0.0} m ({5:+0.0;-0.0} m to the water line)",
                    x, z, dist, biome, height, height - 30f));
                // The base height is also printed times 200 as metres, so 0.150 shows as 30 m.
                PreviewCommand.Print(string.Format("  base height {0:0.000} (vanilla {1:0.000}; x200 = {2:0} m), Ashlands {3}, Deep North {4}",
                    preset, vanilla, preset * 200f, WorldGenerator.IsAshlands(x, z), WorldGenerator.IsDeepnorth(x, z)));
                // Vanilla stops here, because the ring, mountain and river lines all need a shape.
                if (shape == null)
                {
                    PreviewCommand.Print("  vanilla world (no preset).");
                    return;
                }
                // The ring distance includes border noise, printed as rd minus the plain radius; a
                // negative ring index means no ring, split into sea ring or edge ocean by the
                // plain radius against R.
                float rd = shape.RingDistance(x, z);
                int ring = shape.RingIndex(rd);
                string ringInfo = ring < 0 ? (dist <= shape.R ? "sea ring" : "edge ocean")
                    : string.Format("ring {0} {1} ({2:0}-{3:0} m){4}", ring, shape.RingBiome(ring), shape.RingInner(ring), shape.RingOuter(ring),
                        shape.MountainsAllowed(ring) ? ", mountains allowed" : "");
                // Mountain weight is read at the noisy ring distance, and the biome offset for the
                // biome found at this point.
                PreviewCommand.Print(string.Format("  preset '{0}': ring distance {1:0} m (border noise {2:+0;-0} m) -> {3}; mountain weight {4:0.00}, ",
                    shape.Preset.Name, rd, rd - dist, ringInfo, shape.MountainWeight(rd)) +
                    string.Format("mountain noise {0:0.000} (threshold {1:0.000}), biome offset {2:+0.0;-0.0} m",
                        shape.MountainNoise(x, z), shape.MountainThreshold, shape.BiomeOffset((BiomeId)biome)));
                if (shape.Water != null)
                {
                    // A result above 1e6 is reported as no river within 100 m, and zero or less as
                    // standing in the water; the printed width doubles the returned value, and the
                    // bed sits RiverDepth below the 30 m line, e.g. 22 m for a depth of 8.
                    float toRiver = shape.Water.NearestRiverEdge(x, z, out float width);
                    PreviewCommand.Print(toRiver > 1e6f ? string.Format("  no river within 100 m; in a pond: {0}", shape.Water.InPond(x, z))
                        : string.Format("  nearest river: {0} (width there {1:0} m, bed {2:0} m); in a pond: {3}",
                            toRiver <= 0f ? "in the water" : string.Format("{0:0} m from its edge", toRiver),
                            width * 2f, 30f - shape.Water.RiverDepth, shape.Water.InPond(x, z)));
                }
            }
        }
    }
}
