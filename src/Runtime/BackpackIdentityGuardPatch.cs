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
        /// Harmony binds __1 to AddItem's second argument by position.
        /// </summary>
        private static bool Prefix(Item __1)
        {
            if (RoleItems.StoringOwnBackpack || __1 == null || !ModeUtil.ModeOn)
            {
                return true;
            }

            if (!ModeWeapons.IsProtected(__1))
            {
                return true;
            }

            PeakModePlugin.Log?.LogWarning(
                $"[items] 已拦截把身份道具 {__1.name} 放入背包");
            // Returning false makes Harmony skip AddItem, so the item never enters the backpack.
            return false;
        }
    }
}
