/*
 * Sets up a BepInEx plugin that redirects Dark Fog tinder launches and can force them. Awake binds
 * the hotkey, cooldown, verbose-log and panel-position settings, fills the orders and dump file
 * paths, loads the shared rule book from the orders file and applies every Harmony patch in the
 * assembly. Update then polls the panel and hotkeys each frame, reloading rules or writing a
 * galaxy dump on demand, while OnGUI draws the panel. Two patches hook DFTinderComponent: a
 * postfix on GenerateSortedStarIndices rewrites the target list through Director, and a prefix on
 * PrepareDispatchLogic first lets queued panel orders run and then tries a rule-driven forced
 * launch.
 */
using System;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace DarkFogDirector
{
    /// <summary>
    /// 黑雾巢穴指令插件 —— 服务于「黑雾总部巢穴扩展 (Dark Fog Expansion)」。
    ///
    /// 设计目标：
    ///   1. 允许制定星图 A 中某颗星（或某个巢穴）的巢穴向星图 B 中的任意一颗星发射火种附加器。
    ///   2. 允许按规则把已经攒齐的火种强制发往指令星。
    ///
    /// 实现方式：
    ///   • 发射目标：在 DFTinderComponent.GenerateSortedStarIndices() 完成后进行 Harmony 后置补丁，
    ///     把将要发射的星系队列改写到指令星。
    ///   • 强制起飞：在 DFTinderComponent.PrepareDispatchLogic() 用前缀补丁接管，
    ///     先执行排队指令，再按规则判定是否强制发射。
    ///
    /// 热键（可在 BepInEx/config/dsp.darkfog.director.cfg 的 [Hotkeys] 段中修改）：
    ///   • ReloadKey : 重新从指令文件载入指令集（热载入，无需重启游戏）。
    ///   • DumpKey   : 把当前星图中所有星系 / 巢穴的清单写入日志与文件，方便你编写指令。
    /// 默认绑定：F10 = 热载入，F9 = 导出清单，反斜杠 = 开关面板。
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public sealed class DarkFogDirectorPlugin : BaseUnityPlugin
    {
        // 身份信息
        public const string PluginGuid = "dsp.darkfog.director";
        public const string PluginName = "Dark Fog Expansion Director";
        public const string PluginVersion = "0.4.3";

        // 单例引用
        internal static DarkFogDirectorPlugin Instance;

        // 日志句柄。未赋值时为 null，日志辅助方法会对其做空检查。
        internal static ManualLogSource Log;

        // 配置项
        internal static ConfigEntry<KeyboardShortcut> ReloadKey;
        internal static ConfigEntry<KeyboardShortcut> DumpKey;
        /// <summary>
        /// Minimum tick gap between two forced launches from the same hive. The
        /// PrepareDispatchLogic prefix reads it on every call and falls back to 1800 while it is
        /// still unbound.
        /// </summary>
        internal static ConfigEntry<int> ForceCooldownTicks;
        /// <summary>
        /// Gates LogDebug, so ApplyTarget's per-tinder retarget messages only appear when this is
        /// true.
        /// </summary>
        internal static ConfigEntry<bool> Verbose;

        // 面板位置：-1 = 按屏幕实时取中；拖动标题栏后写入具体坐标并自动记忆
        internal static ConfigEntry<float> PanelX;
        internal static ConfigEntry<float> PanelY;

        // 指令文件物理路径（由 Awake 填充，使用 BepInEx 标准 Paths.ConfigPath）
        internal static string OrdersPath;
        /// <summary>
        /// Destination of the dump report; the whole file is overwritten on each dump.
        /// </summary>
        internal static string DumpPath;

        /// <summary>
        /// Kept so OnDestroy can remove exactly the patches registered under this plugin's id.
        /// </summary>
        private Harmony _harmony;

        private void Awake()
        {
            Instance = this;
            // Assigned before anything else in Awake so the static log helpers already work during
            // rule loading and patching.
            Log = Logger;

            // ------------------------------------------------------------
            // 热键
            // ------------------------------------------------------------
            ReloadKey = Config.Bind(
                "Hotkeys", "Reload",
                new KeyboardShortcut(KeyCode.F10),
                "重新载入指令文件。");
            DumpKey = Config.Bind(
                "Hotkeys", "Dump",
                new KeyboardShortcut(KeyCode.F9),
                "把当前星系/巢穴清单写入日志与文件，方便编写指令。");

            // ------------------------------------------------------------
            // 强制起飞的频控（单位：游戏 tick，60 tick ≈ 1 秒）
            // ------------------------------------------------------------
            ForceCooldownTicks = Config.Bind(
                "Behaviour", "ForceLaunchCooldownTicks", 1800,
                "同一巢穴两次「强制起飞」之间的最小间隔（游戏 tick，60 tick ≈ 1 秒）。");

            // ------------------------------------------------------------
            // 日志
            // ------------------------------------------------------------
            Verbose = Config.Bind(
                "Behaviour", "VerboseLog", false,
                "每次改写目标时输出详细日志。");

            PanelX = Config.Bind(
                "UI", "PanelX", -1f,
                "面板左上角的屏幕 X 坐标（-1 = 每次按屏幕居中）。拖动标题栏后自动记忆。");
            PanelY = Config.Bind(
                "UI", "PanelY", -1f,
                "面板左上角的屏幕 Y 坐标（-1 = 每次按屏幕居中）。拖动标题栏后自动记忆。");

            // 指令文件与清单文件
            OrdersPath = Path.Combine(Paths.ConfigPath, "DarkFogDirector.orders.txt");
            DumpPath = Path.Combine(Paths.ConfigPath, "DarkFogDirector.dump.txt");
            // Rules are loaded before the patches are applied, so the first patched call already
            // sees them; the reload hotkey calls the same Load again.
            Director.Rules.Load(OrdersPath);

            // 应用 Harmony 补丁
            _harmony = new Harmony(PluginGuid);
            // A patch failure is logged instead of thrown, so the plugin stays loaded with hotkeys
            // and panel even if some hooks are not in place.
            try
            {
                _harmony.PatchAll(typeof(DarkFogDirectorPlugin).Assembly);
                LogInfo($"Harmony 补丁已应用：{PluginName} {PluginVersion}");
            }
            catch (Exception ex)
            {
                LogError("Harmony 补丁失败：" + ex);
            }
        }

        private void OnDestroy()
        {
            // The panel position is saved before unpatching, so a dragged location survives
            // shutdown.
            DirectorPanel.SavePosition();
            if (_harmony != null)
            {
                // Errors from unpatching are swallowed because the plugin is being torn down at
                // this point.
                try { _harmony.UnpatchAll(_harmony.Id); }
                catch { /* 无副作用 */ }
            }
        }

        private void Update()
        {
            // 热键动作本身可能因存档结构 / 读档瞬间的状态而出异常，
            // 此处必须吞掉异常，绝不让 Update() 抛到游戏主循环。
            try
            {
                DirectorPanel.Tick();

                // The panel toggle is fixed to Backslash and is not read from the config file,
                // unlike reload and dump.
                if (Input.GetKeyDown(KeyCode.Backslash))
                    DirectorPanel.Toggle();

                if (ReloadKey.Value.IsDown())
                {
                    // Both patches read Director.Rules on each call, so reloaded rules apply from
                    // the next tinder event.
                    Director.Rules.Load(OrdersPath);
                    LogInfo("指令已重新载入。");
                }

                if (DumpKey.Value.IsDown())
                {
                    DumpNow();
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged here, not the stack trace, unlike the two patch
                // handlers.
                LogError("热键处理失败：" + ex.Message);
            }
        }

        private void OnGUI()
        {
            DirectorPanel.OnGUI();
        }

        // ------------------------------------------------------------
        // 清单导出：把当前可用的星系 / 巢穴 ID 打印到日志并写入文件
        // ------------------------------------------------------------
        private static void DumpNow()
        {
            string report;
            try
            {
                // GameMain.data may be null before a save is loaded; the null-conditional then
                // passes null and BuildDump writes a short no-star-map report.
                report = Director.BuildDump(GameMain.data?.spaceSector);
            }
            catch (Exception ex)
            {
                // A read failure still produces a report, so the log and the file record the error
                // text.
                report = $"读取现场失败：{ex.Message}";
            }

            LogInfo("\n" + report);

            try
            {
                // The report has already reached the log, so a failed file write only costs the
                // file copy and is logged as a warning.
                File.WriteAllText(DumpPath, report, Encoding.UTF8);
                LogInfo($"清单已写入：{DumpPath}");
            }
            catch (Exception ex)
            {
                LogWarn($"写出清单失败：{ex.Message}");
            }
        }

        /// <summary>
        /// Each helper checks Log, so calls made before Awake assigned it are dropped silently.
        /// </summary>
        internal static void LogInfo(string msg) { if (Log != null) Log.LogInfo(msg); }
        internal static void LogWarn(string msg) { if (Log != null) Log.LogWarning(msg); }
        internal static void LogError(string msg) { if (Log != null) Log.LogError(msg); }
        internal static void LogDebug(string msg)
        {
            // Debug messages are written at Info level, but only when Verbose is bound and
            // switched on.
            if (Log != null && Verbose != null && Verbose.Value) Log.LogInfo(msg);
        }
    }

    // ========================================================================
    // Harmony 补丁：定向发射
    // ------------------------------------------------------------------------
    // 原版 DFTinderComponent.GenerateSortedStarIndices() 会为火种生成目标清单。
    // 我们在其完成后读取当前巢穴 + 规则表，把目标队列改写到指令星。
    // ========================================================================
    [HarmonyPatch(typeof(DFTinderComponent), "GenerateSortedStarIndices")]
    internal static class Patch_GenerateSortedStarIndices
    {
        /// <summary>
        /// Runs after the game has filled the tinder's target arrays; __instance is passed by ref
        /// so Director edits that component directly.
        /// </summary>
        [HarmonyPostfix]
        internal static void Postfix(ref DFTinderComponent __instance, SpaceSector sector)
        {
            try
            {
                Director.OnStarIndicesGenerated(ref __instance, sector);
            }
            catch (Exception ex)
            {
                // The exception is logged with its stack and swallowed, leaving the game's own
                // targets in place for this call.
                DarkFogDirectorPlugin.LogError($"定向补丁异常（已忽略本次）：{ex}");
            }
        }
    }

    /// <summary>
    /// Harmony 补丁：强制起飞 + 执行排队指令。
    ///
    /// 两件事都发生在 DFTinderComponent.PrepareDispatchLogic()：
    ///   1. 排队指令 —— 面板下达但当时无法立即执行的指令由此处取出执行；
    ///   2. 强制起飞 —— 按规则判定并发射。
    /// </summary>
    [HarmonyPatch(typeof(DFTinderComponent), "PrepareDispatchLogic")]
    internal static class Patch_PrepareDispatchLogic
    {
        /// <summary>
        /// Returning false skips the game's PrepareDispatchLogic for this tinder; returning true
        /// lets it run.
        /// </summary>
        [HarmonyPrefix]
        internal static bool Prefix(ref DFTinderComponent __instance, EnemyDFHiveSystem hive)
        {
            try
            {
                // 1. 排队指令 —— 哪怕没有强制起飞规则也要消费。
                if (LaunchOrders.TryConsume(ref __instance, hive))
                    return false; // 已有火种沿既有流水线起飞。

                // Defaults to 1800 ticks, the same value Awake binds, in case the prefix runs
                // before the config entry exists.
                int cooldown = DarkFogDirectorPlugin.ForceCooldownTicks != null
                    ? DarkFogDirectorPlugin.ForceCooldownTicks.Value : 1800;

                // 2. 强制起飞
                return !Director.TryForceLaunch(ref __instance, hive, cooldown);
            }
            catch (Exception ex)
            {
                // 绝不让异常崩溃原版逻辑；出错则原版不受影响（继续执行原版流程）。
                DarkFogDirectorPlugin.LogError($"强制起飞补丁异常（已交还原版）：{ex}");
                return true;
            }
        }
    }
}
