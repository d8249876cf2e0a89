/*
 * Checks a patch on AutomaticFuel's blast furnace setup that replaces a full object search per
 * smelter with one search per world, then keeps the found list in step as smelters are made and
 * destroyed. Resources.Searches counts full searches. InWorld gives each test a fresh ZNetScene as
 * its world, then restores the previous one and destroys every smelter so later tests start with
 * none.
 */
using System.Linq;
using AutomaticFuel.Patches;
using UnityEngine;
using Xunit;

namespace ValPerfPatcher.Tests
{
    [Collection("game")]
    public sealed class AutomaticFuelSmelterScanFixTests
    {
        public AutomaticFuelSmelterScanFixTests(Game game)
        {
        }

        static Smelter NewSmelter() => new GameObject("smelter").AddComponent<Smelter>();

        // AutomaticFuel's setup of each smelter given; returns how many full searches it made.
        static int Setup(params Smelter[] smelters)
        {
            int before = Resources.Searches;
            foreach (Smelter smelter in smelters) Smelters.BlastFurnacePatch.Prefix(smelter);
            return Resources.Searches - before;
        }

        // Runs the test in a new world, then leaves no smelter behind.
        static void InWorld(System.Action test)
        {
            ZNetScene instance = ZNetScene.instance;
            new GameObject("scene").AddComponent<ZNetScene>();
            try
            {
                test();
            }
            finally
            {
                ZNetScene.instance = instance;
                // FindObjectsOfTypeAll also returns inactive smelters, so none survive into the
                // next test.
                foreach (Smelter smelter in Resources.FindObjectsOfTypeAll<Smelter>()) Object.Destroy(smelter);
            }
        }

        [Fact]
        public void OneSearchPerWorldAndTheSameCount() => InWorld(() =>
        {
            Smelter[] smelters = { NewSmelter(), NewSmelter(), NewSmelter() };
            // Each of three smelters is set up twice: six calls, one search, and found holds each
            // smelter once in creation order.
            Assert.Equal(1, Setup(smelters.Concat(smelters).ToArray()));
            Assert.Equal(smelters, Smelters.BlastFurnacePatch.found);
        });

        [Fact]
        public void ListFollowsSmeltersMadeAndDestroyed() => InWorld(() =>
        {
            Smelter a = NewSmelter(), b = NewSmelter();
            Setup(a);
            Object.Destroy(b);
            Smelter c = NewSmelter();
            // No search: the destroyed b has left the list, the new c has joined it, and the null
            // smelter is ignored.
            Assert.Equal(0, Setup(c, null));
            Assert.Equal(new[] { a, c }, Smelters.BlastFurnacePatch.found);

            // A new world searches again; no world at all searches every time.
            new GameObject("scene").AddComponent<ZNetScene>();
            // A new ZNetScene is a new world, so the first call searches and the second reuses it.
            Assert.Equal(1, Setup(a, a));
            ZNetScene.instance = null;
            // With no ZNetScene nothing is kept, so both calls search.
            Assert.Equal(2, Setup(a, a));
        });
    }
}
