/*
 * Checks that the server devcommands mod's permission lookup lowercases a section name once and
 * then reuses that string, while the permission answers stay the same. Last holds the most recent
 * lowercased name, so reuse shows up as the same reference.
 */
using System.Collections.Generic;
using ServerDevcommands;
using Xunit;

namespace ValPerfPatcher.Tests
{
    [Collection("game")]
    public sealed class DevcommandsPermissionFixTests
    {
        public DevcommandsPermissionFixTests(Game game)
        {
        }

        [Fact]
        public void TheSectionNameIsLowercasedOnce()
        {
            PermissionManager.GetFeaturePermissionByHash("SeCtion", 1);
            string first = PermissionManager.Last;
            PermissionManager.GetFeaturePermissionByHash("SeCtion", 2);
            // The same reference, not just equal text, shows the second call took the cached
            // string.
            Assert.Same(first, PermissionManager.Last);
            Assert.Equal("section", first);
        }

        [Fact]
        public void PermissionAnswersAreUnchanged()
        {
            PermissionManager.Allowed["tools"] = new HashSet<int> { 1 };
            try
            {
                Assert.True(PermissionManager.GetFeaturePermissionByHash("Tools", 1));
                // Sections match without regard to case; hash 2 is not in the tools set, so it is
                // refused.
                Assert.False(PermissionManager.GetFeaturePermissionByHash("TOOLS", 2));
                // A section with no entry in Allowed, the empty name included, allows every hash.
                Assert.True(PermissionManager.GetFeaturePermissionByHash("Other", 2));
                Assert.True(PermissionManager.GetFeaturePermissionByHash("", 2));
            }
            finally
            {
                PermissionManager.Allowed.Clear();
            }
        }
    }
}
