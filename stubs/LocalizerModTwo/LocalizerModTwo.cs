// Stand-in for a second mod with its own LocalizationManager copy (the same source, built into this assembly).
using BepInEx;
using LocalizationManager;

namespace LocalizerModTwo
{
    // Its GUID sorts after braterix.ValPerfPatcher: its copy is patched at the first SetupLanguage.
    [BepInPlugin("standin.LocalizerModTwo", "LocalizerModTwo", "0.9.4")]
    public class LocalizerModTwo : BaseUnityPlugin
    {
        private void Awake() => Localizer.Load(this);
    }
}
