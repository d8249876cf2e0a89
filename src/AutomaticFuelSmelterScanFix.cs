/*
 * Replaces the one Resources.FindObjectsOfTypeAll<Smelter> call in Automatic Fuel's
 * BlastFurnacePatch prefix with a call to Smelters, passing the prefix's own smelter argument.
 * Apply looks for the prefix under two type names and with the smelter taken by value or by
 * reference, then patches only if the search is called exactly once; _byRef tells Transpiler
 * whether to dereference the argument. Known and KnownSet hold the same smelters, the list keeping
 * their order and the set giving quick membership tests, and _scannedFor records which ZNetScene
 * they were filled for.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace ValPerfPatcher
{
    // Automatic Fuel's smelter patch searches every loaded object for smelters.
    // This replaces that search with a list kept per scene: filled by one full
    // search when the scene changes, then cleared of destroyed smelters and
    // given the asking smelter if it is new.
    internal static class AutomaticFuelSmelterScanFix
    {
        /// <summary>
        /// Also used by AutomaticFuelTorchSwitchFix to find the same mod.
        /// </summary>
        public const string TargetGuid = "TastyChickenLegs.AutomaticFuel";

        private static ZNetScene _scannedFor;
        private static readonly List<Smelter> Known = new List<Smelter>();
        private static readonly HashSet<Smelter> KnownSet = new HashSet<Smelter>();

        /// <summary>
        /// The search closed over Smelter; Apply counts its calls and Transpiler looks for the same
        /// call.
        /// </summary>
        private static System.Reflection.MethodInfo _find;
        private static bool _byRef;

        public static string Apply(Harmony harmony)
        {
            // The first of the two type names that resolves is used.
            var wrapper = Plugin.ModType(TargetGuid, "AutomaticFuel.Patches.Smelters+BlastFurnacePatch", false)
                ?? Plugin.ModType(TargetGuid, "AutomaticFuel.GameClasses.Smelters+BlastFurnacePatch", true);

            var prefix = wrapper?.GetMethod("Prefix",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic
                    | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.DeclaredOnly,
                    null, new[] { typeof(Smelter) }, null)
                // Or one that takes the smelter by reference.
                ?? wrapper?.GetMethod("Prefix",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic
                    | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.DeclaredOnly,
                    null, new[] { typeof(Smelter).MakeByRefType() }, null);

            var findAll = AccessTools.Method(typeof(Resources), nameof(Resources.FindObjectsOfTypeAll), System.Type.EmptyTypes);

            // The prefix has to be static because Transpiler loads argument 0 as the smelter, and
            // in an instance method argument 0 would be the instance itself.
            if (prefix == null || !prefix.IsStatic || findAll == null || !findAll.IsGenericMethodDefinition)
            {
                return "AutomaticFuel's smelter setup has changed since this fix was written";
            }

            _find = findAll.MakeGenericMethod(typeof(Smelter));

            List<CodeInstruction> original;

            try
            {
                original = PatchProcessor.GetOriginalInstructions(prefix);
            }
            catch (System.Exception e)
            {
                return $"could not read AutomaticFuel's smelter setup ({e.Message})";
            }

            int calls = 0;

            foreach (var instruction in original)
            {
                if (instruction.Calls(_find)) calls++;
            }

            // No call means there is nothing to replace, and the message names the installed
            // version of the mod.
            if (calls == 0)
            {
                return $"already done by AutomaticFuel {Plugin.VersionOf(TargetGuid)} itself (it no longer searches for smelters)";
            }

            if (calls != 1)
            {
                return $"AutomaticFuel's smelter setup now searches for smelters {calls} times instead of once";
            }

            // Both signatures looked up above take a single Smelter parameter, so parameter 0 is
            // that smelter.
            _byRef = prefix.GetParameters()[0].ParameterType.IsByRef;

            harmony.Patch(prefix,
                transpiler: new HarmonyMethod(typeof(AutomaticFuelSmelterScanFix),
                    nameof(Transpiler)));
            return null;
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var replacement = AccessTools.Method(typeof(AutomaticFuelSmelterScanFix),
                nameof(Smelters));

            foreach (var instruction in instructions)
            {
                // The search takes no arguments and Smelters returns the same Smelter[] type, so
                // loading the smelter is the only instruction that has to be added.
                if (instruction.Calls(_find))
                {
                    // The search's labels and blocks move to the instruction
                    // that takes its place.
                    yield return new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(instruction).MoveBlocksFrom(instruction);
                    // Taken by reference, argument 0 is an address, and Ldind_Ref loads the
                    // Smelter it points to.
                    if (_byRef) yield return new CodeInstruction(OpCodes.Ldind_Ref);
                    yield return new CodeInstruction(OpCodes.Call, replacement);
                }
                else
                {
                    yield return instruction;
                }
            }
        }

        private static Smelter[] Smelters(Smelter self)
        {
            // With no scene, every call falls back to a full search and nothing is cached.
            var scene = ZNetScene.instance;

            if (scene == null)
            {
                return Resources.FindObjectsOfTypeAll<Smelter>();
            }

            // A different scene instance means a full rebuild; KnownSet.Add keeps a smelter the
            // search returns twice from entering the list twice.
            if (scene != _scannedFor)
            {
                _scannedFor = scene;
                Known.Clear();
                KnownSet.Clear();

                foreach (var smelter in Resources.FindObjectsOfTypeAll<Smelter>())
                {
                    if (KnownSet.Add(smelter)) Known.Add(smelter);
                }
            }
            else
            {
                // Walks backwards so that RemoveAt does not shift entries that have not been
                // checked yet.
                for (int i = Known.Count - 1; i >= 0; i--)
                {
                    // Unity's objects compare to null once destroyed, so this
                    // drops destroyed smelters and keeps the rest.
                    if (!Known[i])
                    {
                        KnownSet.Remove(Known[i]);
                        Known.RemoveAt(i);
                    }
                }

                // A smelter not seen before is added when it asks.
                if (self != null && KnownSet.Add(self)) Known.Add(self);
            }

            // A new array on every call, so the caller never holds the list itself; a smelter
            // added after the scan is missing until it asks for itself.
            return Known.ToArray();
        }
    }
}
