/*
 * Draws one portal's arrow and label with immediate-mode GUI. The portal is projected to the
 * screen; when it is off screen or behind the camera, the point is moved onto an edge inset by
 * margin. The arrow is then turned toward the portal and the label placed beside it. GUI colour
 * and matrix are restored at the end whatever happens.
 */
using UnityEngine;

namespace EasyPortal
{
    /// <summary>
    /// 屏幕箭头 + 标签：门在视野内时箭头就在门的位置、朝下指着它；
    /// 不在视野内（或在身后）时箭头贴在屏幕边缘（距边 margin 像素），朝门的方向。
    /// </summary>
    internal static class ScreenMarker
    {
        internal static void DrawOne(EasyPortalPlugin.ActivePortal ap, int margin, int size, int fontSize,
            bool showDistance, Color tint)
        {
            Camera cam = Camera.main;
            if (cam == null) return;

            // Screen points count y upwards, GUI rects downwards.
            Vector3 sp = cam.WorldToScreenPoint(ap.Pos);
            float w = Screen.width, h = Screen.height;
            // sp.y = 0, the bottom edge, becomes pt.y = h.
            Vector2 pt = new Vector2(sp.x, h - sp.y);
            float angle = 90f;   // 箭头朝向（度，0 = 朝右，屏幕上顺时针）；90 = 朝下
            if (sp.z <= 0f || pt.x < 0f || pt.x > w || pt.y < 0f || pt.y > h)
            {
                // 从屏幕中心朝门的方向；在身后时投影是反的，方向取反
                Vector2 center = new Vector2(w * 0.5f, h * 0.5f);
                Vector2 dir = sp.z > 0f ? pt - center : center - pt;
                if (dir.sqrMagnitude < 1e-6f) dir = new Vector2(0f, 1f);   // 正后方：朝下
                // Scales dir until it reaches the nearer inset edge: with 1280 x 720, margin 40
                // and dir (1000, 100), k = min(600/1000, 320/100) = 0.6, so pt = (1240, 420). A
                // zero component divides to infinity and leaves the other axis to decide.
                float k = Mathf.Min(Mathf.Max(w * 0.5f - margin, 0f) / Mathf.Abs(dir.x),
                    Mathf.Max(h * 0.5f - margin, 0f) / Mathf.Abs(dir.y));
                pt = center + dir * k;
                // GUI y points down, so angles turn clockwise: (1000, 100) gives about 6°, and (0,
                // 1) gives 90°.
                angle = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;
            }

            Color savedColor = GUI.color;
            Matrix4x4 savedMatrix = GUI.matrix;
            try
            {
                // 箭头：字符 ➤（朝右），绕自身中心转到目标方向
                GUIStyle arrow = new GUIStyle { fontSize = size, alignment = TextAnchor.MiddleCenter };
                arrow.normal.textColor = tint;
                // RotateAroundPivot changes GUI.matrix; it is set back right after the arrow so
                // the label is drawn upright.
                GUIUtility.RotateAroundPivot(angle, pt);
                GUI.Label(new Rect(pt.x - size * 0.5f, pt.y - size * 0.5f, size, size), "➤", arrow);
                GUI.matrix = savedMatrix;

                // For example "Home  42 m" with distance shown.
                string text = showDistance ? string.Format("{0}  {1:0} m", ap.Tag, ap.Distance) : ap.Tag;
                GUIStyle style = new GUIStyle { fontSize = fontSize, alignment = TextAnchor.MiddleLeft };
                Vector2 ts = style.CalcSize(new GUIContent(text));
                // 标签放在箭头旁边；箭头在右半屏时放到左边，免得出屏
                float x = pt.x < w * 0.5f ? pt.x + size : pt.x - size - ts.x;
                Rect r = new Rect(x, pt.y - ts.y * 0.5f, ts.x, ts.y);

                string background = EasyPortalPlugin.LabelBackground.Value;
                // Any other value draws the text with no background.
                if (background == "Box")
                {
                    string box = EasyPortalPlugin.LabelBoxColor.Value;
                    // An empty LabelBoxColor falls back to the entry's default colour string.
                    GUI.color = EasyPortalPlugin.ParseColor(box.Length == 0
                        ? (string)EasyPortalPlugin.LabelBoxColor.DefaultValue : box);
                    GUI.DrawTexture(new Rect(r.x - 4f, r.y - 2f, r.width + 8f, r.height + 4f), Texture2D.whiteTexture);
                    // 画完底块先恢复 GUI.color，否则文字会被底块颜色乘暗
                    GUI.color = savedColor;
                }
                else if (background == "Outline")
                {
                    // 一圈黑色描边：上下左右各偏 1 像素画一遍
                    style.normal.textColor = Color.black;
                    // d = -1 and 1 give four black copies: left, right, up and down.
                    for (int d = -1; d <= 1; d += 2)
                    {
                        GUI.Label(new Rect(r.x + d, r.y, r.width, r.height), text, style);
                        GUI.Label(new Rect(r.x, r.y + d, r.width, r.height), text, style);
                    }
                }
                // The tinted text is drawn last, so it sits on top of the outline.
                style.normal.textColor = tint;
                GUI.Label(r, text, style);
            }
            finally
            {
                GUI.color = savedColor;
                GUI.matrix = savedMatrix;
            }
        }
    }
}
