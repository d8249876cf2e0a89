using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValPerfPatcher;

// Seasonality freezes water in winter, and swimming creatures and fish kept to its frozen surface. Fixes:
//   * swimming creatures swim at the water's surface -> while the water they are in is frozen their
//     water level is lowered so their pivot stays below the ice
//   * a fish's new waypoint is kept below the ice, or above the ground where that is higher
//   * fish don't jump while the water is frozen
//   * fish and sea creatures that end up on the ice are put back under it where the ground leaves room
// Only acts in Winter with frozen water on; in open water nothing here is active.
internal static class SeasonalityFishUnderIceFix
{
    // how far below the water level a fish is kept while the water is frozen
    private const float IceClearance = 1f;
    // gap left between the water level and a creature's top while it is under the ice
    private const float CreatureClearance = 0.3f;

    /// <summary>
    /// Set only by Refresh. Every patch checks it first, so nothing acts outside frozen winter
    /// water.
    /// </summary>
    private static bool _frozen;

    // resolved once at patch time
    private static ConfigEntryBase _season;
    private static ConfigEntryBase _freezes;
    /// <summary>
    /// Null when Seasonality has no season timer; the config season is then read instead.
    /// </summary>
    private static System.Reflection.FieldInfo _currentSeason;
    /// <summary>
    /// Water layer only, for the raycast in OffTheIce.
    /// </summary>
    private static int _waterMask;

    private static AccessTools.FieldRef<Fish, ZNetView> _fishNView;
    private static AccessTools.FieldRef<Fish, Rigidbody> _fishBody;
    private static AccessTools.FieldRef<Fish, Vector3> _waypoint;
    private static AccessTools.FieldRef<Fish, bool> _haveWaypoint;
    private static AccessTools.FieldRef<Fish, bool> _isJumping;
    private static AccessTools.FieldRef<Fish, ItemDrop> _fishItem;
    private static AccessTools.FieldRef<Character, ZNetView> _charNView;
    private static AccessTools.FieldRef<Character, Rigidbody> _charBody;
    private static AccessTools.FieldRef<Character, CapsuleCollider> _charCollider;
    private static AccessTools.FieldRef<Character, Collider> _lastGround;
    private static AccessTools.FieldRef<Character, float> _waterLevel;
    private static AccessTools.FieldRef<Character, float> _tarLevel;
    private static AccessTools.FieldRef<Character, float> _liquidLevel;
    private static AccessTools.FieldRef<Character, GameObject[]> _waterFx;

    // prefab names that are never moved under the ice, and per creature, recorded once, whether it
    // counts as a sea creature and how far its body rises above its pivot
    private static HashSet<string> LeftAlone = new HashSet<string>();
    /// <summary>
    /// Entries die with their creature, so destroyed creatures need no cleanup.
    /// </summary>
    private static ConditionalWeakTable<Character, Kind> Swimmers = new ConditionalWeakTable<Character, Kind>();
    // the water effects this fix has turned off, and only those, are turned on again
    private static readonly ConditionalWeakTable<GameObject, object> Hidden = new ConditionalWeakTable<GameObject, object>();

    private sealed class Kind
    {
        /// <summary>
        /// Top is measured only when Sea is true and stays 0 otherwise.
        /// </summary>
        public bool Sea;
        public float Top;
    }

    public static string Apply(Harmony harmony)
    {
        var configs = Plugin.ModType("RustyMods.Seasonality", "Seasonality.Configs", true);
        _season = Plugin.FieldOrNull(configs, "m_season")?.GetValue(null) as ConfigEntryBase;
        _freezes = Plugin.FieldOrNull(configs, "m_waterFreezes")?.GetValue(null) as ConfigEntryBase;
        // Refresh compares the values by their enum names, so both settings must be enums that
        // have "Winter" and "On".
        if (_season == null || _freezes == null || !_season.SettingType.IsEnum || !_freezes.SettingType.IsEnum
            || !System.Enum.IsDefined(_season.SettingType, "Winter") || !System.Enum.IsDefined(_freezes.SettingType, "On"))
            return "Seasonality's season or frozen water settings have changed since this fix was written";

        // where Seasonality has a season timer, the current season is read from it and re-read on
        // every season change
        var timer = Plugin.ModType("RustyMods.Seasonality", "Seasonality.SeasonTime", true);
        var current = Plugin.FieldOrNull(timer, "m_currentSeason");
        var changed = timer == null ? null
            : AccessTools.DeclaredMethod(Plugin.ModType("RustyMods.Seasonality", "Seasonality.SeasonalityPlugin", true), "OnSeasonChange", System.Type.EmptyTypes);
        // The timer's field is read without an instance and compared by name like the config
        // season, so it must be static and of the same enum type. The postfix on OnSeasonChange
        // takes no instance, so that method must be static.
        if (timer != null && (current == null || !current.IsStatic || current.FieldType != _season.SettingType
                              || changed == null || !changed.IsStatic))
            return "Seasonality's season timer has changed since this fix was written";
        _currentSeason = current;
        var surfaceFault = FrozenSurfaces.Ensure(harmony);
        if (surfaceFault != null) return surfaceFault;

        var consider = AccessTools.DeclaredMethod(typeof(Fish), nameof(Fish.ConsiderJump), new[] { typeof(float) });
        var randomize = AccessTools.DeclaredMethod(typeof(Fish), nameof(Fish.RandomizeWaypoint), new[] { typeof(bool), typeof(float) });
        var fishUpdate = AccessTools.DeclaredMethod(typeof(Fish), nameof(Fish.CustomFixedUpdate), new[] { typeof(float) });
        // WaypointUnderIce reads __result as a bool.
        if (consider == null || randomize == null || randomize.ReturnType != typeof(bool) || fishUpdate == null)
            return "the game's fish code has changed since this fix was written";

        var setLiquid = AccessTools.DeclaredMethod(typeof(Character), nameof(Character.SetLiquidLevel),
            new[] { typeof(float), typeof(LiquidType), typeof(Component) });
        var update = AccessTools.DeclaredMethod(typeof(Character), nameof(Character.CustomFixedUpdate), new[] { typeof(float) });
        var continous = AccessTools.DeclaredMethod(typeof(Character), "UpdateContinousEffects", System.Type.EmptyTypes);
        if (setLiquid == null || update == null || continous == null)
            return "the game's swimming code has changed since this fix was written";

        // FieldRefAccess throws on a missing field.
        try
        {
            // cached: these are read every fixed frame, per creature
            _fishNView = AccessTools.FieldRefAccess<Fish, ZNetView>("m_nview");
            _fishBody = AccessTools.FieldRefAccess<Fish, Rigidbody>("m_body");
            _waypoint = AccessTools.FieldRefAccess<Fish, Vector3>("m_waypoint");
            _haveWaypoint = AccessTools.FieldRefAccess<Fish, bool>("m_haveWaypoint");
            _isJumping = AccessTools.FieldRefAccess<Fish, bool>("m_isJumping");
            _fishItem = AccessTools.FieldRefAccess<Fish, ItemDrop>("m_itemDrop");
            _charNView = AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");
            _charBody = AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");
            _charCollider = AccessTools.FieldRefAccess<Character, CapsuleCollider>("m_collider");
            _lastGround = AccessTools.FieldRefAccess<Character, Collider>("m_lastGroundCollider");
            _waterLevel = AccessTools.FieldRefAccess<Character, float>("m_waterLevel");
            _tarLevel = AccessTools.FieldRefAccess<Character, float>("m_tarLevel");
            _liquidLevel = AccessTools.FieldRefAccess<Character, float>("m_liquidLevel");
            _waterFx = AccessTools.FieldRefAccess<Character, GameObject[]>("m_waterEffects_instances");
        }
        catch (System.Exception) { _fishNView = null; }
        if (_fishNView == null || _fishBody == null || _waypoint == null || _haveWaypoint == null || _isJumping == null
            || _fishItem == null || _charNView == null || _charBody == null || _charCollider == null || _lastGround == null
            || _waterLevel == null || _tarLevel == null || _liquidLevel == null || _waterFx == null)
            return "the game's fish or swimming fields have changed since this fix was written";
        _waterMask = LayerMask.GetMask("Water");

        // Any setting change in the file re-runs Refresh, not only the two settings read here.
        _season.ConfigFile.SettingChanged += Refresh;
        // Avoids subscribing Refresh twice when both settings live in one config file.
        if (_freezes.ConfigFile != _season.ConfigFile) _freezes.ConfigFile.SettingChanged += Refresh;
        Refresh(null, null);

        // re-read the season whenever Seasonality changes it
        if (changed != null)
            harmony.Patch(changed, postfix: new HarmonyMethod(typeof(SeasonalityFishUnderIceFix), nameof(SeasonChanged)));

        // The prefix returns false while frozen, which skips ConsiderJump.
        harmony.Patch(consider, prefix: new HarmonyMethod(typeof(SeasonalityFishUnderIceFix), nameof(NoJumpWhileFrozen)));
        harmony.Patch(randomize, postfix: new HarmonyMethod(typeof(SeasonalityFishUnderIceFix), nameof(WaypointUnderIce)));
        harmony.Patch(fishUpdate, postfix: new HarmonyMethod(typeof(SeasonalityFishUnderIceFix), nameof(OffTheIce)));
        harmony.Patch(setLiquid, postfix: new HarmonyMethod(typeof(SeasonalityFishUnderIceFix), nameof(SwimUnderIce)));
        harmony.Patch(update, postfix: new HarmonyMethod(typeof(SeasonalityFishUnderIceFix), nameof(CreatureOffTheIce)));
        harmony.Patch(continous, postfix: new HarmonyMethod(typeof(SeasonalityFishUnderIceFix), nameof(NoRipplesOnIce)));
        return null;
    }

    // comma separated prefab names that are never moved under the ice; the cached creature kinds
    // are dropped so they are worked out again
    public static void SetLeftAlone(string list)
    {
        // Split on commas, trimmed, empty names dropped, compared case-insensitively: "Foo , ,bar"
        // gives {Foo, bar}.
        LeftAlone = new HashSet<string>((list ?? "").Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim()).Where(s => s.Length > 0), System.StringComparer.OrdinalIgnoreCase);
        // A fresh table makes every creature be classified again against the new list.
        Swimmers = new ConditionalWeakTable<Character, Kind>();
    }

    private static bool IsSeaCreature(Character c)
    {
        // Classified once per creature. Tamed and ridden are checked on every call because they
        // can change.
        if (!Swimmers.TryGetValue(c, out var kind))
        {
            var ai = c.GetBaseAI();
            kind = new Kind
            {
                Sea = c.m_canSwim && !c.m_flying && !c.IsPlayer() && ai != null && !ai.m_avoidWater
                    && !LeftAlone.Contains(Utils.GetPrefabName(c.gameObject.name))
            };
            if (kind.Sea) kind.Top = MeasureTop(c);
            Swimmers.Add(c, kind);
        }
        return kind.Sea && !c.IsTamed() && !c.HaveRider();
    }

    // how far the creature's body rises above its pivot, from its collider and its mesh renderers,
    // clamped to 15
    private static float MeasureTop(Character c)
    {
        // Heights are taken relative to the pivot.
        var ownY = c.transform.position.y;
        var col = _charCollider(c);
        float top = col != null ? col.bounds.max.y - ownY : 2f;
        foreach (var r in c.GetComponentsInChildren<Renderer>())
            if (r is SkinnedMeshRenderer || r is MeshRenderer)
                top = Mathf.Max(top, r.bounds.max.y - ownY);
        // A collider top of 1.2 and a mesh top of 3.4 above the pivot give 3.4.
        return Mathf.Clamp(top, 0f, 15f);
    }

    // where a creature's pivot rests under the ice: the surface, lowered by the creature's height
    // and a small clearance
    private static float PivotUnderIce(Character c, float ice) =>
        ice - (Swimmers.TryGetValue(c, out var kind) ? kind.Top : 2f) - CreatureClearance;

    // while the water a sea creature is in is frozen, its water level is lowered so it swims
    // below the ice instead of at the surface; a creature whose level is already lower is left alone
    private static void SwimUnderIce(Character __instance, float level, LiquidType type, Component liquidObj)
    {
        // Only water counts, and a level at or below -10000 is left as it is.
        if (!_frozen || type != LiquidType.Water || level <= -10000f) return;
        if (!(liquidObj is WaterVolume wv) || ZoneSystem.instance == null || !FrozenSurfaces.IsFrozen(wv) || !IsSeaCreature(__instance)) return;
        // Water level 30, Top 2.5 and swim depth 1 give 30 - 2.5 - 0.3 + 1 = 28.2.
        float pivot = PivotUnderIce(__instance, ZoneSystem.instance.m_waterLevel) + __instance.m_swimDepth;
        // The level is only ever lowered, never raised.
        if (pivot >= level) return;
        _waterLevel(__instance) = pivot;
        // The liquid level stays the higher of the water and tar levels.
        _liquidLevel(__instance) = Mathf.Max(pivot, _tarLevel(__instance));
    }

    // a sea creature standing on the ice is put back under it where the ground leaves room; its
    // rigidbody is moved with it and stopped
    private static void CreatureOffTheIce(Character __instance)
    {
        if (!_frozen || ZoneSystem.instance == null || !FrozenSurfaces.Contains(_lastGround(__instance)) || !__instance.IsOnGround()
            || !IsSeaCreature(__instance)) return;
        var nview = _charNView(__instance);
        // Only the instance that owns the creature's network object moves it.
        if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;

        var pos = __instance.transform.position;
        float want = PivotUnderIce(__instance, ZoneSystem.instance.m_waterLevel);
        // no room under the ice here
        if (ZoneSystem.instance.GetGroundHeight(pos) > want - 0.2f) return;
        pos.y = want;
        var body = _charBody(__instance);
        // The rigidbody is moved too and its velocity zeroed, so physics does not carry it back
        // out.
        if (body != null) { body.position = pos; body.linearVelocity = Vector3.zero; }
        __instance.transform.position = pos;
    }

    // a creature's water effects are hidden while it swims in frozen water, and shown again otherwise
    private static void NoRipplesOnIce(Character __instance)
    {
        var fx = _waterFx(__instance);
        if (fx == null) return;
        // While frozen and in water, active effects are turned off. Otherwise only the effects
        // turned off here are turned on again; the others are left to the game.
        bool on = _frozen && _waterLevel(__instance) > _tarLevel(__instance);
        foreach (var go in fx)
        {
            if (go == null || go.activeSelf != on) continue;
            if (on) { go.SetActive(false); Hidden.Remove(go); Hidden.Add(go, null); }
            else if (Hidden.Remove(go)) go.SetActive(true);
        }
    }

    private static void Refresh(object sender, System.EventArgs e)
    {
        // The timer's current season takes precedence over the configured one.
        var season = (_currentSeason != null ? _currentSeason.GetValue(null) : _season.BoxedValue).ToString();
        _frozen = season == "Winter" && _freezes.BoxedValue.ToString() == "On";
    }

    private static void SeasonChanged() => Refresh(null, null);

    // fish don't jump while the water is frozen
    private static bool NoJumpWhileFrozen() => !_frozen;

    // keep a fish's new waypoint below the ice, or above the ground where that is higher
    private static void WaypointUnderIce(Fish __instance, bool __result)
    {
        // Acts only when RandomizeWaypoint reports that it picked a waypoint.
        if (!_frozen || !__result || ZoneSystem.instance == null) return;
        ref var wp = ref _waypoint(__instance);
        // Water level 30 and fish height 0.5 give 28.5.
        float min = ZoneSystem.instance.m_waterLevel - IceClearance - __instance.m_height;
        if (wp.y > min)
        {
            // Ground wins when higher: a minimum of 28.5 with ground at 29 gives 29.5.
            float gh = ZoneSystem.instance.GetGroundHeight(wp) + __instance.m_height;
            wp.y = Mathf.Max(min, gh);
        }
    }

    // a fish on a frozen surface is put back under it where the ground leaves room; its rigidbody
    // has to agree, and its jump and waypoint are cleared
    private static void OffTheIce(Fish __instance)
    {
        if (!_frozen || ZoneSystem.instance == null) return;
        var pos = __instance.transform.position;
        float level = ZoneSystem.instance.m_waterLevel;
        // Only fish from 0.3 below to 1.5 above the water level are checked.
        if (pos.y < level - CreatureClearance || pos.y > level + 1.5f) return;
        if (__instance.IsHooked()) return;  // a hooked fish is left to the line
        var nview = _fishNView(__instance);
        if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
        // a fish that has been picked up is left alone
        var item = _fishItem(__instance);
        if (item != null && item.m_itemData != null && item.m_itemData.m_pickedUp) return;

        // The ray covers 0.5 above to 1.5 below the fish on the Water layer only, ignoring
        // triggers, and must hit a frozen surface.
        if (!Physics.Raycast(pos + Vector3.up * 0.5f, Vector3.down, out var hit, 2f, _waterMask, QueryTriggerInteraction.Ignore)
            || !FrozenSurfaces.Contains(hit.collider)) return;

        // Water level 30 and height 0.5 give 28.5, which needs ground at 28.3 or lower.
        float want = level - IceClearance - __instance.m_height;
        if (ZoneSystem.instance.GetGroundHeight(pos) > want - 0.2f) return;   // no room under the ice here

        pos.y = want;
        var dir = __instance.transform.forward;
        dir.y = 0f;
        // The heading is flattened. A near-vertical heading falls back to identity, since
        // LookRotation cannot use a zero vector.
        var rot = dir.sqrMagnitude > 1e-4f ? Quaternion.LookRotation(dir) : Quaternion.identity;

        var body = _fishBody(__instance);
        // Rigidbody and transform are set to the same pose, with all motion stopped.
        if (body != null) { body.position = pos; body.rotation = rot; body.linearVelocity = Vector3.zero; body.angularVelocity = Vector3.zero; }
        __instance.transform.SetPositionAndRotation(pos, rot);

        // stop any jump and have a new waypoint picked
        _isJumping(__instance) = false;
        _haveWaypoint(__instance) = false;
    }
}
