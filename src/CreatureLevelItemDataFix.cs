/*
 * Looks up the mod's item-data type, its parameterless Init method and the item setup postfix by
 * reflection. It then reads the postfix's IL and installs a transpiler only when that IL holds
 * exactly one AddComponent<T>() call immediately followed by an Init call. The transpiler swaps
 * that pair for a single call to AddOnce, which takes the GameObject that AddComponent would have
 * used. AddOnce reads _data and _init, which Apply sets, so Apply must succeed before the patched
 * setup runs. Apply returns null on success, or a message with nothing patched.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace ValPerfPatcher;

/// <summary>
/// Creature Level &amp; Loot Control's item setup adds its OriginalItemData component to an
/// item and sets it up each time the setup runs. Here that add-and-set-up step is replaced.
/// The component is added and set up only when the item doesn't have one yet.
/// </summary>
internal static class CreatureLevelItemDataFix
{
    /// <summary>
    /// Set by Apply and read by the transpiler and AddOnce; _addComponent is AddComponent&lt;T&gt;
    /// closed over the item-data type.
    /// </summary>
    private static Type _data;
    private static MethodInfo _addComponent;
    private static MethodInfo _init;

    public static string Apply(Harmony harmony)
    {
        _data = Plugin.ModType("org.bepinex.plugins.creaturelevelcontrol", "CreatureLevelControl.OriginalItemData", true);
        System.Type itemControl = Plugin.ModType("org.bepinex.plugins.creaturelevelcontrol", "CreatureLevelControl.ItemControl", true);
        // Each lookup is skipped when the one before it found nothing, so a missing type leaves
        // target null and the single check below reports it.
        System.Type configPatch = itemControl == null ? null
            : AccessTools.Inner(itemControl, "PatchConfigReading");
        MethodInfo target = configPatch == null ? null
            : AccessTools.DeclaredMethod(configPatch, "Postfix");
        _init = _data == null ? null : AccessTools.DeclaredMethod(_data, "Init", System.Type.EmptyTypes);
        // Asking for the parameterless overload finds the generic AddComponent<T>() definition,
        // and the IsGenericMethodDefinition check below rejects anything else.
        MethodInfo addComponentDefinition = AccessTools.Method(typeof(GameObject),
            "AddComponent", System.Type.EmptyTypes);
        if (target == null || _init == null || addComponentDefinition == null
            || !addComponentDefinition.IsGenericMethodDefinition)
            return "Creature Level & Loot Control's item setup has changed since this fix was written";
        // Closing the generic over the item-data type gives the same MethodInfo that the mod's
        // call site references, so Calls can match it.
        _addComponent = addComponentDefinition.MakeGenericMethod(_data);

        List<CodeInstruction> code;
        try { code = PatchProcessor.GetOriginalInstructions(target); }
        catch (Exception e) { return "could not read Creature Level & Loot Control's item setup (" + e.Message + ")"; }
        // Counting first means the transpiler is installed only when there is exactly one pair to
        // replace; with zero or two pairs nothing is patched.
        int matches = 0;
        for (int i = 0; i + 1 < code.Count; i++)
            if (code[i].Calls(_addComponent) && code[i + 1].Calls(_init)) matches++;
        if (matches != 1)
            return "Creature Level & Loot Control's item setup no longer adds and sets up its item data in one step";

        harmony.Patch(target, transpiler: new HarmonyMethod(typeof(CreatureLevelItemDataFix),
            nameof(Transpiler)));
        return null;
    }

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        MethodInfo addOnce = AccessTools.Method(typeof(CreatureLevelItemDataFix), nameof(AddOnce));
        List<CodeInstruction> code = new List<CodeInstruction>(instructions);
        for (int i = 0; i < code.Count; i++)
        {
            // A pair is the AddComponent call with the Init call as the very next instruction; an
            // AddComponent call on its own passes through unchanged.
            if (i + 1 < code.Count && code[i].Calls(_addComponent) && code[i + 1].Calls(_init))
            {
                // Labels and exception-block markers from both replaced instructions go onto the
                // new call, so branches into either one and try/catch boundaries still land on an
                // emitted instruction.
                CodeInstruction replacement = new CodeInstruction(OpCodes.Call, addOnce)
                    .MoveLabelsFrom(code[i]).MoveBlocksFrom(code[i]);
                replacement.labels.AddRange(code[i + 1].labels);
                replacement.blocks.AddRange(code[i + 1].blocks);
                yield return replacement;
                // Steps past the Init instruction, which the new call replaces.
                i++;
            }
            else
            {
                yield return code[i];
            }
        }
    }

    private static void AddOnce(GameObject item)
    {
        // An item that already carries the component keeps it as it is, so repeated setup runs
        // neither add a second component nor call Init on it again.
        if (item.GetComponent(_data) != null) return;
        // The non-generic AddComponent(Type) is used because the type is only known at run time;
        // Init is then invoked through reflection with no arguments.
        Component component = item.AddComponent(_data);
        _init.Invoke(component, null);
    }
}
