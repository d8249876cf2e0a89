// Stand-in for the game's terrain heightmap (Heightmap).
using System;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512,
    }

    // Stand-in: the one biome of this square of terrain, m_width * m_scale wide around its position.
    public Biome m_biome;
    public int m_width = 32;
    public float m_scale = 1f;

    // The biome of the terrain under a point; None where there is no terrain.
    public static Biome FindBiome(Vector3 point)
    {
        foreach (Heightmap heightmap in FindObjectsOfType<Heightmap>())
        {
            Vector3 center = heightmap.transform.position;
            float half = heightmap.m_width * heightmap.m_scale / 2f;
            if (Mathf.Abs(point.x - center.x) <= half && Mathf.Abs(point.z - center.z) <= half) return heightmap.m_biome;
        }
        return Biome.None;
    }

    // A biome as a dense index, for the biome map's arrays (BiomeHelpers.ToBiomeIndex).
    public enum BiomeIndex
    {
        None,
        Meadows,
        Swamp,
        Mountain,
        BlackForest,
        Plains,
        AshLands,
        DeepNorth,
        Ocean,
        Mistlands,
    }
}
