/*
 * Checks the on-screen marker drawn for a highlighted portal. A portal in front gets an arrow at
 * its projected screen point with a tag-and-distance label. A portal off screen gets an arrow held
 * a fixed margin from the screen edge. In the Box style a box is drawn behind the label, and the
 * drawing leaves GUI.color and GUI.matrix as they were before.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace EasyPortal.Tests
{
    public class ScreenMarkerTests : HostTest
    {
        /// <summary>
        /// Label colour: the same amber as the fallback beam colour, but fully opaque.
        /// </summary>
        private static readonly Color Tint = new Color(0.95f, 0.62f, 0.10f, 1f);

        [Fact]
        public void PortalInFront_GetsAnArrowAtItsProjectedPoint_AndItsTagAndDistance()
        {
            Run("load", "portal 0 30 Home", "wait 5");
            // GUI y runs downward, so the expected pivot y is Screen.height minus the projected y.
            Vector3 sp = Camera.main.WorldToScreenPoint(new Vector3(0f, 0f, 30f));
            GUI.Drawing arrow = Labels.First();
            Assert.Equal("➤", arrow.text);
            Assert.Equal(sp.x, arrow.pivot.x, 3);
            Assert.Equal(Screen.height - sp.y, arrow.pivot.y, 3);
            // A portal straight ahead gives an arrow angle of 90.
            Assert.Equal(90f, arrow.angle);
            Assert.Equal("Home  30 m", Labels.Last().text);
            Assert.Equal(Tint, Labels.Last().color);
            // After drawing, GUI.color and GUI.matrix are back to white and identity.
            Assert.Equal(Color.white, GUI.color);
            Assert.Equal(Matrix4x4.identity, GUI.matrix);
        }

        [Fact]
        public void PortalOffScreen_GetsAnArrowEdgeMarginFromTheEdge_WithoutDistanceWhenOff()
        {
            Run("load", "set [3 - Screen Marker] ShowDistance = false", "portal 0 -30 Home", "wait 5");
            GUI.Drawing arrow = Labels.First();
            Assert.Equal(Screen.width / 2f, arrow.pivot.x, 3);
            // A portal behind the player pins the arrow at the bottom centre, 60 px above the
            // edge, and ShowDistance off leaves only the tag in the label.
            Assert.Equal(Screen.height - 60f, arrow.pivot.y, 3);
            Assert.Equal(90f, arrow.angle, 3);
            Assert.Equal("Home", Labels.Last().text);

            // After the player command changes the view, the arrow moves to the right edge, again
            // 60 px in.
            Run("player 0 0 120", "wait 0.125");
            Assert.Equal(Screen.width - 60f, Labels.First().pivot.x, 3);
        }

        [Fact]
        public void BoxStyle_DrawsTheBox_ThenTheTextInTheTintNotDarkened()
        {
            Run("load", "set [3 - Screen Marker] LabelBackground = Box", "set [3 - Screen Marker] LabelBoxColor =",
                "portal 0 30 Home", "wait 5");
            // Three drawings in order: the arrow, the box texture in translucent black, then the
            // label in the full tint, not a darkened one.
            Assert.Equal(3, GUI.drawn.Count);
            Assert.Equal("texture", GUI.drawn[1].kind);
            Assert.Equal(new Color(0f, 0f, 0f, 0.55f), GUI.drawn[1].color);
            Assert.Equal("Home  30 m", GUI.drawn[2].text);
            Assert.Equal(Tint, GUI.drawn[2].color);
        }
    }
}
