/*
 * Gives a ground height that blends biome heights across a 64 m grid whose vertices sit at −32 +
 * 64k, so biome borders don't show as steps. The biome is read at the four surrounding vertices,
 * and each biome's own height at the point is blended with smoothstep weights.
 */
using System;

namespace ConfigurableBiomeGeneration.Core
{
    public static class TerrainMesh
    {
        public const float ChunkSize = 64f;

        public static float Height(float x, float z, Func<float, float, BiomeId> biomeAt, Func<BiomeId, float, float, float> heightOf)
        {
            // Example: x = 40 gives floor(72 / 64) = 1, so vx = 32 and the point lies 8 m into its
            // cell.
            float vx = (float)Math.Floor((x + 32f) / ChunkSize) * ChunkSize - 32f;
            float vz = (float)Math.Floor((z + 32f) / ChunkSize) * ChunkSize - 32f;
            BiomeId b00 = biomeAt(vx, vz);
            BiomeId b10 = biomeAt(vx + ChunkSize, vz);
            BiomeId b01 = biomeAt(vx, vz + ChunkSize);
            BiomeId b11 = biomeAt(vx + ChunkSize, vz + ChunkSize);
            if (b00 == b10 && b00 == b01 && b00 == b11) return heightOf(b00, x, z);
            float u = SmoothStep((x - vx) / ChunkSize), v = SmoothStep((z - vz) / ChunkSize);
            float h00 = heightOf(b00, x, z), h10 = heightOf(b10, x, z), h01 = heightOf(b01, x, z), h11 = heightOf(b11, x, z);
            return Lerp(Lerp(h00, h10, u), Lerp(h01, h11, u), v);
        }
        private static float Lerp(float a, float b, float t) { return a + (b - a) * t; }
        private static float SmoothStep(float t) { t = t < 0 ? 0 : t > 1 ? 1 : t; return t * t * (3 - 2 * t); }
    }
}
