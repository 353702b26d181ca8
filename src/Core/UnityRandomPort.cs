/*
 * Reproduces a seeded integer generator, then draws the world's noise offsets and its river and
 * stream seeds from the world seed in a fixed order.
 */
using System;

namespace ConfigurableBiomeGeneration.Core
{
    // The random number generator behind Random.InitState and Random.Range, ported so the extra world
    // layers can be made from the seed on their own.
    public sealed class UnityRandomPort
    {
        private uint _s0, _s1, _s2, _s3;

        /// <summary>
        /// The four state words are chained from the seed by multiply-and-add, which wraps around.
        /// </summary>
        public UnityRandomPort(int seed)
        {
            _s0 = (uint)seed;
            _s1 = _s0 * 1812433253u + 1u;
            _s2 = _s1 * 1812433253u + 1u;
            _s3 = _s2 * 1812433253u + 1u;
        }

        public uint Next()
        {
            // Each call shifts the state along by one word and mixes the oldest word into the
            // newest; the new word is returned.
            uint t = _s0 ^ (_s0 << 11);
            _s0 = _s1; _s1 = _s2; _s2 = _s3;
            _s3 = (_s3 ^ (_s3 >> 19)) ^ t ^ (t >> 8);
            return _s3;
        }

        // Unity's integer Range is Next() % (max - min) added to min.
        public int Range(int min, int max) { return min == max ? min : min + (int)(Next() % (uint)(max - min)); }

        // The noise offsets and noise seeds drawn from the world seed, in the order they are drawn.
        public static void WorldOffsets(int seed, out float o0, out float o1, out float o2, out float o3, out float o4, out int riverSeed, out int streamSeed)
        {
            // Draw order matters: o4 comes after both seeds, so moving any line changes every
            // later value.
            var rng = new UnityRandomPort(seed);
            o0 = rng.Range(-10000, 10000);
            o1 = rng.Range(-10000, 10000);
            o2 = rng.Range(-10000, 10000);
            o3 = rng.Range(-10000, 10000);
            // In the default unchecked context max − min wraps to −1, so the divisor here is
            // 4294967295.
            riverSeed = rng.Range(int.MinValue, int.MaxValue);
            streamSeed = rng.Range(int.MinValue, int.MaxValue);
            o4 = rng.Range(-10000, 10000);
        }
    }
}
