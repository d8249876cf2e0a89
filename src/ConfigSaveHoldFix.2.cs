/*
 * Defers BepInEx ConfigFile.Save calls during startup: a first-priority prefix on Save records the
 * file in a set and skips the write, and Flush later writes each recorded file once. Flush is
 * hooked both after the main menu's Start and on application quit, but only its first call does
 * any work. A lock guards the held set and both flags, while the writes themselves happen outside
 * the lock.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace ValPerfPatcher
{
    /// <summary>
    /// Mods save their config files many times while the game is starting. The
    /// saves are held back and each file is written once, when the main menu
    /// first starts or when the game quits.
    /// </summary>
    internal static class ConfigSaveHoldFix
    {
        private static readonly object Lock = new object();
        private static readonly HashSet<ConfigFile> Held = new HashSet<ConfigFile>();
        private static bool _holding;
        private static bool _flushing;
        private static ManualLogSource _log;

        internal static int SavesHeld;
        internal static int FilesWritten;

        public static string Apply(Harmony harmony, ManualLogSource log)
        {
            _log = log;
            System.Reflection.MethodInfo m = AccessTools.DeclaredMethod(typeof(ConfigFile), nameof(ConfigFile.Save), System.Type.EmptyTypes);
            System.Reflection.MethodInfo startup = AccessTools.DeclaredMethod(typeof(FejdStartup), "Start");
            if (m == null || startup == null)
            {
                return "BepInEx's config saving or the game's main menu has changed since this fix was written";
            }
            // Holding starts before the patches are applied, so the very first patched Save is
            // already held.
            _holding = true;
            harmony.Patch(m, prefix: new HarmonyMethod(typeof(ConfigSaveHoldFix), nameof(SavePrefix)) { priority = Priority.First });
            harmony.Patch(startup, postfix: new HarmonyMethod(typeof(ConfigSaveHoldFix), nameof(Flush)));
            UnityEngine.Application.quitting += Flush;
            return null;
        }

        /// <summary>Skips the write and remembers the file instead.</summary>
        private static bool SavePrefix(ConfigFile __instance)
        {
            lock (Lock)
            {
                if (!_holding || _flushing)
                {
                    return true;
                }
                // The set keeps one entry per file however often that file saves, while SavesHeld
                // counts every skipped call.
                Held.Add(__instance);
                SavesHeld++;
                return false;
            }
        }

        /// <summary>Writes everything kept back and stops holding saves.</summary>
        private static void Flush()
        {
            List<ConfigFile> files;
            lock (Lock)
            {
                // Only the first call, whether from the menu or from quitting, finds _holding set.
                if (!_holding)
                {
                    return;
                }
                _holding = false;
                // Setting _flushing lets the Save calls below pass through SavePrefix.
                _flushing = true;
                // The set is copied under the lock and written outside it, so a save arriving in
                // the meantime isn't blocked by file writes.
                files = new List<ConfigFile>(Held);
                Held.Clear();
            }
            try
            {
                foreach (ConfigFile file in files)
                {
                    try
                    {
                        file.Save();
                        FilesWritten++;
                    }
                    catch (System.Exception exception)
                    {
                        // A failing file is logged and the remaining files are still written.
                        _log?.LogWarning("Mod config saves: could not write " + file.ConfigFilePath + ": " + exception.Message);
                    }
                }
            }
            finally
            {
                lock (Lock)
                {
                    _flushing = false;
                }
            }
            _log?.LogInfo(string.Format("Mod config saves: {0} saves while mods started, written as {1} file saves.", SavesHeld, FilesWritten));
        }
    }
}
