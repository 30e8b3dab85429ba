/*
 * Binds the plugin's settings, patches TeleportWorld.Awake, and runs a timed scan for portals near
 * the local player. Update adds frame time to a timer and calls Scan once ScanInterval is reached.
 * Scan reads PortalRegistry, keeps portals within Radius that pass the tag rule, and drops whole
 * groups that ComputeClusterSkips flags. It lights the remaining portals through PortalHighlight
 * and passes one position list per tag to PortalMapPins. The static Actives and Spent collections
 * are shared by Scan, TickActives, ClearActives and OnGUI, which draws a ScreenMarker for each
 * entry in Actives.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace EasyPortal
{
    [BepInPlugin(Guid, PluginName, PluginVersion)]
    public class EasyPortalPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Guid also names the Harmony instance, so UnpatchSelf in OnDestroy removes only the
        /// patches made under this id.
        /// </summary>
        public const string Guid = "easyportal.client.only";
        public const string PluginName = "EasyPortal";
        public const string PluginVersion = "1.0.2";

        /// <summary>
        /// Static so other classes can log through it; it stays null until Awake assigns it.
        /// </summary>
        internal static ManualLogSource Log;

        // ===== 配置项 =====
        internal static ConfigEntry<bool> Enabled;
        /// <summary>
        /// Meters. Scan compares squared distances against it, and the distance is measured in 3D,
        /// so height counts too.
        /// </summary>
        internal static ConfigEntry<float> Radius;
        /// <summary>
        /// Seconds between scans, measured by _scanTimer in Update.
        /// </summary>
        internal static ConfigEntry<float> ScanInterval;
        internal static ConfigEntry<float> ActiveSeconds;
        internal static ConfigEntry<bool> RequireTag;
        internal static ConfigEntry<bool> Rehighlight;
        /// <summary>
        /// Defaults to KeyCode.None, which Update treats as unbound and never checks.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut> ToggleKey;

        // 「传送门群」整体跳过（同一处聚着的一排门整体不标记）
        internal static ConfigEntry<bool> SkipClusters;
        internal static ConfigEntry<float> ClusterRadius;
        /// <summary>
        /// Minimum number of portals in one chained group before the whole group is skipped;
        /// ComputeClusterSkips checks it again and ignores values below 2.
        /// </summary>
        internal static ConfigEntry<int> ClusterSkipMin;

        // 光柱
        internal static ConfigEntry<bool> BeamEnabled;
        /// <summary>
        /// Text in R,G,B[,A] form. ParseColor reads it whenever a highlight is created and on every
        /// OnGUI repaint, so malformed text falls back to amber.
        /// </summary>
        internal static ConfigEntry<string> BeamColorText;
        internal static ConfigEntry<float> BeamHeight;
        internal static ConfigEntry<float> BeamWidth;

        // 点光
        internal static ConfigEntry<bool> LightEnabled;
        internal static ConfigEntry<float> LightRange;
        internal static ConfigEntry<float> LightIntensity;

        // 屏幕箭头
        internal static ConfigEntry<bool> MarkerEnabled;
        internal static ConfigEntry<int> MarkerMargin;
        internal static ConfigEntry<int> MarkerSize;
        internal static ConfigEntry<int> FontSize;
        internal static ConfigEntry<bool> ShowDistance;

        // 地图图钉
        internal static ConfigEntry<bool> MapPinEnabled;
        internal static ConfigEntry<string> PinIconName;
        internal static ConfigEntry<bool> TakeOverSameName;
        /// <summary>
        /// Meters. Scan uses it both to merge nearby positions under one tag and as the radius for
        /// removing pins at skipped clusters.
        /// </summary>
        internal static ConfigEntry<float> NearEpsilon;
        internal static ConfigEntry<bool> SavePin;

        internal static ConfigEntry<bool> Verbose;

        // ===== 运行状态 =====
        private Harmony _harmony;
        /// <summary>
        /// Only advances while Enabled is on, because Update returns before adding deltaTime when
        /// disabled.
        /// </summary>
        private float _scanTimer;
        /// <summary>
        /// Holds one entry per portal that is currently lit, matched by instance id; FindActive
        /// searches it linearly.
        /// </summary>
        private static readonly List<ActivePortal> Actives = new List<ActivePortal>();
        // 高亮已到时、人还在范围内的门（实例 id）：RehighlightOnRedetect 关时不再重新点亮，离开范围才忘掉
        private static readonly HashSet<int> Spent = new HashSet<int>();

        /// <summary>
        /// Per-highlight state. ExpireAt is on the Time.time clock, and TickActives refreshes Pos
        /// and Distance every frame for ScreenMarker.
        /// </summary>
        internal class ActivePortal
        {
            public TeleportWorld Portal;
            public string Tag;
            public Vector3 Pos;
            public float Distance;
            public float ExpireAt;
            /// <summary>
            /// The portal's GetInstanceID, also used as the key for every PortalHighlight call.
            /// </summary>
            internal int Id;
        }

        // ---------------------------------------------------------------- 生命周期

        private void Awake()
        {
            // Must be set first, because ApplyPatches, VerifyPatches and LogEffectiveSettings all
            // log through it.
            Log = Logger;

            Enabled = Config.Bind("1 - Detection", "Enabled", true,
                "总开关。关掉后不再探测，已有的高亮会立刻清除（地图图钉不动）。");
            Radius = Config.Bind("1 - Detection", "Radius", 60f,
                new ConfigDescription("探测半径（米）。", new AcceptableValueRange<float>(5f, 200f)));
            ScanInterval = Config.Bind("1 - Detection", "ScanInterval", 5f,
                new ConfigDescription("探测间隔（秒）。", new AcceptableValueRange<float>(0.5f, 60f)));
            ActiveSeconds = Config.Bind("1 - Detection", "ActiveSeconds", 10f,
                new ConfigDescription("每次探测到之后，高亮与屏幕箭头持续多少秒。",
                    new AcceptableValueRange<float>(1f, 120f)));
            RequireTag = Config.Bind("1 - Detection", "RequireTag", true,
                "只处理「有标签（名字）」的传送门。\n" +
                "true（默认）= 没起名字的门跳过，既不标记也不高亮。\n" +
                "false = 没名字的门也处理，标签统一显示为 (untagged)。");
            Rehighlight = Config.Bind("1 - Detection", "RehighlightOnRedetect", false,
                "每次重新探测到时是否把高亮时间续满。\n" +
                "false（默认）= 每个传送门只高亮一次（10 秒），一直站在自己家门口也不会一直亮着。\n" +
                "true = 只要还在范围内，每 5 秒就续一次，等于一直亮着。");
            ToggleKey = Config.Bind("1 - Detection", "ToggleKey", new KeyboardShortcut(KeyCode.None),
                "游戏里切换总开关的快捷键（默认未绑定）。\n" +
                "写法如 F10 或 \"F9 + LeftControl\"。注意别和 OreFinder 的 F9 撞车。");

            SkipClusters = Config.Bind("1 - Detection", "SkipClusters", true,
                "「传送门群」整体跳过：同一个地方聚着多个传送门时（例如家里那一片门），整片都不标记。\n" +
                "true（默认）= 这类门群**不高亮、不画屏幕箭头、也不建地图图钉**，一片清静。\n" +
                "false = 按普通规则逐个处理（家里那堆门会各自亮起来 + 各自建图钉）。\n" +
                "判定「聚在一起」的距离与个数见下面两项。");
            ClusterRadius = Config.Bind("1 - Detection", "ClusterRadius", 12f,
                new ConfigDescription("判定「聚在一起」的间距（米）：两个门的间距不超过它就算同一片。\n" +
                    "采用链式判定 —— 一排门只要彼此相邻，就会连成同一大片。",
                    new AcceptableValueRange<float>(1f, 60f)));
            ClusterSkipMin = Config.Bind("1 - Detection", "ClusterSkipMin", 2,
                new ConfigDescription("一片里达到几个门就整体跳过。\n" +
                    "默认 2：探测到 2 个门聚在一起就都不标记（对应「家里那面是建在一起的」）。\n" +
                    "想让只有大群才跳过（小规模的两三个门照常标记）就把它调大。",
                    new AcceptableValueRange<int>(2, 20)));

            BeamEnabled = Config.Bind("2 - Highlight", "Beam", true,
                "高亮方式之一：从传送门向上射出一根光柱。");
            BeamColorText = Config.Bind("2 - Highlight", "BeamColor", "0.95,0.62,0.10,0.75",
                "光柱与点光的颜色，格式 R,G,B,A（0-1 的小数，逗号分隔）。\n默认是琥珀色、半透明。");
            BeamHeight = Config.Bind("2 - Highlight", "BeamHeight", 22f,
                new ConfigDescription("光柱高度（米）。", new AcceptableValueRange<float>(3f, 200f)));
            BeamWidth = Config.Bind("2 - Highlight", "BeamWidth", 0.6f,
                new ConfigDescription("光柱宽度（米）。", new AcceptableValueRange<float>(0.05f, 5f)));
            LightEnabled = Config.Bind("2 - Highlight", "Light", true,
                "高亮方式之二：在传送门处放一团脉动的点光，把它周围照亮。");
            LightRange = Config.Bind("2 - Highlight", "LightRange", 12f,
                new ConfigDescription("点光的照亮半径（米）。调大更醒目、也更吃性能。",
                    new AcceptableValueRange<float>(2f, 60f)));
            LightIntensity = Config.Bind("2 - Highlight", "LightIntensity", 2f,
                new ConfigDescription("点光亮度。", new AcceptableValueRange<float>(0.1f, 10f)));

            MarkerEnabled = Config.Bind("3 - Screen Marker", "Enabled", true,
                "在屏幕上画箭头指向传送门（箭头旁显示标签名与距离）。");
            MarkerMargin = Config.Bind("3 - Screen Marker", "EdgeMargin", 60,
                new ConfigDescription("目标不在视野内时，箭头贴在屏幕边缘、距边多少像素。",
                    new AcceptableValueRange<int>(0, 400)));
            MarkerSize = Config.Bind("3 - Screen Marker", "ArrowSize", 26,
                new ConfigDescription("箭头大小（像素）。", new AcceptableValueRange<int>(8, 128)));
            FontSize = Config.Bind("3 - Screen Marker", "FontSize", 16,
                new ConfigDescription("标签字号。", new AcceptableValueRange<int>(8, 48)));
            ShowDistance = Config.Bind("3 - Screen Marker", "ShowDistance", true,
                "标签里是否带上距离（米）。关闭则只显示标签名。");

            MapPinEnabled = Config.Bind("4 - Map Pin", "Enabled", true,
                "在地图上按传送门标签名自动建图钉。");
            PinIconName = Config.Bind("4 - Map Pin", "PinIcon", "Portal",
                new ConfigDescription("图钉图标。可选：Fire / House / Hammer / Dot / Portal。\n" +
                    "默认 Portal —— 传送门用传送门图标最直观。\n" +
                    "（Dot 是原版 AddPin 自己的兜底图标，也是此前的默认值；两者都必然可用。）\n" +
                    "⚠\uFE0F 改这一项之后，**地图上已有的同名图钉会自动升级成新图标**\n" +
                    "   （实现上是删旧建新；受下面 TakeOverSameName 开关约束）。\n" +
                    "启动后日志里会打印一份「地图图钉可选图标」列表，可据此核对。",
                    new AcceptableValueList<string>("Fire", "House", "Hammer", "Dot", "Portal")));
            TakeOverSameName = Config.Bind("4 - Map Pin", "TakeOverSameName", true,
                "同名图钉接管：「标签名已在地图别处存在」时，把旧位置的图钉删掉、在新位置重建。\n" +
                "true（默认）= 移动了同标签的传送门后，不用再去地图上手动删旧图标。\n" +
                "false = 只补建、不删除，旧图标会留在原地。\n" +
                "注意：开启时也会接管你手工放的同名图钉。\n" +
                "另外本模组为「同标签多个传送门同时被探测到」的情况做了保护（见 README）——\n" +
                "那种情况只各自补建，不会互相删。");
            NearEpsilon = Config.Bind("4 - Map Pin", "NearEpsilon", 3f,
                new ConfigDescription("判断「这个位置已经有图钉了」的距离阈值（米）。\n" +
                    "落在该半径内即视为已标记、不再重复建。",
                    new AcceptableValueRange<float>(0.5f, 50f)));
            SavePin = Config.Bind("4 - Map Pin", "Save", true,
                "图钉是否随地图存档保存（与原版手工放的图钉一致）。\n" +
                "关掉的话，重进游戏这些图钉就没了。");

            Verbose = Config.Bind("5 - Debug", "Verbose", false,
                "排查用：每次扫描/建图钉都打日志。");

            // Order matters: patches are applied before VerifyPatches reads back their patch info,
            // and the settings summary is logged last.
            Log.LogInfo($"{PluginName} {PluginVersion} 开始挂载 Harmony 补丁……");
            ApplyPatches();
            VerifyPatches();
            LogEffectiveSettings();
        }

        /// <summary>把最终生效的关键配置打到日志一行，不用再去翻 cfg、也省得改了不知道有没有生效。</summary>
        private void LogEffectiveSettings()
        {
            try
            {
                // Only used to show which pin type the configured icon name resolves to; pin
                // creation resolves it separately.
                var pt = PortalMapPins.ResolvePinType(PinIconName.Value);
                Log.LogInfo($"配置生效值：探测 {Radius.Value} 米 / 每 {ScanInterval.Value:0.#} 秒 / 高亮 {ActiveSeconds.Value:0.#} 秒；" +
                            $"地图图钉={(MapPinEnabled.Value ? "开" : "关")}（PinIcon=\"{PinIconName.Value}\" → {pt}）；" +
                            $"物理聚簇跳过={(SkipClusters.Value ? "开" : "关")}（半径 {ClusterRadius.Value:0.#} 米，≥{ClusterSkipMin.Value} 个）");
            }
            catch (Exception e) { Log.LogDebug("打印生效配置失败：" + e.Message); }
        }

        private void ApplyPatches()
        {
            _harmony = new Harmony(Guid);
            // Each listed class is patched on its own inside a try, so one failure does not stop
            // the others and ok counts only the successes.
            var patchTypes = new[] { typeof(TeleportWorldAwakePatch) };
            int ok = 0;
            foreach (var t in patchTypes)
            {
                try { _harmony.CreateClassProcessor(t).Patch(); Log.LogInfo("  已挂载补丁类：" + t.Name); ok++; }
                catch (Exception e) { Log.LogError("  挂载失败 " + t.Name + "：" + e.Message); }
            }
            Log.LogInfo($"Harmony 补丁挂载完成：{ok}/{patchTypes.Length} 成功。");
        }

        private void VerifyPatches()
        {
            var targets = new List<System.Reflection.MethodBase>();
            // AccessTools.Method returns null when no method by that name exists, so the
            // self-check then has nothing to inspect.
            var awake = AccessTools.Method(typeof(TeleportWorld), "Awake");
            if (awake == null) Log.LogError("  !! 找不到 TeleportWorld.Awake，传送门探测不会生效（游戏版本可能变了）");
            else targets.Add(awake);

            Log.LogInfo("---- 补丁挂载自检 ----");
            for (int i = 0; i < targets.Count; i++)
            {
                var m = targets[i];
                var info = Harmony.GetPatchInfo(m);
                // GetPatchInfo returns null for a method with no patches at all, which counts as
                // zero here.
                int pre = info == null || info.Prefixes == null ? 0 : info.Prefixes.Count;
                int post = info == null || info.Postfixes == null ? 0 : info.Postfixes.Count;
                // Counts prefixes and postfixes from every Harmony owner, so OK means the method
                // is patched, not necessarily by this plugin.
                string verdict = (pre + post) > 0 ? "OK" : "!! 未挂上 !!";
                Log.LogInfo($"  {m.DeclaringType.Name}.{m.Name}()  prefix={pre} postfix={post}  {verdict}");
            }
            Log.LogInfo("-----------------------");
        }

        private void Update()
        {
            var key = ToggleKey.Value;
            // IsDown is true only on the frame the shortcut is pressed, so holding the key toggles
            // just once.
            if (key.MainKey != KeyCode.None && key.IsDown())
            {
                Enabled.Value = !Enabled.Value;
                Log.LogInfo($"传送门探测已{(Enabled.Value ? "开启" : "关闭")}（配置已保存）");
            }

            if (!Enabled.Value)
            {
                // Turning detection off clears highlights at once but leaves Spent and the map
                // pins as they are.
                if (Actives.Count > 0) ClearActives();
                return;
            }

            float dt = Time.deltaTime;
            _scanTimer += dt;
            // With ScanInterval 5 at 60 fps, this fires about every 300 frames. Resetting to 0
            // rather than subtracting drops the overshoot.
            if (_scanTimer >= ScanInterval.Value)
            {
                _scanTimer = 0f;
                // A failing scan is logged and skipped, but TickActives below still runs, so
                // existing highlights keep pulsing and expiring.
                try { Scan(); }
                catch (Exception e) { Log.LogWarning("扫描出错（本轮跳过）：" + e.Message); }
            }

            // Runs every frame, separately from scanning, so pulsing and expiry stay smooth
            // between scans.
            TickActives(Time.time);
        }

        // ---------------------------------------------------------------- 一次扫描

        /// <summary>读门名（TeleportWorld.GetText()，并去掉首尾空白）。</summary>
        private static string SafeTag(TeleportWorld portal)
        {
            try
            {
                // Any exception or empty text becomes an empty string, which Scan treats as an
                // untagged portal.
                string txt = portal.GetText();
                return string.IsNullOrEmpty(txt) ? string.Empty : txt.Trim();
            }
            catch { return string.Empty; }
        }

        private static ActivePortal FindActive(int id)
        {
            for (int i = 0; i < Actives.Count; i++)
                if (Actives[i].Id == id) return Actives[i];
            return null;
        }

        /// <summary>一次探测命中的传送门（范围内、有名字、拿得到位置）。</summary>
        internal class PortalHit
        {
            public TeleportWorld Portal;
            public string Tag;
            public Vector3 Pos;
            public float Distance;
            public int Id;
        }

        /// <summary>
        /// Builds this scan's hits and updates Actives and Spent. It also groups unskipped hits by
        /// tag for map pins; a scan with no such hits calls no pin sync, so existing pins stay
        /// untouched.
        /// </summary>
        private void Scan()
        {
            var player = Player.m_localPlayer;
            if (player == null) return;

            Vector3 origin = player.transform.position;
            float r = Radius.Value;
            float r2 = r * r;
            float nearEps = NearEpsilon.Value;
            float nearEps2 = nearEps * nearEps;

            // Prunes the registry before taking a snapshot. When the snapshot is empty,
            // TryFallbackScan is called once and the snapshot is taken again.
            PortalRegistry.Prune();
            var snapshot = PortalRegistry.Snapshot();
            if (snapshot.Count == 0)
            {
                PortalRegistry.TryFallbackScan();
                snapshot = PortalRegistry.Snapshot();
            }

            // ---- 1) 收齐这一轮所有「范围内且有名字」的传送门 ----
            var tagPositions = new Dictionary<string, List<Vector3>>();
            int nearCount = 0;
            var hits = new List<PortalHit>();

            for (int i = 0; i < snapshot.Count; i++)
            {
                var tw = snapshot[i];
                if (tw == null) continue;

                Vector3 twPos;
                try { twPos = tw.transform.position; }
                catch { continue; }

                // Compares squared lengths to avoid a square root. With Radius 60, r2 is 3600, so
                // a portal offset by (30, 0, 40), which is 50 m away (2500 squared), is kept.
                if ((twPos - origin).sqrMagnitude > r2) continue;
                nearCount++;

                string tag = SafeTag(tw);
                if (string.IsNullOrEmpty(tag))
                {
                    // With RequireTag off, every unnamed portal shares the tag "(untagged)", so
                    // their pins are grouped under that one name.
                    if (RequireTag.Value) continue;
                    tag = "(untagged)";
                }

                hits.Add(new PortalHit
                {
                    Portal = tw,
                    Tag = tag,
                    Pos = twPos,
                    Distance = Vector3.Distance(origin, twPos),
                    Id = tw.GetInstanceID(),
                });
            }

            // A portal's Spent mark is forgotten once it drops out of hits, whether by leaving the
            // radius or failing the tag rule. That lets it light up again on a later return;
            // clustered portals are still in hits, so they keep their mark.
            Spent.RemoveWhere(id => !hits.Exists(x => x.Id == id));

            // ---- 2) 「传送门群」整体跳过的判定（同一片里门数达到 ClusterSkipMin 的不标记） ----
            bool[] clusterSkip = ComputeClusterSkips(hits);

            // ---- 3) 按上面的判定落入「参与标记」或「整体跳过」 ----
            int skippedByCluster = 0;
            for (int hi = 0; hi < hits.Count; hi++)
            {
                var h = hits[hi];

                // A skipped portal loses any highlight it had, and is never added to tagPositions,
                // so Sync creates no pin for it.
                if (clusterSkip[hi])
                {
                    skippedByCluster++;
                    var existing = FindActive(h.Id);
                    if (existing != null)
                    {
                        PortalHighlight.Destroy(h.Id);
                        Actives.Remove(existing);
                    }
                    // 整片跳过的门**不再建图钉**。否则门群没高亮，地图上却冒出一片图钉，等于
                    // 跳过没生效。该位置若已有同名图钉，这里一并删掉。
                    if (MapPinEnabled.Value && TakeOverSameName.Value)
                    {
                        var mm = Minimap.instance;
                        if (mm != null)
                            PortalMapPins.RemovePinsAt(mm, h.Tag, h.Pos, NearEpsilon.Value);
                    }
                    if (Verbose.Value)
                        Log.LogInfo($"「{h.Tag}」@ {h.Pos.x:0},{h.Pos.z:0} 处有多个传送门聚在一起 → 整片跳过（不标记）");
                    continue;
                }

                var active = FindActive(h.Id);
                // Only the first detection sets ExpireAt. Repeat detections refresh the tag, and
                // they reset the timer only when Rehighlight is on. Otherwise a gate stays dark
                // after ActiveSeconds until it leaves the radius and is detected again.
                if (active == null && !Spent.Contains(h.Id))
                {
                    active = new ActivePortal
                    {
                        Portal = h.Portal,
                        Tag = h.Tag,
                        Pos = h.Pos,
                        Distance = h.Distance,
                        ExpireAt = Time.time + ActiveSeconds.Value,
                        Id = h.Id,
                    };
                    Actives.Add(active);
                    // The color is parsed at creation time and passed to PortalHighlight with the
                    // portal's position.
                    PortalHighlight.Ensure(h.Id, h.Pos, ParseColor(BeamColorText.Value));
                    if (Verbose.Value)
                        Log.LogInfo($"探测到传送门「{h.Tag}」@ {h.Pos.x:0},{h.Pos.z:0}（{h.Distance:0.#} 米）");
                }
                else if (active != null)
                {
                    // 已高亮的门：只更新标签。**默认不重新计时** —— 否则站在自己门口一直
                    // 不离开就永远不熄灭（见 RehighlightOnRedetect 的说明）。
                    active.Tag = h.Tag;
                    // With Rehighlight on, each scan pushes expiry forward. For example, a 5 s
                    // interval and 10 s lifetime keep the portal lit for as long as it stays in
                    // range.
                    if (Rehighlight.Value) active.ExpireAt = Time.time + ActiveSeconds.Value;
                }

                List<Vector3> list;
                // Positions under one tag are merged when within NearEpsilon. With NearEpsilon 3,
                // nearEps2 is 9, so two "Home" portals 2 m apart record one position and 4 m apart
                // record two.
                if (!tagPositions.TryGetValue(h.Tag, out list))
                {
                    list = new List<Vector3>();
                    tagPositions[h.Tag] = list;
                }
                bool alreadyHave = false;
                for (int k = 0; k < list.Count; k++)
                    if ((list[k] - h.Pos).sqrMagnitude <= nearEps2) { alreadyHave = true; break; }
                if (!alreadyHave) list.Add(h.Pos);
            }

            if (Verbose.Value)
                Log.LogInfo($"扫描完成：登记 {snapshot.Count} 个传送门，范围内 {nearCount} 个，参与标记 {hits.Count} 个，" +
                            $"其中因「传送门群」跳过 {skippedByCluster} 个，命中标签 {tagPositions.Count} 种。");

            // ---- 顺手建地图图钉 ----
            if (MapPinEnabled.Value && tagPositions.Count > 0)
            {
                var mm = Minimap.instance;
                if (mm != null)
                {
                    // Sync gets a list copy of the dictionary's pairs rather than the dictionary
                    // itself.
                    var mapSnapshot = new List<KeyValuePair<string, List<Vector3>>>(tagPositions);
                    PortalMapPins.Sync(mm, mapSnapshot);
                }
            }
        }

        /// <summary>
        /// 「传送门群」整体跳过的判定。
        ///
        /// 把间距 ≤ ClusterRadius 的门通过并查集连成一大片（链式），
        /// 片内门数 ≥ ClusterSkipMin 就整片跳过：不高亮、不画箭头、不建地图图钉。
        /// </summary>
        private static bool[] ComputeClusterSkips(List<PortalHit> hits)
        {
            // The result runs parallel to hits: skip[i] says whether hits[i] belongs to a group
            // that is too large. All entries start false.
            int n = hits.Count;
            var skip = new bool[n];
            if (!SkipClusters.Value || n < 2) return skip;

            int skipMin = ClusterSkipMin.Value;
            float clusterR = ClusterRadius.Value;
            // 门槛小于 2、命中数不足门槛或半径无效时，不可能成群。
            if (skipMin < 2 || n < skipMin || clusterR <= 0f) return skip;

            // 并查集（路径压缩）
            var parent = new int[n];
            for (int i = 0; i < n; i++) parent[i] = i;
            float clusterR2 = clusterR * clusterR;
            for (int i = 0; i < n; i++)
                for (int j = i + 1; j < n; j++)
                {
                    // Every pair is checked (O(n²)). Links chain: with ClusterRadius 12, A–B at 10
                    // m and B–C at 10 m join A, B and C into one group even though A–C is 20 m.
                    if ((hits[i].Pos - hits[j].Pos).sqrMagnitude > clusterR2) continue;
                    int ri = FindRoot(parent, i), rj = FindRoot(parent, j);
                    // Joins two groups by pointing j's root at i's root; pairs already in the same
                    // group are left alone.
                    if (ri != rj) parent[rj] = ri;
                }

            // 统计每片的门数
            var count = new Dictionary<int, int>();
            for (int i = 0; i < n; i++)
            {
                int root = FindRoot(parent, i);
                int c;
                // Counts members per root. Roots are found again after all unions, so every member
                // of a group reports the same root.
                count[root] = count.TryGetValue(root, out c) ? c + 1 : 1;
            }

            // 群 = 片内门数 ≥ skipMin
            for (int i = 0; i < n; i++)
                if (count[FindRoot(parent, i)] >= skipMin) skip[i] = true;

            return skip;
        }

        private static int FindRoot(int[] parent, int i)
        {
            // Path halving: each step points a node to its grandparent, which shortens later
            // lookups without changing the root.
            while (parent[i] != i) { parent[i] = parent[parent[i]]; i = parent[i]; }
            return i;
        }

        /// <summary>推进已激活的传送门：已销毁或超时的清除，否则照常脉动。</summary>
        private void TickActives(float now)
        {
            for (int i = Actives.Count - 1; i >= 0; i--)
            {
                var a = Actives[i];
                // Unity's overloaded null check is true for a destroyed portal as well as a
                // missing one.
                bool gone = a.Portal == null || now > a.ExpireAt;
                if (gone)
                {
                    // Only expiry of a live portal marks it spent, and only with Rehighlight off,
                    // so Scan will not relight it until it leaves the hits.
                    if (a.Portal != null && !Rehighlight.Value) Spent.Add(a.Id);
                    PortalHighlight.Destroy(a.Id);
                    Actives.RemoveAt(i);
                    continue;
                }

                // 位置/距离刷新（门可能被挪动过）
                try
                {
                    // Follows a portal that has moved, and refreshes the distance that
                    // ScreenMarker shows.
                    a.Pos = a.Portal.transform.position;
                    var p = Player.m_localPlayer;
                    if (p != null) a.Distance = Vector3.Distance(p.transform.position, a.Pos);
                }
                catch
                {
                    // If reading the transform throws, the entry is dropped without being marked
                    // spent, so a later scan can light it again.
                    PortalHighlight.Destroy(a.Id);
                    Actives.RemoveAt(i);
                    continue;
                }

                // Called every frame with the current time; the visual effect itself lives in
                // PortalHighlight.
                PortalHighlight.Pulse(a.Id, a.Pos, now);
            }
        }

        private static void ClearActives()
        {
            // Clears highlights and Actives only; Spent is untouched, so portals that already
            // expired stay dark after re-enabling until they leave range.
            for (int i = 0; i < Actives.Count; i++) PortalHighlight.Destroy(Actives[i].Id);
            Actives.Clear();
        }

        /// <summary>
        /// Example: "1,0.5,0" gives alpha 1, and "2,0.5,0,0.3" clamps red to 1. Fewer than three
        /// parts or any parse failure returns the same amber as the default setting.
        /// </summary>
        internal static Color ParseColor(string text)
        {
            var fallback = new Color(0.95f, 0.62f, 0.10f, 0.75f);
            if (string.IsNullOrEmpty(text)) return fallback;
            try
            {
                var parts = text.Split(',');
                if (parts.Length < 3) return fallback;
                float r = float.Parse(parts[0].Trim(), CultureInfo.InvariantCulture);
                float g = float.Parse(parts[1].Trim(), CultureInfo.InvariantCulture);
                float b = float.Parse(parts[2].Trim(), CultureInfo.InvariantCulture);
                float a = parts.Length > 3 ? float.Parse(parts[3].Trim(), CultureInfo.InvariantCulture) : 1f;
                return new Color(Mathf.Clamp01(r), Mathf.Clamp01(g), Mathf.Clamp01(b), Mathf.Clamp01(a));
            }
            catch { return fallback; }
        }

        // ---------------------------------------------------------------- 屏幕绘制

        private void OnGUI()
        {
            // OnGUI runs several times per frame for different events; drawing only on Repaint
            // avoids repeating the work.
            if (!Enabled.Value || !MarkerEnabled.Value) return;
            if (Actives.Count == 0) return;
            if (Player.m_localPlayer == null) return;
            if (Event.current == null || Event.current.type != EventType.Repaint) return;

            // 数值越小越靠前：文字/箭头不能被其他面板盖住。
            int prevDepth = GUI.depth;
            // Set before drawing and restored in finally, so other GUI code keeps its own depth.
            GUI.depth = -1000;

            var transparent = ParseColor(BeamColorText.Value);
            // Only the alpha is overridden, so arrows and text keep the beam's hue but are drawn
            // fully opaque.
            transparent.a = 1f; // 保持箭头/文字不透明
            try
            {
                for (int i = 0; i < Actives.Count; i++)
                    ScreenMarker.DrawOne(Actives[i], MarkerMargin.Value, MarkerSize.Value, FontSize.Value,
                        ShowDistance.Value, transparent);
            }
            catch (Exception e)
            {
                Log.LogDebug("绘制屏幕箭头出错：" + e.Message);
            }
            finally
            {
                GUI.depth = prevDepth;
            }
        }

        private void OnDestroy()
        {
            // Clears tracked highlights, then any left in PortalHighlight, then removes this
            // plugin's patches.
            ClearActives();
            PortalHighlight.DestroyAll();
            if (_harmony != null) _harmony.UnpatchSelf();
        }
    }
}
