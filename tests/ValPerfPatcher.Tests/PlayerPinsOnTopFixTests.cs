using System.Linq;
using UnityEngine;
using Xunit;

namespace ValPerfPatcher.Tests
{
    [Collection("game")]
    public sealed class PlayerPinsOnTopFixTests
    {
        public PlayerPinsOnTopFixTests(Game game)
        {
        }

        // A map with pins A, B (another player) and C, made in that order.
        static (Minimap, Minimap.PinData[]) Map()
        {
            var map = new GameObject("map").AddComponent<Minimap>();
            map.m_pinRoot = (RectTransform)new GameObject("pins", typeof(RectTransform)).transform;
            Minimap.PinData[] pins = { new Minimap.PinData(), new Minimap.PinData(), new Minimap.PinData() };
            map.m_pins.AddRange(pins);
            map.m_playerPins.Add(pins[1]);
            return (map, pins);
        }

        static int[] Order(Minimap map, Minimap.PinData[] pins) =>
            Enumerable.Range(0, map.m_pinRoot.childCount)
                .Select(i => System.Array.FindIndex(pins, p => p.m_uiElement == map.m_pinRoot.GetChild(i))).ToArray();

        [Fact]
        public void OtherPlayersAreDrawnLast()
        {
            (Minimap map, Minimap.PinData[] pins) = Map();
            // A pin that is gone from the player list is passed over.
            map.m_playerPins.Add(null);
            map.UpdatePins();
            Assert.Equal(new[] { 0, 2, 1 }, Order(map, pins));
        }

        [Fact]
        public void OpenPortalMapKeepsPortalsAbovePlayers()
        {
            (Minimap map, Minimap.PinData[] pins) = Map();
            // A, made first, is a portal: it goes above the player.
            TargetPortal.Map.PortalPins.Add(pins[0]);
            TargetPortal.Map.PortalMapOpen = true;
            try
            {
                map.UpdatePins();
                Assert.Equal(new[] { 2, 1, 0 }, Order(map, pins));
            }
            finally
            {
                TargetPortal.Map.PortalMapOpen = false;
                TargetPortal.Map.PortalPins.Clear();
            }
        }
    }
}
