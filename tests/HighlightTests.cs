/*
 * Checks the light and beam put on a newly detected portal: their colour, the beam height, the
 * light range, and the pulse in intensity. Also checks that both go away after ActiveSeconds, when
 * a portal is lit again depending on RehighlightOnRedetect, and the fallback colour used when
 * BeamColor cannot be read.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace EasyPortal.Tests
{
    public class HighlightTests : HostTest
    {
        [Fact]
        public void NewPortal_GetsAPulsingLightAndABeamInBeamColor_UntilActiveSecondsPass()
        {
            Run("load", "set [2 - Highlight] BeamColor = 0,1,0,0.5", "portal 0 30 Home", "wait 5");
            LineRenderer beam = Assert.Single(Beams);
            Light light = Assert.Single(Lights);
            Assert.Equal(new Color(0f, 1f, 0f, 0.5f), beam.startColor);
            // The beam runs straight up, and its top point is 22 units above its base.
            Assert.Equal(22f, beam.GetPosition(1).y - beam.GetPosition(0).y);
            Assert.Equal(new Color(0f, 1f, 0f, 0.5f), light.color);
            Assert.Equal(12f, light.range);

            // Sampling every 0.125 s for 1 s shows the intensity swinging on both sides of 2, not
            // holding steady.
            List<float> intensity = new List<float>();
            for (int i = 0; i < 8; i++)
            {
                Run("wait 0.125");
                intensity.Add(light.intensity);
            }
            Assert.True(intensity.Min() < 2f && intensity.Max() > 2f);

            // The beam was lit by the 5 s scan. At 15 s it has been up exactly ActiveSeconds,
            // whose default of 10 LoadTests sees written to the cfg, and it still shows; one more
            // step removes it.
            Run("wait 9");
            Assert.Single(Beams);
            Run("wait 0.125");
            Assert.Empty(Beams);
            Assert.Empty(Lights);
        }

        [Theory]
        [InlineData(false, 0)]
        [InlineData(true, 1)]
        public void PortalStillInRange_StaysLitOnlyWithRehighlightOn_AndIsLitAgainAfterComingBack(bool rehighlight, int beams)
        {
            Run("load", "set [4 - Map Pin] SkipAlreadyPinned = false",
                "set [1 - Detection] RehighlightOnRedetect = " + rehighlight, "portal 0 30 Home", "wait 15.125");
            Assert.Equal(beams, Beams.Length);
            Run("wait 10");
            Assert.Equal(beams, Beams.Length);
            // Taking the player 200 m away for one scan and then back makes the portal count as
            // new again, so it is lit in both cases.
            Run("player 0 200", "wait 5", "player 0 0", "wait 5");
            Assert.Single(Beams);
        }

        [Fact]
        public void BeamOff_LeavesTheLightAlone_AndAnUnreadableColourGivesAmber()
        {
            Run("load", "set [2 - Highlight] Beam = false", "set [2 - Highlight] BeamColor = red", "portal 0 30 Home", "wait 5");
            Assert.Empty(Beams);
            // "red" does not parse as a colour, so the light falls back to this amber colour.
            Assert.Equal(new Color(0.95f, 0.62f, 0.10f, 0.75f), Assert.Single(Lights).color);
        }
    }
}
