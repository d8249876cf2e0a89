// Stand-in for the game's world generator (WorldGenerator): biome and height lookups that depend only on the world's seed and the place.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class WorldGenerator
{
    public static WorldGenerator instance;

    public World m_world;

    // The game prepares its world data here before the world is used; world-generation mods hook it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Pregenerate()
    {
    }

    // Rings of biomes around the centre, each 500 m square switched by the seed; plain arithmetic, so safe on any thread.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Heightmap.Biome GetBiome(float wx, float wy, float oceanMargin, bool plainBiomesOnly)
    {
        float distance = (float)Math.Sqrt(wx * wx + wy * wy);
        if (distance > 10000f)
        {
            return wy > 0f ? Heightmap.Biome.DeepNorth : Heightmap.Biome.AshLands;
        }
        int cell = Cell(wx, wy);
        if (distance > 600f && cell % 11 == 0)
        {
            return Heightmap.Biome.Ocean;
        }
        bool odd = (cell & 1) == 1;
        if (distance < 2000f) return Heightmap.Biome.Meadows;
        if (distance < 4000f) return odd ? Heightmap.Biome.Swamp : Heightmap.Biome.BlackForest;
        if (distance < 6500f) return odd ? Heightmap.Biome.Mountain : Heightmap.Biome.Plains;
        return Heightmap.Biome.Mistlands;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetBiomeHeight(Heightmap.Biome biome, float wx, float wy, out Color mask, bool preGeneration, bool noMask)
    {
        mask = noMask ? default : new Color(0f, 0f, 0f, 0f);
        float wave = (float)(Math.Sin(wx * 0.01 + (m_world?.m_seed ?? 0)) * Math.Cos(wy * 0.013)) * 4f;
        switch (biome)
        {
            case Heightmap.Biome.Ocean: return 10f + wave;
            case Heightmap.Biome.Swamp: return 29f + wave * 0.25f;
            case Heightmap.Biome.Mountain: return 80f + wave * 10f;
            case Heightmap.Biome.Plains: return 35f + wave * 0.5f;
            default: return 40f + wave;
        }
    }

    int Cell(float wx, float wy)
    {
        int seed = m_world?.m_seed ?? 0;
        unchecked
        {
            int h = seed * 73856093 ^ (int)Math.Floor(wx / 500f) * 19349663 ^ (int)Math.Floor(wy / 500f) * 83492791;
            h ^= h >> 13;
            h *= 0x5bd1e995;
            return (h ^ (h >> 15)) & int.MaxValue;
        }
    }
}
