/*
 * cbg_preview at the main menu and the command-line preview, through the host.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace ConfigurableBiomeGeneration.Tests
{
    public class PreviewTests
    {
        /// <summary>The most common colour within r pixels of (x, y), leaving out the nearest r0.</summary>
        private static byte[] Around(byte[] rgb, int n, int x, int y, int r, int r0 = -1) =>
            Enumerable.Range(-r, 2 * r + 1).SelectMany(dy => Enumerable.Range(-r, 2 * r + 1).Select(dx => (dx, dy)))
                .Where(d => d.dx * d.dx + d.dy * d.dy > r0 * r0)
                .Select(d => rgb.Skip(((y + d.dy) * n + x + d.dx) * 3).Take(3).ToArray())
                .GroupBy(c => (c[0], c[1], c[2])).OrderByDescending(g => g.Count()).First().First();

        [Fact]
        public void PreviewOfAPresetShowsItsRingsPolesAndRivers()
        {
            using var host = new HostRun(null);
            // Arguments are preset, seed and size; the files are named after the seed ("alpha").
            host.Send("cbg_preview inverted-compact alpha 256");
            string log = host.WaitFor("cbg_preview: done");
            Assert.Contains("cbg_preview: rendering 256x256", log);
            Assert.Contains("cbg_preview: 50%", log);
            foreach (var map in new[] { "height", "biome", "rivers" })
            {
                Png.Read(File.ReadAllBytes(Path.Combine(host.PreviewsDir, "alpha_" + map + ".png")), out int w, out int h);
                Assert.Equal((256, 256), (w, h));
            }
            byte[] biome = Png.Read(File.ReadAllBytes(Path.Combine(host.PreviewsDir, "alpha_biome.png")), out _, out _);
            // Samples a ring 6 to 12 pixels from the centre and takes its most common colour,
            // leaving out the centre pixels.
            Assert.Equal(new byte[] { 132, 104, 160 }, Around(biome, 256, 128, 128, 12, 6));          // Mistlands in the middle
            Assert.Equal(new byte[] { 178, 52, 30 }, Around(biome, 256, 128, 246, 4));           // Ashlands in the south
            Assert.Equal(new byte[] { 160, 220, 235 }, Around(biome, 256, 128, 8, 4));           // Deep North in the north
            Assert.Equal(new byte[] { 30, 70, 140 }, Around(biome, 256, 248, 128, 4));           // the sea ring to the east
            // Mountain stays out of the Mistlands and Plains rings (to 760 m, less the 120 m border noise).
            for (int i = 0; i < 256 * 256; i++)
                if (biome[i * 3] == 235 && biome[i * 3 + 2] == 240)
                    Assert.True(Math.Sqrt(Math.Pow(i % 256 - 127.5, 2) + Math.Pow(i / 256 - 127.5, 2)) * 5200 / 256 > 620);
            // At least one Mountain pixel (R 235, B 240) must exist, so the loop above checks
            // something. The loop turns pixel distance from the centre 127.5 into metres at
            // 5200/256 ≈ 20.3 m per pixel and requires more than 620 m.
            Assert.Contains(biome.Chunk(3), c => c[0] == 235 && c[2] == 240);
            byte[] rivers = Png.Read(File.ReadAllBytes(Path.Combine(host.PreviewsDir, "alpha_rivers.png")), out _, out _);
            // River pixels are 255 somewhere in the rivers image.
            Assert.Contains(rivers, b => b == 255);
            Assert.Contains(rivers, b => b == 140);                                          // ponds
            string legend = File.ReadAllText(Path.Combine(host.PreviewsDir, "alpha_legend.txt"));
            Assert.Matches(@"0: Mistlands +0-\d+ m\r?\n", legend);
            Assert.Matches(@"2: Swamp .*\(mountains allowed\)", legend);
            Assert.Matches(@"4: Meadows +\d+-\d+ m\r?\n", legend);
            Assert.Contains("reaches inner ring yes", legend);
            // Sends quit and waits, so the process ends before the folder is left behind.
            host.Run();
        }

        [Fact]
        public void VanillaPreviewUsesTheVanillaRiversAndClampsTheSize()
        {
            using var host = new HostRun(null);
            host.Send("cbg_preview vanilla beta 50");
            host.WaitFor("cbg_preview: done");
            byte[] rivers = Png.Read(File.ReadAllBytes(Path.Combine(host.PreviewsDir, "beta_rivers.png")), out int w, out _);
            // The requested size 50 comes out as 128 pixels wide.
            Assert.Equal(128, w);
            Assert.Contains(rivers, b => b > 200);
            Assert.Contains("Vanilla world (radius 10000 m, water edge 10500 m).", File.ReadAllText(Path.Combine(host.PreviewsDir, "beta_legend.txt")));
            host.Run();
        }

        [Fact]
        public void PreviewErrorsAreReported()
        {
            // The broken preset has an unclosed bracket, so parsing reports a line and column.
            using var host = new HostRun(HostRun.NewDataFolder((HostRun.Presets + "broken.yaml", "name: Broken\nworldRadius: [1, 2\n")));
            host.Send("cbg_preview");
            host.Send("cbg_preview nosuch 1");
            host.Send("cbg_preview broken 1");
            host.Send("cbg_preview inverted-compact 1 512");
            // Sent while the 512 preview is still running, so it is refused. WaitFor below waits
            // for that first preview to finish.
            host.Send("cbg_preview inverted-compact 2 128");
            string log = host.WaitFor("cbg_preview: done");
            Assert.Contains("Usage: cbg_preview <preset|vanilla> <seed> [size=1024]. Presets: broken.yaml, inverted-compact-round.yaml, inverted-compact.yaml", log);
            Assert.Contains("cbg_preview: no preset 'nosuch' in " + host.PresetsDir + ". Presets: broken.yaml", log);
            Assert.Contains("cbg_preview: broken.yaml has errors (see the log).", log);
            Assert.Matches(@"is not a usable preset:\r?\n  line \d+, column \d+: ", log);
            Assert.Contains("cbg_preview: a preview is already running.", log);
            host.Run();
        }

        [Fact]
        public void CommandLinePreviewRendersAndQuits()
        {
            // Runs the preview from the command line; the trailing "quit" makes the host exit by
            // itself, so Finish waits for that.
            using var host = new HostRun(null, "-cbg-preview", "inverted-compact", "gamma", "128", "quit");
            string log = host.Finish();
            Assert.Contains("cbg_preview: done", log);
            Assert.Contains("Command-line preview finished; quitting.", log);
            Assert.True(File.Exists(Path.Combine(host.PreviewsDir, "gamma_legend.txt")));
        }
    }
}
