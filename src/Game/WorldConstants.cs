/*
 * Answers each radius, edge and pole constant of the game's distance formulas from the shape
 * active on the calling thread. When no shape is set, it falls back to the game's own literal.
 * Every value is recomputed from ActiveWorld.Current on each call, so answers follow scope changes
 * immediately. The double overloads only widen the float result. Radius and world-end values come
 * from the shape's R and W, edge values from EdgeOffset and EdgeScale, and every pole value from a
 * single polar scale factor.
 */
namespace ConfigurableBiomeGeneration.Game
{
    /// <summary>
    /// The game's distance-formula constants for the world being played, answered from <see cref="ActiveWorld.Current"/>:
    /// the loaded world's shape normally, and the pending preset during new-world generation and in previews.
    /// Without a shape the values are vanilla's, so patching a formula to read <see cref="RadiusF"/>
    /// instead of the literal changes nothing in a vanilla world.
    /// </summary>
    public static class WorldConstants
    {
        /// <summary>
        /// Current, not TerrainShape: these answers follow a scope or the loaded world even when
        /// the add-on owns the loaded world's terrain.
        /// </summary>
        private static ConfigurableBiomeGeneration.Core.Shape S => ActiveWorld.Current;

        /// <summary>World radius (= vanilla WorldGenerator.worldRadius).</summary>
        public static float RadiusF() => S?.R ?? 10000f;
        /// <summary>(double)<see cref="RadiusF"/> as a convenience for the double-typed patch sites.</summary>
        public static double RadiusD() => RadiusF();
        /// <summary>-worldRadius (= vanilla -10000).</summary>
        public static float NegRadiusF() => -(S?.R ?? 10000f);
        public static double NegRadiusD() => NegRadiusF();

        /// <summary>Distance from the centre where the world ends (= vanilla worldRadius + edgeSize = 10500).</summary>
        public static float WaterEdgeF() => S?.W ?? 10500f;
        public static double WaterEdgeD() => WaterEdgeF();
        /// <summary>The square of <see cref="WaterEdgeF"/> (= vanilla 10500*10500).</summary>
        public static float WaterEdgeSqrF() { var w = WaterEdgeF(); return w * w; }
        /// <summary>
        /// The square is taken in float before widening. For 10500 it is 110250000, which a float
        /// holds exactly, but other world ends may round.
        /// </summary>
        public static double WaterEdgeSqrD() => WaterEdgeSqrF();
        /// <summary>Where the edge starts pushing a player: world end - 80 (= vanilla 10420).</summary>
        public static float PushStartF() => S == null ? 10420f : S.W - 80f;
        /// <summary>
        /// Both formulas keep vanilla's gaps below the world end: 80 m for the push and 10 m for
        /// the drop. For example, a world end of 2600 gives 2520 and 2590.
        /// </summary>
        public static double PushStartD() => PushStartF();
        /// <summary>World end - 10 (= vanilla 10490).</summary>
        public static float EdgeDropF() => S == null ? 10490f : S.W - 10f;
        public static double EdgeDropD() => EdgeDropF();

        /// <summary>The shape's counterpart of vanilla's 10100 edge constant.</summary>
        public static float Edge100F() => S?.EdgeOffset(10100f) ?? 10100f;
        /// <summary>
        /// Without a shape, the literal comes back unchanged.
        /// </summary>
        public static double Edge100D() => Edge100F();
        /// <summary>The shape's counterpart of vanilla's 10150 edge constant.</summary>
        public static float Edge150F() => S?.EdgeOffset(10150f) ?? 10150f;
        public static double Edge150D() => Edge150F();
        /// <summary>600 scaled by the shape's edge scale (= vanilla 600).</summary>
        public static float EdgeFade600F() => 600f * (S?.EdgeScale ?? 1f);
        /// <summary>
        /// Example: an EdgeScale of 0.25 gives 150.
        /// </summary>
        public static double EdgeFade600D() => EdgeFade600F();

        /// <summary>
        /// One polar scale drives every pole constant below, so their ratios stay vanilla's. With
        /// PoleScale 0.25, the circle radius is 3000, the offset 1000, the sea gap 100 and the
        /// wobble 25.
        /// </summary>
        private static float P => S?.PoleScale ?? 1f;
        /// <summary>Deep North / Ashlands circle radius: 12000 * polar scale (= vanilla 12000).</summary>
        public static float PoleRadiusF() => 12000f * P;
        public static double PoleRadiusD() => PoleRadiusF();
        /// <summary>Pole circle offset: 4000 * polar scale (= vanilla 4000).</summary>
        public static float PoleOffsetF() => 4000f * P;
        public static double PoleOffsetD() => PoleOffsetF();
        /// <summary>Ashlands circle offset: -4000 * polar scale (= vanilla -4000).</summary>
        public static float AshlandsYOffsetF() => -4000f * P;
        /// <summary>Ashlands minimum distance: 12000 * polar scale (= vanilla 12000).</summary>
        public static float AshlandsMinDistanceF() => 12000f * P;
        /// <summary>Pole noise amplitude: 100 * polar scale (= vanilla 100).</summary>
        public static float PoleWobbleF() => 100f * P;
        public static double PoleWobbleD() => PoleWobbleF();
        /// <summary>Sea gap at each pole: 400 * polar scale (= vanilla 400).</summary>
        public static float PoleGapF() => 400f * P;
        public static double PoleGapD() => PoleGapF();
        /// <summary>300 * polar scale (= vanilla 300).</summary>
        public static float PoleGradientF() => 300f * P;
        public static double PoleGradientD() => PoleGradientF();
        /// <summary>200 * polar scale (= vanilla 200).</summary>
        public static float PoleWaveFadeF() => 200f * P;
        public static double PoleWaveFadeD() => PoleWaveFadeF();
        /// <summary>1000 * polar scale (= vanilla 1000) and 7500 * polar scale (= vanilla 7500).</summary>
        public static float AshlandsRidgeF() => 1000f * P;
        public static double AshlandsRidgeD() => AshlandsRidgeF();
        /// <summary>
        /// Example with PoleScale 0.25: the ridge is 250 and the fade 1875.
        /// </summary>
        public static float AshlandsXFadeF() => 7500f * P;
        public static double AshlandsXFadeD() => AshlandsXFadeF();
    }
}
