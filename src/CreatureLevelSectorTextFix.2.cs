using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValPerfPatcher
{
    /// <summary>
    /// Creature Level &amp; Loot Control rebuilds its minimap sector text on every
    /// minimap update. The rebuild is skipped while the text is the one last seen
    /// and younger than <see cref="IntervalSeconds"/>.
    /// </summary>
    internal static class CreatureLevelSectorTextFix
    {
        public const string TargetGuid = "org.bepinex.plugins.creaturelevelcontrol";

        /// <summary>How old the text is allowed to be before it is rebuilt anyway.</summary>
        public static float IntervalSeconds = 0.25f;

        private static FieldInfo _text;
        private static object _lastText;
        private static float _next;

        public static string Apply(Harmony harmony)
        {
            System.Type patch = Plugin.ModType(TargetGuid, "CreatureLevelControl.CreatureSector");
            System.Type hook = patch == null ? null : AccessTools.Inner(patch, "PatchMinimapSectorUpdate");
            MethodInfo m = hook == null ? null : AccessTools.Method(hook, "Postfix", System.Type.EmptyTypes);
            _text = patch == null ? null : AccessTools.Field(patch, "minimapSectorText");
            if (m == null || m.ReturnType != typeof(void) || _text == null || !_text.IsStatic)
            {
                return "Creature Level & Loot Control's minimap level code has changed since this fix was written";
            }
            harmony.Patch(m, prefix: new HarmonyMethod(typeof(CreatureLevelSectorTextFix), nameof(Prefix)));
            return null;
        }

        /// <summary>False leaves the one already built in place.</summary>
        private static bool Prefix()
        {
            // A zero or negative interval turns the throttle off and every update rebuilds.
            if (IntervalSeconds <= 0)
            {
                return true;
            }
            object now = _text.GetValue(null);
            float seconds = Time.unscaledTime;
            // The text is compared by reference, so a newly assigned object rebuilds right away
            // even if the time is not yet up.
            if (now != null && now == _lastText && seconds < _next)
            {
                return false;
            }
            _lastText = now;
            // With the default 0.25 s, a text first seen at 10.0 s is kept until 10.25 s of
            // unscaled time.
            _next = seconds + IntervalSeconds;
            return true;
        }
    }
}
