using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace ValPerfPatcher
{
    /// <summary>
    /// A swimming sea creature that is not owned here can be left shown well above its swim
    /// depth when its owner's updates have stopped. Once its data has not changed for a
    /// while, it is hidden. Only non-player creatures whose AI avoids land but not water
    /// count; tamed ones and ones with no liquid level are left alone.
    /// </summary>
    internal static class StuckSeaCreatureHideFix
    {
        // How long the creature's data must stay unchanged before it is judged.
        private const float StaleSeconds = 3f;

        // This far above its swim depth (liquid level minus m_swimDepth) a sea creature is
        // out of place.
        private const float AboveSwimHeight = 0.75f;

        // State per creature (weakly held, cleaned up with the creature).
        private static readonly ConditionalWeakTable<Character, State> States =
            new ConditionalWeakTable<Character, State>();

        private sealed class State
        {
            // A non-player whose MonsterAI avoids land but not water.
            public bool Sea;
            public uint Revision;
            public float Since;
        }

        // m_nview is private to Character; accessed by reflection so this works whatever the
        // access modifiers are.
        private static AccessTools.FieldRef<Character, ZNetView> _nview;

        /// <summary>
        /// Null on success, else why it could not be applied.
        /// </summary>
        public static string Apply(Harmony harmony)
        {
            MethodInfo setVisible = AccessTools.DeclaredMethod(typeof(Character), "SetVisible",
                new[] { typeof(bool) });
            if (setVisible == null || setVisible.IsStatic)
                return "the game's creature code has changed since this fix was written";
            // The property pattern below reads both fields directly, so both must exist as bools.
            if (AccessTools.DeclaredField(typeof(MonsterAI), "m_avoidLand")?.FieldType != typeof(bool) ||
                AccessTools.DeclaredField(typeof(BaseAI), "m_avoidWater")?.FieldType != typeof(bool))
            {
                return "the game's creature AI has changed since this fix was written";
            }

            try
            {
                _nview = AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");
            }
            catch (Exception)
            {
                return "the game's creature fields have changed since this fix was written";
            }
            harmony.Patch(setVisible, prefix: new HarmonyMethod(
                typeof(StuckSeaCreatureHideFix), nameof(Prefix)));
            return null;
        }

        // Hides a sea creature that sits well above its swim depth, once its data has stopped
        // changing for a while. Any change of its data resets the wait.
        private static void Prefix(Character __instance, ref bool visible)
        {
            // Only creatures that can swim are affected.
            if (!visible || !__instance.m_canSwim)
                return;
            ZNetView nview = _nview(__instance);
            if (nview == null || nview.IsOwner())
                return;
            ZDO zdo = nview.GetZDO();
            if (zdo == null)
                return;

            if (!States.TryGetValue(__instance, out State state))
            {
                // Whether it is a sea creature is worked out once per creature and kept; later
                // changes to its AI are not seen.
                BaseAI brain = __instance.GetBaseAI();
                state = new State
                {
                    Sea = !__instance.IsPlayer() && brain is MonsterAI
                          { m_avoidLand: true, m_avoidWater: false },
                    Revision = zdo.DataRevision,
                    Since = Time.time
                };
                States.Add(__instance, state);
            }
            if (!state.Sea)
                return;
            // Changed data means the owner is still updating it; the wait starts over.
            if (zdo.DataRevision != state.Revision)
            {
                state.Revision = zdo.DataRevision;
                state.Since = Time.time;
                return;
            }
            if (Time.time - state.Since < StaleSeconds)
                return;

            float water = __instance.GetLiquidLevel();
            // A level of -10000 or below means no liquid level is known.
            if (water <= -10000f || __instance.IsTamed())
                return; // not a swimming form placed in the sea
            // Liquid level 30 and m_swimDepth 2 put the swim height at 28, so it is hidden only
            // above 28.75.
            if (__instance.transform.position.y <= water - __instance.m_swimDepth + AboveSwimHeight)
                return;
            // Only this call is changed; a later data change resets the wait and the next call
            // shows it again.
            visible = false;
        }
    }
}
