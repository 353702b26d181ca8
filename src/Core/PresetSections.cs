/*
 * Holds the generator's tunable values as mutable classes whose property initializers supply the
 * defaults, so any value that is never set keeps the default shown here. Each class groups one
 * concern, such as biome rings, border noise, land shape, mountains, rivers, ponds, per-biome
 * height, poles or locations. Nothing in these classes checks ranges or relations between values,
 * so minimum and maximum pairs are not enforced.
 */
using System.Collections.Generic;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace ConfigurableBiomeGeneration.Core
{
  public sealed class RingSettings
  {
    /// <summary>
    /// The default is the enum member's name as text, the form Biomes.TryParse accepts.
    /// </summary>
    public string Biome { get; set; } = nameof(BiomeId.Meadows);
    public float  To    { get; set; } = 1.0f;
  }

  public sealed class BorderNoiseSettings
  {
    public float Amplitude  { get; set; } =  120f;
    public float Wavelength { get; set; } =  600f;
  }

  public sealed class LandShapeSettings
  {
    public float EastWest { get; set; } = 1900f;
    public float NorthSouth { get; set; } = 1900f;
    public float PoleGap  { get; set; } =  150f;
    public float EdgeGap  { get; set; } =  150f;
  }

  public sealed class MountainSettings
  {
    public float                Coverage       { get; set; } = 0.1f;
    public string               Style          { get; set; } = "ridges";
    public float                Wavelength     { get; set; } = 700f;
    public float                Lift           { get; set; } = 0.4f;
    public float                FoothillWidth  { get; set; } = 250f;
    public float                MinBaseHeight  { get; set; } = 0.4f;
    /// <summary>
    /// Ring names are kept as strings, not BiomeId values, so a misspelt name is only caught when
    /// it is parsed.
    /// </summary>
    public List<string>         AllowedRings   { get; set; } = new List<string> { "Swamp", "BlackForest" };
  }

  public sealed class RiverSettings
  {
    public int    MainCount   { get; set; } = 6;
    public bool   ReachCentre { get; set; } = true;
    public int    Tributaries { get; set; } = 2;
    public float  MinWidth    { get; set; } = 30f;
    public float  MaxWidth    { get; set; } = 50f;
    public float  Depth           { get; set; } = 6f;
    public float  Meander     { get; set; } = 0.35f;
    public float  CentreLake     { get; set; } = 90f;
    public float  Bank           { get; set; } = 30f;
    /// <summary>
    /// Two values by default, 2 and 6; nothing here enforces the count or that the first is the
    /// smaller.
    /// </summary>
    public List<float> MarshWidth { get; set; } = new List<float> { 2f, 6f };
    /// <summary>
    /// No initializer, so this defaults to false.
    /// </summary>
    public bool   VanillaStreams { get; set; }
  }

  public sealed class PondSettings
  {
    public float PerKm2             { get; set; } = 3f;
    public float MinRadius          { get; set; } = 15f;
    public float MaxRadius          { get; set; } = 70f;
    public float Depth              { get; set; } = 4f;
    public float ConnectToRivers    { get; set; } = 0.3f;
  }

  public sealed class BiomeHeightSettings
  {
    public float  Offset      { get; set; } = 0f;
    /// <summary>
    /// Null means no target was given, which is distinct from a target of zero.
    /// </summary>
    public float? WaterTarget { get; set; }
  }

  public sealed class PoleSettings
  {
    public bool ScaleWithWorld { get; set; } = true;
  }

  public sealed class LocationSettings
  {
    /// <summary>
    /// A string so it can hold the word auto as well as a number.
    /// </summary>
    public string CountMultiplier  { get; set; } = "auto";
    public bool   InvertDistances  { get; set; } = true;
  }
}
