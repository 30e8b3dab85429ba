/*
 * Checks that pressing ToggleKey turns detection off at once. Beams, lights and screen drawings
 * are cleared, pins are kept, the off state is saved to the cfg, and later scans light nothing.
 */
using System.IO;
using UnityEngine;
using Xunit;

namespace EasyPortal.Tests
{
    public class ToggleTests : HostTest
    {
        [Fact]
        public void ToggleKey_TurnsDetectionOff_ClearsHighlightsAtOnce_KeepsPins_AndSavesIt()
        {
            // F10 is bound as ToggleKey before it is pressed, after the portal has been lit by the
            // 5 s scan.
            Run("load", "set [1 - Detection] ToggleKey = F10", "portal 0 30 Home", "wait 5", "key F10");
            Assert.Empty(Beams);
            Assert.Empty(Lights);
            Assert.Empty(GUI.drawn);
            Assert.Single(Host.Pins);
            Assert.Contains("Enabled = false", File.ReadAllText(CfgPath));

            // Two more scan periods pass over a newly built portal and still light nothing.
            Run("portal 0 -30 Back", "wait 10");
            Assert.Empty(Beams);
        }
    }
}
