/*
 * Attaches two Harmony postfixes to another mod's types, which it finds by name through
 * reflection. Awake binds the config and, unless the plugin is disabled, starts a coroutine that
 * keeps looking for the two types. Each patch method looks up a target method and a static field,
 * then caches the FieldInfo in a static. It then sets a patched or gave-up flag, which stops the
 * loop retrying that patch. The static postfixes work only through those cached fields: one adds
 * one to an int after each BuildGrid, and the other clears a name after each SetReferences.
 */
using System;
using System.Reflection;
using System.Collections;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace PlantEasilyFix
{
    /// <summary>
    /// PlantEasily 修复补丁（v1.1.0）：
    ///   1) 重叠种植 —— 网格重建后强制刷新幽灵坐标缓存；
    ///      每次 GhostGrid.BuildGrid 之后把 _gridVersion 再 +1，让幽灵坐标重新计算。
    ///   2) 自动补种 —— 不再统一补成你最近选中的那一种，而是【补成被收获的那种作物】。
    ///      做法：PlacementState.SetReferences 之后把 LastSelectedPlantName 置空。
    ///
    /// 兼容性：纯 Harmony Postfix，不改游戏资产。
    /// </summary>
    [BepInPlugin(Guid, "PlantEasily Fix", Version)]
    public class PlantEasilyFixPlugin : BaseUnityPlugin
    {
        // ===== 插件元信息 =====
        public const string Guid = "fennono.PlantEasilyFix";
        public const string Version = "1.1.0";

        /// <summary>
        /// Set first thing in Awake. The static postfixes log through it, and they are only
        /// attached after Awake has run.
        /// </summary>
        internal static ManualLogSource L;

        // ===== 配置 =====
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> VerboseLog;
        // “按收获的那种作物补种”开关：关掉则恢复 PlantEasily 原行为（收什么都补成你当前选中的）。
        internal static ConfigEntry<bool> SameCropReplant;

        // ===== 运行时状态 =====
        private Harmony _harmony;
        private bool _patchedGrid;
        private bool _patchedReplant;

        // 诊断（看门狗）
        private static int _fixCount;               // 网格版本号修正次数
        private static int _replantOverrideCount;   // 补种修正次数

        /// <summary>
        /// PatchReplant fills this before attaching SetReferencesPostfix, which reads and writes it
        /// with a null instance.
        /// </summary>
        private static FieldInfo _lastSelectedField;// PlacementState.LastSelectedPlantName 反射缓存

        void Awake()
        {
            L = Logger;

            Enabled = Config.Bind("General", "Enabled", true,
                "启用本修复补丁。关闭后重启游戏即等同于未安装。\nEnable this fix. Turn off and restart to disable entirely.");
            VerboseLog = Config.Bind("General", "VerboseLog", false,
                "每次修正网格版本号时输出一行日志（排查问题用；正常游玩建议保持关闭）。\nLog every grid-version bump (for troubleshooting; keep off for normal play).");
            SameCropReplant = Config.Bind("Replant", "SameCropReplant", true,
                "自动补种时，按【被收获的那种作物】补种，而不是统一补成你最近选中的那一种。\n" +
                "关掉 → 恢复 PlantEasily 原行为（收什么都补成你当前手持耕耘机选中的作物）。\n" +
                "改动本项无需重启游戏，下一次补种立即生效。\n" +
                "Replant each crop as the very crop you harvested, instead of always using the plant you last selected with the cultivator. Turn off to restore the original PlantEasily behaviour.");

            // Enabled is read only here, so a change takes effect after a restart. When it is off,
            // no Harmony instance is made and no polling starts.
            if (!Enabled.Value)
            {
                L.LogInfo("已在配置中禁用，补丁未挂载。");
                return;
            }

            _harmony = new Harmony(Guid);
            StartCoroutine(PatchWhenReady());
        }

        /// <summary>
        /// Stops early only when both patches are in place. If one patch gave up, the loop still
        /// runs all 120 passes, about two minutes at one second each, trying the other.
        /// </summary>
        private IEnumerator PatchWhenReady()
        {
            // 轮询到 PlantEasily 的类型出现再挂
            for (int attempt = 0; attempt < 120 && !(_patchedGrid && _patchedReplant); attempt++)
            {
                // The try/catch wraps only the lookups, because C# forbids yield return inside a
                // try block that has a catch clause.
                try
                {
                    if (!_patchedGrid && !_gridGaveUp)
                    {
                        Type gridType = AccessTools.TypeByName("Advize_PlantEasily.GhostGrid");
                        if (gridType != null) PatchGrid(gridType);
                    }
                    if (!_patchedReplant && !_replantGaveUp)
                    {
                        Type replantType = AccessTools.TypeByName("Advize_PlantEasily.PlacementState");
                        if (replantType != null) PatchReplant(replantType);
                    }
                }
                catch (Exception e)
                {
                    // A failed pass is logged and the loop moves on, so the next pass retries any
                    // patch whose flag is still false.
                    L.LogError("挂载补丁时异常：" + e);
                }
                // Realtime waiting keeps the polling pace even when the game's time scale is zero
                // or changed.
                yield return new WaitForSecondsRealtime(1f);
            }

            // This covers both cases, a type never found and a patch that gave up.
            if (!_patchedGrid || !_patchedReplant)
            {
                L.LogWarning($"补丁挂载结果：重叠种植={(_patchedGrid ? "已生效" : "未生效")}、按作物补种={(_patchedReplant ? "已生效" : "未生效")}。" +
                             "未挂上的通常是「没装 PlantEasily」这一正常情况（可忽略）；若已安装请检查 PlantEasily 是否加载失败或版本已变化。");
            }
        }

        // -----------------------------------------------------------------
        // 补丁 1：重叠种植
        // -----------------------------------------------------------------
        private bool _gridGaveUp;
        private bool _replantGaveUp;
        /// <summary>
        /// Static because BuildGridPostfix is static and reads it without any instance.
        /// </summary>
        private static FieldInfo _gridVersionField;   // _gridVersion，调用频繁，缓存

        private void PatchGrid(Type ghostGrid)
        {
            // 只挂 BuildGrid
            MethodInfo target = AccessTools.Method(ghostGrid, "BuildGrid");
            if (target == null)
            {
                // A missing member will not appear on a later pass, so this flag stops the loop
                // from trying again.
                _gridGaveUp = true;
                L.LogError("找不到 GhostGrid.BuildGrid —— 补丁 1 未挂上（PlantEasily 版本可能已变化）");
                return;
            }
            // Read and written with a null instance later, so this works only while the field is
            // static.
            _gridVersionField = AccessTools.Field(ghostGrid, "_gridVersion");
            if (_gridVersionField == null)
            {
                _gridGaveUp = true;
                L.LogError("找不到 GhostGrid._gridVersion —— 补丁 1 未挂上（PlantEasily 版本可能已变化）");
                return;
            }

            _harmony.Patch(target,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(PlantEasilyFixPlugin), nameof(BuildGridPostfix))));
            // Set only after Patch returns. If Patch throws, the flag stays false and the next
            // pass tries again.
            _patchedGrid = true;
            L.LogInfo("补丁 1/2 已生效：PlantEasily 网格重建后强制刷新幽灵坐标（修复重叠种植）。");
        }

        /// <summary>
        /// 补丁 1 核心：每次网格被成功重建后，把 GhostGrid._gridVersion 再 +1，
        /// 让幽灵坐标强制重算。
        /// </summary>
        internal static void BuildGridPostfix()
        {
            try
            {
                // Guards against the postfix running before PatchGrid has cached the field.
                if (_gridVersionField == null) return;
                // The cast needs an int field; any other type throws and lands in the catch.
                // Example: a version of 7 becomes 8.
                int gv = (int)_gridVersionField.GetValue(null);
                _gridVersionField.SetValue(null, gv + 1);
                // Used only to number the verbose log lines.
                _fixCount++;
                if (VerboseLog != null && VerboseLog.Value)
                    L.LogInfo($"[修复 {_fixCount}] BuildGrid → _gridVersion {gv} → {gv + 1}（幽灵坐标将强制重算）");
            }
            catch (Exception e)
            {
                // 吞掉异常，不影响游戏
                L.LogError("修正网格版本号失败（本次不影响游戏，重叠可能复现）：" + e.Message);
            }
        }

        // -----------------------------------------------------------------
        // 补丁 2：按收获的作物补种（取代“全补成最近选的那一种”）
        // -----------------------------------------------------------------
        private void PatchReplant(Type placementState)
        {
            MethodInfo target = AccessTools.Method(placementState, "SetReferences");
            if (target == null)
            {
                _replantGaveUp = true;
                L.LogError("找不到 PlacementState.SetReferences —— 补丁 2 未挂上（PlantEasily 版本可能已变化）");
                return;
            }
            _lastSelectedField = AccessTools.Field(placementState, "LastSelectedPlantName");
            if (_lastSelectedField == null)
            {
                _replantGaveUp = true;
                L.LogError("找不到 PlacementState.LastSelectedPlantName —— 补丁 2 未挂上（PlantEasily 版本可能已变化）");
                return;
            }

            _harmony.Patch(target,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(PlantEasilyFixPlugin), nameof(SetReferencesPostfix))));
            _patchedReplant = true;
            L.LogInfo("补丁 2/2 已生效：自动补种将按【被收获的那种作物】进行（原行为是统一补成最近选中的那一种）。");
        }

        /// <summary>
        /// 补丁 2 核心：SetReferences 之后把 PlacementState.LastSelectedPlantName 置空，
        /// 补种便不再沿用最近选中的作物，而按实际收获的作物进行。
        /// </summary>
        internal static void SetReferencesPostfix()
        {
            try
            {
                // Read on every call, so turning the option off leaves the name in place from the
                // next SetReferences on.
                if (SameCropReplant != null && !SameCropReplant.Value) return;
                if (_lastSelectedField == null) return;
                object last = _lastSelectedField.GetValue(null);
                // An already-null name is skipped, so the count and the log cover only real
                // clears.
                if (last == null) return;
                _lastSelectedField.SetValue(null, null);
                _replantOverrideCount++;
                // The first clear is always logged. Later clears are logged only when VerboseLog
                // is on.
                if (_replantOverrideCount == 1)
                    L.LogInfo($"首次拦截成功：LastSelectedPlantName「{last}」→ 置空，此后补种按实际收获的作物进行。");
                else if (VerboseLog != null && VerboseLog.Value)
                    L.LogInfo($"[补种修正 {_replantOverrideCount}] LastSelectedPlantName「{last}」→ 置空");
            }
            catch (Exception e)
            {
                // Only the message is logged, and the postfix returns normally, so the game
                // carries on with the name possibly left set.
                L.LogError("压制补种覆盖失败（本次补种可能仍沿用原行为）：" + e.Message);
            }
        }
    }
}
