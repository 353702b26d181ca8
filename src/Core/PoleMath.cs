/*
 * Tests whether a point lies beyond one of two circular boundaries and gives fade values across
 * them. Each circle has radius 12000·PoleScale, centred 4000·PoleScale from the origin along y: at
 * +y for the Ashlands checks and at −y for the Deep North checks. The edge is wobbled by up to
 * ±100·PoleScale through WorldAngle, so all sizes grow with PoleScale.
 */
using System;

namespace ConfigurableBiomeGeneration.Core
{

  public static class PoleMath
  {
    /// <summary>
    /// Atan2(wx, wy) is the bearing from +y; multiplying by 20 gives twenty full wobbles around a
    /// circle, with output between −1 and 1.
    /// </summary>
    public static float WorldAngle(float wx, float wy) => (float)Math.Sin((float)Math.Atan2(wx, wy) * 20f);

    private static float Length(float x, float y) => (float)Math.Sqrt((double)x * x + (double)y * y);

    public static bool IsAshlands(Shape s, float x, float y)
    {
      var scale = s.PoleScale;
      var angle = (double)WorldAngle(x, y) * (100f * scale);
      return Length(x, y - 4000f * scale) > 12000f * scale + angle;
    }

    public static float AshlandsOceanGradient(Shape s, float x, float y)
    {
      var scale = s.PoleScale;
      var wy = y - 4000f * scale;
      var angle = (double)WorldAngle(x, wy) * (100f * scale);
      // Signed distance past the edge in units of 300·scale: 0 at the edge, 1 at 300·scale beyond,
      // negative inside, and not clamped. The wobble here uses the bearing of the offset point (x,
      // wy).
      return (float)((Length(x, wy) - (12000f * scale + angle)) / (300f * scale));
    }

    public static bool IsDeepNorth(Shape s, float x, float y)
    {
      var scale = s.PoleScale;
      var angle = WorldAngle(x, y) * (100f * scale);
      var wy = y + 4000f * scale;
      return (float)Math.Sqrt(x * x + wy * wy) > 12000f * scale + angle;
    }

    public static float DeepNorthWaveFade(Shape s, float x, float y)
    {
      var scale = s.PoleScale;
      var angle = (double)WorldAngle(x, y) * (100f * scale);
      // Clamped to 0..1 across 200·scale: with scale 1, a point 100 m past the edge gives 0.5.
      var fade = (Length(x, y + 4000f * scale) - (12000f * scale + angle)) / (200f * scale);
      return (float)(fade < 0 ? 0 : fade > 1 ? 1 : fade);
    }
  }
}
