/*
 * Keeps the minimap's pins in step with the portals found in one scan. Sync receives each tag with
 * its merged positions and adds a pin wherever no pin of that name and icon lies within
 * NearEpsilon. It may also remove or replace same-named pins elsewhere. RemovePinsAt clears the
 * named pins around a single spot. Pins are read straight from the map's private list, but every
 * change goes through the map's own AddPin and RemovePin.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace EasyPortal
{
    /// <summary>
    /// 地图图钉：每个标签名在每个探测到的位置一个图钉，按 4 - Map Pin 的各项规则补建、接管、替换、删除。
    /// </summary>
    internal static class PortalMapPins
    {
        // 游戏把图钉放在 Minimap 的私有列表 m_pins 里（与 TeleportWorld.m_nview 一样反射读取）；
        // 增删仍走 Minimap 自己的 AddPin / RemovePin。
        private static readonly FieldInfo _pinsField = AccessTools.Field(typeof(Minimap), "m_pins");

        // 可选图标：配置里的名字 → 游戏的图钉类型
        private static readonly KeyValuePair<string, Minimap.PinType>[] Icons =
        {
            new KeyValuePair<string, Minimap.PinType>("Fire", Minimap.PinType.Icon0),
            new KeyValuePair<string, Minimap.PinType>("House", Minimap.PinType.Icon1),
            new KeyValuePair<string, Minimap.PinType>("Hammer", Minimap.PinType.Icon2),
            new KeyValuePair<string, Minimap.PinType>("Dot", Minimap.PinType.Icon3),
            new KeyValuePair<string, Minimap.PinType>("Portal", Minimap.PinType.Icon4),
        };

        // The icon list is logged once per load: the log source is new with every load.
        private static object _iconsLoggedTo;

        /// <summary>图标名 → 图钉类型；不认识的名字用 Dot（AddPin 自己的兜底图标）。</summary>
        internal static Minimap.PinType ResolvePinType(string name)
        {
            // Logs the icon list the first time it runs with a given log source, as " Fire=Icon0
            // House=Icon1 Hammer=Icon2 Dot=Icon3 Portal=Icon4".
            if (_iconsLoggedTo != EasyPortalPlugin.Log)
            {
                _iconsLoggedTo = EasyPortalPlugin.Log;
                string list = "";
                for (int i = 0; i < Icons.Length; i++) list += string.Format(" {0}={1}", Icons[i].Key, Icons[i].Value);
                EasyPortalPlugin.Log.LogInfo("地图图钉可选图标：" + list);
            }
            // Names match exactly and case-sensitively: "house" falls back to Icon3.
            for (int i = 0; i < Icons.Length; i++)
                if (Icons[i].Key == name) return Icons[i].Value;
            return Minimap.PinType.Icon3;
        }

        /// <summary>
        /// 按本轮的「标签 → 位置（已按 NearEpsilon 合并）」补建图钉。
        /// TakeOverSameName 开启且这个标签本轮只有一个位置时，先删掉别处的同名图钉（搬门 = 搬图钉）；
        /// 同标签多个门同时被探测到时只补建、不删除。
        /// </summary>
        internal static void Sync(Minimap mm, List<KeyValuePair<string, List<Vector3>>> tagged)
        {
            List<Minimap.PinData> pins = PinsOf(mm);
            // No list (the field was not found, or holds another type) means nothing is synced.
            if (pins == null) return;
            // Settings are read on every call, so a changed icon, epsilon or take-over switch
            // applies at the next scan.
            Minimap.PinType type = ResolvePinType(EasyPortalPlugin.PinIconName.Value);
            float eps = EasyPortalPlugin.NearEpsilon.Value;
            bool takeOver = EasyPortalPlugin.TakeOverSameName.Value;

            for (int t = 0; t < tagged.Count; t++)
            {
                string tag = tagged[t].Key;
                List<Vector3> positions = tagged[t].Value;

                // Take-over applies only when the tag has a single position. Every pin of that
                // name farther than eps from it is removed: an old pin at (0, 0, 0) goes when the
                // portal now stands at (100, 0, 0). The list is copied first because Remove
                // changes it.
                if (takeOver && positions.Count == 1)
                    foreach (Minimap.PinData pin in pins.ToArray())
                        if (pin.m_name == tag && !Near(pin, positions[0], eps)) Remove(mm, pin);

                for (int i = 0; i < positions.Count; i++)
                {
                    Vector3 pos = positions[i];
                    bool marked = false;
                    // Collected rather than removed while pins is being walked. They are removed
                    // only if no matching pin turns up.
                    List<Minimap.PinData> stale = new List<Minimap.PinData>();
                    foreach (Minimap.PinData pin in pins)
                    {
                        if (pin.m_name != tag || !Near(pin, pos, eps)) continue;
                        // 换了 PinIcon：旧图标的同名图钉删旧建新（受 TakeOverSameName 约束）
                        if (pin.m_type == type || !takeOver) marked = true;
                        else stale.Add(pin);
                    }
                    // Nothing is added when a pin of the right name and icon is already here, or
                    // when take-over is off and any same-named pin is here.
                    if (marked) continue;
                    for (int s = 0; s < stale.Count; s++) Remove(mm, stale[s]);
                    // Stale pins go before the new one is added, so one spot never keeps both
                    // icons.
                    mm.AddPin(pos, type, tag, EasyPortalPlugin.SavePin.Value, false);
                    if (EasyPortalPlugin.Verbose.Value)
                        EasyPortalPlugin.Log.LogInfo(string.Format("建图钉「{0}」@ {1:0},{2:0}（{3}）", tag, pos.x, pos.z, type));
                }
            }
        }

        /// <summary>删掉 pos 附近 eps 内、名字为 tag 的图钉（别的不动）。</summary>
        internal static void RemovePinsAt(Minimap mm, string tag, Vector3 pos, float eps)
        {
            List<Minimap.PinData> pins = PinsOf(mm);
            if (pins == null) return;
            // Copied first, since Remove takes pins out of the list being walked.
            foreach (Minimap.PinData pin in pins.ToArray())
                if (pin.m_name == tag && Near(pin, pos, eps)) Remove(mm, pin);
        }

        private static List<Minimap.PinData> PinsOf(Minimap mm)
        {
            return _pinsField == null ? null : _pinsField.GetValue(mm) as List<Minimap.PinData>;
        }

        private static bool Near(Minimap.PinData pin, Vector3 pos, float eps)
        {
            // Inclusive, and measured in all three axes, height too: with eps 5, a pin at (3, 0,
            // 4) is near (0, 0, 0), since 25 <= 25.
            return (pin.m_pos - pos).sqrMagnitude <= eps * eps;
        }

        private static void Remove(Minimap mm, Minimap.PinData pin)
        {
            mm.RemovePin(pin);
            if (EasyPortalPlugin.Verbose.Value)
                EasyPortalPlugin.Log.LogInfo(string.Format("删图钉「{0}」@ {1:0},{2:0}", pin.m_name, pin.m_pos.x, pin.m_pos.z));
        }
    }
}
