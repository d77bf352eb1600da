/*
 * Collects the mode's tunable values in one static class: three compile-time constants, one
 * read-only XP table and many mutable static fields grouped under headings. The fields are
 * process-wide, so a value changed at run time is seen at once by every reader.
 * ModeState.BeginSolo reads HunterSkillChoiceSeconds and ModeState.Evaluate reads
 * HunterDeathEndsMatch.
 */
namespace PeakMode.Core
{
    /// <summary>全部平衡数值。</summary>
    public static class ModeRules
    {
        /// <summary>
        /// const values are copied into each compiled caller, so changing PerPoint, MaxLevel or
        /// MaxPassives needs those callers rebuilt; the static fields below are read at run time
        /// instead.
        /// </summary>
        public const float PerPoint = 0.01f;
        public const int MaxLevel = 16;
        public const int MaxPassives = 6;

        /// <summary>
        /// Every field from here on is a plain static field that any code can reassign while
        /// running.
        /// </summary>
        public static int TargetAscent = 0;

        /// <summary>
        /// ModeState keeps its own double VoteSeconds and HeadStartSeconds, and its vote and
        /// head-start timers read those, so editing these two ints does not by itself change
        /// ModeState's timers.
        /// </summary>
        public static int VoteSeconds = 20;
        public static int HeadStartSeconds = 45;

        // 飞镖
        public static int DartDrowsy = 50;
        public static float DartHunterSlowSeconds = 6f;
        public static float DartHunterSlowPercent = 50f;
        public static int DartCooldownSeconds = 100;
        public static int DartFriendlyHeal = 50;

        // 匕首（献祭/怪笑）
        public static int DaggerInjury = 20;
        public static int DaggerPetrify = 35;
        public static int DaggerCooldownSeconds = 12;
        public static float DaggerRange = 2.8f;
        /// <summary>
        /// A full angle of 65 degrees leaves 32.5 degrees on each side of the facing direction.
        /// </summary>
        public static float DaggerAngle = 65f;   // 全角
        public static float DaggerMissSlowSeconds = 3f;
        public static float DaggerMissSlowPercent = 50f;
        public static float DaggerSlowSeconds = 6f;
        public static float DaggerSlowPercent = 80f;
        public static float DaggerClimbPenaltySeconds = 5f;
        public static float DaggerClimbPenaltyPercent = 50f;
        public static float DaggerHitHasteSeconds = 5f;
        public static float DaggerHitHastePercent = 50f;
        public static float DaggerHitClimbDiscountSeconds = 4f; // 命中额外攀爬优惠(猎人)
        public static float DaggerHitClimbDiscountPercent = 50f;
        public static int DaggerHitStamina = 40;

        // 复活 / 篝火
        public static int ReviveCurse = 5;       // 被猎人击杀后获得的诅咒层数（篝火复活要求对齐）
        public static int CampfireTickSeconds = 10;
        public static int CampfireTickAmount = 5;
        public static float CampfireSafeRadius = 10f;
        public static int HunterTickSeconds = 10;
        public static int HunterTickAmount = 5;
        public static bool HunterTickRequiresCampfire = false; // false=持续掉体，篝火范围内仍掉体/体力
        // 猎人耐力持续流失（每30秒-30）：体力归零原版即自动变人，且可持久化
        public static int HunterStaminaTickSeconds = 30;
        public static int HunterStaminaTickAmount = 30;

        // 猎人可见性：每隔X秒全体幸存者短暂高亮显示
        public static float HunterRevealIntervalSeconds = 10f;
        public static float HunterRevealDurationSeconds = 3f;
        // 接近提示：仅猎人攻击/使用污染类范围道具时生效
        public static bool ProximityWarningEnabled = true;
        public static float ProximityWarningRadius = 36f;
        public static float ProximityWarningVolume = 0.26f;
        public static float ProximityPitchFar = 0.8f;
        public static float ProximityPitchNear = 1.25f;

        // ---------------------------------------------------------------
        // 主题模式（旧词条系统 weight/climb/stamina 主题模式，默认关闭=原版速度）
        // ---------------------------------------------------------------
        public static float HunterWeightMultiplier = 0.5f;

        // 猎人常驻速度（原版默认20%）
        public static float HunterBaseSpeedPercent = 20f; // "HunterSpeed20",原版默认20%
        public static float HunterClimbCostReductionPercent = 0f;

        // 旧补给道具数值
        public static int DrinkStamina = 60;
        public static float DrinkHastePercent = 50f;
        public static float DrinkHasteSeconds = 6f;
        public static float DrinkHasteClimbPercent = 40f;
        public static int DrinkCooldownSeconds = 100;
        public static float SurvivorStaminaRegenPercent = 12f;
        public static int ClawCooldownSeconds = 120;
        public static float ClawFloatSeconds = 3f;

        // 新枪械
        public static float ClawBaseRangeLow = 48f;
        public static float ClawBaseRangeHigh = 36f;
        public static int ItemChargeMax = 2;

        // 新补给
        public static float ItemDartCooldownPerLevel = 5f;
        public static float ItemDartSlowPerLevel = 0.8f;
        public static float ItemDrinkCooldownPerLevel = 4f;
        public static float ItemDrinkHastePerLevel = 1.2f;
        public static float ItemClawCooldownPerLevel = 4f;
        public static float ItemClawRangePerLevel = 2f;

        public static int DartImproveCooldownReduction = 30;
        public static int ClawImproveCooldownReduction = 15;

        // ---------------------------------------------------------------
        // 升级（原版等级 → 行动力/耐力）
        //   XP 表：每升一级需要多少 XP
        // ---------------------------------------------------------------
        public static readonly int[] XpPerLevel = { 150, 180, 210, 240, 270, 300, 330, 360, 390, 420, 450, 480, 510, 540, 570 };

        // XP 来源
        public static int XpSurvivorAlivePerSecond = 1;
        public static int XpSurvivorNearHunterPerSecond = 2;
        public static int XpSurvivorChest = 50;
        public static int XpHunterAlivePerSecond = 1;
        public static int XpHunterNearSurvivorPerSecond = 1;
        public static int XpHunterChest = 20;
        public static int XpHunterHit = 40;
        public static int XpHunterKill = 100;
        public static float XpNearRadius = 36f;

        public static float WeightDisplayScale = 2.5f;

        // 升级项数值
        public static float UpgradeOpt1Speed = 7f;
        public static float UpgradeOpt1StaminaRegen = 9f;
        public static float UpgradeOpt1ClimbSpeed = 0f;
        public static float UpgradeOpt1ClimbReduction = 0f;
        public static float UpgradeOpt2ClimbSpeed = 10f;
        public static float UpgradeOpt2ClimbReduction = 3f;
        public static float UpgradeOpt2StaminaRegen = 0f;   // 已跳过
        public static float UpgradeOpt2Speed = 0f;
        public static float UpgradeSpeedPercent = 16f;
        public static float UpgradeClimbReductionPercent = 16f;
        public static int UpgradeStamina = 10;
        public static float UpgradeChooseSeconds = 8f;    // 选择窗口：到时自动选默认项

        // ---------------------------------------------------------------
        // 被动
        // ---------------------------------------------------------------
        public static bool EnablePassives = true;
        public static float PassiveRadius = 36f;
        /// <summary>
        /// Fields declared together on one line share that line's type but are still assigned
        /// separately.
        /// </summary>
        public static float AlertMove = 8f, AlertClimb = 12f;
        public static float LonerMove = 15f, LonerClimb = 18f;
        public static int RegenIntervalSeconds = 13, RegenAmount = 3;
        public static float LeaderMove = 12f, LeaderStaminaReduction = 15f;
        public static int TreasureStamina = 10;
        public static float TreasureHaste = 10f, TreasureSeconds = 20f;
        public static int TreasureChestXpBonus = 30;
        public static float StressMove = 30f, StressClimb = 30f, StressSeconds = 7f;
        public static int StressCooldownSeconds = 45;
        public static int ElixirIntervalSeconds = 8, ElixirAmount = 3;
        public static float ElixirRadius = 12f;
        public static float LightfootFallMultiplier = 0.5f, LightfootFallThreshold = 2.5f;
        public static float EagleEyeRadius = 24f;
        public static float EagleEyeIntervalSeconds = 10f;
        public static float EagleEyeDurationSeconds = 3f;
        public static float LightLoadWeightThreshold = 4f, LightLoadMove = 15f, LightLoadClimb = 15f;
        public static float UnityHaste = 15f, UnitySeconds = 20f;
        public static int UnityCooldownSeconds = 60;
        public static float UnityReachBonus = 2f;
        public static float VeteranXpMultiplier = 1.4f;
        public static float FleePoison = 60f, FleeFloatSeconds = 2f;
        public static float CompanionshipMove = 4f, CompanionshipClimb = 6f;
        public static float CompanionshipRadius = 24f;
        public static float MedicBandageUseTimeMultiplier = 0.4f;
        public static float MedicBandageHealMultiplier = 2f;
        public static float FlinchHastePercent = 20f, FlinchClimbPercent = 20f;
        public static float FlinchSeconds = 20f, FlinchCooldownSeconds = 60f;
        public static float HairTriggerHastePercent = 10f, HairTriggerSeconds = 30f;
        public static float DefianceRadius = 36f;
        public static float DefianceStaminaCostPenalty = 8f, DefianceStaminaRegenPenalty = 20f;
        public static float GreedMove = 6f, GreedClimb = 10f, GreedRadius = 24f;
        public static float CurseOnHit = 10f;
        public static float PrecisionMarkSeconds = 120f;
        public static float PrecisionInjury = 20f, PrecisionPetrify = 5f;

        // 猎人专属被动
        public static int HunterBloodthirstStamina = 50;
        public static float HunterBloodthirstHastePercent = 10f, HunterBloodthirstSeconds = 20f;
        public static float HunterChaseRadius = 36f;
        public static float HunterChaseHastePercent = 15f, HunterChaseClimbPercent = 15f, HunterChaseSeconds = 10f;
        public static float HunterChaseCooldownSeconds = 50f;
        public static int HunterGrievousInjury = 15;
        public static int HunterAgilityCooldownReduction = 2;
        /// <summary>
        /// By that formula, level 3 gives base × (1 + 0.3 × 3) = 1.9 × base.
        /// </summary>
        public static float HunterAgilityRangeBonus = 0.3f;     // 范围加成=基础×(1+0.3×等级)
        public static float HunterSilenceRadius = 24f, HunterSilenceSpeedPercent = 10f;
        public static float HunterPressureMovePercent = 5f, HunterPressureClimbCostPercent = 5f;
        public static float HunterBrutalityHastePercent = 100f, HunterBrutalitySeconds = 5f, HunterBrutalityCooldownSeconds = 180f;
        public static int HunterBrutalityKillXpBonus = 50;
        public static float WolfRadius = 24f;
        public static float WolfPerStackMove = 1f, WolfPerStackClimb = 1f;
        public static int WolfMaxStacks = 40;
        public static float WolfDecaySeconds = 4f;
        public static float WrathHastePercent = 50f, WrathSeconds = 15f;

        // 装备效果
        public static float CrippleBandageSpeedMultiplier = 2f;
        public static float CrippleBandageHealMultiplier = 0.5f;
        public static int RotExtraPetrify = 5;
        public static float RotBandageTimeMultiplier = 2f;

        // 篝火
        public static float CampfireLightRadius = 20f;
        public static float CampfireHunterFreezeSeconds = 25f;
        /// <summary>
        /// Read by ModeState.Evaluate. When true, a downed hunter with any survivor standing gives
        /// SurvivorWin. When false, the hunter's death alone never ends the match, and survivors
        /// win only through SurvivorSummited or HunterLeft.
        /// </summary>
        public static bool HunterDeathEndsMatch = true;

        // ---------------------------------------------------------------
        // 状态
        // ---------------------------------------------------------------
        public static float ChoiceSeconds = 20f;          // 全员选择窗口(限期)
        /// <summary>
        /// ModeState.BeginSolo waits this plus one second before a solo hunter's head start ends,
        /// 21 seconds at the default and never less than 3; it is a separate field from
        /// ChoiceSeconds even though both start at 20.
        /// </summary>
        public static float HunterSkillChoiceSeconds = 20f;

        // 炸弹小鬼：高闪现
        public static int TeleportCooldownSeconds = 120;
        public static float TeleportFloatSeconds = 4f;
        public static float TeleportSlowPercent = 80f;
        public static int TeleportCooldownPerLevel = 3;
        public static int TeleportAdvanceCooldownReduction = 10;
        public static int TeleportAdvanceStamina = 100;

        // 隐身
        public static int InvisCooldownSeconds = 90;
        public static float InvisSpeedStartPercent = 100f, InvisSpeedDecayPerSecond = 5f;
        public static float InvisMaxSeconds = 10f;
        public static int InvisCooldownPerLevel = 4;
        public static float InvisStartPerLevel = 10f, InvisDurationPerLevel = 0.5f;
        public static float InvisHitCooldownReduction = 50f, InvisHitWindowSeconds = 5f;

        // 敏捷突刺
        public static int AgilityCooldownSeconds = 30;
        public static float AgilityDashDistance = 6f;
        public static float AgilityDashForce = 6f;
        public static float AgilityDashSpeed = 18f;
        public static float AgilityDashSeconds = 0.25f;
        public static float AgilityDashUpSpeed = 1.5f;
        public static float AgilityHasteSeconds = 2.5f, AgilityHastePercent = 60f;
        public static int AgilityCooldownPerLevel = 1;
        public static float AgilityDashSpeedPerLevel = 0.4f;
        public static float AgilityRangeWindowSeconds = 3f, AgilityRangeBonusPercent = 20f;
        public static float AgilityHitCooldownReduction = 15f;

        // ---------------------------------------------------------------
        // 原版参数补丁（扳手/能量增幅 Harmony 改值）
        // ---------------------------------------------------------------
        public static float HunterChargedJumpMultiplier = 1.6f;
        public static float JumpGravityMultiplier = 1f;
        public static float FoodUseSpeedMultiplier = 2f;
        public static float BandageUseTimeMultiplier = 4f;
        public static float DaggerHitDelaySeconds = 0.28f;   // 怪笑有效命中延迟
        public static float ThrowChargeTime = 0.3f;         // 投掷器蓄力
        public static float ThrowChargeDelay = 0f;          // 投掷器基础冷却
        public static float BlowgunClawUseTimeMultiplier = 0.35f;  // 钩枪 + 吹管 使用时间
        public static float ClimbingSpikeTickBoost = 999f;         // 攀爬钉快速上拉
        public static int ClawCarryWeight = 4;                    // 钩枪拿起重量（热量）
        public static int BackpackCarryWeight = 0;
        public static int CampfireXpReward = 200;
        public static float ChestSpeedMultiplier = 2f;    // 宝箱加速
        public static int ChestStaminaReward = 20;        // 宝箱即时耐力奖励（固定20）

        // 禁用的物品（Harmony 跳过无害执行）
        public static bool SuppressCursedSkull = true;
        public static bool SuppressCheckpointFlag = true;
        public static bool SuppressScoutEffigy = true;
        public static bool SuppressSportsDrink = true;
        public static bool SuppressRescueClaw = true;
    }
}
