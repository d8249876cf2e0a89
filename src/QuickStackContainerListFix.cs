using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace ValPerfPatcher
{
    // Before Quick Stack searches for containers in range (ContainerFinder.FindContainersInRange),
    // destroyed containers are removed in place from its static list of all containers.
    internal static class QuickStackContainerListFix
    {
        /// <summary>
        /// Guid of the Quick Stack add-on whose container search is patched; Plugin.ModType looks
        /// the type up by it.
        /// </summary>
        public const string TargetGuid = "goldenrevolver.quick_stack_store";

        private static FieldInfo _allContainers;

        public static string Apply(Harmony harmony)
        {
            Type finder = Plugin.ModType(TargetGuid, "QuickStackStore.ContainerFinder", true);
            FieldInfo field = finder == null ? null : AccessTools.DeclaredField(finder, "AllContainers");
            MethodInfo method = finder == null ? null : AccessTools.DeclaredMethod(finder, "FindContainersInRange",
                new[] { typeof(Vector3), typeof(float) });
            // The prefix reads the field with a null instance and treats it as List<Container>, so
            // an instance field or another type skips the patch and returns a reason instead.
            if (field == null || !field.IsStatic || field.FieldType != typeof(List<Container>) || method == null)
            {
                return "Quick Stack's container search has changed since this fix was written";
            }
            _allContainers = field;
            harmony.Patch(method, prefix: new HarmonyMethod(typeof(QuickStackContainerListFix), nameof(Prefix)));
            return null;
        }

        // Cached so a call allocates no delegate; Unity's == treats a destroyed Container as null.
        private static readonly Predicate<Container> Destroyed = (Container c) => c == null;

        /// <summary>
        /// RemoveAll keeps the order of the remaining containers; a list that is still null is left
        /// alone.
        /// </summary>
        private static void Prefix()
        {
            (_allContainers.GetValue(null) as List<Container>)?.RemoveAll(Destroyed);
        }
    }
}
