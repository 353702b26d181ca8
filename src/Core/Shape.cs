/*
 * Turns a preset into a height shape for the island and answers height and biome questions about
 * any world point. Ring distance comes first: `RingDistance` gives the radius for a round island,
 * or the depth inside an oval with pole and edge clearances, plus border noise. Everything else is
 * keyed on that distance: ring lookup, border mixing, mountain weight, coast and sea. `Prepare`
 * must run once before the calibrated values count. It samples the land to find the mountain
 * threshold, carves a first water network, then recalibrates against it. It then sets per-biome
 * offsets from water targets and builds the final network. Until then, heights are computed with
 * mountains switched off and no valleys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

namespace ConfigurableBiomeGeneration.Core
{
    /// <summary>
    /// The terrain gets its shape from the concentric rings the locations already use:
    /// each ring has a base height of its own, and rings blend into one another smoothly.
    /// </summary>
    public sealed class Shape
    {
        /// <summary>
        /// Vanilla reference values: world and location scales are ratios of the preset's radius
        /// and edge width to these.
        /// </summary>
        public const float VanillaRadius = 10000f;
        public const float VanillaEdge = 500f;

        public const float WaterBase = 0.15f;

        // Distance over which neighbouring rings' mountain weights are blended.
        public const float MountainBlend = 200f;

        // Width of the Swamp's transition zone (see SwampShoreWeight).
        public const float SwampShore = 150f;

        /// <summary>
        /// The preset is kept for its name and sea depth, which `Describe` reports; everything else
        /// is copied into fields by the constructor.
        /// </summary>
        private readonly Preset _preset;
        public Preset Preset { get { return _preset; } }
        public int Seed { get; }
        public string SourceText { get; }

        public float R { get; }   // world radius
        public float E { get; }   // edge width
        public float W { get; }   // R + E
        public float L { get; }   // land radius

        /// <summary>
        /// Per ring, in preset order: its outer ring distance in metres, its biome, and whether
        /// mountains may rise in it. The last outer value is always forced to L.
        /// </summary>
        private readonly float[] _ringOuter;
        private readonly BiomeId[] _ringBiome;
        private readonly bool[] _ringMountains;

        public float Coast { get; }
        public float Floor { get; }
        public float SeaBase { get; }

        public float Amplitude { get; }     // 0 = perfectly circular
        public float Wavelength { get; }

        public float MountainMin { get; }
        public bool FlattenCentre { get; }
        public float PoleScale { get; }
        public float EdgeScale { get; }
        public float LocationFactor { get; }
        public bool InvertLocations { get; }

        /// <summary>
        /// Indexed by `BitIndex` of the biome flag, so ten slots cover flags up to bit 9. A null
        /// water target means that biome's offset is never calibrated.
        /// </summary>
        private readonly float[] _biomeOffset = new float[10];
        private readonly float?[] _waterTarget = new float?[10];

        /// <summary>
        /// A threshold of 2 makes `MountainLiftFactor` zero wherever the massif noise is below 2.
        /// `Prepare` keeps this value when mountains are disabled or already over target.
        /// </summary>
        private float _mountainThreshold = 2f;
        public float MountainThreshold => _mountainThreshold;

        // How big a share of the sampled land the mountains reached after calibration.
        public float MountainCoverageReached { get; private set; }

        private readonly GradientNoise _warp;
        private readonly GradientNoise _sea;
        private readonly GradientNoise _mountain;
        private readonly GradientNoise _mountainCluster;
        private readonly bool _ridges;
        private readonly float _mountainWavelength;
        private readonly float _squeezeTop;

        /// <summary>
        /// `_mountainReady` turns true partway through `Prepare`, before `_prepared`. This lets the
        /// water-target calibration and the final network see mountains while preparation is still
        /// unfinished.
        /// </summary>
        private volatile bool _prepared;
        private volatile bool _mountainReady;
        private readonly object _prepareLock = new object();
        /// <summary>
        /// Managed thread id of the thread running `PrepareLocked`, or -1 when none is. It lets a
        /// re-entrant call from that same thread return instead of redoing the work.
        /// </summary>
        private int _preparingThread = -1;

        public bool Prepared => _prepared;

        public WaterNetwork Water => _water;
        private WaterNetwork _water;

        // Vanilla-only streams - default off; only when opted in.
        public bool VanillaStreams { get; }

        /// <summary>
        /// The depth of the clearance blend.
        /// </summary>
        private const float ClearanceDepth = 400f;

        // The height river channels draw the land down to (see Valley()).
        public const float RiverValleyBase = 0.22f;

        public const float SwampBase = 0.18f;

        public string CalibratedOffsets { get; private set; } = "";

        // The border widths, one per pair of neighbouring rings, outwards.
        private readonly float[] _borderWidth;

        /// <summary>
        /// Derives every shape quantity from the preset once; nothing here samples terrain. The
        /// preset must have at least one ring, since the last ring's outer value is written
        /// unconditionally. Unparsed biome names leave the ring's `BiomeId` at its default value.
        /// SeaBase is (30 − SeaDepth) / 200, so a 50 m sea gives −0.1. Without a count multiplier,
        /// locations scale with area: R = 20000 gives a factor of (2)² = 4.
        /// </summary>
        public Shape(Preset preset, int seed, string sourceText = null)
        {
            _preset = preset ?? throw new ArgumentNullException(nameof(preset));
            Seed = seed;
            SourceText = sourceText;
            R = preset.WorldRadius;
            E = preset.EdgeSize;
            W = R + E;

            LandShapeSettings landShape = preset.LandShape;
            IsRound = landShape == null;
            // For an oval, L is the shorter semi-axis. That matches `OvalDistance`, which puts the
            // oval's centre at distance 0 and its coast at L.
            L = IsRound ? preset.LandRadius : Math.Min(landShape.EastWest, landShape.NorthSouth);
            AxisEW = IsRound ? L : landShape.EastWest;
            AxisNS = IsRound ? L : landShape.NorthSouth;
            PoleGap = IsRound ? 0f : landShape.PoleGap;
            EdgeGap = IsRound ? 0f : landShape.EdgeGap;
            Coast = preset.CoastWidth;
            Floor = preset.LandFloor;
            SeaBase = (30f - preset.SeaDepth) / 200f;
            Amplitude = preset.BorderNoise?.Amplitude ?? 0f;
            Wavelength = Math.Max(50f, preset.BorderNoise?.Wavelength ?? 600f);

            MountainMin = preset.Mountains?.MinBaseHeight ?? 0.4f;
            FlattenCentre = preset.FlattenCentre;
            PoleScale = (preset.Poles == null || preset.Poles.ScaleWithWorld) ? R / VanillaRadius : 1f;
            EdgeScale = E / VanillaEdge;

            InvertLocations = preset.Locations?.InvertDistances ?? true;
            LocationFactor = preset.TryCountMultiplier(out float factor)
                ? factor
                : (R / VanillaRadius) * (R / VanillaRadius);

            // The top of the height squeeze outside mountain rings. It is kept at least 0.02 under
            // `MountainMin`: 0.38 for the default 0.4.
            _squeezeTop = Math.Min(0.38f, MountainMin - 0.02f);

            HashSet<BiomeId> allowed = new HashSet<BiomeId>();
            foreach (string name in preset.Mountains?.AllowedRings ?? new List<string>())
            {
                if (Biomes.TryParse(name, out BiomeId b)) allowed.Add(b);
            }

            int rings = preset.Rings.Count;
            _ringOuter = new float[rings];
            _ringBiome = new BiomeId[rings];
            _ringMountains = new bool[rings];

            for (int i = 0; i < rings; i++)
            {
                Biomes.TryParse(preset.Rings[i].Biome, out _ringBiome[i]);
                _ringOuter[i] = preset.Rings[i].To * L;
                _ringMountains[i] = allowed.Contains(_ringBiome[i]);
            }
            // Pinning the last ring to L makes the rings cover the land out to the coast, whatever
            // the preset's last `To` says.
            _ringOuter[rings - 1] = L;

            // One width per neighbouring pair: entry i is the border between ring i and ring i +
            // 1. `NearestBorder` returns indices in the same scheme.
            _borderWidth = new float[Math.Max(0, rings - 1)];
            for (int i = 0; i + 1 < rings; i++)
            {
                _borderWidth[i] = preset.BorderWidthFor(_ringBiome[i].ToString(), _ringBiome[i + 1].ToString());
            }

            // Each noise field gets its own seed variant, so warp, sea, massif and detail patterns
            // are independent while staying repeatable for one seed.
            _warp = new GradientNoise(seed ^ 739982445);
            _sea = new GradientNoise(seed ^ 1597334677);
            _mountain = new GradientNoise(seed ^ 2050923297);
            _mountainCluster = new GradientNoise(seed ^ 195948557);

            MountainSettings ms = preset.Mountains ?? new MountainSettings();
            MountainCoverage = ms.Coverage;
            MountainLift = ms.Lift;
            // Any style other than "blobs", case-insensitive, gives ridges.
            _ridges = !string.Equals(ms.Style, "blobs", StringComparison.OrdinalIgnoreCase);
            _mountainWavelength = Math.Max(100f, ms.Wavelength);
            FoothillWidth = Math.Max(30f, ms.FoothillWidth);
            BorderBlend = Math.Max(0f, preset.BorderBlend);
            VanillaStreams = preset.Rivers?.VanillaStreams ?? false;  // default OFF; vanilla-only streams

            // Offsets and water targets are stored by flag bit. A biome listed twice in the
            // settings keeps its last entry.
            var hs = preset.BiomeHeight ?? Preset.DefaultBiomeHeight();
            foreach (KeyValuePair<string, BiomeHeightSettings> kv in hs)
            {
                if (Biomes.TryParse(kv.Key, out BiomeId b) && kv.Value != null)
                {
                    _biomeOffset[BitIndex(b)] = kv.Value.Offset;
                    _waterTarget[BitIndex(b)] = kv.Value.WaterTarget;
                }
            }
        }

        /// <summary>
        /// Returns the position of the highest set bit, capped at 9: AshLands' flag 32 gives 5.
        /// Both 0 and 1 give 0.
        /// </summary>
        private static int BitIndex(BiomeId b)
        {
            int v = (int)b;
            int i = 0;
            while (v > 1 && i < 9)
            {
                v >>= 1;
                i++;
            }
            return i;
        }

        public float BiomeOffset(BiomeId biome)
        {
            return biome == 0 ? 0f : _biomeOffset[BitIndex(biome)];
        }

        public float MountainCoverage { get; }
        public float MountainLift { get; }
        public float FoothillWidth { get; }

        /// <summary>
        /// Large-scale massif noise at 2.3 times the mountain wavelength, mapped from a sample s to
        /// 0.5 + 0.5s. It decides where mountain groups stand.
        /// </summary>
        public float MountainNoise(float x, float z)
        {
            float w = 2.3f * _mountainWavelength;
            return 0.5f + 0.5f * _mountainCluster.Sample(x / w, z / w);
        }

        // Ridges use 1 - n^2 of the noise; the "blobs" style uses plain noise.
        public float MountainDetail(float x, float z)
        {
            // With ridges, the crest lies where the noise crosses zero (1 − 0² = 1). It falls off
            // on either side.
            float n = _mountain.Sample(x / _mountainWavelength, z / _mountainWavelength);
            return _ridges ? 1f - n * n : 0.5f + 0.5f * n;
        }

        /// <summary>
        /// Foothill width expressed in massif-noise units, with a floor of 0.02. FoothillWidth 300
        /// and wavelength 1000 give 360 / 2300 ≈ 0.157, so lift ramps from 0 to full over that much
        /// noise above the threshold.
        /// </summary>
        private float FoothillNoise => Math.Max(0.02f, FoothillWidth * 1.2f / (2.3f * _mountainWavelength));

        /// <summary>
        /// The smoothstep argument is negative, and the factor 0, whenever massif is below
        /// threshold. Above it, the ramp is scaled by detail between 65 % and 100 %.
        /// </summary>
        public float MountainLiftFactor(float massif, float detail, float threshold)
        {
            return SmoothStep((massif - threshold) / FoothillNoise)
                   * (0.65f + 0.35f * detail);
        }

        public bool PreparingOnThisThread => Volatile.Read(ref _preparingThread) == Thread.CurrentThread.ManagedThreadId;

        /// <summary>
        /// Double-checked lock: the unlocked `_prepared` read skips the lock once done, and the
        /// locked re-read stops a second thread repeating the work. `_prepared` is set only after
        /// `PrepareLocked` returns. If it throws, the thread id is cleared and a later call tries
        /// again. `vanillaBase` may call back into this shape; such calls from the preparing thread
        /// return at once.
        /// </summary>
        public void Prepare(Func<float, float, float> vanillaBase, Func<BiomeId, float, float, float> vanillaHeight = null)
        {
            if (_prepared || PreparingOnThisThread) return;
            lock (_prepareLock)
            {
                if (_prepared) return;
                Volatile.Write(ref _preparingThread, Thread.CurrentThread.ManagedThreadId);
                try { PrepareLocked(vanillaBase, vanillaHeight); _prepared = true; }
                finally { Volatile.Write(ref _preparingThread, -1); }
            }
        }

        /// <summary>
        /// Samples 3000 land points, caching their vanilla base height, ring distance and both
        /// mountain noises. It bisects the mountain threshold twice: once without valleys, then
        /// again with the first water network's valleys. Then it marks mountains ready, optionally
        /// calibrates water targets, and builds the final network under the final threshold.
        /// </summary>
        private void PrepareLocked(Func<float, float, float> vanillaBase, Func<BiomeId, float, float, float> vanillaHeight)
        {
            // A fixed set of random land points (area-uniform) the mountain threshold
            // is calibrated on.
            Random valleyRng = new Random(Seed ^ 1327217884);
            int N = 3000;
            float[] pointsX = new float[N], pointsZ = new float[N];
            float[] ph = new float[N];
            float[] pd = new float[N];
            float[] pm = new float[N], pr = new float[N];

            for (int i = 0; i < N; i++)
            {
                if (IsRound)
                {
                    // The square root of the uniform draw makes the points area-uniform over the
                    // disc rather than crowded towards the centre.
                    double a = valleyRng.NextDouble() * Math.PI * 2d, r = Math.Sqrt(valleyRng.NextDouble()) * L;
                    pointsX[i] = (float)(Math.Cos(a) * r); pointsZ[i] = (float)(Math.Sin(a) * r);
                }
                else
                {
                    RandomInLand(valleyRng, 1f, out pointsX[i], out pointsZ[i]);
                }
                ph[i] = vanillaBase(pointsX[i], pointsZ[i]); pd[i] = RingDistance(pointsX[i], pointsZ[i]);
                pm[i] = MountainNoise(pointsX[i], pointsZ[i]); pr[i] = MountainDetail(pointsX[i], pointsZ[i]);
            }

            WaterNetwork valleys = null;

            // Share of the sample points in mountain rings whose base reaches MountainMin
            // at the given threshold.
            float Coverage(float threshold)
            {
                int n = 0;
                for (int i = 0; i < N; i++)
                {
                    int ring = RingIndex(pd[i]);
                    if (ring >= 0 && _ringMountains[ring]
                        && Valley(LandBaseWith(ph[i], pd[i], pm[i], pr[i], threshold), pointsX[i], pointsZ[i], valleys) > MountainMin)
                        n++;
                }
                return n / (float)N;
            }

            // The lambda reads `_mountainThreshold` when it is called, not when it is made. Each
            // `WaterNetwork` therefore sees the threshold of the pass that built it. It tests for
            // mountain rings 0.05 below `MountainMin` and ignores valleys.
            Func<float, float, bool> probe = (x, z) =>
            {
                float d = RingDistance(x, z);
                int k = RingIndex(d);
                return k >= 0 && _ringMountains[k]
                    && LandBaseWith(vanillaBase(x, z), d, MountainNoise(x, z), MountainDetail(x, z), _mountainThreshold)
                       > MountainMin - 0.05f;
            };

            for (int pass = 0; pass < 2; pass++)
            {
                float lo = -0.3f, hi = 1.3f;
                // If even the highest threshold leaves more coverage than wanted, or mountains are
                // switched off, lift is disabled with threshold 2 instead of being bisected.
                if (MountainCoverage <= 0f || MountainLift <= 0f || Coverage(hi) >= MountainCoverage)
                {
                    _mountainThreshold = 2f;
                }
                else
                {
                    // 18 halvings shrink the 1.6-wide interval to about 6e-6. Coverage above
                    // target means the threshold is too low, so lo moves up.
                    for (int i = 0; i < 18; i++)
                    {
                        float mid = 0.5f * (lo + hi);
                        if (Coverage(mid) > MountainCoverage) lo = mid; else hi = mid;
                    }
                    _mountainThreshold = 0.5f * (lo + hi);
                }
                // The second pass calibrates against the valleys the first one carves.
                if (pass == 0) valleys = new WaterNetwork(this, Seed, probe);
            }

            // Reports the coverage actually reached after the valleys of the first network, for
            // logging.
            MountainCoverageReached = Coverage(_mountainThreshold);
            // From here, `LandBase` uses mountain noise even though `_prepared` is still false.
            // The water calibration below depends on that.
            _mountainReady = true;
            if (vanillaHeight != null) CalibrateWaterTargets(vanillaHeight, vanillaBase, valleyRng);
            _water = new WaterNetwork(this, Seed, probe);
        }

        /// <summary>
        /// Sets `_biomeOffset` for every biome with a water target: the share of its land that
        /// should sit below 30 m. The loop runs in flag-bit order. Swamp bisects an offset over the
        /// mixed height, while other biomes take a percentile of their own vanilla heights. A
        /// summary note per biome is left in `CalibratedOffsets`.
        /// </summary>
        private void CalibrateWaterTargets(Func<BiomeId, float, float, float> vanillaHeight, Func<float, float, float> vanillaBase, Random rng)
        {
            List<string> notes = new List<string>();
            for (int b = 0; b < _waterTarget.Length; b++)
            {
                if (!_waterTarget[b].HasValue) continue;
                BiomeId biome = (BiomeId)(1 << b);
                float target = _waterTarget[b].Value;

                // A biome that no ring uses keeps its configured offset.
                if (!Enumerable.Contains(_ringBiome, biome)) { notes.Add(biome + ": waterTarget ignored (no ring uses it)"); continue; }
                if (biome == BiomeId.Swamp)
                {
                    // The Swamp's height is mixed with its neighbours' - so the count works on
                    // the fixed part of the mix plus the Swamp's weighted band height.
                    List<float> fixedPart = new List<float>(), swampWeight = new List<float>(), swampRaw = new List<float>();
                    // The share of sampled Swamp points below 30 m after shifting the Swamp's raw
                    // height by kt. `SwampBand` only rises with its input, so this share only
                    // falls as kt grows.
                    float Wet(float kt)
                    {
                        int n = 0;
                        for (int i = 0; i < fixedPart.Count; i++)
                            if (fixedPart[i] + swampWeight[i] * SwampBand(swampRaw[i] + kt) < 30f) n++;
                        return (float)n / fixedPart.Count;
                    }

                    BiomeId[] buf = new BiomeId[8];
                    float[] bw = new float[8];
                    float band = L - Coast;
                    // Rejection sampling within L − Coast, keeping only points labelled Swamp. It
                    // stops at 2500 hits or 12000 tries, so a small Swamp yields few samples.
                    // `_water` is still null here, so `ShapeBaseHeight` applies no valleys.
                    for (int i = 0; i < 12000 && fixedPart.Count < 2500; i++)
                    {
                        float x, z;
                        if (IsRound)
                        {
                            double angle = rng.NextDouble() * Math.PI * 2.0, t = Math.Sqrt(rng.NextDouble()) * band;
                            x = (float)(Math.Cos(angle) * t); z = (float)(Math.Sin(angle) * t);
                        }
                        else
                        {
                            RandomInLand(rng, band / L, out x, out z);
                        }
                        float d = RingDistance(x, z);
                        float baseH = ShapeBaseHeight(vanillaBase(x, z), x, z, false);
                        if (LandBiome(d, baseH) != BiomeId.Swamp) continue;

                        // Both buffers hold 8 entries, more than `TerrainMix` can write: at most
                        // three biomes per ring family and two families.
                        int n = TerrainMix(x, z, baseH, buf, bw);
                        float fixedW = 0f, swampW = 0f, raw = 0f;
                        for (int k = 0; k < n; k++)
                        {
                            if (buf[k] == BiomeId.Swamp) { swampW = bw[k]; raw = vanillaHeight(BiomeId.Swamp, x, z); continue; }
                            // Non-Swamp shares use the other biomes' offsets as they stand at this
                            // point in the loop.
                            fixedW += bw[k] * (vanillaHeight(buf[k], x, z) + BiomeOffset(buf[k]));
                        }
                        fixedPart.Add(fixedW); swampWeight.Add(swampW); swampRaw.Add(raw);
                    }
                    if (fixedPart.Count < 50) { notes.Add("Swamp: waterTarget ignored (too few Swamp samples)"); continue; }

                    // 30 bisection steps on [−30, 30] m. Too wet moves lo up, raising the offset.
                    // The Swamp offset is replaced, not added to.
                    float lo = -30f, hi = 30f;
                    for (int i = 0; i < 30; i++)
                    {
                        float mid = 0.5f * (lo + hi);
                        if (Wet(mid) > target) lo = mid; else hi = mid;
                    }
                    float best = 0.5f * (lo + hi);
                    _biomeOffset[b] = best;
                    notes.Add(FormattableString.Invariant($"Swamp {best:+0.0;-0.0} m (waterTarget {target:0.##} of the land labelled Swamp, reached {Wet(best):P0} on {fixedPart.Count} samples, before rivers and ponds)"));
                    continue;
                }

                List<float> heights = new List<float>();
                for (int ring = 0; ring < RingCount; ring++)
                {
                    if (_ringBiome[ring] != biome) continue;
                    // Stays one noise amplitude inside each ring border and out of the coast, so
                    // samples belong to this ring whatever the warp does. The band is at least 1 m
                    // wide.
                    float inner = RingInner(ring) + Amplitude;
                    float outer = Math.Max(inner + 1f, Math.Min(RingOuter(ring), L - Coast) - Amplitude);

                    for (int i = 0; i < 1500; i++)
                    {
                        float x, z;
                        if (IsRound)
                        {
                            double angle = rng.NextDouble() * Math.PI * 2.0;
                            double t = Math.Sqrt(inner * inner + rng.NextDouble() * (outer * outer - inner * inner));
                            x = (float)(Math.Cos(angle) * t); z = (float)(Math.Sin(angle) * t);
                        }
                        else if (!RandomInBand(rng, inner, outer, out x, out z)) break;
                        heights.Add(vanillaHeight(biome, x, z));
                    }
                }

                if (heights.Count == 0) { notes.Add(biome + ": waterTarget ignored (no samples)"); continue; }

                heights.Sort();
                // The target-th quantile of the heights. With 1500 samples and target 0.2 this is
                // index 300; if it is 32 m, the offset falls by 2 m. About a fifth of the samples
                // then lie under 30 m. The index is clamped for targets ≤ 0 or ≥ 1.
                int idx = Math.Min(heights.Count - 1, Math.Max(0, (int)(target * heights.Count)));
                float delta = 30f - heights[idx];
                // Added to the configured offset, unlike Swamp, whose offset is replaced.
                _biomeOffset[b] += delta;
                notes.Add(FormattableString.Invariant($"{biome} {_biomeOffset[b]:+0.0;-0.0} m (waterTarget {target:0.##}; median before {heights[heights.Count / 2]:0.0} m)"));
            }
            CalibratedOffsets = string.Join(", ", notes);
        }

        /// <summary>
        /// Passes the height through unchanged before the final network exists or beyond the water
        /// edge W. Otherwise the network carves it, with strength given by `MarshScale`.
        /// </summary>
        public float CarveHeight(float height, float x, float z)
        {
            WaterNetwork w = _water;
            if (w == null || x * x + z * z > W * W) return height;
            return w.Carve(height, x, z, MarshScale(x, z));
        }

        /// <summary>
        /// Starts at 0.4 well inside the first ring and rises to 1 from 100 m inside its outer
        /// border to 100 m outside it. Once prepared, mountain lift cuts it further, by up to 75 %
        /// at full lift.
        /// </summary>
        public float MarshScale(float x, float z)
        {
            float d = RingDistance(x, z);
            float scale = Lerp(0.4f, 1f, SmoothStep((d - (RingOuter(0) - 100f)) / MountainBlend));
            if (_prepared && MountainLift > 0f)
            {
                float lift = MountainWeight(d) * MountainLiftFactor(MountainNoise(x, z), MountainDetail(x, z), _mountainThreshold);
                scale *= 1f - 0.75f * lift;
            }
            return scale;
        }

        public int RingCount => _ringOuter.Length;
        public float RingOuter(int i) => _ringOuter[i];
        public float RingInner(int i) => i == 0 ? 0f : _ringOuter[i - 1];
        public BiomeId RingBiome(int i) => _ringBiome[i];
        public bool MountainsAllowed(int i) => _ringMountains[i];

        // Distance the rings are measured with: the radius for a round island, the
        // depth inside the oval otherwise, plus the border noise.
        public float RingDistance(float x, float z)
        {
            // The warp only shifts the measured distance, so ring borders and the coast wobble
            // together by up to the amplitude. The true radius is not changed.
            if (IsRound)
            {
                float rd = (float)Math.Sqrt((double)x * x + (double)z * z);
                return Amplitude <= 0f ? rd : rd + Amplitude * _warp.Sample(x / Wavelength, z / Wavelength);
            }

            // The clearance is applied after the warp, so noise cannot push land back into a pole
            // or edge gap.
            float d = OvalDistance(x, z);
            if (Amplitude > 0f) d += Amplitude * _warp.Sample(x / Wavelength, z / Wavelength);
            return Clearance(d, x, z);
        }

        // The ring distance without the border noise.
        public float CleanDistance(float x, float z)
        {
            if (IsRound) return (float)Math.Sqrt((double)x * x + (double)z * z);
            return Clearance(OvalDistance(x, z), x, z);
        }

        public bool IsRound { get; }

        public float AxisEW { get; }
        public float AxisNS { get; }

        public float PoleGap { get; }
        public float EdgeGap { get; }

        /// <summary>
        /// The depth of the point inside the land ellipse, subtracted from L. The centre gets 0 and
        /// the ellipse's rim gets L; with equal axes this reduces to the plain radius.
        /// </summary>
        private float OvalDistance(float x, float z) => L - (float)EllipseFamilyDepth(x, z, AxisEW, AxisNS);

        // The largest shrink t for which the point still lies outside the ellipse with
        // semi-axes (a - t, b - t), found by bisection.
        public static double EllipseFamilyDepth(double x, double z, double a, double b)
        {
            // lo starts beyond the point's own radius, where the enlarged ellipse surely contains
            // it; hi is the size at which the ellipse collapses. A point inside the ellipse for
            // shrink t lifts lo, and 34 halvings find the shrink at which the point lies on the
            // ellipse's rim.
            double ax = x, az = z;
            double lo = -Math.Sqrt(ax * ax + az * az) - 1.0, hi = Math.Min(a, b);
            for (int i = 0; i < 34; i++)
            {
                double t = 0.5 * (lo + hi);
                double ax2 = a - t, az2 = b - t;
                if (ax * ax / (ax2 * ax2) + az * az / (az2 * az2) > 1.0) hi = t; else lo = t;
            }
            return 0.5 * (lo + hi);
        }

        /// <summary>
        /// Raises the ring distance near the coast so land stays PoleGap inside both pole circles
        /// and EdgeGap inside the world edge. A positive v means the point is too close to one of
        /// them. The raise fades in from L − 800 to L − 400, leaving the inner land untouched.
        /// </summary>
        private float Clearance(float d, float x, float z)
        {
            if (PoleGap <= 0f && EdgeGap <= 0f) return d;
            float blend = SmoothStep((d - (L - 800f)) / ClearanceDepth);
            if (blend <= 0f) return d;
            float v = 0f;
            // Pole circles, scaled with the world like the other pole features.
            if (PoleGap > 0f)
            {
                float poleR = 11900f * PoleScale, poleOff = 4000f * PoleScale;
                // Positive inside each circle: it is the circle radius minus the distance to the
                // circle's centre, at ±poleOff on the z axis.
                float ddN = poleR - Hypot(x, z - poleOff), ddS = poleR - Hypot(x, z + poleOff);
                // Requires the distance to reach at least L + PoleGap − ddN. Any point closer than
                // PoleGap to the circle's rim is therefore pushed beyond L, into the sea.
                v = SoftMax(v, L + PoleGap - ddN - d, 60f);
                v = SoftMax(v, L + PoleGap - ddS - d, 60f);
            }
            // Edge circle: the world edge's own radius R, kept within L + EdgeGap.
            if (EdgeGap > 0f)
                v = SoftMax(v, L + EdgeGap - (R - Hypot(x, z)) - d, 60f);
            return d + blend * v;
        }

        /// <summary>
        /// A smooth maximum: inputs at least k apart give the plain maximum, and equal inputs give
        /// that value + k/4. With k = 60, two equal terms add 15 m.
        /// </summary>
        public static float SoftMax(float a, float b, float k)
        {
            float h = Math.Max(k - Math.Abs(a - b), 0f) / k;
            return Math.Max(a, b) + h * h * k * 0.25f;
        }

        private static float Hypot(float x, float z) => (float)Math.Sqrt((double)x * x + (double)z * z);

        // A point at ring distance d from the centre at the given angle.
        public void PointAt(double angle, float d, out float x, out float z)
        {
            if (IsRound) { x = (float)(Math.Cos(angle) * d); z = (float)(Math.Sin(angle) * d); return; }
            float cx = (float)Math.Cos(angle), cz = (float)Math.Sin(angle);
            float lo = 0f, hi = W;
            for (int r = 0; r < 28; r++)
            {
                float mid = 0.5f * (lo + hi);
                if (CleanDistance(cx * mid, cz * mid) < d) lo = mid; else hi = mid;
            }
            float s = 0.5f * (lo + hi);
            x = cx * s; z = cz * s;
        }

        // A uniform random point in the land ellipse; scale < 1 samples only the inner part.
        public void RandomInLand(Random rng, float scale, out float x, out float z)
        {
            // The square root makes the points area-uniform. Stretching the unit disc by both axes
            // keeps them uniform in the ellipse.
            double angle = rng.NextDouble() * Math.PI * 2.0;
            double t = Math.Sqrt(rng.NextDouble()) * scale;
            x = (float)(Math.Cos(angle) * t * AxisEW);
            z = (float)(Math.Sin(angle) * t * AxisNS);
        }

        // Random point whose ring distance falls in [dMin, dMax].
        public bool RandomInBand(Random rng, float dMin, float dMax, out float x, out float z)
        {
            // Samples from a land ellipse just large enough to reach dMax plus the noise and 50 m on
            // its longer axis, capped at 1.2. Points are rejected until the ring distance falls in
            // the band. After 400 misses it returns false with the point set to the origin.
            float scale = Math.Min(1.2f, 1f - (this.L - dMax - this.Amplitude - 50f) / Math.Max(this.AxisEW, this.AxisNS));
            for (int i = 0; i < 400; i++)
            {
                RandomInLand(rng, scale, out x, out z);
                float d = RingDistance(x, z);
                if (d >= dMin && d <= dMax) return true;
            }
            x = z = 0f;
            return false;
        }

        // The length (m) of the contour where the ring distance equals d: a circle's
        // circumference, or an ellipse's by Ramanujan's formula.
        public float ContourLength(float d)
        {
            if (IsRound) return (float)(2.0 * Math.PI * d);
            // The contour at distance d is the land ellipse shrunk by p = L − d on both axes,
            // never below 0. The pole and edge clearance are not included.
            double p = L - d, am = Math.Max(0.0, this.AxisEW - p), bm = Math.Max(0.0, this.AxisNS - p);
            return (float)(Math.PI * (3 * (am + bm) - Math.Sqrt((3 * am + bm) * (am + 3 * bm))));
        }

        // The area (m2) between two ring distances: exact for the round island, counted
        // in 20 m cells for the oval one.
        public float AreaBetween(float d0, float d1)
        {
            if (IsRound) return (float)(Math.PI * (d1 * d1 - d0 * d0));
            // Counts 20 m cell centres over the ellipse grown by 200 m on each axis. Each hit adds
            // 400 m², so the result is accurate to the cell size along the band edges.
            float ex = this.AxisEW + MountainBlend, ez = this.AxisNS + MountainBlend;
            long cells = 0;
            for (float x = -ex + 10f; x < ex; x += 20f)
                for (float z = -ez + 10f; z < ez; z += 20f)
                {
                    float d = CleanDistance(x, z);
                    if (d >= d0 && d < d1) cells++;
                }
            return cells * 20f * 20f;
        }

        /// <summary>
        /// The angle measured after scaling the ellipse to a unit circle, so equal steps spread
        /// evenly around the oval.
        /// </summary>
        public double OvalAngle(float x, float z) => Math.Atan2(z / AxisNS, x / AxisEW);

        // The ring holding the distance, or -1 beyond the land.
        public int RingIndex(float d)
        {
            // Rings are searched in order, and a distance exactly on a border belongs to the inner
            // ring.
            if (d > L) return -1;
            for (int i = 0; i < _ringOuter.Length; i++)
                if (d <= _ringOuter[i]) return i;
            return _ringOuter.Length - 1;
        }

        // 0 in the plain terrain, 1 inside an allowed mountain ring, blending
        // across ring boundaries.
        public float MountainWeight(float d)
        {
            // Blends over 200 m on each side of a border: 0.5 on the border, the ring's own value
            // 200 m inside. 100 m into a mountain ring next to a plain one gives smoothstep(0.75)
            // ≈ 0.84. The inner border is checked first and wins in rings narrower than 400 m.
            // Points beyond the land use the last ring.
            int n = _ringOuter.Length;
            int i = RingIndex(d);
            if (i < 0) i = n - 1;
            float cur = _ringMountains[i] ? 1f : 0f;

            if (i > 0 && (d - _ringOuter[i - 1]) < MountainBlend)
            {
                float t = 0.5f + 0.5f * (d - _ringOuter[i - 1]) / MountainBlend;
                return Lerp(_ringMountains[i - 1] ? 1f : 0f, cur, SmoothStep(t));
            }
            if (i < n - 1 && (_ringOuter[i] - d) < MountainBlend)
            {
                float t = 0.5f + 0.5f * (_ringOuter[i] - d) / MountainBlend;
                return Lerp(_ringMountains[i + 1] ? 1f : 0f, cur, SmoothStep(t));
            }
            return cur;
        }

        // 1 at a border between a Swamp ring and a non-Swamp ring, decaying linearly
        // to 0 over SwampShore.
        public float SwampShoreWeight(float d)
        {
            // Only borders where swamp-ness changes count. 75 m from one gives 1 − 75/150 = 0.5.
            // Beyond the land it is 0.
            int i = RingIndex(d);
            if (i < 0) return 0f;
            float w = 0f;
            bool swamp = _ringBiome[i] == BiomeId.Swamp;
            if (i > 0 && (_ringBiome[i - 1] == BiomeId.Swamp) != swamp)
                w = Math.Max(w, 1f - (d - _ringOuter[i - 1]) / SwampShore);
            if (i < _ringOuter.Length - 1 && (_ringBiome[i + 1] == BiomeId.Swamp) != swamp)
                w = Math.Max(w, 1f - (_ringOuter[i] - d) / SwampShore);
            return Clamp01(w);
        }

        /// <summary>
        /// Before mountains are ready it passes zero noise and threshold 2, so no lift is added.
        /// Valleys come from `_water`, which stays null until the end of `Prepare`.
        /// </summary>
        public float LandBase(float h, float d, float x, float z)
        {
            return Valley(_prepared || _mountainReady
                              ? LandBaseWith(h, d, MountainNoise(x, z), MountainDetail(x, z), _mountainThreshold)
                              : LandBaseWith(h, d, 0f, 0f, 2f), x, z, _water);
        }

        // Draws the land down towards RiverValleyBase along the water network's channels.
        private static float Valley(float baseH, float x, float z, WaterNetwork water)
        {
            // Only lowers land: heights at or below 0.22 and points off every channel pass
            // through. The second argument to `ChannelWeight` is the 200 m blend distance.
            if (water == null || baseH <= RiverValleyBase) return baseH;
            float cw = water.ChannelWeight(x, z, MountainBlend);
            if (!(cw > 0f)) return baseH;
            return Lerp(baseH, RiverValleyBase, SmoothStep(cw));
        }

        /// <summary>
        /// Applies in order: a soft floor at Floor, the pull to Floor at Swamp shores, and a linear
        /// pull towards 0.18 by the point's Swamp share. Then comes mountain lift, and finally the
        /// cap outside mountain rings. The order matters: lift is added after the Swamp pulls, so
        /// mountains can still rise from a Swamp ring.
        /// </summary>
        private float LandBaseWith(float localH, float ringDistance, float massif, float detail, float threshold)
        {
            float baseH = SmoothMax(localH, Floor, 0.04f);
            float sw = SwampShoreWeight(ringDistance);
            if (sw > 0f && baseH > Floor) baseH = Lerp(baseH, Floor, SmoothStep(sw));
            float sfSw = RingShare(ringDistance, BiomeId.Swamp);
            if (sfSw > 0f && baseH > SwampBase) baseH = Lerp(baseH, SwampBase, sfSw);
            float w = MountainWeight(ringDistance);
            if (w > 0f && MountainLift > 0f) baseH += MountainLift * w * MountainLiftFactor(massif, detail, threshold);
            // Outside the mountain rings the land is squeezed below the mountain height.
            if (w < 1f && baseH > _squeezeTop - 0.1f)
            {
                float raised = _squeezeTop - 0.1f;
                // The inner blend is the identity between `_squeezeTop` − 0.1 and `_squeezeTop`
                // and clamps above it. With a top of 0.38, 0.33 stays 0.33 and 0.5 becomes 0.38.
                // The outer blend by w lets full mountain rings keep their height.
                baseH = Lerp(Lerp(raised, _squeezeTop, Clamp01((baseH - raised) / 0.1f)), baseH, w);
            }
            return baseH;
        }

        public float BorderBlend { get; }

        public float BorderWidth(int k) => _borderWidth[k];

        // The border nearest to distance d in ring i (its index into _borderWidth), or -1.
        private int NearestBorder(float d, int i, out float dist)
        {
            // Distances to the inner and outer borders; a side with no neighbour counts as
            // infinitely far, and a single ring has no border. Ties go to the inner border.
            float inner = i > 0 ? d - _ringOuter[i - 1] : float.MaxValue;
            float outer = i < _ringOuter.Length - 1 ? _ringOuter[i] - d : float.MaxValue;
            dist = Math.Min(inner, outer);
            if (dist == float.MaxValue) return -1;
            return inner <= outer ? i - 1 : i;
        }

        /// <summary>
        /// Reports the neighbouring ring's biome and its weight. The weight is 0.5 on the border
        /// and falls to 0 at half the border width. Width 100 and 25 m from the border gives 0.5 ×
        /// (1 − smoothstep(0.5)) = 0.25. Neighbours matching in both biome and mountain permission
        /// are not mixed.
        /// </summary>
        public bool BorderNeighbour(float d, out BiomeId other, out float weight)
        {
            other = BiomeId.None;
            weight = 0f;
            int i = RingIndex(d);
            if (i < 0) return false;
            int border = NearestBorder(d, i, out float dist);
            if (border < 0) return false;
            int j = border == i ? i + 1 : i - 1;
            float half = _borderWidth[border] * 0.5f;
            if (half <= 0f || dist >= half || (_ringBiome[j] == _ringBiome[i] && _ringMountains[j] == _ringMountains[i]))
                return false;
            other = _ringBiome[j];
            weight = 0.5f * (1f - SmoothStep(dist / half));
            return weight > 0.0001f;
        }

        /// <summary>
        /// The point's share of a biome across its own ring and the nearest neighbour. When both
        /// rings are that biome the shares add up to 1.
        /// </summary>
        public float RingShare(float d, BiomeId biome)
        {
            int i = RingIndex(d);
            if (i < 0) return 0f;
            bool own = _ringBiome[i] == biome;
            if (BorderNeighbour(d, out BiomeId other, out float weight))
                return (own ? 1f - weight : 0f) + (other == biome ? weight : 0f);
            return own ? 1f : 0f;
        }

        /// <summary>
        /// 0 at base height 0.2, rising smoothly to 1 at 0.4.
        /// </summary>
        public static float SwampRise(float baseHeight) => SmoothStep((baseHeight - 0.2f) / 0.2f);

        /// <summary>
        /// How far the Swamp gives way to BlackForest under mountain lift: 0 up to a weighted lift
        /// factor of 0.3, 1 from 0.7. It is 0 before mountains are ready or when lift is off.
        /// </summary>
        public float SwampRiseAt(float x, float z, float d)
        {
            if (!_prepared && !_mountainReady || MountainLift <= 0f) return 0f;
            return SmoothStep((MountainWeight(d) * MountainLiftFactor(MountainNoise(x, z), MountainDetail(x, z), _mountainThreshold) - 0.3f) / 0.4f);
        }

        // Pulls heights softly towards 30 m: at most 1.5 m below it and 2 m above it.
        public static float SwampBand(float height)
        {
            // Compresses heights towards 30 m, always increasing. 33 m becomes about 31.55 m, and
            // 27 m becomes about 28.70 m.
            float u = height - 30f;
            return 30f + (u < 0f ? -1.5f * (1f - (float)Math.Exp(u / 1.5f)) : 2f * (1f - (float)Math.Exp(-u / 2f)));
        }

        /// <summary>
        /// 0 at `MountainMin` − 0.04, 1 at `MountainMin` + 0.04.
        /// </summary>
        public float MountainShare(float baseHeight) => SmoothStep((baseHeight - (MountainMin - 0.04f)) / 0.08f);

        // The biomes the height blend mixes a land point's height over, with their
        // weights; returns how many were written.
        public int TerrainMix(float x, float z, float baseHeight, BiomeId[] biomes, float[] weights)
        {
            // The nearest border's neighbour family is written first, with its border weight; the
            // point's own ring gets the rest. The weights sum to 1 on land, and nothing is written
            // beyond the land. The arrays need room for six entries.
            float d = RingDistance(x, z);
            int ring = RingIndex(d);
            if (ring < 0) return 0;
            int n = 0;
            float own = 1f;
            if (BorderNeighbour(d, out BiomeId other, out float weight))
            {
                int neighbour = NearestBorder(d, ring, out float dist) == ring ? ring + 1 : ring - 1;
                n = AddFamily(neighbour, weight, baseHeight, x, z, d, biomes, weights, n);
                own = 1f - weight;
            }
            return AddFamily(ring, own, baseHeight, x, z, d, biomes, weights, n);
        }

        /// <summary>
        /// Splits one ring's weight three ways. First comes the Mountain share by base height, only
        /// where the ring allows mountains. In a Swamp ring, BlackForest then takes the share given
        /// by the swamp rise. The ring's own biome gets what remains.
        /// </summary>
        private int AddFamily(int ring, float w, float baseHeight, float x, float z, float d, BiomeId[] biomes, float[] weights, int n)
        {
            BiomeId biome = _ringBiome[ring];
            float mountain = _ringMountains[ring] ? MountainShare(baseHeight) : 0f;
            if (mountain > 0f) n = Add(BiomeId.Mountain, w * mountain, biomes, weights, n);
            float rest = w * (1f - mountain);
            if (biome == BiomeId.Swamp)
            {
                float rise = SwampRiseAt(x, z, d);
                if (rise > 0f) n = Add(BiomeId.BlackForest, rest * rise, biomes, weights, n);
                rest *= 1f - rise;
            }
            return Add(biome, rest, biomes, weights, n);
        }

        /// <summary>
        /// Merges weight into an existing entry for the same biome, so a biome appearing in both
        /// families is listed once. Non-positive weights add nothing.
        /// </summary>
        private static int Add(BiomeId b, float w, BiomeId[] biomes, float[] weights, int n)
        {
            if (w <= 0f) return n;
            for (int i = 0; i < n; i++)
            {
                if (biomes[i] == b)
                {
                    weights[i] += w;
                    return n;
                }
            }
            biomes[n] = b;
            weights[n] = w;
            return n + 1;
        }

        public static bool IsLandFamily(BiomeId b)
        {
            switch (b)
            {
                case BiomeId.Meadows:
                case BiomeId.BlackForest:
                case BiomeId.Swamp:
                case BiomeId.Plains:
                case BiomeId.Mistlands:
                case BiomeId.Mountain:
                    return true;
                default:
                    return false;
            }
        }

        public float SeaBaseAt(float h, float x, float z)
        {
            // The sea floor wobbles by 0.025 times the noise around SeaBase and is capped at
            // 0.015. Taking the minimum with h means the sea can lower the terrain but never raise
            // it.
            float sea = SeaBase + 0.025f * _sea.Sample(x / 400f, z / 400f);
            if (sea > 0.015f) sea = 0.015f;
            return h < sea ? h : sea;
        }

        /// <summary>
        /// Chooses by ring distance: the land base out to L − Coast, the sea floor from L, and a
        /// blend between them. Pole points only get the soft floor. Past the world radius R, the
        /// true radius fades everything down to −0.2 at W. The last 10 m drop towards −2.
        /// </summary>
        public float ShapeBaseHeight(float h, float x, float z, bool inPole)
        {
            float r = (float)Math.Sqrt((double)x * x + (double)z * z);
            float d = RingDistance(x, z);
            float result;
            if (inPole)
            {
                result = SmoothMax(h, Floor, 0.04f);
            }
            else if (d <= L - Coast)
            {
                result = LandBase(h, d, x, z);
            }
            else if (d >= L)
            {
                result = SeaBaseAt(h, x, z);
            }
            else
            {
                // Squaring the smoothstep keeps the coast land-heavy longer. With Coast 200, 100 m
                // into the coast gives t² = 0.25, which is 75 % land height. A zero coast width
                // jumps straight to sea.
                float t = SmoothStep(Coast <= 0f ? 1f : (d - (L - Coast)) / Coast);
                result = Lerp(LandBase(h, d, x, z), SeaBaseAt(h, x, z), t * t);
            }
            if (r > R)
            {
                result = Lerp(result, -0.2f, LerpStep(R, W, r));
                float rim = W - 10f;
                if (r > rim) result = Lerp(result, -2f, LerpStep(rim, W, r));
            }
            return result;
        }

        /// <summary>
        /// Mountain is reported only in rings that allow it, and only once the base height passes
        /// `MountainMin`.
        /// </summary>
        public BiomeId LandBiome(float d, float baseHeight)
        {
            int i = RingIndex(d);
            if (i < 0) return BiomeId.Ocean;
            if (baseHeight > MountainMin && _ringMountains[i]) return BiomeId.Mountain;
            return _ringBiome[i];
        }

        /// <summary>
        /// Keeps a vanilla distance's offset from the vanilla radius, stretched by the edge-width
        /// ratio. With R = 20000 and E = 1000, vanilla 10200 maps to 20000 + 200 × 2 = 20400.
        /// </summary>
        public float EdgeOffset(float vanilla) => R + (vanilla - VanillaRadius) * EdgeScale;

        /// <summary>
        /// Non-positive counts pass through unchanged. Others are rounded half away from zero and
        /// kept at least 1: 3 × 0.25 → 1, 5 × 2.5 → 13.
        /// </summary>
        public int ScaleQuantity(int quantity)
        {
            if (quantity <= 0) return quantity;
            int scaled = (int)Math.Round(quantity * LocationFactor, MidpointRounding.AwayFromZero);
            return scaled >= 1 ? scaled : 1;
        }

        /// <summary>
        /// Maps a vanilla location distance range onto this island. A range of 0–0 stays
        /// unrestricted, and pole-only ranges scale with the poles. Non-inverted ranges scale by L
        /// / 10000. Inverted ranges are mirrored, so the vanilla edge lands at the centre. With L =
        /// 8000, 2000–6000 becomes 3200–6400. A vanilla minimum at or past 10000 has no mirror and
        /// returns false, and a zero bound leaves its mirrored counterpart at 0.
        /// </summary>
        public bool TransformRange(float min, float max, bool poleOnly, out float newMin, out float newMax)
        {
            newMin = 0f;
            newMax = 0f;
            if (min <= 0f && max <= 0f) return true;
            if (poleOnly)
            {
                newMin = min * PoleScale;
                newMax = max * PoleScale;
                return true;
            }
            if (!InvertLocations)
            {
                newMin = min * L / VanillaRadius;
                newMax = max * L / VanillaRadius;
                return true;
            }
            if (min >= VanillaRadius) return false;
            if (max > 0f) newMin = Math.Max(0f, L * (1f - max / VanillaRadius));
            if (min > 0f) newMax = L * (1f - min / VanillaRadius);
            return true;
        }

        /// <summary>
        /// A one-line summary of the derived shape for logging, with invariant number formatting.
        /// </summary>
        public string Describe()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(FormattableString.Invariant($"'{Preset.Name}': world radius {R:0} m (water edge {W:0} m), "));
            sb.Append(IsRound
                ? FormattableString.Invariant($"land radius {L:0} m, ")
                : FormattableString.Invariant($"oval land {AxisEW:0} m east-west x {AxisNS:0} m north-south (rings measured {L:0} m in from the coast, pole gap {PoleGap:0} m, edge gap {EdgeGap:0} m), "));
            sb.Append(FormattableString.Invariant($"coast {Coast:0} m, "));
            sb.Append(FormattableString.Invariant($"land floor {Floor:0.###}, sea {Preset.SeaDepth:0} m deep, border noise {Amplitude:0} m / {Wavelength:0} m, "));
            sb.Append("rings ");
            for (int i = 0; i < RingCount; i++)
            {
                if (i > 0) sb.Append(", ");
                sb.Append(FormattableString.Invariant($"{_ringBiome[i]} {RingInner(i):0}-{_ringOuter[i]:0}{(_ringMountains[i] ? " (+Mountain)" : "")}"));
            }
            sb.Append(FormattableString.Invariant($"; mountains above {MountainMin:0.###}; centre flattening {(FlattenCentre ? "on" : "off")}; "));
            sb.Append(FormattableString.Invariant($"poles x{PoleScale:0.####} (circle r {12000f * PoleScale:0} m, offset {4000f * PoleScale:0} m, gap {400f * PoleScale:0} m); "));
            sb.Append(FormattableString.Invariant($"locations x{LocationFactor:0.####}, distances {(InvertLocations ? "mirrored" : "scaled")}"));
            return sb.ToString();
        }

        public static float SmoothMax(float a, float b, float k)
        {
            // Smooth maximum with softness k. Equal inputs give a + k/4, while far-apart inputs
            // tend to the larger one minus k/4. `SmoothMax(0.5, 0.1, 0.04)` ≈ 0.491.
            return 0.5f * (a + b + (float)Math.Sqrt((a - b) * (a - b) + k * k)) - 0.5f * k * 0.5f;
        }

        public static float Clamp01(float v)
        {
            if (v < 0f) return 0f;
            if (v > 1f) return 1f;
            return v;
        }

        /// <summary>
        /// t is clamped, so the result never leaves the segment between a and b.
        /// </summary>
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);

        public static float SmoothStep(float t)
        {
            t = Clamp01(t);
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// Where v lies between a and b as a fraction, clamped to 0–1. It expects a ≠ b.
        /// </summary>
        public static float LerpStep(float a, float b, float v) => Clamp01((v - a) / (b - a));
    }
}
