// Stand-in for Creature Level & Loot Control's plug-in class and the settings of its map circles (CreatureLevelControl.CreatureLevelControl).
using BepInEx;
using BepInEx.Configuration;

namespace CreatureLevelControl
{
    public enum DifficultySecondFactor
    {
        None,
        Distance,
        BossKills,
    }

    public enum Toggle
    {
        Off,
        On,
    }

    [BepInPlugin("org.bepinex.plugins.creaturelevelcontrol", "Creature Level & Loot Control", "2.5.0")]
    public class CreatureLevelControl : BaseUnityPlugin
    {
        public static ConfigEntry<DifficultySecondFactor> difficultySecondFactor;
        public static ConfigEntry<Toggle> displayDistanceFromSpawnCircles;

        private void Awake()
        {
            difficultySecondFactor = Config.Bind("1 - General", "Second factor for difficulty",
                DifficultySecondFactor.None, "What raises creature levels besides the world level.");
            displayDistanceFromSpawnCircles = Config.Bind("1 - General", "Display distance circles on the map",
                Toggle.Off, "Draws the level circles on the map when the second factor is Distance.");
        }
    }
}
