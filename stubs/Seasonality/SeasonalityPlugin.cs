// Stand-in for the Seasonality mod's plug-in (SeasonalityPlugin): its season settings and the season change.
using BepInEx;
using UnityEngine;

namespace Seasonality
{
    [BepInPlugin("RustyMods.Seasonality", "Seasonality", "3.8.4")]
    public class SeasonalityPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            Configs.m_season = Config.Bind("1 - Seasons", "Season", Season.Winter, "The current season");
            Configs.m_waterFreezes = Config.Bind("2 - Water", "Water freezes", Toggle.On, "Water freezes in winter");
            SeasonTime.m_currentSeason = Configs.m_season.Value;
            Configs.m_season.SettingChanged += (_, _) =>
            {
                SeasonTime.m_currentSeason = Configs.m_season.Value;
                OnSeasonChange();
            };
            Configs.m_waterFreezes.SettingChanged += (_, _) => OnSeasonChange();
        }

        // Freezes or thaws every frozen water zone, then shows or hides the shore ice.
        public static void OnSeasonChange()
        {
            foreach (FrozenZones zone in Object.FindObjectsOfType<FrozenZones>())
            {
                if (FrozenZones.Frozen) zone.FreezeWater();
                else zone.ThawWater();
            }
            SeasonalIceMineRock.UpdateAll();
        }
    }

    public enum Season { Spring, Summer, Fall, Winter }

    public enum Toggle { Off, On }
}
