/*
 * Checks that a season change walks SeasonalIceMineRock's static instance list, drops destroyed
 * rocks and rocks with no network view, and still reaches the rocks after them.
 */
using System.Linq;
using Seasonality;
using UnityEngine;
using Xunit;

namespace ValPerfPatcher.Tests
{
    [Collection("game")]
    public sealed class SeasonalitySeasonChangeFixTests
    {
        /// <summary>
        /// The instance list is static and shared by every test, so it is emptied here and again in
        /// finally.
        /// </summary>
        public SeasonalitySeasonChangeFixTests(Game game) => SeasonalIceMineRock.m_instances.Clear();

        [Fact]
        public void GonePiecesLeaveTheListAndTheSeasonChangeFinishes()
        {
            using var scene = new IceScene(8000f);
            SeasonalIceMineRock[] rocks = Enumerable.Range(0, 4).Select(i =>
                scene.Make("ice rock", i * 5f, 30f, typeof(ZNetView), typeof(MeshRenderer), typeof(SeasonalIceMineRock))
                    .GetComponent<SeasonalIceMineRock>()).ToArray();
            try
            {
                // rocks[1] is destroyed and rocks[2] loses its view, leaving two bad entries
                // between good ones.
                Object.Destroy(rocks[1].gameObject);
                rocks[2].m_nview = null;
                // Setting the config value is what starts the season change.
                Configs.m_season.Value = Season.Summer;
                Assert.Equal(new[] { rocks[0], rocks[3] }, SeasonalIceMineRock.m_instances);
                // The last piece was reached: hidden for the summer.
                Assert.False(rocks[3].GetComponent<MeshRenderer>().enabled);
            }
            finally
            {
                SeasonalIceMineRock.m_instances.Clear();
            }
        }
    }
}
