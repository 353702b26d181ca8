/*
 * Turns user-written biome names into BiomeId values, accepting only the members listed in
 * RingBiomes.
 */
using System;

namespace ConfigurableBiomeGeneration.Core
{

  public static class Biomes
  {
    public static bool TryParse(string text, out BiomeId biome)
    {
      biome = BiomeId.None;
      if (string.IsNullOrWhiteSpace(text)) return false;
      // Spaces and underscores are removed and the comparison ignores case, so "black_forest" and
      // "Black Forest" both match BlackForest.
      var name = text.Replace(" ", "").Replace("_", "").Trim();
      // Any name not in RingBiomes, including None, fails, and biome stays None.
      foreach (var b in RingBiomes)
        if (string.Equals(b.ToString(), name, StringComparison.OrdinalIgnoreCase))
        {
          biome = b;
          return true;
        }
      return false;
    }

    public static readonly BiomeId[] RingBiomes =
    {
      BiomeId.Meadows, BiomeId.BlackForest, BiomeId.Swamp, BiomeId.Mountain, BiomeId.Plains,
      BiomeId.Mistlands, BiomeId.AshLands, BiomeId.DeepNorth, BiomeId.Ocean
    };
  }
}
