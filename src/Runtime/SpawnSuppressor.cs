/*
 * Decides from ModeRules switches whether a spawned game object should be suppressed. It looks for
 * known components on the object or its children, lower-cased name keywords and item IDs from
 * RoleItems, checks the rules in a fixed order and lets the first match win. It also recognises
 * the blowgun and dagger by item ID, and logs each suppressed label only once.
 */
using System;
using System.Collections.Generic;
using PeakMode.Core;
using UnityEngine;

namespace PeakMode.Runtime
{
    /// <summary>
    /// 按模式规则判定需要阻止生成的物件（诅咒骷髅、检查点旗、侦察雕像、救援抓钩、运动饮料），
    /// 并识别角色武器。
    /// </summary>
    internal static class SpawnSuppressor
    {
        /// <summary>
        /// Labels already logged, so repeats of the same label stay silent.
        /// </summary>
        private static readonly HashSet<string> Logged = new HashSet<string>();

        // 组件存在性检查：对象自身或任一子物体带有目标组件时返回 true。
        private static bool Has<T>(GameObject go) where T : Component
        {
            return go != null && go.GetComponentInChildren<T>(true) != null;
        }

        private static bool NameHas(GameObject go, string keyword)
        {
            // The name is lower-cased before matching, so keywords must be written in lower case.
            return go != null && go.name != null && go.name.ToLowerInvariant().Contains(keyword);
        }

        internal static bool ShouldSuppress(GameObject go)
        {
            if (go == null) return false;

            // -- Cursed Skull --
            if (ModeRules.SuppressCursedSkull)
            {
                if (Has<CursedSkullVFX>(go) ||
                    NameHas(go, "cursedskull") ||
                    NameHas(go, "cursed_skull"))
                    return true;
            }

            // -- Checkpoint Flag --
            if (ModeRules.SuppressCheckpointFlag)
            {
                // 组件缺失时用名称兜底。
                if (Has<CheckpointConstructable>(go) || NameHas(go, "checkpoint"))
                    return true;
            }

            // -- Scout Effigy --
            if (ModeRules.SuppressScoutEffigy)
            {
                if (Has<ScoutEffigy>(go) || NameHas(go, "effigy"))
                    return true;
            }

            // -- 抓钩：名称 + itemID 双重判定。
            if (ModeRules.SuppressRescueClaw)
            {
                // Any name containing "rescue" matches, which already covers the longer keywords.
                if (NameHas(go, "rescueclaw") || NameHas(go, "rescue claw") ||
                    NameHas(go, "rescuehook") ||
                    NameHas(go, "rescue"))
                    return true;
                // The Item is looked up on the object first, then on any child including inactive
                // ones; an ID of 0 never matches.
                var item = go.GetComponent<Item>();
                if (item == null) item = go.GetComponentInChildren<Item>(true);
                if (item != null && item.itemID != 0 && item.itemID == RoleItems.ClawId) return true;
            }

            // -- 运动饮料：名称 + itemID 双重判定。
            if (ModeRules.SuppressSportsDrink)
            {
                if (NameHas(go, "sports drink") || NameHas(go, "sportsdrink") ||
                    NameHas(go, "sports_drink"))
                    return true;
                // Same lookup as for the claw, compared against DrinkId.
                var item = go.GetComponent<Item>();
                if (item == null) item = go.GetComponentInChildren<Item>(true);
                if (item != null && item.itemID != 0 && item.itemID == RoleItems.DrinkId) return true;
            }

            return false;
        }

        // 判定对象是否为角色武器（吹箭筒或匕首）。
        internal static bool IsRoleWeapon(GameObject go)
        {
            if (go == null) return false;
            var item = go.GetComponent<Item>();
            if (item == null) item = go.GetComponentInChildren<Item>(true);
            // Items without an ID never count as weapons, and a role ID that is still 0 matches
            // nothing.
            if (item == null || item.itemID == 0) return false;
            var blowgunId = RoleItems.BlowgunId;
            var daggerId = RoleItems.DaggerId;
            return (blowgunId != 0 && item.itemID == blowgunId) || (daggerId != 0 && item.itemID == daggerId);
        }

        internal static void LogSuppressed(string label)
        {
            // A null or empty label is logged as "unknown", so all unnamed suppressions share one
            // log line.
            if (string.IsNullOrEmpty(label)) label = "unknown";
            if (!Logged.Add(label)) return;
            PeakModePlugin.Log?.LogInfo($"[spawn] 已阻止：{label}");
        }
    }
}
