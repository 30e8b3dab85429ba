// Stand-in for Unity's immediate-mode GUI: Event, GUI, GUIUtility, GUIStyle and what they take.
// Nothing is drawn on a screen; each draw is recorded in GUI.drawn (with the colour that the engine
// would show and the turn that GUI.matrix gives it), so the host can print what OnGUI drew.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { Layout, Repaint }

    public class Event
    {
        public static Event current { get; set; }

        public EventType type { get; set; }
    }

    public enum TextAnchor { MiddleLeft, MiddleCenter }

    public class GUIContent
    {
        public GUIContent(string text)
        {
            this.text = text;
        }

        public string text { get; set; }
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.white;
    }

    public class GUIStyle
    {
        public int fontSize { get; set; }
        public TextAnchor alignment { get; set; }
        public GUIStyleState normal { get; } = new GUIStyleState();

        // No font here: about 0.6 em a character and 1.3 em a line.
        public Vector2 CalcSize(GUIContent content)
        {
            return new Vector2(content.text.Length * fontSize * 0.6f, fontSize * 1.3f);
        }
    }

    public class Texture : Object
    {
    }

    public sealed class Texture2D : Texture
    {
        private static Texture2D s_white;

        public static Texture2D whiteTexture
        {
            get { return s_white ?? (s_white = new Texture2D { name = "white" }); }
        }
    }

    // Only a turn about a pivot, which is all that GUIUtility.RotateAroundPivot makes of GUI.matrix.
    public struct Matrix4x4
    {
        internal float m_angle;
        internal Vector2 m_pivot;

        public static Matrix4x4 identity
        {
            get { return new Matrix4x4(); }
        }
    }

    public static class GUIUtility
    {
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            GUI.matrix = new Matrix4x4 { m_angle = GUI.matrix.m_angle + angle, m_pivot = pivotPoint };
        }
    }

    public static class GUI
    {
        public class Drawing
        {
            public string kind;       // "label" or "texture"
            public Rect position;
            public string text;
            public Color color;
            public float angle;       // degrees, clockwise on screen
            public Vector2 pivot;
        }

        // What was drawn; the host empties it at the start of each frame.
        public static readonly List<Drawing> drawn = new List<Drawing>();

        public static int depth { get; set; }
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        // The engine tints text by GUI.color.
        public static void Label(Rect position, string text, GUIStyle style)
        {
            Record("label", position, text, style.normal.textColor * color);
        }

        public static void DrawTexture(Rect position, Texture image)
        {
            Record("texture", position, image.name, color);
        }

        private static void Record(string kind, Rect position, string text, Color c)
        {
            drawn.Add(new Drawing
            {
                kind = kind, position = position, text = text, color = c,
                angle = matrix.m_angle, pivot = matrix.m_pivot,
            });
        }
    }
}
