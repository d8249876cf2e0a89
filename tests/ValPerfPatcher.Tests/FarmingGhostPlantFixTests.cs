/*
 * Checks that the farming mod's skill postfix on Plant records the skill flag only on real plants,
 * meaning those with a network view that holds data. For a placement preview or a null plant it
 * returns early without error. The mod's call counter shows whether the body ran.
 */
using UnityEngine;
using Xunit;
using SaveSkillLevel = Farming.Farming.SaveSkillLevel;

namespace ValPerfPatcher.Tests
{
    [Collection("game")]
    public sealed class FarmingGhostPlantFixTests
    {
        public FarmingGhostPlantFixTests(Game game)
        {
        }

        // A plant; a real one has a view with network data, the preview has no view or a view without data.
        static Plant NewPlant(bool view, bool data)
        {
            var plant = new GameObject("Pickable_Carrot").AddComponent<Plant>();
            if (view) plant.m_nview = plant.gameObject.AddComponent<ZNetView>();
            // Clearing m_zdo leaves a view with no network data, as a preview has.
            if (view && !data) plant.m_nview.m_zdo = null;
            return plant;
        }

        [Fact]
        public void RealPlantsGetTheSkill()
        {
            int before = SaveSkillLevel.callCount;
            foreach (Plant plant in new[] { NewPlant(true, true), NewPlant(true, true) })
            {
                SaveSkillLevel.Postfix(plant);
                // The flag is written into the plant's ZDO under the mod's hash.
                Assert.True(plant.m_nview.GetZDO().GetBool(Farming.Farming.plantSkillHash));
            }
            Assert.Equal(2, SaveSkillLevel.callCount - before);
        }

        [Fact]
        public void PreviewAndNoPlantAreSkippedWithoutError()
        {
            int before = SaveSkillLevel.callCount;
            SaveSkillLevel.Postfix(NewPlant(false, false));
            SaveSkillLevel.Postfix(NewPlant(true, false));
            SaveSkillLevel.Postfix(null);
            // No call is counted: all three returned before reaching the mod's body.
            Assert.Equal(before, SaveSkillLevel.callCount);
        }
    }
}
