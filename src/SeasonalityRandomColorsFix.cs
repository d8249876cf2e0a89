using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace ValPerfPatcher;

// Seasonality's RandomColors (ZNetScene.Awake) and FrozenZones (ZoneSystem.Start) postfixes each add
// their component to a prefab with GameObject.AddComponent<T>(). That call is replaced so a component
// already on the prefab is reused instead of being added a second time.
internal static class SeasonalityRandomColorsFix
{
    // Each postfix to patch, with the AddComponent<T> it calls and its T.
    private static readonly Dictionary<MethodBase, (MethodInfo Add, Type Component)> Targets = new();

    public static string Apply(Harmony harmony)
    {
        // Both postfixes must check out before either is patched. The first error ends the chain.
        string error = Prepare(
            Plugin.ModType("RustyMods.Seasonality", "Seasonality.RandomColors", true),
            "ZNetScene_Awake_Patch", typeof(ZNetScene), "fall colour setup") ??
            Prepare(
            Plugin.ModType("RustyMods.Seasonality", "Seasonality.FrozenZones", true),
            "ZoneSystem_Start_Patch", typeof(ZoneSystem), "frozen water setup");
        if (error != null) return error;

        foreach (MethodBase target in Targets.Keys)
            harmony.Patch(target, transpiler: new HarmonyMethod(typeof(SeasonalityRandomColorsFix), nameof(Transpiler)));
        return null;
    }

    // The postfix must call AddComponent<T> with the mod's component type exactly once.
    private static string Prepare(Type component, string patchName, Type arg, string what)
    {
        Type patch = component == null ? null : AccessTools.Inner(component, patchName);
        MethodInfo postfix = patch == null ? null : AccessTools.DeclaredMethod(patch, "Postfix", new[] { arg });
        // The open AddComponent<T>() definition. It is closed over the mod's component below so
        // that only that exact call matches.
        MethodInfo add = AccessTools.Method(typeof(GameObject), "AddComponent", Type.EmptyTypes);
        if (postfix == null || add == null || !add.IsGenericMethodDefinition)
            return "Seasonality's " + what + " has changed since this fix was written";
        MethodInfo generic = add.MakeGenericMethod(component);

        List<CodeInstruction> instructions;
        int count = 0;
        try { instructions = PatchProcessor.GetOriginalInstructions(postfix); }
        catch (Exception e) { return "could not read Seasonality's " + what + " (" + e.Message + ")"; }
        foreach (CodeInstruction ins in instructions)
            if (ins.Calls(generic)) count++;
        // Zero or several matching calls mean the postfix no longer has the shape this replacement
        // assumes.
        if (count != 1)
            return "Seasonality's " + what + " now adds its component " + count + " times instead of once";

        // Keyed by postfix, so the shared transpiler can find its call and type through its
        // original argument.
        Targets[postfix] = (generic, component);
        return null;
    }

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase original)
    {
        (MethodInfo add, Type component) = Targets[original];
        MethodInfo addOnce = AccessTools.Method(typeof(SeasonalityRandomColorsFix), nameof(AddOnce));
        foreach (CodeInstruction ins in instructions)
        {
            // The prefab is already on the stack as AddComponent<T>'s receiver. Pushing the Type
            // completes AddOnce(GameObject, Type). Labels and blocks move to the first new
            // instruction, so jumps and try regions still land on the replacement.
            if (ins.Calls(add))
            {
                // Push the component type and call AddOnce in place of AddComponent<T>.
                yield return new CodeInstruction(OpCodes.Ldtoken, component).MoveLabelsFrom(ins).MoveBlocksFrom(ins);
                yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(Type), nameof(Type.GetTypeFromHandle)));
                yield return new CodeInstruction(OpCodes.Call, addOnce);
            }
            else
            {
                yield return ins;
            }
        }
    }

    // The component already on the prefab, else a newly added one.
    private static Component AddOnce(GameObject prefab, Type component)
    {
        // A destroyed component compares equal to null, so a fresh one is added in its place.
        Component existing = prefab.GetComponent(component);
        return existing != null ? existing : prefab.AddComponent(component);
    }
}
