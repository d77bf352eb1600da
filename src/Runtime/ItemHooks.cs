/*
 * Two Harmony postfixes on CharacterItems change item timing, but only for the local player's
 * character and only while ModeUtil.ModeOn is true. The throw patch writes the charge time and the
 * pre-charge delay after every Update, so the game's own values never stay in effect. The spike
 * patch reads a private tick field through a cached field reference and raises it while a spike is
 * being placed.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using PeakMode.Core;
using UnityEngine;

namespace PeakMode.Runtime
{
    /// <summary>本地玩家的投掷蓄力时长和前摇按模式规则改写。</summary>
    [HarmonyPatch(typeof(CharacterItems), "Update")]
    internal static class ThrowChargeSpeedPatch
    {
        /// <summary>
        /// Holds the instance IDs of components already logged, so the info line appears once per
        /// component rather than every frame.
        /// </summary>
        private static readonly HashSet<int> Logged = new HashSet<int>();

        private static void Postfix(CharacterItems __instance)
        {
            if (__instance == null || !ModeUtil.ModeOn) return;
            Character c = __instance.GetComponent<Character>();
            if (c == null || !c.IsLocal) return;

            // The floors keep a zero or negative rule out of the game: charge time is at least
            // 0.02 s and the delay is at least 0.
            __instance.throwChargeTime = Mathf.Max(0.02f, ModeRules.ThrowChargeTime);
            __instance.delayBeforeThrowCharge = Mathf.Max(0f, ModeRules.ThrowChargeDelay);

            // 每个组件只记一次日志
            if (Logged.Add(__instance.GetInstanceID()))
                PeakModePlugin.Log?.LogInfo(
                    string.Format("[items] 投掷蓄力：{0:0.00}s，", ModeRules.ThrowChargeTime)
                    + string.Format("前摇 {0:0.00}s", ModeRules.ThrowChargeDelay));
        }
    }

    /// <summary>岩钉使用计时一开始就抬到模式设定的值，缩短安放时间。</summary>
    [HarmonyPatch(typeof(CharacterItems), "UpdateClimbingSpikeUse")]
    internal static class ClimbingSpikeInstantPatch
    {
        /// <summary>
        /// The field reference is built on first use and reused for every later call.
        /// </summary>
        private static AccessTools.FieldRef<CharacterItems, float> _tick;
        private static bool _fieldError;

        private static void Postfix(CharacterItems __instance)
        {
            if (__instance == null || !ModeUtil.ModeOn) return;
            Character c = __instance.GetComponent<Character>();
            if (c == null || !c.IsLocal) return;

            try
            {
                if (_tick == null)
                    _tick = AccessTools.FieldRefAccess<CharacterItems, float>("climbingSpikeTick");
                float tick = _tick(__instance);
                // A tick of zero means no spike is being placed, so only a running tick is raised,
                // and Max never lowers a tick that is already past the boost.
                if (tick > 0f)
                    _tick(__instance) = Mathf.Max(tick, ModeRules.ClimbingSpikeTickBoost);
            }
            catch (Exception e)
            {
                // Only the first failure is logged; later failures return silently.
                if (_fieldError) return;
                _fieldError = true;
                PeakModePlugin.Log?.LogWarning("[items] 岩钉加速字段不可用：" + e.GetType().Name);
            }
        }
    }
}
