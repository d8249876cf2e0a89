// Stand-in for the LocalizationManager copy that a mod bundles in its own assembly (LocalizationManager.Localizer).
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;

namespace LocalizationManager
{
    /// <summary>
    /// Gives the game's translations a mod's words. Each time the game sets up a language, the mod's own
    /// translation files (compiled in) are read again, and files named "&lt;mod name&gt;.&lt;language&gt;.txt" are
    /// searched for in the whole BepInEx folder and read over them. Lines are "key: text"; "{name}" in a text is
    /// filled from the placeholder the mod added under that name.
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
        private static readonly List<WeakReference<Localization>> localizationObjects =
            new List<WeakReference<Localization>>();
        private static readonly Dictionary<string, Dictionary<string, Func<string>>> placeholders =
            new Dictionary<string, Dictionary<string, Func<string>>>();

        /// <summary>Called from the mod's Awake: the mod's words go in after every SetupLanguage.</summary>
        public static void Load(BaseUnityPlugin plugin)
        {
            _plugin = plugin;
            new Harmony(plugin.Info.Metadata.GUID + ".LocalizationManager").Patch(
                AccessTools.Method(typeof(Localization), nameof(Localization.SetupLanguage)),
                postfix: new HarmonyMethod(typeof(Localizer), nameof(LoadLocalization)));
        }

        public static void AddPlaceholder(string key, string placeholder, Func<string> value)
        {
            if (!placeholders.TryGetValue(key, out Dictionary<string, Func<string>> forKey))
                placeholders[key] = forKey = new Dictionary<string, Func<string>>();
            forKey[placeholder] = value;
            foreach (WeakReference<Localization> reference in localizationObjects)
                if (reference.TryGetTarget(out Localization localization)) UpdatePlaceholderText(localization, key);
        }

        private static void LoadLocalization(Localization __instance, string language)
        {
            FileReads++;
            var texts = new Dictionary<string, string>();
            // English fills in whatever the language lacks.
            Read(texts, "English");
            if (language != "English") Read(texts, language);
            loadedTexts[language] = texts;
            if (!localizationLanguage.Remove(__instance))
                localizationObjects.Add(new WeakReference<Localization>(__instance));
            localizationLanguage.Add(__instance, language);
            foreach (string key in texts.Keys) UpdatePlaceholderText(__instance, key);
        }

        private static void Read(Dictionary<string, string> texts, string language)
        {
            using (Stream own = typeof(Localizer).Assembly.GetManifestResourceStream("translations." + language + ".txt"))
                if (own != null) Parse(new StreamReader(own).ReadToEnd(), texts);
            foreach (string file in Directory.GetFiles(Paths.BepInExRootPath,
                         _plugin.Info.Metadata.Name + "." + language + ".txt", SearchOption.AllDirectories))
                Parse(File.ReadAllText(file), texts);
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
            if (!localizationLanguage.TryGetValue(localization, out string language)
                || !loadedTexts.TryGetValue(language, out Dictionary<string, string> texts)
                || !texts.TryGetValue(key, out string text))
                return;
            if (placeholders.TryGetValue(key, out Dictionary<string, Func<string>> forKey))
                foreach (KeyValuePair<string, Func<string>> placeholder in forKey)
                    text = text.Replace("{" + placeholder.Key + "}", placeholder.Value());
            localization.AddWord(key, text);
        }
    }
}
