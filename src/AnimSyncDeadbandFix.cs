using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ValPerfPatcher
{
    // Creatures' forward, sideway and turn speeds are written to the ZDO on
    // every change. This skips a creature's change smaller than the step size,
    // snaps values within the step size of zero to zero, and always writes for
    // players.
    internal static class AnimSyncDeadbandFix
    {
        /// <summary>
        /// This is both the smallest change written for a creature and the width of the band
        /// snapped to zero around it.
        /// </summary>
        private const float StepSize = 0.1f;

        // SetFloat offsets its keys by this before writing them to the ZDO.
        private const int Salt = 438569;

        private static int _forwardKey;
        private static int _sidewayKey;
        private static int _turnKey;

        private static MethodInfo _zdoSet;
        private static ManualLogSource _log;
        private static int _skipped;
        private static int _sent;
        private static float _nextReport;
        private static bool _reported;
        private static bool _redirected;

        private static readonly ConditionalWeakTable<ZSyncAnimation, object> Players =
            new ConditionalWeakTable<ZSyncAnimation, object>();

        private static readonly object Yes = new object();
        private static readonly object No = new object();

        public static string Apply(Harmony harmony, ManualLogSource log)
        {
            _log = log;

            var setFloat = AccessTools.DeclaredMethod(typeof(ZSyncAnimation), "SetFloat",
                new[] { typeof(int), typeof(float) });

            _zdoSet = AccessTools.Method(typeof(ZDO), nameof(ZDO.Set), new[] { typeof(int), typeof(float) });

            if (setFloat == null || _zdoSet == null)
            {
                return "ZSyncAnimation.SetFloat has changed since this fix was written";
            }

            // These match the keys SetFloat passes to ZDO.Set, so Write can tell the three speeds
            // apart from any other float.
            _forwardKey = Salt + ZSyncAnimation.GetHash("forward_speed");
            _sidewayKey = Salt + ZSyncAnimation.GetHash("sideway_speed");
            _turnKey = Salt + ZSyncAnimation.GetHash("turn_speed");

            harmony.Patch(setFloat,
                transpiler: new HarmonyMethod(typeof(AnimSyncDeadbandFix), nameof(Transpiler)));
            // Transpiler sets this while Patch runs. False means SetFloat was patched but left
            // unchanged.
            return _redirected
                ? null
                : "ZSyncAnimation.SetFloat no longer looks as it did when this fix was written";
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);
            int at = -1;
            int writes = 0;
            bool hashed = false;

            for (int i = 0; i < code.Count; i++)
            {
                if (code[i].Calls(_zdoSet)) { at = i; writes++; }
                // Any load of the salt constant counts. This is only a sign that the key is offset
                // before the write.
                if (code[i].LoadsConstant(Salt)) hashed = true;
            }

            // One ZDO write, and the key offset loaded; if SetFloat stops
            // looking like this the game gets what it always got.
            if (writes != 1 || !hashed)
            {
                return code;
            }

            // ZDO.Set left the zdo, key and value on the stack. Loading this (the ZSyncAnimation)
            // adds the fourth argument that Write takes.
            var load = new CodeInstruction(OpCodes.Ldarg_0);
            // The labels move to the new first instruction, so jumps that reached the write now
            // land before the load.
            code[at].MoveLabelsTo(load);
            code[at] = new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(AnimSyncDeadbandFix), nameof(Write)));
            code.Insert(at, load);
            _redirected = true;
            return code;
        }

        // Takes the place of the ZDO write, with the ZSyncAnimation added.
        private static void Write(ZDO zdo, int key, float value, ZSyncAnimation anim)
        {
            if (key == _forwardKey || key == _sidewayKey || key == _turnKey)
            {
                if (!IsPlayer(anim))
                {
                    // Values this close to zero are written as zero.
                    if (value > -StepSize && value < StepSize)
                    {
                        value = 0f;
                    }

                    // The comparison is against what the ZDO holds, so skipped changes add up.
                    // With 0.50 stored, 0.55 is skipped, and 0.62 (a change of 0.12) is written.
                    float stored = zdo.GetFloat(key, 0f);

                    // A change to zero always goes through.
                    bool skip = value != stored && value != 0f && Mathf.Abs(value - stored) < StepSize;

                    // Only real changes are counted, and counting stops for good after the one
                    // report.
                    if (!_reported && value != stored)
                    {
                        Count(skip);
                    }

                    if (skip)
                    {
                        return;
                    }
                }
            }

            zdo.Set(key, value);
        }

        private static void Count(bool skipped)
        {
            if (skipped) _skipped++;
            else _sent++;

            if (Time.time < _nextReport)
            {
                return;
            }

            // On the first call _nextReport is 0, so this call only starts the first 60-second
            // window. The log comes when that window ends.
            if (_nextReport > 0f)
            {
                _log.LogInfo($"Creature walk and turn speeds: {_sent} sent, {_skipped} skipped in the first minute with creatures nearby.");
                _reported = true;
            }

            _skipped = _sent = 0;
            _nextReport = Time.time + 60f;
        }

        private static bool IsPlayer(ZSyncAnimation anim)
        {
            // Weak keys do not keep a destroyed animation alive. The Yes and No objects are needed
            // because the table's values must be reference types.
            if (!Players.TryGetValue(anim, out var cached))
            {
                // Whether an animation belongs to a player is decided once, at its first write.
                cached = anim.GetComponent<Player>() != null ? Yes : No;
                Players.Add(anim, cached);
            }

            return cached == Yes;
        }
    }
}
