/*
 * Holds one world-generation preset and checks it. Validate must run before other code reads the
 * preset, because it also changes the preset: it replaces null sections with defaults and, when a
 * LandShape is given, overwrites LandRadius. It then checks each value against its allowed range
 * and returns a list of readable messages. BorderWidthFor finds the transition width for a pair of
 * biomes, using a matching override or else BorderBlend. TryCountMultiplier turns the location
 * count setting into a factor, with "auto" scaling by the square of the world radius.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ConfigurableBiomeGeneration.Core;

/// <summary>
/// Serializable world shape + theme.
/// </summary>
public sealed class Preset
{
    public string Name { get; set; } = "Unnamed";

    /// <summary>
    /// Optional. When set, Validate replaces LandRadius with the smaller of EastWest and
    /// NorthSouth, so any LandRadius given directly is ignored.
    /// </summary>
    public LandShapeSettings? LandShape { get; set; }

    public bool FlattenCentre { get; set; }

    /// <summary>Per-pair border transition width; key "BiomeA-BiomeB" in either order.</summary>
    public Dictionary<string, float>? BorderBlendOverrides { get; set; }

    /// <summary>
    /// Builds a new dictionary on every call, so a caller that edits the result never changes the
    /// defaults that later calls return.
    /// </summary>
    public static Dictionary<string, float> DefaultBorderBlendOverrides() =>
        new()
        {
            ["Mistlands-Plains"] = 300f,
            ["Plains-Swamp"] = 120f,
            ["Swamp-BlackForest"] = 120f,
        };

    /// <summary>
    /// Splits each key at '-' and parses both halves. It compares a and b with the string form of
    /// the parsed biomes, in either order, and returns the first match. For example, ("Swamp",
    /// "Plains") with the default table matches "Plains-Swamp" and returns 120.
    /// </summary>
    public float BorderWidthFor(string a, string b)
    {
        // A null table falls back to the defaults for this lookup only; nothing is stored.
        foreach (var kv in (BorderBlendOverrides ?? DefaultBorderBlendOverrides()))
        {
            var pair = kv.Key.Split('-');
            // Malformed keys are skipped here without a message; Validate is where they get
            // reported.
            if (pair.Length != 2) continue;
            if (!(Biomes.TryParse(pair[0], out var ba) && Biomes.TryParse(pair[1], out var bb))) continue;
            if ((ba.ToString() == a && bb.ToString() == b) ||
                (ba.ToString() == b && bb.ToString() == a)) return kv.Value;
        }
        // Used when no override matches, including when the table is empty.
        return BorderBlend;
    }

    public Dictionary<string, BiomeHeightSettings>? BiomeHeight { get; set; }

    /// <summary>
    /// By default only Swamp gets a height entry, which sets WaterTarget to 0.5 and leaves its
    /// other settings at their defaults.
    /// </summary>
    public static Dictionary<string, BiomeHeightSettings> DefaultBiomeHeight() =>
        new()
        {
            ["Swamp"] = new BiomeHeightSettings { WaterTarget = 0.5f },
        };

    public float WorldRadius { get; set; } = 2500f;
    public float EdgeSize { get; set; } = 100f;
    public float LandRadius { get; set; } = 1900f;
    public float CoastWidth { get; set; } = 150f;
    public float LandFloor { get; set; } = 0.17f;
    public float SeaDepth { get; set; } = 30f;
    /// <summary>
    /// The default transition width for any biome pair with no override; Validate allows 0..600.
    /// </summary>
    public float BorderBlend { get; set; } = 200f;
    public BorderNoiseSettings BorderNoise { get; set; } = new();
    public List<RingSettings> Rings { get; set; } = new();
    public MountainSettings Mountains { get; set; } = new();
    public PoleSettings Poles { get; set; } = new();
    public LocationSettings Locations { get; set; } = new();
    public RiverSettings Rivers { get; set; } = new();
    public PondSettings Ponds { get; set; } = new();

    /// <summary>Human-readable problems; empty = preset is usable.</summary>
    public List<string> Validate()
    {
        // Collects every problem instead of stopping at the first one, so one call reports all bad
        // fields.
        var e = new List<string>();
        // Fills null sections so the checks below, and any later reader, never meet a null.
        BorderNoise ??= new BorderNoiseSettings();
        Mountains ??= new MountainSettings();
        Mountains.AllowedRings ??= new List<string>();
        Poles ??= new PoleSettings();
        Locations ??= new LocationSettings();
        Rings ??= new List<RingSettings>();
        Rivers ??= new RiverSettings();
        Ponds ??= new PondSettings();
        // Defaults are used only when a table is null; an empty table stays empty and passes.
        BiomeHeight ??= DefaultBiomeHeight();
        BorderBlendOverrides ??= DefaultBorderBlendOverrides();

        foreach (var kv in BorderBlendOverrides)
        {
            // A null key is treated as empty, so it fails the split check instead of throwing.
            var pair = (kv.Key ?? "").Split('-');
            if (pair.Length != 2 || !Biomes.TryParse(pair[0], out _) || !Biomes.TryParse(pair[1], out _))
                e.Add($"borderBlendOverrides: '{kv.Key}' must be BiomeA-BiomeB");
            else if (kv.Value < 0 || kv.Value > 600) e.Add($"borderBlendOverrides.{kv.Key} must be 0..600");
        }
        if (LandShape is { } ls)
        {
            if (ls.EastWest < 300 || ls.EastWest > WorldRadius) e.Add($"landShape.eastWest {Fmt(ls.EastWest)} must be 300..worldRadius");
            if (ls.NorthSouth < 300 || ls.NorthSouth > WorldRadius) e.Add($"landShape.northSouth {Fmt(ls.NorthSouth)} must be 300..worldRadius");
            if (ls.PoleGap < 0 || ls.PoleGap > 1000) e.Add($"landShape.poleGap {Fmt(ls.PoleGap)} must be 0..1000");
            if (ls.EdgeGap < 0 || ls.EdgeGap > 1000) e.Add($"landShape.edgeGap {Fmt(ls.EdgeGap)} must be 0..1000");
            // Runs even when the checks above failed, so the landRadius check below tests this
            // derived value. For example, EastWest 1800 and NorthSouth 1500 give LandRadius 1500.
            LandRadius = Math.Min(ls.EastWest, ls.NorthSouth);
        }
        if (WorldRadius < 1000 || WorldRadius > 10000) e.Add($"worldRadius {Fmt(WorldRadius)} must be 1000..10000");
        if (EdgeSize < 50 || EdgeSize > 1000) e.Add($"edgeSize {Fmt(EdgeSize)} must be 50..1000");
        if (LandRadius < 300 || LandRadius > WorldRadius) e.Add($"landRadius {Fmt(LandRadius)} must be 300..worldRadius");
        // The limit uses LandRadius after any LandShape override; with 1900 it is 950.
        if (CoastWidth < 0 || CoastWidth > LandRadius / 2) e.Add($"coastWidth {Fmt(CoastWidth)} must be 0..landRadius/2");
        if (LandFloor < 0 || LandFloor > 0.38f) e.Add($"landFloor {Fmt(LandFloor)} must be 0..0.38");
        if (SeaDepth < 5 || SeaDepth > 100) e.Add($"seaDepth {Fmt(SeaDepth)} must be 5..100");
        if (BorderNoise.Amplitude < 0 || BorderNoise.Amplitude > 1000) e.Add($"borderNoise.amplitude {Fmt(BorderNoise.Amplitude)} must be 0..1000");
        if (BorderNoise.Wavelength < 50) e.Add($"borderNoise.wavelength {Fmt(BorderNoise.Wavelength)} must be at least 50");
        // Reported only while the land is smaller than the world, and with 0.01 slack. For
        // example, 1900 + 700 = 2600 exceeds 2500.01 and is an error.
        if (LandRadius + BorderNoise.Amplitude > WorldRadius + 0.01f && LandRadius < WorldRadius)
            e.Add($"landRadius + borderNoise.amplitude ({Fmt(LandRadius + BorderNoise.Amplitude)}) must not pass worldRadius ({Fmt(WorldRadius)})");

        if (Rings.Count == 0) e.Add("rings: at least one ring is needed");
        // Starting at 0 means the first ring must end above 0 and every later ring must end above
        // the one before it.
        float prevTo = 0f;
        for (int i = 0; i < Rings.Count; i++)
        {
            var r = Rings[i];
            // A null ring does not move prevTo, so the next ring is compared with the last
            // non-null ring.
            if (r == null) { e.Add($"rings[{i}] is empty"); continue; }
            if (!Biomes.TryParse(r.Biome, out _))
                e.Add($"rings[{i}].biome '{r.Biome}' is not a biome ({string.Join(", ", Biomes.RingBiomes)})");
            // The 1.0001 limit leaves room for float rounding at the outer edge.
            if (r.To <= prevTo || r.To > 1.0001f)
                e.Add($"rings[{i}].to {Fmt(r.To)} must be above the previous ring ({Fmt(prevTo)}) and at most 1");
            // Updated even after an error, so the next ring is compared with this ring's value as
            // written.
            prevTo = r.To;
        }
        // The last ring must end within 0.0001 of 1. A null last ring skips this check because it
        // was already reported.
        if (Rings.Count > 0 && Rings[Rings.Count - 1] != null && Math.Abs(Rings[Rings.Count - 1].To - 1f) > 0.0001f)
            e.Add($"rings: the last ring must end at to: 1.0 (the coast)");
        if (Mountains.MinBaseHeight < 0.1f || Mountains.MinBaseHeight > 1f)
            e.Add($"mountains.minBaseHeight {Fmt(Mountains.MinBaseHeight)} must be 0.1..1");
        // Each listed id must parse as a biome and must also be the biome of at least one ring.
        foreach (var id in Mountains.AllowedRings)
        {
            if (!Biomes.TryParse(id, out var bid)) { e.Add($"mountains.allowedRings: '{id}' is not a biome"); continue; }
            if (!Rings.Any(r => r != null && Biomes.TryParse(r.Biome, out var rb) && rb == bid))
                e.Add($"mountains.allowedRings: no ring uses {bid}");
        }
        if (Mountains.Coverage < 0f || Mountains.Coverage > 0.6f) e.Add($"mountains.coverage {Fmt(Mountains.Coverage)} must be 0..0.6");
        // Style is matched case-insensitively, so "Ridges" is accepted.
        if (!string.Equals(Mountains.Style, "ridges", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(Mountains.Style, "blobs", StringComparison.OrdinalIgnoreCase))
            e.Add($"mountains.style '{Mountains.Style}' must be ridges or blobs");
        if (Mountains.Wavelength < 100 || Mountains.Wavelength > 5000) e.Add($"mountains.wavelength {Fmt(Mountains.Wavelength)} must be 100..5000");
        if (Mountains.Lift < 0 || Mountains.Lift > 0.8f) e.Add($"mountains.lift {Fmt(Mountains.Lift)} must be 0..0.8");
        if (Mountains.FoothillWidth < 30 || Mountains.FoothillWidth > 2000) e.Add($"mountains.foothillWidth {Fmt(Mountains.FoothillWidth)} must be 30..2000");
        if (BorderBlend < 0f || BorderBlend > 600f) e.Add($"borderBlend {Fmt(BorderBlend)} must be 0..600");

        if (Rivers.MainCount < 0 || Rivers.MainCount > 16) e.Add($"rivers.mainCount {Rivers.MainCount} must be 0..16");
        if (Rivers.Tributaries < 0 || Rivers.Tributaries > 6) e.Add($"rivers.tributaries {Rivers.Tributaries} must be 0..6");
        // One combined check gives a single message for any of three problems: min below 8, max
        // above 300, or min greater than max.
        if (Rivers.MinWidth < 8 || Rivers.MaxWidth > 300 || Rivers.MinWidth > Rivers.MaxWidth) e.Add($"rivers.minWidth/maxWidth {Fmt(Rivers.MinWidth)}/{Fmt(Rivers.MaxWidth)} must be 8..300 with min <= max");
        if (Rivers.Depth < 1 || Rivers.Depth > 25) e.Add($"rivers.depth {Fmt(Rivers.Depth)} must be 1..25");
        if (Rivers.Meander < 0 || Rivers.Meander > 1) e.Add($"rivers.meander {Fmt(Rivers.Meander)} must be 0..1");
        if (Rivers.CentreLake < 0 || Rivers.CentreLake > LandRadius / 3f) e.Add($"rivers.centreLake {Fmt(Rivers.CentreLake)} must be 0..landRadius/3");
        if (Rivers.Bank < 5 || Rivers.Bank > 150) e.Add($"rivers.bank {Fmt(Rivers.Bank)} must be 5..150");
        // A null list gets [2, 6] before the check, so omitting it is valid.
        Rivers.MarshWidth ??= new List<float> { 2f, 6f };
        if (Rivers.MarshWidth.Count != 2 || Rivers.MarshWidth[0] < 0 || Rivers.MarshWidth[1] > 100 || Rivers.MarshWidth[0] > Rivers.MarshWidth[1])
            e.Add("rivers.marshWidth must be [min, max] with 0 <= min <= max <= 100");

        if (Ponds.PerKm2 < 0 || Ponds.PerKm2 > 30) e.Add($"ponds.perKm2 {Fmt(Ponds.PerKm2)} must be 0..30");
        if (Ponds.MinRadius < 5 || Ponds.MaxRadius > 300 || Ponds.MinRadius > Ponds.MaxRadius) e.Add($"ponds.minRadius/maxRadius {Fmt(Ponds.MinRadius)}/{Fmt(Ponds.MaxRadius)} must be 5..300 with min <= max");
        if (Ponds.Depth < 1 || Ponds.Depth > 20) e.Add($"ponds.depth {Fmt(Ponds.Depth)} must be 1..20");
        if (Ponds.ConnectToRivers < 0 || Ponds.ConnectToRivers > 1) e.Add($"ponds.connectToRivers {Fmt(Ponds.ConnectToRivers)} must be 0..1");

        foreach (var kv in BiomeHeight)
        {
            if (!Biomes.TryParse(kv.Key, out _))
            {
                e.Add($"biomeHeight: '{kv.Key}' is not a biome");
                continue;
            }
            // A null entry is reported as an offset error, and continue then skips the WaterTarget
            // check for it.
            if (kv.Value == null || Math.Abs(kv.Value.Offset) > 100)
            {
                e.Add($"biomeHeight.{kv.Key}.offset must be -100..100");
                continue;
            }
            // WaterTarget is optional; only a value that is present is checked.
            if (kv.Value.WaterTarget.HasValue
                && (kv.Value.WaterTarget.Value < 0f || kv.Value.WaterTarget.Value > 0.95f))
                e.Add($"biomeHeight.{kv.Key}.waterTarget must be 0..0.95");
        }

        // Location count knob: a 0..1 factor or "auto" = (worldRadius/10000)^2.
        if (!TryCountMultiplier(out _)) e.Add($"locations.countMultiplier '{Locations.CountMultiplier}' must be 'auto' or a number 0..1");

        return e;
    }

    /// <summary>Resolve locations.countMultiplier: number or "auto" (worldRadius/10000 squared).</summary>
    public bool TryCountMultiplier(out float factor)
    {
        // A missing Locations section, a null value, or a blank value all mean "auto".
        var t = (Locations?.CountMultiplier ?? "auto").Trim();
        if (t.Length == 0 || string.Equals(t, "auto", StringComparison.OrdinalIgnoreCase))
        {
            // The factor is (radius/10000) squared; a radius of 2500 gives 0.25 × 0.25 = 0.0625.
            factor = WorldRadius / 10000f * (WorldRadius / 10000f);
            return true;
        }
        // Parses with the invariant culture, so "0.5" reads the same in any locale. The result
        // must be above 0 and at most 1, so zero, negatives and text that doesn't parse all return
        // false.
        return float.TryParse(t, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out factor) && factor > 0f && factor <= 1f;
    }

    /// <summary>
    /// Formats with the invariant culture and up to three decimals, dropping trailing zeros: 2500
    /// becomes "2500" and 0.17 becomes "0.17".
    /// </summary>
    private static string Fmt(float v) => v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
}
