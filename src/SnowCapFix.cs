using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace ValPerfPatcher
{
    // The snow drawn on built pieces.
    //
    // While a piece's snow is redrawn, its build-up is held at no more than the cap's
    // share of it, and put back afterwards - so the saved value itself never changes.
    // - a build-up at or below the cap: exactly what the game has always done.
    // - Off (100 percent): always what the game has always done.
    internal static class SnowCapFix
    {
        private static HarmonyLib.AccessTools.FieldRef<WearNTear, Heightmap.Biome> _biome;

        /// <summary>
        /// 100 or more turns the cap off; values below 0 are treated as 0.
        /// </summary>
        internal static float CapPercent = 10;

        // which pieces the cap applies to
        internal static SnowCapScope Scope
        {
            get { return _scope; }
            // A new version makes every piece's cached Listed be worked out again.
            set { _scope = value; _listVersion++; }
        }
        private static SnowCapScope _scope = SnowCapScope.Objects;
        private static HashSet<string> _pieces = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // changes whenever the scope or the list of pieces does
        private static int _listVersion = 1;
        internal static bool IncludeDeepNorth;
        // per piece: its biome, found once, and whether it is listed, as of which list
        private sealed class Info
        {
            public Heightmap.Biome Biome;
            public int             ListVersion;
            public bool            Listed;
        }
        /// <summary>
        /// Weakly keyed, so a removed piece's entry can go with it.
        /// </summary>
        private static readonly ConditionalWeakTable<WearNTear, Info> Infos = new ConditionalWeakTable<WearNTear, Info>();

        public static string Apply(Harmony harmony)
        {
            var refresh = AccessTools.DeclaredMethod(typeof(WearNTear), "UpdateSnowVisual", Type.EmptyTypes);
            var buildup = AccessTools.DeclaredField(typeof(WearNTear), "m_snowBuildup");
            var biome = AccessTools.DeclaredField(typeof(WearNTear), "m_biome");
            // The redraw must be an instance method, because Prefix and Finalizer take the piece.
            if (refresh == null || refresh.IsStatic || buildup == null || buildup.FieldType != typeof(float)
                || biome == null || biome.FieldType != typeof(Heightmap.Biome))
                return "the game's building snow code has changed since this fix was written";
            _biome = AccessTools.FieldRefAccess<WearNTear, Heightmap.Biome>(biome);
            // a finalizer rather than a postfix, so that the build-up is put back even
            // when the redraw throws or another mod's prefix skips it
            harmony.Patch(refresh,
                prefix: new HarmonyMethod(typeof(SnowCapFix), nameof(Prefix)),
                finalizer: new HarmonyMethod(typeof(SnowCapFix), nameof(Finalizer)));
            return null;
        }

        // the names of the pieces the cap applies to, comma separated, case ignored
        internal static void SetPieces(string list)
        {
            var pieces = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Names are trimmed and blanks are dropped: "a, ,B " gives {a, B}. Null or empty input
            // gives an empty list.
            foreach (var p in (list ?? "").Split(','))
                if (p.Trim().Length > 0) pieces.Add(p.Trim());
            _pieces = pieces;
            _listVersion++;
        }

        // after the setting changes: what is already on the world is redrawn with the
        // new one
        internal static void Refresh()
        {
            foreach (var wnt in WearNTear.GetAllInstances())
                if (wnt != null && wnt.m_snow != null) wnt.UpdateSnowVisual();
        }

        private static void Prefix(WearNTear __instance, out float __state)
        {
            // -1 means nothing was changed. Any value held back is above the cap, which is at
            // least 0.25, so a held value is never negative.
            __state = -1f;
            // nothing to do if there is no snow cover, or if the cap is off
            if (__instance.m_snow == null || CapPercent >= 100) return;
            // Ranges from 0.25 at 0 percent to 1 at 100 percent; for example, 10 percent gives
            // 0.25 + 0.75 × 0.1 = 0.325.
            var cap = 0.25f + 0.75f * Mathf.Clamp01(CapPercent / 100f);
            // a build-up already at or below the cap is the game's own behaviour
            if (__instance.m_snowBuildup <= cap) return;
            // Only pieces above the cap get an entry.
            var info = Infos.GetOrCreateValue(__instance);
            if (!Listed(__instance, info)) return;
            // the deep north's snow is left as the game has it unless it is included
            if (!IncludeDeepNorth && BiomeOf(__instance, info) == Heightmap.Biome.DeepNorth) return;
            __state = __instance.m_snowBuildup;
            // Only the redraw sees the capped value; the finalizer puts the saved value back.
            __instance.m_snowBuildup = cap;
        }

        private static void Finalizer(WearNTear __instance, float __state)
        {
            // The finalizer returns nothing, so an exception from the redraw still propagates
            // after the build-up is restored.
            if (__state >= 0) __instance.m_snowBuildup = __state;
        }

        // whether the cap applies to this piece: every piece in the AllPieces scope;
        // otherwise a piece named in the list, or, in the Objects scope, anything that is
        // not part of a building.
        private static bool Listed(WearNTear wnt, Info info)
        {
            // Not cached, because every piece is included.
            if (_scope == SnowCapScope.AllPieces) return true;
            // worked out once per piece for each version of the list and scope
            if (info.ListVersion != _listVersion)
            {
                info.Listed = _pieces.Contains(Utils.GetPrefabName(wnt.gameObject))
                           || (_scope == SnowCapScope.Objects && !IsBuildingPart(wnt));
                info.ListVersion = _listVersion;
            }
            return info.Listed;
        }

        private static bool IsBuildingPart(WearNTear wnt)
        {
            var piece = wnt.GetComponent<Piece>();
            // A piece with no Piece component counts as part of a building, so in the Objects
            // scope it is capped only if it is listed.
            if (piece == null) return true;
            // crafting stations, furniture, comfort pieces, containers and map tables
            // are not parts of a building
            if (piece.m_category == Piece.PieceCategory.Furniture
                || piece.m_category == Piece.PieceCategory.Crafting
                || piece.m_comfortGroup != Piece.ComfortGroup.None
                || wnt.GetComponent<Container>() != null || wnt.GetComponent<MapTable>() != null)
                return false;
            // nor are stacks and piles
            var name = Utils.GetPrefabName(wnt.gameObject);
            // A name containing either string anywhere counts.
            return name.IndexOf("_stack", StringComparison.OrdinalIgnoreCase) < 0
                && name.IndexOf("_pile", StringComparison.OrdinalIgnoreCase) < 0;
        }

        private static Heightmap.Biome BiomeOf(WearNTear wnt, Info info)
        {
            var biome = _biome(wnt);
            // Uses the piece's own biome when it is set. Otherwise the biome is looked up from the
            // piece's position once and kept; a lookup that also gives None is repeated next time.
            if (biome != Heightmap.Biome.None) return biome;
            if (info.Biome == Heightmap.Biome.None)
                info.Biome = Heightmap.FindBiome(wnt.transform.position);
            return info.Biome;
        }
    }
}
