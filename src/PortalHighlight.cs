/*
 * Keeps at most one highlight object per portal id. Ensure creates it once, with the colour and
 * light range current at that moment. Pulse, run each frame, moves the object and recomputes width
 * and intensity from the current settings. Destroy or DestroyAll remove it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace EasyPortal
{
    /// <summary>
    /// 传送门高亮：一根向上的光柱（LineRenderer）+ 一团脉动的点光（Light），
    /// 挂在同一个 GameObject 上，以门的实例 id 为键。
    /// </summary>
    internal static class PortalHighlight
    {
        /// <summary>
        /// Keyed by instance id. A value may be an object already destroyed elsewhere, which
        /// compares equal to null, so Pulse and both destroy methods check for that.
        /// </summary>
        private static readonly Dictionary<int, GameObject> Objects = new Dictionary<int, GameObject>();
        // 光柱共用一个材质（颜色走顶点色），不用每个门都新建一份
        private static Material _beamMaterial;

        /// <summary>给 id 建高亮（已有则什么都不做）；光柱和点光都关掉时不建。</summary>
        internal static void Ensure(int id, Vector3 pos, Color c)
        {
            if (Objects.ContainsKey(id)) return;
            bool beam = EasyPortalPlugin.BeamEnabled.Value;
            bool light = EasyPortalPlugin.LightEnabled.Value;
            if (!beam && !light) return;

            GameObject go = new GameObject("EasyPortal_Highlight_" + id);
            if (beam)
            {
                LineRenderer lr = go.AddComponent<LineRenderer>();
                // Made with the first beam and kept for the whole process; DestroyAll leaves it
                // alone.
                if (_beamMaterial == null) _beamMaterial = new Material(Shader.Find("Sprites/Default"));
                lr.sharedMaterial = _beamMaterial;
                lr.positionCount = 2;
                // The alpha of BeamColor is kept, so the beam is see-through by default.
                lr.startColor = c;
                lr.endColor = c;
            }
            if (light)
            {
                Light l = go.AddComponent<Light>();
                l.type = LightType.Point;
                l.color = c;
                // Colour and range are read only here, so changing them reaches an existing
                // highlight only once it is destroyed and built again. Height, width and intensity
                // are read again by every Pulse.
                l.range = EasyPortalPlugin.LightRange.Value;
            }
            Objects[id] = go;
            // Placed and sized at once, so the highlight is right before the next frame runs.
            Pulse(id, pos, Time.time);
        }

        /// <summary>
        /// 每帧：跟着门的位置走，点光亮度在 LightIntensity 上下 ±30% 呼吸（约每秒一次），光柱宽度随之起伏。
        /// </summary>
        internal static void Pulse(int id, Vector3 pos, float now)
        {
            GameObject go;
            if (!Objects.TryGetValue(id, out go) || go == null) return;
            // k swings between 0.7 and 1.3 with a one-second period: now = 0.25 gives 1.3, now =
            // 0.75 gives 0.7, and whole seconds give 1.
            float k = 1f + 0.3f * Mathf.Sin(now * 2f * Mathf.PI);
            go.transform.position = pos;

            LineRenderer lr = go.GetComponent<LineRenderer>();
            if (lr != null)
            {
                lr.SetPosition(0, pos);
                lr.SetPosition(1, pos + Vector3.up * EasyPortalPlugin.BeamHeight.Value);
                lr.startWidth = EasyPortalPlugin.BeamWidth.Value * k;
                lr.endWidth = lr.startWidth;
            }
            Light l = go.GetComponent<Light>();
            if (l != null) l.intensity = EasyPortalPlugin.LightIntensity.Value * k;
        }

        internal static void Destroy(int id)
        {
            GameObject go;
            if (!Objects.TryGetValue(id, out go)) return;
            Objects.Remove(id);
            if (go != null) Object.Destroy(go);
        }

        internal static void DestroyAll()
        {
            foreach (GameObject go in Objects.Values)
                if (go != null) Object.Destroy(go);
            Objects.Clear();
        }
    }
}
