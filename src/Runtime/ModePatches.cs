/*
 * Harmony patches that bend the base game's rules while the mode runs. Most are gated on
 * ModeUtil.ModeOn, which means the mode is enabled and includes the lobby, or on ModeUtil.Active,
 * which covers only the HeadStart and Active phases. Prefixes return false to skip the original
 * method and true to let it run; postfixes rewrite results or add effects afterwards. Most
 * decisions go to the ModeController instance and the ModeRules constants, so the patches keep
 * little state beyond cached reflection handles and log throttles. ClawWeightFixPatch reuses
 * RoleItemWeightPatch's item checks and field writer.
 */
using System;
using System.Reflection;
using HarmonyLib;
using PeakMode.Core;
using UnityEngine;

namespace PeakMode.Runtime
{

    /// <summary>
    /// 选择界面放出鼠标
    /// </summary>
    [HarmonyPatch(typeof(CursorHandler), "Update")]
    static class CursorFreeDuringChoicePatch
    {
        /// <summary>
        /// Returning false skips CursorHandler.Update for that frame, so the cursor stays unlocked
        /// and visible while ShouldFreeCursor holds; otherwise the game's own cursor handling runs
        /// unchanged.
        /// </summary>
        static bool Prefix()
        {
            var c = ModeUtil.C;
            if (c == null || !c.ShouldFreeCursor) return true;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            return false;
        }
    }

    /// <summary>营火只需一个玩家即可点燃</summary>
    [HarmonyPatch(typeof(Campfire), "Interact_CastFinished")]
    static class CampfireLightRulePatch
    {
        /// <summary>
        /// Resolved once when the class is initialised; if the private field is not found this
        /// stays null and the prefix falls back to the original method.
        /// </summary>
        static readonly System.Reflection.FieldInfo ViewField =
            typeof(Campfire).GetField("view", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

        /// <summary>
        /// __0 is the original method's first argument, the character who finished the cast. Unlit
        /// fires in the mode are either refused outright or lit directly over the network,
        /// bypassing the original's checks.
        /// </summary>
        static bool Prefix(Campfire __instance, Character __0)
        {
            var c = ModeUtil.C;
            if (c == null || !ModeUtil.Active) return true;
            if (__instance == null || __0 == null) return true;
            if (__instance.Lit) return true;
            // Returning false here also skips the original, so a character the mode refuses cannot
            // light the fire by the base game's rule either.
            if (!c.CanLightCampfire(__0, __instance.Center())) return false;

            var view = ViewField != null ? ViewField.GetValue(__instance) as Photon.Pun.PhotonView : null;
            // Without the PhotonView no RPC can be sent, so the original method is left to decide.
            if (view == null) return true;
            // RpcTarget.All runs Light_Rpc on every client including this one, which is what
            // triggers CampfireLightPatch below.
            view.RPC("Light_Rpc", Photon.Pun.RpcTarget.All, true, 0f);
            PeakModePlugin.Log?.LogInfo("[campfire] 已绕过原版全员在场限制，直接点燃");
            return false;
        }
    }

    /// <summary>
    /// 营火点燃后通知模式处理点火效果。
    /// </summary>
    [HarmonyPatch(typeof(Campfire), "Light_Rpc")]
    static class CampfireLightPatch
    {
        /// <summary>
        /// Not gated on the mode here; a missing controller makes the call a no-op, and any further
        /// checks are up to OnCampfireLit. It runs wherever Light_Rpc executes.
        /// </summary>
        static void Postfix(Campfire __instance)
        {
            ModeUtil.C?.OnCampfireLit(__instance);
        }
    }

    /// <summary>模式局禁止原版复活</summary>
    [HarmonyPatch(typeof(Character), "Revive")]
    static class ReviveBlockPatch
    {
        /// <summary>
        /// Skips Revive entirely during HeadStart and Active; in the lobby or with the mode off the
        /// original runs.
        /// </summary>
        static bool Prefix() => !ModeUtil.Active;
    }

    /// <summary>被复活的幸存者立刻获诅咒</summary>
    [HarmonyPatch(typeof(Character), "ReviveCharacter")]
    static class ReviveCursePatch
    {
        /// <summary>
        /// Runs after the original revive completes. ReviveCurse is a percentage, so 30 becomes 0.3
        /// Curse. It is set rather than added, so the lit fire's AddStatus guard does not drop it.
        /// </summary>
        static void Postfix(Character __instance)
        {
            if (!ModeUtil.Active || !ModeUtil.IsSurvivor(__instance)) return;
            // Characters without refs or afflictions are left untouched rather than failing.
            var afflictions = __instance.refs == null ? null : __instance.refs.afflictions;
            if (afflictions != null)
                afflictions.SetStatus(CharacterAfflictions.STATUSTYPE.Curse, afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Curse) + ModeRules.ReviveCurse * ModeRules.PerPoint, true);
        }
    }

    /// <summary>模式局在已点燃的营火附近、或猎人低体力无敌时，不再增加状态</summary>
    [HarmonyPatch(typeof(CharacterAfflictions), "AddStatus")]
    static class CampfireInvincibilityPatch
    {
        /// <summary>
        /// Blocks AddStatus for every status type, not only harmful ones, for a hunter the
        /// controller marks invincible or for anyone inside a lit fire's radius. The hunter check
        /// comes first, so it applies even away from fires.
        /// </summary>
        static bool Prefix(CharacterAfflictions __instance)
        {
            if (!ModeUtil.Active) return true;
            var c = __instance != null ? __instance.character : null;
            if (c == null) return true;
            var mode = ModeUtil.C;
            if (mode != null && mode.HunterLowStaminaInvincible(c))
                return false;
            return !ModeUtil.NearLitCampfire(c);
        }
    }

    /// <summary>死亡兜底：无敌状态下不触发真正的 Die</summary>
    [HarmonyPatch(typeof(Character), "RPCA_Die")]
    static class CampfireDeathBlockPatch
    {
        /// <summary>
        /// Mirrors the AddStatus guard, so a death coming from anywhere is skipped under the same
        /// two conditions; outside the mode's active phases the original always runs.
        /// </summary>
        static bool Prefix(Character __instance)
        {
            if (__instance == null || !ModeUtil.Active) return true;
            var mode = ModeUtil.C;
            if (mode != null && mode.HunterLowStaminaInvincible(__instance))
                return false;
            return !ModeUtil.NearLitCampfire(__instance);
        }
    }

    /// <summary>
    /// 读取抓钩与背包的重量时直接强制成目标值，并同步写入底层字段。
    /// </summary>
    [HarmonyPatch(typeof(Item), "get_CarryWeight")]
    static class RoleItemWeightPatch
    {
        /// <summary>
        /// Lazily created accessor for Item's private carryWeight field, shared with
        /// ClawWeightFixPatch through ForceCarryWeight.
        /// </summary>
        static AccessTools.FieldRef<Item, int> _carryWeightField;
        /// <summary>
        /// Set after the first failed access so the reflection is not retried and the warning is
        /// logged only once.
        /// </summary>
        static bool _fieldError;

        /// <summary>
        /// Runs whenever ModeOn holds, so the lobby already sees the target weights. The claw check
        /// comes first, so an item matching both checks gets the claw weight. Writing the backing
        /// field as well keeps code that reads carryWeight directly in step with the getter.
        /// HunterWeightPatch also postfixes this getter.
        /// </summary>
        static void Postfix(Item __instance, ref int __result)
        {
            if (__instance == null || !ModeUtil.ModeOn) return;
            if (IsClaw(__instance))
            {
                __result = ModeRules.ClawCarryWeight;
                ForceCarryWeight(__instance, ModeRules.ClawCarryWeight);
                return;
            }
            if (IsBackpack(__instance))
            {
                __result = ModeRules.BackpackCarryWeight;
                ForceCarryWeight(__instance, ModeRules.BackpackCarryWeight);
            }
        }

        /// <summary>
        /// Writes through the cached field reference; after any exception, further writes are
        /// skipped for as long as the class is loaded.
        /// </summary>
        internal static void ForceCarryWeight(Item item, int value)
        {
            if (item == null) return;
            if (_fieldError) return;
            try
            {
                if (_carryWeightField == null)
                    _carryWeightField = AccessTools.FieldRefAccess<Item, int>("carryWeight");
                _carryWeightField(item) = value;
            }
            catch (Exception e)
            {
                _fieldError = true;
                PeakModePlugin.Log?.LogWarning("[items] carryWeight 字段写入失败：" + e.GetType().Name);
            }
        }

        internal static bool IsBackpack(Item item)
        {
            if (item == null) return false;
            // The itemID != 0 test stops an item with ID 0 from matching when BackpackId is also
            // 0; the lower-cased name is the fallback.
            if (item.itemID != 0 && item.itemID == RoleItems.BackpackId) return true;
            var n = item.name;
            return n != null && n.ToLowerInvariant().Contains("backpack");
        }

        internal static bool IsClaw(Item item)
        {
            if (item == null) return false;
            // Same ID guard as IsBackpack, then lower-cased name keywords, then a RescueHook
            // component on the item or any child, inactive ones included.
            if (item.itemID != 0 && item.itemID == RoleItems.ClawId) return true;
            var n = item.name;
            if (n != null)
            {
                var low = n.ToLowerInvariant();
                if (low.Contains("rescuehook") ||
                    low.Contains("rescue hook") ||
                    low.Contains("rescueclaw") ||
                    low.Contains("rescue claw"))
                    return true;
            }
            return item.GetComponent<RescueHook>() != null ||
                   item.GetComponentInChildren<RescueHook>(true) != null;
        }
    }

    /// <summary>
    /// 更新负重前，把物品栏、背包内和编号 250 的槽位里的抓钩/背包负重强制成目标值；
    /// 更新后，若该槽位的物品同时出现在物品栏中，扣回重复计入的那一份负重。
    /// </summary>
    [HarmonyPatch(typeof(CharacterAfflictions), "UpdateWeight")]
    static class ClawWeightFixPatch
    {
        static readonly System.Collections.Generic.HashSet<int> _diagSeen = new System.Collections.Generic.HashSet<int>();
        static readonly System.Collections.Generic.HashSet<ushort> _dedupeLogged = new System.Collections.Generic.HashSet<ushort>();

        /// <summary>
        /// Forces the target weights on tracked items before UpdateWeight totals them, so whatever
        /// it reads, getter or field, already holds the mode's values. Three places are covered:
        /// the item slots, the slots inside an equipped backpack, and slot 250.
        /// </summary>
        static void Prefix(CharacterAfflictions __instance)
        {
            if (__instance == null || !ModeUtil.ModeOn) return;
            var c = __instance.character;
            var p = c != null ? c.player : null;
            if (p == null) return;
            var slots = p.itemSlots;
            if (slots != null)
            {
                for (int i = 0; i < slots.Length; i++)
                {
                    var s = slots[i];
                    if (s == null || s.IsEmpty() || s.prefab == null) continue;
                    SetTrackedWeight(s.prefab);
                    // Diagnostics only; each claw instance is logged once.
                    LogClawDiag(s.prefab);
                }
            }
            // 背包里的抓钩也强制设值，避免只设了物品栏里的那一把。
            var bp = p.backpackSlot;
            // Backpack contents live in the backpack item's data entry rather than in itemSlots,
            // so they need their own pass.
            if (bp != null && !bp.IsEmpty() && bp.data != null &&
                bp.data.TryGetDataEntry(DataEntryKey.BackpackData, out BackpackData bpData) &&
                bpData != null && bpData.itemSlots != null)
            {
                for (int i = 0; i < bpData.itemSlots.Length; i++)
                {
                    var s = bpData.itemSlots[i];
                    if (s != null && !s.IsEmpty()) SetTrackedWeight(s.prefab);
                }
            }
            // 编号 250 的槽位上的物品也强制设值。
            var tempFullSlot = p.GetItemSlot(250);
            if (tempFullSlot != null && !tempFullSlot.IsEmpty()) SetTrackedWeight(tempFullSlot.prefab);
        }

        /// <summary>
        /// Claw takes precedence over backpack, matching the getter postfix; other items are not
        /// touched.
        /// </summary>
        static void SetTrackedWeight(Item item)
        {
            if (item == null) return;
            if (RoleItemWeightPatch.IsClaw(item))
            {
                RoleItemWeightPatch.ForceCarryWeight(item, ModeRules.ClawCarryWeight);
                return;
            }
            if (RoleItemWeightPatch.IsBackpack(item))
                RoleItemWeightPatch.ForceCarryWeight(item, ModeRules.BackpackCarryWeight);
        }

        /// <summary>编号 250 的槽位中的物品若也在物品栏里，按其负重扣回一份重复计入的 Weight 状态。</summary>
        static void Postfix(CharacterAfflictions __instance)
        {
            if (__instance == null || !ModeUtil.ModeOn) return;
            var c = __instance.character;
            var p = c != null ? c.player : null;
            if (p == null) return;
            var tempFullSlot = p.GetItemSlot(250);
            // Nothing to correct unless slot 250 holds an item and the same prefab also sits in an
            // item slot.
            if (tempFullSlot == null || tempFullSlot.IsEmpty() || tempFullSlot.prefab == null) return;
            var slots = p.itemSlots;
            if (slots == null) return;
            bool alsoInItemSlots = false;
            for (int i = 0; i < slots.Length; i++)
            {
                var s = slots[i];
                if (s == null || s.IsEmpty() || s.prefab == null) continue;
                // The first match is enough; only one share is subtracted however many slots hold
                // the same prefab.
                if (s.prefab == tempFullSlot.prefab) { alsoInItemSlots = true; break; }
            }
            if (!alsoInItemSlots) return;
            int weight = tempFullSlot.prefab.CarryWeight;
            if (weight <= 0) return;
            // Each point of carry weight counts as 0.025 of Weight status here, so a weight of 4
            // removes 0.1. If the current status is below that share it is left as is rather than
            // pushed below zero.
            float duplicateStatus = weight * 0.025f;
            float cur = __instance.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Weight);
            if (cur < duplicateStatus) return;
            __instance.SetStatus(CharacterAfflictions.STATUSTYPE.Weight, cur - duplicateStatus, true);
            // Logged once per item ID, since UpdateWeight runs repeatedly.
            if (_dedupeLogged.Add(tempFullSlot.prefab.itemID))
                PeakModePlugin.Log?.LogInfo($"[items] 手持与物品栏重复计入负重，已扣回 {weight} 点（{tempFullSlot.prefab.name}）");
        }

        /// <summary>
        /// Logs the raw carryWeight field next to the getter result and the target, once per object
        /// instance; any reflection failure is swallowed and leaves raw as null.
        /// </summary>
        static void LogClawDiag(Item item)
        {
            if (item == null || !RoleItemWeightPatch.IsClaw(item)) return;
            if (!_diagSeen.Add(item.GetInstanceID())) return;
            var log = PeakModePlugin.Log;
            if (log == null) return;
            object raw = null;
            try
            {
                var f = typeof(Item).GetField("carryWeight",
                    BindingFlags.Instance | BindingFlags.NonPublic |
                    BindingFlags.Public);
                if (f != null)
                    raw = f.GetValue(item);
            }
            catch {}
            log.LogInfo($"[items] 抓钩负重排查 {item.name}#{item.itemID} " +
                        $"raw={raw} CarryWeight={item.CarryWeight} target={ModeRules.ClawCarryWeight}");
        }
    }

    /// <summary>宝箱开启时间按倍率缩短</summary>
    [HarmonyPatch(typeof(Luggage), "GetInteractTime")]
    static class ChestSpeedPatch
    {
        /// <summary>
        /// Shared by every chest, so at most one log line is written per three seconds in total.
        /// </summary>
        static float _nextLogAt;

        /// <summary>
        /// Only survivors open faster. A multiplier of 2 turns a 4 s open into 2 s; zero or
        /// negative multipliers are ignored, which also avoids dividing by zero.
        /// </summary>
        static void Postfix(Luggage __instance, Character interactor, ref float __result)
        {
            if (!ModeUtil.ModeOn) return;
            if (interactor == null || !ModeUtil.IsSurvivor(interactor)) return;
            if (ModeRules.ChestSpeedMultiplier <= 0f) return;
            float before = __result;
            __result = __result / ModeRules.ChestSpeedMultiplier;
            // 节流一下避免刷屏
            if (Time.time >= _nextLogAt)
            {
                _nextLogAt = Time.time + 3f;
                PeakModePlugin.Log?.LogInfo($"[chest] 开箱时间 {before:0.00}s -> {__result:0.00}s " +
                                    $"mult={ModeRules.ChestSpeedMultiplier:0.##} " +
                                    $"actor={ModeUtil.ActorOf(interactor)}");
            }
        }
    }

    /// <summary>
    /// 开箱完成时通知模式。
    /// </summary>
    [HarmonyPatch(typeof(Luggage), "Interact_CastFinished")]
    static class ChestStaminaPatch
    {
        /// <summary>
        /// Passes any interactor to the controller without a survivor check; what counts is decided
        /// in OnChestOpened.
        /// </summary>
        static void Postfix(Luggage __instance, Character interactor)
        {
            if (!ModeUtil.ModeOn) return;
            if (interactor == null) return;
            ModeUtil.C?.OnChestOpened(interactor);
        }
    }

    /// <summary>
    /// After a chest opens, every living survivor this client knows of gets ChestStaminaReward
    /// times PerPoint as extra stamina, not only the opener; characters with no data are not
    /// treated as dead.
    /// </summary>
    [HarmonyPatch(typeof(Luggage), "OpenLuggageRPC")]
    static class ChestStaminaAllPatch
    {
        static void Postfix()
        {
            if (!ModeUtil.ModeOn) return;
            var chars = Character.AllCharacters;
            if (chars == null) return;
            for (int i = 0; i < chars.Count; i++)
            {
                var character = chars[i];
                if (character == null) continue;
                if (character.data != null && character.data.dead) continue;
                if (!ModeUtil.IsSurvivor(character)) continue;
                character.AddExtraStamina(ModeRules.ChestStaminaReward * ModeRules.PerPoint);
            }
        }
    }

    /// <summary>猎人持有的物品负重按倍率放大</summary>
    [HarmonyPatch(typeof(Item), "get_CarryWeight")]
    static class HunterWeightPatch
    {
        /// <summary>
        /// Scales weight only while the hunter holds the item; a weight of 4 with a multiplier of
        /// 1.5 becomes 6. Max(0, ...) keeps the result from going negative, and actor 0 is excluded
        /// so an unowned holder never matches an unset hunter.
        /// </summary>
        static void Postfix(Item __instance, ref int __result)
        {
            if (!ModeUtil.Active) return;
            var holder = __instance != null ? __instance.holderCharacter : null;
            if (holder == null) return;
            var c = ModeUtil.C;
            int actor = ModeUtil.ActorOf(holder);
            if (c != null && actor != 0 && c.State.HunterActor == actor)
                __result = Mathf.Max(0, Mathf.RoundToInt(__result * ModeRules.HunterWeightMultiplier));
        }
    }

    /// <summary>
    /// After check-in starts loading the island, the controller is told to force its target ascent;
    /// only ModeEnabled is checked, not the phase.
    /// </summary>
    [HarmonyPatch(typeof(AirportCheckInKiosk), "BeginIslandLoadRPC")]
    static class BoardingAscentPatch
    {
        static void Postfix()
        {
            var c = ModeUtil.C;
            if (c != null && c.ModeEnabled) c.ForceTargetAscent();
        }
    }

    /// <summary>
    /// 幸存者在可回复体力时额外回复体力
    /// </summary>
    [HarmonyPatch(typeof(Character), "UpdateVariablesFixed")]
    static class SurvivorStaminaRegenPatch
    {
        static System.Reflection.MethodInfo _canRegenStamina;
        static bool _resolved;

        /// <summary>
        /// Only the local character is changed, so each client regenerates its own survivor, and
        /// only on ticks where the base game's CanRegenStamina allows regeneration.
        /// </summary>
        static void Postfix(Character __instance)
        {
            if (__instance == null) return;
            if (!__instance.IsLocal) return;
            if (!ModeUtil.Active || !ModeUtil.IsSurvivor(__instance)) return;
            // Looked up once; a method that is not found stays null and every later tick returns
            // early.
            if (!_resolved)
            {
                _resolved = true;
                _canRegenStamina = typeof(Character).GetMethod("CanRegenStamina",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
            }
            if (_canRegenStamina == null) return;
            bool canRegen;
            // A throwing call skips this tick's bonus instead of breaking the physics update.
            try { canRegen = (bool)_canRegenStamina.Invoke(__instance, null); } catch { return; }
            if (!canRegen) return;
            float pct = ModeRules.SurvivorStaminaRegenPercent;
            var c = ModeUtil.C;
            if (c != null) pct += c.UpgradeStaminaRegenBonus;
            if (pct <= 0f) return;
            // The percentage is the base rate plus the upgrade bonus; with 50 percent and a 0.02 s
            // fixed step this adds 0.02 × 0.2 × 0.5 = 0.002 stamina per tick.
            __instance.AddStamina(Time.fixedDeltaTime * 0.2f * pct / 100f);
        }
    }

    /// <summary>
    /// 攀爬体力消耗修正
    /// - 有攀爬惩罚时：增加
    /// - 有攀爬减免时：降低
    /// </summary>
    [HarmonyPatch(typeof(CharacterClimbing), "GetAngleUsage")]
    static class ClimbPenaltyPatch
    {
        /// <summary>
        /// Penalty and discount can both apply and multiply together: a 20 percent penalty and a 10
        /// percent discount give 1.2 × 0.9 = 1.08 times the base usage.
        /// </summary>
        static void Postfix(CharacterClimbing __instance, ref float __result)
        {
            if (!ModeUtil.Active || __instance == null) return;
            // The character is searched on this component and its parents, and its owner's actor
            // number selects the penalty and discount.
            var c = __instance.GetComponentInParent<Character>();
            if (c == null) return;
            var ctrl = ModeUtil.C;
            if (ctrl == null) return;

            int actor = ModeUtil.ActorOf(c);
            if (ctrl.HasClimbPenalty(actor))
                __result = __result * (1f + ModeRules.DaggerClimbPenaltyPercent / 100f);
            if (ctrl.HasClimbDiscount(actor))
                __result = __result * (1f - ModeRules.DaggerHitClimbDiscountPercent / 100f);
        }
    }
}
