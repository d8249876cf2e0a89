/*
 * BepInEx calls Awake, which creates one Harmony instance, reads the main config and runs four
 * patch groups in order through Run. Each group's result string is stored in a static field. Run
 * checks the group's switch under Fixes, calls the apply delegate, and turns an exception into a
 * logged warning and a result string, so one failing group does not stop the others.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace ValPerfPatcher;

/// <summary>
/// The part that applies the fixes needed before the other plugins load: translation
/// loading, mod asset bundles and mod config saves. Each fix can be switched off in the
/// main config file, which is read here without being saved.
/// </summary>
[BepInPlugin(Guid, Name, "1.0.32")]
public sealed class EarlyPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Names both the plugin and its Harmony instance.
    /// </summary>
    public const string Guid = "__braterix.ValPerfPatcher.Early";
    public const string Name = "ValPerfPatcher (early start)";
    /// <summary>
    /// Each result field holds "not started" until Awake runs. After that it holds the apply call's
    /// return value, "off in config", or the exception's type name and message.
    /// </summary>
    internal static string VanillaResult = "not started";
    internal static string LocalizerResult = "not started";
    public const string VanillaFix = "Base game: read the translation table once";
    public const string LocalizerFix = "LocalizationManager mods: reuse loaded text";
    internal static string BundleResult = "not started";
    public const string BundleFix = "Mod asset bundles: keep a fast-loading copy";
    internal static string ConfigResult = "not started";
    public const string ConfigFix = "Mod config saves: write each file once at startup";

    private void Awake()
    {
        Harmony harmony = new Harmony(Guid);
        ConfigFile config = ReadOnlyMainConfig();
        VanillaResult = Run(config, VanillaFix, () => TranslationLoadFix.ApplyVanilla(harmony));
        LocalizerResult = Run(config, LocalizerFix,
            () => TranslationLoadFix.ApplyLocalizationManagers(harmony, Logger));
        BundleResult = Run(config, BundleFix, () => BundleCacheFix.Apply(harmony, Logger));
        ConfigResult = Run(config, ConfigFix, () => ConfigSaveHoldFix.Apply(harmony, Logger));
    }

    private string Run(ConfigFile config, string name, Func<string> apply)
    {
        // Bind with a default of true means a missing entry counts as switched on.
        if (!config.Bind("Fixes", name, true).Value) return "off in config";
        try { return apply(); }
        catch (Exception e)
        {
            Logger.LogWarning(name + ": " + e.GetType().Name + ": " + e.Message);
            return e.GetType().Name + ": " + e.Message;
        }
    }

    private static ConfigFile ReadOnlyMainConfig()
    {
        // The false argument keeps the file from being saved on construction, and SaveOnConfigSet
        // false keeps binding from writing it, so this read leaves the file unchanged.
        return new ConfigFile(Path.Combine(Paths.ConfigPath,
            "braterix.ValPerfPatcher.cfg"), false) { SaveOnConfigSet = false };
    }
}
