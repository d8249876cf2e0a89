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
