/*
 * Remembers the portals already marked, by ZDOID, and decides from successive scans which of them
 * are gone. Remember stores or replaces an entry. FindVanished is called once per scan with the
 * ids seen in it, and the caller must Forget the ids it returns.
 */
using System.Collections.Generic;
using UnityEngine;

namespace EasyPortal
{
    /// <summary>
    /// 「已标记过就不再重复检测」的记忆：以 ZDOID（对象标识）为键记住标记过的传送门，
    /// 并判断它们是否已被拆除。ZDOID.None 既不记也不算已标记。
    /// </summary>
    internal static class PortalTracker
    {
        /// <summary>连续几轮在玩家附近却没探测到，才判定为「已拆除」。</summary>
        internal const int ConfirmScans = 2;

        internal class Entry
        {
            public string Tag;
            public Vector3 Pos;
            public int Missed;      // 连续未探测到的轮数
        }

        internal static readonly Dictionary<ZDOID, Entry> Entries = new Dictionary<ZDOID, Entry>();

        internal static int Count
        {
            get { return Entries.Count; }
        }

        internal static void Remember(ZDOID id, string tag, Vector3 pos)
        {
            if (id.IsNone()) return;
            // Replacing an entry also resets its miss count to 0.
            Entries[id] = new Entry { Tag = tag, Pos = pos };
        }

        internal static bool IsTracked(ZDOID id)
        {
            return !id.IsNone() && Entries.ContainsKey(id);
        }

        /// <summary>
        /// 本轮判定为「已拆除」的门：记住的位置在 radius 内、却连续 ConfirmScans 轮不在 seen 里。
        /// 远处的门无法验证 —— 不计数，连续计数也从头开始；再次见到同样从头开始。
        /// </summary>
        internal static List<KeyValuePair<ZDOID, Entry>> FindVanished(Vector3 center, float radius, HashSet<ZDOID> seen)
        {
            List<KeyValuePair<ZDOID, Entry>> gone = new List<KeyValuePair<ZDOID, Entry>>();
            float r2 = radius * radius;
            foreach (KeyValuePair<ZDOID, Entry> kv in Entries)
            {
                Entry e = kv.Value;
                // A portal exactly at radius still counts as in range, since only a larger squared
                // distance resets the count.
                if (seen.Contains(kv.Key) || (e.Pos - center).sqrMagnitude > r2)
                    e.Missed = 0;
                else if (++e.Missed >= ConfirmScans)
                    gone.Add(kv);
            }
            // With ConfirmScans = 2, an unseen portal in range is returned on the second scan in a
            // row, and again on every later scan until it is forgotten. The result is a separate
            // list, so Forget may be called while walking it.
            return gone;
        }

        internal static void Forget(ZDOID id)
        {
            Entries.Remove(id);
        }
    }
}
