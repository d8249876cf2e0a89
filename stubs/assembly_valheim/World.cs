// Stand-in for the game's world description (World): name, seed and id, and its biome map once filled.
public class World
{
    public string m_name = "";
    public int m_seed;
    public long m_uid;
    // The main menu's background world.
    public bool m_menu;
    public AltBiomeWorldData m_biomeData;
}
