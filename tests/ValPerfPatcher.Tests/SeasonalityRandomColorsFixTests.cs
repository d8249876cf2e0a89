/*
 * Checks that the Seasonality postfixes add at most one component to each target object.
 * RandomColors goes on the trees and FrozenZones on the zone template, and this holds even when a
 * world loads twice. A component destroyed since the last load is added again. Both tests fill the
 * patches' static target fields, call each Postfix with a null instance, and then count
 * components. The finally blocks empty those static fields and destroy the objects, so later tests
 * in the shared "game" collection start clean.
 */
using Seasonality;
using UnityEngine;
using Xunit;

namespace ValPerfPatcher.Tests
{
    [Collection("game")]
    public sealed class SeasonalityRandomColorsFixTests
    {
        /// <summary>
        /// Takes the shared game fixture so that xUnit starts it before these tests run.
        /// </summary>
        public SeasonalityRandomColorsFixTests(Game game)
        {
        }

        [Fact]
        public void ASecondWorldLoadAddsNoSecondHelper()
        {
            var trees = new[] { new GameObject("Beech1"), new GameObject("Oak1") };
            var template = new GameObject("_ZoneCtrl");
            try
            {
                // m_trees and m_zoneTemplate are static, so whatever is put here must be taken out
                // in finally, or it carries over into the next test.
                RandomColors.ZNetScene_Awake_Patch.m_trees.AddRange(trees);
                FrozenZones.ZoneSystem_Start_Patch.m_zoneTemplate = template;
                // Two passes imitate loading a world twice. The patches are driven only through
                // the static fields filled above.
                for (int load = 0; load < 2; load++)
                {
                    RandomColors.ZNetScene_Awake_Patch.Postfix(null);
                    FrozenZones.ZoneSystem_Start_Patch.Postfix(null);
                }
                Assert.All(trees, t => Assert.Single(t.GetComponents<RandomColors>()));
                Assert.Single(template.GetComponents<FrozenZones>());
            }
            finally
            {
                RandomColors.ZNetScene_Awake_Patch.m_trees.Clear();
                FrozenZones.ZoneSystem_Start_Patch.m_zoneTemplate = null;
                foreach (GameObject go in trees) Object.Destroy(go);
                Object.Destroy(template);
            }
        }

        [Fact]
        public void ADestroyedHelperIsReplaced()
        {
            var tree = new GameObject("Birch1");
            try
            {
                RandomColors.ZNetScene_Awake_Patch.m_trees.Add(tree);
                RandomColors.ZNetScene_Awake_Patch.Postfix(null);
                RandomColors first = tree.GetComponent<RandomColors>();
                Object.Destroy(first);
                RandomColors.ZNetScene_Awake_Patch.Postfix(null);
                // Assert.Single shows the destroyed component no longer counts, and NotSame shows
                // the one left is newly added, not the old reference.
                Assert.NotSame(first, Assert.Single(tree.GetComponents<RandomColors>()));
            }
            finally
            {
                RandomColors.ZNetScene_Awake_Patch.m_trees.Clear();
                Object.Destroy(tree);
            }
        }
    }
}
