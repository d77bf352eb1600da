using HarmonyLib;
using UnityEngine;

namespace PeakMode.Runtime
{
    /// <summary>
    /// 不许身份道具进背包。
    /// 模组自己合法的放入走 RoleItems.StoringOwnBackpack 旁路。
    /// </summary>
    [HarmonyPatch(typeof(BackpackData), nameof(BackpackData.AddItem))]
    internal static class BackpackIdentityGuardPatch
    {
        /// <summary>
        /// Harmony binds __0 to AddItem's first argument, the item, by position.
        /// </summary>
        private static bool Prefix(Item __0)
        {
            if (RoleItems.StoringOwnBackpack || __0 == null || !ModeUtil.ModeOn)
            {
                return true;
            }

            if (!ModeWeapons.IsProtected(__0))
            {
                return true;
            }

            PeakModePlugin.Log?.LogWarning(
                $"[items] 已拦截把身份道具 {__0.name} 放入背包");
            // Returning false makes Harmony skip AddItem, so the item never enters the backpack.
            return false;
        }
    }
}
