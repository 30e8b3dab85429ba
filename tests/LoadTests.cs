/*
 * Checks plugin startup and shutdown. On load the plugin reads an existing cfg, fills in missing
 * keys with their defaults, puts one postfix on TeleportWorld.Awake, and logs the patch result and
 * the icon mapping. On unload it clears the highlights.
 */
using System.IO;
using HarmonyLib;
using Xunit;
using Object = UnityEngine.Object;

namespace EasyPortal.Tests
{
    public class LoadTests : HostTest
    {
        [Fact]
        public void Load_ReadsTheCfg_BindsDefaults_PatchesAwake_AndLogsSettingsAndIcons()
        {
            // The cfg is written before load. Radius and PinIcon come from the file; the keys that
            // are not in it get their defaults and are saved back to the file.
            Directory.CreateDirectory(Path.GetDirectoryName(CfgPath));
            File.WriteAllText(CfgPath, "[1 - Detection]\nRadius = 30\n\n[4 - Map Pin]\nPinIcon = House\n");
            Run("load");

            Assert.Equal(30f, EasyPortalPlugin.Radius.Value);
            Assert.Equal(5f, EasyPortalPlugin.ScanInterval.Value);
            // Only a postfix is applied, and only one; the log line below reports the same counts.
            Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(TeleportWorld), "Awake")).Postfixes);
            Assert.Contains("TeleportWorld.Awake()  prefix=0 postfix=1  OK", Log.ToString());
            Assert.Contains("House=Icon1", Log.ToString());
            Assert.Contains("PinIcon=\"House\" → Icon1", Log.ToString());
            Assert.Contains("ActiveSeconds = 10", File.ReadAllText(CfgPath));
        }

        [Fact]
        public void Unload_ClearsTheHighlights_AndRemovesThePatch()
        {
            Run("load", "portal 0 30 Home", "wait 5");
            Assert.Single(Beams);

            // Destroying the plugin's GameObject is what unloads it here, and the beam and light
            // go away at the same moment.
            Object.Destroy(Host.Plugin.gameObject);
            Assert.Empty(Beams);
            Assert.Empty(Lights);
            // A portal built after unload leaves the registry holding just one entry.
            Run("portal 0 -30 Late");
            Assert.Single(PortalRegistry.Snapshot());
        }
    }
}
