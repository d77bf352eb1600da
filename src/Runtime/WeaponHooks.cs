/*
 * Harmony patches for the mode's role items. They add claw and dart cooldowns, set the claw range
 * from the view, let only the hunter use the dagger, and keep role items from being dropped or
 * used up. They also block the game's extra stamina for characters the controller takes over and
 * replace the dart impact. Most patches are prefixes whose false return skips the game method.
 * ModeWeapons.IsProtected is shared by the drop, consume and use-count patches, and
 * ActionHolder.Of finds the player behind an item action.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using PeakMode.Core;
using UnityEngine;

namespace PeakMode.Runtime
{
    internal static class ActionHolder
    {
        /// <summary>action 找不到带持有者的 Item 时，
        /// 顺着它的 item/character 字段找回玩家。</summary>
        internal static Character Of(Component action)
        {
            if (action == null) return null;
            Item parentItem = action.GetComponentInParent<Item>();
            // A held parent Item answers directly, without reflection.
            if (parentItem != null && parentItem.holderCharacter != null) return parentItem.holderCharacter;

            // Walks from the action's own type up through its base types. The first field named
            // item with a held item, or field named character that is set, wins.
            for (Type t = action.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                // Fields are looked up on each declaring type, because GetField does not return
                // private fields declared on base classes.
                FieldInfo f = t.GetField("item",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (f != null)
                {
                    Item item = f.GetValue(action) as Item;
                    if (item != null && item.holderCharacter != null)
                        return item.holderCharacter;
                }
                f = t.GetField("character",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (f != null)
                {
                    Character ch = f.GetValue(action) as Character;
                    if (ch != null) return ch;
                }
            }
            return null;
        }
    }

    /// <summary>
    /// 模式接管体力回复的角色，拦掉原版 AddExtraStamina。
    /// </summary>
    [HarmonyPatch(typeof(Character), "AddExtraStamina")]
    internal static class DrinkStaminaSuppressPatch
    {
        /// <summary>
        /// Returning false skips AddExtraStamina only for characters the controller reports it
        /// handles; all other characters run the game code as normal.
        /// </summary>
        private static bool Prefix(Character __instance)
        {
            if (!ModeUtil.ModeOn || __instance == null) return true;
            ModeController ctrl = ModeUtil.C;
            if (ctrl == null || !ctrl.ShouldSuppressVanillaStamina(__instance))
                return true;
            PeakModePlugin.Log?.LogInfo("[drink] 拦截原版体力回复，改由模组结算");
            return false;
        }
    }

    /// <summary>
    /// 游侠的抓钩：开火前先按视线算距离，再过模式的冷却，
    /// 冷却中不让开火。
    /// </summary>
    [HarmonyPatch(typeof(RescueHook), "Fire")]
    internal static class ClawCooldownPatch
    {
        private static bool Prefix(RescueHook __instance)
        {
            Item item = __instance != null
                ? __instance.GetComponentInParent<Item>() : null;
            // Items other than the claw fire normally.
            if (item == null || item.itemID == 0
                || item.itemID != RoleItems.ClawId) return true;
            Character holder = item.holderCharacter;
            // A claw with no holder is blocked outright, because its range and cooldown cannot be
            // tied to a player.
            if (holder == null)
            {
                PeakModePlugin.Log?.LogWarning("[weapon] 抓钩找不到持有者，已拦截开火");
                return false;
            }
            // Other players' claws are left to the game; only the local holder goes through the
            // range and cooldown checks here.
            if (!holder.IsLocal) return true;
            ModeController ctrl = ModeUtil.C;
            if (ctrl == null || !ModeUtil.Active || !ModeUtil.IsSurvivor(holder)) return true;
            // The range is fixed from the current view before the cooldown check. A failed
            // TryUseClaw returns false and the shot is skipped; a successful one also calls
            // ApplyFloat on the holder before the game fires.
            ApplyRange(__instance, false);              // 视线距离按开钩当时的朝向算
            if (!ctrl.TryUseClaw(ModeUtil.ActorOf(holder), false)) return false;
            ctrl.ApplyFloat(holder);
            return true;
        }

        /// <summary>距离按玩家视线的竖直分量走：
        /// 水平看 low、仰头看 high，中间按 dot 线性内插。</summary>
        internal static void ApplyRange(RescueHook hook, bool log)
        {
            if (hook == null) return;
            Item item = hook.GetComponentInParent<Item>();
            if (item == null || item.itemID == 0 || item.itemID != RoleItems.ClawId) return;
            Character holder = item.holderCharacter;
            if (holder == null || !holder.IsLocal) return;
            ModeController ctrl = ModeUtil.C;
            if (ctrl == null || !ModeUtil.Active || !ModeUtil.IsSurvivor(holder)) return;
            Ray view = hook.GetMiddleScreenRay();
            // Only an upward look raises the range. A y of -0.6 clamps to 0 and gives
            // ClawBaseRangeLow, a y of 0.5 gives the midpoint between low and high, and a y of 1
            // gives high.
            float dot = Mathf.Clamp01(view.direction.y);
            float baseRange = Mathf.Lerp(ModeRules.ClawBaseRangeLow,
                ModeRules.ClawBaseRangeHigh, dot);
            // The per-level bonus counts only when the survivor's chosen item is the rescue claw;
            // otherwise the level is 0.
            float level = ctrl.SurvivorChoice == SurvivorItemKind.RescueClaw
                ? ctrl.SurvivorItemLevel : 0f;
            hook.range = baseRange + ModeRules.ItemClawRangePerLevel * level;
            // The downward range is set equal to the forward range.
            hook.rangeDownward = hook.range;
            hook.maxLength = Mathf.Max(hook.maxLength, hook.range);  // 线不能比够得着短
            if (log)
                PeakModePlugin.Log?.LogInfo(string.Format(
                    "[weapon] 抓钩距离 range={0:0.0} ", hook.range)
                    + string.Format("down={0:0.0} maxLength={1:0.0} ",
                    hook.rangeDownward, hook.maxLength)
                    + string.Format("upDot={0:0.00} level={1:0}", dot, level));
        }
    }

    /// <summary>命中判定前也按当前视线重算一次抓钩距离。</summary>
    [HarmonyPatch(typeof(RescueHook), "GetHit")]
    internal static class ClawRangePatch
    {
        private static void Prefix(RescueHook __instance)
        {
            // Recomputes the range from the view at hit time, which may differ from the view at
            // firing; logging stays off here.
            ClawCooldownPatch.ApplyRange(__instance, false);
        }
    }

    /// <summary>
    /// 匕首（或带献祭动作的道具）只有屠夫能主动使用。
    /// </summary>
    [HarmonyPatch(typeof(Item), "CanUsePrimary")]
    internal static class DaggerUseRolePatch
    {
        private static void Postfix(Item __instance, ref bool __result)
        {
            // This patch only turns an allowed use into a refusal and never enables one; items
            // that are not the dagger and have no sacrifice action are ignored.
            if (!__result || __instance == null || !ModeUtil.Active) return;
            if (__instance.itemID != RoleItems.DaggerId
                && __instance.GetComponentInChildren
                    <Peak.Action_SacrificeFriend>(true) == null) return;
            Character c = __instance.holderCharacter;
            ModeController ctrl = ModeUtil.C;
            // Non-local holders are not touched, so each client decides only for its own player.
            if (c == null || !c.IsLocal || ctrl == null) return;
            // 非屠夫不能用
            if (!ctrl.IsHunter(c)) { __result = false; return; }
        }
    }

    /// <summary>
    /// 模式进行中，本地玩家按丢弃键时不让丢掉身份物品，
    /// 并限频记录被拦的次数。
    /// </summary>
    [HarmonyPatch(typeof(CharacterItems), "DoDropping")]
    internal static class RoleItemDropBlockPatch
    {
        /// <summary>
        /// The Time.time after which the next summary may be logged; starting at 0 lets the first
        /// block log at once.
        /// </summary>
        private static float _nextLogAt;
        /// <summary>
        /// Counts blocks since the last summary and is reset after each log.
        /// </summary>
        private static int _blockedSinceLog;

        private static bool Prefix()
        {
            if (!ModeUtil.Active) return true;
            Character c = Character.localCharacter;
            if (c == null || c.input == null) return true;
            // 没在按丢弃键就不管
            if (!c.input.dropIsPressed && !c.input.dropWasPressed
                && !c.input.dropWasReleased) return true;
            Item item = c.data != null ? c.data.currentItem : null;
            if (item == null) return true;
            if (ModeWeapons.IsProtected(item))
            {
                _blockedSinceLog++;
                if (Time.time >= _nextLogAt)
                {
                    _nextLogAt = Time.time + 10f;
                    PeakModePlugin.Log?.LogInfo(
                        string.Format("[weapon] 已阻止丢弃身份物品：{0}#{1}",
                            item.name, item.itemID)
                        + string.Format("（过去 10 秒累计 {0} 次）",
                            _blockedSinceLog));
                    _blockedSinceLog = 0;
                }
                // Returning false skips DoDropping for this call, so the protected item stays in
                // hand.
                return false;
            }
            return true;
        }
    }

    internal static class ModeWeapons
    {
        /// <summary>身份物品不该被消耗/扔掉：屠夫的匕首，游侠的吹箭枪、饮料、抓钩。</summary>
        internal static bool IsProtected(Item item)
        {
            // Protection depends on the holder's current role: an unheld item, or one held by a
            // player of the other role, is not protected.
            if (!ModeUtil.Active || item == null) return false;
            Character c = item.holderCharacter;
            ModeController ctrl = ModeUtil.C;
            if (c == null || ctrl == null) return false;
            if (item.itemID == 0) return false;
            if (ctrl.IsHunter(c) && item.itemID == RoleItems.DaggerId) return true;
            if (ModeUtil.IsSurvivor(c) && item.itemID == RoleItems.BlowgunId) return true;
            if (ModeUtil.IsSurvivor(c) && item.itemID == RoleItems.DrinkId) return true;
            if (ModeUtil.IsSurvivor(c) && item.itemID == RoleItems.ClawId) return true;
            return false;
        }
    }

    // 身份物品既不会被整个消耗，也不会被扣使用次数
    [HarmonyPatch(typeof(Item), "Consume")]
    internal static class WeaponConsumePatch
    {
        private static bool Prefix(Item __instance)
        {
            // Returning false skips Consume for protected items; all other items are consumed as
            // normal.
            return !ModeWeapons.IsProtected(__instance);
        }
    }

    [HarmonyPatch(typeof(Action_ReduceUses), "RunAction")]
    internal static class WeaponReduceUsesPatch
    {
        private static bool Prefix(Action_ReduceUses __instance)
        {
            // The item is found in the action's parent hierarchy; a null item is not protected, so
            // the use count drops as usual.
            return !ModeWeapons.IsProtected(
                __instance != null ? __instance.GetComponentInParent<Item>() : null);
        }
    }

    /// <summary>
    /// 吹箭枪：冷却。游侠开枪前先过模式的冷却计时。
    /// </summary>
    [HarmonyPatch(typeof(Action_RaycastDart), "RunAction")]
    internal static class DartCooldownPatch
    {
        private static bool Prefix(Action_RaycastDart __instance)
        {
            if (!ModeUtil.Active) return true;
            Character c = ActionHolder.Of(__instance);
            if (c == null || !ModeUtil.IsSurvivor(c)) return true;
            ModeController ctrl = ModeUtil.C;
            if (ctrl == null) return true;
            // A survivor's shot is skipped while TryUseDart reports the cooldown; other shooters,
            // and all shots while the mode is inactive, are untouched.
            if (!ctrl.TryUseDart(ModeUtil.ActorOf(c)))
                return false;   // 冷却中 → 这次射击不发
            return true;
        }
    }

    /// <summary>
    /// 吹箭枪：命中效果，替换原版 RPC_DartImpact。
    ///   没命中或命中游侠 → 通知模式控制器
    ///   命中游侠 → 减轻伤势
    ///   命中屠夫 → 嗜睡，并按射手的道具等级减速
    /// </summary>
    [HarmonyPatch(typeof(Action_RaycastDart), "RPC_DartImpact")]
    internal static class DartEffectPatch
    {
        /// <summary>
        /// __0 is read as a PhotonView ID, with -1 meaning nothing was hit.
        /// </summary>
        private static bool Prefix(Action_RaycastDart __instance, int __0)
        {
            if (!ModeUtil.Active) return true;
            Character shooter = ActionHolder.Of(__instance);
            // Non-survivor shooters keep the game's impact. Every path below returns false, so the
            // game's RPC_DartImpact does not run for a survivor's dart.
            if (shooter == null || !ModeUtil.IsSurvivor(shooter)) return true;

            ModeController ctrl = ModeUtil.C;
            if (ctrl != null)
            {
                // missed ends up true for a miss or for a hit on a survivor; a hit on anyone else,
                // or on a view with no Character, sends no notification.
                bool missed = __0 == -1;
                if (!missed)
                {
                    PhotonView targetView = PhotonNetwork.GetPhotonView(__0);
                    Character target = targetView != null ? targetView.GetComponent<Character>() : null;
                    missed = target != null && ModeUtil.IsSurvivor(target);
                }
                if (missed)
                    ctrl.OnDartMissedOrFriendly(ModeUtil.ActorOf(shooter));
            }

            // The controller is told before the ownership check below, so that step runs wherever
            // this RPC runs, while the status changes are applied only by the owner of the hit
            // view.
            if (__0 == -1) return false;   // 没命中任何人
            PhotonView pv = PhotonNetwork.GetPhotonView(__0);
            if (pv == null) return false;
            Character hit = pv.GetComponent<Character>();
            if (hit == null) return false;

            // 只让命中者本机结算
            if (!pv.IsMine) return false;
            CharacterAfflictions aff = hit.refs != null ? hit.refs.afflictions : null;
            if (aff == null) return false;

            if (ModeUtil.IsSurvivor(hit))
            {
                // DartFriendlyHeal, like DartDrowsy below, is multiplied by PerPoint before it
                // reaches the status system.
                aff.SubtractStatus(CharacterAfflictions.STATUSTYPE.Injury,
                    ModeRules.DartFriendlyHeal * ModeRules.PerPoint, false, false);
                PeakModePlugin.Log?.LogInfo("[weapon] dart friendly hit " + hit.characterName
                    + " " + string.Format("-{0} injury", ModeRules.DartFriendlyHeal));
            }
            else
            {
                aff.AddStatus(CharacterAfflictions.STATUSTYPE.Drowsy,
                    ModeRules.DartDrowsy * ModeRules.PerPoint, false, true, true, false, false);
                if (ctrl != null)
                {
                    int shooterActor = ModeUtil.ActorOf(shooter);
                    // The slow's strength comes from the shooter's item level, looked up by actor
                    // number.
                    ctrl.ApplyDartHunterSlow(
                        ModeUtil.ActorOf(hit), ctrl.ItemLevelOf(shooterActor));
                }
                PeakModePlugin.Log?.LogInfo("[weapon] dart hit " + hit.characterName
                    + " " + string.Format("+{0} drowsy ", ModeRules.DartDrowsy)
                    + string.Format("-{0:0}% speed", ModeRules.DartHunterSlowPercent));
            }
            return false;
        }
    }
}
