/*
 * New worlds with a preset, playing them, cbg_probe and cbg_profile, through the host's verbs.
 */
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace ConfigurableBiomeGeneration.Tests
{
    /// <summary>
    /// Worlds are created and played through host verbs, and the tests check the log text and the
    /// per-world files on disk.
    /// </summary>
    public class WorldTests
    {
        /// <summary>
        /// Each world's copy of its preset sits in this folder as &lt;world&gt;.cbg.yaml.
        /// </summary>
        private static string Worlds(HostRun host) => Path.Combine(host.Data, "worlds_local");

        [Fact]
        public void NewWorldsGetACopyOfTheirPreset()
        {
            // The seeded folder holds a preset that fails validation and a stray w2.cbg.yaml.
            // Creating w2 as vanilla must delete that leftover file.
            using var host = new HostRun(HostRun.NewDataFolder((HostRun.Presets + "broken.yaml", HostRun.BrokenPreset), ("worlds_local/w2.cbg.yaml", "stray")));
            // The last command reuses the name w1. It must be refused and must leave w1's preset
            // copy in place.
            string log = host.Run("new w1 s1 inverted-compact", "new w2 s2 vanilla", "new w3 s3 broken", "new w1 s4 vanilla");
            Assert.Contains("preset drop-down: Biome preset: Vanilla (off) | Biome preset: broken | Biome preset: inverted-compact-round | Biome preset: inverted-compact", log);
            // The world's copy must match the chosen preset byte for byte.
            Assert.Equal(File.ReadAllText(Path.Combine(host.PresetsDir, "inverted-compact.yaml")), File.ReadAllText(Path.Combine(Worlds(host), "w1.cbg.yaml")));
            Assert.Contains("World 'w2' is vanilla: removed the old", log);
            Assert.False(File.Exists(Path.Combine(Worlds(host), "w2.cbg.yaml")));
            // A preset with errors still creates the world, but as vanilla and with no preset
            // copy.
            Assert.Contains("World 'w3' was created as VANILLA: the chosen preset broken.yaml has errors", log);
            Assert.False(File.Exists(Path.Combine(Worlds(host), "w3.cbg.yaml")));
            Assert.Contains("A world named 'w1' already exists.", log);
            Assert.True(File.Exists(Path.Combine(Worlds(host), "w1.cbg.yaml")));
        }

        [Fact]
        public void APresetWorldPlaysItsShapeUntilLogout()
        {
            using var host = new HostRun(null);
            host.Send("new w1 alpha inverted-compact");
            host.Send("new w2 beta vanilla");
            host.Send("play w1");
            string log = host.WaitFor("[Host] playing world 'w1'");
            // The world radius is 2500 m, and the water edge sits 100 m further out at 2600 m.
            Assert.Contains("World 'w1' (seed alpha) uses preset 'Inverted Compact': world radius 2500 m (water edge 2600 m)", log);
            Assert.Matches("Preset 'Inverted Compact' prepared for seed -?\\d+: .*rivers 6 main \\+ \\d+ tributaries, \\d+ ponds.*vanilla rivers off", log);
            Assert.Matches("Swamp ring \\d+-\\d+ m: \\d+% of sampled marsh is under water", log);
            // Each patched method swaps its vanilla literal once: 10420 becomes the preset's push
            // start and 10500 becomes its water edge.
            Assert.Contains("Player.EdgeOfWorldKill: 10420 -> PushStart x1, 10500 -> WaterEdge x1", log);
            Assert.Contains("EnvMan.UpdateWind: 10500 -> WaterEdge x1", log);
            Assert.Contains("Ship.ApplyEdgeForce: 10420 -> PushStart x1", log);
            Assert.Contains("WaterVolume.GetWaterSurface: 10500 -> WaterEdge x1", log);
            // Later checks only search output written after this point, so nothing from world
            // creation can satisfy them.
            int mark = host.Output.Length;
            host.Send("cbg_probe 0 0");
            host.Send("cbg_probe 2420 0");
            // 2540 m lies past the 2500 m radius but inside the 2600 m water edge. After one
            // second the player must be pushed back inward, so z has to end between 2400 and 2535.
            host.Send("move 0 2540");
            host.Send("wait 1");
            host.Send("look");
            host.Send("logout");
            // After logout, a vanilla world must report no preset and the original 10500 water
            // edge. This shows the preset values do not carry over into the next world.
            host.Send("play w2");
            host.Send("cbg_probe 0 0");
            host.Send("look");
            log = host.Run().Substring(mark);
            // The inverted layout puts Mistlands at the centre as ring 0. At 2420 m, past the
            // coast, the probe reports Ocean in the sea ring.
            Assert.Matches("cbg_probe \\(0, 0\\), 0 m from the centre: Mistlands", log);
            Assert.Contains("-> ring 0 Mistlands", log);
            Assert.Contains("cbg_probe (2420, 0), 2420 m from the centre: Ocean", log);
            Assert.Contains("-> sea ring", log);
            float z = float.Parse(Regex.Match(log, @"look: position \(-?[\d.]+, ([\d.]+)\)").Groups[1].Value, CultureInfo.InvariantCulture);
            Assert.InRange(z, 2400f, 2535f);
            Assert.Contains("World 'w2' has no .cbg.yaml", log);
            Assert.Contains("  vanilla world (no preset).", log);
            Assert.Matches("water edge 10500 \\(volumes 10500, 10500\\)", log);
        }

        [Fact]
        public void ABrokenWorldPresetPlaysVanilla()
        {
            using var host = new HostRun(null);
            host.Send("new w3 gamma inverted-compact");
            host.WaitFor("created world 'w3'");
            // A scalar where the rings list belongs makes the world's own copy invalid after
            // creation. Loading it must then fall back to vanilla.
            File.WriteAllText(Path.Combine(Worlds(host), "w3.cbg.yaml"), "rings: nope\n");
            string log = host.Run("play w3", "cbg_probe 0 0");
            Assert.Contains("World 'w3' falls back to VANILLA generation because its preset file is broken.", log);
            Assert.Contains("  vanilla world (no preset).", log);
        }

        [Fact]
        public void ProbeAnswersAtThePlayerOrAPoint()
        {
            using var host = new HostRun(null);
            // A bare cbg_probe uses the player's position (100, 50), which is sqrt(100² + 50²) ≈
            // 111.8 m from the centre, printed as 112. The argument "1 x" cannot be parsed, so
            // that probe must fail.
            string log = host.Run("new w1 alpha inverted-compact", "play w1", "move 100 50", "cbg_probe", "cbg_probe 1 x");
            Assert.Matches("cbg_probe \\(100, 50\\), 112 m from the centre: \\w+, terrain", log);
            // Multiplying the base height by 200 gives the height in metres.
            Assert.Matches("  base height [\\d.-]+ \\(vanilla [\\d.-]+; x200 = -?\\d+ m\\), Ashlands False, Deep North False", log);
            Assert.Contains("preset 'Inverted Compact': ring distance", log);
            Assert.Contains("cbg_probe failed:", log);
        }

        [Fact]
        public void ProfileWritesOneRadiusOrSweepsThemAll()
        {
            using var host = new HostRun(null);
            host.Send("new w1 alpha inverted-compact");
            host.Send("play w1");
            // A single angle samples one radius at 2 m steps out to the 2600 m water edge and
            // writes profile_90.csv. The arguments "all 4 72" use 4 m steps over 72 radii, which
            // is 360 / 72 = 5 degrees apart.
            host.Send("cbg_profile 90");
            host.Send("cbg_profile all 4 72");
            string log = host.WaitFor("cbg_profile: done");
            host.Run();
            Assert.Matches("cbg_profile 90 deg, 2 m steps to 2600 m: largest jump [\\d.]+ m at r \\d+", log);
            Assert.Matches("  border Mistlands\\|Plains \\(\\d+ m\\): largest jump", log);
            Assert.Matches("  coast \\(1900 m\\): largest jump", log);
            // Each CSV must start with its expected header row.
            Assert.StartsWith("r,x,z,height_m,base_height,biome", File.ReadAllText(Path.Combine(host.PreviewsDir, "profile_90.csv")));
            Assert.Contains("cbg_profile: 72 radii every 5 deg, 4 m steps:", log);
            Assert.StartsWith("angle,r,x,z,jump_m,slope_deg,where", File.ReadAllText(Path.Combine(host.PreviewsDir, "profile_all.csv")));
        }
    }
}
