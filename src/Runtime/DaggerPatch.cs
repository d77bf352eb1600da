/*
 * Intercepts the engine's sacrifice action while the mode is on and routes it to the mode's dagger
 * attack. The Harmony prefix returns false on every path once the mode is enabled, so the original
 * action never runs then; with the mode off it returns true and the action runs unchanged.
 */
using HarmonyLib;
using Peak;
using PeakMode.Core;
using UnityEngine;

namespace PeakMode.Runtime
{
    /// <summary>吃匕首：它就是原版的怪笑动作，在这里截住。</summary>
    [HarmonyPatch(typeof(Action_SacrificeFriend), nameof(Action_SacrificeFriend.RunAction))]
    static class DaggerPatch
    {
        static bool Prefix(Action_SacrificeFriend __instance)
        {
            var m = ModeUtil.C;
            if (m == null || !m.ModeEnabled) return true;

            var item = __instance != null ? __instance.GetComponentInParent<Item>() : null;
            var holder = ActionHolder.Of(__instance);
            // If the action has no holder but the item is the dagger and the local player is the
            // hunter, the local character is used as the holder.
            if (holder == null && item != null && item.itemID == RoleItems.DaggerId && m.LocalActor == m.State.HunterActor)
                holder = Character.localCharacter;

            if (holder == null)
            {
                PeakModePlugin.Log?.LogWarning("[weapon] 匕首动作找不到持有者，已拦截原版");
                return false;
            }

            if (m.ShouldFreeze(holder))
            {
                PeakModePlugin.Log?.LogInfo("[weapon] 禁锢中，无法出刀");
                return false;
            }

            PeakModePlugin.Log?.LogInfo(
                $"[weapon] 献祭动作触发 holder={holder.characterName} item={item?.name}#{item?.itemID}");

            // Non-hunters and refused dagger uses both end here without attacking.
            if (!m.IsHunter(holder)) return false;
            if (!m.TryUseDagger(ModeUtil.ActorOf(holder))) return false;
            m.DoDaggerAttack(holder);
            return false;
        }
    }
}
