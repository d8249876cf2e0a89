using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace ValPerfPatcher
{
    /// <summary>
    /// A fish that is not owned here can be left shown above the water when its owner's
    /// updates have stopped. Once its data has not changed for a while, it is well above the
    /// water and it is not resting on the ground, it is hidden.
    /// </summary>
    internal static class StuckFishHideFix
    {
        // How long a fish's data has to stay unchanged before it is judged.
        private const float StaleSeconds = 3f;

        // Any higher than this above the water level and the fish counts as out of the water.
        private const float AboveWater = 0.5f;

        // The highest the waves get: used above the sea level when no water level is known.
        private const float HighestWave = 3f;

        // A fish closer than this to the ground below counts as on it.
        private const float RestDistance = 1f;

        // State per fish (weakly held, cleaned up with the fish).
        private static readonly ConditionalWeakTable<Fish, State> States =
            new ConditionalWeakTable<Fish, State>();

        private sealed class State
        {
            /// <summary>
            /// The data revision last seen, and the time it was last seen changing.
            /// </summary>
            public uint Revision;
            public float Since;
            /// <summary>
            /// The ground raycast runs once per unchanged stretch; a data change sets this back to
            /// false.
            /// </summary>
            public bool GroundChecked;
            public bool OnGround;
        }

        // m_nview and m_inWater are private to Fish; accessed by reflection so this works
        // whatever the access modifiers.
        private static AccessTools.FieldRef<Fish, ZNetView> _nview;
        private static AccessTools.FieldRef<Fish, float> _inWater;

        // The solid layers the ground check hits.
        private static int _solidMask;

        /// <summary>
        /// Null on success, else why it could not be applied.
        /// </summary>
        public static string Apply(Harmony harmony)
        {
            MethodInfo setVisible = AccessTools.DeclaredMethod(typeof(Fish), "SetVisible",
                new[] { typeof(bool) });
            // The prefix reads __instance, so SetVisible must be an instance method.
            if (setVisible == null || setVisible.IsStatic)
                return "the game's fish code has changed since this fix was written";
            try
            {
                _nview = AccessTools.FieldRefAccess<Fish, ZNetView>("m_nview");
                _inWater = AccessTools.FieldRefAccess<Fish, float>("m_inWater");
            }
            catch (Exception)
            {
                return "the game's fish fields have changed since this fix was written";
            }

            _solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small",
                "piece", "terrain", "vehicle");
            harmony.Patch(setVisible, prefix: new HarmonyMethod(
                typeof(StuckFishHideFix), nameof(Prefix)));
            return null;
        }

        private static void Prefix(Fish __instance, ref bool visible)
        {
            // Only showing is judged; a call that hides passes through untouched.
            if (!visible)
                return;
            ZNetView nview = _nview(__instance);
            // The owner runs the fish itself, so its own copy is never judged.
            if (nview == null || nview.IsOwner())
                return;
            ZDO zdo = nview.GetZDO();
            if (zdo == null)
                return;

            if (!States.TryGetValue(__instance, out State state))
            {
                // A fish seen for the first time starts its wait now.
                state = new State { Revision = zdo.DataRevision, Since = Time.time };
                States.Add(__instance, state);
            }
            if (zdo.DataRevision != state.Revision)
            {
                state.Revision = zdo.DataRevision;
                state.Since = Time.time;
                state.GroundChecked = false;
                // Changed data means the owner is still updating it; the wait starts over and it
                // stays visible.
                return;
            }
            if (Time.time - state.Since < StaleSeconds)
                return;

            // Unchanged for a while: a fish still in the water is left alone.
            Vector3 position = __instance.transform.position;
            float water = _inWater(__instance);
            // A level of -10000 or below is taken as no water level known.
            if (water <= -10000f)
            {
                // No water level known: the sea level plus the highest waves.
                if (ZoneSystem.instance == null)
                    return;
                // Sea level 30 gives an assumed water level of 33.
                water = ZoneSystem.instance.m_waterLevel + HighestWave;
            }
            // The fish's bottom is position.y minus m_height: water 30, y 31, height 0.3 gives
            // 30.7, above 30.5, so it is out of the water.
            if (position.y - __instance.m_height <= water + AboveWater)
                return;

            // A fish lying on the ground is left visible.
            if (!state.GroundChecked)
            {
                state.GroundChecked = true;
                // Cast from 0.1 above the fish so a fish touching the ground still hits; the 1.1
                // length reaches RestDistance below its position.
                state.OnGround = Physics.Raycast(position + Vector3.up * 0.1f,
                    Vector3.down, RestDistance + 0.1f, _solidMask,
                    QueryTriggerInteraction.Ignore);
            }
            if (state.OnGround)
                return;
            // Only this call is changed; any later data change makes the fish show again.
            visible = false;
        }
    }
}
