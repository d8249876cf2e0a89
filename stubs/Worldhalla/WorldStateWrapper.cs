// Stand-in for Worldhalla's built world (WorldStateWrapper): its biome and height lookups, safe on any thread.
using System;
using UnityEngine;

namespace Worldhalla.Plugin.Core
{
    public class WorldStateWrapper
    {
        readonly int m_seed;
        readonly float m_scale;

        public WorldStateWrapper(int seed, byte[] settings)
        {
            m_seed = seed;
            m_scale = settings.Length > 0 ? 1f + settings[0] / 64f : 1f;
        }

        // Bands of biomes that bend with the seed.
        public Heightmap.Biome GetBiome(float wx, float wy)
        {
            double band = (Math.Sqrt(wx * wx + wy * wy) + Math.Sin(wx * 0.002 + m_seed) * 800.0) / (1500.0 * m_scale);
            switch ((int)band)
            {
                case 0: return Heightmap.Biome.Meadows;
                case 1: return Heightmap.Biome.BlackForest;
                case 2: return Heightmap.Biome.Swamp;
                case 3: return Heightmap.Biome.Mountain;
                case 4: return Heightmap.Biome.Plains;
                case 5: return Heightmap.Biome.Ocean;
                default: return Heightmap.Biome.Mistlands;
            }
        }

        public float GetHeight(Heightmap.Biome biome, float wx, float wy, out Color mask)
        {
            mask = new Color(0f, 0f, 0f, 0f);
            float wave = (float)(Math.Cos(wx * 0.007 - m_seed) * Math.Sin(wy * 0.009)) * 6f * m_scale;
            return biome == Heightmap.Biome.Ocean ? 5f + wave : biome == Heightmap.Biome.Mountain ? 90f + wave * 5f : 35f + wave;
        }
    }
}
