using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ValPerfPatcher
{
    /// <summary>
    /// Stacked plants that are ALREADY in the world: for every plant (not built by a player)
    /// at a spot that already has one from the same mod entry, the extras are destroyed and
    /// one copy is kept.
    /// </summary>
    internal static class StackedVegetationCleanup
    {
        private static ManualLogSource _log;

        // Plants that will stack once the entries are fixed (so the save's old stacks go too).
        private static HashSet<int> _prefabs;
        /// <summary>
        /// The ZoneSystem the cached set was built for; a new ZoneSystem (a new world) makes
        /// Prefabs() build the set again.
        /// </summary>
        private static ZoneSystem _prefabsFor;
        private static float _nextPass;
        private static float _nextLog;
        private static int _removed;
        /// <summary>
        /// The count at the last log line, so an unchanged count is not logged again.
        /// </summary>
        private static int _loggedRemoved;

        // Per pass, so loading stays smooth; the rest are handled next pass.
        private const int PerPass = 50;

        // The copy kept at each spot, by prefab and position in centimetres.
        private static readonly Dictionary<(int, int, int, int), ZDOID> Kept =
            new Dictionary<(int, int, int, int), ZDOID>();

        // Extra copies waiting to be removed, with the time they were found.
        private static readonly List<(ZDO, (int, int, int, int), float)> Extra =
            new List<(ZDO, (int, int, int, int), float)>();

        /// <summary>
        /// Null on success, else why the game's loading code is unrecognised.
        /// </summary>
        public static string Apply(Harmony harmony, ManualLogSource log)
        {
            _log = log;

            // Covers both the server creating a plant and a client reading one from the save.
            MethodInfo create = AccessTools.DeclaredMethod(
                typeof(ZNetScene), "CreateObject", new[] { typeof(ZDO) });
            MethodInfo update = AccessTools.DeclaredMethod(typeof(ZNetScene), "Update");
            // The postfix takes __result as a GameObject, so a different return type would not
            // bind to it.
            if (create == null || create.ReturnType != typeof(GameObject)
                || update == null
                || AccessTools.Field(typeof(ZoneSystem.ZoneVegetation), "m_groupRadius") == null)
            {
                return "the game's object loading has changed since this fix was written";
            }

            harmony.Patch(create, postfix: new HarmonyMethod(
                typeof(StackedVegetationCleanup), nameof(CreatePostfix)));
            harmony.Patch(update, postfix: new HarmonyMethod(
                typeof(StackedVegetationCleanup), nameof(UpdatePostfix)));
            // Kept holds ZDOIDs from this world, so everything is dropped when the game shuts down
            // and the next world starts empty.
            harmony.Patch(AccessTools.Method(typeof(Game), "Shutdown"), postfix: new HarmonyMethod(
                typeof(StackedVegetationCleanup), nameof(Clear)));
            return null;
        }

        private static HashSet<int> Prefabs()
        {
            ZoneSystem zones = ZoneSystem.instance;
            if (zones == null || zones.m_vegetation == null)
                return null;
            // The set is built once per ZoneSystem; entries added to m_vegetation later are not
            // seen until Clear runs or the ZoneSystem changes.
            if (_prefabs != null && _prefabsFor == zones)
                return _prefabs;

            HashSet<ZoneSystem.ZoneVegetation> game = StackedVegetationFix.GameVegetation();
            var set = new HashSet<int>();
            var names = new List<string>();
            foreach (ZoneSystem.ZoneVegetation veg in zones.m_vegetation)
            {
                if (veg == null || veg.m_prefab == null || game.Contains(veg))
                    continue;
                // Plants that are stacked now, plus the ones fixed at runtime (whose stacked
                // saved copies are still in the world).
                bool stacklike = (veg.m_groupSizeMax > 1 && veg.m_groupRadius <= 0f)
                                 || StackedVegetationFix.Changed.Contains(veg);
                if (!stacklike)
                    continue;
                if (veg.m_prefab.GetComponent<Pickable>() != null ||
                    veg.m_prefab.GetComponent<Piece>() != null)
                    continue; // pickables and pieces are left alone
                // The key is the prefab name's stable hash, the same value zdo.GetPrefab()
                // returns; several entries can share a prefab, so each name is listed once.
                if (set.Add(veg.m_prefab.name.GetStableHashCode()))
                    names.Add(veg.m_prefab.name);
            }
            _prefabs = set;
            _prefabsFor = zones;
            if (names.Count > 0)
                _log.LogInfo($"World: stacked mod plants: watching {names.Count} plants: {string.Join(", ", names)}");
            return set;
        }

        // Every plant that gets created.
        private static void CreatePostfix(ZDO zdo, GameObject __result)
        {
            if (__result == null || zdo == null)
                return;
            HashSet<int> prefabs = Prefabs();
            if (prefabs == null || prefabs.Count == 0 || !prefabs.Contains(zdo.GetPrefab()))
                return;
            // A non-zero creator marks something a player built.
            if (zdo.GetLong(ZDOVars.s_creator, 0L) != 0L)
                return; // crops and the like are stacked on purpose

            // "Same mod entry": the same prefab at the same position, to the centimetre.
            Vector3 p = zdo.GetPosition();
            // Rounding to centimetres makes near-equal floats match: x = 10.004 and x = 10.0049
            // both give 1000.
            var key = (zdo.GetPrefab(), Mathf.RoundToInt(p.x * 100f),
                Mathf.RoundToInt(p.y * 100f), Mathf.RoundToInt(p.z * 100f));
            // A kept copy whose ZDO no longer exists does not count, so this copy takes its place
            // below.
            if (Kept.TryGetValue(key, out ZDOID kept) && kept != zdo.m_uid
                && ZDOMan.instance.GetZDO(kept) != null)
            {
                // Not destroyed here: Update only destroys copies owned here, and only up to
                // PerPass each pass.
                Extra.Add((zdo, key, Time.time)); // another copy of a plant that is already there
                return;
            }
            Kept[key] = zdo.m_uid;
        }

        // Once a second, extra copies owned here are destroyed, up to PerPass at a time; an
        // extra copy whose kept one is gone becomes the kept one.
        private static void UpdatePostfix(ZNetScene __instance)
        {
            float now = Time.time;
            if (now < _nextPass || Extra.Count == 0)
                return;
            // At most one pass per second, even when this pass destroys nothing.
            _nextPass = now + 1f;

            int destroyed = 0;
            // Walked backwards so RemoveAt does not skip the next entry.
            for (int i = Extra.Count - 1; i >= 0; i--)
            {
                (ZDO zdo, (int prefab, int x, int y, int z) key, float since) = Extra[i];
                if (zdo == null || !zdo.IsValid())
                {
                    Extra.RemoveAt(i); // gone some other way
                    continue;
                }
                bool duplicate = Kept.TryGetValue(key, out ZDOID kept)
                                 && kept != zdo.m_uid
                                 && ZDOMan.instance.GetZDO(kept) != null;
                if (!duplicate)
                {
                    Kept[key] = zdo.m_uid; // the other one is gone; this is the real copy now
                    Extra.RemoveAt(i);
                    continue;
                }
                ZNetView view = __instance.FindInstance(zdo);
                // With no loaded object there is nothing to destroy; if it is created again,
                // CreatePostfix queues it again.
                if (view == null)
                {
                    Extra.RemoveAt(i);
                    continue;
                }
                // Copies not owned here, or over this pass's cap, stay queued for a later pass;
                // the loop goes on so gone entries are still pruned.
                if (!zdo.IsOwner() || destroyed >= PerPass)
                    continue;
                __instance.Destroy(view.gameObject);
                destroyed++;
                Extra.RemoveAt(i);
                _removed++;
            }

            // Logged at most every 30 seconds, and only when the count has changed.
            if (_removed != _loggedRemoved && now >= _nextLog)
            {
                _nextLog = now + 30f;
                _log.LogInfo($"World: stacked mod plants: {_removed} extra copies removed so far this session.");
                _loggedRemoved = _removed;
            }
        }

        private static void Clear()
        {
            Kept.Clear();
            Extra.Clear();
            _prefabs = null;
            _prefabsFor = null;
        }
    }
}
