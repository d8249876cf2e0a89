/*
 * Checks a patch on AutomaticFuel's torch toggle: a torch owned by another player is switched off
 * just as one owned by this session is, while a torch without network data still gets the mod's
 * refusal. Torch sets the owner on the torch's ZDO, or removes the ZDO when given 0.
 */
using AutomaticFuel;
using UnityEngine;
using Xunit;

namespace ValPerfPatcher.Tests
{
    [Collection("game")]
    public sealed class AutomaticFuelTorchSwitchFixTests
    {
        public AutomaticFuelTorchSwitchFixTests(Game game)
        {
        }

        // A torch whose object has the owner given (0: no network data).
        static Fireplace Torch(long owner)
        {
            var torch = new GameObject("torch").AddComponent<Fireplace>();
            ZNetView view = torch.gameObject.AddComponent<ZNetView>();
            if (owner == 0) view.m_zdo = null;
            else view.GetZDO().SetOwner(owner);
            return torch;
        }

        [Fact]
        public void TorchOwnedByAnotherPlayerIsSwitched()
        {
            int before = TastyUtils.toggleCount;
            // Owner 2 is some other player; the session ID is this client.
            foreach (Fireplace torch in new[] { Torch(2), Torch(ZDOMan.GetSessionID()) })
            {
                TastyUtils.ToggleFireplaceMode(torch);
                Assert.Equal("Fire switched off", TastyUtils.lastMessage);
                // Both torches end up owned here, the other player's included.
                Assert.True(torch.GetComponent<ZNetView>().IsOwner());
            }
            Assert.Equal(2, TastyUtils.toggleCount - before);
        }

        [Fact]
        public void TorchWithoutNetworkDataIsLeftToTheMod()
        {
            TastyUtils.ToggleFireplaceMode(Torch(0));
            Assert.Equal("Cannot toggle (not owner)", TastyUtils.lastMessage);
        }
    }
}
