/*
 * Holds BepInEx ConfigFile.Save calls in a set while a hold is active and writes each held file
 * once when the hold is flushed. A hold starts in Apply and, outside batch mode, again on
 * ZNet.Awake; Flush ends it and runs after the main menu's Start, on quitting, after the player
 * spawns and before a new peer connection. A shared lock guards the hold state, and a
 * thread-static flag lets the fix's own write pass the prefix.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

namespace ValPerfPatcher
{
    /// <summary>
    /// BepInEx writes a mod's configuration file every time a value changes. While mods start, and while a
    /// world loads, those saves are held back and each file is written once: when the main menu starts, the
    /// player spawns, a peer connects or the game quits. A world load's hold gives up after three minutes.
    /// </summary>
    internal static class ConfigSaveHoldFix
    {
        /// <summary>
        /// After this long in a world-load hold, the next save flushes everything and goes through;
        /// the start-up hold has no limit.
        /// </summary>
        const float MaxWorldHoldSeconds = 180f;

        static readonly object Lock = new object();
        /// <summary>
        /// A set, so repeated saves of one file become one write.
        /// </summary>
        static readonly HashSet<ConfigFile> Held = new HashSet<ConfigFile>();
        static bool _holding;
        static bool _flushing;
        static bool _worldLoad;
        static bool _holdWorldLoads;
        static DateTime _since;
        /// <summary>
        /// Set only around the Save in ReloadPrefix, on that thread, so that write passes the
        /// prefix while the hold goes on.
        /// </summary>
        [ThreadStatic] static bool _writeNow;
        static ManualLogSource _log;
        static int _savesHeld;
        static int _filesWritten;

        public static string Apply(Harmony harmony, ManualLogSource log)
        {
            _log = log;
            var save = AccessTools.DeclaredMethod(typeof(ConfigFile), "Save", Type.EmptyTypes);
            var menuStart = AccessTools.DeclaredMethod(typeof(FejdStartup), "Start");
            var netAwake = AccessTools.DeclaredMethod(typeof(ZNet), "Awake");
            var spawned = AccessTools.DeclaredMethod(typeof(Player), "OnSpawned", new[] { typeof(bool) });
            var connection = AccessTools.DeclaredMethod(typeof(ZNet), "OnNewConnection", new[] { typeof(ZNetPeer) });
            // Without either method nothing is patched and the reason is returned.
            if (save == null || menuStart == null)
                return "BepInEx's config saving or the game's main menu has changed since this fix was written";

            // Starts the start-up hold before the Save prefix is installed; saves from then until
            // the menu are collected.
            Hold(false);
            harmony.Patch(save, new HarmonyMethod(typeof(ConfigSaveHoldFix), nameof(SavePrefix)) { priority = Priority.First });
            var reload = AccessTools.DeclaredMethod(typeof(ConfigFile), "Reload", Type.EmptyTypes);
            if (reload != null)
                harmony.Patch(reload, new HarmonyMethod(typeof(ConfigSaveHoldFix), nameof(ReloadPrefix)) { priority = Priority.First });
            harmony.Patch(menuStart, postfix: new HarmonyMethod(typeof(ConfigSaveHoldFix), nameof(Flush)));
            Application.quitting += Flush;
            if (netAwake != null)
                harmony.Patch(netAwake, new HarmonyMethod(typeof(ConfigSaveHoldFix), nameof(WorldLoadStart)) { priority = Priority.First });

            // World loads are held only when all three hooks exist outside batch mode; otherwise
            // WorldLoadStart still flushes but starts no new hold.
            if (netAwake == null || spawned == null || connection == null)
                log.LogWarning("Mod config saves: the game's world loading has changed since this fix was written; saves are only held while mods start.");
            else if (!Application.isBatchMode)
            {
                _holdWorldLoads = true;
                // Postfix at last priority so the flush follows other spawn postfixes; the
                // connection flush is a first-priority prefix, ahead of the method body.
                harmony.Patch(spawned, postfix: new HarmonyMethod(typeof(ConfigSaveHoldFix), nameof(Flush)) { priority = Priority.Last });
                harmony.Patch(connection, new HarmonyMethod(typeof(ConfigSaveHoldFix), nameof(Flush)) { priority = Priority.First });
            }
            return null;
        }

        static void Hold(bool worldLoad)
        {
            lock (Lock)
            {
                // A second Hold while one is active keeps the first start time and counts.
                if (_holding) return;
                _holding = true;
                _worldLoad = worldLoad;
                _since = DateTime.UtcNow;
                _savesHeld = _filesWritten = 0;
            }
        }

        static void WorldLoadStart()
        {
            // Writes anything still held before a new hold starts.
            Flush();
            if (_holdWorldLoads) Hold(true);
        }

        // A held file is written before it's read again, so its pending changes aren't lost.
        static void ReloadPrefix(ConfigFile __instance)
        {
            lock (Lock)
            {
                // Only files in Held are written; the rest reload untouched.
                if (!Held.Remove(__instance)) return;
            }
            _writeNow = true;
            try
            {
                __instance.Save();
                _filesWritten++;
            }
            catch (Exception ex)
            {
                _log?.LogWarning("Mod config saves: could not write " + __instance.ConfigFilePath + ": " + ex.Message);
            }
            finally
            {
                _writeNow = false;
            }
        }

        /// <summary>
        /// Returns false to skip the write and record the file; true lets the save run.
        /// </summary>
        static bool SavePrefix(ConfigFile __instance)
        {
            lock (Lock)
            {
                if (!_holding || _flushing || _writeNow) return true;
                // E.g. a save 200 s into a world load fails this test, so the hold is flushed and
                // this save then runs.
                if (!_worldLoad || (DateTime.UtcNow - _since).TotalSeconds <= MaxWorldHoldSeconds)
                {
                    Held.Add(__instance);
                    _savesHeld++;
                    return false;
                }
            }
            Flush();
            return true;
        }

        static void Flush()
        {
            List<ConfigFile> files;
            bool worldLoad;
            lock (Lock)
            {
                if (!_holding) return;
                _holding = false;
                // Clearing _holding and setting _flushing together lets saves from the loop below,
                // and from any hold started meanwhile, write directly.
                _flushing = true;
                worldLoad = _worldLoad;
                // Copied under the lock so Held can take new entries while these files are
                // written.
                files = new List<ConfigFile>(Held);
                Held.Clear();
            }
            try
            {
                foreach (var file in files)
                {
                    try
                    {
                        // Each file is saved on its own; a failure is logged and the rest still
                        // write.
                        file.Save();
                        _filesWritten++;
                    }
                    catch (Exception ex)
                    {
                        _log?.LogWarning("Mod config saves: could not write " + file.ConfigFilePath + ": " + ex.Message);
                    }
                }
            }
            finally
            {
                lock (Lock) _flushing = false;
            }
            // Always logged for the start-up hold, for a world load only when it held something;
            // e.g. 40 saves across 12 files read "40 saves while mods started, written as 12 file
            // saves".
            if (!worldLoad || _savesHeld > 0)
                _log?.LogInfo(string.Format("Mod config saves: {0} saves while {1}, written as {2} file saves.",
                    _savesHeld, worldLoad ? "the world loaded" : "mods started", _filesWritten));
        }
    }
}
