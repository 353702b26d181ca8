/*
 * Holds the add-on's identifiers and a small lock-guarded handoff. BeginInitialize arms it for a
 * world's seed, Generated stores the shape and generator produced for that seed, and TakeLoaded
 * hands them out once and disarms it. Calls must run in that order; a Generated call for another
 * seed, or outside a load, is dropped. BoundGeneratorGuid asks the add-on, through a non-inlined
 * helper, which generator a world is bound to.
 */
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;

namespace ConfigurableBiomeGeneration.Game
{
    /// <summary>
    /// The part of the Worldhalla integration that is safe when Worldhalla is absent.
    /// All Worldhalla type and API references live in ConfigurableBiomeGeneration.WorldhallaSupport,
    /// which is reached only when the plugin GUID is present.
    /// </summary>
    internal static class WorldhallaLink
    {
        public const string PluginGuid = "dev.gurebu.worldhalla";
        public const string GeneratorGuid = "ValvoVex.ConfigurableBiomeGeneration";
        private static readonly object Lock = new object();

        private static bool s_loading;
        private static int s_loadingSeed;
        private static Core.Shape s_shape;
        private static WorldGenerator s_engine;

        public static bool Loaded => Chainloader.PluginInfos.ContainsKey(PluginGuid);

        /// <summary>
        /// The generator GUID Worldhalla has bound to the world, or null when Worldhalla is absent or the
        /// question fails (logged as a warning).
        /// </summary>
        public static string BoundGeneratorGuid(World world)
        {
            if (world == null || !Loaded) return null;
            // Any exception, including a failure to load the add-on's types, becomes null with a
            // warning, so the world is handled as vanilla-format.
            try { return ReadBoundGuid(world); }
            catch (System.Exception ex)
            {
                Log.Warning($"Could not ask Worldhalla which generator world '{world.m_name}' uses ({ex.GetType().Name}: {ex.Message}); treating it as a vanilla-format world.");
                return null;
            }
        }

        /// <summary>
        /// NoInlining keeps the add-on's types out of the calling method. They are resolved only
        /// when this helper runs, after Loaded has been checked.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string ReadBoundGuid(World world)
        {
            return WorldhallaSupport.WorldhallaWorlds.BoundGeneratorGuid(world);
        }

        /// <summary>
        /// Marks the start of loading <paramref name="world"/>, so the shape generated for its seed can be
        /// taken afterwards.
        /// </summary>
        public static void BeginInitialize(World world)
        {
            lock (Lock)
            {
                // Menu worlds never arm the handoff, and a null world disarms it.
                s_loading = world != null && !world.m_menu;
                s_loadingSeed = world?.m_seed ?? 0;
                s_shape = null;
                s_engine = null;
            }
        }

        public static void Generated(int seed, Core.Shape shape, WorldGenerator engine)
        {
            lock (Lock)
            {
                if (s_loading && seed == s_loadingSeed)
                {
                    s_shape = shape;
                    s_engine = engine;
                }
            }
        }

        public static bool TakeLoaded(out Core.Shape shape, out WorldGenerator engine)
        {
            lock (Lock)
            {
                shape = s_shape;
                engine = s_engine;
                // Taking always disarms and clears the handoff, so a second call returns false
                // until the next BeginInitialize. The engine is handed out even when the shape is
                // null.
                s_loading = false;
                s_shape = null;
                s_engine = null;
                return shape != null;
            }
        }
    }
}
