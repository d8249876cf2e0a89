/*
 * Checks that ContainerPatches' ZNetView prefixes treat an object named AB_BackpackProxy, with or
 * without (Clone), as the mod's backpack proxy, remembering the verdict per object from its first
 * check until shutdown. A prefix returning false skips the game's method; for IsOwner the proxy is
 * also reported as owned.
 */
using AdventureBackpacks.Patches;
using UnityEngine;
using Xunit;

namespace ValPerfPatcher.Tests
{
    [Collection("game")]
    public sealed class AdventureBackpacksProxyFixTests
    {
        public AdventureBackpacksProxyFixTests(Game game)
        {
        }

        static ZNetView View(string name) => new GameObject(name).AddComponent<ZNetView>();

        /// <summary>
        /// Calls the IsOwner prefix as Harmony would, with owned starting false; returns whether
        /// the game's method would still run.
        /// </summary>
        static bool IsOwner(ZNetView view, out bool owned)
        {
            owned = false;
            return ContainerPatches.ZNetViewIsOwnerPatch.Prefix(view, ref owned);
        }

        [Fact]
        public void TheAnswerPerObjectIsRemembered()
        {
            ZNetView proxy = View("AB_BackpackProxy(Clone)");
            Assert.False(IsOwner(proxy, out bool owned));
            Assert.True(owned);
            // The name is read at the first check only.
            proxy.gameObject.name = "Chest";
            Assert.False(ContainerPatches.ZNetViewInvokeRpcPatch.Prefix(proxy));
        }

        [Fact]
        public void EveryCheckAnswersAsTheModAndLeavingAWorldForgets()
        {
            ZNetView proxy = View("AB_BackpackProxy"), chest = View("Chest_AB_BackpackProxy");
            // A name that merely contains the proxy name does not count, so the game runs and
            // owned stays false.
            Assert.True(IsOwner(chest, out bool owned));
            Assert.False(owned);
            Assert.False(ContainerPatches.ZNetViewInvokeRpcWithTargetPatch.Prefix(proxy));
            Assert.True(ContainerPatches.ZNetViewInvokeRpcWithTargetPatch.Prefix(chest));
            Assert.False(ContainerPatches.ZNetViewAwakePatch.Prefix(proxy));
            Assert.True(ContainerPatches.ZNetViewAwakePatch.Prefix(chest));

            proxy.gameObject.name = "Chest";
            new GameObject("game").AddComponent<global::Game>().Shutdown();
            // Shutdown dropped the remembered verdict, so the new name is read and the object is
            // let through.
            Assert.True(ContainerPatches.ZNetViewInvokeRpcPatch.Prefix(proxy));
        }
    }
}
