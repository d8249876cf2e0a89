using Seasonality;
using UnityEngine;
using Xunit;

namespace ValPerfPatcher.Tests
{
    [Collection("game")]
    public sealed class SeasonalitySnowRoofFixTests
    {
        public SeasonalitySnowRoofFixTests(Game game)
        {
        }

        // A kiln at (x, 10) sunk 0.6 m into a stone floor (top at 10.6; its roof check starts at 10.5).
        static WearNTear Kiln(IceScene scene, float dx)
        {
            GameObject floor = scene.Make("stone_floor", dx, 9.6f, typeof(BoxCollider));
            floor.layer = LayerMask.NameToLayer("piece");
            floor.GetComponent<BoxCollider>().size = new Vector3(4f, 2f, 4f);
            return scene.Make("kiln", dx, 10f, typeof(WearNTear)).GetComponent<WearNTear>();
        }

        static GameObject Roof(IceScene scene, float dx, float y = 15f)
        {
            GameObject roof = scene.Make("roof", dx, y, typeof(BoxCollider));
            roof.layer = LayerMask.NameToLayer("piece");
            return roof;
        }

        [Fact]
        public void PieceSunkIntoItsFloorGetsWinterSnow()
        {
            using var scene = new IceScene(9000f);
            WearNTear kiln = Kiln(scene, 0f);
            SnowBuildUp.UpdateSnow(kiln);
            Assert.Equal(0.1f, kiln.m_snowBuildup, 3);
            // The game's own roof check is unchanged.
            Assert.True(kiln.HaveRoof());
        }

        [Fact]
        public void OnlyWhatIsAboveCountsCheckedEveryFewSeconds()
        {
            using var scene = new IceScene(9100f);
            WearNTear kiln = Kiln(scene, 0f);
            Time.time = 1000f;
            SnowBuildUp.UpdateSnow(kiln);
            GameObject roof = Roof(scene, 0f);
            // The answer is kept for 3.6 s at least, and checked again within 4.4 s.
            Time.time = 1003.5f;
            SnowBuildUp.UpdateSnow(kiln);
            Assert.Equal(0.2f, kiln.m_snowBuildup, 3);
            Time.time = 1004.5f;
            SnowBuildUp.UpdateSnow(kiln);
            Assert.Equal(0.2f, kiln.m_snowBuildup, 3);

            // A leaky roof, the piece's own parts and a roof that is gone don't count.
            roof.tag = "leaky";
            GameObject chimney = Roof(scene, 0f, 12f);
            chimney.transform.SetParent(kiln.transform);
            WearNTear open = Kiln(scene, 20f);
            Object.Destroy(Roof(scene, 20f));
            Time.time = 1010f;
            SnowBuildUp.UpdateSnow(kiln);
            SnowBuildUp.UpdateSnow(open);
            Assert.Equal(0.3f, kiln.m_snowBuildup, 3);
            Assert.Equal(0.1f, open.m_snowBuildup, 3);
        }
    }
}
