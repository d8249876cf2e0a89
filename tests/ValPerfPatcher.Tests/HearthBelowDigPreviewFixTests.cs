/*
 * Checks a cache on the dig preview's ring fit. A call within 0.2 s of unscaled time with nearly
 * the same centre and the same scale, probe and radius reuses the last fit: its answer, ring and
 * valid flags. Each projector keeps its own cached fit for each scale, and a ring array of another
 * length is never reused. Fits counts the fits actually run, and GroundY moves the ground the fit
 * works against.
 */
using HearthBelow.Digging;
using UnityEngine;
using Xunit;

namespace ValPerfPatcher.Tests
{
    [Collection("game")]
    public sealed class HearthBelowDigPreviewFixTests
    {
        readonly DigProjector _projector = new GameObject("dig").AddComponent<DigProjector>();

        public HearthBelowDigPreviewFixTests(Game game)
        {
        }

        // Fits the ring at center, at the unscaled time given; returns the fit's answer.
        bool Fit(Vector3 center, float time, float scale = 1f, float probe = 0.5f)
        {
            float was = Time.unscaledTime;
            Time.unscaledTime = time;
            try
            {
                return _projector.ConformRing(center, Vector3.up, Vector3.right, Vector3.forward, scale, probe);
            }
            finally
            {
                Time.unscaledTime = was;
            }
        }

        [Fact]
        public void SameAimWithinAFifthOfASecondReusesTheFit()
        {
            Assert.True(Fit(Vector3.zero, 100f));
            Vector3[] ring = (Vector3[])_projector._ring.Clone();
            // The ground moves away; the reused fit still gives the first answer and ring.
            _projector.GroundY = 5f;
            // 5 mm away and 0.2 s later is inside the reuse limits, so the answer stays true
            // although the ground has moved.
            Assert.True(Fit(new Vector3(0.005f, 0f, 0f), 100.2f));
            Assert.Equal(1, _projector.Fits);
            Assert.Equal(ring, _projector._ring);
            Assert.All(_projector._valid, Assert.True);
        }

        [Fact]
        public void MovedAimOtherSizeOrLaterTimeFitsAgain()
        {
            Fit(Vector3.zero, 200f);
            // 2 cm away is too far, so a second fit runs.
            Assert.True(Fit(new Vector3(0f, 0f, 0.02f), 200f));
            Assert.Equal(2, _projector.Fits);
            Fit(new Vector3(0f, 0f, 0.02f), 200.3f);
            Fit(new Vector3(0f, 0f, 0.02f), 200.3f, probe: 1f);
            _projector.Radius = 3f;
            Fit(new Vector3(0f, 0f, 0.02f), 200.3f, probe: 1f);
            // The later time, the other probe and the other radius each force a fit: 2 + 3 = 5.
            Assert.Equal(5, _projector.Fits);
            // Each scale keeps its own fit.
            Fit(Vector3.zero, 200.3f, scale: 2f);
            Fit(Vector3.zero, 200.3f, scale: 2f);
            Fit(new Vector3(0f, 0f, 0.02f), 200.3f, probe: 1f);
            // Scale 2 fits once and is then reused, and the scale-1 fit is still cached, so only
            // one fit is added: 6.
            Assert.Equal(6, _projector.Fits);
        }

        [Fact]
        public void ProjectorsKeepTheirOwnFitAndOtherRingSizesAreNotReused()
        {
            var other = new GameObject("dig").AddComponent<DigProjector>();
            other.GroundY = 5f;
            Fit(Vector3.zero, 300f);
            // The other projector has no cached fit, so it fits against its own raised ground and
            // fails.
            Assert.False(other.ConformRing(Vector3.zero, Vector3.up, Vector3.right, Vector3.forward, 1f, 0.5f));
            Assert.Equal(1, other.Fits);

            _projector._ring = new Vector3[24];
            _projector._valid = new bool[24];
            Fit(Vector3.zero, 300f);
            Fit(Vector3.zero, 300f);
            // With a 24-point ring neither call reuses a fit: 1 + 2 = 3.
            Assert.Equal(3, _projector.Fits);
        }
    }
}
