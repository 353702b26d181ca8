/*
 * Hooks the alt-biome world generator so alt biomes fit a custom world shape. While sectors are
 * generated, a prefix precomputes a slice id for every map point, and the tryFill prefix refuses
 * to grow a sector across a slice boundary. The finalizer then drops that state, so later fills
 * run unchanged. Around alt-biome generation, the prefix scales each alt biome's distance and
 * position limits from cached originals; the finalizer restores them, tops up under-placed alt
 * biomes with relaxed limits and logs the counts. Everything is skipped when no active world shape
 * is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ConfigurableBiomeGeneration.Core;
using ConfigurableBiomeGeneration.Game;
using HarmonyLib;

namespace ConfigurableBiomeGeneration.Patches
{
    // Gives alt biomes access to our world shape:
    //   * GenerateSectors: slice their footprint into modifier-sized pieces.
    //   * GenerateAltBiomes: scale vanilla's distance and world-position limits to our world, and retry
    //     any alt biome that ended up with too few sectors, with its limits relaxed.
    internal static class AltBiomePatches
    {
        /// <summary>
        /// Slice id each sector adopted on its first filled point; only meaningful during one
        /// GenerateSectors call.
        /// </summary>
        private static readonly Dictionary<BiomeSector, short> SectorSlice = new Dictionary<BiomeSector, short>();
        private const float SliceArc = 450f;   // one modifier per ~450 m along an annulus
        private static short[] s_slice;        // per point: slice id (radial ring * 64 + angular bin), -1 = outside the world

        /// <summary>
        /// Harmony finalizers run even when the patched method throws, so the slice table and
        /// sector cache are cleared either way.
        /// </summary>
        public static void Apply(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(AltBiomeWorldData), "GenerateSectors"),
                prefix: new HarmonyMethod(typeof(AltBiomePatches), nameof(GenerateSectorsPrefix)),
                finalizer: new HarmonyMethod(typeof(AltBiomePatches), nameof(GenerateSectorsFinalizer)));
            harmony.Patch(AccessTools.Method(typeof(AltBiomeWorldData), "tryFill"),
                prefix: new HarmonyMethod(typeof(AltBiomePatches), nameof(TryFillPrefix)));
            harmony.Patch(AccessTools.Method(typeof(AltBiomeWorldData), "GenerateAltBiomes"),
                prefix: new HarmonyMethod(typeof(AltBiomePatches), nameof(GenerateAltBiomesPrefix)),
                finalizer: new HarmonyMethod(typeof(AltBiomePatches), nameof(GenerateAltBiomesFinalizer)));
        }

        // One modifier per ~450 m along an annulus. On a circular world an annulus's circumference uses its
        // middle radius; on an oval world we instead step along its contour and map the angle back onto the ring.
        private static short Slice(Shape shape, int gx, int gy)
        {
            float wx = AltBiomeWorldData.MapSpaceToWorldSpace(gx), wy = AltBiomeWorldData.MapSpaceToWorldSpace(gy);
            // Points beyond radius W, or in no ring, get -1; a sector starting on such a point
            // only grows over other -1 points.
            if (wx * wx + wy * wy > shape.W * shape.W) return -1;
            float r = shape.RingDistance(wx, wy);
            int ring = shape.RingIndex(r);
            if (ring < 0) return -1;
            float inner = shape.RingInner(ring), outer = shape.RingOuter(ring);
            float mid = 0.5f * (inner + outer);
            int count;
            double angle;
            if (shape.IsRound)
            {
                // Worked example: the centre disc gives 3 wedges when it reaches past 300 m,
                // otherwise one piece; a ring with middle radius 2000 m has a circumference of
                // about 12566 m, and 12566 / 450 ≈ 27.9 rounds to 28 slices; a ring never gets
                // fewer than 2.
                count = inner <= 1f ? (outer > 300f ? 3 : 1) : Math.Max(2, (int)Math.Round(2 * Math.PI * mid / SliceArc));
                // Atan2 returns -π..π, so adding π gives 0..2π for binning.
                angle = Math.Atan2(wy, wx) + Math.PI;
            }
            else
            {
                // Innermost part of the world is pure wedges (no ring); otherwise strips along the ring's middle contour.
                count = inner <= 1f ? Math.Max(1, (int)Math.Round(shape.ContourLength(outer) * 0.5 / SliceArc))
                    : Math.Max(2, (int)Math.Round(shape.ContourLength(mid) / SliceArc));
                angle = shape.OvalAngle(wx, wy) + Math.PI;
            }
            // An angle of exactly 2π would land in bin count; the Min keeps it in the last bin.
            int a = Math.Min(count - 1, (int)(angle / (2 * Math.PI) * count));
            // Ring and angular bin are packed into one value, so slices of different rings compare
            // unequal.
            return (short)(ring * 64 + a);
        }

        private static void GenerateSectorsPrefix(AltBiomeWorldData __instance)
        {
            // Reset first so nothing from an earlier world carries over; with no active shape
            // s_slice stays null and every fill runs as vanilla.
            SectorSlice.Clear();
            s_slice = null;
            Shape shape = ActiveWorld.Global;
            if (shape == null) return;
            Log.Guard("Alt-biome slices", () =>
            {
                int size = __instance.Size;
                var slice = new short[size * size];
                for (int y = 0; y < size; y++)
                    for (int x = 0; x < size; x++)
                        slice[y * size + x] = Slice(shape, x, y);
                // Assigned only after the whole table is built, so if the loop throws, s_slice
                // stays null rather than half filled.
                s_slice = slice;
            });
        }

        private static void GenerateSectorsFinalizer(AltBiomeWorldData __instance)
        {
            // Logs only when slicing was active for this generation.
            if (s_slice != null) Log.Info($"Alt-biome sectors: {__instance.Sectors.Count} (rings cut into ~{SliceArc:0} m slices "
                + $"so each fits vanilla's sector size and distance rules).");
            s_slice = null;
            SectorSlice.Clear();
        }

        // Stop a fill at any modifier-slice boundary.
        private static bool TryFillPrefix(AltBiomeWorldData __instance, BiomeSector pSector, short x, short y)
        {
            short[] slice = s_slice;
            int size = __instance.Size;
            // Returning true lets vanilla tryFill run; out-of-range points and calls made without
            // a slice table are never blocked here.
            if (slice == null || pSector == null || x < 0 || y < 0 || x >= size || y >= size) return true;
            if (!SectorSlice.TryGetValue(pSector, out short id))
            {
                id = slice[y * size + x];
                // First point of this sector: learn its slice from the points it touches.
                BiomeSector[,] sectors = __instance.PointSectors;
                // A 4-neighbour already in pSector is where the fill came from, so the sector
                // adopts that point's slice; with no such neighbour the point's own slice is kept.
                foreach ((int nx, int ny) in new (int, int)[] { (x - 1, y), (x + 1, y), (x, y - 1), (x, y + 1) })
                    if (nx >= 0 && ny >= 0 && nx < size && ny < size && sectors[nx, ny] == pSector) { id = slice[ny * size + nx]; break; }
                SectorSlice[pSector] = id;
            }
            // Returning false skips vanilla tryFill for this point, so the sector stops at the
            // slice edge and the point is left for another sector.
            return slice[y * size + x] == id;
        }

        // Original limits of each alt biome; the distance from the centre scales with the land radius factor,
        // the world-position limits with its radius factor. Restored once generation is done.
        private static readonly Dictionary<AltBiome, float[]> Originals = new Dictionary<AltBiome, float[]>();

        private static void GenerateAltBiomesPrefix()
        {
            Shape shape = ActiveWorld.Global;
            if (shape == null) return;
            // Factors are relative to the vanilla radius 10000; for example, R = 5000 gives
            // radiusK 0.5, halving every world-position limit.
            float landK = shape.L / Shape.VanillaRadius, radiusK = shape.R / Shape.VanillaRadius;
            foreach (AltBiome altBiome in AltBiomeList.m_altBiomes)
            {
                // Captured only once per alt biome, so a later generation scales from the unscaled
                // values instead of compounding: with landK 2, 1000 becomes 2000 every time, never
                // 4000.
                if (!Originals.ContainsKey(altBiome)) Originals[altBiome] = new[]
                    { altBiome.m_minDistanceFromCenter, altBiome.m_aboveWorldX, altBiome.m_belowWorldX, altBiome.m_aboveWorldY, altBiome.m_belowWorldY };
                float[] v = Originals[altBiome];
                altBiome.m_minDistanceFromCenter = v[0] * landK;
                altBiome.m_aboveWorldX = v[1] * radiusK; altBiome.m_belowWorldX = v[2] * radiusK;
                altBiome.m_aboveWorldY = v[3] * radiusK; altBiome.m_belowWorldY = v[4] * radiusK;
            }
        }

        private static void GenerateAltBiomesFinalizer()
        {
            if (ActiveWorld.Global == null) return;
            // Restored before the relaxed pass, so that pass and its log work from the original
            // limits, not the scaled ones.
            foreach (var pair in Originals) { pair.Key.m_minDistanceFromCenter = pair.Value[0]; pair.Key.m_aboveWorldX = pair.Value[1]; pair.Key.m_belowWorldX = pair.Value[2]; pair.Key.m_aboveWorldY = pair.Value[3]; pair.Key.m_belowWorldY = pair.Value[4]; }
            Log.Guard("Alt-biome relaxed pass", RelaxedPass);
            // Counts include both vanilla and relaxed placements.
            List<string> placed = AltBiomeList.m_altBiomes.Select(a => $"{a.m_name} {a.Sectors.Count}").ToList();
            Log.Info("Alt biomes placed (sectors each): " + string.Join(", ", placed));
        }

        // Each enabled alt biome wants at least two sectors when it has locations to add (one otherwise), or its
        // minimum spawn count if higher. Any that fall short get more host sectors with relaxed distance, edge and
        // height limits. Skips silently when the host biome has no sectors at all.
        private static void RelaxedPass()
        {
            AltBiomeWorldData world = ZNet.World?.m_biomeData;
            if (world == null) return;
            foreach (AltBiome altBiome in AltBiomeList.m_altBiomes)
            {
                // Worked example: locations to add and m_minAmountSpawned 1 give 2; no locations
                // and m_minAmountSpawned 4 give 4.
                int minSectors = Math.Max((altBiome.m_addLocations != null && altBiome.m_addLocations.Count > 0) ? 2 : 1, altBiome.m_minAmountSpawned);
                if (!altBiome.m_enabled || altBiome.Sectors.Count >= minSectors) continue;
                if (!world.Biomes.TryGetValue(altBiome.m_biome, out BiomeTypeInfo host) || host.Sectors.Count == 0) continue;
                // Host sectors with at least one edge, in a fixed order.
                List<BiomeSector> pool = host.Sectors.Where(s => s.EdgeCount > 0).OrderBy(s => s.Center.x).ThenBy(s => s.Center.y).ToList();
                // The conditional binds looser than +, so all range text belongs to the non-empty
                // branch; Min and Max on an empty pool would throw.
                string reasons = pool.Count == 0 ? "no sectors" : $"limits: centre >= {altBiome.m_minDistanceFromCenter:0} m, edge {altBiome.m_minEdgeSize}..{altBiome.m_maxEdgeSize}, avg height {altBiome.m_minAvgHeight:0}..{altBiome.m_maxAvgHeight:0}"
                    + (altBiome.m_requireNeighbor != default ? $", needs neighbour {altBiome.m_requireNeighbor}" : "")
                    + (altBiome.m_notNeighbor != default ? $", not next to {altBiome.m_notNeighbor}" : "") + $"; {pool.Count} {altBiome.m_biome} sectors: centre {pool.Min(s => s.DistanceFromCenter):0}..{pool.Max(s => s.DistanceFromCenter):0} m, "
                    + $"edge {pool.Min(s => s.EdgeCount)}..{pool.Max(s => s.EdgeCount)}, avg height {pool.Min(s => s.HeightAvg):0}..{pool.Max(s => s.HeightAvg):0}";
                // Saved so the finally block can put every relaxed limit back.
                int oldMinEdge = altBiome.m_minEdgeSize, oldMaxEdge = altBiome.m_maxEdgeSize;
                float oldMinHeight = altBiome.m_minAvgHeight, oldMaxHeight = altBiome.m_maxAvgHeight, oldMinDistance = altBiome.m_minDistanceFromCenter;
                altBiome.m_minDistanceFromCenter = 0f;
                altBiome.m_minEdgeSize = Math.Min(oldMinEdge, 10);
                altBiome.m_maxEdgeSize = int.MaxValue;
                // Worked example: 100 becomes 50, 40 becomes 30, and 20 stays 20; the limit is
                // never raised and never drops below 30 unless it already was. Neighbour rules are
                // left as they are, so CanAddModifier can still reject sectors.
                altBiome.m_minAvgHeight = Math.Min(oldMinHeight, Math.Max(30f, oldMinHeight * 0.5f));
                altBiome.m_maxAvgHeight = float.MaxValue;
                int added = 0;
                try
                {
                    foreach (BiomeSector sector in pool)
                        if (altBiome.Sectors.Count < minSectors && !sector.AltBiomes.Contains(altBiome) && sector.CanAddModifier(altBiome)) { sector.AddModifier(altBiome); added++; }
                }
                finally { altBiome.m_minDistanceFromCenter = oldMinDistance; altBiome.m_minEdgeSize = oldMinEdge; altBiome.m_maxEdgeSize = oldMaxEdge; altBiome.m_minAvgHeight = oldMinHeight; altBiome.m_maxAvgHeight = oldMaxHeight; }
                // The vanilla count is derived by subtracting what this pass added.
                Log.Info($"Alt biome '{altBiome.m_name}': vanilla placed {altBiome.Sectors.Count - added}/{minSectors} ({reasons}); relaxed pass added {added}."
                    + (altBiome.Sectors.Count == 0 ? " Still none: its neighbour / incompatibility rules exclude every sector." : ""));
            }
        }
    }
}
