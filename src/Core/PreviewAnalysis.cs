/*
 * Measures the preview's water network from a square height grid and records the results in public
 * fields, then turns them into report lines. The constructor does all the work. It floods the
 * boat-deep water inward from the sea band, and only after that flood is complete does it walk
 * each main river's points to test whether they touch the flooded cells. Along each river it
 * samples depth and bank-to-bank width using heightAt. It then clusters swamp cells, sums the area
 * of water features and counts ponds. Heights are compared against a water level of 30 throughout,
 * and Lines only formats what the constructor stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ConfigurableBiomeGeneration.Core;

// Water-network checks over a generated height grid. Along each main river it checks whether
// boat-depth water from the sea ring reaches the inner ring and the centre lake, and how narrow
// and shallow the river gets. It also counts the ponds and measures how much of the swamp and
// of the water features lies under water. It reads the shape's WaterNetwork and writes nothing.
public sealed class PreviewAnalysis
{
    // Depth below the water level that counts as navigable for a boat.
    public const float BoatDraft = 2f;

    /// <summary>
    /// heights is an n×n row-major grid whose row j runs from +extent downward, and heightAt
    /// samples any world point. When shape.Water is null the constructor returns at once, so the
    /// counts stay at zero, Rivers stays empty and SwampCells stays at -1.
    /// </summary>
    public PreviewAnalysis(Shape shape, int n, float extent, float[] heights,
        Func<float, float, float> heightAt, BiomeId[] biomes = null)
    {
        var w = shape.Water;
        if (w == null) return;

        // The level the land has to stay under for water to count as boat-deep.
        const float NavigableHeight = 30f - BoatDraft;

        // Boat can reach: flood the sea ring through cells at or below the boat floor, then
        // see which rivers that boat-depth water follows to the inner ring and the centre lake.
        float step = 2f * extent / n;
        var reached = new bool[n * n];
        var queue = new Queue<int>();
        // Seeds are the cells beyond L + 30 from the centre but more than 10 short of R, as long as
        // they are low enough.
        for (int j = 0; j < n; j++)
            for (int i = 0; i < n; i++)
            {
                // Cell centres are half a step in, so i = 0 gives wx = -extent + step/2, and wz
                // falls as j grows.
                float wx = -extent + (i + 0.5f) * step, wz = extent - (j + 0.5f) * step;
                float d = (float)Math.Sqrt(wx * wx + wz * wz), cd = shape.IsRound ? d : shape.CleanDistance(wx, wz);
                if (cd <= shape.L + 30f || d >= shape.R - 10f) continue;
                int o = j * n + i;
                if (heights[o] > NavigableHeight) continue;
                reached[o] = true;
                queue.Enqueue(o);
            }
        // A cell is marked when it is queued rather than when it is dequeued, so each cell enters
        // the queue at most once.
        void TryPush(int x, int y)
        {
            if (x < 0 || y < 0 || x >= n || y >= n) return;
            var o = y * n + x;
            if (reached[o] || heights[o] > NavigableHeight) return;
            reached[o] = true;
            queue.Enqueue(o);
        }
        // Maps the world point to its grid cell and accepts any flooded cell in the 5×5 block
        // around it. This lets a river centreline that sits up to two cells off the flooded
        // channel still count as joined.
        bool Joined(float wx, float wz)
        {
            int ci = (int)((wx + extent) / step), cj = (int)((extent - wz) / step);
            for (int dj = -2; dj <= 2; dj++)
                for (int di = -2; di <= 2; di++)
                {
                    int i = ci + di, j = cj + dj;
                    if (i >= 0 && j >= 0 && i < n && j < n && reached[j * n + i]) return true;
                }
            return false;
        }
        // The flood moves only to the four side neighbours, so two low cells touching only at a
        // corner do not connect.
        while (queue.Count > 0)
        {
            var o = queue.Dequeue();
            int i = o % n, j = o / n;
            TryPush(i + 1, j);
            TryPush(i - 1, j);
            TryPush(i, j + 1);
            TryPush(i, j - 1);
        }

        float shellOuter = shape.RingOuter(0);
        float centre = shape.Preset.Rivers?.CentreLake ?? 0;
        bool centreApplies = shape.Preset.Rivers?.ReachCentre == true;
        foreach (var r in w.Rivers)
        {
            if (!r.Main) { Tributaries++; continue; }
            var rep = new RiverReport { Index = r.Index, Length = r.Length };
            // nextWidth holds the travel distance of the last bank sample. Starting it at -1e9
            // makes the first eligible point always get sampled, and later samples come at least
            // 20 m of stream apart.
            float nextWidth = -1e9f, travel = 0;
            for (int s = 0; s < r.X.Count; s++)
            {
                if (s > 0) travel += Len(r.X[s] - r.X[s - 1], r.Z[s] - r.Z[s - 1]);
                float px = r.X[s], pz = r.Z[s];
                float cd = shape.IsRound ? Len(px, pz) : shape.CleanDistance(px, pz);
                // These flags are only ever set and never cleared, so one joined point anywhere
                // along the river is enough.
                if (cd <= shellOuter && Joined(px, pz)) rep.ReachesInnerRing = true;
                if (centreApplies && cd <= Math.Max(centre, 20f) && Joined(px, pz)) rep.ReachesCentre = true;
                // banks: between the centre lake (or 40 m outside the shell when the river is not
                // meant to reach the centre) and the coast, sampled every 20 m of stream
                if (cd >= shape.L - shape.Coast * 0.5f) continue;
                // With the centre target, points inside the lake plus the local half-width are
                // skipped. Without it, points inside shellOuter - 40 are skipped.
                if (cd <= (centreApplies ? centre + r.HalfWidth[s] : shellOuter - 40)) continue;
                if (travel - nextWidth < 20) continue;
                nextWidth = travel;
                // The tangent is taken from the points either side, falling back to one side at
                // the river's ends. The normal is that tangent turned 90°, and the 1e-3 floor on l
                // avoids dividing by zero when two points coincide.
                int a = Math.Min(r.X.Count - 1, s + 1), b = Math.Max(0, s - 1);
                float dx = r.X[a] - r.X[b], dz = r.Z[a] - r.Z[b], l = Math.Max(1e-3f, Len(dx, dz));
                float nx = -dz / l, nz = dx / l;
                // This value goes negative where the bed rises above the water, and MinDepth then
                // keeps that negative value.
                float deep = 30 - heightAt(px, pz); // metres below the water level
                rep.MinDepth = Math.Min(rep.MinDepth, deep);
                // Both widths: the width of any water, and the width of boat-deep water.
                rep.MinWidth = Math.Min(rep.MinWidth, Width(px, pz, nx, nz, 30f));
                rep.MinBoatWidth = Math.Min(rep.MinBoatWidth, Width(px, pz, nx, nz, NavigableHeight));
            }
            Rivers.Add(rep);
        }
        // Swamp grouped into 64 m clusters: how many clusters there are and how many of them
        // hold at least one cell under water.
        if (biomes != null)
        {
            const int boxN = 64; // metres each side
            var clusters = new Dictionary<long, int[]>();
            long swampCells = 0, swampWet = 0;
            for (int j = 0; j < n; j++)
                for (int i = 0; i < n; i++)
                {
                    int o = j * n + i;
                    if (biomes[o] != BiomeId.Swamp) continue;
                    float wx = -extent + (i + 0.5f) * step, wz = extent - (j + 0.5f) * step;
                    // The floored x box goes in the high 32 bits and z in the low 32 bits. The
                    // cast to int and then uint keeps a negative z, such as floor(-10/64) = -1,
                    // apart from the other boxes without sign-extending over the x bits.
                    long key = ((long)Math.Floor(wx / boxN) << 32) ^ (uint)(int)Math.Floor(wz / boxN);
                    if (!clusters.TryGetValue(key, out var c)) clusters[key] = c = new int[2];
                    c[0]++; swampCells++;
                    if (heights[o] < 30) { c[1]++; swampWet++; }
                }
            // What a cluster needs to be counted: at least a quarter of a 64 m cell.
            int minPx = Math.Max(1, (int)(4096f / (step * step) * 0.25f));
            SwampCells = clusters.Values.Count(c => c[0] >= minPx);
            SwampCellsWet = clusters.Values.Count(c => c[0] >= minPx && c[1] > 0);
            // This share counts every swamp cell, including those in clusters too small to be
            // counted above.
            SwampWetShare = swampCells == 0 ? 0 : (float)swampWet / swampCells;
        }

        float cellArea = step * step;
        for (int j = 0; j < n; j++)
            for (int i = 0; i < n; i++)
            {
                float wx = -extent + (i + 0.5f) * step, wz = extent - (j + 0.5f) * step;
                // Only cells on the land disc (within L, by squared radius on round shapes) that
                // lie inside a river, pond or shelf are summed.
                if ((shape.IsRound ? wx * wx + wz * wz > shape.L * shape.L : shape.CleanDistance(wx, wz) > shape.L)
                    || !w.InWaterFeature(wx, wz)) continue;
                WaterFeatureArea += cellArea;
                if (heights[j * n + i] < 30) WaterFeatureWetArea += cellArea;
            }
        // The centre lake is left out of both pond counts.
        foreach (var p in w.Ponds)
            if (!p.CentreLake)
            {
                PondCount++;
                if (p.OnRiver) PondsOnRivers++;
            }

        // Distance between the two banks across the stream - where the land comes up to the given
        // level - capped at 150 m either side so a bank that never rises cannot run forever.
        float Width(float px, float pz, float nx, float nz, float level)
        {
            float width = 0;
            foreach (float dir in new[] { 1f, -1f })
                for (float d = 1; d <= 150; d++)
                {
                    if (heightAt(px + nx * d * dir, pz + nz * d * dir) > level)
                    {
                        width += d - 0.5f;
                        break;
                    }
                    if (d >= 150) width += 150;
                }
            return width;
        }
    }

    private static float Len(float x, float z) => (float)Math.Sqrt(x * x + z * z);

    public readonly List<RiverReport> Rivers = new();
    public int PondCount, PondsOnRivers, Tributaries;
    // Rivers, ponds and their marsh shelves: their measured area, and the share of it that is
    // under water.
    public float WaterFeatureArea, WaterFeatureWetArea;
    // Swamp: how many 64 m clusters it holds, how many of them reach water, and the share of its
    // area under water.
    public int SwampCells = -1, SwampCellsWet = -1;
    public float SwampWetShare;

    /// <summary>
    /// Evaluated lazily, so the fields are read each time the sequence is enumerated.
    /// </summary>
    public IEnumerable<string> Lines()
    {
        int reaches = 0, centreReaches = 0;
        foreach (var r in Rivers)
        {
            if (r.ReachesInnerRing) reaches++;
            if (r.ReachesCentre) centreReaches++;
        }
        yield return Inv($"rivers: {Rivers.Count} main + {Tributaries} tributaries; boat-depth ({BoatDraft:0} m) water from the sea ring reaches the inner ring on {reaches}/{Rivers.Count} main rivers, the centre lake on {centreReaches}");
        foreach (var r in Rivers)
        {
            // float.MaxValue means no bank sample was taken for this river. The two widths are
            // always set together, so checking MinWidth covers both.
            var width = r.MinWidth == float.MaxValue ? "-" : Inv($"{r.MinWidth:0} m water / {r.MinBoatWidth:0} m boat-deep");
            var deep = r.MinDepth == float.MaxValue ? "-" : Inv($"{r.MinDepth:0.0} m");
            yield return Inv($"  river {r.Index}: {r.Length:0} m long, narrowest {width}, shallowest {deep}, reaches inner ring {(r.ReachesInnerRing ? "yes" : "NO")}{(r.ReachesCentre ? ", centre lake yes" : "")}");
        }
        yield return Inv($"ponds and small lakes: {PondCount} ({PondsOnRivers} on rivers)");
        // SwampCells stays at -1 when no biome grid was given or when there was no water network.
        if (SwampCells >= 0)
            yield return Inv($"Swamp: {SwampWetShare:P0} of its area under water; {SwampCellsWet}/{SwampCells} of its 64 m cells ({(SwampCells == 0 ? 0f : (float)SwampCellsWet / SwampCells):P0}) hold some water");
        yield return Inv($"rivers, ponds and their marsh shelves cover {WaterFeatureArea / 1e6:0.00} km2 of the land disc, {WaterFeatureWetArea / 1e6:0.00} km2 of it under water");
    }

    /// <summary>
    /// Formats with the invariant culture, so numbers always use '.' as the decimal separator
    /// whatever the machine's locale.
    /// </summary>
    private static string Inv(FormattableString s) => FormattableString.Invariant(s);

    /// <summary>
    /// One report per main river. The Min fields start at float.MaxValue so that the first sample
    /// replaces them.
    /// </summary>
    public sealed class RiverReport
    {
        public int Index;
        public bool ReachesInnerRing, ReachesCentre;
        public float Length;
        public float MinWidth = float.MaxValue;
        public float MinBoatWidth = float.MaxValue; // width of boat-deep water
        public float MinDepth = float.MaxValue;
    }
}
