// Stand-in for the game's biome helpers (BiomeHelpers): a biome flag to its dense index.
public static class BiomeHelpers
{
    public static Heightmap.BiomeIndex ToBiomeIndex(Heightmap.Biome biome)
    {
        switch (biome)
        {
            case Heightmap.Biome.Meadows: return Heightmap.BiomeIndex.Meadows;
            case Heightmap.Biome.Swamp: return Heightmap.BiomeIndex.Swamp;
            case Heightmap.Biome.Mountain: return Heightmap.BiomeIndex.Mountain;
            case Heightmap.Biome.BlackForest: return Heightmap.BiomeIndex.BlackForest;
            case Heightmap.Biome.Plains: return Heightmap.BiomeIndex.Plains;
            case Heightmap.Biome.AshLands: return Heightmap.BiomeIndex.AshLands;
            case Heightmap.Biome.DeepNorth: return Heightmap.BiomeIndex.DeepNorth;
            case Heightmap.Biome.Ocean: return Heightmap.BiomeIndex.Ocean;
            case Heightmap.Biome.Mistlands: return Heightmap.BiomeIndex.Mistlands;
            default: return Heightmap.BiomeIndex.None;
        }
    }
}
