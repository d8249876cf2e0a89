// Stand-in for a creature mod that bundles CreatureManager: its plug-in class registers three creatures (CreaturePack.CreaturePack).
using BepInEx;
using BepInEx.Configuration;
using CreatureManager;

namespace CreaturePack
{
    [BepInPlugin("standin.CreaturePack", "Creature Pack", "1.0.0")]
    public class CreaturePack : BaseUnityPlugin
    {
        public static ConfigEntry<float> spawnChance;

        private void Awake()
        {
            spawnChance = Config.Bind("Spawns", "Spawn chance", 50f, "Chance in percent that a creature of this mod spawns.");
            new Creature("Bear");
            new Creature("Fox");
            new Creature("Owl");
        }
    }
}
