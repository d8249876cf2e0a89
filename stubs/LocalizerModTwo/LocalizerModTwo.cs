// Stand-in for a second mod with its own LocalizationManager copy (the same source, built into this assembly).
using BepInEx;
using LocalizationManager;

namespace LocalizerModTwo
{
    [BepInPlugin("standin.LocalizerModTwo", "LocalizerModTwo", "0.9.4")]
    public class LocalizerModTwo : BaseUnityPlugin
    {
        private void Awake() => Localizer.Load(this);
    }
}
