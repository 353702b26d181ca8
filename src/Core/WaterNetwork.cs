/*
 * Lays out rivers and ponds from a seed and a map shape, then lowers given ground heights to carve
 * them in. The constructor's order matters: it builds the main rivers, then an optional centre
 * lake, then tributaries that each end in a pond, then segments indexed on the river grid.
 * Scattered ponds come after that, because their placement queries that grid, and the pond grid is
 * filled last. All later queries read only the 64 m cell holding the point. They rely on each
 * segment and pond being listed in every cell its padded box touches.
 */
using System;
using System.Collections.Generic;

namespace ConfigurableBiomeGeneration.Core
{
    // Rivers and ponds carved into the ground.
    public sealed class WaterNetwork
    {
        /// <summary>
        /// X, Z and HalfWidth are parallel lists of points about six metres apart. Index is the
        /// river's position in Rivers, and Parent is −1 for a main river or its main river's Index
        /// for a tributary.
        /// </summary>
        public sealed class River
        {
            public int Index;
            public bool Main;
            public float Length;
            public int Parent = -1;
            public readonly List<float> X = new List<float>(), Z = new List<float>(), HalfWidth = new List<float>();
        }

        /// <summary>
        /// Depth is measured down from WaterLine. CentreLake gives a smoother noisy edge, and
        /// OnRiver marks ponds placed on a river point or at a tributary's end.
        /// </summary>
        public sealed class Pond
        {
            public float X, Z, Radius, Depth;
            public bool OnRiver, CentreLake;
        }

        public readonly List<River> Rivers = new List<River>();
        public readonly List<Pond> Ponds = new List<Pond>();

        // Height of the water surface.
        public const float WaterLine = 30f;
        // Cap on the extra bank width a valley may add.
        public const float MaxValley = 220f;
        // Longest a bank may run before it reaches the terrain.
        public const float MaxBank = 200f;

        // Lookup grid cell size and the spacing of points along a river.
        private const float Cell = 64f, Step = 6f;

        /// <summary>
        /// Each noise is seeded by XORing the world seed with its own constant, so the three fields
        /// differ.
        /// </summary>
        private readonly GradientNoise _edgeNoise, _marsh, _bumpNoise;
        private readonly float _bank, _marshMin, _marshMax;
        public float MarshMax { get { return _marshMax; } }
        public float RiverDepth { get; }
        public float Bank { get { return _bank; } }

        // Height of a river's bed.
        private readonly float _riverBed;

        // The furthest any segment reaches out.
        private float _maxReach;

        /// <summary>
        /// _segments holds straight pieces between consecutive river points. Both grids map a cell
        /// key to indices into _segments or Ponds.
        /// </summary>
        private readonly List<Segment> _segments = new List<Segment>();
        private readonly Dictionary<long, List<int>> _segmentGrid = new Dictionary<long, List<int>>();
        private readonly Dictionary<long, List<int>> _pondGrid = new Dictionary<long, List<int>>();

        // isMountain tells where water has to keep away from mountains.
        public WaterNetwork(Shape shape, int seed, Func<float, float, bool> isMountain)
        {
            // Missing settings fall back to defaults.
            var rs = shape.Preset.Rivers ?? new RiverSettings();
            var ps = shape.Preset.Ponds ?? new PondSettings();
            // Example: a depth of 4 puts the river bed at 26.
            RiverDepth = rs.Depth; _bank = rs.Bank; _riverBed = WaterLine - rs.Depth;
            _edgeNoise = new GradientNoise(seed ^ 0x1D872B41);
            _marsh = new GradientNoise(seed ^ 0x2545F491);
            _bumpNoise = new GradientNoise(seed ^ 0x6A09E667);
            var widths = rs.MarshWidth ?? new List<float> { 2f, 6f };
            // With no list the marsh spans 2 to 6; with one entry both bounds take it.
            _marshMin = widths.Count > 0 ? widths[0] : 2f; _marshMax = widths.Count > 1 ? widths[1] : _marshMin;

            // A single System.Random drives tributaries and ponds, so the order of draws fixes the
            // whole layout for a seed.
            var rng = new Random(seed ^ 0x3C6EF372);
            float outer = shape.RingOuter(0);
            // Rivers run to the centre when ReachCentre is set; otherwise they stop 40 m short of
            // the outer edge of ring 0.
            float innerEdge = rs.ReachCentre ? 0f : Math.Max(0f, outer - 40f);
            float landEdge = Math.Min(shape.L + 70f, shape.R - 40f);
            int n = rs.MainCount;
            // Each main river gets an even share of the circle, turned by a random angle and jittered
            // within its share.
            float first = (float)(rng.NextDouble() * Math.PI * 2.0);

            for (int i = 0; i < n; i++)
            {
                // Example: with n = 4, first = 0 and a mid draw, river 0 sits at π/4. The jitter
                // moves it by up to ±0.3 of its share.
                double angle = first + (i + 0.5 + (rng.NextDouble() - 0.5) * 0.6) * Math.PI * 2.0 / n;
                Rivers.Add(BuildMain(i, angle, landEdge, innerEdge, rs, shape, seed));
            }
            // The centre lake exists only when rivers actually reach the centre.
            if (rs.ReachCentre && n > 0 && rs.CentreLake > 0f)
                Ponds.Add(new Pond { X = 0, Z = 0, Radius = rs.CentreLake, Depth = rs.Depth, CentreLake = true });

            for (int i = 0; i < n; i++)
            {
                var main = Rivers[i];
                // Tributaries are appended after the mains, and i stops at n, so only main rivers
                // get tributaries.
                for (int t = 0; t < rs.Tributaries; t++)
                {
                    var trib = BuildTributary(main, Rivers.Count, t, rs, shape, outer, shape.L - shape.Coast * 0.5f, rng, isMountain);
                    if (trib == null) continue;
                    Rivers.Add(trib);
                    int last = trib.X.Count - 1;
                    // The end pond's radius lies from MinRadius to 60% of the way to MaxRadius. It
                    // is at least 1.4 times the river's end half width and at least as deep as the
                    // river.
                    float pondR = Lerp(ps.MinRadius, ps.MaxRadius, (float)rng.NextDouble() * 0.6f);
                    Ponds.Add(new Pond { X = trib.X[last], Z = trib.Z[last], Radius = Math.Max(pondR, trib.HalfWidth[last] * 1.4f), Depth = Math.Max(ps.Depth, rs.Depth), OnRiver = true });
                }
            }

            // Segments are indexed before ScatterPonds, whose NearestRiverEdge check reads the
            // segment grid.
            foreach (var r in Rivers)
                for (int i = 0; i + 1 < r.X.Count; i++)
                    AddSegment(new Segment { Ax = r.X[i], Az = r.Z[i], Bx = r.X[i + 1], Bz = r.Z[i + 1], Ha = r.HalfWidth[i], Hb = r.HalfWidth[i + 1] });

            ScatterPonds(shape, ps, outer, shape.L - shape.Coast * 0.5f, rng, isMountain);

            // Ponds are indexed only once all are placed, since IndexPond uses each pond's list
            // position as its id.
            foreach (var p in Ponds)
                IndexPond(p);
        }

        // A main river, from the land edge inward. Its course wanders by noise seeded from the world
        // seed, so the same world always gets the same rivers.
        private River BuildMain(int index, double angle, float start, float end, RiverSettings rs, Shape shape, int seed)
        {
            // The multiplier gives each river its own noise seed.
            var noise = new GradientNoise(seed ^ (0x61C88647 * (index + 1)));
            var cx = new List<float>(); var cz = new List<float>();
            float wobble = rs.Meander * 420f;
            // d steps 110 m inward and is clamped to end, so the last point lies exactly at end
            // even when start < end.
            for (float d = start; ; d -= 110f)
            {
                if (d < end) d = end;
                // Near the centre the wander fades to zero between half the lake radius and 350 m
                // beyond it, so rivers meet the lake head-on.
                float locked = rs.ReachCentre ? SmoothStep((d - rs.CentreLake * 0.5f) / 350f) : 1f;
                float wander = wobble * noise.Sample(d / 380f, index * 7.31f) * locked;
                // The wander is a length along the arc; dividing by max(d, 200) turns it into an
                // angle without blowing up near the centre.
                double a = angle + (d > 1 ? wander / Math.Max(d, 200f) : 0);
                float x, z;
                shape.PointAt(a, d, out x, out z);
                // Off a round map a point is pulled back inside the land.
                if (!shape.IsRound)
                {
                    float len = Len(x, z), max = shape.R - 40f;
                    if (len > max) { x *= max / len; z *= max / len; }
                }
                cx.Add(x); cz.Add(z);
                if (d <= end) break;
            }
            var r = new River { Index = index, Main = true };
            Sample(cx, cz, r);
            for (int i = 0; i < r.X.Count; i++)
            {
                float t = r.X.Count == 1 ? 0f : i / (float)(r.X.Count - 1);
                // Half width narrows linearly from MaxWidth/2 at the land edge to MinWidth/2 at
                // the inner end.
                r.HalfWidth.Add(0.5f * Lerp(rs.MaxWidth, rs.MinWidth, t));
            }
            return r;
        }

        // Splits off from the main river and runs away from it. A start is tried up to eight times
        // before giving up.
        private River BuildTributary(River main, int index, int t, RiverSettings rs, Shape shape, float innerEdge, float landEdge, Random rng, Func<float, float, bool> isMountain)
        {
            for (int attempt = 0; attempt < 8; attempt++)
            {
                // The split point is taken 15% to 70% of the way along the main river.
                int k = (int)(main.X.Count * (0.15 + 0.55 * rng.NextDouble()));
                float ox = main.X[k], oz = main.Z[k];
                float dist = LandDistance(shape, ox, oz);
                // Origins within 120 m of either edge of the band are rejected.
                if (dist > landEdge - 120 || dist < innerEdge + 120) continue;
                int ahead = Math.Min(main.X.Count - 1, k + 1);
                float dx = main.X[ahead] - ox, dz = main.Z[ahead] - oz;
                float len = Math.Max(0.001f, Len(dx, dz)); dx /= len; dz /= len;
                float side = (t % 2 == 0) ? 1 : -1;
                if (rng.NextDouble() < 0.3) side = -side;
                double bend = side * (0.9 + 0.5 * rng.NextDouble());
                // The reversed flow direction points back toward the land edge. It is then turned
                // 0.9 to 1.4 radians to one side; sides alternate with t, with a 30% chance to
                // swap.
                float nx = -dx, nz = -dz;
                float ax = (float)(nx * Math.Cos(bend) - nz * Math.Sin(bend));
                float az = (float)(nx * Math.Sin(bend) + nz * Math.Cos(bend));
                // Up to 550 m in 100 m steps, so two to five steps; each step's heading is
                // jittered around the base direction by Meander.
                float maxLength = 250f + 300f * (float)rng.NextDouble();
                var cx = new List<float> { ox }; var cz = new List<float> { oz };
                float x = ox, z = oz;
                bool joined = true;
                for (float d = 100; d <= maxLength; d += 100)
                {
                    double jitter = (rng.NextDouble() - 0.5) * rs.Meander * 1.2;
                    float wx = (float)(ax * Math.Cos(jitter) - az * Math.Sin(jitter));
                    float wz = (float)(ax * Math.Sin(jitter) + az * Math.Cos(jitter));
                    x += wx * 100; z += wz * 100;
                    float reach = LandDistance(shape, x, z);
                    // Leaving the band ends the walk; the course is kept only if it already has
                    // the origin plus two points.
                    if (reach > landEdge - 80 || reach < innerEdge + 60) { joined = cx.Count >= 3; break; }
                    cx.Add(x); cz.Add(z);
                }
                if (!joined || cx.Count < 3) continue;
                // The end gets a pond, so it must not be mountain or have mountain on a 150 m ring
                // around it.
                if (isMountain(cx[cx.Count - 1], cz[cz.Count - 1]) || NearMountain(cx[cx.Count - 1], cz[cz.Count - 1], 150f, isMountain)) continue;
                var r = new River { Index = index, Main = false, Parent = main.Index };
                Sample(cx, cz, r);
                float from = main.HalfWidth[k];
                for (int i = 0; i < r.X.Count; i++)
                {
                    float u = r.X.Count == 1 ? 0f : i / (float)(r.X.Count - 1);
                    // Width starts at the main river's width at the split, capped at MinWidth/2,
                    // and narrows to 90% at the end.
                    r.HalfWidth.Add(Math.Min(from, 0.5f * rs.MinWidth) * Lerp(1f, 0.9f, u));
                }
                return r;
            }
            return null;
        }

        // A count set by density over the area the ponds may lie in, spread uniformly by rejection.
        private void ScatterPonds(Shape shape, PondSettings ps, float innerEdge, float landEdge, Random rng, Func<float, float, bool> isMountain)
        {
            // Example: a round band from 1000 m to 3000 m gives π × 8e6 / 1e6 ≈ 25.1 km², so a
            // density of 0.5 means 13 ponds.
            double areaKm2 = (shape.IsRound ? Math.PI * (landEdge * landEdge - innerEdge * innerEdge) : shape.AreaBetween(innerEdge, landEdge)) / 1e6;
            int target = (int)Math.Round(ps.PerKm2 * areaKm2);
            int onRiver = (int)Math.Round(target * ps.ConnectToRivers);
            // At most 30 attempts per wanted pond. River-side ponds are placed first, because
            // riverSide holds only while made < onRiver.
            for (int made = 0, guard = 0; guard < target * 30 && made < target; guard++)
            {
                // The power of 1.8 skews radii toward MinRadius.
                float r = Lerp(ps.MinRadius, ps.MaxRadius, (float)Math.Pow(rng.NextDouble(), 1.8));
                float x, z; bool riverSide = made < onRiver && Rivers.Count > 0;
                if (riverSide)
                {
                    var river = Rivers[rng.Next(Rivers.Count)];
                    int idx = rng.Next(river.X.Count);
                    x = river.X[idx]; z = river.Z[idx];
                    r = Math.Max(r, river.HalfWidth[idx] * 1.6f);
                }
                else if (shape.IsRound)
                {
                    double a = rng.NextDouble() * Math.PI * 2.0;
                    // The square root makes points uniform over the ring's area rather than
                    // crowded toward its inner edge.
                    double rr = Math.Sqrt(innerEdge * innerEdge + rng.NextDouble() * (landEdge * landEdge - innerEdge * innerEdge));
                    x = (float)(Math.Cos(a) * rr); z = (float)(Math.Sin(a) * rr);
                }
                else
                {
                    x = z = 0;
                    for (int tries = 0; tries < 200; tries++)
                    {
                        // If none of the 200 tries lands in the band, the last point is kept and
                        // the checks below reject it.
                        shape.RandomInLand(rng, Math.Min(1.1f, (landEdge + 50f) / shape.L), out x, out z);
                        float dd = shape.CleanDistance(x, z);
                        if (dd >= innerEdge && dd <= landEdge) break;
                    }
                }
                float land = LandDistance(shape, x, z);
                // The whole pond plus a 40 m margin must lie inside the band.
                if (land + r > landEdge - 40f || land - r < innerEdge + 40f || isMountain(x, z) || NearMountain(x, z, r + 120f, isMountain)) continue;
                // A pond set away from any river keeps clear of it.
                if (!riverSide && NearestRiverEdge(x, z, out _) < r + _bank + 20f) continue;
                // Ponds keep a 30 m gap between each other.
                bool tooClose = false;
                foreach (var other in Ponds)
                    if (Len(other.X - x, other.Z - z) < other.Radius + r + 30f) { tooClose = true; break; }
                if (tooClose) continue;
                Ponds.Add(new Pond { X = x, Z = z, Radius = r, Depth = ps.Depth, OnRiver = riverSide });
                made++;
            }
        }

        // Whether any of eight points at the given distance round the place is mountain.
        private static bool NearMountain(float x, float z, float distance, Func<float, float, bool> isMountain)
        {
            // Only the eight compass points on the ring are tested, not the area inside it.
            for (int i = 0; i < 8; i++)
            {
                double a = i * Math.PI / 4.0;
                if (isMountain(x + (float)Math.Cos(a) * distance, z + (float)Math.Sin(a) * distance)) return true;
            }
            return false;
        }

        // Smooths the course with a Catmull-Rom spline, a point about every six metres.
        private static void Sample(List<float> cx, List<float> cz, River river)
        {
            int n = cx.Count;
            if (n == 1)
            {
                river.X.Add(cx[0]); river.Z.Add(cz[0]);
                return;
            }
            // Ends are repeated, so the curve runs to the river's own ends.
            for (int i = 0; i + 1 < n; i++)
            {
                int i0 = Math.Max(0, i - 1), i3 = Math.Min(n - 1, i + 2);
                float span = Len(cx[i + 1] - cx[i], cz[i + 1] - cz[i]);
                // Example: a 110 m span gives ceil(110 / 6) = 19 points about 5.8 m apart.
                int steps = Math.Max(1, (int)Math.Ceiling(span / Step));
                for (int s = 0; s < steps; s++)
                {
                    float u = s / (float)steps;
                    river.X.Add(CatmullRom(cx[i0], cx[i], cx[i + 1], cx[i3], u));
                    river.Z.Add(CatmullRom(cz[i0], cz[i], cz[i + 1], cz[i3], u));
                }
            }
            // Each span adds only its start, so the last control point is appended here.
            river.X.Add(cx[n - 1]); river.Z.Add(cz[n - 1]);

            // Length is summed along the sampled polyline; a single-point river keeps Length 0.
            for (int i = 1; i < river.X.Count; i++)
                river.Length += Len(river.X[i] - river.X[i - 1], river.Z[i] - river.Z[i - 1]);
        }

        /// <summary>
        /// Uniform Catmull-Rom: gives p1 at t = 0 and p2 at t = 1.
        /// </summary>
        private static float CatmullRom(float p0, float p1, float p2, float p3, float t)
        {
            float t2 = t * t, t3 = t2 * t;
            return 0.5f * (2 * p1 + (-p0 + p2) * t + (2 * p0 - 5 * p1 + 4 * p2 - p3) * t2 + (-p0 + 3 * p1 - 3 * p2 + p3) * t3);
        }

        // Grids

        private static long Key(int cx, int cz) { return ((long)cx << 32) ^ (uint)cz; }

        /// <summary>
        /// The id is added to every cell the box overlaps, so a lookup in one cell finds everything
        /// whose box reaches it.
        /// </summary>
        private void Insert(Dictionary<long, List<int>> grid, int id, float minX, float minZ, float maxX, float maxZ)
        {
            int x0 = (int)Math.Floor(minX / Cell), x1 = (int)Math.Floor(maxX / Cell);
            int z0 = (int)Math.Floor(minZ / Cell), z1 = (int)Math.Floor(maxZ / Cell);
            for (int x = x0; x <= x1; x++)
                for (int z = z0; z <= z1; z++)
                {
                    long key = Key(x, z);
                    List<int> list;
                    if (!grid.TryGetValue(key, out list)) grid[key] = list = new List<int>();
                    list.Add(id);
                }
        }

        private void AddSegment(Segment s)
        {
            // The padding covers the widest half width, the bank and the largest valley extra, so
            // ChannelWeight's farthest reach stays inside the box.
            float reach = Math.Max(s.Ha, s.Hb) + _bank + MaxValley + 2f;
            _maxReach = Math.Max(_maxReach, reach);
            _segments.Add(s);
            Insert(_segmentGrid, _segments.Count - 1, Math.Min(s.Ax, s.Bx) - reach, Math.Min(s.Az, s.Bz) - reach, Math.Max(s.Ax, s.Bx) + reach, Math.Max(s.Az, s.Bz) + reach);
        }

        private void IndexPond(Pond p)
        {
            // The reach covers the pond's widest edge, its marsh and its bank.
            float reach = p.Radius * 1.7f + _marshMax + MaxBank + 2f;
            // IndexOf returns this pond's position, which the grid stores as its id.
            Insert(_pondGrid, Ponds.IndexOf(p), p.X - reach, p.Z - reach, p.X + reach, p.Z + reach);
        }

        // Distance from the nearest river's edge, negative inside it, and the river's half width there.
        public float NearestRiverEdge(float x, float z, out float halfWidth)
        {
            halfWidth = 0;
            float best = float.MaxValue;
            List<int> local;
            // An empty cell returns float.MaxValue with half width 0, so callers treat the point
            // as far from any river.
            if (!_segmentGrid.TryGetValue(Key((int)Math.Floor(x / Cell), (int)Math.Floor(z / Cell)), out local)) return best;
            foreach (int i in local)
            {
                var s = _segments[i];
                float dx = s.Bx - s.Ax, dz = s.Bz - s.Az;
                float len2 = dx * dx + dz * dz;
                // The point is projected onto the segment, clamped to its ends; a zero-length
                // segment uses its start.
                float t = len2 <= 1e-6f ? 0 : ((x - s.Ax) * dx + (z - s.Az) * dz) / len2;
                t = t < 0 ? 0 : t > 1 ? 1 : t;
                float px = s.Ax + dx * t - x, pz = s.Az + dz * t - z;
                // Example: segment (0,0)–(10,0) with Ha 2 and Hb 4 and point (5,3) gives t = 0.5,
                // width 3 and edge 0.
                float width = s.Ha + (s.Hb - s.Ha) * t;
                float edge = (float)Math.Sqrt(px * px + pz * pz) - width;
                if (edge < best) { best = edge; halfWidth = width; }
            }
            return best;
        }

        // Distance from a pond's edge, whose radius varies with noise around it.
        private float PondEdge(Pond p, float x, float z)
        {
            float dx = x - p.X, dz = z - p.Z;
            float d = (float)Math.Sqrt(dx * dx + dz * dz);
            float amp = p.CentreLake ? 0.15f : 0.3f;
            float freq = 1.6f / p.Radius;
            // The noise is read at a pond-specific offset plus the scaled direction, so each pond
            // gets its own outline; scaling by 1.6 / Radius keeps the wobble count similar for any
            // size.
            float radius = p.Radius * (1f + amp * _edgeNoise.Sample(p.X * 0.01 + dx * freq, p.Z * 0.01 + dz * freq));
            return d - radius;
        }

        // 1 in a river, falling to 0 a bank's width plus the extra away from it.
        public float ChannelWeight(float x, float z, float extra)
        {
            if (extra > MaxValley) extra = MaxValley;
            float edge, width;
            edge = NearestRiverEdge(x, z, out width);
            if (edge <= 0) return 1f;
            // Example: a bank of 10, no extra and an edge 5 m out give 0.5.
            float w = 1f - edge / (_bank + extra);
            return w < 0 ? 0 : w;
        }

        // How far into a river the point lies, from 0 at the edge to 1 a half width in.
        public float RiverMask(float x, float z)
        {
            float edge, width;
            edge = NearestRiverEdge(x, z, out width);
            if (edge >= 0 || width <= 0) return 0;
            // Example: half width 4 and edge −2 give 0.5.
            float t = -edge / width;
            return t > 1 ? 1 : t;
        }

        public bool InPond(float x, float z)
        {
            List<int> local;
            if (!_pondGrid.TryGetValue(Key((int)Math.Floor(x / Cell), (int)Math.Floor(z / Cell)), out local)) return false;
            foreach (int i in local)
                if (PondEdge(Ponds[i], x, z) <= 0) return true;
            return false;
        }

        // Marsh width at the point, varied by noise between the configured bounds.
        public float MarshWidthAt(float x, float z)
        {
            // Lerp clamps, so any sample outside −1..1 stays within the bounds.
            float n = 0.5f + 0.5f * _marsh.Sample(x / 25f, z / 25f);
            return Lerp(_marshMin, _marshMax, n);
        }

        private float ShelfHeight(float x, float z, float t)
        {
            // The shelf sits just under WaterLine, bumped by noise and raised by up to 0.45 as t
            // goes from 0 to 1.
            return 29.35f + 0.55f * _bumpNoise.Sample(x / 9f, z / 9f) + 0.45f * (t < 0 ? 0 : t > 1 ? 1 : t);
        }

        public float Carve(float height, float x, float z, float marshScale = 1f)
        {
            float surface = height;
            float marshW = MarshWidthAt(x, z) * marshScale;
            float edge, width;
            edge = NearestRiverEdge(x, z, out width);
            // Past this distance Profile would return the terrain, so it is skipped. Taking the
            // minimum means carving never raises ground and overlapping water keeps the lowest
            // surface.
            if (edge < 0.3f * width + marshW + MaxBank) surface = Math.Min(surface, Profile(x, z, edge, width, 0.6f, _riverBed, marshW, height));
            List<int> local;
            if (_pondGrid.TryGetValue(Key((int)Math.Floor(x / Cell), (int)Math.Floor(z / Cell)), out local))
            {
                // Ponds use half the marsh width, a 0.7 bed share and their own bed height.
                float marshP = marshW * 0.5f;
                foreach (int i in local)
                {
                    var p = Ponds[i];
                    float e = PondEdge(p, x, z);
                    if (e < 0.3f * p.Radius + marshP + MaxBank) surface = Math.Min(surface, Profile(x, z, e, p.Radius, 0.7f, WaterLine - p.Depth, marshP, height));
                }
            }
            return surface;
        }

        // The bed through the middle, a shelf just under the surface out to the marsh, and the marsh
        // itself rising again at the edge.
        private float Profile(float x, float z, float edgeDistance, float halfWidth, float innerShare, float bed, float marsh, float terrain)
        {
            // inside is the distance from the centre line. Example: half width 10 and share 0.6
            // give a flat bed out to 6 m and a slope up to 10–13 m.
            float inside = edgeDistance + halfWidth;
            float shelf = halfWidth * innerShare;
            if (inside <= shelf) return bed;
            float bed2 = halfWidth * (1f + 0.3f * (0.5f + 0.5f * _bumpNoise.Sample(x / 21f + 50.0, z / 21f - 50.0)));
            if (inside <= bed2) return Lerp(bed, ShelfHeight(x, z, 0), SmoothStep((inside - shelf) / (bed2 - shelf)));
            float wide = bed2 + marsh;
            if (inside <= wide)
            {
                float t = marsh <= 0 ? 1 : (inside - bed2) / marsh;
                return ShelfHeight(x, z, t);
            }
            float top = ShelfHeight(x, z, 1);
            // Terrain already at or below the shelf is left as it is.
            if (terrain <= top) return terrain;
            // The bank climbs from the shelf to the terrain over a span that grows with the height to climb.
            float span = Math.Min(MaxBank, Math.Max(_bank, (terrain - top) * 3f) * (1 + 0.4f * (0.5f + 0.5f * _marsh.Sample(x / 60f - 30.0, z / 60f + 30.0))));
            return Lerp(top, terrain, SmoothStep((inside - wide) / span));
        }

        // Whether the point is near enough to a pond to be carved by it.
        public bool NearPond(float x, float z)
        {
            List<int> local;
            if (_pondGrid.TryGetValue(Key((int)Math.Floor(x / Cell), (int)Math.Floor(z / Cell)), out local))
                foreach (int i in local)
                {
                    var p = Ponds[i];
                    // Same threshold as pond carving, taken at the largest marsh width.
                    if (PondEdge(p, x, z) < 0.3f * p.Radius + _marshMax * 0.5f + MaxBank) return true;
                }
            return false;
        }

        public bool InWaterFeature(float x, float z)
        {
            float edge, width;
            edge = NearestRiverEdge(x, z, out width);
            // Within the widest marsh of a river edge, or half that of a pond edge, counts as
            // water.
            if (edge < _marshMax) return true;
            List<int> local;
            if (_pondGrid.TryGetValue(Key((int)Math.Floor(x / Cell), (int)Math.Floor(z / Cell)), out local))
                foreach (int i in local)
                    if (PondEdge(Ponds[i], x, z) < _marshMax * 0.5f) return true;
            return false;
        }

        private static float Len(float x, float z) { return (float)Math.Sqrt(x * x + z * z); }

        // Distance from the centre on a round map, the shape's own distance otherwise.
        private static float LandDistance(Shape shape, float x, float z)
        {
            if (!shape.IsRound) return shape.CleanDistance(x, z);
            return Len(x, z);
        }
        /// <summary>
        /// This Lerp clamps t to 0..1, unlike TerrainMesh's.
        /// </summary>
        private static float Lerp(float a, float b, float t) { return a + (b - a) * (t < 0 ? 0 : t > 1 ? 1 : t); }
        private static float SmoothStep(float t) { t = t < 0 ? 0 : t > 1 ? 1 : t; return t * t * (3 - 2 * t); }

        /// <summary>
        /// Ha and Hb are the half widths at ends A and B.
        /// </summary>
        private struct Segment { public float Ax, Az, Bx, Bz, Ha, Hb; }
    }
}
