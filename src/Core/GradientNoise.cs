/*
 * Seeded two-dimensional gradient noise. The constructor shuffles 0..255 with the seed's Random
 * and doubles the result into a 512-entry table. Sample shifts the point by seed-dependent
 * offsets, adds two octaves and returns a float clamped to [-1, 1]. The same seed always yields
 * the same field.
 */
using System;

namespace ConfigurableBiomeGeneration.Core
{

  public sealed class GradientNoise
  {
    /// <summary>
    /// 512 entries so that _perm[xi + 1] + yi + 1, at most 255 + 255 + 1 = 511, stays in range
    /// without a second mask.
    /// </summary>
    private readonly int[] _perm = new int[512];
    private readonly double _ox, _oy;

    // Offsets keep common seeds from meeting at the origin.
    public GradientNoise(int seed)
    {
      var p = new int[256];
      for (var i = 0; i < 256; i++) p[i] = i;
      var rng = new Random(seed);
      _ox = rng.NextDouble() * 200 + 13.37;
      _oy = rng.NextDouble() * 200 + 7.91;
      // Fisher–Yates shuffle; it draws from the same Random after the two offsets, so the order of
      // these calls fixes the table for a seed.
      for (var i = 255; i > 0; i--)
      {
        var j = rng.Next(i + 1);
        var t = p[i]; p[i] = p[j]; p[j] = t;
      }
      for (var i = 0; i < 512; i++) _perm[i] = p[i & 255];
    }

    public float Sample(double x, double y)
    {
      x += _ox; y += _oy;
      // The second octave uses 2.03 times the frequency and a shifted input, so its lattice does
      // not line up with the first, and it has half the weight.
      var v = Noise(x, y) + 0.5 * Noise(x * 2.03 + 17.1, y * 2.03 - 9.7);
      v *= 0.9666666666666666;
      return (float)(v < -1 ? -1 : v > 1 ? 1 : v);
    }

    private double Noise(double x, double y)
    {
      var xi = (int)Math.Floor(x);
      var yi = (int)Math.Floor(y);
      var lx = x - xi;
      var ly = y - yi;
      // The fraction is taken before masking, so negative inputs wrap correctly: x = -0.25 gives
      // xi = -1 and lx = 0.75, then xi becomes 255.
      xi &= 255; yi &= 255;
      var fx = Fade(lx);
      var fy = Fade(ly);
      int aa = _perm[_perm[xi] + yi],
          ab = _perm[_perm[xi] + yi + 1],
          ba = _perm[_perm[xi + 1] + yi],
          bb = _perm[_perm[xi + 1] + yi + 1];
      var x1 = Lerp(Grad(aa, lx, ly), Grad(ba, lx - 1, ly), fx);
      var x2 = Lerp(Grad(ab, lx, ly - 1), Grad(bb, lx - 1, ly - 1), fx);
      return Lerp(x1, x2, fy);
    }

    /// <summary>
    /// Quintic fade 6t⁵ − 15t⁴ + 10t³, whose first and second derivatives are zero at 0 and 1, so
    /// cell borders show no creases.
    /// </summary>
    private static double Fade(double t) => t * t * t * (t * (t * 6 - 15) + 10);
    private static double Lerp(double a, double b, double t) => a + (b - a) * t;

    private static double Grad(int hash, double x, double y)
    {
      // The low three bits pick one of eight gradient directions.
      switch (hash & 7)
      {
        case 0: return x + y;
        case 1: return -x + y;
        case 2: return x - y;
        case 3: return -x - y;
        case 4: return x;
        case 5: return -x;
        case 6: return y;
        default: return -y;
      }
    }
  }
}
