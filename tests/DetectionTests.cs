/*
 * Checks how portals get into PortalRegistry and how the periodic scan picks portals for a beam.
 * Portals built after load are registered at once, while portals built before load are found by
 * the fallback scan. Another test shows that scans fall on 5 s steps, and that RequireTag decides
 * whether untagged portals are taken.
 */
using System.Linq;
using Xunit;

namespace EasyPortal.Tests
{
    public class DetectionTests : HostTest
    {
        [Fact]
        public void PortalBuiltAfterLoad_IsRegistered_AndPrunedOnceDestroyed()
        {
            Run("load", "portal 0 30 Home");
            Assert.Single(PortalRegistry.Snapshot());
            // Demolishing the portal does not empty the registry by itself; the entry is gone once
            // the next scan has run.
            Run("demolish 1", "wait 5");
            Assert.Empty(PortalRegistry.Snapshot());
        }

        [Fact]
        public void PortalsBuiltBeforeLoad_AreFoundByTheFallbackScan()
        {
            Run("portal 0 30 Home", "load");
            // Right after load the earlier portal is not in the registry yet; the scan at 5 s adds
            // it and also lights it.
            Assert.Empty(PortalRegistry.Snapshot());
            Run("wait 5");
            Assert.Single(PortalRegistry.Snapshot());
            Assert.Single(Beams);
        }

        [Fact]
        public void Scan_TakesTaggedPortalsWithinRadius_AndUntaggedOnesOnlyWithRequireTagOff()
        {
            // At 4.875 s no scan has run, and one more 0.125 s step reaches the 5 s scan. Only the
            // tagged portal 30 m away gets a beam; the one at 70 m does not.
            Run("load", "portal 0 30 Near", "portal 0 70 Far", "portal -30 0", "wait 4.875");
            Assert.Empty(Beams);

            Run("wait 0.125");
            Assert.Equal(30f, Assert.Single(Beams).GetPosition(0).z);

            // The untagged portal at (-30, 0) is also 30 m from the player, so it is taken once
            // RequireTag is off.
            Run("set [1 - Detection] RequireTag = false", "wait 5");
            Assert.Equal(2, Beams.Length);
            Assert.Equal("(untagged)  30 m", Labels.Last().text);
        }
    }
}
