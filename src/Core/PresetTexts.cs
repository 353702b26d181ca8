/*
 * Holds the mod's built-in preset and readme texts as string constants; nothing here parses,
 * writes or checks them. DefaultPreset is the oval layout. RoundPreset is rebuilt on every read
 * from DefaultPreset050 by two exact-text Replace calls that rename it and add one comment line.
 * PreviousDefaults lists the five DefaultPresetNNN texts, oldest first, and Readme explains every
 * field those texts use. Lines starting with # are YAML comments, so the explanations inside each
 * preset never reach the parsed values.
 */
using System;
using System.Linq;

namespace ConfigurableBiomeGeneration.Core
{
    /// <summary>
    /// Static and without behaviour: every member is a fixed text except RoundPreset, which
    /// computes a new string on each access, and PreviousDefaults. The readonly on PreviousDefaults
    /// stops the field being reassigned, but not its array elements. Const members are copied into
    /// any assembly compiled against them, so such callers see a changed text only after they are
    /// rebuilt.
    /// </summary>
    public static class PresetTexts
    {
        /// <summary>
        /// File name paired with DefaultPreset. The same name also appears as plain text in Readme
        /// and in the comment line RoundPreset inserts, so renaming the constant leaves those texts
        /// naming the old file. It ends in .yaml, the extension Readme gives for files that count
        /// as presets.
        /// </summary>
        public const string DefaultFileName = "inverted-compact.yaml";
        /// <summary>
        /// File name paired with RoundPreset; it shares DefaultFileName's stem with a -round suffix
        /// and also ends in .yaml, so Readme's *.yaml / *.yml rule covers it. No other text here
        /// names this file, and its content exists only as the RoundPreset property, not as a
        /// constant.
        /// </summary>
        public const string RoundFileName = "inverted-compact-round.yaml";

        /// <summary>
        /// Identical to DefaultPreset050 except that landRadius: 1900 becomes landShape plus three
        /// comment lines. By Readme's rule that ring 'to' values count along the shorter axis, to
        /// 0.21 puts the Mistlands border 0.79 x 1900 = 1501 m inside the coast, leaving semi-axes
        /// of 2300 - 1501 = 799 m and 1900 - 1501 = 399 m. The east-west coast plus borderNoise
        /// amplitude reaches 2300 + 120 = 2420 m, within edgeGap 150 of worldRadius 2500, so
        /// Readme's local pull-back applies there. The closing optional block is prose:
        /// uncommenting its mountains line as is would repeat the mountains key.
        /// </summary>
        public const string DefaultPreset =
@"# Configurable Biome Generation preset. Every field is explained in README.txt next to this file.
# A world copies its preset when it is created (<world>.cbg.yaml next to the world save),
# so editing this file later does not change worlds that already exist.
name: Inverted Compact
worldRadius: 2500
edgeSize: 100
# Oval land, long side east-west. Every ring keeps its width in metres all the way round, so the
# extra room goes to the middle: the Mistlands grows most. The coast keeps poleGap of sea to the
# Ashlands / Deep North and edgeGap to the world edge.
landShape: { eastWest: 2300, northSouth: 1900, poleGap: 150, edgeGap: 150 }
flattenCentre: false
borderNoise: { amplitude: 120, wavelength: 600 }
borderBlend: 200
borderBlendOverrides: { Mistlands-Plains: 300, Plains-Swamp: 120, Swamp-BlackForest: 120 }
rings:
  - { biome: Mistlands,   to: 0.21 }
  - { biome: Plains,      to: 0.40 }
  - { biome: Swamp,       to: 0.58 }
  - { biome: BlackForest, to: 0.82 }
  - { biome: Meadows,     to: 1.00 }
mountains: { coverage: 0.10, style: ridges, foothillWidth: 250, minBaseHeight: 0.4, allowedRings: [Swamp, BlackForest] }
rivers: { mainCount: 6, reachCentre: true, tributaries: 2, minWidth: 30, maxWidth: 50, depth: 6, meander: 0.35, marshWidth: [2, 6] }
ponds: { perKm2: 3, minRadius: 15, maxRadius: 70, depth: 4, connectToRivers: 0.3 }
biomeHeight: { Swamp: { waterTarget: 0.5 } }
poles: { scaleWithWorld: true }
locations: { countMultiplier: auto, invertDistances: true }
# Optional (defaults shown):
# coastWidth: 150
# landFloor: 0.17
# seaDepth: 30
# mountains: wavelength 700, lift 0.4
# rivers: centreLake 90, bank 30, vanillaStreams false
";

        /// <summary>The round layout of versions 0.5 and 0.6 (inverted-compact.yaml is oval since 0.7).</summary>
        public static string RoundPreset =>
            DefaultPreset050
                .Replace("name: Inverted Compact", "name: Inverted Compact (round)")
                .Replace("# so editing this file later does not change worlds that already exist.",
                         "# so editing this file later does not change worlds that already exist.\r\n" +
                         "# The round layout of versions 0.5 and 0.6 (inverted-compact.yaml is oval since 0.7).");

        /// <summary>The inverted-compact.yaml texts of earlier versions, oldest first.</summary>
        public static readonly string[] PreviousDefaults = new[]
        {
            DefaultPreset010,
            DefaultPreset020,
            DefaultPreset030,
            DefaultPreset040,
            DefaultPreset050
        };

        /// <summary>
        /// First entry of PreviousDefaults: round land of radius 1900, with no borderBlend, rivers,
        /// ponds or biomeHeight, and mountains with only minBaseHeight and allowedRings. Readme
        /// says missing fields take its defaults, such as coverage 0.10, borderBlend 200 and Swamp
        /// waterTarget 0.5. The array above can list these constants before their declarations only
        /// because const values are fixed at compile time; as static readonly fields declared below
        /// it, they would still be null when the array is filled.
        /// </summary>
        public const string DefaultPreset010 =
@"# Configurable Biome Generation preset. Every field is explained in README.txt next to this file.
# A world copies its preset when it is created (<world>.cbg.yaml next to the world save),
# so editing this file later does not change worlds that already exist.
name: Inverted Compact
worldRadius: 2500
edgeSize: 100
landRadius: 1900
flattenCentre: false
borderNoise: { amplitude: 120, wavelength: 600 }
rings:
  - { biome: Mistlands,   to: 0.21 }
  - { biome: Plains,      to: 0.40 }
  - { biome: Swamp,       to: 0.58 }
  - { biome: BlackForest, to: 0.82 }
  - { biome: Meadows,     to: 1.00 }
mountains: { minBaseHeight: 0.4, allowedRings: [Swamp, BlackForest] }
poles: { scaleWithWorld: true }
locations: { countMultiplier: auto, invertDistances: true }
# Optional (defaults shown):
# coastWidth: 150
# landFloor: 0.17
# seaDepth: 30
";

        /// <summary>
        /// Adds to DefaultPreset010 mountains coverage 0.10 with style ridges, the rivers and ponds
        /// mappings, biomeHeight with Swamp waterTarget 0.25, and optional-block lines for
        /// mountains (lift 0.3) and rivers. Its rivers mapping has no marshWidth, so by Readme it
        /// falls back to [2, 6]. At perKm2 3, round land of 1900 m radius (pi x 1.9^2, about 11.3
        /// km2) comes to roughly 34 ponds, before Readme's exclusion of the inner ring and
        /// mountains.
        /// </summary>
        public const string DefaultPreset020 =
@"# Configurable Biome Generation preset. Every field is explained in README.txt next to this file.
# A world copies its preset when it is created (<world>.cbg.yaml next to the world save),
# so editing this file later does not change worlds that already exist.
name: Inverted Compact
worldRadius: 2500
edgeSize: 100
landRadius: 1900
flattenCentre: false
borderNoise: { amplitude: 120, wavelength: 600 }
rings:
  - { biome: Mistlands,   to: 0.21 }
  - { biome: Plains,      to: 0.40 }
  - { biome: Swamp,       to: 0.58 }
  - { biome: BlackForest, to: 0.82 }
  - { biome: Meadows,     to: 1.00 }
mountains: { coverage: 0.10, style: ridges, minBaseHeight: 0.4, allowedRings: [Swamp, BlackForest] }
rivers: { mainCount: 6, reachCentre: true, tributaries: 2, minWidth: 30, maxWidth: 50, depth: 6, meander: 0.35 }
ponds: { perKm2: 3, minRadius: 15, maxRadius: 70, depth: 4, connectToRivers: 0.3 }
biomeHeight: { Swamp: { waterTarget: 0.25 } }
poles: { scaleWithWorld: true }
locations: { countMultiplier: auto, invertDistances: true }
# Optional (defaults shown):
# coastWidth: 150
# landFloor: 0.17
# seaDepth: 30
# mountains: wavelength 700, lift 0.3
# rivers: centreLake 90, bank 30, vanillaStreams false
";

        /// <summary>
        /// Adds borderBlend 80 and foothillWidth 250 to DefaultPreset020, raises Swamp waterTarget
        /// to 0.3 and moves the optional lift to 0.4. Under Readme's half-on-each-side rule, a
        /// blend of 80 m mixes terrain 40 m either side of each ring border. By its x200
        /// conversion, lift 0.4 adds 80 m of height at a range core, against 60 m for lift 0.3.
        /// </summary>
        public const string DefaultPreset030 =
@"# Configurable Biome Generation preset. Every field is explained in README.txt next to this file.
# A world copies its preset when it is created (<world>.cbg.yaml next to the world save),
# so editing this file later does not change worlds that already exist.
name: Inverted Compact
worldRadius: 2500
edgeSize: 100
landRadius: 1900
flattenCentre: false
borderNoise: { amplitude: 120, wavelength: 600 }
borderBlend: 80
rings:
  - { biome: Mistlands,   to: 0.21 }
  - { biome: Plains,      to: 0.40 }
  - { biome: Swamp,       to: 0.58 }
  - { biome: BlackForest, to: 0.82 }
  - { biome: Meadows,     to: 1.00 }
mountains: { coverage: 0.10, style: ridges, foothillWidth: 250, minBaseHeight: 0.4, allowedRings: [Swamp, BlackForest] }
rivers: { mainCount: 6, reachCentre: true, tributaries: 2, minWidth: 30, maxWidth: 50, depth: 6, meander: 0.35 }
ponds: { perKm2: 3, minRadius: 15, maxRadius: 70, depth: 4, connectToRivers: 0.3 }
biomeHeight: { Swamp: { waterTarget: 0.3 } }
poles: { scaleWithWorld: true }
locations: { countMultiplier: auto, invertDistances: true }
# Optional (defaults shown):
# coastWidth: 150
# landFloor: 0.17
# seaDepth: 30
# mountains: wavelength 700, lift 0.4
# rivers: centreLake 90, bank 30, vanillaStreams false
";

        /// <summary>
        /// Same as DefaultPreset030 except for borderBlend 200 and marshWidth [15, 45] on the
        /// rivers. The blend mixes 100 m either side of each border and equals Readme's stated
        /// default. Against minWidth 30 and maxWidth 50, that shelf range per bank is close to the
        /// width of the river water itself, whereas DefaultPreset050 and DefaultPreset use [2, 6].
        /// Readme gives ponds half the shelf, which here would be 7.5 to 22.5 m.
        /// </summary>
        public const string DefaultPreset040 =
@"# Configurable Biome Generation preset. Every field is explained in README.txt next to this file.
# A world copies its preset when it is created (<world>.cbg.yaml next to the world save),
# so editing this file later does not change worlds that already exist.
name: Inverted Compact
worldRadius: 2500
edgeSize: 100
landRadius: 1900
flattenCentre: false
borderNoise: { amplitude: 120, wavelength: 600 }
borderBlend: 200
rings:
  - { biome: Mistlands,   to: 0.21 }
  - { biome: Plains,      to: 0.40 }
  - { biome: Swamp,       to: 0.58 }
  - { biome: BlackForest, to: 0.82 }
  - { biome: Meadows,     to: 1.00 }
mountains: { coverage: 0.10, style: ridges, foothillWidth: 250, minBaseHeight: 0.4, allowedRings: [Swamp, BlackForest] }
rivers: { mainCount: 6, reachCentre: true, tributaries: 2, minWidth: 30, maxWidth: 50, depth: 6, meander: 0.35, marshWidth: [15, 45] }
ponds: { perKm2: 3, minRadius: 15, maxRadius: 70, depth: 4, connectToRivers: 0.3 }
biomeHeight: { Swamp: { waterTarget: 0.3 } }
poles: { scaleWithWorld: true }
locations: { countMultiplier: auto, invertDistances: true }
# Optional (defaults shown):
# coastWidth: 150
# landFloor: 0.17
# seaDepth: 30
# mountains: wavelength 700, lift 0.4
# rivers: centreLake 90, bank 30, vanillaStreams false
";

        /// <summary>
        /// Last entry of PreviousDefaults and the text RoundPreset is built from. Same as
        /// DefaultPreset040 plus borderBlendOverrides, marshWidth [2, 6] and Swamp waterTarget 0.5;
        /// the Swamp-BlackForest override of 120 narrows that border from 100 m to 60 m per side.
        /// RoundPreset matches this text's name line and its third comment line character for
        /// character, so editing either, spacing included, makes that Replace find nothing and its
        /// part of the change silently does nothing. By Readme's fraction rule, the rings end at
        /// 399, 760, 1102, 1558 and 1900 m from the centre.
        /// </summary>
        public const string DefaultPreset050 =
@"# Configurable Biome Generation preset. Every field is explained in README.txt next to this file.
# A world copies its preset when it is created (<world>.cbg.yaml next to the world save),
# so editing this file later does not change worlds that already exist.
name: Inverted Compact
worldRadius: 2500
edgeSize: 100
landRadius: 1900
flattenCentre: false
borderNoise: { amplitude: 120, wavelength: 600 }
borderBlend: 200
borderBlendOverrides: { Mistlands-Plains: 300, Plains-Swamp: 120, Swamp-BlackForest: 120 }
rings:
  - { biome: Mistlands,   to: 0.21 }
  - { biome: Plains,      to: 0.40 }
  - { biome: Swamp,       to: 0.58 }
  - { biome: BlackForest, to: 0.82 }
  - { biome: Meadows,     to: 1.00 }
mountains: { coverage: 0.10, style: ridges, foothillWidth: 250, minBaseHeight: 0.4, allowedRings: [Swamp, BlackForest] }
rivers: { mainCount: 6, reachCentre: true, tributaries: 2, minWidth: 30, maxWidth: 50, depth: 6, meander: 0.35, marshWidth: [2, 6] }
ponds: { perKm2: 3, minRadius: 15, maxRadius: 70, depth: 4, connectToRivers: 0.3 }
biomeHeight: { Swamp: { waterTarget: 0.5 } }
poles: { scaleWithWorld: true }
locations: { countMultiplier: auto, invertDistances: true }
# Optional (defaults shown):
# coastWidth: 150
# landFloor: 0.17
# seaDepth: 30
# mountains: wavelength 700, lift 0.4
# rivers: centreLake 90, bank 30, vanillaStreams false
";

        /// <summary>
        /// The reference text for every preset field. Its bracketed defaults repeat the numbers in
        /// the commented optional block of DefaultPreset (coastWidth 150, landFloor 0.17, seaDepth
        /// 30, wavelength 700, lift 0.4, centreLake 90, bank 30), and nothing ties the two texts
        /// together, so a default changed in one stays as it was in the other. Worked from its own
        /// rules for the 2500 m presets: countMultiplier auto gives (2500 / 10000)^2 = 0.0625,
        /// scaleWithWorld scales pole shapes by 0.25, minBaseHeight 0.4 sits at 80 m and landFloor
        /// 0.17 at 34 m, just above the 30 m water line.
        /// </summary>
        public const string Readme =
@"Configurable Biome Generation - presets
========================================

Every *.yaml / *.yml file in this folder is a preset. The new-world screen lists them in the
'Biome preset' drop-down (plus 'Vanilla (off)', the default). When you create a world with a
preset, the preset is copied next to the world save as <worldname>.cbg.yaml. That copy is what
the world uses from then on: editing or deleting the files here never changes an existing world,
and a world without a .cbg.yaml generates exactly like vanilla.

This README is rewritten every time the game starts. inverted-compact.yaml is only written when
it is missing, so your edits to it stay. Copy it to a new file name to make your own presets.

Units: distances are metres from the world centre. 'Base height' is Valheim's internal terrain
value before biome detail is added: x200 gives metres, the water line is 30 m (base 0.15).

Fields
------
name             Display name (shown in the log and the preview legend).

worldRadius      Radius of the playable world in metres (vanilla 10000). Allowed 1000..10000.
                 Replaces vanilla's 10000 everywhere the generator, the world edge (push-back,
                 wind, water drop), location placement and the minimap depend on it.

edgeSize         Width of the edge ocean past worldRadius (vanilla 500). The world ends at
                 worldRadius + edgeSize. Allowed 50..1000.

landRadius       Everything inside this radius is land (apart from the coast band and small
                 dips); between landRadius and worldRadius is a sea ring. Must be at most
                 worldRadius, and landRadius + borderNoise.amplitude must not pass worldRadius.

landShape        Optional: oval land instead of a circle (replaces landRadius). Missing = round.
  eastWest       Semi-axis (m) of the coastline towards east and west.
  northSouth     Semi-axis (m) towards north and south (keep it at about 1900 in a 2500 m world
                 so the coast stays clear of the Ashlands and Deep North).
  poleGap        [150] Least sea (m) between the coast and the Ashlands / Deep North regions.
                 Where the oval (plus border noise) would come closer, the coast is pulled back
                 locally; only the outer ~400 m move, the inner rings keep their shape. 0 = off.
  edgeGap        [150] Least sea (m) between the coast and worldRadius, the same way. 0 = off.
                 On oval land every ring border is an ellipse with both semi-axes the same
                 number of metres shorter than the coast's, so rings keep about the same width
                 all the way round and the extra east-west room goes to the middle (the
                 Mistlands grows most). Ring 'to' values count from the centre to the coast along
                 the shorter axis: to 0.82 lies 18% of that axis (342 m with northSouth 1900)
                 inside the coast. With eastWest 2300 / northSouth 1900 the Mistlands (to 0.21)
                 is an 800 x 400 m oval. Location distance limits, alt-biome slices, rivers and
                 ponds follow the oval too.

flattenCentre    Vanilla squeezes tall terrain within about 1000 m of the centre so the spawn
                 has no high mountains. false (default) turns that off; true keeps it.

borderNoise      Makes ring borders and the coast wobble instead of being perfect circles.
  amplitude      How far (m) a border wanders in or out. 0 = perfect circles.
  wavelength     Typical distance (m) between two bulges. The noise is seeded from the world seed.

borderBlend      [200] Width (m) of the band across each ring border where the terrain of the two
                 rings is mixed (half on each side, smooth), so biomes with different height rules
                 (Swamp vs Black Forest, Plains vs Mistlands...) meet without a step. Inside the land
                 radius the terrain is one smooth function of position whatever biome the game asks
                 for, so its 64 m terrain chunks always meet. 0 = no mixing.

borderBlendOverrides  Band width for particular borders, e.g. { Mistlands-Plains: 300,
                 Plains-Swamp: 120 } (either order). Default: Mistlands-Plains 300 (the Mistlands
                 height function is very different), Plains-Swamp and Swamp-BlackForest 120 (so
                 the Swamp stays wet up to its edges).

rings            The land biomes from the centre outwards. Each ring has:
  biome          Meadows, BlackForest, Swamp, Plains, Mistlands, Mountain, AshLands, DeepNorth or Ocean.
  to             Outer edge of the ring as a fraction of landRadius (0..1). Each 'to' must be
                 larger than the one before, and the last ring must end at 1.0 (the coast).

mountains        Where Mountain appears.
  coverage       Share of the land (inside landRadius) that should be Mountain, 0..0.6
                 (default 0.10). A smooth mountain layer raises the ground in the allowed rings
                 over wide foothills; its threshold is calibrated for each world seed so the
                 share comes out about right. Mountain is where the base height passes
                 minBaseHeight, as in vanilla, so the snow sits on the upper slopes.
                 Vanilla high ground counts too. 0 = only vanilla's own high ground.
  style          ridges (long ranges, default) or blobs (rounder massifs).
  wavelength     [700] Typical spacing (m) between ranges.
  lift           [0.4] Base height added at the core of a range (0.4 = peaks around 200 m).
  foothillWidth  [250] Metres over which the ground climbs from the surrounding land into a range.
                 The mountain layer is one continuous height field: wider = gentler slopes.
  minBaseHeight  Base height above which terrain becomes Mountain (vanilla 0.4).
  allowedRings   Ring biomes that may have mountains (e.g. [Swamp, BlackForest]). In the other
                 rings tall terrain is squeezed below the mountain line, like vanilla's spawn area.

rivers           The world's own rivers (vanilla's big rivers are off in preset worlds).
  mainCount      Main rivers, spread evenly round the circle with some jitter (0..16, 0 = none).
                 Each starts in the sea ring and winds inwards through every ring.
  reachCentre    true: the main rivers meet in a lake at the centre. false: they end at the
                 inner ring's edge.
  tributaries    Branches per main river (0..6); each ends in a pond.
  minWidth       Water width (m) upstream / at the centre (default 30).
  maxWidth       Water width (m) at the mouth (default 50).
  depth          Bed depth (m) below the water line along the whole river (default 6), so a
                 Karve or Longship can sail from the ocean to the centre.
  meander        0 = straight spokes .. 1 = very winding (default 0.35).
  centreLake     [90] Radius (m) of the centre lake.
  marshWidth     [2, 6] Width range (m) of the marsh shelf along the banks: a shallow, tufted
                 strip from about 1 m under water to 0.3 m above, varying every 20-40 m and
                 separately on each bank; the waterline itself wanders. Narrower in mountain
                 gorges and in the inner ring. Ponds get half of it.
  bank           [30] Narrowest bank (m) between the shelf and the terrain; banks widen with
                 the height they climb (about 3 m per metre, up to 200 m).
  vanillaStreams [false] Keep vanilla's small streams as well.
                 Rivers are carved last, after every biome and mountain adjustment, and the ring
                 biome continues along them (no Mountain biome in a river gorge).

ponds            Ponds and small lakes on the land rings (not in the inner ring, not on mountains).
  perKm2         How many per km2 of land (default 3).
  minRadius      Smallest radius in metres (default 15).
  maxRadius      Largest radius in metres (default 70). Shores are noise-shaped, not circles.
  depth          Depth below the water line in metres (default 4).
  connectToRivers  Share of the ponds that sit on a river (default 0.3).

biomeHeight      Per-biome terrain adjustment, e.g. { Swamp: { waterTarget: 0.25 } }.
  offset         Metres added to that biome's terrain (before rivers and ponds).
  waterTarget    Instead of guessing an offset: the share (0..0.95) of that biome's ground that
                 should lie under the water line before rivers and ponds. The offset is
                 calibrated for each world seed (for Swamp: measured on the finished terrain
                 of everything labelled Swamp). Default: Swamp waterTarget 0.5 (vanilla marsh
                 sits almost entirely under water in a world like this).

poles            Ashlands (south) and Deep North (north).
  scaleWithWorld true: vanilla's shapes, circle radii, offsets, the sea gap, the Ashlands
                 terrain/lava constants and the Ashlands water colour are scaled by
                 worldRadius / 10000, so both sit at their ends of the world past a sea gap.
                 false: vanilla sizes (in a small world they then mostly lie outside it).

locations        Points of interest (dungeons, bosses, traders, the start temple).
  countMultiplier  auto = (worldRadius / 10000)^2, or a number between 0 and 1. Every location
                 vanilla places keeps at least 1.
  invertDistances  true: vanilla's distance limits are mirrored over landRadius (vanilla's
                 centre becomes the coast), matching rings that run from Mistlands in the middle
                 to Meadows at the coast. false: they are only scaled by landRadius / 10000.
                 Ashlands- and Deep North-only locations are always scaled, never mirrored.
                 Distances to similar locations are scaled by worldRadius / 10000, and a ring
                 that has little room (the small Mistlands centre) gets fewer locations instead of
                 failing. Any location that ends below half its count gets a second pass with
                 looser altitude, slope, vegetation and spacing (never another biome); boss
                 altars, Haldor, Hildir (camp and cave), the Bog Witch and the start temple get a
                 third, looser pass if still missing (list: Locations / Guaranteed in the BepInEx
                 config). The log ends with a table of requested and placed counts.

Fields that are missing from a preset use the defaults described here, so a preset written by
an older version of the mod gets mountains, rivers, ponds and the Swamp adjustment as well.

Optional fields (defaults in brackets)
--------------------------------------
coastWidth       [150]  Band (m) inside landRadius where land blends down into the sea ring.
landFloor        [0.17] Base height low land is lifted to inside landRadius. 0.17 is just above
                        the water line once biome detail is added; lower values leave more lakes.
seaDepth         [30]   Depth (m) of the sea ring below the water line (deep enough for serpents).

Console commands (F5; launch the game with -console)
----------------------------------------------------
cbg_preview <preset> <seed> [size]   Writes <seed>_height.png, _biome.png, _rivers.png and
                                     _legend.txt to ../previews/ without loading a world. The
                                     legend checks that boats can reach the centre on every river.
                                     <preset> is a file name here (without .yaml) or 'vanilla'.
cbg_probe [x z]                      Biome, base height, terrain height and ring at a point of
                                     the loaded world (default: where you stand).
cbg_profile <angle> [step=2]         Walks a radius of the loaded world (0 = north, 90 = east)
                                     and writes the terrain the game builds there to
                                     ../previews/profile_<angle>.csv; logs the largest height
                                     jump near each ring border and the coast.
cbg_profile all [step=2] [angles=360] Sweeps every radius in the background; every jump over
                                     2.5 m per 2 m goes to ../previews/profile_all.csv and a
                                     summary by place (ring border, river bank, mountain...)
                                     goes to the console.
";
    }
}
