/*
 * Checks a deadband on ZSyncTransform for locally owned floating objects. Position is written to
 * the ZDO only after moving a configured step from the last written value. Speed is written only
 * after changing by 0.1, and as exact zero once the object is nearly at rest. Rotation is written
 * only after turning 2 degrees. Creatures, ships, carts, fish, projectiles, objects without
 * Floating and floaters with no body still send every move. Synced builds the object and syncs
 * once, so the ZDO starts at the origin; MoveTo and Speed then sync again and read back what the
 * ZDO holds.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace ValPerfPatcher.Tests
{
    [Collection("game")]
    public sealed class FloatingSyncDeadbandFixTests
    {
        public FloatingSyncDeadbandFixTests(Game game)
        {
        }

        // An object owned here with a body, whose first sync (on becoming owner) has written everything at the origin.
        static ZSyncTransform Synced(params Type[] kinds)
        {
            var go = new GameObject("object", new[] { typeof(ZNetView), typeof(Rigidbody) }.Concat(kinds)
                .Append(typeof(ZSyncTransform)).ToArray());
            var sync = go.GetComponent<ZSyncTransform>();
            sync.OwnerSync();
            return sync;
        }

        static ZDO Zdo(ZSyncTransform sync) => sync.GetComponent<ZNetView>().GetZDO();

        // Moves the object to x metres from the origin, syncs it, and gives the position the ZDO holds.
        static float MoveTo(ZSyncTransform sync, float x)
        {
            sync.transform.position = new Vector3(x, 0, 0);
            sync.OwnerSync();
            return Zdo(sync).GetPosition().x;
        }

        [Fact]
        public void AFloaterIsSentAgainOnlyAfterMovingTheStep()
        {
            ZSyncTransform crate = Synced(typeof(Floating));
            // With the default 5 cm step, 2 cm and 4 cm from the last written 0 stay unsent, and 6
            // cm is past the step, so it is written.
            Assert.Equal(0f, MoveTo(crate, 0.02f));
            Assert.Equal(0f, MoveTo(crate, 0.04f));
            Assert.Equal(0.06f, MoveTo(crate, 0.06f));
        }

        [Fact]
        public void SpeedIsSentAfterChanging01AndRestAsExactZeroTurnsAfter2Degrees()
        {
            ZSyncTransform log = Synced(typeof(Floating));
            Rigidbody body = log.GetComponent<Rigidbody>();
            Vector3 Speed(float x)
            {
                body.linearVelocity = new Vector3(x, 0, 0);
                log.OwnerSync();
                // Vector3.one as the fallback makes a missing value fail the comparison instead of
                // passing as zero.
                return Zdo(log).GetVec3(ZDOVars.s_velHash, Vector3.one);
            }
            Assert.Equal(new Vector3(0.5f, 0, 0), Speed(0.5f));
            // 0.55 is 0.05 from the written 0.5, under 0.1, so 0.5 stays.
            Assert.Equal(new Vector3(0.5f, 0, 0), Speed(0.55f));
            // 0.65 is 0.15 from 0.5, so it is sent.
            Assert.Equal(new Vector3(0.65f, 0, 0), Speed(0.65f));
            // A speed this small counts as rest and is written as exact zero, not as 0.05.
            Assert.Equal(Vector3.zero, Speed(0.05f));

            body.rotation = Quaternion.Euler(0, 1, 0);
            log.OwnerSync();
            // 1 degree from the written identity is under the 2-degree step, so the ZDO keeps
            // identity.
            Assert.Equal(Quaternion.identity, Zdo(log).GetRotation());
            body.rotation = Quaternion.Euler(0, 3, 0);
            log.OwnerSync();
            // 3 degrees is past the step, so the new rotation is written.
            Assert.Equal(Quaternion.Euler(0, 3, 0), Zdo(log).GetRotation());
        }

        [Fact]
        public void CreaturesShipsCartsFishProjectilesAndABodylessFloaterSendEveryMove()
        {
            // The empty type list gives a body without Floating; every case here must write the 2
            // cm move at once.
            foreach (Type[] kinds in new[]
            {
                new Type[0], new[] { typeof(Floating), typeof(Character) }, new[] { typeof(Floating), typeof(Ship) },
                new[] { typeof(Floating), typeof(Vagon) }, new[] { typeof(Floating), typeof(Fish) },
                new[] { typeof(Floating), typeof(Projectile) },
            })
                Assert.Equal(0.02f, MoveTo(Synced(kinds), 0.02f));

            // A floater whose body is gone is left to the game too.
            ZSyncTransform crate = Synced(typeof(Floating));
            UnityEngine.Object.Destroy(crate.GetComponent<Rigidbody>());
            Assert.Equal(0.02f, MoveTo(crate, 0.02f));
        }

        [Fact]
        public void AChangedStepAppliesAtOnceAndZeroSendsEveryMove()
        {
            ConfigEntryBase step = Game.Setting("Floating object sync step cm");
            try
            {
                step.BoxedValue = 10f;
                ZSyncTransform crate = Synced(typeof(Floating));
                // With a 10 cm step, 8 cm stays unsent and 11 cm is written.
                Assert.Equal(0f, MoveTo(crate, 0.08f));
                Assert.Equal(0.11f, MoveTo(crate, 0.11f));

                step.BoxedValue = 0f;
                // With a step of 0, the next move, only 1 cm on, is written at once.
                Assert.Equal(0.12f, MoveTo(crate, 0.12f));
            }
            finally
            {
                // Puts back 5, the step the other tests in this class expect.
                step.BoxedValue = 5f;
            }
        }
    }
}
