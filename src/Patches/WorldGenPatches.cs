/*
 * Lets a world be generated from its preset instead of vanilla rules, by hooking the game's world
 * generator with Harmony. Apply records which literal constants to look for in each vanilla
 * method, then patches every one of those methods with a single transpiler that turns matching
 * float or double loads into calls to WorldConstants getters. It also adds prefixes and postfixes
 * that reshape base and biome heights, choose biomes from rings and return empty river lists.
 * Everything reads ActiveWorld: the Initialize prefix picks a shape from the world's preset file,
 * the postfix may swap in a Worldhalla shape and runs a swamp flooding check, and Deitialize
 * clears it. Shape preparation samples heights with the postfixes switched off through
 * thread-static flags, so the postfixes never read their own output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using ConfigurableBiomeGeneration.Core;
using ConfigurableBiomeGeneration.Game;
using HarmonyLib;
using UnityEngine;

namespace ConfigurableBiomeGeneration.Patches
{
    /// <summary>
    /// World generation patches. Once a preset is active (on a ".cbg.yaml" world or a
    /// Worldhalla world of this generator):
    ///  - a transpiler swaps each hardcoded world constant in vanilla methods for the active
    ///    world's value (radius, water edge, edge push-back, pole circles, Ashlands rim...),
    ///  - postfixes reshape base and biome heights with the preset (terrain mix, biome offsets, carving),
    ///  - GetBiome follows the preset's rings,
    ///  - vanilla overland rivers are disabled; vanilla streams follow the preset's setting.
    /// </summary>
    internal static class WorldGenPatches
    {
        /// <summary>Patches whose constants couldn't be found in the game code (to report once).</summary>
        private static int s_missing;

        /// <summary>
        /// Targets for ldsfld operands in SwapTranspiler; only methods registered with ashFields
        /// true have their reads of these two static fields redirected to WorldConstants.
        /// </summary>
        private static readonly FieldInfo AshYOffsetField = AccessTools.Field(typeof(WorldGenerator), "ashlandsYOffset");
        private static readonly FieldInfo AshMinDistanceField = AccessTools.Field(typeof(WorldGenerator), "ashlandsMinDistance");

        /// <summary>Swaps to apply per patched vanilla method.</summary>
        private static readonly Dictionary<MethodBase, Swap[]> Table = new Dictionary<MethodBase, Swap[]>();
        /// <summary>Whether a patched vanilla method's Ashlands field reads are swapped too.</summary>
        private static readonly Dictionary<MethodBase, bool> UsesAshFields = new Dictionary<MethodBase, bool>();
        /// <summary>One line per transpiled method, logged once all patches are applied.</summary>
        private static readonly List<string> Report = new List<string>();

        /// <summary>
        /// Fills Table and UsesAshFields before patching anything, because SwapTranspiler runs
        /// during harmony.Patch and looks its swaps up in those tables.
        /// </summary>
        public static void Apply(Harmony harmony)
        {
            var wg = typeof(WorldGenerator);

            // --- Constants per vanilla method: (literalValue, getter, description) ---
            // Literal VALUES are matched: every occurrence is replaced by a call to the getter
            // (suffix F for float, D for double) and counted for the report.
            var radius = new Swap(10000, "Radius", "world radius");
            // Matching is by exact value, so a -10000 literal is not caught by the 10000 entry and
            // needs its own Swap.
            var negRadius = new Swap(-10000, "NegRadius", "-world radius");
            var waterEdge = new Swap(10500, "WaterEdge", "water edge");
            var pushStart = new Swap(10420, "PushStart", "edge push-back start");
            var edgeDrop = new Swap(10490, "EdgeDrop", "edge drop");
            var edge100 = new Swap(10100, "Edge100", "edge+100");
            var edge150 = new Swap(10150, "Edge150", "edge+150");
            var fade600 = new Swap(600, "EdgeFade600", "Ashlands edge fade");
            // Stored as a double; the transpiler appends D or F to the getter name depending on
            // whether the literal was loaded as double or float.
            var waterEdgeSqr = new Swap(10500.0 * 10500.0, "WaterEdgeSqr", "water edge^2");
            var poleRadius = new Swap(12000, "PoleRadius", "pole circle radius");
            var poleOffset = new Swap(4000, "PoleOffset", "pole circle offset");
            var wobble = new Swap(100, "PoleWobble", "pole border wobble");
            var poleGap = new Swap(400, "PoleGap", "pole sea gap");
            var gradient = new Swap(300, "PoleGradient", "Ashlands ocean gradient");
            var waveFade = new Swap(200, "PoleWaveFade", "Deep North wave fade");
            var ridge = new Swap(1000, "AshlandsRidge", "Ashlands rim ridge width");
            var xFade = new Swap(7500, "AshlandsXFade", "Ashlands ridge x fade");

            // Swaps with a null getter are only counted: the instruction stays as it is, but a
            // missing literal still produces a warning.
            Add(AccessTools.Method(wg, nameof(WorldGenerator.GetBaseHeight)), false,
                // Not swapped (only checked): BaseHeightPostfix reshapes the result with the preset.
                new Swap(10000, null, "vanilla edge (kept, postfix handles)"),
                new Swap(10500, null, "vanilla water edge (kept, postfix handles)"),
                new Swap(10490, null, "vanilla edge drop (kept, postfix handles)"));
            // GetBiomeHeight is listed here for its literal and is also given BiomeHeightPostfix
            // further down; the two patches are independent.
            Add(AccessTools.Method(wg, nameof(WorldGenerator.GetBiomeHeight)), false, waterEdge);
            Add(AccessTools.Method(wg, nameof(WorldGenerator.GetEdgeHeight)), false, edgeDrop, waterEdge, radius, edge100);
            Add(AccessTools.Method(wg, nameof(WorldGenerator.FindLakes)), false, negRadius, radius);
            Add(AccessTools.Method(wg, nameof(WorldGenerator.FindStreamStartPoint)), false, negRadius, radius);
            // River lengths are only checked; PlaceRivers itself is replaced by a prefix below.
            Add(AccessTools.Method(wg, nameof(WorldGenerator.PlaceRivers)), false,
                new Swap(2000, null, "river length (kept)"),
                new Swap(5000, null, "long river length (kept)"));
            // The Ashlands methods also read ashlandsYOffset/ashlandsMinDistance, swapped for scaled values.
            Add(AccessTools.Method(wg, "GetAshlandsHeight"), true, wobble, ridge, xFade, edge150, fade600);
            Add(AccessTools.Method(wg, "IsAshlands"), true, wobble);
            Add(AccessTools.Method(wg, "GetAshlandsOceanGradient", new[] { typeof(float), typeof(float) }), true, wobble, gradient);
            Add(AccessTools.Method(wg, "CreateAshlandsGap"), true, wobble, poleGap);
            Add(AccessTools.Method(wg, nameof(WorldGenerator.IsDeepnorth)), false, wobble, poleOffset, poleRadius);
            Add(AccessTools.Method(wg, nameof(WorldGenerator.CreateDeepNorthGap)), false, wobble, poleOffset, poleRadius, poleGap);
            Add(AccessTools.Method(wg, nameof(WorldGenerator.DeepNorthWaveFade)), false, wobble, poleOffset, poleRadius, waveFade);

            Add(AccessTools.Method(typeof(AltBiomeWorldData), "GenerateBiomePoints"), false, waterEdgeSqr);
            Add(AccessTools.Method(typeof(ZoneSystem), nameof(ZoneSystem.GetRandomZone)), false, radius);
            // If this overload is not found, Add receives null and counts the whole entry as
            // missing.
            var zoneGenerator = AccessTools.Method(typeof(ZoneSystem), nameof(ZoneSystem.GenerateLocationsTimeSliced),
                new[] { typeof(ZoneSystem.ZoneLocation), typeof(Stopwatch), typeof(ZPackage) });
            // The coroutine body (ZoneLocation overload) is a C# iterator: patch its MoveNext.
            Add(zoneGenerator == null ? null : AccessTools.EnumeratorMoveNext(zoneGenerator), false, radius);
            Add(AccessTools.Method(typeof(Player), "EdgeOfWorldKill"), false, pushStart, waterEdge);
            Add(AccessTools.Method(typeof(Ship), "ApplyEdgeForce"), false, pushStart, waterEdge);
            Add(AccessTools.Method(typeof(EnvMan), nameof(EnvMan.UpdateWind)), false, waterEdge);
            Add(AccessTools.Method(typeof(WaterVolume), nameof(WaterVolume.GetWaterSurface)), false, waterEdge);

            // One transpiler serves every method; it finds its own swap list through Harmony's
            // __originalMethod argument.
            var swapTranspiler = new HarmonyMethod(AccessTools.Method(typeof(WorldGenPatches), nameof(SwapTranspiler)));
            // Iterates over a copy of the keys so the loop never depends on the dictionary while
            // patching runs.
            foreach (var method in Table.Keys.ToList())
            {
                harmony.Patch(method, transpiler: swapTranspiler);
            }

            // Centre flattening swaps the generator's field READ of the "stay flat this far
            // from world centre" distance for the preset's setting.
            {
                // GetBaseHeight gets a second transpiler here on top of the swap transpiler above,
                // and both edit the same method.
                MethodInfo baseHeight = AccessTools.Method(wg, nameof(WorldGenerator.GetBaseHeight));
                // The delegate calls the patched method, so calls made through s_baseHeight run
                // BaseHeightPostfix unless SkipShape is set.
                s_baseHeight = AccessTools.MethodDelegate<BaseHeightFn>(baseHeight, null, true);
                harmony.Patch(baseHeight,
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(WorldGenPatches), nameof(BaseHeightPostfix))),
                    transpiler: new HarmonyMethod(AccessTools.Method(typeof(WorldGenPatches), nameof(CentreFlattenTranspiler))));
            }

            // The rest of the world geography, in one listed place: biome heights, overland
            // rivers/streams, GetBiome's ring layout, and Initialize/Deitialize wrapping
            // all of this (plus the Worldhalla handoff).
            harmony.Patch(AccessTools.Method(wg, nameof(WorldGenerator.GetBiomeHeight)),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(WorldGenPatches), nameof(BiomeHeightPostfix))));
            // A prefix that returns false skips the vanilla body and hands back whatever it put
            // into __result.
            harmony.Patch(AccessTools.Method(wg, nameof(WorldGenerator.PlaceRivers)),
                prefix: new HarmonyMethod(AccessTools.Method(typeof(WorldGenPatches), nameof(PlaceRiversPrefix))));
            harmony.Patch(AccessTools.Method(wg, nameof(WorldGenerator.PlaceStreams)),
                prefix: new HarmonyMethod(AccessTools.Method(typeof(WorldGenPatches), nameof(PlaceStreamsPrefix))));
            // Only the four-argument overload is hooked; GetBiomePrefix mirrors those parameters.
            harmony.Patch(AccessTools.Method(wg, nameof(WorldGenerator.GetBiome),
                    new[] { typeof(float), typeof(float), typeof(float), typeof(bool) }),
                prefix: new HarmonyMethod(AccessTools.Method(typeof(WorldGenPatches), nameof(GetBiomePrefix))));
            // Prefix and postfix bracket vanilla Initialize: the shape from the file is active
            // while Initialize runs, and the postfix can still replace it with a Worldhalla shape.
            harmony.Patch(AccessTools.Method(wg, nameof(WorldGenerator.Initialize)),
                prefix: new HarmonyMethod(AccessTools.Method(typeof(WorldGenPatches), nameof(InitializePrefix))),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(WorldGenPatches), nameof(InitializePostfix))));
            harmony.Patch(AccessTools.Method(wg, nameof(WorldGenerator.Deitialize)),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(WorldGenPatches), nameof(DeinitializePostfix))));

            // Report is complete at this point, because every transpiler has already run during
            // the harmony.Patch calls above.
            Log.Info("World-gen transpilers (literal -> replacement x count):\n  " + string.Join("\n  ", Report));
            if (s_missing > 0)
                Log.Warning($"{s_missing} expected vanilla constant(s) were not found (see the warnings above): " +
                    "the game code changed, those spots keep vanilla values.");
        }

        /// <summary>
        /// A method that is not found counts as one missing entry, however many swaps it lists.
        /// Registering the same method again overwrites its earlier swaps.
        /// </summary>
        private static void Add(MethodBase method, bool ashFields, params Swap[] swaps)
        {
            if (method == null)
            {
                s_missing++;
                Log.Warning("World-gen patch: a vanilla method was not found (game version changed?) - " +
                    string.Join(", ", swaps.Select(s => s.Meaning)));
                return;
            }
            Table[method] = swaps;
            UsesAshFields[method] = ashFields;
        }

        private static string Name(MethodBase m) => (m.DeclaringType?.Name) + "." + m.Name;

        /// <summary>Replaces each hardcoded world constant in a vanilla method with the active world's value.</summary>
        private static IEnumerable<CodeInstruction> SwapTranspiler(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            // A method without a table entry gets an empty swap list, so nothing is replaced but a
            // report line is still written.
            var swaps = Table.TryGetValue(__originalMethod, out var s) ? s : new Swap[0];
            var usesAshFields = UsesAshFields.TryGetValue(__originalMethod, out var a) && a;
            var counts = new Dictionary<Swap, int>();
            int ashSwapped = 0;
            var list = instructions.ToList();

            foreach (var ci in list)
            {
                Swap hit = null;
                bool isDouble = false;
                // The Swap value is rounded to float before comparing. The first matching Swap in
                // the list wins, so a duplicate value in one list would only ever count the first.
                if (ci.opcode == OpCodes.Ldc_R4 && ci.operand is float f)
                    hit = swaps.FirstOrDefault(x => (float)x.Value == f);
                else if (ci.opcode == OpCodes.Ldc_R8 && ci.operand is double d)
                {
                    hit = swaps.FirstOrDefault(x => x.Value == d);
                    isDouble = true;
                }
                else if (usesAshFields && ci.opcode == OpCodes.Ldsfld && ci.operand is FieldInfo field &&
                         (field == AshYOffsetField || field == AshMinDistanceField))
                {
                    // The instruction is edited in place, so its labels and exception blocks stay
                    // attached. A static load becomes a parameterless static call, which pushes
                    // one value as before.
                    ci.opcode = OpCodes.Call;
                    ci.operand = AccessTools.Method(typeof(WorldConstants),
                        field == AshYOffsetField ? nameof(WorldConstants.AshlandsYOffsetF) : nameof(WorldConstants.AshlandsMinDistanceF));
                    ashSwapped++;
                    continue;
                }

                // Entries with a null getter are still counted, which lets the report and the
                // missing-literal warnings cover checked-only constants.
                if (hit == null) continue;
                counts[hit] = counts.TryGetValue(hit, out var c) ? c + 1 : 1;
                if (hit.Getter != null)
                {
                    ci.opcode = OpCodes.Call;
                    // Float literals call the F getter and double literals the D getter, so the
                    // value on the stack keeps its type.
                    ci.operand = AccessTools.Method(typeof(WorldConstants), hit.Getter + (isDouble ? "D" : "F"));
                }
            }

            // Builds entries such as "10500 -> WaterEdge x2" for replaced literals, or "10000
            // checked x1" for counted-only ones.
            var report = swaps.Select(x => $"{x.Value:0} {(x.Getter == null ? "checked" : "-> " + x.Getter)} x{(counts.TryGetValue(x, out var c) ? c : 0)}").ToList();
            if (usesAshFields) report.Add($"ashlandsYOffset/ashlandsMinDistance -> scaled x{ashSwapped}");
            // Report is shared by every transpiler run, so additions are serialised with a lock.
            lock (Report) Report.Add($"{Name(__originalMethod)}: {string.Join(", ", report)}");

            // Each swap that matched no instruction adds one to s_missing and logs a warning
            // naming the method and the literal.
            foreach (var missing in swaps.Where(x => !counts.ContainsKey(x)))
            {
                s_missing++;
                Log.Warning($"World-gen patch: {Name(__originalMethod)} has no literal {missing.Value:0} ({missing.Meaning}) in this game version; " +
                    "that spot keeps its vanilla behaviour.");
            }
            if (usesAshFields && ashSwapped == 0)
            {
                s_missing++;
                Log.Warning($"World-gen patch: {Name(__originalMethod)} doesn't read ashlandsYOffset/ashlandsMinDistance in this game version.");
            }

            // Returns the same instructions, edited in place.
            return list;
        }

        // --- Centre flattening ---

        /// <summary>m_minMountainDistance read by vanilla GetBaseHeight: the "stay this flat near world centre" distance.</summary>
        private static readonly FieldInfo MinMountainDistanceField = AccessTools.Field(typeof(WorldGenerator), "m_minMountainDistance");

        /// <summary>
        /// <b>GetBaseHeight</b> centre-flattening substitute: vanilla's m_minMountainDistance,
        /// or 0 when the active preset turns centre flattening off.
        /// </summary>
        public static float CentreFlattenDistanceFast(WorldGenerator wg)
        {
            // With no preset shape the vanilla distance is kept. Only a preset with FlattenCentre
            // false gives 0, which removes the flat zone around the centre.
            var shape = ActiveWorld.TerrainShape;
            if (shape != null && !shape.FlattenCentre) return 0f;
            return MinMountainDistanceRef(wg);
        }

        /// <summary>
        /// Field reference used to read the instance field that the transpiler no longer loads
        /// directly.
        /// </summary>
        private static readonly AccessTools.FieldRef<WorldGenerator, float> MinMountainDistanceRef =
            AccessTools.FieldRefAccess<WorldGenerator, float>("m_minMountainDistance");

        /// <summary>
        /// The ldfld it replaces consumed the WorldGenerator on the stack, and the static call
        /// takes that same object as its only argument, so the stack stays balanced. Being an
        /// iterator, it logs once Harmony has read every instruction.
        /// </summary>
        private static IEnumerable<CodeInstruction> CentreFlattenTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo getter = AccessTools.Method(typeof(WorldGenPatches), nameof(CentreFlattenDistanceFast));
            int swapped = 0;
            foreach (var ci in instructions)
            {
                if (ci.opcode == OpCodes.Ldfld && ci.operand is FieldInfo f && f == MinMountainDistanceField)
                {
                    ci.opcode = OpCodes.Call;
                    ci.operand = getter;
                    swapped++;
                }
                yield return ci;
            }
            if (swapped == 0)
                Log.Warning("GetBaseHeight: m_minMountainDistance read not found; flattenCentre has no effect (the centre stays flattened).");
            else
                Log.Info($"GetBaseHeight: centre flattening (m_minMountainDistance) follows flattenCentre ({swapped} reads swapped)");
        }

        // --- Scene builder ---

        /// <summary>Signature of vanilla GetBaseHeight (its shape postfix is skipped through SkipShape).</summary>
        private delegate float BaseHeightFn(WorldGenerator wg, float wx, float wy, bool menuTerrain);
        /// <summary>
        /// Set in Apply. Calls through it go to the patched GetBaseHeight with menuTerrain passed
        /// explicitly.
        /// </summary>
        private static BaseHeightFn s_baseHeight;

        /// <summary>
        /// These flags are thread-static, so one thread's preparation or blending never changes how
        /// heights come out on another thread. Each thread starts with false and null.
        /// </summary>
        [ThreadStatic] internal static bool SkipShape;
        [ThreadStatic] internal static bool SkipCarve;
        /// <summary>
        /// True while BiomeHeightPostfix is blending; nested GetBiomeHeight calls then return only
        /// the offset height, with no further blending or carving.
        /// </summary>
        [ThreadStatic] private static bool t_blending;
        [ThreadStatic] private static BiomeId[] t_mixBiomes;
        [ThreadStatic] private static float[] t_mixWeights;

        /// <summary>GetBaseHeight at a world XZ (not the menu terrain).</summary>
        public static float BaseHeight(WorldGenerator wg, float wx, float wy) => s_baseHeight(wg, wx, wy, false);

        /// <summary>
        /// Prepares the shape once before it is used: it samples base heights without the
        /// shape postfix (SkipShape) and biome heights without carving (SkipCarve).
        /// </summary>
        internal static void EnsurePrepared(WorldGenerator wg, Shape shape)
        {
            // The shape is prepared only once. The PreparingOnThisThread check stops a height call
            // made during Prepare on the same thread from starting preparation again.
            if (shape.Prepared || shape.PreparingOnThisThread) return;
            var stopwatch = Stopwatch.StartNew();
            shape.Prepare(
                (x, z) =>
                {
                    // The earlier flag value is saved and restored, so nested use keeps the
                    // caller's state even if sampling throws.
                    bool before = SkipShape;
                    SkipShape = true;
                    try { return s_baseHeight(wg, x, z, false); }
                    finally { SkipShape = before; }
                },
                (biome, x, z) =>
                {
                    bool before = SkipCarve;
                    SkipCarve = true;
                    // SkipCarve makes BiomeHeightPostfix return the vanilla biome height, so
                    // preparation sees heights without offsets, blending or carving.
                    try { return wg.GetBiomeHeight((Heightmap.Biome)biome, x, z, out _, false, true); }
                    finally { SkipCarve = before; }
                });
            // Only the global shape is logged, or any shape when no global is set, so other shapes
            // prepare without logging.
            if (ReferenceEquals(shape, ActiveWorld.Global) || ActiveWorld.Global == null)
                Log.Info(PrepareSummary(shape) + $" ({stopwatch.ElapsedMilliseconds} ms)");
        }

        /// <summary>One-line log summary of a prepared preset.</summary>
        internal static string PrepareSummary(Shape shape)
        {
            var w = shape.Water;
            // Rivers marked Main are counted as mains and all other rivers as tributaries. The
            // centre lake is left out of the pond count and mentioned separately.
            int mains = w == null ? 0 : w.Rivers.Count(r => r.Main), tribs = (w?.Rivers.Count ?? 0) - mains;
            int ponds = w == null ? 0 : w.Ponds.Count(p => !p.CentreLake);
            return $"Preset '{shape.Preset.Name}' prepared for seed {shape.Seed}: mountain threshold {shape.MountainThreshold:0.###} " +
                $"(target {shape.MountainCoverage:P0} of the land, sample {shape.MountainCoverageReached:P1}); " +
                $"biome offsets: {(shape.CalibratedOffsets.Length == 0 ? "fixed" : shape.CalibratedOffsets)}; " +
                $"rivers {mains} main + {tribs} tributaries, " +
                $"{ponds} ponds{(w != null && w.Ponds.Any(p => p.CentreLake) ? " + centre lake" : "")}; " +
                $"vanilla streams {(shape.VanillaStreams ? "on" : "off")}, vanilla rivers off";
        }

        // --- Postfixes ---

        private static void BaseHeightPostfix(WorldGenerator __instance, float wx, float wy, bool menuTerrain, ref float __result)
        {
            // Menu terrain and preparation sampling keep the vanilla base height.
            if (menuTerrain || SkipShape) return;
            var shape = ActiveWorld.TerrainShape;
            if (shape == null) return;
            EnsurePrepared(__instance, shape);
            // Only points beyond the inner land (with slack) can be Ashlands or Deep North.
            float limit = shape.L - shape.Coast - shape.Amplitude - 50f;
            bool ashOrDeep = (limit < 0f || (wx * wx + wy * wy) > limit * limit) &&
                (WorldGenerator.IsAshlands(wx, wy) || WorldGenerator.IsDeepnorth(wx, wy));
            __result = shape.ShapeBaseHeight(__result, wx, wy, ashOrDeep);
        }

        private static void BiomeHeightPostfix(WorldGenerator __instance, Heightmap.Biome biome, float wx, float wy, ref float __result)
        {
            // The inner GetBiomeHeight call (from shape preparation) must stay uncarved.
            if (SkipCarve) return;
            var shape = ActiveWorld.TerrainShape;
            if (shape == null || __instance.m_world == null || __instance.m_world.m_menu) return;
            EnsurePrepared(__instance, shape);
            // Points beyond radius W keep the vanilla biome height.
            if (wx * wx + wy * wy > shape.W * shape.W) return;
            float height = __result + shape.BiomeOffset((BiomeId)biome);
            if (biome == Heightmap.Biome.Swamp)
                height = Shape.SwampBand(height);
            // Inner calls made while blending return the offset height only.
            if (t_blending)
            {
                __result = height;
                return;
            }
            float blended = height;
            // Only land-family biomes blend with the terrain mix.
            if (Shape.IsLandFamily((BiomeId)biome))
            {
                // Per-thread buffers of eight entries are reused; TerrainMix fills the first n of
                // them and returns n.
                var biomes = t_mixBiomes ?? (t_mixBiomes = new BiomeId[8]);
                var weights = t_mixWeights ?? (t_mixWeights = new float[8]);
                int n = shape.TerrainMix(wx, wy,
                    s_baseHeight(__instance, wx, wy, false), biomes, weights);
                if (n > 0)
                {
                    t_blending = true;
                    try
                    {
                        blended = 0f;
                        for (int i = 0; i < n; i++)
                        {
                            // The biome being asked for reuses its own offset height, and other
                            // biomes re-enter this postfix in blending mode. For example, weights
                            // 0.7 and 0.3 on heights 40 and 20 blend to 34.
                            float h = (int)biomes[i] == (int)biome
                                ? height
                                : __instance.GetBiomeHeight((Heightmap.Biome)biomes[i], wx, wy, out _, false, true);
                            blended += weights[i] * h;
                        }
                    }
                    finally { t_blending = false; }
                }
            }
            // Carving is applied last.
            __result = shape.CarveHeight(blended, wx, wy);
        }

        // --- Replaced generators ---

        private static bool PlaceRiversPrefix(ref List<WorldGenerator.River> __result)
        {
            // Returning true runs vanilla PlaceRivers on worlds without a preset.
            if (ActiveWorld.TerrainShape == null) return true;
            __result = new List<WorldGenerator.River>();
            return false; // vanilla rivers are off on preset worlds
        }

        private static bool PlaceStreamsPrefix(ref List<WorldGenerator.River> __result)
        {
            var shape = ActiveWorld.TerrainShape;
            if (shape == null || shape.VanillaStreams) return true; // the preset keeps vanilla streams
            __result = new List<WorldGenerator.River>();
            return false;
        }

        private static bool GetBiomePrefix(WorldGenerator __instance, float wx, float wy, float oceanLevel, bool waterAlwaysOcean, ref Heightmap.Biome __result)
        {
            var shape = ActiveWorld.TerrainShape;
            if (shape == null || __instance.m_world == null || __instance.m_world.m_menu)
                return true;
            // With waterAlwaysOcean the final height decides Ocean first. Otherwise Ashlands is
            // checked before the base-height ocean test, so low Ashlands ground stays Ashlands,
            // while low ground in the Deep North becomes Ocean.
            if (waterAlwaysOcean && __instance.GetHeight(wx, wy) <= oceanLevel)
            {
                __result = Heightmap.Biome.Ocean;
                return false;
            }
            if (WorldGenerator.IsAshlands(wx, wy))
            {
                __result = Heightmap.Biome.AshLands;
                return false;
            }
            // This goes through the patched GetBaseHeight, so the ocean test and the land biome
            // both use the shaped base height.
            float baseHeight = s_baseHeight(__instance, wx, wy, false);
            if (!waterAlwaysOcean && baseHeight <= oceanLevel)
            {
                __result = Heightmap.Biome.Ocean;
                return false;
            }
            if (WorldGenerator.IsDeepnorth(wx, wy))
            {
                __result = Heightmap.Biome.DeepNorth;
                return false;
            }
            // Every other land point takes its biome from the preset's rings, based on ring
            // distance and base height.
            __result = (Heightmap.Biome)shape.LandBiome(shape.RingDistance(wx, wy), baseHeight);
            return false;
        }

        /// <summary>Sets the world's shape just before terrain code runs for this world (handoff: Worldhalla claim wins over the file).</summary>
        // Never lets a patch failure abort a world's generation (logs a once-per-patch error instead).
        private static void InitializePrefix(World world) =>
            Log.Guard("WorldGenerator.Initialize", () =>
            {
                // The global shape is set before vanilla Initialize runs, so terrain code inside
                // it already sees the preset.
                ActiveWorld.SetGlobal(ChooseShape(world));
                WorldhallaLink.BeginInitialize(world);
            });

        /// <summary>
        /// Preset selection for a server or local world from its ".cbg.yaml".
        /// Worldhalla worlds of another generator are left alone; Worldhalla worlds of this
        /// generator are taken over by the postfix.
        /// </summary>
        private static Shape ChooseShape(World world)
        {
            // Menu worlds and a null world use vanilla generation and leave nothing to send to
            // clients.
            if (world == null || world.m_menu)
            {
                NetworkPatches.ServerPresetText = null; // nothing to hand to clients
                return null;
            }
            // A connected client that is not the server ignores local files and builds its shape
            // from what the server sent.
            if (ZNet.instance != null && !ZNet.instance.IsServer())
                return NetworkPatches.ClientShape(world); // clients take the server's preset
            // The file is read before the ownership check so that a stray preset can be named in
            // the log.
            string presetText = PresetFiles.ReadWorldPreset(world, out string presetPath);
            // Cleared here and set again only once a preset parses, so a failed or foreign world
            // never offers clients an old preset.
            NetworkPatches.ServerPresetText = null;
            // Cooperation with other generators: a Worldhalla world of ANOTHER generator is not
            // ours, whatever files sit around.
            string owner = WorldhallaLink.BoundGeneratorGuid(world);
            // A false result means the world is bound to another generator, and this mod then
            // generates nothing for it.
            if (!ModCompatRules.StandalonePresetApplies(owner, WorldhallaLink.GeneratorGuid))
            {
                Log.Info($"World '{world.m_name}' is a Worldhalla world of generator '{owner}': this mod leaves it alone" +
                    (presetText != null ? $" and ignores the stray {presetPath}." : "."));
                return null;
            }
            if (presetText == null)
            {
                Log.Info($"World '{world.m_name}' has no .cbg.yaml ({presetPath}): vanilla generation.");
                return null;
            }
            var preset = PresetFiles.Parse(presetText, $"World '{world.m_name}' preset {presetPath}");
            // A parse failure returns null, which leaves the world on vanilla generation.
            if (preset == null)
            {
                Log.Error($"World '{world.m_name}' falls back to VANILLA generation because its preset file is broken. Fix {presetPath} before exploring further.");
                return null;
            }
            NetworkPatches.ServerPresetText = presetText; // handed to clients when they connect
            // The shape keeps the world seed, which later seeds the swamp check's sampling.
            var shape = new Shape(preset, world.m_seed, presetText);
            Log.Info($"World '{world.m_name}' (seed {world.m_seedName}) uses preset {shape.Describe()}");
            return shape;
        }

        private static void InitializePostfix(World world)
        {
            Log.Guard("Worldhalla world", () =>
            {
                // Worldhalla handoff: a world of this generator takes the Worldhalla settings.
                // True when a Worldhalla shape for this generator was loaded for this world,
                // together with its host generator.
                if (WorldhallaLink.TakeLoaded(out var worldhallaShape, out var host))
                {
                    if (ActiveWorld.Global != null)
                        Log.Warning($"World '{world?.m_name}' also has a .cbg.yaml; it is a Worldhalla world of this generator, so the Worldhalla settings win and the file is ignored.");
                    NetworkPatches.ServerPresetText = null; // the .cbg.yaml (never existing on a Worldhalla world) must not be sent to clients
                    // The Worldhalla shape replaces the one the prefix picked from the file.
                    ActiveWorld.SetGlobal(worldhallaShape, host, true);
                    Log.Info($"World '{world?.m_name}' (seed {world?.m_seedName}) is a Worldhalla world of Configurable Biome Generation: {worldhallaShape.Describe()}");
                }
            });

            // Read after the handoff, so the swamp check uses whichever shape finally won.
            var shape = ActiveWorld.Global;
            if (shape == null || WorldGenerator.instance == null) return;
            // Log.Guard catches and logs failures, so a failing check never stops the world from
            // loading.
            Log.Guard("Swamp check", () => SwampCheck(WorldGenerator.instance, shape));
        }

        /// <summary>Samples each Swamp ring and logs how much of its marsh lies under water; warns when most of it does.</summary>
        private static void SwampCheck(WorldGenerator wg, Shape shape)
        {
            // Only rings whose biome is Swamp are sampled; other rings are skipped.
            for (int ring = 0; ring < shape.RingCount; ring++)
            {
                if (shape.RingBiome(ring) != BiomeId.Swamp) continue;
                int marsh = 0, flooded = 0;
                float inner = shape.RingInner(ring), outer = shape.RingOuter(ring);
                // Seeded with the world seed plus the ring index, so each ring samples the same
                // points on every run.
                var rng = new System.Random(shape.Seed + ring);
                for (int sample = 0; sample < 1500; sample++)
                {
                    float x, z;
                    if (shape.IsRound)
                    {
                        double angle = rng.NextDouble() * Math.PI * 2.0;
                        // Taking the square root of a uniform value between inner² and outer²
                        // spreads points evenly over the ring's area. For example, with inner
                        // 2000, outer 4000 and a draw of 0.5 the distance is about 3162 m, not
                        // 3000.
                        double distance = Math.Sqrt(inner * inner + rng.NextDouble() * (outer * outer - inner * inner));
                        x = (float)(Math.Cos(angle) * distance);
                        z = (float)(Math.Sin(angle) * distance);
                    }
                    else if (!shape.RandomInBand(rng, inner, outer, out x, out z))
                        break;
                    // This goes through GetBiomePrefix, so sampled points that turn out to be
                    // Ocean, Ashlands or another biome are not counted as marsh.
                    var biome = wg.GetBiome(x, z, 0.02f, false);
                    if (biome != Heightmap.Biome.Swamp) continue;
                    marsh++;
                    // Marsh points whose biome height is below 30 count as flooded.
                    if (wg.GetBiomeHeight(biome, x, z, out _, false, true) < 30f)
                        flooded++;
                }
                // A ring with no marsh samples reports 0%. For example, 900 flooded out of 1200
                // gives 75%, which is above 60 and triggers the warning.
                float percent = marsh == 0 ? 0f : 100f * flooded / marsh;
                string message = $"Swamp ring {inner:0}-{outer:0} m: {percent:0}% of sampled marsh is under water ({flooded}/{marsh} points; " +
                    "vanilla marsh height ignores base height, so it sits around the water line).";
                if (percent > 60f)
                    Log.Warning(message + " The Swamp ring is largely flooded.");
                else
                    Log.Info(message);
            }
        }

        /// <summary>
        /// Clears the shape after the world is torn down, so the menu or the next world starts on
        /// vanilla values.
        /// </summary>
        private static void DeinitializePostfix() => ActiveWorld.SetGlobal(null);

        /// <summary>A vanilla literal, the WorldConstants getter replacing it (null: only checked) and what it means.</summary>
        private sealed class Swap
        {
            /// <summary>
            /// Stored as a double so that both float and double literals can be compared against
            /// it.
            /// </summary>
            public readonly double Value;
            public readonly string Getter;
            public readonly string Meaning;
            /// <summary>
            /// Swap relies on reference equality, and counts are kept per transpiler run, so a Swap
            /// shared by several methods, such as wobble, is counted separately for each method.
            /// </summary>
            public Swap(double value, string getter, string meaning) { Value = value; Getter = getter; Meaning = meaning; }
        }
    }
}
