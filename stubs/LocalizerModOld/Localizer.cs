// Stand-in for an older LocalizationManager copy that a mod bundles (LocalizationManager.Localizer): it keeps the translation objects themselves, not weak references.
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;

namespace LocalizationManager
{
    /// <summary>
    /// Each time the game sets up a language, reads the mod's own translation files (compiled in) and files named
    /// "&lt;mod name&gt;.&lt;language&gt;.txt" anywhere in the BepInEx folder again. Lines are "key: text".
    /// </summary>
    public static class Localizer
    {
        /// <summary>Not the library's: how many times LoadLocalization has searched for and read the files.</summary>
        public static int FileReads;

        private static BaseUnityPlugin _plugin;
        private static readonly Dictionary<string, Dictionary<string, string>> loadedTexts =
            new Dictionary<string, Dictionary<string, string>>();
        private static readonly ConditionalWeakTable<Localization, string> localizationLanguage =
            new ConditionalWeakTable<Localization, string>();
        private static readonly List<Localization> localizationObjects = new List<Localization>();

        public static void Load(BaseUnityPlugin plugin)
        {
            _plugin = plugin;
            new Harmony(plugin.Info.Metadata.GUID + ".LocalizationManager").Patch(
                AccessTools.Method(typeof(Localization), nameof(Localization.SetupLanguage)),
                postfix: new HarmonyMethod(typeof(Localizer), nameof(LoadLocalization)));
        }

        private static void LoadLocalization(Localization __instance, string language)
        {
            FileReads++;
            var texts = new Dictionary<string, string>();
            foreach (string name in language == "English" ? new[] { "English" } : new[] { "English", language })
            {
                using (Stream own = typeof(Localizer).Assembly.GetManifestResourceStream("translations." + name + ".txt"))
                    if (own != null) Parse(new StreamReader(own).ReadToEnd(), texts);
                foreach (string file in Directory.GetFiles(Paths.BepInExRootPath,
                             _plugin.Info.Metadata.Name + "." + name + ".txt", SearchOption.AllDirectories))
                    Parse(File.ReadAllText(file), texts);
            }
            loadedTexts[language] = texts;
            if (!localizationObjects.Contains(__instance)) localizationObjects.Add(__instance);
            localizationLanguage.Remove(__instance);
            localizationLanguage.Add(__instance, language);
            foreach (string key in texts.Keys) UpdatePlaceholderText(__instance, key);
        }

        private static void Parse(string text, Dictionary<string, string> texts)
        {
            foreach (string line in text.Split('\n'))
            {
                int colon = line.IndexOf(':');
                if (colon > 0) texts[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }
        }

        private static void UpdatePlaceholderText(Localization localization, string key)
        {
            if (localizationLanguage.TryGetValue(localization, out string language)
                && loadedTexts[language].TryGetValue(key, out string text))
                localization.AddWord(key, text);
        }
    }
}
