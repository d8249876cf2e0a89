using BepInEx.Logging;
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace ValPerfPatcher
{
    // StackedVegetationFix keeps new mod vegetation at one instance per
    // spot, but worlds saved earlier already hold the extra copies. This
    // watches the mod plants that stacked, remembers the first copy created
    // at each spot (prefab and position to the centimetre), and removes
    // later copies at the same spot, a limited number per second, where
    // this peer owns them.
    internal static class StackedVegetationCleanup
    {
        private static ManualLogSource _log;
        private static HashSet<int> _prefabs;
        private static ZoneSystem _prefabsFor;

        // Removal budget: deletions per pass, one pass per second.
        // Each pass walks only the backlog, never the loaded objects.
        private static float _nextPass;
        private const int PerPass = 50;

        // The first copy seen at each spot, and later copies waiting for
        // removal.
        private static readonly Dictionary<(int, int, int, int), ZDOID> Kept =
            new Dictionary<(int, int, int, int), ZDOID>();
        private static readonly List<(ZDO, (int, int, int, int), float)> Extra =
            new List<(ZDO, (int, int, int, int), float)>();
        private static float _nextLog;
        private static int _removed, _loggedRemoved;

        public static string Apply(Harmony harmony, ManualLogSource log)
        {
            _log = log;
            MethodInfo create = AccessTools.DeclaredMethod(typeof(ZNetScene), "CreateObject",
                new[] { typeof(ZDO) });
            MethodInfo update = AccessTools.DeclaredMethod(typeof(ZNetScene), "Update");
            if (create == null || create.ReturnType != typeof(GameObject) || update == null ||
                AccessTools.Field(typeof(ZoneSystem.ZoneVegetation), "m_groupRadius") == null)
                return "the game's object loading has changed since this fix was written";

            harmony.Patch(create, postfix: new HarmonyMethod(typeof(StackedVegetationCleanup),
                nameof(CreatePostfix)));
            harmony.Patch(update, postfix: new HarmonyMethod(typeof(StackedVegetationCleanup),
                nameof(UpdatePostfix)));
            harmony.Patch(AccessTools.Method(typeof(Game), "Shutdown"),
                postfix: new HarmonyMethod(typeof(StackedVegetationCleanup), nameof(Clear)));
            return null;
        }

        // The watched mod plants, as name hashes. Built once per zone
        // system: entries the fix changed, plus mod entries (not the game's
        // own) that still ask for groups without a radius. Pickables and
        // pieces are left out.
        private static HashSet<int> Prefabs()
        {
            ZoneSystem z = ZoneSystem.instance;
            if (z == null || z.m_vegetation == null) return null;
            // Rebuilt for a new zone system, and never for a new world on the same one.
            if (_prefabs != null && _prefabsFor == z) return _prefabs;
            HashSet<ZoneSystem.ZoneVegetation> game = StackedVegetationFix.GameVegetation();
            HashSet<int> set = new HashSet<int>();
            List<string> names = new List<string>();
            foreach (ZoneSystem.ZoneVegetation v in z.m_vegetation)
            {
                if (v == null || v.m_prefab == null || game.Contains(v)) continue;
                // Changed catches entries already set to one by the fix, which the group-size test
                // alone would miss.
                if (((v.m_groupSizeMax > 1 && v.m_groupRadius <= 0f) ||
                     StackedVegetationFix.Changed.Contains(v)) &&
                    v.m_prefab.GetComponent<Pickable>() == null &&
                    v.m_prefab.GetComponent<Piece>() == null &&
                    set.Add(v.m_prefab.name.GetStableHashCode())) names.Add(v.m_prefab.name);
            }
            _prefabs = set;
            _prefabsFor = z;
            if (names.Count > 0)
                _log.LogInfo("World: stacked mod plants: watching " + names.Count + " plants: " +
                             string.Join(", ", names));
            return set;
        }

        private static void CreatePostfix(ZDO zdo, GameObject __result)
        {
            if (__result == null || zdo == null) return;
            HashSet<int> prefabs = Prefabs();
            if (prefabs == null || prefabs.Count == 0 ||
                !prefabs.Contains(zdo.GetPrefab())) return;
            // Objects with a creator were built by a player, not placed by the world, and are
            // never touched.
            if (zdo.GetLong(ZDOVars.s_creator, 0L) != 0L) return;
            // The spot: prefab and position, rounded to the centimetre.
            Vector3 p = zdo.GetPosition();
            (int, int, int, int) key = (zdo.GetPrefab(), Mathf.RoundToInt(p.x * 100f),
                Mathf.RoundToInt(p.y * 100f), Mathf.RoundToInt(p.z * 100f));
            // A key whose kept copy still exists marks this copy as extra; otherwise this copy
            // becomes the kept one.
            if (Kept.TryGetValue(key, out ZDOID id) && id != zdo.m_uid && ZDOMan.instance.GetZDO(id) != null)
                Extra.Add((zdo, key, Time.time));
            else Kept[key] = zdo.m_uid;
        }

        private static void UpdatePostfix(ZNetScene __instance)
        {
            float now = Time.time;
            // A pass runs at most once a second, and only when copies are waiting.
            if (now < _nextPass || Extra.Count == 0) return;
            _nextPass = now + 1f;
            int done = 0;
            // Walking backwards keeps RemoveAt from shifting entries not yet visited.
            for (int i = Extra.Count - 1; i >= 0; i--)
            {
                var item = Extra[i];
                ZDO zdo = item.Item1;
                var key = item.Item2;
                if (zdo == null || !zdo.IsValid()) { Extra.RemoveAt(i); continue; }
                // When the kept copy is gone (or is this one), this copy
                // becomes the spot's kept copy instead of being removed.
                if (!Kept.TryGetValue(key, out ZDOID seedId) || seedId == zdo.m_uid ||
                    ZDOMan.instance.GetZDO(seedId) == null)
                {
                    Kept[key] = zdo.m_uid;
                    Extra.RemoveAt(i);
                    continue;
                }
                ZNetView view = __instance.FindInstance(zdo);
                // A copy with no loaded instance has unloaded; it is dropped and is seen again if
                // it loads later.
                if (view == null) { Extra.RemoveAt(i); continue; }
                // Copies owned by another peer stay queued until this peer owns them; only the
                // owner may destroy.
                if (!zdo.IsOwner()) continue;
                // Past the budget the walk continues so that stale entries are still pruned.
                if (done >= PerPass) continue;
                __instance.Destroy(view.gameObject);
                done++;
                Extra.RemoveAt(i);
                _removed++;
            }
            // A count is logged at most every 30 seconds, and only when it has changed.
            if (_removed != _loggedRemoved && now >= _nextLog)
            {
                _nextLog = now + 30f;
                _log.LogInfo("World: stacked mod plants: " + _removed +
                             " extra copies removed so far this session.");
                _loggedRemoved = _removed;
            }
        }

        // A world that closes forgets what it placed: the next one starts
        // its dedupe keys fresh.
        private static void Clear()
        {
            // Kept IDs from one world would match nothing in the next, and the prefab set is
            // rebuilt too.
            Kept.Clear();
            Extra.Clear();
            _prefabs = null;
            _prefabsFor = null;
        }
    }
}
