// Stand-in for the game's biome variant (AltBiome), with the plants it adds to its biome.
using System.Collections.Generic;

public class AltBiome
{
    public List<ZoneSystem.ZoneVegetation> m_addVegetation = new List<ZoneSystem.ZoneVegetation>();
}
