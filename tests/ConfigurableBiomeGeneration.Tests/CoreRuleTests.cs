/*
 * The rules src/Core's jobs rest on: preset checks, YAML errors, the conflict rules, biome names,
 * the shape's geometry, the water network, the PNG encoder, the jump labels, the boat reach and
 * the swamp cells.
 */
using System;
using System.Linq;
using ConfigurableBiomeGeneration.Core;
using Xunit;

namespace ConfigurableBiomeGeneration.Tests
{
    /// <summary>
    /// Tests in the "in-process" collection run one after another in xUnit, never in parallel with
    /// each other.
    /// </summary>
    [Collection("in-process")]
    public class CoreRuleTests
    {
        /// <summary>
        /// Fails at once with the parser's errors, joined by "; ", when parsing gives null, so a
        /// broken preset text shows its reason here and not as a null reference later.
        /// </summary>
        internal static Preset Parse(string yaml)
        {
            var preset = PresetYaml.Parse(yaml, out var errors);
            Assert.True(preset != null, string.Join("; ", errors));
            return preset;
        }

        /// <summary>The round preset without border noise, so ring distance is the plain radius.</summary>
        internal static Shape Round() => new Shape(Parse(PresetTexts.RoundPreset.Replace("amplitude: 120", "amplitude: 0")), 7);

        [Fact]
        public void ValidateReportsRangesRingsAndSettings()
        {
            // Each field breaks one rule: radius 500 below 1000, edge 10 below 50, ring 1 names no
            // biome and ends below ring 0, the last ring ends at 0.4, mountains name a biome no
            // ring uses, one override key is malformed and one too wide, marshWidth holds one
            // value, and countMultiplier is a word.
            var preset = new Preset
            {
                WorldRadius = 500, EdgeSize = 10,
                Rings = { new RingSettings { Biome = "Swamp", To = 0.5f }, new RingSettings { Biome = "Lava", To = 0.4f } },
                Mountains = new MountainSettings { AllowedRings = { "Plains" } },
                BorderBlendOverrides = new() { ["Foo-Swamp"] = 10f, ["Swamp-Meadows"] = 700f },
                Rivers = new RiverSettings { MarshWidth = { 5f } },
                Locations = new LocationSettings { CountMultiplier = "lots" },
            };
            var errors = preset.Validate();
            Assert.Contains("worldRadius 500 must be 1000..10000", errors);
            Assert.Contains("edgeSize 10 must be 50..1000", errors);
            // landRadius is never set here, so the message shows the 1900 the preset already
            // holds, which is above this worldRadius of 500.
            Assert.Contains("landRadius 1900 must be 300..worldRadius", errors);
            // Only the start is checked, so the rest of this message may change without breaking
            // the test.
            Assert.Contains(errors, e => e.StartsWith("rings[1].biome 'Lava' is not a biome"));
            Assert.Contains("rings[1].to 0.4 must be above the previous ring (0.5) and at most 1", errors);
            // The last ring here ends at 0.4, so both the ordering rule and the coast rule fire
            // for the same ring.
            Assert.Contains("rings: the last ring must end at to: 1.0 (the coast)", errors);
            Assert.Contains("mountains.allowedRings: no ring uses Plains", errors);
            Assert.Contains("borderBlendOverrides: 'Foo-Swamp' must be BiomeA-BiomeB", errors);
            Assert.Contains("borderBlendOverrides.Swamp-Meadows must be 0..600", errors);
            Assert.Contains("rivers.marshWidth must be [min, max] with 0 <= min <= max <= 100", errors);
            Assert.Contains("locations.countMultiplier 'lots' must be 'auto' or a number 0..1", errors);
        }

        [Fact]
        public void LandShapeReplacesLandRadiusAndCountMultiplierTakesWordsOrNumbers()
        {
            // landRadius: 400 is written into the default preset, yet 1900 comes back: the default
            // preset's land shape wins over a written landRadius.
            var preset = Parse(PresetTexts.DefaultPreset.Replace("flattenCentre: false", "flattenCentre: false\nlandRadius: 400"));
            Assert.Equal(1900f, preset.LandRadius);
            // "auto" in any case and a blank value both give 0.0625; a number comes back as
            // written.
            foreach (var (text, factor) in new[] { ("AUTO", 0.0625f), (" ", 0.0625f), ("0.5", 0.5f), ("1", 1f) })
            {
                preset.Locations.CountMultiplier = text;
                Assert.True(preset.TryCountMultiplier(out float f));
                Assert.Equal(factor, f);
            }
            // The accepted numbers run above 0 up to and including 1, so 0 fails while 1 passes.
            foreach (var text in new[] { "0", "-0.2", "1.5", "half" })
            {
                preset.Locations.CountMultiplier = text;
                Assert.False(preset.TryCountMultiplier(out _));
            }
        }

        [Fact]
        public void BorderWidthsComeFromOverridesInEitherOrderElseTheBlend()
        {
            // Swamp–Plains 120 and Mistlands–Plains 300 differ from the blend of 90, while
            // Meadows–Plains falls back to it.
            var preset = new Preset { BorderBlend = 90f };
            Assert.Equal(120f, preset.BorderWidthFor("Swamp", "Plains"));
            Assert.Equal(300f, preset.BorderWidthFor("Mistlands", "Plains"));
            Assert.Equal(90f, preset.BorderWidthFor("Meadows", "Plains"));
            // The key's biome names are matched in either order and with underscores and lower
            // case ("black_forest-Meadows" serves Meadows–BlackForest); a key without a dash is
            // passed over rather than throwing.
            preset.BorderBlendOverrides = new() { ["black_forest-Meadows"] = 40f, ["broken"] = 1f };
            Assert.Equal(40f, preset.BorderWidthFor("Meadows", "BlackForest"));
            // Assigning a new dictionary drops the 120 for Swamp–Plains, so the special pair
            // widths come from the overrides a new Preset starts with, not from a fixed table.
            Assert.Equal(90f, preset.BorderWidthFor("Swamp", "Plains"));
        }

        [Fact]
        public void PresetYamlReportsItsErrors()
        {
            // Whitespace alone counts as empty, which is reported differently from a file holding
            // only a comment.
            Assert.Null(PresetYaml.Parse("  \n", out var errors));
            Assert.Equal(new[] { "the file is empty" }, errors);
            // An unclosed flow list is a syntax error, reported with a line and column prefix.
            Assert.Null(PresetYaml.Parse("name: x\nworldRadius: [1, 2\n", out errors));
            Assert.Matches(@"^line \d+, column \d+: ", Assert.Single(errors));
            Assert.Null(PresetYaml.Parse("name: x\nwater: 3\n", out errors));
            Assert.StartsWith("line 2, column 1: ", Assert.Single(errors));
            Assert.Null(PresetYaml.Parse("# nothing but a comment\n", out errors));
            Assert.Equal(new[] { "the file has no settings" }, errors);
            // Well-formed YAML is also validated, so out-of-range values make Parse return null
            // with Validate's messages.
            Assert.Null(PresetYaml.Parse("worldRadius: 50\nrings: [ { biome: Meadows, to: 1 } ]\n", out errors));
            Assert.Contains("worldRadius 50 must be 1000..10000", errors);
        }

        [Fact]
        public void ConflictRulesMatchTheListedModsAndOldRiverheim()
        {
            // The Expand World Data name matches whole, ignoring case ("_extra" does not match),
            // while a name merely containing BetterContinents matches.
            Assert.True(ModCompatRules.Conflicts("Expand_World_Data", new System.Version(1, 0)));
            Assert.False(ModCompatRules.Conflicts("expand_world_data_extra", new System.Version(1, 0)));
            Assert.True(ModCompatRules.Conflicts("someone.BetterContinents.fork", new System.Version(2, 0)));
            // Riverheim conflicts below 1.3.0 and when its version is null; 1.3.0 is clear.
            Assert.True(ModCompatRules.Conflicts("dev.RiverHeim", new System.Version(1, 2, 9)));
            Assert.True(ModCompatRules.Conflicts("riverheim", null));
            Assert.False(ModCompatRules.Conflicts("riverheim", new System.Version(1, 3, 0)));
            Assert.False(ModCompatRules.Conflicts(null, null));
            // A null first argument applies to any second; otherwise the two must be equal,
            // including case.
            Assert.True(ModCompatRules.StandalonePresetApplies(null, "A.B"));
            Assert.True(ModCompatRules.StandalonePresetApplies("A.B", "A.B"));
            Assert.False(ModCompatRules.StandalonePresetApplies("a.b", "A.B"));
        }

        [Fact]
        public void BiomeNamesIgnoreCaseSpacesAndUnderscores()
        {
            // Case, underscores and spaces, inner or outer, are ignored: "black_forest" and " Deep
            // North " both parse.
            Assert.True(Biomes.TryParse("black_forest", out var b));
            Assert.Equal(BiomeId.BlackForest, b);
            Assert.True(Biomes.TryParse(" Deep North ", out b));
            Assert.Equal(BiomeId.DeepNorth, b);
            // "None" is refused even though it names an enum value, and the out value is left as
            // None.
            Assert.False(Biomes.TryParse("None", out b));
            Assert.Equal(BiomeId.None, b);
            Assert.False(Biomes.TryParse("", out _));
        }

        [Fact]
        public void RingsIndexBordersAndBiomes()
        {
            // Because border noise is off, a ring's distance is the plain radius.
            var shape = Round();
            Assert.Equal(0, shape.RingIndex(0f));
            // A ring's outer edge belongs to that ring, and 1 m beyond it is the next ring; past L
            // the index is -1.
            Assert.Equal(0, shape.RingIndex(shape.RingOuter(0)));
            Assert.Equal(1, shape.RingIndex(shape.RingOuter(0) + 1f));
            Assert.Equal(shape.RingCount - 1, shape.RingIndex(shape.L));
            Assert.Equal(-1, shape.RingIndex(shape.L + 1f));
            // Rings touch: ring 1's outer edge is ring 2's inner edge.
            Assert.Equal(shape.RingOuter(1), shape.RingInner(2));
            Assert.Equal(300f, shape.BorderWidth(0));
            int swamp = Enumerable.Range(0, shape.RingCount).First(i => shape.RingBiome(i) == BiomeId.Swamp);
            float inSwamp = shape.RingInner(swamp) + 10f;
            // Mountain replaces the ring's biome only strictly above MountainMin; exactly
            // MountainMin keeps Swamp.
            Assert.Equal(BiomeId.Mountain, shape.LandBiome(inSwamp, shape.MountainMin + 0.01f));
            Assert.Equal(BiomeId.Swamp, shape.LandBiome(inSwamp, shape.MountainMin));
            Assert.Equal(BiomeId.Mistlands, shape.LandBiome(10f, 0.9f));
            // Past L the answer is Ocean whatever the second argument.
            Assert.Equal(BiomeId.Ocean, shape.LandBiome(shape.L + 1f, 0.2f));
        }

        [Fact]
        public void LocationRangesAndCountsFollowTheShape()
        {
            var shape = Round();
            // With inverted distances the numbers fit d → 1900·(1 − d/10000): 6000 gives the new
            // minimum 760 and 2000 the new maximum 1520; 0..500 gives 1805 with the zero bound
            // left at 0.
            Assert.True(shape.TransformRange(2000f, 6000f, false, out float min, out float max));
            Assert.Equal(760f, min, 2);
            Assert.Equal(1520f, max, 2);
            Assert.True(shape.TransformRange(0f, 500f, false, out min, out max));
            Assert.Equal(1805f, min, 2);
            Assert.Equal(0f, max);
            // A range lying wholly beyond what the land can hold yields false.
            Assert.False(shape.TransformRange(10000f, 12000f, false, out _, out _));
            Assert.True(shape.TransformRange(2000f, 0f, true, out min, out max));
            Assert.Equal((500f, 0f), (min, max));
            Assert.True(shape.TransformRange(0f, 0f, false, out min, out max));
            Assert.Equal((0f, 0f), (min, max));
            var scaled = new Shape(Parse(PresetTexts.RoundPreset.Replace("invertDistances: true", "invertDistances: false")), 7);
            // Without inversion the numbers fit a plain scale of 0.19: 2000 → 380, 6000 → 1140.
            Assert.True(scaled.TransformRange(2000f, 6000f, false, out min, out max));
            Assert.Equal(380f, min, 2);
            Assert.Equal(1140f, max, 2);
            // Positive counts shrink but keep at least one (3 → 1, 40 → 3); zero and negative
            // counts pass through unchanged.
            Assert.Equal(1, shape.ScaleQuantity(3));
            Assert.Equal(3, shape.ScaleQuantity(40));
            Assert.Equal(0, shape.ScaleQuantity(0));
            Assert.Equal(-2, shape.ScaleQuantity(-2));
        }

        [Fact]
        public void OvalLandKeepsClearOfThePolesAndTheEdge()
        {
            // On a circle of radius 100 the depth is radius minus distance: (30, 40) is 50 from
            // the centre, so 50 deep; a rim point is 0 deep; on the 200 × 100 ellipse, 50 in from
            // the rim along the short axis is also 50.
            Assert.Equal(50.0, Shape.EllipseFamilyDepth(30, 40, 100, 100), 3);
            Assert.Equal(0.0, Shape.EllipseFamilyDepth(100, 0, 100, 100), 3);
            Assert.Equal(50.0, Shape.EllipseFamilyDepth(0, 50, 200, 100), 3);
            var oval = new Shape(Parse(PresetTexts.DefaultPreset.Replace("eastWest: 2300", "eastWest: 2450")), 7);
            // Deep inside the land nothing is pulled back; at the north coast the pole circle and
            // at the east coast the world edge push the coast out to sea.
            Assert.Equal(oval.L - (float)Shape.EllipseFamilyDepth(0, 300, 2450, 1900), oval.CleanDistance(0f, 300f), 2);
            Assert.True(oval.CleanDistance(0f, 1890f) > oval.L + 40f);
            Assert.True(oval.CleanDistance(2440f, 0f) > oval.L + 40f);
            var round = Round();
            // On the round shape with noise off, nothing pulls the coast, so the distance is the
            // plain radius, 1890.
            Assert.Equal(1890f, round.CleanDistance(0f, 1890f), 2);
        }

        [Fact]
        public void ShapeBaseHeightHasLandCoastSeaAndEdge()
        {
            var shape = Round();
            float land = shape.ShapeBaseHeight(0.05f, 500f, 0f, false);
            float coast = shape.ShapeBaseHeight(0.05f, shape.L - shape.Coast / 2f, 0f, false);
            float sea = shape.ShapeBaseHeight(0.05f, shape.L + 200f, 0f, false);
            float edge = shape.ShapeBaseHeight(0.05f, shape.W - 1f, 0f, false);
            // Expected order: land near Floor, coast between sea and land, sea just below zero,
            // and the world edge between -2 and -1; midway between R and W lies between -0.2 and
            // the sea value.
            Assert.InRange(land, shape.Floor - 0.02f, shape.Floor + 0.05f);
            Assert.InRange(sea, -1f, 0.015f);
            Assert.InRange(coast, sea, land);
            Assert.InRange(edge, -2f, -1f);
            Assert.InRange(shape.ShapeBaseHeight(0.05f, (shape.R + shape.W) / 2f, 0f, false), -0.2f, sea);
            // With the last flag set and a negative first argument, a point 200 m beyond L still
            // gets a height near Floor.
            Assert.InRange(shape.ShapeBaseHeight(-0.3f, shape.L + 200f, 0f, true), shape.Floor - 0.01f, shape.Floor + 0.05f);
        }

        internal static Shape Prepared()
        {
            var shape = Round();
            // Constant inputs (0.25 everywhere, 40 m for every biome) leave the water network
            // depending only on the preset and seed 7, so every test that calls this gets the same
            // rivers and ponds.
            shape.Prepare((x, z) => 0.25f, (b, x, z) => 40f);
            return shape;
        }

        [Fact]
        public void RiversAndPondsCarveTheirBeds()
        {
            var water = Prepared().Water;
            var river = water.Rivers.First(r => r.Main);
            // Sampling the main river's middle point keeps clear of its source and mouth.
            int k = river.X.Count / 2;
            float x = river.X[k], z = river.Z[k];
            // An 80 m surface at the river's centre is cut down to the water line minus the river
            // depth, to one decimal.
            Assert.Equal(WaterNetwork.WaterLine - water.RiverDepth, water.Carve(80f, x, z), 1);
            // The lower 10 m surface comes back as it is.
            Assert.Equal(10f, water.Carve(10f, x, z));
            // Inside a river the edge distance is negative, and the half width reported is that
            // sample's own.
            Assert.True(water.NearestRiverEdge(x, z, out float half) < 0f);
            Assert.Equal(river.HalfWidth[k], half, 1);
            Assert.Equal(1f, water.RiverMask(x, z));
            // The centre lake is skipped, so the pond checked is one of the others.
            var pond = water.Ponds.First(p => !p.CentreLake);
            Assert.True(water.InPond(pond.X, pond.Z));
            Assert.True(water.NearPond(pond.X, pond.Z));
            Assert.True(water.Carve(80f, pond.X, pond.Z) < WaterNetwork.WaterLine);
            // A point with no river in reach gives float.MaxValue.
            Assert.Equal(float.MaxValue, water.NearestRiverEdge(50000f, 50000f, out _));
        }

        [Fact]
        public void PngWriterWritesItsPixels()
        {
            // 5 × 3 pixels of RGB make 45 bytes; the byte cast of i * 7 wraps past 255, so values
            // across the whole byte range are covered.
            var rgb = Enumerable.Range(0, 3 * 5 * 3).Select(i => (byte)(i * 7)).ToArray();
            Assert.Equal(rgb, Png.Read(PngWriter.EncodeRgb(5, 3, rgb), out int w, out int h));
            Assert.Equal((5, 3), (w, h));
        }

        [Fact]
        public void JumpsAreLabelledByWhereTheyHappen()
        {
            // Zeroing mainCount and perKm2 along with the border noise leaves only the steps the
            // height function puts in.
            var shape = new Shape(Parse(PresetTexts.RoundPreset.Replace("amplitude: 120", "amplitude: 0")
                .Replace("mainCount: 6", "mainCount: 0").Replace("perKm2: 3", "perKm2: 0")), 7);
            // Steps sit halfway out in ring 0, on ring 1's outer edge, 200 m inside ring 3's outer
            // edge and 50 m inside the coast; the expected labels follow that order.
            float border = shape.RingOuter(1), inner = shape.RingOuter(0) / 2f, other = shape.RingOuter(3) - 200f, coast = shape.L - 50f;
            // Steps of 10 m up at chosen radii along the one ray.
            Func<float, float, float> height = (x, z) =>
            {
                float r = (float)Math.Sqrt(x * x + z * z);
                return 40f + new[] { inner, border, other, coast }.Count(edge => r >= edge) * 10f;
            };
            var sweep = JumpSweep.Run(shape, height, (x, z) => 0.2f, 1, 2f);
            Assert.Equal(new[] { "inside Mistlands (vanilla cliffs)", $"border {shape.RingBiome(1)}|{shape.RingBiome(2)}", "other land", "coast" },
                sweep.Jumps.Select(j => j.Where).ToArray());
            // With the second function returning MountainMin, the first step is labelled mountain
            // instead.
            Assert.Equal("mountain", JumpSweep.Run(shape, height, (x, z) => shape.MountainMin, 1, 2f).Jumps[0].Where);
            // Both sides of the one step are low (5 m and 25 m), and it is the only jump reported.
            var wet = JumpSweep.Run(shape, (x, z) => z < border ? 5f : 25f, (x, z) => 0.2f, 1, 2f);
            Assert.Equal("under water (channel / pond walls)", Assert.Single(wet.Jumps).Where);
        }

        [Fact]
        public void BoatsReachTheInnerRingOnlyThroughDeepWater()
        {
            var shape = Prepared();
            int n = 256;
            float extent = shape.W, step = 2f * extent / n;
            // Open sea from L outward sits at 0 m; inland is 40 m land, so only carved rivers and
            // ponds are low.
            Func<float, float, float> height = (x, z) =>
                Math.Sqrt(x * x + z * z) >= shape.L ? 0f : shape.Water.Carve(40f, x, z);
            // Cells are sampled at their centres, row 0 at the north (largest z) and x growing
            // east, stored row-major as y * n + x.
            float[] Grid(Func<float, float, float> h)
            {
                var g = new float[n * n];
                for (int y = 0; y < n; y++)
                    for (int x = 0; x < n; x++)
                        g[y * n + x] = h(-extent + (x + 0.5f) * step, extent - (y + 0.5f) * step);
                return g;
            }
            var open = new PreviewAnalysis(shape, n, extent, Grid(height), height);
            Assert.All(open.Rivers, r => Assert.True(r.ReachesInnerRing));
            // A dam across every river mouth: a ring of dry land just inside the coast.
            Func<float, float, float> dammed = (x, z) =>
            {
                double r = Math.Sqrt(x * x + z * z);
                // A ring of 40 m land 60 m wide just inside the coast cuts every river off from
                // the sea.
                return r > shape.L - 60 && r < shape.L ? 40f : height(x, z);
            };
            var blocked = new PreviewAnalysis(shape, n, extent, Grid(dammed), dammed);
            // The rivers are still found, so the false below comes from the dam, not from an empty
            // list.
            Assert.NotEmpty(blocked.Rivers);
            Assert.All(blocked.Rivers, r => Assert.False(r.ReachesInnerRing));
        }

        [Fact]
        public void SwampIsCountedIn64MetreCellsNorthAndSouth()
        {
            // Swamp over a 512 m square: 8 x 8 cells of 64 m, half of them south of the centre.
            int n = 64;
            // The 64 × 64 grid spans -256..256, 8 m per sample, so each 64 m cell holds 8 × 8
            // samples, all swamp.
            var analysis = new PreviewAnalysis(Prepared(), n, 256f, Enumerable.Repeat(40f, n * n).ToArray(), (x, z) => 40f,
                Enumerable.Repeat(BiomeId.Swamp, n * n).ToArray());
            Assert.Equal(64, analysis.SwampCells);
        }
    }
}
