/*
 * Decides from a plugin GUID and version whether another world-generation mod clashes with this
 * one, and whether a standalone preset should apply. The listed GUIDs must match exactly, ignoring
 * case; riverheim and bettercontinents match anywhere within the GUID, also ignoring case.
 */
using System;

namespace ConfigurableBiomeGeneration.Core
{
  public static class ModCompatRules
  {
    public static readonly Version RiverheimWorldhallaVersion = new Version(1, 3, 0);

    private static readonly string[] ExpandWorldGuids =
    {
      "expand_world_size",
      "expand_world_data",
      "expand_world_rivers"
    };

    /// <summary>
    /// A null version counts as legacy, so a riverheim plugin with an unknown version is treated as
    /// older than 1.3.0.
    /// </summary>
    public static bool IsLegacyRiverheim(string guid, Version version) =>
      guid != null
      && guid.IndexOf("riverheim", StringComparison.OrdinalIgnoreCase) >= 0
      && (version == null || version < RiverheimWorldhallaVersion);

    public static bool Conflicts(string guid, Version version)
    {
      if (guid == null) return false;
      foreach (var id in ExpandWorldGuids)
        if (string.Equals(guid, id, StringComparison.OrdinalIgnoreCase)) return true;
      return IsLegacyRiverheim(guid, version)
        || guid.IndexOf("bettercontinents", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// The preset applies when no Worldhalla generator GUID is given, or when it equals ours
    /// exactly, with case counted.
    /// </summary>
    public static bool StandalonePresetApplies(string worldhallaGeneratorGuid, string ownGeneratorGuid) =>
      string.IsNullOrEmpty(worldhallaGeneratorGuid)
      || string.Equals(worldhallaGeneratorGuid, ownGeneratorGuid, StringComparison.Ordinal);
  }
}
