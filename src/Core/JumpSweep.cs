/*
 * Scans terrain for abrupt height changes. Run casts straight rays from the origin at evenly
 * spaced angles, samples the height callback every step metres, and records a Jump whenever two
 * consecutive samples differ by more than the threshold. Rays run in parallel, and each one fills
 * only its own slot in perAngle. The slots are then merged in angle order on one thread, so Jumps,
 * Counts and Worst need no locking. Classify labels each jump by area, and Summary and Csv format
 * the results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace ConfigurableBiomeGeneration.Core
{

  public sealed class JumpSweep
  {
    public sealed class Jump
    {
      /// <summary>
      /// Angle is in degrees, R is the distance along the ray, Height is the absolute difference
      /// between samples, and Slope is that difference as an angle over one step.
      /// </summary>
      public float Angle, R, X, Z, Height, Slope;
      public string Where;
    }

    public readonly List<Jump> Jumps = new List<Jump>();
    public readonly Dictionary<string, int> Counts = new Dictionary<string, int>();
    public readonly Dictionary<string, float> Worst = new Dictionary<string, float>();
    public int Angles;
    public float Step;
    public float Threshold;

    public static JumpSweep Run(Shape shape, Func<float, float, float> height, Func<float, float, float> baseHeight, int angles, float step, float threshold = 2.5f)
    {
      // The threshold argument is per 2 m and is scaled to the step: threshold 2.5 with step 4
      // gives 2.5 × 4 / 2 = 5 m per step.
      var sweep = new JumpSweep { Angles = angles, Step = step, Threshold = threshold * step / 2f };
      // Rays run 60 m past the larger axis so that the coast is always crossed.
      var outer = Math.Max(shape.AxisEW, shape.AxisNS) + 60f;
      var perAngle = new List<Jump>[angles];
      Parallel.For(0, angles, a =>
      {
        var found = new List<Jump>();
        var theta = a * 360.0 / angles * Math.PI / 180.0;
        var sin = (float)Math.Sin(theta);
        var cos = (float)Math.Cos(theta);
        // NaN means there is no earlier sample yet, so the first point of each ray is never
        // compared.
        var previous = float.NaN;
        for (var r = 0f; r <= outer; r += step)
        {
          // x uses sine and z uses cosine, so angle 0 points along +z and 90 degrees along +x.
          var x = sin * r;
          var z = cos * r;
          var h = height(x, z);
          // When even the higher of the two samples is below 29.5, the jump is labelled as
          // underwater without calling Classify.
          if (!float.IsNaN(previous) && Math.Abs(h - previous) > sweep.Threshold)
            found.Add(new Jump
            {
              Angle = (float)(a * 360.0 / angles),
              R = r, X = x, Z = z,
              Height = Math.Abs(h - previous),
              Slope = (float)(Math.Atan2(Math.Abs(h - previous), step) * 180.0 / Math.PI),
              Where = Math.Max(h, previous) < 29.5f ? "under water (channel / pond walls)"
                                                    : Classify(shape, x, z, r, baseHeight),
            });
          previous = h;
        }
        perAngle[a] = found;
      });
      // Iterating perAngle in index order makes Jumps ordered by angle and then by radius,
      // whatever order the parallel work finished in.
      foreach (var list in perAngle)
        foreach (var j in list)
        {
          sweep.Jumps.Add(j);
          sweep.Counts[j.Where] = sweep.Counts.TryGetValue(j.Where, out var c) ? c + 1 : 1;
          // Worst starts from 0 for a new label, so it holds the largest jump seen for that label.
          sweep.Worst[j.Where] = Math.Max(sweep.Worst.TryGetValue(j.Where, out var w) ? w : 0, j.Height);
        }
      return sweep;
    }

    /// <summary>
    /// Checks run in a fixed order and the first match wins: river or pond bank, coast, mountain,
    /// ring border, inner Mistlands, then other land.
    /// </summary>
    private static string Classify(Shape shape, float x, float z, float r, Func<float, float, float> baseHeight)
    {
      var water = shape.Water;
      if (water != null)
      {
        var nearest = water.NearestRiverEdge(x, z, out var width);
        // The bank zone reaches 0.3 × river width + MarshMax + 200 m from the nearest river edge,
        // or covers any point near a pond.
        if (nearest < 0.3f * width + water.MarshMax + 200f || water.NearPond(x, z)) return "river/pond bank";
      }
      var ring = shape.RingDistance(x, z);
      // Round worlds use the ray radius directly; other shapes use CleanDistance.
      var d = shape.IsRound ? r : shape.CleanDistance(x, z);
      if (d >= shape.L - shape.Coast - 20f) return "coast";
      if (baseHeight(x, z) > shape.MountainMin - 0.08f) return "mountain";
      // Each border lies between ring i and ring i + 1, so the last ring has none; the tolerance
      // is at least 150 m, or half the border width plus 30 m if that is larger.
      for (var i = 0; i + 1 < shape.RingCount; i++)
        if (Math.Abs(ring - shape.RingOuter(i)) < Math.Max(150f, shape.BorderWidth(i) * 0.5f + 30f))
          return $"border {shape.RingBiome(i)}|{shape.RingBiome(i + 1)}";
      if (shape.RingIndex(ring) == 0 && shape.RingBiome(0) == BiomeId.Mistlands) return "inside Mistlands (vanilla cliffs)";
      return "other land";
    }

    public IEnumerable<string> Summary()
    {
      // Header line, e.g. 360 angles gives radii every 1 degree.
      yield return FormattableString.Invariant($"{Angles} radii every {360.0 / Angles:0.#} deg, {Step:0.#} m steps: {Jumps.Count} jumps over {Threshold:0.##} m per step ({Math.Atan2(Threshold, Step) * 180.0 / Math.PI:0} deg)");
      foreach (var kv in Counts.OrderByDescending(k => k.Value))
        yield return FormattableString.Invariant($"  {kv.Key,-34} {kv.Value,5}  worst {Worst[kv.Key]:0.0} m");
      // Lists the eight largest jumps among those labelled as a border.
      foreach (var j in Jumps.Where(j => j.Where.StartsWith("border")).OrderByDescending(j => j.Height).Take(8))
        yield return FormattableString.Invariant($"  border spot: {j.Height:0.0} m ({j.Slope:0} deg) at angle {j.Angle:0} r {j.R:0} ({j.X:0}, {j.Z:0}) {j.Where}");
    }

    public string Csv()
    {
      var sb = new StringBuilder("angle,r,x,z,jump_m,slope_deg,where\n");
      foreach (var j in Jumps.OrderBy(j => j.Angle).ThenBy(j => j.R))
        sb.Append(FormattableString.Invariant($"{j.Angle:0.##},{j.R:0.0},{j.X:0.0},{j.Z:0.0},{j.Height:0.00},{j.Slope:0},{j.Where}\n"));
      return sb.ToString();
    }
  }
}
