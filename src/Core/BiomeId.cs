/*
 * The biomes a preset can name, with the game's biome flag values, so a BiomeId casts to and from
 * the game's Heightmap.Biome and Worldhalla's Biome unchanged.
 */
using System;

namespace ConfigurableBiomeGeneration.Core
{
  [Flags]
  public enum BiomeId
  {
    None = 0,
    Meadows = 1,
    Swamp = 2,
    Mountain = 4,
    BlackForest = 8,
    Plains = 16,
    AshLands = 32,
    DeepNorth = 64,
    Ocean = 256,
    Mistlands = 512
  }
}
