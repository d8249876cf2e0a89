// Stand-in for a mod that bundles its own LocalizationManager copy and ships English and German words.
using BepInEx;
using BepInEx.Configuration;
using LocalizationManager;

namespace LocalizerModOne
{
    // Its GUID sorts before braterix.ValPerfPatcher, so it loads before Plugin, whose log line counts its copy.
    [BepInPlugin("a.standin.LocalizerModOne", "LocalizerModOne", "1.2.0")]
    public class LocalizerModOne : BaseUnityPlugin
    {
        private void Awake()
        {
            ConfigEntry<int> weight = Config.Bind("General", "Carry weight", 150, "How much the belt carries.");
            Localizer.Load(this);
            Localizer.AddPlaceholder("lmo_belt_description", "weight", () => weight.Value.ToString());
        }
    }
}
