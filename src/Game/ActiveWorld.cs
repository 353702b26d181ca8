/*
 * Holds the world shape that distance and terrain formulas read. One process-wide slot holds the
 * loaded world's shape, and one per-thread slot can override it for a while. SetGlobal replaces
 * the loaded world's shape, its generator and its add-on ownership flag together, then notifies
 * GlobalChanged subscribers. Use opens a Scope that overrides the shape on the calling thread
 * only. Scopes must be disposed on the same thread, in the reverse order of opening, so each one
 * restores the slot it replaced.
 */
using System;
using ConfigurableBiomeGeneration.Core;

namespace ConfigurableBiomeGeneration.Game
{
    /// <summary>
    /// Which world shape the distance formulas currently use. Game patches read it only through
    /// <see cref="WorldConstants"/>.
    ///
    /// Two slots. <see cref="Global"/> is the loaded world's shape. <see cref="Current"/> is the shape
    /// scoped to the calling thread (new-world generation, previews), or, with no scope active, the
    /// global, so a preview or a new world does not change the shape in use for the world already loaded.
    /// </summary>
    internal static class ActiveWorld
    {
        private static Shape s_global;
        /// <summary>
        /// t_hasOverride is kept apart from t_override so that a scope can hold a null shape. A
        /// scope with null still hides the global shape, and formulas on this thread then give
        /// vanilla answers even while a preset world is loaded.
        /// </summary>
        [ThreadStatic] private static Shape t_override;
        [ThreadStatic] private static bool t_hasOverride;

        /// <summary>The shape on this thread: a scope, or the loaded world.</summary>
        public static Shape Current => t_hasOverride ? t_override : s_global;

        /// <summary>The loaded world's shape (null = vanilla or no world loaded).</summary>
        public static Shape Global => s_global;

        /// <summary>
        /// The loaded world's generator belongs to Worldhalla; terrain answers then do not use the global shape.
        /// </summary>
        public static bool WorldhallaOwned => s_worldhallaOwned;
        private static bool s_worldhallaOwned;
        private static WorldGenerator s_engine;

        /// <summary>The shape terrain answers use: a scope, else the loaded world's shape unless Worldhalla owns it.</summary>
        public static Shape TerrainShape => t_hasOverride ? t_override : (s_worldhallaOwned ? null : s_global);

        /// <summary>
        /// The generator asked for terrain: the engine handed to <see cref="SetGlobal(Shape, WorldGenerator, bool)"/>,
        /// otherwise the current instance.
        /// </summary>
        public static WorldGenerator TerrainGenerator => s_engine ?? WorldGenerator.instance;

        public static event Action<Shape> GlobalChanged;

        /// <summary>
        /// Makes <paramref name="shape"/> the loaded world's distance formula.
        /// </summary>
        public static void SetGlobal(Shape shape)
        {
            SetGlobal(shape, null, false);
        }

        public static void SetGlobal(Shape shape, WorldGenerator engine, bool worldhallaOwned)
        {
            s_global = shape;
            // With no shape, the engine and the ownership flag are cleared whatever was passed.
            // TerrainGenerator then falls back to WorldGenerator.instance, and WorldhallaOwned
            // reads false.
            s_engine = shape == null ? null : engine;
            s_worldhallaOwned = shape != null && worldhallaOwned;
            // Subscribers run only after all three fields are set, so a handler that reads Global,
            // TerrainShape or TerrainGenerator sees the new state.
            GlobalChanged?.Invoke(shape);
        }

        public static Scope Use(Shape shape)
        {
            return new Scope(shape);
        }

        public readonly struct Scope : IDisposable
        {
            private readonly Shape _previous;
            private readonly bool _hadPrevious;
            /// <summary>
            /// Records the thread's previous override, including whether there was one, so nested
            /// scopes unwind correctly. Disposing an outer scope before an inner one restores the
            /// wrong shape.
            /// </summary>
            public Scope(Shape shape)
            {
                _previous = t_override;
                _hadPrevious = t_hasOverride;
                t_override = shape;
                t_hasOverride = true;
            }
            public void Dispose()
            {
                t_override = _previous;
                t_hasOverride = _hadPrevious;
            }
        }
    }
}
