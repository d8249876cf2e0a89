/*
 * Adds a prefix to Automatic Fuel's static ToggleFireplaceMode(Fireplace) that takes network
 * ownership of the fire before the switch runs. Apply reads the method's instructions first and
 * leaves it unpatched if it calls ZNetView.ClaimOwnership, calls any ZNetView.InvokeRPC, or never
 * calls IsOwner, returning a message that says which case was met. The scan returns at the first
 * claim or RPC call it reaches.
 */
using HarmonyLib;
using UnityEngine;

namespace ValPerfPatcher
{
    // Automatic Fuel's torch switch only acts where this machine owns the fire.
    // This takes ownership of the fire before it runs, unless Automatic Fuel
    // already claims ownership or asks the owner itself.
    internal static class AutomaticFuelTorchSwitchFix
    {
        public static string Apply(Harmony harmony)
        {
            // Found through the smelter fix's id, since both fixes patch the same mod.
            var tools = Plugin.ModType(AutomaticFuelSmelterScanFix.TargetGuid, "AutomaticFuel.TastyUtils", true);
            var toggle = tools == null ? null : AccessTools.DeclaredMethod(tools, "ToggleFireplaceMode",
                new[] { typeof(Fireplace) });

            if (toggle == null || !toggle.IsStatic)
            {
                return "AutomaticFuel's torch switch has changed since this fix was written";
            }

            System.Collections.Generic.List<CodeInstruction> original;

            try
            {
                original = PatchProcessor.GetOriginalInstructions(toggle);
            }
            catch (System.Exception e)
            {
                return $"could not read AutomaticFuel's torch switch ({e.Message})";
            }

            var claim = AccessTools.Method(typeof(ZNetView), nameof(ZNetView.ClaimOwnership));
            var isOwner = AccessTools.Method(typeof(ZNetView), nameof(ZNetView.IsOwner));
            // Set only once IsOwner is seen; without that check, ownership would not change what
            // the switch does.
            bool checksOwner = false;

            foreach (var instruction in original)
            {
                if (instruction.Calls(claim))
                {
                    return $"already done by AutomaticFuel {Plugin.VersionOf(AutomaticFuelSmelterScanFix.TargetGuid)} itself (it takes ownership of the fire)";
                }

                // Matched by declaring type and name, so every InvokeRPC overload counts.
                if (instruction.operand is System.Reflection.MethodInfo called
                    && called.DeclaringType == typeof(ZNetView) && called.Name == nameof(ZNetView.InvokeRPC))
                {
                    return $"already done by AutomaticFuel {Plugin.VersionOf(AutomaticFuelSmelterScanFix.TargetGuid)} itself (it asks the fire's owner to switch it)";
                }

                if (instruction.Calls(isOwner))
                {
                    checksOwner = true;
                }
            }

            if (!checksOwner)
            {
                return $"already done by AutomaticFuel {Plugin.VersionOf(AutomaticFuelSmelterScanFix.TargetGuid)} itself (it no longer needs ownership to switch a fire)";
            }

            // The prefix returns void, so the original switch always runs after it.
            harmony.Patch(toggle,
                prefix: new HarmonyMethod(
                    typeof(AutomaticFuelTorchSwitchFix), nameof(Prefix)));
            return null;
        }

        // Claims the fire's ownership where this machine does not own it yet,
        // so the switch's ownership check passes.
        private static void Prefix(Fireplace fireplace)
        {
            // A null fire gets no ownership claim, and the original still runs with it.
            if (fireplace == null)
            {
                return;
            }

            var view = fireplace.GetComponent<ZNetView>();

            // IsValid is checked first, and the claim is made only where this machine is not
            // already the owner.
            if (view != null && view.IsValid() && !view.IsOwner())
            {
                view.ClaimOwnership();
            }
        }
    }
}
