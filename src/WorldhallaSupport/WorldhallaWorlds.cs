/*
 * Looks up a world's bound generator GUID, yielding null when Worldhalla returns no generator.
 */
using Worldhalla.Plugin.Core.Extensions;

namespace ConfigurableBiomeGeneration.WorldhallaSupport
{
    internal static class WorldhallaWorlds
    {
        public static string BoundGeneratorGuid(World world) => world.GetGenerator()?.Guid; // the generator Worldhalla recorded for a world
    }
}
