// Stand-in for the Seasonality mod's settings (Configs).
using BepInEx.Configuration;

namespace Seasonality
{
    public static class Configs
    {
        public static ConfigEntry<Season> m_season;
        public static ConfigEntry<Toggle> m_waterFreezes;
    }
}
