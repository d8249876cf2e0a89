using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace ValPerfPatcher
{
    /// <summary>
    /// Replaces Longship Upgrades' mast speed limit
    /// (<c>Ship_UpdateControlls_SpeedLimitWithoutMast.Prefix</c>) with a prefix that does not
    /// depend on <c>IsControlledComponent</c>: a ship of the mod's prefab whose sail is up and
    /// whose mast has been removed is held to <c>Ship.Speed.Slow</c>, and the mod's own prefix
    /// is skipped.
    ///
    /// The prefab hash and the mast-removed ZDO key are read from the mod's
    /// <c>LongshipCustomizableParts</c>. Nothing is patched if the mod's prefix no longer calls
    /// <c>IsControlledComponent</c>, or if it no longer reads the mast-removed key, stores
    /// <c>m_speed</c> and calls <c>IsSailUp</c>.
    /// </summary>
    internal static class LongshipUpgradesShipCheckFix
    {
        public const string TargetGuid = "shudnal.LongshipUpgrades";

        /// <summary>
        /// m_nview and m_speed are read and written through field refs, so the prefix avoids
        /// reflection on every call.
        /// </summary>
        private static readonly AccessTools.FieldRef<Ship, ZNetView> ShipNview =
            AccessTools.FieldRefAccess<Ship, ZNetView>("m_nview");

        private static readonly AccessTools.FieldRef<Ship, Ship.Speed> ShipSpeed =
            AccessTools.FieldRefAccess<Ship, Ship.Speed>("m_speed");

        private static int _prefab;
        private static int _mastRemoved;

        public static string Apply(Harmony harmony)
        {
            System.Type lu = Plugin.ModType(TargetGuid, "LongshipUpgrades.LongshipUpgrades", true);
            System.Type nested = Plugin.ModType(TargetGuid,
                "LongshipUpgrades.LongshipUpgrades+Ship_UpdateControlls_SpeedLimitWithoutMast", true);
            System.Type parts = Plugin.ModType(TargetGuid, "LongshipUpgrades.LongshipCustomizableParts", true);
            // The mod's method must take exactly one Ship and have the same name as the Prefix
            // below.
            MethodInfo original = nested == null ? null :
                AccessTools.DeclaredMethod(nested, nameof(Prefix), new[] {typeof(Ship)});
            MethodInfo isControlled = lu == null ? null :
                AccessTools.DeclaredMethod(lu, "IsControlledComponent");
            FieldInfo prefabField = Plugin.FieldOrNull(parts, "prefabInt");
            FieldInfo mastField = Plugin.FieldOrNull(parts, "s_mastRemoved");

            // Both fields are read with GetValue(null) and unboxed to int, so they must be static
            // ints.
            if (original == null || !original.IsStatic || isControlled == null || prefabField == null ||
                mastField == null || !prefabField.IsStatic || !mastField.IsStatic ||
                prefabField.FieldType != typeof(int) || mastField.FieldType != typeof(int))
            {
                return "Longship Upgrades' mast speed limit has changed since this fix was written";
            }

            List<CodeInstruction> il;
            try
            {
                il = PatchProcessor.GetOriginalInstructions(original);
            }
            catch (System.Exception ex)
            {
                return "could not read Longship Upgrades' mast speed limit (" + ex.Message + ")";
            }

            FieldInfo speedField = AccessTools.Field(typeof(Ship), "m_speed");
            MethodInfo isSailUp = AccessTools.Method(typeof(Ship), nameof(Ship.IsSailUp));
            bool callsIsControlled = false;
            bool loadsMastRemoved = false;
            bool storesSpeed = false;
            bool hasIsSailUp = false;
            foreach (CodeInstruction instruction in il)
            {
                if (instruction.Calls(isControlled))
                {
                    callsIsControlled = true;
                }
                if (instruction.LoadsField(mastField))
                {
                    loadsMastRemoved = true;
                }
                if (instruction.StoresField(speedField))
                {
                    storesSpeed = true;
                }
                if (instruction.Calls(isSailUp))
                {
                    hasIsSailUp = true;
                }
            }
            // With no IsControlledComponent call, the installed mod version already has the
            // behaviour this fix provides, so nothing is patched.
            if (!callsIsControlled)
            {
                return "already done by Longship Upgrades " + Plugin.VersionOf(TargetGuid) +
                       " itself (it no longer checks the ship's name there)";
            }
            // These three reads show that the mod's prefix still does mast-removed, sail and speed
            // work that this replacement reproduces.
            if (!loadsMastRemoved || !storesSpeed || !hasIsSailUp)
            {
                return "Longship Upgrades' mast speed limit has changed since this fix was written";
            }

            // Both values are copied once at patch time. Later changes to the mod's fields are not
            // seen.
            _prefab = (int) prefabField.GetValue(null);
            _mastRemoved = (int) mastField.GetValue(null);

            harmony.Patch(original, prefix: new HarmonyMethod(typeof(LongshipUpgradesShipCheckFix),
                nameof(Prefix)));
            return null;
        }

        /// <summary>
        /// The mod's speed limit without the controlled-ship test. Always skips the mod's own prefix.
        /// </summary>
        private static bool Prefix(Ship __0)
        {
            if (__0 == null)
            {
                return false;
            }
            ZNetView nview = ShipNview(__0);
            if (nview == null || !nview.IsValid())
            {
                return false;
            }
            ZDO zdo = nview.GetZDO();
            // The cheap prefab hash test runs first, so other ships never reach IsSailUp or the
            // ZDO lookup.
            if (zdo.GetPrefab() == _prefab && __0.IsSailUp() && zdo.GetBool(_mastRemoved))
            {
                ShipSpeed(__0) = Ship.Speed.Slow;
            }
            return false;
        }
    }
}
