using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ValPerfPatcher;

// Inventory mods may look up a slot's child by name with Utils.FindChild every time the
// grid is rebuilt, searching through all of the slot's descendants. Their calls are
// redirected to a cache keyed by parent and name; a cached hit is used only while it still
// exists and is still a child of that parent.
internal static class InventoryBorderFindFix
{
	private const int MaxEntries = 1024;
	private static readonly Dictionary<(int parent, string name), Transform> Found = new();
	/// <summary>
	/// Only this exact three-parameter overload is matched and redirected.
	/// </summary>
	private static readonly MethodInfo FindChild = AccessTools.Method(typeof(Utils), nameof(Utils.FindChild),
		new[] { typeof(Transform), typeof(string), typeof(Utils.IterativeSearchType) });

	public static string Apply(Harmony harmony, ManualLogSource log)
	{
		if (FindChild == null)
			return "the game's child search has changed since this fix was written";

		List<MethodInfo> rebuilds = new[] { "UpdateGui", "UpdateInventory" }
			.Select(n => AccessTools.DeclaredMethod(typeof(InventoryGrid), n))
			.Where(m => m != null).ToList();
		if (rebuilds.Count == 0)
			return "the game's inventory grid has changed since this fix was written";

		// Collect the patches other mods put on the grid's rebuild methods, plus the methods
		// of their own types that those patches call. Patching happens only after collecting.
		var modMethods = new HashSet<MethodInfo>();
		foreach (MethodInfo rebuild in rebuilds)
		{
			Patches info = Harmony.GetPatchInfo(rebuild);
			if (info == null) continue;
			// This plugin's own patches are left out by comparing Harmony ids.
			foreach (Patch patch in info.Prefixes.Concat(info.Postfixes).Concat(info.Finalizers))
				if (patch.owner != harmony.Id && patch.PatchMethod != null)
					modMethods.Add(patch.PatchMethod);
		}
		// Iterates a snapshot because the set grows inside the loop. Only helpers one call deep,
		// declared on the same type and having a body, are added.
		foreach (MethodInfo m in modMethods.ToList())
			foreach (MethodBase x in Calls(m))
				if (x is MethodInfo y && y.DeclaringType == m.DeclaringType
					&& y.GetMethodBody() != null) modMethods.Add(y);

		var names = new SortedSet<string>();
		var usages = 0;
		foreach (MethodInfo m in modMethods)
		{
			// The number of call sites is used only for the log line.
			int count = Calls(m).Count(c => c.Equals(FindChild));
			if (count == 0) continue;
			// A failed transpile leaves that method as it was, and the remaining methods are still
			// patched.
			try
			{
				harmony.Patch(m, transpiler: new HarmonyMethod(
					typeof(InventoryBorderFindFix), nameof(Transpiler)));
				usages += count;
				names.Add(Plugin.ModName(m.DeclaringType?.Assembly));
			}
			catch (Exception e)
			{
				log.LogWarning($"Inventory borders: left {m.DeclaringType?.FullName}.{m.Name} alone "
					+ $"({e.GetType().Name}: {e.Message}).");
			}
		}
		if (usages == 0)
			return "not needed: no installed mod looks up slot children this way";
		log.LogInfo($"Inventory borders: {usages} slot lookups made reusable in {string.Join(", ", names)}.");
		return null;
	}

	private static IEnumerable<MethodBase> Calls(MethodBase method)
	{
		List<CodeInstruction> code;
		// A method whose instructions cannot be read yields no calls.
		try { code = PatchProcessor.GetOriginalInstructions(method); }
		catch { yield break; }
		foreach (CodeInstruction c in code)
			if (c.opcode == OpCodes.Call || c.opcode == OpCodes.Callvirt)
				if (c.operand is MethodBase x) yield return x;
	}

	public static Transform FindChildCached(Transform parent, string name, Utils.IterativeSearchType searchType)
	{
		// A null parent goes straight to the original search and is not cached.
		if (parent == null) return Utils.FindChild(parent, name, searchType);
		var key = (parent.GetInstanceID(), name);
		// Unity's IsChildOf is also true for the parent itself, so that case is excluded. A
		// destroyed or moved hit is searched again and replaced.
		if (Found.TryGetValue(key, out Transform hit) && hit != null && hit != parent && hit.IsChildOf(parent))
			return hit;
		hit = Utils.FindChild(parent, name, searchType);
		if (hit != null)
		{
			// At 1024 entries the whole cache is dropped.
			if (Found.Count >= MaxEntries) Found.Clear();
			Found[key] = hit;
		}
		return hit;
	}

	private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
	{
		MethodInfo cached = AccessTools.Method(typeof(InventoryBorderFindFix), nameof(FindChildCached));
		foreach (CodeInstruction instruction in instructions)
		{
			// Utils.FindChild is static, so only call is matched. The replacement has the same
			// parameters and return type, so the stack is unchanged.
			if (instruction.opcode == OpCodes.Call && Equals(instruction.operand, FindChild))
				instruction.operand = cached;
			yield return instruction;
		}
	}
}
