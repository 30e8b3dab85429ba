/*
 * Runs a client-side plugin that periodically finds portals near the local player, highlights
 * newly detected ones for a set time, draws on-screen arrows to them and keeps map pins in step.
 * Awake binds the config entries, applies and self-checks the Harmony patch class, and logs the
 * effective settings. Update handles the toggle key, runs Scan once accumulated frame time reaches
 * ScanInterval, and then ticks the Actives list. OnGUI draws one marker per Actives entry during
 * repaint. State is shared through static collections: Actives and Spent are keyed by Unity
 * instance id, while PortalTracker is keyed by ZDOID.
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
    // ============================================================
    //  EasyPortal —— 传送门探测（纯客户端）：
    //
    //    1) 进入世界时由 Harmony 自动收集所有已加载的传送门（含它们的标签名）；
    //    2) 客户端定时扫描自己周围 R 米内【带标签】的传送门；
    //    3) 对「新进入探测范围」的门立刻 —— 高亮 10 秒：光柱 + 脉动点光 +
    //       屏幕边缘箭头标签；并在地图上按标签名自动建图钉（可选）；
    //    4) 超时后撤销高亮；门被销毁时立即撤销。
    //
    //  注意这只在【你自己的电脑】上生效（屏幕箭头是客户端 GUI），不需要
    //  开服务器、也不影响其他玩家。
    // ============================================================
    [BepInPlugin(Guid, PluginName, PluginVersion)]
    public class EasyPortalPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Serves as both the BepInEx plugin id and the Harmony instance id, so UnpatchSelf in
        /// OnDestroy removes only patches made under this id.
        /// </summary>
        public const string Guid = "easyportal.client.only";
        public const string PluginName = "EasyPortal";
        public const string PluginVersion = "1.0.4";

        /// <summary>
        /// Assigned from the plugin's Logger at the start of Awake. It is static so the static
        /// helpers can log, and it stays null until Awake has run.
        /// </summary>
        internal static ManualLogSource Log;

        internal static ConfigEntry<bool> Enabled;
        /// <summary>
        /// Scan compares squared distances against this value, so at 60 m the cutoff is 3600, and a
        /// portal 50 m away (2500) counts as in range.
        /// </summary>
        internal static ConfigEntry<float> Radius;                  // 探测半径（米）
        /// <summary>
        /// Update adds Time.deltaTime each frame and scans once the sum reaches this value, so the
        /// interval is measured in game time, not real time.
        /// </summary>
        internal static ConfigEntry<float> ScanInterval;            // 探测间隔（秒）
        internal static ConfigEntry<float> ActiveSeconds;           // 探测到之后高亮持续时间（秒）
        internal static ConfigEntry<bool> RequireTag;               // 只处理有名字的门
        /// <summary>
        /// Besides pushing expiry forward in Scan, this decides in TickActives whether an expired
        /// highlight's instance id goes into Spent, which blocks relighting.
        /// </summary>
        internal static ConfigEntry<bool> Rehighlight;              // 重新探测时是否续满高亮
        /// <summary>
        /// A shortcut whose MainKey is KeyCode.None is never checked in Update, so the default
        /// leaves the toggle disabled.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut> ToggleKey;    // 游戏内开关快捷键

        // —— 传送门群整体跳过
        // 同一个地方聚着多个传送门时（例如家里那片门），整片都不标记 ——
        // 不高亮、不画屏幕箭头、也不建地图图钉。
        // 判定用的是【探测到的传送门之间】的距离（链式聚类），不是门与人的距离。
        internal static ConfigEntry<bool> SkipClusters;
        /// <summary>
        /// Compared squared against distances between hits in ComputeClusterSkips. Links chain, so
        /// portals 15 m apart in a row all join one group at 20 m.
        /// </summary>
        internal static ConfigEntry<float> ClusterRadius;
        /// <summary>
        /// ComputeClusterSkips does no grouping when this is below 2 or when there are fewer hits
        /// than this, so nothing is skipped in those cases.
        /// </summary>
        internal static ConfigEntry<int> ClusterSkipMin;

        // —— 高亮方式（可独立开关）
        internal static ConfigEntry<bool> BeamEnabled;
        /// <summary>
        /// Read through ParseColor for both the highlight colour and the GUI tint. Text that cannot
        /// be parsed falls back to the same amber as the default.
        /// </summary>
        internal static ConfigEntry<string> BeamColorText;          // "R,G,B,A"
        internal static ConfigEntry<float> BeamHeight;
        internal static ConfigEntry<float> BeamWidth;
        internal static ConfigEntry<bool> LightEnabled;
        internal static ConfigEntry<float> LightRange;
        internal static ConfigEntry<float> LightIntensity;

        // —— 屏幕箭头
        internal static ConfigEntry<bool> MarkerEnabled;
        internal static ConfigEntry<int> MarkerMargin;              // 距屏幕边缘（像素）
        internal static ConfigEntry<int> MarkerSize;                // 箭头大小（像素）
        internal static ConfigEntry<int> FontSize;
        internal static ConfigEntry<bool> ShowDistance;
        // 标签文字的底衬样式："Outline"（描边，默认）/ "Box"（半透明色块）/ "None"（什么都不加）。
        internal static ConfigEntry<string> LabelBackground;
        // 只在 LabelBackground = "Box" 时生效（"R,G,B,A" 0-1 小数）
        internal static ConfigEntry<string> LabelBoxColor;

        // —— 地图图钉
        internal static ConfigEntry<bool> MapPinEnabled;
        internal static ConfigEntry<string> PinIconName;           // Fire/House/Hammer/Dot/Portal
        internal static ConfigEntry<bool> TakeOverSameName;        // 同名图钉允许在新位置重建时先删旧
        /// <summary>
        /// Serves two purposes: it merges positions of one tag inside Scan, and it is the radius
        /// passed to PortalMapPins.RemovePinsAt when pins are taken down.
        /// </summary>
        internal static ConfigEntry<float> NearEpsilon;            // 多近算「这里已经有图钉」（米）
        internal static ConfigEntry<bool> SavePin;                 // 图钉是否随地图存档保存
        // 「已标记过就不再重复检测」（默认开）：探测到并完成标记（高亮/图钉）之后，
        // 后续扫描直接跳过它 —— 不再高亮、不再画屏幕箭头、不再重复建图钉。
        internal static ConfigEntry<bool> SkipAlreadyPinned;

        internal static ConfigEntry<bool> Verbose;                  // 排查用

        /// <summary>
        /// Created in ApplyPatches. OnDestroy checks it for null before unpatching, in case Awake
        /// never reached that point.
        /// </summary>
        private Harmony _harmony;

        // —— 探测到的传送门（同一时刻只会有几个，用线性表即可）
        internal class ActivePortal
        {
            /// <summary>
            /// Relies on Unity's overloaded null check, so TickActives sees a destroyed portal as
            /// null even though the reference is still held.
            /// </summary>
            public TeleportWorld Portal;
            public string Tag;
            public Vector3 Pos;
            public float Distance;
            /// <summary>
            /// TickActives drops the entry only when Time.time is strictly greater than this value.
            /// </summary>
            public float ExpireAt;        // 高亮截止时间（Time.time）
            /// <summary>
            /// A Unity instance id, unique among live objects in the session. It keys
            /// PortalHighlight and Spent, unlike PortalTracker, which uses ZDOID.
            /// </summary>
            internal int Id;              // 用实例 id 关联光柱/点光
        }
        /// <summary>
        /// Searched linearly by FindActive. Alongside it, Spent holds instance ids whose highlight
        /// ran out while the portal was still a hit; Scan prunes Spent every round to the ids of
        /// current hits.
        /// </summary>
        private static readonly List<ActivePortal> Actives = new List<ActivePortal>();
        // 高亮已到时、人还在范围内的门（实例 id）：RehighlightOnRedetect 关时不再重新点亮，离开范围才忘掉
        private static readonly HashSet<int> Spent = new HashSet<int>();

        // 每轮扫描产出的命中记录（供「整体跳过」聚类判定使用）
        internal class PortalHit
        {
            public TeleportWorld Portal;
            public string Tag;
            public Vector3 Pos;
            public float Distance;
            /// <summary>
            /// Copied into ActivePortal.Id and matched against Spent. ZdoId is used only for
            /// PortalTracker and for the vanished check.
            /// </summary>
            public int Id;
            public ZDOID ZdoId;         // 【对象标识】—— 「同一个」判定的依据（见 PortalTracker）
        }

        // 传送门上的网络视图（反射到 ZNetView 实例字段 m_nview）
        // —— 用它取 ZDOID（对象标识）和判断「这个门还在不在」。
        private static readonly System.Reflection.FieldInfo _nviewField =
            AccessTools.Field(typeof(TeleportWorld), "m_nview");

        /// <summary>
        /// Accumulates frame time only while Enabled is true, so after a toggle-off the timer
        /// resumes from its old value.
        /// </summary>
        private float _scanTimer;

        /// <summary>
        /// Order matters here. Log is set first because every later step logs, and
        /// LogEffectiveSettings runs last because it reads the bound entries and the reflection
        /// result.
        /// </summary>
        private void Awake()
        {
            Log = Logger;

            // —— 配置区
            Enabled = Config.Bind("1 - Detection", "Enabled", true,
                "总开关。关掉后不再探测，已有的高亮会立刻清除（地图图钉不动）。");
            // The AcceptableValueRange gives BepInEx the allowed span of 5 to 200 m for the value
            // Scan reads.
            Radius = Config.Bind("1 - Detection", "Radius", 60f,
                new ConfigDescription("探测半径（米）。", new AcceptableValueRange<float>(5f, 200f)));
            ScanInterval = Config.Bind("1 - Detection", "ScanInterval", 5f,
                new ConfigDescription("探测间隔（秒）。", new AcceptableValueRange<float>(0.5f, 60f)));
            ActiveSeconds = Config.Bind("1 - Detection", "ActiveSeconds", 10f,
                new ConfigDescription("每次探测到之后，高亮与屏幕箭头持续多少秒。",
                    new AcceptableValueRange<float>(1f, 120f)));
            RequireTag = Config.Bind("1 - Detection", "RequireTag", true,
                "只处理「有标签（名字）」的传送门。\ntrue（默认）= 没起名字的门跳过，既不标记也不高亮。\nfalse = 没名字的门也处理，标签统一显示为 (untagged)。");
            Rehighlight = Config.Bind("1 - Detection", "RehighlightOnRedetect", false,
                "每次重新探测到时是否把高亮时间续满。\nfalse（默认）= 每个传送门只高亮一次（10 秒），一直站在自己家门口也不会一直亮着。\ntrue = 只要还在范围内，每 5 秒就续一次，等于一直亮着。");
            // KeyCode.None is the unbound state that Update tests before calling IsDown.
            ToggleKey = Config.Bind("1 - Detection", "ToggleKey", new KeyboardShortcut(KeyCode.None),
                "游戏里切换总开关的快捷键（默认未绑定）。\n写法如 F10 或 \"F9 + LeftControl\"。注意别和 OreFinder 的 F9 撞车。");
            SkipClusters = Config.Bind("1 - Detection", "SkipClusters", true,
                "「传送门群」整体跳过：同一个地方聚着多个传送门时（例如家里那一片门），整片都不标记。\n" +
                "true（默认）= 这类门群**不高亮、不画屏幕箭头、也不建地图图钉**，一片清静。\n" +
                "false = 按普通规则逐个处理（家里那堆门会各自亮起来 + 各自建图钉）。\n" +
                "判定「聚在一起」的距离与个数见下面两项。");
            ClusterRadius = Config.Bind("1 - Detection", "ClusterRadius", 20f,
                new ConfigDescription("判定「聚在一起」的间距（米）：**一个传送门周围这个距离内**有别的门，就算同一片。\n" +
                    "采用链式判定 —— 一排门只要彼此相邻，就会连成同一大片。\n" +
                    "默认 20 米（1.0.4 起；早期版本是 12 米）。调大 = 更容易判成门群、更不容易被标记。",
                    new AcceptableValueRange<float>(1f, 60f)));
            // The lower bound of 2 matches the early return in ComputeClusterSkips, since a single
            // portal can never form a group.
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
            // The AcceptableValueList restricts the setting to the three styles named in its
            // description.
            LabelBackground = Config.Bind("3 - Screen Marker", "LabelBackground", "Outline",
                new ConfigDescription(
                    "标签文字的底衬样式。\n" +
                    "  Outline（默认）= **不画背景块**，用一圈黑色描边保证可读性 —— 与 OreFinder 完全一致\n" +
                    "  Box            = 半透明色块（本模组 1.0.2 及之前的样式）\n" +
                    "  None           = 什么都不加（纯文字）\n" +
                    "⚠\uFE0F 早期版本的标签看起来「整块发黑」，是因为画完底块后没有恢复 GUI.color，\n" +
                    "   导致随后的文字被乘黑 —— 该 bug 已修，现在三种样式都不会出现发暗。",
                    new AcceptableValueList<string>("Outline", "Box", "None")));
            LabelBoxColor = Config.Bind("3 - Screen Marker", "LabelBoxColor", "0,0,0,0.55",
                "LabelBackground = Box 时的底块颜色，格式 R,G,B,A（0-1 小数）。\n默认半透明黑。想更清淡可试试 0,0,0,0.35。");

            MapPinEnabled = Config.Bind("4 - Map Pin", "Enabled", true,
                "在地图上按传送门标签名自动建图钉。");
            SkipAlreadyPinned = Config.Bind("4 - Map Pin", "SkipAlreadyPinned", true,
                "**已标记过就不再重复检测**（默认开）。\n" +
                "true（默认）= 一个传送门被标记过之后，后续扫描直接略过它：\n" +
                "              不再高亮、不再画屏幕箭头、不再重复建图钉。\n" +
                "false        = 回到旧行为：每轮扫描都照常处理（配合 RehighlightOnRedetect\n" +
                "              可以让范围内的门一直保持高亮）。\n" +
                "\n" +
                "识别「同一个门」用的是游戏的**网络对象 id（ZDOID）**，不是标签名 —— 所以：\n" +
                "  · 同一个门：id 不变 → 只标记一次\n" +
                "  · 门被拆掉重建 / 移到别处：新 id → 会被当作新门重新标记（符合「搬门要更新图标」）\n" +
                "\n" +
                "另外本项开启时，会自动检测**传送门是否已被拆除**：\n" +
                "  若玩家在它附近、却连续两轮都探测不到 → 判定被拆 → **自动删除地图上的图钉**。\n" +
                "（远处的门无法验证，所以只在玩家靠近时判定；玩家走远不会误删。）");
            // PortalMapPins.ResolvePinType maps this name to a pin type. LogEffectiveSettings
            // prints both the name and the resolved result.
            PinIconName = Config.Bind("4 - Map Pin", "PinIcon", "Portal",
                new ConfigDescription(
                    "图钉图标。可选：Fire / House / Hammer / Dot / Portal。\n" +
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
                new ConfigDescription("判断「这个位置已经有图钉了」的距离阈值（米）。\n落在该半径内即视为已标记、不再重复建。",
                    new AcceptableValueRange<float>(0.5f, 50f)));
            SavePin = Config.Bind("4 - Map Pin", "Save", true,
                "图钉是否随地图存档保存（与原版手工放的图钉一致）。\n关掉的话，重进游戏这些图钉就没了。");

            Verbose = Config.Bind("5 - Debug", "Verbose", false,
                "排查用：每次扫描/建图钉都打日志。");

            Log.LogInfo($"{PluginName} {PluginVersion} 开始挂载 Harmony 补丁……");
            ApplyPatches();
            VerifyPatches();
            LogEffectiveSettings();
        }

        /// <summary>
        /// 启动时打印一行「实际生效」的关键配置 —— 排查「图钉图标不对 / 总开关像没开」
        /// 这类问题时只看日志就能定位，不用来回翻配置文件。
        /// 永远打一次（与 Verbose 无关）：一行日志的成本可以忽略，而排查收益远大于它。
        /// </summary>
        private void LogEffectiveSettings()
        {
            // Logging failures are caught and reported only at debug level, so they cannot abort
            // Awake after the patches are applied.
            try
            {
                var resolved = PortalMapPins.ResolvePinType(PinIconName.Value);
                Log.LogInfo(string.Format(
                    "配置生效值：探测 {0} 米 / 每 {1:0.#} 秒 / 高亮 {2:0.#} 秒；地图图钉={3}（PinIcon=\"{4}\" → {5}）；物理聚簇跳过={6}（半径 {7:0.#} 米，≥{8} 个）；已标记不重复={9}；标签样式={10}",
                    Radius.Value, ScanInterval.Value, ActiveSeconds.Value,
                    MapPinEnabled.Value ? "开" : "关", PinIconName.Value, resolved,
                    SkipClusters.Value ? "开" : "关", ClusterRadius.Value, ClusterSkipMin.Value,
                    SkipAlreadyPinned.Value ? "开" : "关", LabelBackground.Value));
                // With the field missing, ZdoIdOf returns ZDOID.None for every portal, so nothing
                // is added to seenIds and tracking by id cannot work.
                if (SkipAlreadyPinned.Value && _nviewField == null)
                    Log.LogError("  !! 反射不到 TeleportWorld.m_nview —— 「已标记不重复」与「传送门被拆自动删图钉」都不会生效");
                if (LabelBackground.Value == "Box" &&
                    LabelBoxColor.Value.Length == 0)
                    Log.LogWarning("  !! LabelBoxColor 为空，底块会用默认色");
            }
            catch (Exception ex) { Log.LogDebug("打印生效配置失败：" + ex.Message); }
        }

        // —— 挂 Harmony 补丁：
        //    挂载失败绝不中断模组；再用 GetPatchInfo 自检一遍实际是否挂上。
        private void ApplyPatches()
        {
            // One Harmony instance is kept for the plugin's lifetime, so OnDestroy can remove
            // exactly what was applied here.
            _harmony = new Harmony(Guid);

            // The array has one entry, but each class is patched inside its own try, so a failure
            // in one would not stop the rest or the plugin.
            Type[] patchTypes = new Type[] { typeof(TeleportWorldAwakePatch) };
            int okCount = 0;

            for (int i = 0; i < patchTypes.Length; i++)
            {
                Type t = patchTypes[i];
                try
                {
                    // CreateClassProcessor reads the Harmony attributes on the class and applies
                    // them. Any exception lands in the catch below and is only logged.
                    _harmony.CreateClassProcessor(t).Patch();
                    Log.LogInfo("  已挂载补丁类：" + t.Name);
                    okCount++;
                }
                catch (Exception ex)
                {
                    Log.LogError("  挂载失败 " + t.Name + "：" + ex.Message);
                }
            }

            Log.LogInfo(string.Format("Harmony 补丁挂载完成：{0}/{1} 成功。",
                okCount, patchTypes.Length));
        }

        // 确认补丁目标是否真的挂上了。没挂上也不会让模组停摆
        // （扫描时名单为空会由 PortalRegistry 自己从游戏里扫描传送门），
        // 但要心里有数：探测走的是兜底路径。
        private void VerifyPatches()
        {
            // Independent of ApplyPatches' own count: it asks Harmony what is actually attached to
            // TeleportWorld.Awake, and the counts include patches from every Harmony instance.
            List<System.Reflection.MethodBase> targets = new List<System.Reflection.MethodBase>();
            var awake = AccessTools.Method(typeof(TeleportWorld), "Awake");
            if (awake == null)
                Log.LogError("  !! 找不到 TeleportWorld.Awake，传送门探测不会生效（游戏版本可能变了）");
            else
                targets.Add(awake);

            Log.LogInfo("---- 补丁挂载自检 ----");
            for (int i = 0; i < targets.Count; i++)
            {
                System.Reflection.MethodBase m = targets[i];
                // GetPatchInfo returns null for a method with no patches, which is why both counts
                // guard against null and fall back to 0.
                Patches info = Harmony.GetPatchInfo(m);
                int pre = (info != null && info.Prefixes != null) ? info.Prefixes.Count : 0;
                int post = (info != null && info.Postfixes != null) ? info.Postfixes.Count : 0;
                string status = (pre + post) > 0 ? "OK" : "!! 未挂上 !!";
                Log.LogInfo(string.Format("  {0}.{1}()  prefix={2} postfix={3}  {4}",
                    m.DeclaringType.Name, m.Name, pre, post, status));
            }
            Log.LogInfo("-----------------------");
        }

        /// <summary>
        /// Runs every frame. The toggle is handled before the Enabled check, so the key can switch
        /// detection back on while it is off.
        /// </summary>
        private void Update()
        {
            // —— 游戏内开关（快捷键）
            KeyboardShortcut key = ToggleKey.Value;
            // IsDown is true only on the frame the shortcut is pressed, so holding the keys flips
            // the state once.
            if (key.MainKey != KeyCode.None && key.IsDown())
            {
                // This flips the same entry that Scan, OnGUI and the disabled branch below read,
                // so all of them follow the change from this frame on.
                Enabled.Value = !Enabled.Value;
                Log.LogInfo("传送门探测已" + (Enabled.Value ? "开启" : "关闭") + "（配置已保存）");
            }

            // While off, only live highlights are cleared. Map pins, Spent and PortalTracker are
            // left untouched, and the scan timer stops advancing.
            if (!Enabled.Value)
            {
                if (Actives.Count > 0) ClearActives();
                return;
            }

            float now = Time.time;
            float dt = Time.deltaTime;

            // —— 探测（按配置的间隔）
            _scanTimer += dt;
            // Resetting to zero drops any overshoot. At 60 fps with a 5 s interval, a scan runs
            // roughly every 300 frames, and the first one runs about 5 s after enabling.
            if (_scanTimer >= ScanInterval.Value)
            {
                _scanTimer = 0f;
                // An exception loses only this round's scan. TickActives below still runs, so
                // existing highlights keep pulsing and expiring.
                try { Scan(); }
                catch (Exception ex) { Log.LogWarning("扫描出错（本轮跳过）：" + ex.Message); }
            }

            // —— 推进/撤销每个激活的传送门
            TickActives(now);
        }

        /// <summary>
        /// 取传送门的标签（玩家在上面写的名字）。空或取不到时返回 string.Empty。
        /// </summary>
        private static string SafeTag(TeleportWorld portal)
        {
            try
            {
                // Trim makes a whitespace-only label empty, so Scan treats it as untagged, the
                // same as a portal with no label.
                string t = portal.GetText();
                return string.IsNullOrEmpty(t) ? string.Empty : t.Trim();
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// 取传送门的【网络对象 id（ZDOID）】—— 识别「同一个门」的依据。
        /// （实现上反射 TeleportWorld 上 ZNetView 类型的实例字段 m_nview，
        ///  语义等价于 nview.GetZDO().m_uid；取不到（反射失败 / 对象已销毁 / nview 无效）
        ///  返回 ZDOID.None。）
        ///
        /// 用 id 而不是标签名来区分「同一个门」：
        ///   · 玩家可能给两个门起同一个名字，按名字会当成一个；
        ///   · 按 id 每个门都独立记账，所以「拆了重建 / 搬到别处」的新门会被当成
        ///     新门重新标记 —— 这恰恰是「传送门会被移动」时要的行为。
        /// </summary>
        private static ZDOID ZdoIdOf(TeleportWorld portal)
        {
            try
            {
                // Each missing link in the chain (no field, no ZNetView, no ZDO) yields ZDOID.None
                // rather than throwing, and Scan then leaves that portal out of seenIds.
                if (_nviewField == null) return ZDOID.None;
                ZNetView nv = _nviewField.GetValue(portal) as ZNetView;
                if (nv == null) return ZDOID.None;
                var zdo = nv.GetZDO();
                return zdo == null ? ZDOID.None : zdo.m_uid;
            }
            catch { return ZDOID.None; }
        }

        /// <summary>
        /// Returns null when no entry has this instance id. Scan uses that null to recognise a
        /// first detection.
        /// </summary>
        private static ActivePortal FindActive(int id)
        {
            for (int i = 0; i < Actives.Count; i++)
                if (Actives[i].Id == id) return Actives[i];
            return null;
        }

        /// <summary>
        /// 探测一次：列出所有已加载的传送门，找出范围内「带标签」的那些，
        /// 新出现的立刻高亮并（可选）建图钉。
        /// </summary>
        private void Scan()
        {
            // With no local player there is no centre, so the round does nothing, and highlights
            // still expire through TickActives.
            Player player = Player.m_localPlayer;
            if (player == null) return;

            Vector3 center = player.transform.position;
            float r = Radius.Value;
            float r2 = r * r;
            float eps = NearEpsilon.Value;
            float eps2 = eps * eps;

            // 先剔掉已被游戏销毁的，再取快照
            PortalRegistry.Prune();
            List<TeleportWorld> all = PortalRegistry.Snapshot();
            if (all.Count == 0)
            {
                // 没有任何门进过世界名单：退一步自己扫一遍
                PortalRegistry.TryFallbackScan();
                all = PortalRegistry.Snapshot();
            }

            // 本轮命中：标签 -> 位置（用于图钉）
            Dictionary<string, List<Vector3>> tagged = new Dictionary<string, List<Vector3>>();
            int inRange = 0;

            // 本轮所有「通过了过滤」的门（带标签）。
            // 先全部收集完，再判定「传送门群整体跳过」—— 链式聚类要用到【探测到的】
            // 全体门之间的距离，没法边扫边判（扫到 A 时后面的 B 还没进名单）。
            List<PortalHit> hits = new List<PortalHit>();
            // 本轮范围内「真正存在」的所有传送门的对象 id —— 用来判断：
            // 某个【已标记】的传送门只是「没执行扫描」，还是「真的被拆掉了」。
            // 这里要收的是范围内的**每一个**门（不只带标签的那些）：无标签的门玩家可能
            // 根本没标过，但它确实还在 —— 不记下来就会被误判为被拆除。
            HashSet<ZDOID> seenIds = new HashSet<ZDOID>();

            for (int i = 0; i < all.Count; i++)
            {
                TeleportWorld portal = all[i];
                if (portal == null) continue;
                Vector3 pos;
                try { pos = portal.transform.position; }
                catch { continue; }   // 连 transform 都取不到 = 对象正在销毁，直接略过

                float dist2 = (pos - center).sqrMagnitude;
                // This is a squared comparison, so no square root is needed for the many portals
                // that are out of range.
                if (dist2 > r2) continue;

                inRange++;

                // 对象标识：每个门唯一。取不到时退回 ZDOID.None（此时一切都按旧行为处理）
                ZDOID zid = ZdoIdOf(portal);
                // Every in-range portal with a usable id goes into seenIds, tagged or not, before
                // the tag filter below.
                if (!zid.IsNone()) seenIds.Add(zid);

                string tag = SafeTag(portal);
                if (string.IsNullOrEmpty(tag))
                {
                    if (RequireTag.Value) continue;        // 只处理有标签的
                    // Every untagged portal shares this one label, so for pins and the tagged
                    // dictionary they group like portals with the same tag.
                    tag = "(untagged)";
                }

                // The true distance, with its square root, is computed only for portals that pass
                // the tag filter.
                hits.Add(new PortalHit
                {
                    Portal = portal,
                    Tag = tag,
                    Pos = pos,
                    Distance = Vector3.Distance(center, pos),
                    Id = portal.GetInstanceID(),
                    ZdoId = zid,
                });
            }

            // Spent keeps only ids found in this round's hits. A portal that leaves range, or
            // loses its tag while RequireTag is on, is forgotten, so it can light up again when it
            // returns.
            Spent.RemoveWhere(id => !hits.Exists(x => x.Id == id));

            // —— 「已标记就不再重复检测」配套的检查：判断「已标记的门」是否已被拆掉。
            // 放在过滤【之前】做：此时范围内门的**全集**还在（未被群聚跳过等逻辑过滤掉），
            // 用这份全集判定才不会误删真门的记忆。
            //
            // 被判定为已拆除的门：删掉记忆 + 地图上它那个图钉；
            // 等新门立起来再按新建的逻辑出一个新图钉。
            // 具体判据由 PortalTracker.FindVanished 决定。
            int vanished = 0;
            // This runs before the tracked and cluster filters, so the seen set still covers every
            // in-range portal with an id. Which entries count as gone is up to
            // PortalTracker.FindVanished.
            if (SkipAlreadyPinned.Value)
            {
                List<KeyValuePair<ZDOID, PortalTracker.Entry>> gone =
                    PortalTracker.FindVanished(center, r, seenIds);
                for (int g = 0; g < gone.Count; g++)
                {
                    ZDOID id = gone[g].Key;
                    PortalTracker.Entry entry = gone[g].Value;
                    if (MapPinEnabled.Value)
                    {
                        Minimap mm = Minimap.instance;
                        if (mm != null) PortalMapPins.RemovePinsAt(mm, entry.Tag, entry.Pos, NearEpsilon.Value);
                    }
                    // Forgetting the ZDOID means a rebuilt portal, which gets a new id, is treated
                    // as unmarked and goes through the normal detection path.
                    PortalTracker.Forget(id);
                    vanished++;
                    Log.LogInfo(string.Format(
                        "传送门「{0}」@ {1:0},{2:0} 已不存在（连续 {3} 轮未探测到）→ 已删除地图标记",
                        entry.Tag, entry.Pos.x, entry.Pos.z, PortalTracker.ConfirmScans));
                }
            }

            // —— 「已标记过就不再重复检测」（默认开）
            //
            // 一个传送门被标记过之后（高亮 + 地图图钉都做过），后续扫描把它直接略过 ——
            // 不再高亮、不再画屏幕箭头、不再重复建图钉。
            //
            // ⚠ 这一条【必须放在群聚跳过之前】：已标记的门若参与聚类，
            // 会让**同一片里真正的新门**被当成「群聚」整片跳过。
            int skippedTracked = 0;
            if (SkipAlreadyPinned.Value)
            {
                // Walks backwards so RemoveAt does not shift the unvisited entries.
                for (int i = hits.Count - 1; i >= 0; i--)
                {
                    if (PortalTracker.IsTracked(hits[i].ZdoId))
                    {
                        hits.RemoveAt(i);
                        skippedTracked++;
                    }
                }
            }

            // —— 判定「传送门群」：聚在一起的门整体跳过（不高亮、不画屏幕箭头、不建图钉）
            // 这里的判据是它们**彼此之间**的距离，而不是它们离玩家多远。
            bool[] skip = ComputeClusterSkips(hits);

            int skipped = 0;
            for (int i = 0; i < hits.Count; i++)
            {
                PortalHit h = hits[i];

                if (skip[i])
                {
                    skipped++;
                    // 一旦判定为「群聚」就必须撤下已有的高亮/图钉：
                    // 即使本轮之前已经给它亮过灯、建过图钉，也要把它们一起取掉
                    //（否则刚生成好的那几个门会先亮起来，等算出「群聚」时才消失，很难看）。
                    ActivePortal existing = FindActive(h.Id);
                    if (existing != null)
                    {
                        PortalHighlight.Destroy(h.Id);
                        Actives.Remove(existing);
                    }
                    // Pins are removed only when TakeOverSameName is also on. With it off, a
                    // grouped portal's old pin stays, but no new one is added because skipped hits
                    // never enter tagged.
                    if (MapPinEnabled.Value && TakeOverSameName.Value)
                    {
                        Minimap mm = Minimap.instance;
                        if (mm != null) PortalMapPins.RemovePinsAt(mm, h.Tag, h.Pos, NearEpsilon.Value);
                    }
                    if (Verbose.Value)
                        Log.LogInfo(string.Format("「{0}」@ {1:0},{2:0} 处有多个传送门聚在一起 → 整片跳过（不标记）",
                            h.Tag, h.Pos.x, h.Pos.z));
                    continue;
                }

                ActivePortal ap = FindActive(h.Id);

                // A hit counts as new when it has no live highlight and its id is not in Spent. A
                // portal whose highlight lapsed while it stayed in range is therefore not relit
                // here.
                if (ap == null && !Spent.Contains(h.Id))
                {
                    // 新出现的（这就是「探测到」那一刻）：高亮
                    ap = new ActivePortal
                    {
                        Portal = h.Portal,
                        Tag = h.Tag,
                        Pos = h.Pos,
                        Distance = h.Distance,
                        ExpireAt = Time.time + ActiveSeconds.Value,
                        Id = h.Id,
                    };
                    // The entry must be added before PortalHighlight.Ensure so that TickActives
                    // and OnGUI pick it up on this same frame.
                    Actives.Add(ap);

                    // The colour text is parsed at each new detection, so an edited BeamColor
                    // applies to the next highlight without a restart.
                    Color c = ParseColor(BeamColorText.Value);
                    PortalHighlight.Ensure(h.Id, h.Pos, c);

                    // 「已标记过就不再重复检测」：记住这个门（ZDOID 为键）—— 后续扫描就会略过它。
                    // 下一个【新】对象 id 才会被当成新门重新标记（搬走 / 拆掉重建）。
                    if (SkipAlreadyPinned.Value) PortalTracker.Remember(h.ZdoId, h.Tag, h.Pos);

                    if (Verbose.Value)
                        Log.LogInfo($"探测到传送门「{h.Tag}」@ {h.Pos.x:0},{h.Pos.z:0}（{h.Distance:0.#} 米）");
                }
                else if (ap != null)
                {
                    // 还在范围内：标签可能发生变化，刷新一下；
                    // 是否续高亮随 RehighlightOnRedetect（默认 false = 每个门只标一次）
                    ap.Tag = h.Tag;
                    // Example: with ActiveSeconds at 10 and ScanInterval at 5, each scan moves
                    // expiry to now + 10, so the highlight never lapses while the portal stays in
                    // range.
                    if (Rehighlight.Value) ap.ExpireAt = Time.time + ActiveSeconds.Value;
                }

                // 记位置（同一标签下去重邻近点 —— 用的是 NearEpsilon，与建图钉判定同一个量度）
                List<Vector3> list;
                // This runs for both new and already-active hits, so pin positions are sent for
                // every hit that reaches this point, not only newly detected ones.
                if (!tagged.TryGetValue(h.Tag, out list))
                {
                    list = new List<Vector3>();
                    tagged[h.Tag] = list;
                }
                bool near = false;
                for (int k = 0; k < list.Count; k++)
                {
                    // Example: with NearEpsilon at 3 (squared to 9), two portals tagged Home 2 m
                    // apart (distance squared 4) give a single position.
                    if ((list[k] - h.Pos).sqrMagnitude <= eps2) { near = true; break; }
                }
                if (!near) list.Add(h.Pos);
            }

            if (Verbose.Value)
                Log.LogInfo(string.Format("扫描完成：登记 {0} 个传送门，范围内 {1} 个，参与标记 {2} 个" +
                    "（已标记过略过 {3} 个），其中因「传送门群」跳过 {4} 个，判拆并清理 {5} 个，命中标签 {6} 种；追踪表共 {7} 条。",
                    all.Count, inRange, hits.Count, skippedTracked, skipped, vanished, tagged.Count, PortalTracker.Count));

            // —— 建地图图钉
            if (MapPinEnabled.Value && tagged.Count > 0)
            {
                // Minimap.instance can be null, for example before the map exists. In that case
                // this round's pins are simply not synced.
                Minimap mm = Minimap.instance;
                if (mm != null)
                {
                    // All collected tags and positions are passed to PortalMapPins.Sync in a
                    // single call, as a list of pairs copied from the dictionary.
                    List<KeyValuePair<string, List<Vector3>>> pins =
                        new List<KeyValuePair<string, List<Vector3>>>(tagged);
                    PortalMapPins.Sync(mm, pins);
                }
            }
        }

        /// <summary>
        /// 「传送门群」判定：把本轮探测到的、彼此【靠得很近】的门并成同一片（并查集 / 链式聚类），
        /// 凡属于门数「≥ ClusterSkipMin」的那一片，整片设为跳过。
        ///
        /// 判定要点：
        ///   · 只看【本轮探测到的门】彼此的间距，不依赖「玩家周围有几扇门」；
        ///   · 采用链式（single-linkage）聚类：A-B-C 两两交叠但 A 远离 C 也算同一片 ——
        ///     正好对应「连着的一排门」这种形状；
        ///   · 一片里达到 ClusterSkipMin（默认 2）个门就整片跳过。
        /// 关掉 SkipClusters 可恢复旧行为（逐个标记与建图钉）。
        /// </summary>
        private static bool[] ComputeClusterSkips(List<PortalHit> hits)
        {
            // Returns an all-false array by default, so any early return means no hit is skipped.
            int n = hits.Count;
            bool[] skip = new bool[n];
            if (!SkipClusters.Value || n < 2) return skip;

            int skipMin = ClusterSkipMin.Value;
            float cr = ClusterRadius.Value;
            // A group cannot reach skipMin when there are fewer hits than that, so the union-find
            // pass is skipped entirely.
            if (skipMin < 2 || n < skipMin || cr <= 0f) return skip;

            // —— 并查集
            int[] parent = new int[n];
            for (int i = 0; i < n; i++) parent[i] = i;

            float cr2 = cr * cr;
            // Checks every pair once, which is n(n-1)/2 comparisons. That is fine because only a
            // few portals are in range at a time.
            for (int i = 0; i < n; i++)
            {
                for (int j = i + 1; j < n; j++)
                {
                    if ((hits[i].Pos - hits[j].Pos).sqrMagnitude <= cr2)
                    {
                        int ri = FindRoot(parent, i);
                        int rj = FindRoot(parent, j);
                        // Joins two groups by attaching one root under the other. Example: A at 0
                        // m, B at 15 m and C at 30 m with a 20 m radius join through B, even
                        // though A and C are 30 m apart.
                        if (ri != rj) parent[rj] = ri;
                    }
                }
            }

            // 统计每片的成员数（按并查集的「根」计）
            Dictionary<int, int> sizeByRoot = new Dictionary<int, int>();
            // Counts members per final root. In the A-B-C example the single root gets 3, which is
            // at least 2, so all three are skipped.
            for (int i = 0; i < n; i++)
            {
                int root = FindRoot(parent, i);
                int c;
                sizeByRoot[root] = sizeByRoot.TryGetValue(root, out c) ? c + 1 : 1;
            }

            for (int i = 0; i < n; i++)
                if (sizeByRoot[FindRoot(parent, i)] >= skipMin) skip[i] = true;

            return skip;
        }

        /// <summary>
        /// Follows parent links to the root while pointing each visited node at its grandparent, so
        /// later lookups take shorter paths.
        /// </summary>
        private static int FindRoot(int[] parent, int i)
        {
            while (parent[i] != i)
            {
                parent[i] = parent[parent[i]];   // 路径压缩
                i = parent[i];
            }
            return i;
        }

        /// <summary>推进/撤销每个激活的传送门；对光柱做脉动。</summary>
        private void TickActives(float now)
        {
            // Walks backwards because entries are removed from inside the loop.
            for (int i = Actives.Count - 1; i >= 0; i--)
            {
                ActivePortal ap = Actives[i];

                // 对象已销毁 or 时间到 → 撤销
                if (ap.Portal == null || now > ap.ExpireAt)
                {
                    // Only an entry whose portal still exists and whose time ran out goes into
                    // Spent. A destroyed portal's id is not recorded.
                    if (ap.Portal != null && !Rehighlight.Value) Spent.Add(ap.Id);
                    PortalHighlight.Destroy(ap.Id);
                    Actives.RemoveAt(i);
                    continue;
                }

                // 刷新位置/距离（玩家在动，箭头方向要跟着变）
                try
                {
                    // Position and distance are refreshed every frame so the screen arrow follows
                    // a moving player. Distance keeps its old value while there is no local
                    // player.
                    ap.Pos = ap.Portal.transform.position;
                    Player p = Player.m_localPlayer;
                    if (p != null) ap.Distance = Vector3.Distance(p.transform.position, ap.Pos);
                }
                catch
                {
                    // 对象访问出错（几乎当场被销毁）→ 回收
                    PortalHighlight.Destroy(ap.Id);
                    Actives.RemoveAt(i);
                    continue;
                }

                // 光柱脉动
                PortalHighlight.Pulse(ap.Id, ap.Pos, now);
            }
        }

        /// <summary>
        /// Clears highlights only. Spent, PortalTracker and map pins keep their contents.
        /// </summary>
        private static void ClearActives()
        {
            for (int i = 0; i < Actives.Count; i++)
                PortalHighlight.Destroy(Actives[i].Id);
            Actives.Clear();
        }

        // —— 颜色配置解析（R,G,B,A 小数）
        internal static Color ParseColor(string text)
        {
            // This fallback matches the default BeamColor value, so bad or empty text looks the
            // same as an untouched config.
            Color fallback = new Color(0.95f, 0.62f, 0.10f, 0.75f);
            if (string.IsNullOrEmpty(text)) return fallback;
            try
            {
                string[] parts = text.Split(',');
                // Two values such as "0.5,0.5" are not enough for a colour, so they give the
                // fallback.
                if (parts.Length < 3) return fallback;
                CultureInfo inv = CultureInfo.InvariantCulture;
                float r = float.Parse(parts[0].Trim(), inv);
                float g = float.Parse(parts[1].Trim(), inv);
                float b = float.Parse(parts[2].Trim(), inv);
                // Alpha is optional. With only three numbers the colour is fully opaque.
                float a = parts.Length > 3 ? float.Parse(parts[3].Trim(), inv) : 1f;
                // Each component is clamped to the 0 to 1 range, so "1.2,0.5,0" gives (1, 0.5, 0,
                // 1) rather than an error.
                return new Color(Mathf.Clamp01(r), Mathf.Clamp01(g), Mathf.Clamp01(b), Mathf.Clamp01(a));
            }
            catch { return fallback; }
        }

        /// <summary>
        /// 每帧（在 GUI 的 repaint 阶段）画屏幕箭头。
        /// </summary>
        private void OnGUI()
        {
            if (!Enabled.Value || !MarkerEnabled.Value) return;
            if (Actives.Count == 0) return;
            if (Player.m_localPlayer == null) return;
            // Drawing only on Repaint prevents the markers from being drawn again for each layout
            // or input event in the same frame.
            if (Event.current == null || Event.current.type != EventType.Repaint) return;

            // The previous depth is saved so the finally block can restore it even when drawing
            // throws.
            int savedDepth = GUI.depth;
            GUI.depth = -1000;

            Color tint = ParseColor(BeamColorText.Value);
            // Alpha is set to 1 only for the screen tint. The world highlight keeps the configured
            // alpha.
            tint.a = 1f;   // 箭头 / 文字不半透明，方便看清

            try
            {
                for (int i = 0; i < Actives.Count; i++)
                {
                    ScreenMarker.DrawOne(Actives[i],
                        MarkerMargin.Value,
                        MarkerSize.Value,
                        FontSize.Value,
                        ShowDistance.Value,
                        tint);
                }
            }
            catch (Exception ex)
            {
                Log.LogDebug("绘制屏幕箭头出错：" + ex.Message);
            }
            finally
            {
                GUI.depth = savedDepth;
            }
        }

        /// <summary>
        /// Clears the tracked highlights and then calls DestroyAll as a final sweep, before
        /// removing this plugin's patches.
        /// </summary>
        private void OnDestroy()
        {
            ClearActives();
            PortalHighlight.DestroyAll();
            // UnpatchSelf removes only patches owned by this Harmony id. It is skipped if
            // ApplyPatches never ran.
            if (_harmony != null) _harmony.UnpatchSelf();
        }
    }
}
