using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ValPerfPatcher;

/// <summary>
/// Remembers the words Localization has read out of each language file, so the file is read once per file and
/// language instead of on every call. Later calls for the same file and language copy the remembered words into the
/// instance's dictionary and skip LoadCSV. Copies of LocalizationManager's Localizer found among the postfixes of
/// SetupLanguage and LoadCSV are also patched, so that they write their placeholders from text they already hold.
/// </summary>
internal static class TranslationLoadFix
{
    private static ManualLogSource _log;
    private static Harmony _harmony;

    // The words each language file holds, keyed by the file's instance id and the language
    private static readonly Dictionary<KeyValuePair<int, string>, Dictionary<string, string>> FileWords = new();
    private static AccessTools.FieldRef<Localization, Dictionary<string, string>> _translations;
    private static MethodInfo _loadCsv;

    // Localizer copies already looked at, and the ones patched with the members found on them.
    private static readonly HashSet<MethodBase> Seen = new();
    private static readonly Dictionary<Type, Copy> Copies = new();
    private sealed class Copy
    {
        public FieldInfo LoadedTexts, Language, Objects;
        public Action<Localization, string> UpdatePlaceholderText;
        public bool Broken;
    }
    public static int CopiesPatched;
    public static int CopiesSkipped;

    public static string ApplyVanilla(Harmony harmony)
    {
        var load = AccessTools.Method(typeof(Localization), nameof(Localization.LoadCSV), new[] { typeof(TextAsset), typeof(string) });
        var addWord = AccessTools.Method(typeof(Localization), nameof(Localization.AddWord), new[] { typeof(string), typeof(string) });
        var translations = AccessTools.Field(typeof(Localization), "m_translations");
        if (load == null || load.ReturnType != typeof(bool) || addWord == null || translations?.FieldType != typeof(Dictionary<string, string>))
            return $"{nameof(Localization)}.{nameof(Localization.LoadCSV)} has changed since this fix was written";
        // A hook on AddWord expects every word to pass through it, and remembered words are copied
        // straight into the dictionary instead.
        if (Harmony.GetPatchInfo(addWord) != null)
            return $"another mod hooks {nameof(Localization)}.{nameof(Localization.AddWord)}, so the words must keep going through it";
        _translations = AccessTools.FieldRefAccess<Localization, Dictionary<string, string>>("m_translations");
        _loadCsv = load;
        harmony.Patch(load,
            prefix: new HarmonyMethod(typeof(TranslationLoadFix), nameof(CsvPrefix)) { priority = Priority.First },
            postfix: new HarmonyMethod(typeof(TranslationLoadFix), nameof(CsvPostfix)) { priority = Priority.First },
            finalizer: new HarmonyMethod(typeof(TranslationLoadFix), nameof(CsvFinalizer)));
        return null;
    }

    // Returning false skips LoadCSV and reports success after copying the remembered words for this file and
    // language into the instance's dictionary. When another mod also prefixes LoadCSV, the read is left alone.
    // Otherwise LoadCSV is given a fresh dictionary to write into, and the instance's own one is kept in __state.
    private static bool CsvPrefix(Localization __instance, TextAsset file, string language, ref bool __result, out Dictionary<string, string> __state)
    {
        __state = null;
        if (__instance == null || file == null || language == null)
            return true;
        var own = _translations(__instance);
        if (own == null)
            return true;
        // The key pairs the asset's instance id with the language, so one file read in two
        // languages is remembered twice; ids are only unique while the asset is loaded.
        if (FileWords.TryGetValue(new KeyValuePair<int, string>(file.GetInstanceID(), language), out var remembered))
        {
            foreach (var word in remembered)
                own[word.Key] = word.Value;
            // Reporting success matters because callers treat false as a failed read.
            __result = true;
            return false;
        }
        // With several prefixes, any other one may skip LoadCSV or change its result, so the
        // dictionary is not swapped and nothing is remembered for this read.
        if (Harmony.GetPatchInfo(_loadCsv) is { Prefixes.Count: > 1 })
            return true;
        __state = own;
        // The read then writes only into this fresh dictionary, so the postfix can tell exactly
        // which words came from this file and remember them apart from words already held.
        _translations(__instance) = new Dictionary<string, string>();
        return true;
    }

    private static void CsvPostfix(Localization __instance, TextAsset file, string language, bool __result,
        Dictionary<string, string> __state)
    {
        if (__state == null)
            return;
        var words = Restore(__instance, __state);
        // Only a successful read is remembered.
        if (__result && words != null)
            FileWords[new KeyValuePair<int, string>(file.GetInstanceID(), language)] = words;
    }

    private static void CsvFinalizer(Localization __instance, Exception __exception,
        Dictionary<string, string> __state)
    {
        // When LoadCSV throws, the postfix does not run, so the instance's own dictionary is put back here.
        if (__exception != null && __state != null && __instance != null && _translations(__instance) != __state)
        {
            // The return value is dropped: a read that threw is never remembered, but the instance
            // keeps whatever it had already written.
            Restore(__instance, __state);
        }
    }

    // Puts back the dictionary a prefix found, and copies into it whatever LoadCSV wrote into the fresh one.
    private static Dictionary<string, string> Restore(Localization localization, Dictionary<string, string> own)
    {
        var fresh = _translations(localization);
        _translations(localization) = own;
        // Null or the same dictionary means something else swapped the field during the read;
        // there is nothing separate to copy, so nothing is remembered.
        if (fresh == null || fresh == own)
            return null;
        foreach (var word in fresh)
            own[word.Key] = word.Value;
        return fresh;
    }

    public static string ApplyLocalizationManagers(Harmony harmony, ManualLogSource log)
    {
        _log = log;
        _harmony = harmony;
        _setup = AccessTools.Method(typeof(Localization), nameof(Localization.SetupLanguage), new[] { typeof(string) });
        if (_setup == null || _setup.ReturnType != typeof(bool))
            return $"{nameof(Localization)}.{nameof(Localization.SetupLanguage)} has changed since this fix was written";
        _loadCsv ??= AccessTools.Method(typeof(Localization), nameof(Localization.LoadCSV), new[] { typeof(TextAsset), typeof(string) });
        harmony.Patch(_setup, prefix: new HarmonyMethod(typeof(TranslationLoadFix), nameof(SetupPrefix)) { priority = Priority.First });
        PatchNewCopies();
        return null;
    }

    private static MethodInfo _setup;

    // Run whenever a language is set up, so copies registered since the last call are picked up.
    private static void SetupPrefix() => PatchNewCopies();

    // Patches any copy of the Localizer not seen yet among the postfixes of SetupLanguage and LoadCSV. A copy is
    // patched only when its LoadLocalization takes a Localization and a string and it has the expected fields and
    // UpdatePlaceholderText; others are counted as skipped.
    public static void PatchNewCopies()
    {
        // _setup is null when only ApplyVanilla ran, and _loadCsv is null when
        // ApplyLocalizationManagers has not run, so both are checked.
        foreach (var method in new[] { _setup, _loadCsv })
        {
            if (method == null || Harmony.GetPatchInfo(method) is not { } info)
                continue;
            foreach (var patch in info.Postfixes)
            {
                var handler = patch.PatchMethod;
                // Seen records every handler once, matching or not, so each postfix is inspected
                // only on the first pass that meets it.
                if (handler == null || !Seen.Add(handler))
                    continue;
                var type = handler.DeclaringType;
                // Matched by full name because each mod carries its own copy of the Localizer in
                // its own assembly, so there is no single type to compare against.
                if (type == null || type.FullName != "LocalizationManager.Localizer" || handler.Name != "LoadLocalization")
                    continue;
                var parameters = handler.GetParameters();
                if (parameters.Length != 2 || parameters[0].ParameterType != typeof(Localization) || parameters[1].ParameterType != typeof(string))
                {
                    CopiesSkipped++;
                    continue;
                }
                var copy = Inspect(type);
                if (copy == null)
                {
                    CopiesSkipped++;
                    continue;
                }
                try
                {
                    _harmony.Patch(handler, prefix: new HarmonyMethod(typeof(TranslationLoadFix), nameof(LocalizerPrefix)));
                    Copies[type] = copy;
                    CopiesPatched++;
                }
                catch (Exception ex)
                {
                    CopiesSkipped++;
                    _log?.LogDebug($"LocalizationManager in {type.Assembly.GetName().Name} not patched: {ex.Message}");
                }
            }
        }
    }

    private static Copy Inspect(Type t)
    {
        var texts = t.GetField("loadedTexts", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
        var language = t.GetField("localizationLanguage", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
        var objects = t.GetField("localizationObjects", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
        var update = t.GetMethod("UpdatePlaceholderText", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic,
            null, new[] { typeof(Localization), typeof(string) }, null);
        // Every member's exact type is checked before anything is cast, so a copy with a different
        // shape is skipped rather than failing later inside the prefix.
        if (texts?.FieldType != typeof(Dictionary<string, Dictionary<string, string>>) ||
            language?.FieldType != typeof(ConditionalWeakTable<Localization, string>) ||
            objects?.FieldType != typeof(List<WeakReference<Localization>>) ||
            update == null || update.ReturnType != typeof(void))
            return null;
        try
        {
            return new Copy { LoadedTexts = texts, Language = language, Objects = objects,
                UpdatePlaceholderText = (Action<Localization, string>)Delegate.CreateDelegate(typeof(Action<Localization, string>), update) };
        }
        catch { return null; }
    }

    // Stands in for a Localizer copy's LoadLocalization when the copy already holds text for the language: the
    // Localization is registered under that language and each placeholder is written from the held text. A copy
    // that fails here is marked broken and left alone from then on.
    private static bool LocalizerPrefix(MethodBase __originalMethod, Localization __0, string __1)
    {
        var localization = __0;
        var language = __1;
        if (localization == null || language == null)
            return true;
        if (!Copies.TryGetValue(__originalMethod.DeclaringType, out var copy) || copy.Broken)
            return true;
        try
        {
            var loaded = (Dictionary<string, Dictionary<string, string>>)copy.LoadedTexts.GetValue(null);
            // Without held text for this language the copy's own LoadLocalization must run to read
            // it first.
            if (loaded == null || !loaded.TryGetValue(language, out var words) || words == null)
                return true;
            if (copy.Language.GetValue(null) is not ConditionalWeakTable<Localization, string> languages ||
                copy.Objects.GetValue(null) is not List<WeakReference<Localization>> objects)
                return true;
            // Remove returning false means this Localization was not registered yet, so it is
            // added to the object list once; a known one is only moved to the new language.
            if (!languages.Remove(localization))
                objects.Add(new WeakReference<Localization>(localization));
            languages.Add(localization, language);
            // ToList takes a snapshot, so UpdatePlaceholderText may change the words dictionary
            // without breaking the loop.
            foreach (var key in words.Keys.ToList())
                copy.UpdatePlaceholderText(localization, key);
            return false;
        }
        catch (Exception ex)
        {
            // Broken is set per copy, so the other copies keep being handled by this prefix.
            copy.Broken = true;
            _log?.LogWarning($"Translations: a LocalizationManager copy ({__originalMethod.DeclaringType.Assembly.GetName().Name}) behaved unexpectedly, left alone from now on: {ex.Message}");
            return true;
        }
    }
}
