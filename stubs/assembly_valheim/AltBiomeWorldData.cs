// Stand-in for the game's biome map (AltBiomeWorldData): the biome and height of every point on a square grid over the world, filled once per world.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class AltBiomeWorldData
{
    const int MapSize = 2048;
    const float MapWorldSize = 21000f;

    public DateTime dt;
    public Heightmap.BiomeIndex[,] PointBiomes;
    public float[,] PointHeights;
    public bool PointsGenerated;
    World m_world;

    public AltBiomeWorldData(int size)
    {
        PointBiomes = new Heightmap.BiomeIndex[size, size];
        PointHeights = new float[size, size];
    }

    // The centre of grid cell index along one axis, in world metres.
    public static float MapSpaceToWorldSpace(int index) => (index + 0.5f) * (MapWorldSize / MapSize) - MapWorldSize * 0.5f;

    // Fills the whole grid on this one thread from the world generator's lookups. Its body is 294 bytes of IL, the size
    // BiomeMapParallelFix checks (Optimize=false); an edit here must keep that size.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void GenerateBiomePoints(World world)
    {
        AltBiomeWorldData data = new AltBiomeWorldData(MapSize);
        data.dt = DateTime.Now;
        Heightmap.BiomeIndex[,] biomes = data.PointBiomes;
        float[,] heights = data.PointHeights;
        for (int i = 0; i < MapSize; i++)
        {
            float wz = MapSpaceToWorldSpace(i);
            for (int j = 0; j < MapSize; j++)
            {
                float wx = MapSpaceToWorldSpace(j);
                Vector2 pos = new Vector2(wx, wz);
                if (pos.sqrMagnitude > 10500f * 10500f)
                {
                    biomes[j, i] = BiomeHelpers.ToBiomeIndex(Heightmap.Biome.Ocean);
                    heights[j, i] = -1000f;
                    continue;
                }
                Heightmap.Biome biome = WorldGenerator.instance.GetBiome(pos.x, pos.y, 0.02f, false);
                biomes[j, i] = BiomeHelpers.ToBiomeIndex(biome);
                heights[j, i] = WorldGenerator.instance.GetBiomeHeight(biome, pos.x, pos.y, out _, false, true);
            }
        }
        data.PointsGenerated = true;
        world.m_biomeData = data;
        data.m_world = world;
    }
}
