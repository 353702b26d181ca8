/*
 * The rules src/Game and src/Patches rest on: the shape scopes, the world constants, the
 * Worldhalla handoff, the preset files, the guaranteed-locations setting, the swap transpiler and
 * the water tint.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using ConfigurableBiomeGeneration.Core;
using ConfigurableBiomeGeneration.Game;
using ConfigurableBiomeGeneration.Patches;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace ConfigurableBiomeGeneration.Tests
{
    /// <summary>
    /// xUnit runs test classes that share a collection name one after another, not in parallel.
    /// These tests set process-wide statics (the global shape, Worldhalla state, Paths.ConfigPath,
    /// SaveSystem.DataRoot, Console.Out, the log and the local player), so they must not overlap.
    /// </summary>
    [Collection("in-process")]
    public class GameRuleTests
    {
        [Fact]
        public void ScopesNestPerThreadAndANullScopeHidesTheGlobalShape()
        {
            // The three shapes are distinct instances, so Assert.Same can tell which one each
            // scope exposes.
            Shape global = CoreRuleTests.Round(), a = CoreRuleTests.Round(), b = CoreRuleTests.Round();
            ActiveWorld.SetGlobal(global);
            try
            {
                using (ActiveWorld.Use(a))
                {
                    // The inner scope wins while it is open. Disposing it brings back the outer
                    // scope's shape, not the global one.
                    using (ActiveWorld.Use(b)) Assert.Same(b, ActiveWorld.Current);
                    Assert.Same(a, ActiveWorld.Current);
                    Shape other = null;
                    // Scopes belong to the thread that opened them: a fresh thread sees the global
                    // shape even while scope a is open here.
                    var thread = new System.Threading.Thread(() => other = ActiveWorld.Current);
                    thread.Start();
                    thread.Join();
                    Assert.Same(global, other);
                    // A null scope is not the same as no scope. Current and TerrainShape read null
                    // while it is open, and the global shape is still set but hidden.
                    using (ActiveWorld.Use(null))
                    {
                        Assert.Null(ActiveWorld.Current);
                        Assert.Null(ActiveWorld.TerrainShape);
                        Assert.Same(global, ActiveWorld.Global);
                    }
                }
                // Once every scope is disposed, Current falls back to the global shape.
                Assert.Same(global, ActiveWorld.Current);
                // After this call TerrainShape reads null while Current is still the global shape,
                // so the two can differ outside any scope.
                ActiveWorld.SetGlobal(global, null, true);
                Assert.Null(ActiveWorld.TerrainShape);
                Assert.Same(global, ActiveWorld.Current);
            }
            finally { ActiveWorld.SetGlobal(null); }
            // Clearing the global with SetGlobal(null) must leave WorldhallaOwned false, whatever
            // the earlier three-argument call set.
            Assert.False(ActiveWorld.WorldhallaOwned);
        }

        [Fact]
        public void WorldConstantsAreVanillaWithoutAShapeAndScaledWithOne()
        {
            // With no shape, each getter returns the vanilla number: water edge 500 m past the
            // 10000 m radius, push start 420 m past it, edge drop 490 m past it.
            Assert.Equal((10000f, 10500f, 10420f, 10490f, 12000f, -4000f), (WorldConstants.RadiusF(), WorldConstants.WaterEdgeF(),
                WorldConstants.PushStartF(), WorldConstants.EdgeDropF(), WorldConstants.PoleRadiusF(), WorldConstants.AshlandsYOffsetF()));
            // The squared edge is computed in double: 10500 * 10500 = 110250000.
            Assert.Equal(10500.0 * 10500.0, WorldConstants.WaterEdgeSqrD());
            var shape = CoreRuleTests.Round();
            using (ActiveWorld.Use(shape))
            {
                // The shape has a 2500 m radius, a quarter of vanilla. The edge offsets are not
                // scaled by that quarter: the water edge is 100 m past the radius (2600), where
                // scaling 500 would give 2625.
                Assert.Equal((2500f, -2500f, 2600f, 2520f, 2590f), (WorldConstants.RadiusF(), WorldConstants.NegRadiusF(),
                    WorldConstants.WaterEdgeF(), WorldConstants.PushStartF(), WorldConstants.EdgeDropF()));
                // The pole radius 3000 is a quarter of the vanilla 12000, in step with the radius.
                Assert.Equal((3000f, 1000f, 25f, 100f, 1875f), (WorldConstants.PoleRadiusF(), WorldConstants.PoleOffsetF(),
                    WorldConstants.PoleWobbleF(), WorldConstants.PoleGapF(), WorldConstants.AshlandsXFadeF()));
                // Traced: 2500 + 100 * 100 / 500 = 2500 + 20 = 2520.
                Assert.Equal(2500f + 100f * 100f / 500f, WorldConstants.Edge100F());
            }
        }

        [Fact]
        public void TheWorldhallaHandoffTakesOnlyTheArmedSeed()
        {
            var shape = CoreRuleTests.Round();
            // Generated before any BeginInitialize leaves nothing to take.
            WorldhallaLink.Generated(5, shape, null);
            Assert.False(WorldhallaLink.TakeLoaded(out _, out _));
            // Arming for seed 5 does not accept a generation for seed 6.
            WorldhallaLink.BeginInitialize(new World { m_seed = 5 });
            WorldhallaLink.Generated(6, shape, null);
            Assert.False(WorldhallaLink.TakeLoaded(out _, out _));
            // A world flagged m_menu does not arm the handoff, even when the seeds match.
            WorldhallaLink.BeginInitialize(new World { m_seed = 5, m_menu = true });
            WorldhallaLink.Generated(5, shape, null);
            Assert.False(WorldhallaLink.TakeLoaded(out _, out _));
            // Only a non-menu world with a matching seed hands the shape over.
            WorldhallaLink.BeginInitialize(new World { m_seed = 5 });
            WorldhallaLink.Generated(5, shape, null);
            Assert.True(WorldhallaLink.TakeLoaded(out var taken, out _));
            Assert.Same(shape, taken);
            // TakeLoaded consumes the handoff, so a second call finds nothing.
            Assert.False(WorldhallaLink.TakeLoaded(out _, out _));
        }

        [Fact]
        public void PresetFilesAreFoundListedAndCopiedToWorlds()
        {
            // A fresh temporary folder keeps preset and world files from other runs out of the
            // lists below.
            string data = HostRun.NewDataFolder();
            Paths.ConfigPath = Path.Combine(data, "config");
            SaveSystem.DataRoot = data;
            Directory.CreateDirectory(PresetFiles.PresetsDir);
            // Each file's text is its own name, so ReadWorldPreset below returns the name of the
            // preset that was copied.
            foreach (var f in new[] { "b.yml", "A.yaml", "c.txt", "d.yaml.bak" }) File.WriteAllText(Path.Combine(PresetFiles.PresetsDir, f), f);
            // Only .yaml and .yml files are listed. c.txt and d.yaml.bak are left out, and
            // "A.yaml" sorts before "b.yml".
            Assert.Equal(new List<string> { "A.yaml", "b.yml" }, PresetFiles.List());
            // A name without an extension finds b.yml, and a full file name is also accepted.
            Assert.Equal(Path.Combine(PresetFiles.PresetsDir, "b.yml"), PresetFiles.Find("b"));
            Assert.Equal(Path.Combine(PresetFiles.PresetsDir, "A.yaml"), PresetFiles.Find("A.yaml"));
            // c.txt has no preset extension, so "c" finds nothing.
            Assert.Null(PresetFiles.Find("c"));
            Assert.Null(PresetFiles.Find(" "));

            var world = new World("w", "s");
            // With no copy yet the result is null, but path is still set to where the world's copy
            // would go.
            Assert.Null(PresetFiles.ReadWorldPreset(world, out string path));
            PresetFiles.AssignToWorld(world, Path.Combine(PresetFiles.PresetsDir, "A.yaml"));
            Assert.Equal(Path.Combine(data, "worlds_local", "w.cbg.yaml"), path);
            Assert.Equal("A.yaml", PresetFiles.ReadWorldPreset(world, out _));
            // A cloud world without its own copy falls back to the local one; its own copy wins.
            var cloud = new World("w", "s") { m_fileSource = FileHelpers.FileSource.Cloud };
            Assert.Equal("A.yaml", PresetFiles.ReadWorldPreset(cloud, out path));
            Assert.Equal(Path.Combine(data, "worlds_local", "w.cbg.yaml"), path);
            // Assigning to the cloud world writes its own copy, and that copy now wins over the
            // local "A.yaml".
            PresetFiles.AssignToWorld(cloud, Path.Combine(PresetFiles.PresetsDir, "b.yml"));
            Assert.Equal("b.yml", PresetFiles.ReadWorldPreset(cloud, out _));
            var renamed = new World("w", "s") { m_worldName = "other" };
            // The copy is named after m_worldName ("other"), not the first constructor argument.
            PresetFiles.AssignToWorld(renamed, Path.Combine(PresetFiles.PresetsDir, "b.yml"));
            Assert.True(File.Exists(Path.Combine(data, "worlds_local", "other.cbg.yaml")));
            // Assigning null removes the world's copy, so reading it gives null again.
            PresetFiles.AssignToWorld(world, null);
            Assert.Null(PresetFiles.ReadWorldPreset(world, out _));
        }

        [Fact]
        public void GuaranteedLocationsSplitOnCommasAndSemicolons()
        {
            // Before this test binds its own config file, the list already holds Hildir_cave.
            Assert.Contains("Hildir_cave", PluginConfig.GuaranteedLocations());
            var config = new ConfigFile(Path.Combine(HostRun.NewDataFolder(), "test.cfg"));
            PluginConfig.Bind(config);
            // Binding the same section and key returns the entry PluginConfig.Bind already made,
            // so setting Value here changes what GuaranteedLocations reads.
            var entry = config.Bind("Locations", "Guaranteed", "", "");
            // Items are split on ',' and ';', trimmed, and dropped when empty, so this string
            // gives A, B and C.
            entry.Value = "A, ;B ,, C";
            Assert.Equal(new[] { "A", "B", "C" }, PluginConfig.GuaranteedLocations());
            entry.Value = "D";
            Assert.Equal(new[] { "D" }, PluginConfig.GuaranteedLocations());
        }

        /// <summary>
        /// The IL of this method holds the float literals 10500, 10000 and 3, and no 12000. The
        /// transpiler below runs on it.
        /// </summary>
        private static float Literals(float x) => x > 10500f ? 10000f : x * 3f;

        [Fact]
        public void TheSwapTranspilerReplacesCountsAndReportsLiterals()
        {
            var patches = typeof(WorldGenPatches);
            var swapType = patches.GetNestedType("Swap", BindingFlags.NonPublic);
            // The nested Swap type is private, so each swap is built by reflection from a literal,
            // a getter name (or null) and a label that shows up in reports.
            object Swap(double value, string getter) => Activator.CreateInstance(swapType, value, getter, "test");
            var swaps = Array.CreateInstance(swapType, 3);
            // 10500 with getter WaterEdge should become a call to WorldConstants.WaterEdgeF.
            swaps.SetValue(Swap(10500, "WaterEdge"), 0);
            // 10000 with a null getter has no replacement, so the literal must stay as it is.
            swaps.SetValue(Swap(10000, null), 1);
            // 12000 does not occur in Literals, so it should be counted and reported as missing.
            swaps.SetValue(Swap(12000, "PoleRadius"), 2);
            var method = typeof(GameRuleTests).GetMethod(nameof(Literals), BindingFlags.NonPublic | BindingFlags.Static);
            // Registers Literals with its swaps, so that SwapTranspiler finds them when it is
            // handed this method.
            patches.GetMethod("Add", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { method, false, swaps });
            var missing = patches.GetField("s_missing", BindingFlags.NonPublic | BindingFlags.Static);
            // s_missing is static and keeps counting across tests, so only its rise from this
            // snapshot is checked.
            int before = (int)missing.GetValue(null);
            var output = new StringWriter();
            var console = System.Console.Out;
            // The missing-literal report is read back from the redirected console output, so
            // Console.Out is swapped before the transpiler runs.
            System.Console.SetOut(output);
            List<CodeInstruction> result;
            try
            {
                Log.Init(new BepInEx.Logging.ManualLogSource("test"));
                // The transpiler is called by reflection on the method's original IL, as Harmony
                // would call it.
                result = ((IEnumerable<CodeInstruction>)patches.GetMethod("SwapTranspiler", BindingFlags.NonPublic | BindingFlags.Static)
                    .Invoke(null, new object[] { PatchProcessor.GetOriginalInstructions(method), method })).ToList();
            }
            finally
            {
                // The log and the console are restored even if the call throws, so later tests do
                // not write into this StringWriter.
                Log.Init(null);
                System.Console.SetOut(console);
            }
            Assert.Contains(result, ci => ci.opcode == OpCodes.Call && ci.operand is MethodInfo m && m.Name == "WaterEdgeF");
            Assert.Contains(result, ci => ci.opcode == OpCodes.Ldc_R4 && (float)ci.operand == 10000f);
            Assert.DoesNotContain(result, ci => ci.opcode == OpCodes.Ldc_R4 && (float)ci.operand == 10500f);
            // Exactly one missing literal (12000) was counted.
            Assert.Equal(before + 1, (int)missing.GetValue(null));
            Assert.Contains("GameRuleTests.Literals has no literal 12000 (test)", output.ToString());
        }

        [Fact]
        public void EveryPresetChangeTakesTheWaterTintBackToTheOriginalColours()
        {
            Color surface = new Color(0.2f, 0.4f, 0.6f), ashlands = new Color(0.6f, 0.3f, 0.2f);
            // A water volume whose surface material holds the two original colours, registered in
            // WaterVolume.Instances and handed to WaterTint.Init.
            var volume = new GameObject("water").AddComponent<WaterVolume>();
            volume.m_waterSurface = volume.gameObject.AddComponent<MeshRenderer>();
            var mat = volume.m_waterSurface.sharedMaterial = new Material();
            mat.SetColor("_SurfaceColor", surface);
            mat.SetColor("_AshlandsSurfaceColor", ashlands);
            WaterVolume.Instances.Add(volume);
            MapAndWaterPatches.WaterTint.Init(mat);
            WorldGenerator.Initialize(new World("tint", "tint"));
            // WaterTint.Update reads the local player's position, so a player must exist.
            Player.m_localPlayer = new GameObject("player").AddComponent<Player>();
            // A preset comes in, and the player stands at z for a second (the game's own Ashlands lie south).
            void Play(Shape shape, float z)
            {
                ActiveWorld.SetGlobal(shape);
                MapAndWaterPatches.RefreshWaterEdge();
                Player.m_localPlayer.transform.position = new Vector3(0f, 0f, z);
                MapAndWaterPatches.WaterTint.Update(1f);
            }
            try
            {
                // Standing far south under a scaled preset changes the surface colour.
                Play(CoreRuleTests.Round(), -9000f);
                Assert.NotEqual(surface, mat.GetColor("_SurfaceColor"));
                // Back at the centre, one second of Update returns the surface to its original
                // colour.
                Play(CoreRuleTests.Round(), 0f);
                Assert.Equal(surface, mat.GetColor("_SurfaceColor"));
                // A preset whose poles keep their vanilla size does not tint: both originals come back.
                Play(CoreRuleTests.Round(), -9000f);
                // Turning off scaleWithWorld in the round preset keeps vanilla-size poles. After
                // the earlier tinted step, both originals must come back at the same south spot.
                Play(new Shape(CoreRuleTests.Parse(PresetTexts.RoundPreset.Replace("scaleWithWorld: true", "scaleWithWorld: false")), 7), -9000f);
                Assert.Equal((surface, ashlands), (mat.GetColor("_SurfaceColor"), mat.GetColor("_AshlandsSurfaceColor")));
            }
            finally
            {
                // Resets the statics set above, so later tests see no shape, no volume and no
                // player.
                ActiveWorld.SetGlobal(null);
                WaterVolume.Instances.Remove(volume);
                Player.m_localPlayer = null;
                WorldGenerator.Deitialize();
            }
        }
    }
}
