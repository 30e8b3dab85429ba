/*
 * Checks the map pins made for detected portals. Each pin is named after the portal's tag and uses
 * the PinIcon and Save settings. A rebuilt portal moves its pin only with TakeOverSameName on.
 * Changing PinIcon replaces a pin, and portals that form a chain of ClusterSkipMin or more lose
 * their highlight and their pin.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace EasyPortal.Tests
{
    public class MapPinTests : HostTest
    {
        [Fact]
        public void PortalsFarApart_GetAPinEach_OfPinIconAndSave_AndALaterScanAddsNone()
        {
            // With SkipAlreadyPinned off, the portals are pinned in the order they were built.
            Run("load", "set [4 - Map Pin] SkipAlreadyPinned = false", "set [4 - Map Pin] Save = false",
                "portal -30 0 West", "portal 30 0 East", "wait 5");
            Assert.Equal(new[] { "West", "East" }, Host.Pins.Select(p => p.m_name));
            // The default PinIcon gives Icon4, and with Save off every pin has m_save false.
            Assert.All(Host.Pins, p => Assert.Equal(Minimap.PinType.Icon4, p.m_type));
            Assert.All(Host.Pins, p => Assert.False(p.m_save));

            // Scanning again over portals that already have pins does not add more pins.
            Run("wait 5");
            Assert.Equal(2, Host.Pins.Count);
        }

        [Theory]
        [InlineData(true, new[] { -30f })]
        [InlineData(false, new[] { 30f, -30f })]
        public void PortalRebuiltElsewhere_MovesItsPin_OnlyWithTakeOverSameName(bool takeOver, float[] pinsAtZ)
        {
            Run("load", "set [4 - Map Pin] TakeOverSameName = " + takeOver,
                "portal 0 30 Home", "wait 5", "demolish 1", "portal 0 -30 Home", "wait 5");
            // With TakeOverSameName on, the pin at z 30 moves to the rebuilt portal at -30; with
            // it off, the old pin stays and a new one is added.
            Assert.Equal(pinsAtZ, Host.Pins.Select(p => p.m_pos.z));
        }

        [Fact]
        public void SameTagPortalsFoundInOneScan_OnlyAdd()
        {
            Run("load");
            // A Home pin made by hand far from both portals is kept. Each of the two same-tag
            // portals then gets a pin of its own, so there are three pins.
            Minimap.instance.AddPin(new Vector3(0f, 0f, 200f), Minimap.PinType.Icon3, "Home", true, false);
            Run("portal -30 0 Home", "portal 30 0 Home", "wait 5");
            Assert.Equal(3, Host.Pins.Count);
        }

        [Fact]
        public void ChangedPinIcon_ReplacesThePin()
        {
            Run("load", "set [4 - Map Pin] SkipAlreadyPinned = false", "portal 0 30 Home", "wait 5",
                "set [4 - Map Pin] PinIcon = House", "wait 5");
            Assert.Equal(Minimap.PinType.Icon1, Assert.Single(Host.Pins).m_type);
        }

        [Fact]
        public void ChainedCluster_GetsNothing_AndLosesWhatItHad()
        {
            // When portal A stands alone it is below ClusterSkipMin 3, so it gets a beam and a
            // pin.
            Run("load", "set [4 - Map Pin] SkipAlreadyPinned = false", "set [1 - Detection] ClusterSkipMin = 3",
                "portal 0 20 A", "wait 5");
            Assert.Single(Beams);
            Assert.Single(Host.Pins);

            // A–B 15 m, B–C 15 m, A–C 30 m: one chain of three.
            Run("portal 0 35 B", "portal 0 50 C", "wait 5");
            // Adding B and C makes a chain that reaches the minimum, so A's beam, screen label and
            // pin are all removed.
            Assert.Empty(Beams);
            Assert.Empty(Labels);
            Assert.Empty(Host.Pins);
        }
    }
}
