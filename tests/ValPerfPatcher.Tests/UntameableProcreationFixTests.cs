/*
 * These tests check that Procreation.Procreate, as patched by the plugin, does nothing for a
 * creature with no live Tameable and still adds a love point for a tamed one. Creature builds a
 * GameObject with a ZNetView and a Procreation, plus a tamed Tameable when asked. LovePoints reads
 * the count from the object's ZDO. The second test removes the patch and then puts it back, so the
 * unpatched method can be seen throwing.
 */
using System;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace ValPerfPatcher.Tests
{
    [Collection("game")]
    public sealed class UntameableProcreationFixTests
    {
        public UntameableProcreationFixTests(Game game)
        {
        }

        static Procreation Creature(bool tameable)
        {
            var creature = new GameObject("creature");
            creature.AddComponent<ZNetView>();
            if (tameable) creature.AddComponent<Tameable>().Tame();
            return creature.AddComponent<Procreation>();
        }

        static int LovePoints(Procreation creature) => creature.GetComponent<ZNetView>().GetZDO().GetInt("lovePoints");

        [Fact]
        public void UntameableCreaturesAreSkippedAndTamedOnesStillBreed()
        {
            Procreation fox = Creature(false), wolf = Creature(true), gone = Creature(true);
            // A destroyed Tameable counts as none.
            UnityEngine.Object.Destroy(gone.GetComponent<Tameable>());
            fox.Procreate();
            wolf.Procreate();
            gone.Procreate();
            Assert.Equal(0, LovePoints(fox));
            // A single call gives the tamed wolf one love point.
            Assert.Equal(1, LovePoints(wolf));
            Assert.Equal(0, LovePoints(gone));
        }

        [Fact]
        public void WithoutTheFixTheCheckFails()
        {
            var procreate = AccessTools.DeclaredMethod(typeof(Procreation), nameof(Procreation.Procreate));
            // Only patches owned by Plugin.Guid are removed from Procreate.
            new Harmony(Plugin.Guid).Unpatch(procreate, HarmonyPatchType.All, Plugin.Guid);
            try
            {
                Assert.Throws<NullReferenceException>(() => Creature(false).Procreate());
            }
            finally
            {
                // Reapplying in the finally keeps the patch in place for later tests; Apply
                // returns null here.
                Assert.Null(UntameableProcreationFix.Apply(new Harmony(Plugin.Guid)));
            }
        }
    }
}
