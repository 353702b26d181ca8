/*
 * Answers Worldhalla's per-point queries for one generated preset world. Biome and height lookups
 * call the vanilla engine inside an ActiveWorld scope for this world's shape, opened and closed on
 * every call. Pole checks go straight to PoleMath with the same shape.
 */
using ConfigurableBiomeGeneration.Core;
using ConfigurableBiomeGeneration.Game;
using UnityEngine;
using Worldhalla.API.World;

namespace ConfigurableBiomeGeneration.WorldhallaSupport
{
    /// <summary>A generated preset world as Worldhalla queries it: biomes, heights and pole regions come from the shape.</summary>
    public sealed class WorldState : IWorldState, IWorldGeography
    {
        private readonly Shape _shape;
        private readonly WorldGenerator _engine;

        internal WorldState(Shape shape, WorldGenerator engine)
        {
            _shape = shape;
            _engine = engine;
        }

        public Biome GetBiome(float x, float y)
        {
            using (ActiveWorld.Use(_shape))
                return (Biome)_engine.GetBiome(x, y, 0.02f, false);
        }

        public float GetForestation(float x, float y)
        {
            // This depends only on position, not on the preset's shape or the engine.
            float noise = DUtils.Fbm(new Vector3(x, 0f, y) * 0.01f * 0.4f, 3, 1.6f, 0.7f);
            return 1f - noise / 2.15f;
        }

        public IWorldState.PointData RenderPoint(float x, float y, Biome biome)
        {
            float height;
            Color mask;
            using (ActiveWorld.Use(_shape))
                height = _engine.GetBiomeHeight((Heightmap.Biome)biome, x, y, out mask, false, true);

            var point = default(IWorldState.PointData);
            point.biome = biome;
            point.height = height - 30f;
            // The height mask's four channels map to dirt, snow, pave and fertility. Lava reuses
            // the alpha channel for AshLands points and is zero everywhere else.
            point.dirt = mask.r;
            point.snow = mask.g;
            point.pave = mask.b;
            point.fertility = mask.a;
            point.lava = (Heightmap.Biome)biome == Heightmap.Biome.AshLands ? mask.a : 0f;
            return point;
        }

        public float WorldSize => 2f * _shape.W;

        public bool IsAshlands(float x, float y) => PoleMath.IsAshlands(_shape, x, y);

        public bool IsDeepNorth(float x, float y) => PoleMath.IsDeepNorth(_shape, x, y);

        public float GetAshlandsOceanGradient(float x, float y) => PoleMath.AshlandsOceanGradient(_shape, x, y);

        public float GetDeepNorthWaveFade(float x, float y) => PoleMath.DeepNorthWaveFade(_shape, x, y);
    }
}
