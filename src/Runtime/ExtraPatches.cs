/*
 * Harmony patches that change game behaviour for the mode, mostly gated on ModeUtil.ModeOn or a
 * live ModeController. For survivors, the HasEmptySlot and AddItem postfixes work as a pair: the
 * first reports room whenever the backpack has space, so the pickup goes ahead, and the second
 * moves whatever landed in tempFullSlot into the backpack and sends the inventory to other
 * clients. Input sampling is overwritten after the game fills it, to freeze a character or apply
 * movement, climb and jump modifiers. Stamina amounts, use times and injury healing are rescaled
 * by ModeRules values. Use-time scaling keeps static per-instance caches that are never cleared.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using PeakMode.Core;
using UnityEngine;
using Zorro.Core.Serizalization;

namespace PeakMode.Runtime
{
    // 生存者物品栏满时，自动塞进背包而不是弹"无法拾取"。
    // Player.AddItem 写完 tempFullSlot 之后再补一次：背包里有空位就收进去。
    [HarmonyPatch(typeof(Player), "HasEmptySlot")]
    internal static class SurvivorBackpackSpacePatch
    {
        /// <summary>
        /// __0 is the item ID being checked. The postfix only ever turns a false result into true
        /// and never rejects a pickup the game allowed.
        /// </summary>
        static void Postfix(Player __instance, ushort __0, ref bool __result)
        {
            if (__result || __instance == null || !ModeUtil.ModeOn) return;
            // 装备背包本身不能钻进自己。
            Item pack = RoleItems.Backpack;
            if (pack != null && __0 == pack.itemID) return;

            Character ch = __instance.character;
            if (ch == null || !ModeUtil.IsSurvivor(ch)) return;
            // Returning true lets AddItem run; the item is then moved into the backpack by
            // SurvivorBackpackStorePatch.
            if (RoleItems.HasBackpackSpace(__instance)) __result = true;
        }
    }

    [HarmonyPatch(typeof(Player), "AddItem")]
    internal static class SurvivorBackpackStorePatch
    {
        static void Postfix(Player __instance, ref bool __result)
        {
            // Nothing is done when AddItem failed, so a refused pickup never reaches the backpack.
            if (!__result || __instance == null || !ModeUtil.ModeOn) return;

            ItemSlot slot = __instance.tempFullSlot;
            // An empty temp slot means the item found a regular slot and needs no moving.
            if (slot == null || slot.IsEmpty()) return;

            Character ch = __instance.character;
            if (ch == null || !ModeUtil.IsSurvivor(ch)) return;

            Item prefab = slot.prefab;
            ItemInstanceData data = slot.data;
            if (prefab == null || data == null) return;

            // The temp slot is emptied only after the store succeeds; on failure the item stays in
            // tempFullSlot as the game left it.
            if (RoleItems.TryStoreInBackpack(__instance, prefab, data))
            {
                slot.EmptyOut();
                // The sync comes after EmptyOut, so other clients receive the backpack with the
                // item and an empty temp slot together.
                SyncInventory(__instance);
                PeakModePlugin.Log?.LogInfo("[items] 物品栏满，" + prefab.name + " 已自动放入 " + __instance.name + " 的背包");
            }
        }

        // 把整个物品栏（含背包与临时槽）序列化后通过 RPC 发给其他客户端。
        static void SyncInventory(Player player)
        {
            try
            {
                if (player == null || player.backpackSlot == null) return;
                // The regular slots, the backpack and the temp slot are serialized in one payload.
                // It goes to Others only, because the local client already holds this state.
                byte[] data = IBinarySerializable.ToManagedArray(new InventorySyncData(player.itemSlots, player.backpackSlot, player.tempFullSlot));
                PhotonView pv = player.GetComponent<PhotonView>();
                // Without a PhotonView the sync is skipped with no log.
                if (pv == null) return;
                pv.RPC("SyncInventoryRPC", RpcTarget.Others, data, true);
            }
            catch (Exception ex)
            {
                // Any exception is logged and swallowed, so a failed sync never undoes the local
                // store.
                PeakModePlugin.Log?.LogWarning("[items] 背包同步失败：" + ex.GetType().Name + " " + ex.Message);
            }
        }
    }

    [HarmonyPatch(typeof(CharacterInput), "Sample")]
    internal static class CharacterInputSamplePatch
    {
        /// <summary>
        /// As a postfix this runs after Sample has written the input fields, so the values set here
        /// are the ones the character uses.
        /// </summary>
        static void Postfix(CharacterInput __instance)
        {
            ModeController c = ModeController.Instance;
            if (c == null) return;
            Character ch = __instance.GetComponent<Character>();
            if (ch == null) return;

            // The early return skips the modifiers, so a frozen character gets no movement, climb
            // or jump adjustment that sample.
            if (c.ShouldFreeze(ch))
            {
                // ShouldFreeze：硬性锁定该角色的常用输入（移动 / 跳 / 冲刺 / 主动使用）。
                __instance.movementInput = Vector2.zero;
                __instance.jumpIsPressed = false;
                __instance.jumpWasPressed = false;
                __instance.sprintIsPressed = false;
                __instance.usePrimaryIsPressed = false;
                __instance.usePrimaryWasPressed = false;
                return;
            }

            // 每帧应用移动倍率。
            c.ApplyMovementModifier(ch, c.MovementFactor(ch));
            // 攀登速度倍率。
            c.ApplyClimbModifier(ch, c.ClimbFactor(ch));
            // 跳跃加成。
            c.ApplyJumpBoost(ch);
        }
    }

    // 背水一战代价：冲刺消耗加重、体力回复减慢。

    [HarmonyPatch(typeof(Character), "UseStamina")]
    internal static class DefianceStaminaCostPatch
    {
        static void Prefix(Character __instance, ref float __0)
        {
            ModeController c = ModeUtil.C;
            if (c == null || __instance == null || !c.DefianceActive(__instance)) return;
            // The penalty is a percentage added to the cost: a penalty of 50 turns a cost of 10
            // into 15.
            __0 = __0 * (1f + ModeRules.DefianceStaminaCostPenalty / 100f);
        }
    }

    [HarmonyPatch(typeof(Character), "AddStamina")]
    internal static class DefianceStaminaRegenPatch
    {
        static void Prefix(Character __instance, ref float __0)
        {
            ModeController c = ModeUtil.C;
            if (c == null || __instance == null || !c.DefianceActive(__instance)) return;
            // The percentage comes off regen and is floored at zero: 30 gives ×0.7, while 120
            // gives 0, not a negative amount that would drain stamina.
            __0 = __0 * Mathf.Max(0f, 1f - ModeRules.DefianceStaminaRegenPenalty / 100f);
        }
    }

    // 本地角色死亡时由本地客户端上报。
    [HarmonyPatch(typeof(Character), "RPCA_Die")]
    internal static class FleeDeathPatch
    {
        static void Postfix(Character __instance)
        {
            // The death RPC runs on every client. Only the client whose character it is calls
            // OnFleeDeath.
            if (__instance == null || !__instance.IsLocal) return;
            ModeUtil.C?.OnFleeDeath(__instance);
        }
    }

    // 食物、绷带类与角色道具（吹箭 / 救援钩爪）的使用时长调整。
    [HarmonyPatch(typeof(Item), "StartUsePrimary")]
    internal static class ItemUseSpeedPatch
    {
        // 绷带类匹配：name 含 bandage / band-aid / bandaid / plaster / medkit / firstaid / first aid。
        internal static bool IsBandageName(string lower)
        {
            // The caller must pass an already lowercased name. Matching is by substring, so any
            // name containing one of these words counts.
            return lower.Contains("bandage") || lower.Contains("band-aid")
                || lower.Contains("bandaid")
                || lower.Contains("plaster")
                || lower.Contains("medkit")
                || lower.Contains("firstaid") || lower.Contains("first aid");
        }

        static void Prefix(Item __instance)
        {
            if (__instance == null || !ModeUtil.ModeOn) return;
            Character owner = __instance.holderCharacter;
            // Only items held by the local character are adjusted, so each client rescales just
            // its own use times.
            if (owner == null || !owner.IsLocal) return;

            string rawName = __instance.name ?? string.Empty;
            string lower = rawName.ToLowerInvariant();
            bool isFood = lower.Contains("food") || lower.Contains("packaged")
                          || lower.Contains("berry") || lower.Contains("mushroom");
            bool isBandage = IsBandageName(lower);
            // A zero item ID never counts as a match, even if the role item IDs are also zero.
            bool isRoleTool = __instance.itemID != 0
                              && (__instance.itemID == RoleItems.BlowgunId
                                  || __instance.itemID == RoleItems.ClawId);
            if (!isRoleTool)
            {
                // 备用：id 不匹配时按名称识别角色道具。
                if (lower.Contains("blowgun") || lower.Contains("rescuehook")
                    || lower.Contains("rescue claw") || lower.Contains("rescueclaw"))
                    isRoleTool = true;
            }
            // Items in none of the three groups keep their use time untouched.
            if (!isFood && !isBandage && !isRoleTool) return;

            // 必须用"基准时长"计算，不能用乘过的值，否则再次进入 Prefix 时会叠乘。
            // 基准按实例缓存：第一次进 Prefix 时记下未改过的值。
            if (__instance.usingTimePrimary <= 0f) return;
            // The key is the Unity instance ID. The cached base is the first positive
            // usingTimePrimary seen for that instance and is never refreshed.
            int key = __instance.GetInstanceID();
            if (!BaseUseTimes.TryGetValue(key, out float baseTime))
            {
                baseTime = __instance.usingTimePrimary;
                BaseUseTimes[key] = baseTime;
            }

            if (isRoleTool)
            {
                // The multiplier is floored at 0.02, so the use time cannot reach zero; a 2s base
                // with a multiplier of 0.5 becomes 1s.
                __instance.usingTimePrimary = baseTime * Mathf.Max(0.02f, ModeRules.BlowgunClawUseTimeMultiplier);
            }
            else
            {
                // 致残：猎手带有致残被动时，绷带使用变慢。
                bool cripple = false;
                ModeController c = ModeUtil.C;
                if (isBandage && c != null) cripple = c.HunterHasPassive(c.State.HunterActor, HunterPassive.Cripple);

                // 使用者身上的腐坏标记：一次性消费，本次绷带使用变慢。
                bool rotMarkConsumed = false;
                if (isBandage && c != null)
                    rotMarkConsumed = c.ConsumeRotMark(ModeUtil.ActorOf(owner));

                // The Medic multiplier replaces the normal bandage one, and the cripple and rot
                // factors multiply on top. For example, 0.8 × 1.5 × 1 on a 4s base gives 4.8s.
                float bandageMul = (isBandage && c != null && c.HasPassive(SurvivorPassive.Medic)
                    ? ModeRules.MedicBandageUseTimeMultiplier
                    : ModeRules.BandageUseTimeMultiplier)
                    * (cripple ? ModeRules.CrippleBandageSpeedMultiplier : 1f)
                    * (rotMarkConsumed ? ModeRules.RotBandageTimeMultiplier : 1f);
                // Food divides by its speed multiplier, so larger values mean faster eating;
                // bandages multiply the time. Both are floored at 0.1. A name matching both food
                // and bandage is treated as food.
                __instance.usingTimePrimary = isFood
                    ? baseTime / Mathf.Max(0.1f, ModeRules.FoodUseSpeedMultiplier)
                    : baseTime * Mathf.Max(0.1f, bandageMul);
            }

            // 每个物品实例只记一次日志。
            if (Logged.Add(key))
                PeakModePlugin.Log?.LogInfo("[items] 使用速度调整：" + rawName + " "
                    + string.Format("food={0} bandage={1} roleWeapon={2} ", isFood, isBandage, isRoleTool)
                    + string.Format("base={0:0.00}s -> {1:0.00}s", baseTime, __instance.usingTimePrimary));
        }

        /// <summary>
        /// Both collections grow by one entry per distinct item instance used and are never pruned.
        /// </summary>
        private static readonly Dictionary<int, float> BaseUseTimes = new Dictionary<int, float>();
        private static readonly HashSet<int> Logged = new HashSet<int>();
    }

    // 生存者治疗调整：医疗被动增幅绷带治疗；猎手带致残被动时绷带治疗减弱。
    // 按物品 name 匹配绷带类（与 ItemUseSpeedPatch.IsBandageName 口径一致）。
    [HarmonyPatch(typeof(CharacterAfflictions), "SubtractStatus")]
    internal static class CrippleBandageHealPatch
    {
        /// <summary>是否存在「使用中的绷带且其 holder 有 Medic 被动」。
        /// 先扫描全局活动物品，再以 target.data.currentItem 为兜底。</summary>
        static bool IsActiveMedicBandage(Character target)
        {
            ModeController c = ModeUtil.C;
            if (c == null) return false;

            // ① 全局活动物品扫描
            List<Item> all = Item.ALL_ACTIVE_ITEMS;
            if (all != null)
                for (int i = 0; i < all.Count; i++)
                {
                    Item it = all[i];
                    if (it == null || it.holderCharacter == null) continue;
                    string lower = (it.name ?? string.Empty).ToLowerInvariant();
                    if (!ItemUseSpeedPatch.IsBandageName(lower)) continue;
                    if (!(it.isUsingPrimary || it.isUsingSecondary)) continue;
                    // The first in-use bandage held by any character with Medic makes this true,
                    // whoever that bandage is being applied to.
                    if (c.SurvivorHasPassive(ModeUtil.ActorOf(it.holderCharacter), SurvivorPassive.Medic)) return true;
                }

            // ② 目标自己的手上物品兜底
            Item held = target != null && target.data != null ? target.data.currentItem : null;
            if (held != null)
            {
                string lower = (held.name ?? string.Empty).ToLowerInvariant();
                // The fallback does not check isUsingPrimary or isUsingSecondary; holding a
                // bandage with Medic is enough.
                if (ItemUseSpeedPatch.IsBandageName(lower) && c.SurvivorHasPassive(ModeUtil.ActorOf(target), SurvivorPassive.Medic))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// __0 is the status type and __1 the amount subtracted. Only Injury reductions are scaled.
        /// </summary>
        static void Prefix(CharacterAfflictions __instance, CharacterAfflictions.STATUSTYPE __0, ref float __1)
        {
            if (__0 != CharacterAfflictions.STATUSTYPE.Injury) return;
            ModeController c = ModeUtil.C;
            if (c == null) return;

            Character holder = __instance != null ? __instance.character : null;
            // Only survivors are scaled; any other character heals normally.
            if (holder == null || !ModeUtil.IsSurvivor(holder)) return;

            // ① Medic：使用中的绷带来自医疗被动持有者时，治疗增幅
            if (IsActiveMedicBandage(holder))
                __1 = __1 * ModeRules.MedicBandageHealMultiplier;

            // ② Cripple：猎手带致残被动时，手上绷带的治疗减弱
            if (!c.HunterHasPassive(c.State.HunterActor, HunterPassive.Cripple)) return;

            // The cripple check looks only at the target's own held item. When both apply, the
            // Medic and cripple multipliers stack.
            Item it = holder.data != null ? holder.data.currentItem : null;
            if (it == null) return;
            string lower = (it.name ?? string.Empty).ToLowerInvariant();
            if (!ItemUseSpeedPatch.IsBandageName(lower)) return;
            __1 = __1 * ModeRules.CrippleBandageHealMultiplier;
        }
    }
}
