/*
 * Wraps Comfort Tweaks' FetchPieces.Postfix, found through BepInEx's loaded plugin list and
 * reflection, so that its config file isn't saved on every entry set while the postfix runs. The
 * prefix records the entry count and turns SaveOnConfigSet off. The finalizer, which Harmony runs
 * even when the postfix throws, turns the setting back on and saves once if the count has changed.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;

namespace ValPerfPatcher
{
    /// <summary>
    /// Comfort Tweaks sets its config entries after the game's pieces are collected,
    /// and every set saves the file. Saving on set is turned off during that setup;
    /// afterwards the file is saved once if entries were added.
    /// </summary>
    internal static class ComfortTweaksConfigFix
    {
        public const string TargetGuid = "xyz.alcan.comfortcalc";

        private static ConfigFile _config;

        public static string Apply(Harmony harmony)
        {
            if (!Chainloader.PluginInfos.TryGetValue(TargetGuid, out PluginInfo info) || info.Instance == null)
            {
                return "Comfort Tweaks isn't loaded";
            }
            System.Type patch = info.Instance.GetType().GetNestedType("FetchPieces", AccessTools.all);
            System.Reflection.MethodInfo m = patch == null ? null : AccessTools.DeclaredMethod(patch, "Postfix", new[] { typeof(ZNetScene) });
            if (m == null || !m.IsStatic)
            {
                return "Comfort Tweaks' piece setup has changed since this fix was written";
            }
            _config = info.Instance.Config;
            if (_config == null)
            {
                return "Comfort Tweaks has no config file";
            }
            harmony.Patch(m,
                prefix: new HarmonyMethod(typeof(ComfortTweaksConfigFix), nameof(Prefix)),
                finalizer: new HarmonyMethod(typeof(ComfortTweaksConfigFix), nameof(Finalizer)));
            return null;
        }

        private static void Prefix(out int __state)
        {
            // -1 marks that saving on set was already off, so the finalizer leaves both the
            // setting and the file alone.
            __state = -1;
            if (!_config.SaveOnConfigSet)
            {
                return;
            }
            __state = _config.Count;
            _config.SaveOnConfigSet = false;
        }

        private static System.Exception Finalizer(System.Exception __exception, int __state)
        {
            if (__state >= 0)
            {
                _config.SaveOnConfigSet = true;
                // Only a changed count triggers the save, for example 40 entries before and 52
                // after; values set on entries that already existed aren't written to the file
                // here.
                if (_config.Count != __state)
                {
                    _config.Save();
                }
            }
            // Returning the exception unchanged lets it propagate as it would without the patch;
            // it is null when the postfix succeeded.
            return __exception;
        }
    }
}
