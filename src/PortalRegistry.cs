using System.Collections.Generic;
using UnityEngine;

namespace EasyPortal
{
    /// <summary>
    /// 世界里已加载的传送门名单：由 TeleportWorldAwakePatch 登记，扫描前剔掉已销毁的。
    /// Only touched on Unity's main thread (the patch and Scan).
    /// </summary>
    internal static class PortalRegistry
    {
        private static readonly List<TeleportWorld> Portals = new List<TeleportWorld>();

        internal static void Register(TeleportWorld portal)
        {
            // 每个门只登记一次
            if (portal != null && !Portals.Contains(portal)) Portals.Add(portal);
        }

        internal static void Prune()
        {
            // A destroyed portal compares equal to null through Unity's operator.
            Portals.RemoveAll(p => p == null);
        }

        internal static List<TeleportWorld> Snapshot()
        {
            return new List<TeleportWorld>(Portals);
        }

        /// <summary>
        /// 兜底：补丁没收到任何门（例如门在补丁挂上之前就已加载）时，直接从场景里找一遍。
        /// </summary>
        internal static void TryFallbackScan()
        {
            TeleportWorld[] found = Object.FindObjectsOfType<TeleportWorld>();
            for (int i = 0; i < found.Length; i++) Register(found[i]);
            if (found.Length > 0)
                EasyPortalPlugin.Log.LogInfo(string.Format("补丁名单为空，兜底扫描到 {0} 个已加载的传送门", found.Length));
        }
    }
}
