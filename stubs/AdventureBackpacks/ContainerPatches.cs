// Stand-in for the Adventure Backpacks mod's container patches (AdventureBackpacks.Patches.ContainerPatches): each
// lets a backpack's proxy container object through the network view's checks. The stand-in does not apply them.
using System.Runtime.CompilerServices;

namespace AdventureBackpacks.Patches
{
    public static class ContainerPatches
    {
        public static class ZNetViewIsOwnerPatch
        {
            // A proxy is always owned locally.
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static bool Prefix(ZNetView __instance, ref bool __result)
            {
                if (__instance.gameObject.name.StartsWith("AB_BackpackProxy"))
                {
                    __result = true;
                    return false;
                }
                return true;
            }
        }

        public static class ZNetViewInvokeRpcPatch
        {
            // A proxy sends no remote calls.
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static bool Prefix(ZNetView __instance)
            {
                return !__instance.gameObject.name.StartsWith("AB_BackpackProxy");
            }
        }

        public static class ZNetViewInvokeRpcWithTargetPatch
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static bool Prefix(ZNetView __instance)
            {
                return !__instance.gameObject.name.StartsWith("AB_BackpackProxy");
            }
        }

        public static class ZNetViewAwakePatch
        {
            // A proxy registers no network object.
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static bool Prefix(ZNetView __instance)
            {
                if (__instance.gameObject.name.StartsWith("AB_BackpackProxy")) return false;
                return true;
            }
        }
    }
}
