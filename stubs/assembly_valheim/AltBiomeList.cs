// Stand-in for the game's list of biome variants (AltBiomeList).
using System.Collections.Generic;

public class AltBiomeList
{
    public static List<AltBiome> m_altBiomes = new List<AltBiome>();
}
