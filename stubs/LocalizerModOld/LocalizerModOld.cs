// Stand-in for a mod that bundles an older LocalizationManager copy, whose members look different.
using BepInEx;
using LocalizationManager;

namespace LocalizerModOld
{
    // Its GUID sorts before braterix.ValPerfPatcher, so it loads before Plugin, whose log line counts its copy.
    [BepInPlugin("a.standin.LocalizerModOld", "LocalizerModOld", "0.3.1")]
    public class LocalizerModOld : BaseUnityPlugin
    {
        private void Awake() => Localizer.Load(this);
    }
}
