using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace ValPerfPatcher
{
    /// <summary>
    /// Makes Jotunn's <c>InputManager</c> methods <c>ZInput_GetButtonDown</c>,
    /// <c>ZInput_GetButton</c> and <c>ZInput_GetButtonUp</c> use a cached <c>"Joy!" + name</c>
    /// string instead of concatenating a new one on every call.
    ///
    /// Each <c>"Joy!"</c>, <c>ldarg.1</c>, <c>String.Concat(string, string)</c> sequence is
    /// replaced with <c>ldarg.1</c> and a call to <see cref="JoyName"/>, which returns the same
    /// text. The fix reports failure if no such sequence is found.
    /// </summary>
    internal static class JotunnInputFix
    {
        public const string TargetGuid = "com.jotunn.jotunn";

        private static readonly string[] Methods =
            {"ZInput_GetButtonDown", "ZInput_GetButton", "ZInput_GetButtonUp"};

        // "Joy!" + name per input name, so the button checks do not allocate a new string each call.
        private static readonly Dictionary<string, string> JoyNames = new Dictionary<string, string>();

        private static int _replaced;

        public static string Apply(Harmony harmony)
        {
            System.Type target = Plugin.ModType(TargetGuid, "Jotunn.Managers.InputManager", true);
            if (target == null)
            {
                return "Jotunn's InputManager was not found";
            }

            // The transpiler runs inside harmony.Patch, so this counts replacements across all
            // three methods patched below.
            _replaced = 0;
            int found = 0;
            foreach (string name in Methods)
            {
                MethodInfo method = AccessTools.Method(target, name, new[] {typeof(string)});
                // Only instance overloads are patched: there ldarg.1 is the name argument, while
                // in a static method it would be the second argument.
                if (method == null || method.IsStatic)
                {
                    continue;
                }
                found++;
                harmony.Patch(method, transpiler: new HarmonyMethod(typeof(JotunnInputFix),
                    nameof(Transpiler)));
            }

            // Fails when no method was found, or when none of the found methods contained the
            // sequence.
            if (found == 0 || _replaced == 0)
            {
                return "Jotunn's input code has changed since this fix was written";
            }
            return null;
        }

        /// <summary>
        /// <c>"Joy!" + name</c>, remembered per name.
        /// </summary>
        public static string JoyName(string name)
        {
            // A Dictionary key cannot be null, and "Joy!" + null is just "Joy!", so this matches
            // the concatenation.
            if (name == null)
            {
                return "Joy!";
            }
            if (!JoyNames.TryGetValue(name, out string joy))
            {
                joy = "Joy!" + name;
                JoyNames[name] = joy;
            }
            return joy;
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo concat = AccessTools.Method(typeof(string), nameof(string.Concat), new[] {typeof(string), typeof(string)});
            MethodInfo joyName = AccessTools.Method(typeof(JotunnInputFix), nameof(JoyName));

            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            // After a replacement the list is one shorter and code[i + 1] is now the JoyName call,
            // which never matches.
            for (int i = 0; i + 2 < code.Count; i++)
            {
                if (code[i].opcode != OpCodes.Ldstr || (string) code[i].operand != "Joy!" ||
                    code[i + 1].opcode != OpCodes.Ldarg_1 ||
                    code[i + 2].opcode != OpCodes.Call || !Equals(code[i + 2].operand, concat))
                {
                    continue;
                }

                // Rewriting the first two instructions in place keeps any labels on the ldstr, so
                // jumps still land at the start of the sequence. ldarg.1 followed by call
                // JoyName(string) leaves one string on the stack, as Concat did.
                code[i].opcode = OpCodes.Ldarg_1;
                code[i].operand = null;
                code[i + 1].opcode = OpCodes.Call;
                code[i + 1].operand = joyName;
                code.RemoveAt(i + 2);
                _replaced++;
            }

            return code;
        }
    }
}
