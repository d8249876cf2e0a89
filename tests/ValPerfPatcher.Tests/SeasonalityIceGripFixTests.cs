/*
 * Tests Seasonality's forced slip on ice. ForceSlipOnWater receives a character and the game's own
 * slip answer. On the ice surface it forces a slip only for players, and a true answer from the
 * game is never turned off.
 */
using Seasonality;
using UnityEngine;
using Xunit;

namespace ValPerfPatcher.Tests
{
    [Collection("game")]
    public sealed class SeasonalityIceGripFixTests
    {
        public SeasonalityIceGripFixTests(Game game)
        {
        }

        /// <summary>
        /// `game` is the game's own slip result before the patch decides.
        /// </summary>
        static bool Slips(Character c, bool game) => FrozenZones.Character_UpdateWalking_Patch.ForceSlipOnWater(c, game);

        [Fact]
        public void OnlyPlayersSlipOnTheIce()
        {
            using var scene = new IceScene(7500f);
            Character wolf = scene.Make("Wolf", 0f, 30f, typeof(Character)).GetComponent<Character>();
            Character player = scene.Make("Player", 2f, 30f, typeof(Player)).GetComponent<Character>();
            // Both stand on the zone's ice surface collider.
            wolf.m_lastGroundCollider = player.m_lastGroundCollider = scene.Zone.m_surfaceCollider;
            Assert.False(Slips(wolf, false));
            Assert.True(Slips(player, false));
        }

        [Fact]
        public void TheGamesAnswerStandsWhereSeasonalityKeepsIt()
        {
            using var scene = new IceScene(7600f);
            Character wolf = scene.Make("Wolf", 0f, 30f, typeof(Character)).GetComponent<Character>();
            wolf.m_lastGroundCollider = scene.Zone.m_surfaceCollider;
            // The game's own slip (a steep slope) on the ice, off the ice, and with no character at all.
            Assert.True(Slips(wolf, true));
            wolf.m_lastGroundCollider = null;
            Assert.True(Slips(wolf, true));
            // With no character and no game slip, the answer is false.
            Assert.False(Slips(null, false));
        }
    }
}
