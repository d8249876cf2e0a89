/*
 * Checks a deadband on ZSyncAnimation.SetFloat for creatures: forward, sideway and turn speeds
 * reach the ZDO only after moving about 0.1 from the stored value, and a value near zero is stored
 * as exactly 0. Other values and players are written unchanged. Animated seeds a stored value and
 * Send reads back what the ZDO holds afterwards.
 */
using UnityEngine;
using Xunit;

namespace ValPerfPatcher.Tests
{
    [Collection("game")]
    public sealed class AnimSyncDeadbandFixTests
    {
        public AnimSyncDeadbandFixTests(Game game)
        {
        }

        static readonly int Forward = ZSyncAnimation.GetHash("forward_speed");

        // A creature (or player) owned here whose ZDO holds 0.5 for the named value.
        static ZSyncAnimation Animated(string name, params System.Type[] kinds)
        {
            var go = new GameObject("creature", kinds);
            var anim = go.AddComponent<ZSyncAnimation>();
            // The key is the value's hash plus the same offset Send reads with; 0.5 gives each
            // test a known stored value.
            go.GetComponent<ZNetView>().GetZDO().Set(438569 + ZSyncAnimation.GetHash(name), 0.5f);
            return anim;
        }

        static float Send(ZSyncAnimation anim, string name, float value)
        {
            int hash = ZSyncAnimation.GetHash(name);
            anim.SetFloat(hash, value);
            // NaN as the default tells a missing value apart from any written one.
            return anim.GetComponent<ZNetView>().GetZDO().GetFloat(438569 + hash, float.NaN);
        }

        [Fact]
        public void ACreaturesSpeedIsSentOnlyAfterChanging01AndNearZeroAsZero()
        {
            ZSyncAnimation creature = Animated("forward_speed", typeof(ZNetView));
            // 0.55 is only 0.05 from the stored 0.5, so 0.5 stays.
            Assert.Equal(0.5f, Send(creature, "forward_speed", 0.55f));
            // 0.62 is 0.12 away, so it is written.
            Assert.Equal(0.62f, Send(creature, "forward_speed", 0.62f));
            // 0.05 is far from 0.62 but near zero, so 0 is stored rather than 0.05.
            Assert.Equal(0f, Send(creature, "forward_speed", 0.05f));
        }

        [Fact]
        public void SidewayAndTurnSpeedsFollowTheSameRuleOtherValuesAndPlayersDoNot()
        {
            foreach (string name in new[] { "sideway_speed", "turn_speed" })
                Assert.Equal(0.5f, Send(Animated(name, typeof(ZNetView)), name, 0.45f));

            // An unknown value is written as is, however small the change.
            Assert.Equal(0.55f, Send(Animated("blend", typeof(ZNetView)), "blend", 0.55f));

            // Adding Player makes the object a player, whose small change and near-zero value are
            // both written as given.
            ZSyncAnimation player = Animated("forward_speed", typeof(ZNetView), typeof(Player));
            Assert.Equal(0.55f, Send(player, "forward_speed", 0.55f));
            Assert.Equal(0.05f, Send(player, "forward_speed", 0.05f));
        }
    }
}
