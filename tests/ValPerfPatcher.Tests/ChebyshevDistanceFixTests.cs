/*
 * Checks the patch on Utils.ChebyshevDistance. It must give the largest per-axis gap between two
 * points while the counter that the method's own body raises stays the same. It must also add
 * nothing of its own when a Harmony instance with the community patch's id already has a
 * transpiler on the method.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace ValPerfPatcher.Tests
{
    [Collection("game")]
    public sealed class ChebyshevDistanceFixTests
    {
        /// <summary>
        /// The unused Game parameter makes xUnit hand over the shared fixture of the "game"
        /// collection, so the game is set up before any test here runs.
        /// </summary>
        public ChebyshevDistanceFixTests(Game game)
        {
        }

        [Fact]
        public void GivesTheLargestAxisDistanceWithoutRunningTheAllocatingBody()
        {
            int calls = Utils.s_chebyshevCalls;
            // From (0,0,0) to (3,-5,2) the axis gaps are 3, 5 and 2, so the answer is 5; the sign
            // of each difference does not count.
            Assert.Equal(5f, Utils.ChebyshevDistance(new Vector3(0, 0, 0), new Vector3(3, -5, 2)));
            Assert.Equal(7f, Utils.ChebyshevDistance(new Vector3(1, 2, 3), new Vector3(-6, 2, 3)));
            Assert.Equal(4.5f, Utils.ChebyshevDistance(new Vector3(1, 1, -4), new Vector3(0, 0, 0.5f)));
            Assert.Equal(0f, Utils.ChebyshevDistance(new Vector3(2, 2, 2), new Vector3(2, 2, 2)));
            // An unchanged count shows that every call above was answered without entering the
            // method's body.
            Assert.Equal(calls, Utils.s_chebyshevCalls);
        }

        /// <summary>
        /// The transpiler returns the code unchanged, so registering it only marks the method as
        /// patched under the given owner id.
        /// </summary>
        static IEnumerable<CodeInstruction> Same(IEnumerable<CodeInstruction> code) => code;

        [Fact]
        public void StepsAsideWhenValheimCommunityPatchAlreadyRewritesIt()
        {
            var method = AccessTools.Method(typeof(Utils), nameof(Utils.ChebyshevDistance));
            var vcp = new Harmony(ChebyshevDistanceFix.VcpGuid);
            vcp.Patch(method, transpiler: new HarmonyMethod(typeof(ChebyshevDistanceFixTests), nameof(Same)));
            try
            {
                Assert.Equal("already done by ValheimCommunityPatch 0.36.0 (same result; it rewrites the method itself, a little cheaper)",
                    ChebyshevDistanceFix.Apply(new Harmony("test.chebyshev")));
                // Apply adds no prefix of its own, so the only prefix left is the one already on
                // the method.
                Assert.Single(Harmony.GetPatchInfo(method).Prefixes);
            }
            finally
            {
                // Removes only the transpiler under that id, so later tests see the method as
                // before.
                vcp.Unpatch(method, HarmonyPatchType.Transpiler, ChebyshevDistanceFix.VcpGuid);
            }
        }
    }
}
