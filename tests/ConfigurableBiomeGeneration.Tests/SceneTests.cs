/*
 * Locations, alt biomes, the minimap and the water of a played preset world, through the host.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ConfigurableBiomeGeneration.Core;
using Xunit;

namespace ConfigurableBiomeGeneration.Tests
{
    public class SceneTests
    {
        /// <summary>
        /// Parses capture group 1 of each match with the invariant culture, so '.' is always the
        /// decimal point.
        /// </summary>
        private static float[] Numbers(string log, string pattern) =>
            Regex.Matches(log, pattern).Select(m => float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)).ToArray();

        [Fact]
        public void LocationsFollowThePresetAndTheGuaranteedList()
        {
            // Every count kept, no Plains ring, a thin Black Forest ring.
            string few = PresetTexts.DefaultPreset.Replace("countMultiplier: auto", "countMultiplier: 1")
                .Replace("biome: Plains,      to: 0.40", "biome: Meadows,     to: 0.40").Replace("biome: Swamp,       to: 0.58", "biome: Swamp,       to: 0.79");
            // The config file replaces the guaranteed list with two real locations and one that
            // does not exist.
            using var host = new HostRun(HostRun.NewDataFolder((HostRun.Presets + "few.yaml", few),
                ("BepInEx/config/ValvoVex.ConfigurableBiomeGeneration.cfg", "[Locations]\nGuaranteed = GoblinKing, Bonemass, NoSuchPlace\n")));
            string log = host.Run("new w1 alpha few", "new w2 beta vanilla", "play w1", "logout", "play w2", "look");
            Assert.Contains("Location adjustments (x1, distances mirrored over 1900 m, spacing x0.25", log);
            // Crypt keeps its count of 40 while its distance range and similarity spacing shrink
            // for the smaller world.
            Assert.Contains("  Crypt: BlackForest, 40->40, [600..6000] -> [760..1786], similar 200 -> 50", log);
            Assert.Matches(@"zone budget BlackForest: about \d+ free zones for 54 requested locations", log);
            Assert.Matches(@"GDKing +BlackForest +4 +3 +3 +capped 4->3", log);
            Assert.Matches(@"Hildir_cave +Mountain +3 +3 +0 / 3\r?\n", log);
            Assert.Matches(@"GoblinKing +Plains +4 +4 +0 / 0 / 0  <- NONE", log);
            Assert.Contains("Guaranteed location GoblinKing: none placed even with relaxed limits", log);
            Assert.Contains("Guaranteed location 'NoSuchPlace' is not among this game's enabled locations", log);
            // Everything from the first logout on belongs to the vanilla world w2, which must show
            // no location adjustments.
            string vanilla = log.Substring(log.IndexOf("logged out of 'w1'", StringComparison.Ordinal));
            Assert.DoesNotContain("Location adjustments", vanilla);
            // The first regex captures x and the second captures y from the same "look" line, so
            // spawn[0] and spawn[1] are the spawn's two coordinates.
            var spawn = Numbers(vanilla, @"look: position \((-?[\d.]+), (?:-?[\d.]+)\)").Concat(Numbers(vanilla, @"look: position \(-?[\d.]+, (-?[\d.]+)\)")).ToArray();
            // The vanilla spawn must lie within 500 m of the origin.
            Assert.InRange(Math.Sqrt(spawn[0] * spawn[0] + spawn[1] * spawn[1]), 0, 500);
        }

        [Fact]
        public void AltBiomesFitTheRingsAndGetTheirLimitsBack()
        {
            using var host = new HostRun(null);
            string log = host.Run("new w1 alpha inverted-compact", "play w1");
            Assert.Matches(@"Alt-biome sectors: \d+ \(rings cut into ~450 m slices", log);
            Assert.Matches(@"Alt biome 'Plains_Dunes': vanilla placed 1/2 \(limits: centre >= 5000 m, .*relaxed pass added 1\.", log);
            Assert.DoesNotContain("Alt biome 'BlackForest_Burnt': vanilla placed", log);
            // Plains_Dunes ends with 2 sectors: the 1 placed by vanilla plus the 1 from the
            // relaxed pass.
            Assert.Matches(@"Alt biomes placed \(sectors each\): Meadows_Flowers \d, BlackForest_Burnt [1-3], Plains_Dunes 2, Mistlands_Crystal", log);
        }

        [Fact]
        public void TheMinimapFollowsTheWorldEndAndItsCache()
        {
            using var host = new HostRun(null);
            host.Send("new w1 alpha inverted-compact");
            host.Send("play w1");
            host.Send("logout");
            host.Send("play w1");
            host.Send("logout");
            string log = host.WaitFor("the cached map matches this world");
            // 5198 m over 256 px gives about 20.3 m per pixel.
            Assert.Contains("Minimap: 20.3 m per pixel (256 px cover 5198 m).", log);
            Assert.Contains("Minimap: no cached map for this preset world yet: drawing it.", log);
            Assert.Contains("Minimap: saved the drawn map's cache key", log);
            string preset = Path.Combine(host.Data, "worlds_local", "w1.cbg.yaml");
            // Appending a comment changes the world's preset file, so the saved cache key no
            // longer matches.
            File.AppendAllText(preset, "# edited\n");
            // Only output after this mark is searched, so the earlier "Minimap: saved" line does
            // not satisfy the wait.
            int mark = host.Output.Length;
            host.Send("play w1");
            host.Send("logout");
            Assert.Contains("the cached map is out of date", host.WaitFor("Minimap: saved", mark));
            // Without the preset file the world plays as vanilla, so the preset-world map must be
            // redrawn.
            File.Delete(preset);
            log = host.Run("play w1");
            Assert.Contains("Minimap: the cached map was drawn for a preset world; this world is vanilla now, so it is redrawn.", log);
            // After the redraw, no *CBG file is left in the minimap folder.
            Assert.Empty(Directory.GetFiles(Path.Combine(host.Data, "worlds_local", "minimap"), "*CBG"));
        }

        [Fact]
        public void TheWaterEndsAtTheWorldEdgeAndTakesTheAshlandsColours()
        {
            using var host = new HostRun(null);
            // Looks at spawn, near the southern edge after two seconds, back at the centre after
            // one second, and then in the vanilla world.
            string log = host.Run("new w1 alpha inverted-compact", "new w2 beta vanilla", "play w1", "look", "move 0 -2450", "wait 2", "look",
                "move 0 0", "wait 1", "look", "logout", "play w2", "look");
            Assert.Contains("water edge 2600 (volumes 2600, 2600)", log);
            // Collects the red channel of each surface colour in "look" order.
            float[] red = Numbers(log, @"surface colour RGBA\(([\d.]+),");
            Assert.Equal(0.2f, red[0]);
            // Near the southern edge the red channel is tinted above the original 0.2.
            Assert.InRange(red[1], 0.205f, 0.4f);
            // One second after moving back, red is fading toward 0.2 but stays below the edge
            // value by at least 0.01.
            Assert.InRange(red[2], 0.2f, red[1] - 0.01f);
            // The vanilla world keeps its 10500 m edge and the original colours.
            Assert.Contains("water edge 10500 (volumes 10500, 10500), surface colour RGBA(0.200, 0.400, 0.600, 1.000)", log);
        }
    }
}
