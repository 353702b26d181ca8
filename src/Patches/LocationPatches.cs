/*
 * Rewrites each location's placement settings before the game generates locations, then adds retry
 * passes after each location's own generation. Adjust runs first: it restores every location from
 * a snapshot taken the first time it is seen, and scales quantities and distance limits through
 * the active shape. ApplyZoneBudgets then caps quantities by biome area, and RangeMeetsRings drops
 * distance bands that no ring can hold. WrapGenerateOne chains relaxed retries behind the game's
 * per-location enumerator, recording placed counts in Records. LocationsGeneratedPostfix logs
 * those records once generation is flagged complete, then clears them.
 */
using ConfigurableBiomeGeneration.Core;
using ConfigurableBiomeGeneration.Game;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using UnityEngine;

namespace ConfigurableBiomeGeneration.Patches
{
    /// <summary>
    /// Location counts and distances are adapted to the active world shape.
    /// Quantities are scaled by the location factor, then capped by how much
    /// land the biome has. Locations that fall short are retried with
    /// relaxed limits.
    /// </summary>
    internal static class LocationPatches
    {
        // The original settings of each location are kept, so every
        // generation pass starts from them again.
        private static readonly Dictionary<ZoneSystem.ZoneLocation, Original> Originals = new Dictionary<ZoneSystem.ZoneLocation, Original>();
        /// <summary>
        /// Per-pass placement results keyed by prefab name. Adjust fills it, Passes updates it, and
        /// the summary postfix empties it. Locations sharing a name share one entry, and the later
        /// one wins.
        /// </summary>
        private static readonly Dictionary<string, Record> Records = new Dictionary<string, Record>();
        private sealed class Original
        {
            /// <summary>
            /// Mirrors every ZoneLocation field that Adjust, Relax or Restore writes, so a snapshot
            /// can put all of them back.
            /// </summary>
            public int Quantity; public float MinDistance, MaxDistance, MinFromCenter,
                MaxFromCenter, MinSimilar, MaxSimilar, MinAltitude, MaxAltitude,
                MinTerrainDelta, MaxTerrainDelta, MinVegetation, MaxVegetation;
            public bool InForest;
        }
        private sealed class Record
        {
            public string Name, Biome, Note = "";
            /// <summary>
            /// Pass1 to Pass3 stay -1 for a pass that never ran, so the summary can tell a skipped
            /// pass from one that placed nothing.
            /// </summary>
            public int Vanilla, Requested, Pass1 = -1, Pass2 = -1, Pass3 = -1;
        }
        /// <summary>
        /// The per-location generator, kept so Passes can call it again through reflection for the
        /// relaxed retries.
        /// </summary>
        private static MethodInfo s_generateOne;
        /// <summary>
        /// Set only while Passes invokes the generator, so the postfix that fires on that inner
        /// call does not wrap the retry again. It is thread-static, so other threads are
        /// unaffected.
        /// </summary>
        [ThreadStatic] private static bool t_retrying;

        public static void Apply(Harmony harmony)
        {
            // The prefix runs Adjust once, before the parameterless overload generates all
            // locations.
            harmony.Patch(AccessTools.Method(typeof(ZoneSystem), "GenerateLocationsTimeSliced", Type.EmptyTypes),
                prefix: new HarmonyMethod(typeof(LocationPatches), nameof(BeforeGenerateLocations)));

            // Retries are done per location: after the normal pass, the same
            // generator runs again with relaxed limits.
            s_generateOne = AccessTools.Method(typeof(ZoneSystem), "GenerateLocationsTimeSliced",
                new[] { typeof(ZoneSystem.ZoneLocation), typeof(Stopwatch), typeof(ZPackage) });
            harmony.Patch(s_generateOne,
                postfix: new HarmonyMethod(typeof(LocationPatches), nameof(WrapGenerateOne)));

            // The placement test measures distance from the centre with the
            // plain radial length; on oval land the ring distance is used instead.
            var moveNext = AccessTools.EnumeratorMoveNext(s_generateOne);
            if (moveNext != null)
                harmony.Patch(moveNext,
                    transpiler: new HarmonyMethod(typeof(LocationPatches), nameof(CentreDistanceTranspiler)));
            else
                Log.Warning("Location placement: could not find the per-location generator body; distance limits use the plain distance from the centre.");

            // Without this setter no summary is ever logged, but adjustment and retries still run.
            var setter = AccessTools.PropertySetter(typeof(ZoneSystem), "LocationsGenerated");
            if (setter != null)
                harmony.Patch(setter, postfix: new HarmonyMethod(typeof(LocationPatches), nameof(LocationsGeneratedPostfix)));
        }

        /// <summary>
        /// Every magnitude and LengthXZ call in the body is redirected, whatever vector it
        /// measures. Each replacement keeps the stack shape of the call it replaces, so no other
        /// instruction needs changing.
        /// </summary>
        private static IEnumerable<CodeInstruction> CentreDistanceTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            var magnitude = AccessTools.PropertyGetter(typeof(Vector3), nameof(Vector3.magnitude));
            var lengthXZ = AccessTools.Method(typeof(Utils), nameof(Utils.LengthXZ), new[] { typeof(Vector3) });
            var byRef = AccessTools.Method(typeof(LocationPatches), nameof(CentreDistanceRef));
            var byValue = AccessTools.Method(typeof(LocationPatches), nameof(CentreDistance));
            int swapped = 0;
            foreach (var ins in instructions)
            {
                // Calling an instance getter on a struct leaves the struct's address on the stack,
                // which is exactly what a static method with a ref parameter takes.
                if (ins.Calls(magnitude))
                {
                    // Vector3.magnitude is called on the address of a Vector3
                    ins.opcode = OpCodes.Call;
                    ins.operand = byRef;
                    swapped++;
                }
                else if (lengthXZ != null && ins.Calls(lengthXZ))
                {
                    // Utils.LengthXZ takes the Vector3 by value
                    ins.operand = byValue;
                    swapped++;
                }
                yield return ins;
            }
            Log.Info($"Location placement: {swapped} centre-distance measurement(s) follow the ring distance on oval land.");
        }

        /// <summary>By-reference overload: the call site holds an address.</summary>
        public static float CentreDistanceRef(ref Vector3 p)
        {
            // With no shape or a round one, it returns the same full 3D magnitude the replaced
            // getter would have returned.
            var shape = ActiveWorld.Global;
            return shape != null && !shape.IsRound
                ? shape.CleanDistance(p.x, p.z) : p.magnitude;
        }

        /// <summary>By-value overload: the call site loaded the point off the stack.</summary>
        public static float CentreDistance(Vector3 p)
        {
            // The fallback is the original LengthXZ call, so round worlds measure exactly as
            // before.
            var shape = ActiveWorld.Global;
            return shape != null && !shape.IsRound
                ? shape.CleanDistance(p.x, p.z) : Utils.LengthXZ(p);
        }

        internal static string SafeName(ZoneSystem.ZoneLocation loc)
        {
            // Any exception while reading the prefab's name falls back to m_prefabName, then
            // m_name, then "?".
            try { return loc.m_prefab.name; } catch { return loc.m_prefabName ?? loc.m_name ?? "?"; }
        }

        /// <summary>
        /// Log.Guard wraps the whole adjustment under the label "Locations.Adjust".
        /// </summary>
        private static void BeforeGenerateLocations(ZoneSystem __instance)
            => Log.Guard("Locations.Adjust", () => Adjust(__instance));

        /// <summary>
        /// Only the first sighting of a location object is stored. Later passes never overwrite it,
        /// so values a previous pass wrote never become the base.
        /// </summary>
        private static Original Remember(ZoneSystem.ZoneLocation loc)
        {
            if (!Originals.TryGetValue(loc, out var o))
                Originals[loc] = o = new Original {
                    Quantity = loc.m_quantity, MinDistance = loc.m_minDistance, MaxDistance = loc.m_maxDistance,
                    MinFromCenter = loc.m_minDistanceFromCenter, MaxFromCenter = loc.m_maxDistanceFromCenter,
                    MinSimilar = loc.m_minDistanceFromSimilar, MaxSimilar = loc.m_maxDistanceFromSimilar,
                    MinAltitude = loc.m_minAltitude, MaxAltitude = loc.m_maxAltitude,
                    MinTerrainDelta = loc.m_minTerrainDelta, MaxTerrainDelta = loc.m_maxTerrainDelta,
                    MinVegetation = loc.m_minimumVegetation, MaxVegetation = loc.m_maximumVegetation,
                    InForest = loc.m_inForest };
            return o;
        }

        /// <summary>
        /// Used with the first-seen snapshot in Adjust and with the per-pass adjusted snapshot in
        /// Passes.
        /// </summary>
        private static void Restore(ZoneSystem.ZoneLocation loc, Original o)
        {
            loc.m_quantity = o.Quantity;
            loc.m_minDistance = o.MinDistance;
            loc.m_maxDistance = o.MaxDistance;
            loc.m_minDistanceFromCenter = o.MinFromCenter;
            loc.m_maxDistanceFromCenter = o.MaxFromCenter;
            loc.m_minDistanceFromSimilar = o.MinSimilar;
            loc.m_maxDistanceFromSimilar = o.MaxSimilar;
            loc.m_minAltitude = o.MinAltitude;
            loc.m_maxAltitude = o.MaxAltitude;
            loc.m_minTerrainDelta = o.MinTerrainDelta;
            loc.m_maxTerrainDelta = o.MaxTerrainDelta;
            loc.m_minimumVegetation = o.MinVegetation;
            loc.m_maximumVegetation = o.MaxVegetation;
            loc.m_inForest = o.InForest;
        }

        /// <summary>
        /// Square metres classified as this biome mask by the world's biome
        /// data, counted in 12 m cells; optionally only above sea level.
        /// </summary>
        private static float BiomeArea(Heightmap.Biome mask, bool aboveSea)
        {
            // With no biome data the area is treated as unlimited, which in ApplyZoneBudgets makes
            // the request fit and leaves quantities uncapped.
            var data = ZNet.World?.m_biomeData;
            if (data == null) return float.MaxValue;
            long cells = 0;
            foreach (var kv in data.Biomes)
            {
                if (kv.Key == Heightmap.Biome.None) continue;
                // A multi-bit mask sums every listed biome it shares a bit with. Points filed
                // under None are never counted.
                if ((mask & kv.Key) == 0) continue;
                cells += aboveSea ? kv.Value.AllPointsAboveSeaLevel.Count : kv.Value.AllPoints.Count;
            }
            // Example: 1,000 points give 1,000 × 144 = 144,000 m².
            return cells * 12f * 12f;
        }

        private static void Adjust(ZoneSystem zs)
        {
            // Records are rebuilt from scratch each generation pass.
            Records.Clear();
            var shape = ActiveWorld.Global;
            var report = new StringBuilder();
            if (shape != null)
                report.Append($"Location adjustments (x{shape.LocationFactor:0.####}, distances {(shape.InvertLocations ? "mirrored" : "scaled")} over {shape.L:0} m, spacing x{shape.R / Shape.VanillaRadius:0.###}; 0 = no limit). name: biome, quantity, distance -> new");
            // Names are matched case-insensitively. The seen set collects the guaranteed names
            // that actually exist among enabled locations, for the warning at the end.
            var guaranteed = new HashSet<string>(PluginConfig.GuaranteedLocations(), StringComparer.OrdinalIgnoreCase);
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // placements active this pass, for the zone budgets
            var active = new List<ZoneSystem.ZoneLocation>();
            // With no shape the factor is 1, and in that case the loop below never uses it anyway.
            var scale = shape == null ? 1f : shape.R / Shape.VanillaRadius;
            foreach (var loc in zs.m_locations)
            {
                if (loc == null) continue;
                var orig = Remember(loc);
                Restore(loc, orig); // this world's original settings, whatever the last pass wrote
                // Disabled and zero-quantity locations keep their original values and get no
                // record. With no shape, every location stays exactly as originally configured.
                if (shape == null || !loc.m_enable || orig.Quantity == 0) continue;

                string name = SafeName(loc);
                if (guaranteed.Contains(name)) seen.Add(name);
                // A location counts as pole only if its mask is non-empty and uses no bits besides
                // AshLands and DeepNorth. For example, DeepNorth alone qualifies, but DeepNorth
                // plus Mountain does not.
                bool pole = loc.m_biome != Heightmap.Biome.None
                    && (loc.m_biome & ~(Heightmap.Biome.AshLands | Heightmap.Biome.DeepNorth)) == 0;
                loc.m_quantity = shape.ScaleQuantity(orig.Quantity);
                // When TransformRange reports failure, both limits become 0, which means no limit.
                // The report line marks this case.
                bool distanceOk = shape.TransformRange(orig.MinDistance, orig.MaxDistance, pole,
                    out float mn, out float mx);
                bool centreOk = shape.TransformRange(orig.MinFromCenter, orig.MaxFromCenter, pole,
                    out float cmn, out float cmx);
                loc.m_minDistance = distanceOk ? mn : 0;
                loc.m_maxDistance = distanceOk ? mx : 0;
                loc.m_minDistanceFromCenter = centreOk ? cmn : 0;
                loc.m_maxDistanceFromCenter = centreOk ? cmx : 0;
                // Only the spacing from similar locations is scaled by the factor computed above.
                // The other distances go through TransformRange.
                loc.m_minDistanceFromSimilar = orig.MinSimilar * scale;
                loc.m_maxDistanceFromSimilar = orig.MaxSimilar * scale;
                active.Add(loc);

                var rec = new Record { Name = name, Biome = loc.m_biome.ToString(), Vanilla = orig.Quantity, Requested = loc.m_quantity };
                Records[name] = rec;
                // a distance band that misses every ring of its biome could
                // never place, so it is dropped up front
                if (!pole && (loc.m_minDistance > 0 || loc.m_maxDistance > 0)
                    && !RangeMeetsRings(shape, loc.m_biome, loc.m_minDistance, loc.m_maxDistance))
                {
                    rec.Note = $"distance [{loc.m_minDistance:0}..{loc.m_maxDistance:0}] misses its rings: dropped";
                    loc.m_minDistance = loc.m_maxDistance = 0;
                }
                // Pole locations start with relaxed limits.
                if (pole) { Relax(loc, orig, 1); rec.Note = "pole: relaxed limits from the start"; }
                report.Append($"\n  {name}: {loc.m_biome}, {orig.Quantity}->{loc.m_quantity}, [{orig.MinDistance:0}..{orig.MaxDistance:0}] -> [{loc.m_minDistance:0}..{loc.m_maxDistance:0}]");
                report.Append(pole ? " pole-scaled" : distanceOk ? "" : " (vanilla range is past 10 km: limits removed)");
                if (orig.MinFromCenter > 0 || orig.MaxFromCenter > 0)
                    report.Append($", from centre [{orig.MinFromCenter:0}..{orig.MaxFromCenter:0}] -> [{loc.m_minDistanceFromCenter:0}..{loc.m_maxDistanceFromCenter:0}]");
                if (orig.MinSimilar > 0) report.Append($", similar {orig.MinSimilar:0} -> {loc.m_minDistanceFromSimilar:0}");
                if (loc.m_centerFirst) report.Append(" (centre-first)");
            }
            // The loop above has already restored original settings, so returning here leaves a
            // vanilla setup and logs nothing.
            if (shape == null) return;

            // Budgets run after the whole loop because they need every active location of a biome
            // before they can share out its room.
            ApplyZoneBudgets(active, guaranteed, report);
            Log.Info(report.Append($"\n  ({active.Count} locations adjusted)").ToString());
            foreach (var name in guaranteed.Where(g => !seen.Contains(g)))
                Log.Warning($"Guaranteed location '{name}' is not among this game's enabled locations (name changed or removed?).");
        }

        /// <summary>
        /// Whether a centre-distance band meets any ring that can hold a
        /// location of this mask (mountains count where the ring allows them).
        /// </summary>
        private static bool RangeMeetsRings(Shape shape, Heightmap.Biome mask, float min, float max)
        {
            // A max of 0 means no upper limit, so any ring beyond min can match.
            float hi = max > 0 ? max : float.MaxValue;
            bool any = false;
            for (int ring = 0; ring < shape.RingCount; ring++)
            {
                var biome = shape.RingBiome(ring);
                // A mountain-bearing mask also fits any ring where the shape allows mountains,
                // even if the ring's own biome differs.
                bool ok = ((int)mask & (int)biome) != 0
                    || (mask & Heightmap.Biome.Mountain) != 0 && shape.MountainsAllowed(ring);
                if (!ok) continue;
                any = true;
                // Each ring is widened by Amplitude on both sides. For example, a ring spanning
                // 2000–4000 with amplitude 500 accepts a band of [4300..6000], because 4300 ≤ 4500
                // and 6000 ≥ 1500.
                if (min <= shape.RingOuter(ring) + shape.Amplitude && hi >= shape.RingInner(ring) - shape.Amplitude)
                    return true;
            }
            // Returning true when no ring matched the mask leaves that location's range untouched
            // instead of dropping it.
            return !any; // a mask with nothing on the rings keeps its range
        }

        private static void ApplyZoneBudgets(List<ZoneSystem.ZoneLocation> active, HashSet<string> guaranteed, StringBuilder sb)
        {
            // locations are grouped by their exact biome mask; only
            // single-biome masks get a budget, centre-first ones are left out
            foreach (var group in active.Where(l => !l.m_centerFirst).GroupBy(l => l.m_biome))
            {
                var mask = group.Key;
                // mask & (mask - 1) clears the lowest set bit, so any result other than 0 means
                // more than one biome. Such mixed masks get no budget.
                if (mask == Heightmap.Biome.None || (mask & (mask - 1)) != 0) continue;
                // land locations count only land above sea level
                bool aboveSea = mask != Heightmap.Biome.Ocean;
                // zones of 64 x 64 m, about half of them usable
                float area = 0.5f * BiomeArea(mask, aboveSea) / (64 * 64);
                int want = group.Sum(l => l.m_quantity);
                // Quantities change only when the group asks for more than the biome's room.
                if (want <= area || area >= float.MaxValue / 2) continue;
                // Example: room for 17.6 zones and 40 requested gives a factor of 0.44. A quantity
                // of 10 becomes floor(4.4) = 4, and a quantity of 1 becomes floor(0.44) = 0, which
                // is raised to 1.
                float factor = area / want;
                foreach (var l in group)
                {
                    string name = SafeName(l);
                    // Guaranteed locations keep their full quantity, so the group total can still
                    // exceed the room.
                    if (guaranteed.Contains(name)) continue;
                    int before = l.m_quantity;
                    // Every location that is not guaranteed keeps at least one placement.
                    l.m_quantity = Math.Max(1, (int)Math.Floor(before * factor));
                    if (Records.TryGetValue(name, out var rec))
                    {
                        // Requested is updated so the summary judges completion against the capped
                        // number.
                        rec.Requested = l.m_quantity;
                        if (l.m_quantity != before) rec.Note = $"capped {before}->{l.m_quantity} (room in {mask})";
                    }
                }
                sb.Append($"\n  zone budget {mask}: about {area:0} free zones for {want} requested locations -> scaled x{factor:0.##}");
            }
        }

        private static void WrapGenerateOne(ZoneSystem __instance, ZoneSystem.ZoneLocation location, Stopwatch timeSliceStopwatch, ref System.Collections.IEnumerator __result)
        {
            // Only locations Adjust has snapshotted are wrapped, and only when a shape is active.
            // Disabled ones are wrapped too, but they have no record.
            if (t_retrying || ActiveWorld.Global == null || location == null || !Originals.ContainsKey(location)) return;
            string name = SafeName(location);
            bool guaranteed = PluginConfig.GuaranteedLocations().Any(g => string.Equals(g, name, StringComparison.OrdinalIgnoreCase));
            // The game now drives Passes, which drains the original enumerator before any retry
            // begins.
            __result = Passes(__instance, location, name, guaranteed, timeSliceStopwatch, __result);
        }

        /// <summary>
        /// Counts every instance with this name across the whole map, including instances placed
        /// earlier or by another entry with the same name.
        /// </summary>
        private static int CountPlaced(ZoneSystem zs, string name)
            => zs.m_locationInstances.Values.Count(i => i.m_location != null && SafeName(i.m_location) == name);

        private static void Relax(ZoneSystem.ZoneLocation loc, Original o, int level)
        {
            // Every distance limit except spacing from similar locations is removed at both
            // levels.
            loc.m_minDistance = loc.m_maxDistance = 0;
            loc.m_minDistanceFromCenter = loc.m_maxDistanceFromCenter = 0;
            loc.m_maxDistanceFromSimilar = 0;
            // This scales the field's current value, not the snapshot's. Level 1 halves it and
            // level 2 zeroes it.
            loc.m_minDistanceFromSimilar *= level == 1 ? 0.5f : 0;
            // A minimum above 1 is halved but kept at 1 or more at level 1, and set to 1 at level
            // 2. Example: 10 becomes 5 or 1. Minimums at or below 1 are kept as they are.
            loc.m_minAltitude = o.MinAltitude > 1f ? level == 1 ? Math.Max(1, o.MinAltitude * 0.5f) : 1 : o.MinAltitude;
            loc.m_maxAltitude = Math.Max(o.MaxAltitude, 1000);
            loc.m_minTerrainDelta = 0;
            // Example: a MaxTerrainDelta of 3 becomes max(6, 5) = 6 at level 1 and max(12, 9) = 12
            // at level 2.
            loc.m_maxTerrainDelta = level == 1 ? Math.Max(o.MaxTerrainDelta * 2, o.MaxTerrainDelta + 2) : Math.Max(o.MaxTerrainDelta * 4, o.MaxTerrainDelta + 6);
            loc.m_minimumVegetation = 0;
            loc.m_maximumVegetation = 1;
            loc.m_inForest = false;
        }

        /// <summary>
        /// The first loop forwards every step of the game's own pass, so time slicing is unchanged.
        /// Retries begin only after that pass finishes.
        /// </summary>
        private static System.Collections.IEnumerator Passes(ZoneSystem zs, ZoneSystem.ZoneLocation location, string name, bool guaranteed, Stopwatch sw, System.Collections.IEnumerator first)
        {
            while (first.MoveNext()) yield return first.Current;
            Records.TryGetValue(name, out var rec);
            // want is the quantity Adjust and the budgets settled on, because the first pass left
            // the fields as Adjust set them.
            int want = location.m_quantity, have = CountPlaced(zs, name);
            if (rec != null) rec.Pass1 = have;
            var o = Originals[location];
            // A snapshot of the adjusted settings. Restoring it after each retry stops relaxed
            // limits from leaking into later passes, and it lets level 2 start again from the
            // adjusted values.
            var adjusted = new Original {
                Quantity = location.m_quantity, MinDistance = location.m_minDistance, MaxDistance = location.m_maxDistance,
                MinFromCenter = location.m_minDistanceFromCenter, MaxFromCenter = location.m_maxDistanceFromCenter,
                MinSimilar = location.m_minDistanceFromSimilar, MaxSimilar = location.m_maxDistanceFromSimilar,
                MinAltitude = location.m_minAltitude, MaxAltitude = location.m_maxAltitude,
                MinTerrainDelta = location.m_minTerrainDelta, MaxTerrainDelta = location.m_maxTerrainDelta,
                MinVegetation = location.m_minimumVegetation, MaxVegetation = location.m_maximumVegetation,
                InForest = location.m_inForest };
            for (int level = 1; level <= 2; level++)
            {
                // Level 1 runs only when fewer than half were placed: with want 10, have 4 retries
                // (8 < 10), but have 5 does not. Level 2 runs only when none were placed. A unique
                // location stops once one exists, and a failed test ends all retries.
                if (!(level == 1 ? have * 2 < want : have == 0) || (location.m_unique && have > 0)) break;
                Relax(location, o, level);
                if (level == 2) location.m_minDistanceFromSimilar = 0;
                t_retrying = true;
                System.Collections.IEnumerator next;
                // Invoke goes through the patched method, so the flag has to be set before the
                // call and cleared in finally, even if the call throws.
                try { next = (System.Collections.IEnumerator)s_generateOne.Invoke(zs, new object[] { location, sw, new ZPackage() }); }
                finally { t_retrying = false; }
                while (next.MoveNext()) yield return next.Current;
                Restore(location, adjusted);
                have = CountPlaced(zs, name);
                // Records can be missing for locations Adjust skipped, hence the null check.
                if (rec != null) { if (level == 1) rec.Pass2 = have; else rec.Pass3 = have; }
            }
            if (guaranteed && have == 0)
                Log.Error($"Guaranteed location {name}: none placed even with relaxed limits (no suitable {location.m_biome} ground in this world?).");
        }

        private static void LocationsGeneratedPostfix(bool value)
        {
            // The summary is logged only when the flag is set to true, a shape is active, and
            // records exist.
            if (!value || ActiveWorld.Global == null || Records.Count == 0) return;
            Log.Guard("Location summary", () =>
            {
                var sb = new StringBuilder("Location summary (vanilla quantity, requested, placed after pass 1 / relaxed pass 2 / guaranteed pass 3):");
                int complete = 0, shortCount = 0, none = 0;
                foreach (var rec in Records.Values.OrderBy(r => r.Biome).ThenBy(r => r.Name))
                {
                    // Passes that never ran hold -1, so the maximum is the best count that was
                    // actually reached. Example: 3, -1 and -1 give 3.
                    int final = Math.Max(rec.Pass1, Math.Max(rec.Pass2, rec.Pass3));
                    // A location counts as complete when final reaches Requested, short when it
                    // placed some, and none when it placed nothing.
                    if (final >= rec.Requested) complete++; else if (final > 0) shortCount++; else none++;
                    // Only the passes that ran appear, for example "3 / 7" when level 2 never ran.
                    string passes = $"{rec.Pass1}" + (rec.Pass2 >= 0 ? $" / {rec.Pass2}" : "") + (rec.Pass3 >= 0 ? $" / {rec.Pass3}" : "");
                    string marker = final >= rec.Requested ? "" : final == 0 ? "  <- NONE" : "  <- short";
                    sb.Append($"\n  {rec.Name,-36} {rec.Biome,-12} {rec.Vanilla,4} {rec.Requested,4}  {passes}{marker}{(rec.Note.Length > 0 ? "  " + rec.Note : "")}");
                }
                sb.Append($"\n  {complete} complete, {shortCount} short, {none} none.");
                Log.Info(sb.ToString());
                // Clearing the records makes the summary appear once per Adjust, even if the flag
                // is set again.
                Records.Clear();
            });
        }
    }
}
