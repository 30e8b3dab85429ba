/*
 * Checks how the plugin tracks portals it has already marked. A marked portal is not lit again. A
 * portal demolished near the player loses its pin after two scans and is marked again when it is
 * rebuilt, while one demolished far from the player keeps its pin.
 */
using Xunit;

namespace EasyPortal.Tests
{
    public class TrackerTests : HostTest
    {
        [Fact]
        public void MarkedPortal_IsNotHighlightedAgain()
        {
            Run("load", "portal 0 30 Home", "wait 5");
            Assert.Single(Beams);
            // The scans at 10 s, 15 s and 20 s see the portal again, but the beam lit at 5 s runs
            // out and is not renewed.
            Run("wait 15");
            Assert.Empty(Beams);
        }

        [Fact]
        public void PortalDemolishedNearThePlayer_LosesItsPinAfterTwoScans_AndIsMarkedAnewWhenRebuilt()
        {
            // The pin outlives the first scan after demolition, at 10 s, and is gone after the
            // second, at 15 s.
            Run("load", "portal 0 30 Home", "wait 5", "demolish 1", "wait 5");
            Assert.Single(Host.Pins);
            Run("wait 5");
            Assert.Empty(Host.Pins);

            Run("portal 0 30 Home", "wait 10");
            Assert.Single(Host.Pins);
            Assert.Single(Beams);
        }

        [Fact]
        public void PortalDemolishedWhileThePlayerIsFarAway_KeepsItsPin()
        {
            // Demolishing while the player is 500 m away leaves the pin in place through two
            // scans.
            Run("load", "portal 0 30 Home", "wait 5", "player 0 500", "demolish 1", "wait 10");
            Assert.Single(Host.Pins);
        }
    }
}
