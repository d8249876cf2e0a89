// Stand-in for the Seasonality mod's season timer (SeasonTime).
namespace Seasonality
{
    public static class SeasonTime
    {
        public static Season m_currentSeason;
    }
}
