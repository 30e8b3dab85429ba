/*
 * Harmony postfix: after each TeleportWorld.Awake returns, that instance is passed to
 * PortalRegistry.Register.
 */
using HarmonyLib;

namespace EasyPortal
{
    /// <summary>
    /// 每个传送门醒来（TeleportWorld.Awake）时登记进 PortalRegistry —— 探测名单的来源。
    /// </summary>
    [HarmonyPatch(typeof(TeleportWorld), "Awake")]
    internal static class TeleportWorldAwakePatch
    {
        private static void Postfix(TeleportWorld __instance)
        {
            PortalRegistry.Register(__instance);
        }
    }
}
