/*
 * A postfix on Spawner.GetObjectsToSpawn edits the returned prefab list in place while the mode is
 * enabled. For Luggage spawners, rope and drink prefabs are swapped for the big lollipop. For any
 * spawner, role weapons and other suppressed prefabs are swapped for a bandage. When the
 * replacement prefab is missing or is the same object as the entry, the entry is removed instead.
 */
using System.Collections.Generic;
using HarmonyLib;
using PeakMode.Core;
using UnityEngine;

namespace PeakMode.Runtime
{
    /// <summary>
    /// 两件事：
    ///
    /// 1) 箱子（Luggage）里的绳子、饮料补给 → 换成大棒棒糖。
    /// 2) 被屏蔽的生成物（身份武器等）不生成，有创可贴时换成创可贴。
    ///
    /// 这两个替换都不用知道可生成池里排第几，逐个 prefab 判断就够了。
    /// </summary>
    [HarmonyPatch(typeof(Spawner), "GetObjectsToSpawn")]
    internal static class SpawnerFilterPatch
    {
        /// <summary>
        /// Checks the item ID first, where only DrinkId counts, then lower-cased name fragments.
        /// The Item lookup includes inactive children, so a prefab whose Item sits on a disabled
        /// child is still checked by ID.
        /// </summary>
        private static bool IsChestRopeOrDrink(GameObject go)
        {
            if (go == null || go.name == null) return false;
            string n = go.name.ToLowerInvariant();

            Item item = go.GetComponent<Item>();
            if (item == null) item = go.GetComponentInChildren<Item>(true);
            if (item != null && item.itemID != 0)
            {
                if (item.itemID == RoleItems.DrinkId) return true;          // 游侠饮料也是补给
            }

            // 运动饮料 / 能量饮料按名字认
            if (n.Contains("sports drink") || n.Contains("sportsdrink")
                || n.Contains("sports_drink") || n.Contains("energy drink")
                || n.Contains("energydrink")) return true;

            // Any name containing "rope" as a substring counts.
            if (n.Contains("rope")) return true;      // 绳子
            return false;
        }

        private static void Postfix(Spawner __instance,
            ref List<GameObject> __result)
        {
            ModeController ctrl = ModeUtil.C;
            if (ctrl == null || !ctrl.ModeEnabled) return;
            if (__result == null || __result.Count == 0) return;

            // The chest replacement applies only when the spawner is a Luggage; the suppression
            // check below applies to every spawner.
            bool inChest = __instance is Luggage;

            // Walking backwards lets RemoveAt drop an entry without shifting the entries still to
            // be visited.
            for (int i = __result.Count - 1; i >= 0; i--)
            {
                GameObject go = __result[i];
                if (go == null) continue;

                if (inChest && IsChestRopeOrDrink(go))
                {
                    GameObject lollipop = RoleItems.BigLollipop != null
                        ? RoleItems.BigLollipop.gameObject : null;
                    if (lollipop != null && lollipop != go) __result[i] = lollipop;
                    else __result.RemoveAt(i);
                    SpawnSuppressor.LogSuppressed("箱子替换：" + go.name + " -> 大棒棒糖");
                    // An entry handled as a chest item skips the suppression check, so it is
                    // replaced at most once.
                    continue;
                }

                if (SpawnSuppressor.IsRoleWeapon(go) || SpawnSuppressor.ShouldSuppress(go))
                {
                    GameObject bandage = RoleItems.Bandage != null
                        ? RoleItems.Bandage.gameObject : null;
                    if (bandage != null && bandage != go) __result[i] = bandage;
                    else __result.RemoveAt(i);

                    SpawnSuppressor.LogSuppressed(go.name);
                }
            }
        }
    }
}
