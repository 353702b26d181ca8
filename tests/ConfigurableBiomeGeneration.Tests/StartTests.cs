/*
 * The plugin as the host loads it: the start, the preset folder's upkeep and the conflict check.
 */
using System.IO;
using ConfigurableBiomeGeneration.Core;
using Xunit;

namespace ConfigurableBiomeGeneration.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartPatchesWritesPresetsAndRegistersTheCommands()
        {
            // The host starts with no prepared data folder, so the preset files checked below must
            // be written during startup.
            using var host = new HostRun(null);
            // All three commands run before any world is loaded. The preview command prints its
            // usage, and the other two report that no world is loaded. Because no "Unknown
            // command" line appears, all three were registered at start.
            string log = host.Run("cbg_preview", "cbg_probe", "cbg_profile");
            Assert.Contains("World-gen transpilers (literal -> replacement x count)", log);
            Assert.Contains("world-gen patches active", log);
            // These two absences show that every transpiler found its target method and the
            // literal it replaces.
            Assert.DoesNotContain("has no literal", log);
            Assert.DoesNotContain("was not found", log);
            Assert.True(File.Exists(Path.Combine(host.PresetsDir, "inverted-compact.yaml")));
            Assert.True(File.Exists(Path.Combine(host.PresetsDir, "inverted-compact-round.yaml")));
            Assert.True(File.Exists(Path.Combine(host.PresetsDir, "README.txt")));
            Assert.Contains("Usage: cbg_preview", log);
            Assert.Contains("cbg_probe: no world is loaded", log);
            Assert.Contains("cbg_profile: no world is loaded", log);
            Assert.DoesNotContain("Unknown command", log);
        }

        [Fact]
        public void OlderDefaultsAreUpgradedAndEditsKept()
        {
            // The data folder is seeded with an earlier default preset text, a stale README and a
            // config whose Guaranteed list is an old default. Each one matches a known old
            // default, so startup should replace it with the current text.
            string data = HostRun.NewDataFolder((HostRun.Presets + "inverted-compact.yaml", PresetTexts.PreviousDefaults[2]), (HostRun.Presets + "README.txt", "old"),
                ("BepInEx/config/ValvoVex.ConfigurableBiomeGeneration.cfg", "[Locations]\nGuaranteed = StartTemple, Eikthyrnir, GDKing, Bonemass, Dragonqueen, GoblinKing, Mistlands_DvergrBossEntrance1, FaderLocation, Vendor_BlackForest, Hildir_camp, BogWitch_Camp\n"));
            string presets = Path.Combine(data, HostRun.Presets), cfg = Path.Combine(data, "BepInEx", "config", "ValvoVex.ConfigurableBiomeGeneration.cfg");
            using (var host = new HostRun(data))
                Assert.Contains("Locations / Guaranteed: updated from an older default", host.Run());
            string upgraded = File.ReadAllText(Path.Combine(presets, "inverted-compact.yaml"));
            Assert.Equal(PresetTexts.DefaultPreset.Replace("\r\n", "\n").Trim(), upgraded.Trim());
            Assert.NotEqual("old", File.ReadAllText(Path.Combine(presets, "README.txt")));
            Assert.Contains("Guaranteed = " + PluginConfig.DefaultGuaranteed, File.ReadAllText(cfg));

            // Raising worldRadius from 2500 to 3000 makes the preset match no known default. The
            // second run must therefore keep the file as the user left it and log no upgrade.
            File.WriteAllText(Path.Combine(presets, "inverted-compact.yaml"), upgraded.Replace("worldRadius: 2500", "worldRadius: 3000"));
            using (var host = new HostRun(data))
                Assert.DoesNotContain("Updated the unedited default preset", host.Run());
            Assert.Contains("worldRadius: 3000", File.ReadAllText(Path.Combine(presets, "inverted-compact.yaml")));
        }

        [Fact]
        public void AConflictingModLeavesTheModOff()
        {
            // This host reports expand_world_size 1.2.0 as loaded beside the plugin. That conflict
            // must stop the patches from being applied and the commands from being registered.
            using (var host = new HostRun(null, "--plugin", "expand_world_size:1.2.0"))
            {
                string log = host.Run("cbg_probe");
                Assert.Contains("Configurable Biome Generation is INACTIVE: expand_world_size 1.2.0 (expand_world_size)", log);
                Assert.DoesNotContain("World-gen transpilers", log);
                Assert.Contains("Unknown command: cbg_probe", log);
            }
            // Riverheim 1.3.0 does not trigger the conflict check, so the patches still apply
            // alongside it.
            using (var host = new HostRun(null, "--plugin", "Riverheim:1.3.0"))
                Assert.Contains("world-gen patches active", host.Run());
        }
    }
}
