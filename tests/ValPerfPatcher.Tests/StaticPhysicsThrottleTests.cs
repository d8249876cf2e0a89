/*
 * Checks the throttle on StaticPhysics ground checks. A rock that stays put is checked again after
 * the configured interval plus random jitter. A falling or not-yet-due rock keeps the game's own
 * timing. A changed interval is used at once, and 0 means the game's rate.
 */
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace ValPerfPatcher.Tests
{
    [Collection("game")]
    public sealed class StaticPhysicsThrottleTests
    {
        public StaticPhysicsThrottleTests(Game game)
        {
        }

        // A rock resting on ground at height 0, last checked at updateTime.
        static StaticPhysics Rock(float updateTime = 0f)
        {
            var rock = new GameObject("rock").AddComponent<StaticPhysics>();
            rock.m_updateTime = updateTime;
            return rock;
        }

        [Fact]
        public void AnObjectThatStaysPutIsCheckedAgainAfterTheIntervalWithJitter()
        {
            float[] next = Enumerable.Range(0, 20).Select(_ =>
            {
                StaticPhysics rock = Rock();
                rock.SUpdate(100f, default);
                return rock.m_updateTime;
            }).ToArray();
            // With the default of 2 s, the next check lands between 101.5 and 102.5, that is 2 ±
            // 0.5 after time 100.
            Assert.All(next, t => Assert.InRange(t, 101.5f, 102.5f));
            // More than 10 distinct times among 20 rocks shows the jitter differs per rock rather
            // than being fixed.
            Assert.True(next.Distinct().Count() > 10);
        }

        [Fact]
        public void AFallingOrNotYetDueObjectIsLeftToTheGame()
        {
            StaticPhysics dug = Rock();
            // Raised 5 above the ground, the rock starts falling and is next checked 0.3 s later,
            // the game's own step.
            dug.transform.position = new Vector3(0, 5, 0);
            dug.SUpdate(100f, default);
            Assert.True(dug.m_falling);
            Assert.Equal(100.3f, dug.m_updateTime);

            StaticPhysics notDue = Rock(101f);
            notDue.SUpdate(100f, default);
            // A rock not yet due keeps its update time untouched.
            Assert.Equal(101f, notDue.m_updateTime);
        }

        [Fact]
        public void AChangedIntervalAppliesAtOnceAndZeroMeansTheGamesRate()
        {
            ConfigEntryBase interval = Game.Setting("Static object ground check interval");
            try
            {
                interval.BoxedValue = 6f;
                StaticPhysics rock = Rock();
                rock.SUpdate(100f, default);
                // 6 s with the same share of jitter as 2 s (±1.5 s) gives 104.5 to 107.5.
                Assert.InRange(rock.m_updateTime, 104.5f, 107.5f);

                interval.BoxedValue = 0f;
                rock = Rock();
                rock.SUpdate(100f, default);
                Assert.Equal(100.3f, rock.m_updateTime);
            }
            finally
            {
                // Reset to 2, the default, rather than to the value read before.
                interval.BoxedValue = 2f;
            }
        }
    }
}
