/*
 * Loads the mode's tunable settings from a BepInEx ConfigFile into the static fields of ModeRules
 * and GrowthWeights. For a missing key, the default written is the field's current value or a
 * per-passive default. Bind is the single entry point and must run before gameplay code reads
 * those fields: it copies each value once, and later edits to the entries are not pushed back. For
 * many keys it also checks for specific stored numbers, swaps each for a replacement number,
 * writes that back to the entry and logs a warning; any other stored value is kept. The two
 * private tables are used only by the passive-weight pass at the end of Bind.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using PeakMode.Core;

namespace PeakMode.Runtime
{
    /// <summary>
    /// Has no instance state. Its only stored fields are the live SoloTestRole entry and the two
    /// lookup tables read during the weight pass.
    /// </summary>
    internal static class ModeConfig
    {
        /// <summary>
        /// Kept as the ConfigEntry itself rather than a copied value, so code reading
        /// SoloTestRole.Value sees the entry's current setting, while every other setting below is
        /// copied into ModeRules once. It stays null until Bind has run.
        /// </summary>
        internal static ConfigEntry<SoloRole> SoloTestRole;

        // 上一版代码的被动权重默认值：配置值恰好等于它、且它与当前默认值不同时，自动提升到当前默认值。
        private static readonly Dictionary<SurvivorPassive, float> SurvivorWeightPrev = new Dictionary<SurvivorPassive, float>
        {
            {SurvivorPassive.Leader, 0.55f},
            {SurvivorPassive.Stress, 0.7f},
            {SurvivorPassive.Elixir, 0.65f},
            {SurvivorPassive.Unity, 0.8f},
            {SurvivorPassive.Veteran, 0.8f},
            {SurvivorPassive.Flee, 0.6f},
            {SurvivorPassive.Companionship, 0.8f},
            {SurvivorPassive.Medic, 0.7f},
            {SurvivorPassive.Defiance, 0.7f},
            {SurvivorPassive.Loner, 0.9f},
            {SurvivorPassive.Lightfoot, 0.9f},
            {SurvivorPassive.LightLoad, 0.9f}
        };

        /// <summary>
        /// Plays the same role as SurvivorWeightPrev, but for hunter passives. A stored weight
        /// within 0.0001 of the number listed here is replaced by the current default, unless that
        /// number already matches the default. A passive missing from this table is only checked
        /// against the exact value 1.
        /// </summary>
        private static readonly Dictionary<HunterPassive, float> HunterWeightPrev = new Dictionary<HunterPassive, float>
        {
            {HunterPassive.Brutality, 0.45f},
            {HunterPassive.Silence, 0.7f},
            {HunterPassive.Wrath, 0.7f},
            {HunterPassive.Cripple, 0.65f},
            {HunterPassive.Chase, 0.85f},
            {HunterPassive.Pressure, 0.85f},
            {HunterPassive.HungryWolf, 0.6f},
            {HunterPassive.Veteran, 0.8f},
            {HunterPassive.Greed, 0.75f},
            {HunterPassive.Curse, 0.8f},
            {HunterPassive.Precision, 0.6f}
        };

        /// <summary>
        /// Binds every key in the "Rules" section first, then the "Weights" section. Order matters
        /// in two places. The upgrade-option rewrites form a chain, where one block's output is the
        /// next block's input. The drink rewrites run only after all three drink entries are bound.
        /// Each ModeRules field serves as the default for its own key, so the default written to a
        /// new file is whatever that field held when Bind was called.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            // The Survivor default is used only when the key is absent from the file; an existing
            // value is returned unchanged.
            SoloTestRole = config.Bind("Rules", "SoloTestRole", SoloRole.Survivor,
                "单人调试身份：Survivor=求生者，Hunter=猎人（单人房跳过投票，且不做胜负判定）");

            // Values are copied straight into ModeRules with no range checks, so whatever number
            // the file holds is used as is, here and for every plain binding below.
            ModeRules.TargetAscent = config.Bind("Rules", "TargetAscent", ModeRules.TargetAscent,
                "目标天阶内部值：0 = 天阶1，1 = 天阶2，-1 = 无天阶").Value;
            ModeRules.VoteSeconds = config.Bind("Rules", "VoteSeconds", ModeRules.VoteSeconds,
                "投票时长（秒）").Value;
            // v0.23：25→45 秒；仅在配置值正好是旧默认值时自动迁移
            var hsBind = config.Bind("Rules", "HeadStartSeconds", ModeRules.HeadStartSeconds,
                "开局猎人禁锢时长（秒）");
            // The rewrite pattern used throughout starts here. The entry is kept in a local so it
            // can be written back, its value is copied into the field, and if that value is
            // exactly the listed number, both the field and the entry are replaced.
            ModeRules.HeadStartSeconds = hsBind.Value;
            // Only an exact 25 is replaced; 24 or 26 stay as configured. Example: a stored 25
            // gives HeadStartSeconds 45 and the entry is set to 45, so the next Bind reads 45 and
            // skips this block.
            if (ModeRules.HeadStartSeconds == 25)
            {
                ModeRules.HeadStartSeconds = 45;
                hsBind.Value = 45;
                // Log may be null this early; the null-conditional call then skips only the
                // warning, and the rewrite above still takes effect.
                PeakModePlugin.Log?.LogWarning("[config] 猎人禁锢时长旧默认值 25 秒已迁移为 45 秒");
            }

            ModeRules.DartDrowsy = config.Bind("Rules", "DartDrowsy", ModeRules.DartDrowsy,
                "吹箭命中增加的困倦值").Value;
            // v0.23：3→6 秒、40%→50%；仅在配置值正好是旧默认值时自动迁移
            var dsSecBind = config.Bind("Rules", "DartHunterSlowSeconds", ModeRules.DartHunterSlowSeconds,
                "吹箭命中猎人时其减速时长（秒）");
            ModeRules.DartHunterSlowSeconds = dsSecBind.Value;
            // Float equality here is exact. Stored text "3" parses to 3f and matches, while 3.0001
            // does not and is kept.
            if (ModeRules.DartHunterSlowSeconds == 3f)
            {
                ModeRules.DartHunterSlowSeconds = 6f;
                dsSecBind.Value = 6f;
                PeakModePlugin.Log?.LogWarning("[config] 吹箭减速旧默认值 3 秒已提升为 6 秒");
            }
            var dsPctBind = config.Bind("Rules", "DartHunterSlowPercent", ModeRules.DartHunterSlowPercent,
                "吹箭命中猎人时其减速百分比");
            ModeRules.DartHunterSlowPercent = dsPctBind.Value;
            // Checked independently of the seconds value above, so a file holding 3 seconds and 45
            // percent gets only the seconds rewritten.
            if (ModeRules.DartHunterSlowPercent == 40f)
            {
                ModeRules.DartHunterSlowPercent = 50f;
                dsPctBind.Value = 50f;
                PeakModePlugin.Log?.LogWarning("[config] 吹箭减速旧默认值 40% 已提升为 50%");
            }

            // v0.23：120→100 秒；仅在配置值正好是旧默认值时自动迁移
            var dartCdBind = config.Bind("Rules", "DartCooldownSeconds", ModeRules.DartCooldownSeconds,
                "吹箭冷却（秒）");
            ModeRules.DartCooldownSeconds = dartCdBind.Value;
            // An exact 120 becomes 100; every other cooldown, including 0, is kept.
            if (ModeRules.DartCooldownSeconds == 120)
            {
                ModeRules.DartCooldownSeconds = 100;
                dartCdBind.Value = 100;
                PeakModePlugin.Log?.LogWarning("[config] 吹箭冷却旧默认值 120 秒已降低为 100 秒");
            }
            ModeRules.DartFriendlyHeal = config.Bind("Rules", "DartFriendlyHeal", ModeRules.DartFriendlyHeal,
                "吹箭命中队友清除的受伤值").Value;
            // v0.23：0.18→0.28 秒；仅在配置值正好是旧默认值时自动迁移
            var daggerDelayBind = config.Bind("Rules", "DaggerHitDelaySeconds", ModeRules.DaggerHitDelaySeconds,
                "匕首攻击动画到判定生效的延迟（秒）");
            ModeRules.DaggerHitDelaySeconds = daggerDelayBind.Value;
            // The text "0.18" in the file parses to the same float as the literal 0.18f, so the
            // exact comparison still matches it.
            if (ModeRules.DaggerHitDelaySeconds == 0.18f)
            {
                ModeRules.DaggerHitDelaySeconds = 0.28f;
                daggerDelayBind.Value = 0.28f;
                PeakModePlugin.Log?.LogWarning("[config] 匕首判定延迟旧默认值 0.18 秒已上调为 0.28 秒");
            }
            ModeRules.DaggerInjury = config.Bind("Rules", "DaggerInjury", ModeRules.DaggerInjury,
                "匕首命中增加的受伤值").Value;
            ModeRules.DaggerPetrify = config.Bind("Rules", "DaggerPetrify", ModeRules.DaggerPetrify,
                "匕首命中增加的石化值").Value;
            ModeRules.DaggerCooldownSeconds = config.Bind("Rules", "DaggerCooldownSeconds",
                ModeRules.DaggerCooldownSeconds, "匕首冷却（秒）").Value;
            ModeRules.DaggerRange = config.Bind("Rules", "DaggerRange", ModeRules.DaggerRange,
                "匕首判定距离（米）").Value;
            ModeRules.DaggerAngle = config.Bind("Rules", "DaggerAngle", ModeRules.DaggerAngle,
                "匕首判定半角（度）").Value;
            ModeRules.DaggerMissSlowSeconds = config.Bind("Rules", "DaggerMissSlowSeconds",
                ModeRules.DaggerMissSlowSeconds, "匕首未命中时猎人减速时长（秒）").Value;
            ModeRules.DaggerMissSlowPercent = config.Bind("Rules", "DaggerMissSlowPercent",
                ModeRules.DaggerMissSlowPercent, "匕首未命中时猎人减速百分比").Value;
            // v0.23：3.5→6 秒；命中减速跟吹箭一并调高，旧默认值自动迁移；百分比保持
            var deSlowSecBind = config.Bind("Rules", "DaggerSlowSeconds", ModeRules.DaggerSlowSeconds,
                "猎人命中后自身减速时长（秒）");
            ModeRules.DaggerSlowSeconds = deSlowSecBind.Value;
            // Only the duration is rewritten; DaggerSlowPercent just below is copied as
            // configured.
            if (ModeRules.DaggerSlowSeconds == 3.5f)
            {
                ModeRules.DaggerSlowSeconds = 6f;
                deSlowSecBind.Value = 6f;
                PeakModePlugin.Log?.LogWarning("[config] 匕首命中减速时长旧默认值 3.5 秒已迁移为 6 秒");
            }
            ModeRules.DaggerSlowPercent = config.Bind("Rules", "DaggerSlowPercent",
                ModeRules.DaggerSlowPercent, "猎人自身减速百分比").Value;
            ModeRules.DaggerClimbPenaltySeconds = config.Bind("Rules", "DaggerClimbPenaltySeconds",
                ModeRules.DaggerClimbPenaltySeconds, "攀爬额外消耗持续时长（秒）").Value;
            ModeRules.DaggerClimbPenaltyPercent = config.Bind("Rules", "DaggerClimbPenaltyPercent",
                ModeRules.DaggerClimbPenaltyPercent, "攀爬额外体力消耗百分比").Value;
            // v0.23：3→5 秒；仅在配置值正好是旧默认值 3 时自动迁移（其他百分比保持）
            var deHasteBind = config.Bind("Rules", "DaggerHitHasteSeconds", ModeRules.DaggerHitHasteSeconds,
                "求生者被匕首命中后移速加成时长（秒）");
            ModeRules.DaggerHitHasteSeconds = deHasteBind.Value;
            // An exact 3 becomes 5; DaggerHitHastePercent, bound next, has no rewrite.
            if (ModeRules.DaggerHitHasteSeconds == 3f)
            {
                ModeRules.DaggerHitHasteSeconds = 5f;
                deHasteBind.Value = 5f;
                PeakModePlugin.Log?.LogWarning("[config] 被匕首命中加速时长旧默认值 3 秒已提升为 5 秒");
            }
            ModeRules.DaggerHitHastePercent = config.Bind("Rules", "DaggerHitHastePercent",
                ModeRules.DaggerHitHastePercent, "求生者被匕首命中后移速加成百分比").Value;
            ModeRules.DaggerHitClimbDiscountSeconds = config.Bind("Rules", "DaggerHitClimbDiscountSeconds",
                ModeRules.DaggerHitClimbDiscountSeconds, "求生者被匕首命中后攀爬消耗减免时长（秒）").Value;
            ModeRules.DaggerHitClimbDiscountPercent = config.Bind("Rules", "DaggerHitClimbDiscountPercent",
                ModeRules.DaggerHitClimbDiscountPercent, "求生者被匕首命中后攀爬消耗减免百分比").Value;
            ModeRules.DaggerHitStamina = config.Bind("Rules", "DaggerHitStamina", ModeRules.DaggerHitStamina,
                "求生者被匕首命中后回复的体力").Value;
            ModeRules.ReviveCurse = config.Bind("Rules", "ReviveCurse", ModeRules.ReviveCurse,
                "篝火复活叠加的诅咒值").Value;
            ModeRules.CampfireTickSeconds = config.Bind("Rules", "CampfireTickSeconds",
                ModeRules.CampfireTickSeconds, "篝火清异常的间隔（秒）").Value;
            ModeRules.CampfireTickAmount = config.Bind("Rules", "CampfireTickAmount",
                ModeRules.CampfireTickAmount, "篝火每次清多少异常").Value;
            ModeRules.CampfireSafeRadius = config.Bind("Rules", "CampfireSafeRadius",
                ModeRules.CampfireSafeRadius, "篝火无敌半径（米）").Value;
            ModeRules.HunterTickSeconds = config.Bind("Rules", "HunterTickSeconds",
                ModeRules.HunterTickSeconds, "猎人负面状态清理间隔（秒）").Value;
            ModeRules.HunterTickAmount = config.Bind("Rules", "HunterTickAmount",
                ModeRules.HunterTickAmount, "猎人每次清理多少点负面状态").Value;
            ModeRules.HunterTickRequiresCampfire = config.Bind("Rules", "HunterTickRequiresCampfire",
                ModeRules.HunterTickRequiresCampfire, "猎人清理是否必须站在篝火旁").Value;
            ModeRules.HunterRevealIntervalSeconds = config.Bind("Rules", "HunterRevealIntervalSeconds",
                ModeRules.HunterRevealIntervalSeconds, "猎人雷达间隔（秒）").Value;
            ModeRules.HunterRevealDurationSeconds = config.Bind("Rules", "HunterRevealDurationSeconds",
                ModeRules.HunterRevealDurationSeconds, "猎人雷达显示时长（秒）").Value;
            ModeRules.ProximityWarningEnabled = config.Bind("Rules", "ProximityWarningEnabled",
                ModeRules.ProximityWarningEnabled, "求生者音效提示开关").Value;
            // v0.23：18→36 米；仅在配置值正好是旧默认值时才迁移
            ModeRules.ProximityWarningRadius = config.Bind("Rules", "ProximityWarningRadius",
                ModeRules.ProximityWarningRadius, "音效提示触发半径（米）").Value;
            // This setting was not kept in a local. The replacement is therefore written through a
            // second Bind on the same section and key, which hands back the entry already bound
            // above; its default and null description are not applied to that existing entry.
            if (ModeRules.ProximityWarningRadius == 18f)
            {
                ModeRules.ProximityWarningRadius = 36f;
                config.Bind("Rules", "ProximityWarningRadius", 36f, (ConfigDescription)null).Value = 36f;
                PeakModePlugin.Log?.LogWarning("[config] 音效提示半径旧默认值 18 米已迁移为 36 米");
            }
            // v0.23：音量 0.35→0.26、近/远端音调 1.5/0.85→1.25/0.8；仅在配置值正好是旧默认值且
            // 与新默认值不同时才迁移，能保留显式自定义值
            var volBind = config.Bind("Rules", "ProximityWarningVolume", ModeRules.ProximityWarningVolume,
                "音效提示最大音量（0~1）");
            ModeRules.ProximityWarningVolume = volBind.Value;
            // 0.35 becomes 0.26. Any other volume is kept, including one outside the 0 to 1 range
            // named in the description, since nothing clamps it.
            if (ModeRules.ProximityWarningVolume == 0.35f)
            {
                ModeRules.ProximityWarningVolume = 0.26f;
                volBind.Value = 0.26f;
                PeakModePlugin.Log?.LogWarning("[config] 音效提示音量旧默认值 0.35 已下调为 0.26");
            }
            var pitchFarBind = config.Bind("Rules", "ProximityPitchFar", ModeRules.ProximityPitchFar,
                "最远时的音调");
            ModeRules.ProximityPitchFar = pitchFarBind.Value;
            // An exact 0.85 becomes 0.8; this check and the near-pitch check below run
            // independently.
            if (ModeRules.ProximityPitchFar == 0.85f)
            {
                ModeRules.ProximityPitchFar = 0.8f;
                pitchFarBind.Value = 0.8f;
                PeakModePlugin.Log?.LogWarning("[config] 音效提示远端音调旧默认值 0.85 已下调为 0.8");
            }
            var pitchNearBind = config.Bind("Rules", "ProximityPitchNear", ModeRules.ProximityPitchNear,
                "最近时的音调");
            ModeRules.ProximityPitchNear = pitchNearBind.Value;
            // An exact 1.5 becomes 1.25; nothing requires the near pitch to stay above the far
            // pitch.
            if (ModeRules.ProximityPitchNear == 1.5f)
            {
                ModeRules.ProximityPitchNear = 1.25f;
                pitchNearBind.Value = 1.25f;
                PeakModePlugin.Log?.LogWarning("[config] 音效提示近端音调旧默认值 1.5 已下调为 1.25");
            }
            ModeRules.HunterWeightMultiplier = config.Bind("Rules", "HunterWeightMultiplier",
                ModeRules.HunterWeightMultiplier, "猎人负重倍率（0.5 = 减半）").Value;
            // v0.23：10/13→20 %；仅在配置值正好是旧默认值且与新默认值不同时迁移
            var hspeedBind = config.Bind("Rules", "HunterBaseSpeedPercent", ModeRules.HunterBaseSpeedPercent,
                "猎人基础移速加成（%）");
            ModeRules.HunterBaseSpeedPercent = hspeedBind.Value;
            // Two different stored values lead to the same result: both 10 and 13 become 20.
            if (ModeRules.HunterBaseSpeedPercent == 10f || ModeRules.HunterBaseSpeedPercent == 13f)
            {
                ModeRules.HunterBaseSpeedPercent = 20f;
                hspeedBind.Value = 20f;
                PeakModePlugin.Log?.LogWarning("[config] 猎人基础移速旧默认值 10/13% 已提升为 20%");
            }
            // 0.12.44：猎人基础攀爬体力减免已移除；旧配置自动归零
            var hclimbBind = config.Bind("Rules", "HunterClimbCostReductionPercent",
                ModeRules.HunterClimbCostReductionPercent, "已移除：猎人基础攀爬体力消耗减免（%）");
            // The field is set to 0 whatever the file holds, so after Bind it is always 0. The
            // entry is rewritten only when it holds something other than 0, so an already-zero
            // file gets no write and no warning.
            ModeRules.HunterClimbCostReductionPercent = 0f;
            if (hclimbBind.Value != 0f)
            {
                hclimbBind.Value = 0f;
                PeakModePlugin.Log?.LogWarning("[config] 猎人基础攀爬体力消耗减免已移除，配置归零");
            }
            ModeRules.HunterStaminaTickSeconds = config.Bind("Rules", "HunterStaminaTickSeconds",
                ModeRules.HunterStaminaTickSeconds, "猎人额外体力恢复间隔（秒）").Value;
            ModeRules.HunterStaminaTickAmount = config.Bind("Rules", "HunterStaminaTickAmount",
                ModeRules.HunterStaminaTickAmount, "猎人每次恢复的额外体力").Value;
            ModeRules.SurvivorStaminaRegenPercent = config.Bind("Rules", "SurvivorStaminaRegenPercent",
                ModeRules.SurvivorStaminaRegenPercent, "求生者体力自然回复速度加成（%）").Value;
            ModeRules.ChestSpeedMultiplier = config.Bind("Rules", "ChestSpeedMultiplier",
                ModeRules.ChestSpeedMultiplier, "求生者开箱速度倍率").Value;
            ModeRules.ChestStaminaReward = config.Bind("Rules", "ChestStaminaReward",
                ModeRules.ChestStaminaReward, "开箱后获得额外体力").Value;
            ModeRules.SuppressCursedSkull = config.Bind("Rules", "SuppressCursedSkull",
                ModeRules.SuppressCursedSkull, "阻止诅咒头骨刷新").Value;
            ModeRules.SuppressCheckpointFlag = config.Bind("Rules", "SuppressCheckpointFlag",
                ModeRules.SuppressCheckpointFlag, "阻止检查点旗标刷新").Value;
            ModeRules.SuppressScoutEffigy = config.Bind("Rules", "SuppressScoutEffigy",
                ModeRules.SuppressScoutEffigy, "阻止童军雕像道具（复活用）刷新").Value;
            ModeRules.SuppressSportsDrink = config.Bind("Rules", "SuppressSportsDrink",
                ModeRules.SuppressSportsDrink, "阻止运动饮料自然刷新").Value;
            ModeRules.SuppressRescueClaw = config.Bind("Rules", "SuppressRescueClaw",
                ModeRules.SuppressRescueClaw, "阻止救援抓钩自然刷新").Value;
            ModeRules.DrinkStamina = config.Bind("Rules", "DrinkStamina",
                ModeRules.DrinkStamina, "运动饮料回复的额外体力").Value;
            var drinkBind = config.Bind("Rules", "DrinkHastePercent",
                ModeRules.DrinkHastePercent, "运动饮料移速加成百分比");
            var drinkSecondsBind = config.Bind("Rules", "DrinkHasteSeconds",
                ModeRules.DrinkHasteSeconds, "运动饮料移速加成时长（秒）");
            // The drink percent and seconds are copied here but examined much later, after the
            // agility settings, together with the drink cooldown.
            ModeRules.DrinkHastePercent = drinkBind.Value;
            ModeRules.DrinkHasteSeconds = drinkSecondsBind.Value;
            ModeRules.DrinkHasteClimbPercent = config.Bind("Rules", "DrinkHasteClimbPercent",
                ModeRules.DrinkHasteClimbPercent, "运动饮料加速期间的额外攀爬速度加成百分比").Value;
            var drinkCdBind = config.Bind("Rules", "DrinkCooldownSeconds",
                ModeRules.DrinkCooldownSeconds, "运动饮料冷却（秒）");
            // The cooldown rewrite for this value also happens at the end, after the drink haste
            // check.
            ModeRules.DrinkCooldownSeconds = drinkCdBind.Value;
            ModeRules.ClawCooldownSeconds = config.Bind("Rules", "ClawCooldownSeconds",
                ModeRules.ClawCooldownSeconds, "救援抓钩冷却（秒）").Value;
            ModeRules.ClawFloatSeconds = config.Bind("Rules", "ClawFloatSeconds",
                ModeRules.ClawFloatSeconds, "救援抓钩使用后的浮空时长（秒）").Value;
            ModeRules.CampfireLightRadius = config.Bind("Rules", "CampfireLightRadius",
                ModeRules.CampfireLightRadius, "篝火点燃判定半径（米，已废弃：不再要求附近求生者过半）").Value;
            ModeRules.CampfireHunterFreezeSeconds = config.Bind("Rules", "CampfireHunterFreezeSeconds",
                ModeRules.CampfireHunterFreezeSeconds, "点燃篝火后猎人被传送到篝火并禁锢的时长（秒）").Value;
            ModeRules.HunterDeathEndsMatch = config.Bind("Rules", "HunterDeathEndsMatch",
                ModeRules.HunterDeathEndsMatch, "猎人死亡时直接判求生者胜（篝火不复活猎人；关闭后本局会僵在没有猎人的状态）").Value;
            ModeRules.ChoiceSeconds = config.Bind("Rules", "ChoiceSeconds",
                ModeRules.ChoiceSeconds, "求生者选择开局道具的时长（秒）").Value;
            // All eight upgrade entries are bound before any value is read, so the rewrites below
            // can write to any of them, including fields that their own condition does not test.
            var opt1Speed = config.Bind("Rules", "UpgradeOpt1Speed",
                ModeRules.UpgradeOpt1Speed, "属性强化①：移速加成（%）");
            var opt1Stam = config.Bind("Rules", "UpgradeOpt1StaminaRegen",
                ModeRules.UpgradeOpt1StaminaRegen, "属性强化①：体力回复速度加成（%）");
            var opt1ClimbS = config.Bind("Rules", "UpgradeOpt1ClimbSpeed",
                ModeRules.UpgradeOpt1ClimbSpeed, "属性强化①：攀爬速度加成（%，0.12.44 起归入②，正常为 0）");
            var opt1ClimbR = config.Bind("Rules", "UpgradeOpt1ClimbReduction",
                ModeRules.UpgradeOpt1ClimbReduction, "属性强化①：攀爬体力消耗减免（%，0.12.44 起归入②，正常为 0）");
            var opt2ClimbS = config.Bind("Rules", "UpgradeOpt2ClimbSpeed",
                ModeRules.UpgradeOpt2ClimbSpeed, "属性强化②：攀爬速度加成（%）");
            var opt2ClimbR = config.Bind("Rules", "UpgradeOpt2ClimbReduction",
                ModeRules.UpgradeOpt2ClimbReduction, "属性强化②：攀爬体力消耗减免（%）");
            var opt2Stam = config.Bind("Rules", "UpgradeOpt2StaminaRegen",
                ModeRules.UpgradeOpt2StaminaRegen, "属性强化②：体力回复速度加成（%，0.12.44 起归入①，正常为 0）");
            var opt2Speed = config.Bind("Rules", "UpgradeOpt2Speed",
                ModeRules.UpgradeOpt2Speed, "属性强化②：移速加成（%）");
            // Values are copied into ModeRules first; the four blocks below then read and rewrite
            // the ModeRules fields, not the entries, which is what lets one block's output feed
            // the next.
            ModeRules.UpgradeOpt1Speed = opt1Speed.Value;
            ModeRules.UpgradeOpt1StaminaRegen = opt1Stam.Value;
            ModeRules.UpgradeOpt1ClimbSpeed = opt1ClimbS.Value;
            ModeRules.UpgradeOpt1ClimbReduction = opt1ClimbR.Value;
            ModeRules.UpgradeOpt2ClimbSpeed = opt2ClimbS.Value;
            ModeRules.UpgradeOpt2ClimbReduction = opt2ClimbR.Value;
            ModeRules.UpgradeOpt2StaminaRegen = opt2Stam.Value;
            ModeRules.UpgradeOpt2Speed = opt2Speed.Value;
            // 属性强化旧默认值依次自动迁移
            if (ModeRules.UpgradeOpt1Speed == 12f && ModeRules.UpgradeOpt1ClimbReduction == 3f
                && ModeRules.UpgradeOpt1ClimbSpeed == 10f)
            {
                // v0.12.6：强化①旧默认 12/3/10 -> 8/0/10
                ModeRules.UpgradeOpt1Speed = 8f;
                // Option 1 rewrites are chained. Speed 12, climb reduction 3 and climb speed 10
                // first become 8, 0 and 10 here. That result then matches the later option 1 check
                // and ends at speed 7, climb speed 0, climb reduction 0 and stamina regen 9.
                ModeRules.UpgradeOpt1ClimbReduction = 0f;
                opt1Speed.Value = 8f;
                opt1ClimbR.Value = 0f;
                PeakModePlugin.Log?.LogWarning("[config] 属性强化①旧默认值 12/3/10 已更新为 8/0/10");
            }
            // Option 2 chain: stamina regen 12 with speed 4 becomes stamina 10, climb reduction 5
            // and speed 0. That then meets the later check and ends at stamina 0, climb reduction
            // 3 and climb speed 10.
            if (ModeRules.UpgradeOpt2StaminaRegen == 12f && ModeRules.UpgradeOpt2Speed == 4f)
            {
                // v0.12.6：强化②旧默认 12/0/0/4（体力/无减免/无速度/移速）-> 10/5/0/0
                ModeRules.UpgradeOpt2StaminaRegen = 10f;
                ModeRules.UpgradeOpt2ClimbReduction = 5f;
                ModeRules.UpgradeOpt2Speed = 0f;
                opt2Stam.Value = 10f;
                opt2ClimbR.Value = 5f;
                opt2Speed.Value = 0f;
                PeakModePlugin.Log?.LogWarning("[config] 属性强化②旧默认值 12/4 已更新为 10/0/5");
            }
            // Also fires for a file that held speed 8 and climb speed 10 directly. Its condition
            // ignores the stored stamina regen, which is overwritten with 9 whatever it was.
            if (ModeRules.UpgradeOpt1Speed == 8f && ModeRules.UpgradeOpt1ClimbSpeed == 10f)
            {
                // v0.23：强化①旧默认 8/0/10 -> 7/0/9；配置值正好是旧默认才迁移
                ModeRules.UpgradeOpt1Speed = 7f;
                ModeRules.UpgradeOpt1ClimbSpeed = 0f;
                ModeRules.UpgradeOpt1StaminaRegen = 9f;
                opt1Speed.Value = 7f;
                opt1ClimbS.Value = 0f;
                opt1Stam.Value = 9f;
                PeakModePlugin.Log?.LogWarning("[config] 属性强化①已改为 移速 +7% / 体力回复 +9%");
            }
            // Ignores the stored climb speed, which is set to 10 whatever it held, and leaves
            // option 2 speed untouched.
            if (ModeRules.UpgradeOpt2StaminaRegen == 10f && ModeRules.UpgradeOpt2ClimbReduction == 5f)
            {
                // v0.23：强化② 体力回复 10 / 攀爬消耗 -5 → 攀爬速度 +10 / 攀爬消耗 -3
                ModeRules.UpgradeOpt2StaminaRegen = 0f;
                ModeRules.UpgradeOpt2ClimbReduction = 3f;
                ModeRules.UpgradeOpt2ClimbSpeed = 10f;
                opt2Stam.Value = 0f;
                opt2ClimbR.Value = 3f;
                opt2ClimbS.Value = 10f;
                PeakModePlugin.Log?.LogWarning("[config] 属性强化②已改为 攀爬速度 +10% / 攀爬消耗 -3%");
            }
            // These three entries are copied but never rewritten here.
            ModeRules.UpgradeSpeedPercent = config.Bind("Rules", "UpgradeSpeedPercent",
                ModeRules.UpgradeSpeedPercent, "已废弃：0.12.6 固定移速加成，改用 UpgradeOpt1Speed / UpgradeOpt2Speed").Value;
            ModeRules.UpgradeClimbReductionPercent = config.Bind("Rules", "UpgradeClimbReductionPercent",
                ModeRules.UpgradeClimbReductionPercent, "已废弃：0.12.6 固定攀爬减免，改用 UpgradeOpt1ClimbReduction").Value;
            ModeRules.UpgradeStamina = config.Bind("Rules", "UpgradeStamina",
                ModeRules.UpgradeStamina, "已废弃：旧版额外体力").Value;
            ModeRules.UpgradeChooseSeconds = config.Bind("Rules", "UpgradeChooseSeconds",
                ModeRules.UpgradeChooseSeconds, "升级选项超时自动选择（秒）").Value;
            // 被动技能已接入成长系统：旧配置 EnablePassives=false 视为残留，自动迁移为 true 并警告。
            var passiveBind = config.Bind("Rules", "EnablePassives", ModeRules.EnablePassives,
                "是否启用求生者被动技能（升级三选一中的被动项；默认开启）");
            ModeRules.EnablePassives = passiveBind.Value;
            // Any stored false is turned into true, so after Bind EnablePassives is always true,
            // and the entry cannot switch passives off through this method.
            if (!ModeRules.EnablePassives)
            {
                ModeRules.EnablePassives = true;
                passiveBind.Value = true;
                PeakModePlugin.Log?.LogWarning("[config] 被动技能已接入成长系统，旧配置 EnablePassives=false 已自动开启");
            }
            ModeRules.HunterSkillChoiceSeconds = config.Bind("Rules", "HunterSkillChoiceSeconds",
                ModeRules.HunterSkillChoiceSeconds, "猎人选择技能的时长（秒）").Value;
            ModeRules.TeleportCooldownSeconds = config.Bind("Rules", "TeleportCooldownSeconds",
                ModeRules.TeleportCooldownSeconds, "传送冷却（秒）").Value;
            ModeRules.TeleportFloatSeconds = config.Bind("Rules", "TeleportFloatSeconds",
                ModeRules.TeleportFloatSeconds, "传送后的浮空时长（秒）").Value;
            ModeRules.TeleportSlowPercent = config.Bind("Rules", "TeleportSlowPercent",
                ModeRules.TeleportSlowPercent, "传送后的减速百分比").Value;
            // v0.23：隐身冷却 120→90、初始加成 50→100、灵巧冷却 40→30、突进 12/16/20→18、
            // 加速 1.5s→2.5s、加速百分比 120→60；仅在配置值正好是旧默认值且与新默认值不同时迁移
            var invisCdBind = config.Bind("Rules", "InvisCooldownSeconds",
                ModeRules.InvisCooldownSeconds, "隐身冷却（秒）");
            ModeRules.InvisCooldownSeconds = invisCdBind.Value;
            // An exact 120 becomes 90; InvisSpeedDecayPerSecond and InvisMaxSeconds below are
            // copied without checks.
            if (ModeRules.InvisCooldownSeconds == 120)
            {
                ModeRules.InvisCooldownSeconds = 90;
                invisCdBind.Value = 90;
                PeakModePlugin.Log?.LogWarning("[config] 隐身冷却旧默认值 120 秒已调整为 90 秒");
            }
            var invisStartBind = config.Bind("Rules", "InvisSpeedStartPercent",
                ModeRules.InvisSpeedStartPercent, "隐身初始移速加成百分比");
            ModeRules.InvisSpeedStartPercent = invisStartBind.Value;
            // An exact 50 becomes 100; a user value of 100 already matches and is left alone.
            if (ModeRules.InvisSpeedStartPercent == 50f)
            {
                ModeRules.InvisSpeedStartPercent = 100f;
                invisStartBind.Value = 100f;
                PeakModePlugin.Log?.LogWarning("[config] 隐身初始移速旧默认值 50% 已提升为 100%");
            }
            ModeRules.InvisSpeedDecayPerSecond = config.Bind("Rules", "InvisSpeedDecayPerSecond",
                ModeRules.InvisSpeedDecayPerSecond, "隐身影速每秒衰减百分点").Value;
            ModeRules.InvisMaxSeconds = config.Bind("Rules", "InvisMaxSeconds",
                ModeRules.InvisMaxSeconds, "隐身最长时长（秒）").Value;
            var agCdBind = config.Bind("Rules", "AgilityCooldownSeconds",
                ModeRules.AgilityCooldownSeconds, "灵巧冷却（秒）");
            ModeRules.AgilityCooldownSeconds = agCdBind.Value;
            // An exact 40 becomes 30; the dash distance and force below have no rewrite.
            if (ModeRules.AgilityCooldownSeconds == 40)
            {
                ModeRules.AgilityCooldownSeconds = 30;
                agCdBind.Value = 30;
                PeakModePlugin.Log?.LogWarning("[config] 灵巧冷却旧默认值 40 秒已调整为 30 秒");
            }
            ModeRules.AgilityDashDistance = config.Bind("Rules", "AgilityDashDistance",
                ModeRules.AgilityDashDistance, "灵巧突进距离（米）").Value;
            ModeRules.AgilityDashForce = config.Bind("Rules", "AgilityDashForce",
                ModeRules.AgilityDashForce, "灵巧突进冲量（反射 AddForce 回退用）").Value;
            var agSpeedBind = config.Bind("Rules", "AgilityDashSpeed",
                ModeRules.AgilityDashSpeed, "灵巧突进速度（米/秒）");
            ModeRules.AgilityDashSpeed = agSpeedBind.Value;
            // Three stored values map to 18: 12, 16 and 20. A stored 18 or any other speed is
            // kept.
            if (ModeRules.AgilityDashSpeed == 12f || ModeRules.AgilityDashSpeed == 16f
                || ModeRules.AgilityDashSpeed == 20f)
            {
                ModeRules.AgilityDashSpeed = 18f;
                agSpeedBind.Value = 18f;
                PeakModePlugin.Log?.LogWarning("[config] 灵巧突进速度旧默认值 12/16/20 已调整为 18");
            }
            var agHasteSecBind = config.Bind("Rules", "AgilityHasteSeconds",
                ModeRules.AgilityHasteSeconds, "灵巧后的加速时长（秒）");
            ModeRules.AgilityHasteSeconds = agHasteSecBind.Value;
            // 1.5 is exactly representable as a float, so the comparison matches a stored 1.5
            // without tolerance.
            if (ModeRules.AgilityHasteSeconds == 1.5f)
            {
                ModeRules.AgilityHasteSeconds = 2.5f;
                agHasteSecBind.Value = 2.5f;
                PeakModePlugin.Log?.LogWarning("[config] 灵巧加速时长旧默认值 1.5 秒已提升为 2.5 秒");
            }
            var agHastePctBind = config.Bind("Rules", "AgilityHastePercent",
                ModeRules.AgilityHastePercent, "灵巧后的加速百分比");
            ModeRules.AgilityHastePercent = agHastePctBind.Value;
            // An exact 120 becomes 60; this check does not depend on the haste duration above.
            if (ModeRules.AgilityHastePercent == 120f)
            {
                ModeRules.AgilityHastePercent = 60f;
                agHastePctBind.Value = 60f;
                PeakModePlugin.Log?.LogWarning("[config] 灵巧加速百分比旧默认值 120% 已调整为 60%");
            }
            // v0.23：运动饮料 12%/12 秒 -> 50%/6 秒；冷却 120 -> 100
            if (ModeRules.DrinkHastePercent == 12f && ModeRules.DrinkHasteSeconds == 12f)
            {
                // The pair branch needs both 12 percent and 12 seconds. A file with 12 percent and
                // any other duration goes to the else-if, fails it because 12 is neither 30 nor
                // 45, and keeps 12 percent.
                ModeRules.DrinkHastePercent = 50f;
                ModeRules.DrinkHasteSeconds = 6f;
                drinkBind.Value = 50f;
                drinkSecondsBind.Value = 6f;
                PeakModePlugin.Log?.LogWarning("[config] 运动饮料旧默认值 12% / 12 秒已迁移为 50% / 6 秒");
            }
            else if (ModeRules.DrinkHastePercent == 30f || ModeRules.DrinkHastePercent == 45f)
            {
                // v0.23：运动饮料移速 30/45 → 50，时长保持
                PeakModePlugin.Log?.LogWarning("[config] 运动饮料移速旧默认值 " + ModeRules.DrinkHastePercent.ToString("0") + "% 已提升为 50%");
                // The warning is built before this assignment so the message shows the stored
                // percent, not 50. The duration is left as configured on this branch.
                ModeRules.DrinkHastePercent = 50f;
                drinkBind.Value = 50f;
            }
            if (ModeRules.DrinkCooldownSeconds == 120)
            {
                // Example: a stored 120 becomes 100. A file that has already been through this
                // block holds 100 and is skipped on later loads.
                ModeRules.DrinkCooldownSeconds = 100;
                drinkCdBind.Value = 100;
                PeakModePlugin.Log?.LogWarning("[config] 运动饮料冷却旧默认值 120 秒已降低为 100 秒");
            }

            // v0.23：按强度重排被动权重。
            // 配置里的旧版默认值（1.0）或上一版默认值会自动更新为当前默认值，显式自定义值保留。
            var survivorWeightCount = 0;
            // Enum.GetValues walks every SurvivorPassive value. A new enum member therefore gets
            // its own key "SurvivorPassive_" plus its name, with its GrowthWeights default, on the
            // next Bind.
            foreach (SurvivorPassive p in Enum.GetValues(typeof(SurvivorPassive)))
            {
                float def = GrowthWeights.DefaultSurvivorWeight(p);
                var b = config.Bind("Weights", "SurvivorPassive_" + p, def,
                    "求生者被动「" + p + "」的随机权重（0 = 不参与抽取）");
                // First rule: an exact stored 1 is replaced by the default when the default is not
                // 1. When the default is 1, a stored 1 already equals it and nothing is counted.
                if (b.Value == 1f && def != 1f)
                {
                    b.Value = def;
                    survivorWeightCount++;
                }
                else if (SurvivorWeightPrev.TryGetValue(p, out float prevSurvivorWeight)
                    && Math.Abs(b.Value - prevSurvivorWeight) < 0.0001f
                    && Math.Abs(prevSurvivorWeight - def) >= 0.0001f)
                {
                    // Second rule, reached only when the first did not apply. The stored value
                    // must be within 0.0001 of the SurvivorWeightPrev entry, and that entry must
                    // differ from the default by at least 0.0001. Example: a stored 0.55 for
                    // Leader with a default of 0.5 becomes 0.5. If the default were also 0.55, the
                    // third test would fail and the value would stay.
                    b.Value = def;
                    survivorWeightCount++;
                }
                // Every passive is written into the dictionary, rewritten or not. A stored 0
                // passes both rules unchanged, and the description says that weight leaves the
                // passive out of the draw.
                GrowthWeights.SurvivorPassive[p] = b.Value;
            }
            // The hunter loop applies the same two rules, using HunterWeightPrev and its own
            // counter.
            var hunterWeightCount = 0;
            foreach (HunterPassive p in Enum.GetValues(typeof(HunterPassive)))
            {
                float def = GrowthWeights.DefaultHunterWeight(p);
                var b = config.Bind("Weights", "HunterPassive_" + p, def,
                    "猎人被动「" + p + "」的随机权重（0 = 不参与抽取）");
                if (b.Value == 1f && def != 1f)
                {
                    b.Value = def;
                    hunterWeightCount++;
                }
                else if (HunterWeightPrev.TryGetValue(p, out float prevHunterWeight)
                    && Math.Abs(b.Value - prevHunterWeight) < 0.0001f
                    && Math.Abs(prevHunterWeight - def) >= 0.0001f)
                {
                    b.Value = def;
                    hunterWeightCount++;
                }
                // As with survivors, each HunterPassive value ends up in the dictionary, keyed by
                // the enum value rather than the key string.
                GrowthWeights.HunterPassive[p] = b.Value;
            }
            // One warning covers both loops, and the count is the number of rewritten entries; for
            // example, three survivor and two hunter rewrites log 5.
            if (survivorWeightCount > 0 || hunterWeightCount > 0)
            {
                PeakModePlugin.Log?.LogWarning("[config] 已按强度重排 " + (survivorWeightCount + hunterWeightCount) + " 个旧被动权重");
            }

            // These six weights use literal defaults rather than current field values and have no
            // rewrite step, so whatever number the file holds goes into GrowthWeights unchanged.
            GrowthWeights.AttributeOption1 = config.Bind("Weights", "AttributeOption1",
                1f, "属性强化①（移速/攀爬/攀爬速度）的权重").Value;
            GrowthWeights.AttributeOption2 = config.Bind("Weights", "AttributeOption2",
                1f, "属性强化②（体力回复/移速）的权重").Value;
            GrowthWeights.ItemStrengthen = config.Bind("Weights", "ItemStrengthen",
                85f, "手持物强化：等级 +1 的权重").Value;
            // ItemStrengthen and ItemCharge default to 85 and 15; nothing here ties them together
            // or checks that they are positive.
            GrowthWeights.ItemCharge = config.Bind("Weights", "ItemCharge",
                15f, "手持物强化：改为蓄能制的权重").Value;
            GrowthWeights.SkillUpgrade = config.Bind("Weights", "SkillUpgrade",
                85f, "猎人技能强化：技能等级 +1 的权重").Value;
            // SkillUpgrade and SkillAdvance follow the same 85 and 15 defaults and are likewise
            // copied without any check.
            GrowthWeights.SkillAdvance = config.Bind("Weights", "SkillAdvance",
                15f, "猎人技能强化：技能进阶的权重").Value;
        }
    }
}
