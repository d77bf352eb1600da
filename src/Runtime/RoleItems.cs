/*
 * Finds and caches seven item prefabs that the mode hands out: blowgun, ritual dagger, drink,
 * rescue claw, bandage, backpack and big lollipop. It then uses them to check, grant and purge
 * inventory items. Each prefab property calls Search, which rescans at most once every three
 * seconds until all seven are cached, and the Id and Name properties build on those properties.
 * Granting (EnsureFor, EnsureBackpack) and purging run only on the Photon master client, which
 * adds items through Player.AddItem, refreshes carry weight and pushes inventory to other clients
 * with SyncInventory. The shared static state is the prefab cache, the log-throttle timers and the
 * set of actors already given a backpack.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using Peak;
using PeakMode.Core;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;
using Zorro.Core.Serizalization;

namespace PeakMode.Runtime
{
    internal static class RoleItems
    {
        /// <summary>
        /// Cached prefabs; null means not yet found, and SearchCore keeps rescanning while any one
        /// of them is null.
        /// </summary>
        static Item _blowgun, _dagger, _drink, _claw, _bandage, _backpack, _bigLollipop;
        /// <summary>
        /// _nextSearchAt limits rescans to one per three seconds. _nextEnsureLogAt limits warnings
        /// to one per five seconds and is shared by LogFallback and EnsureFor, so a warning from
        /// one silences the other for that window.
        /// </summary>
        static float _nextSearchAt, _nextEnsureLogAt;
        /// <summary>
        /// Make the found-weapons and missing-weapons summaries log once each until Reset clears
        /// them.
        /// </summary>
        static bool _loggedFound, _loggedMissing;
        /// <summary>
        /// Limits the search exception log to its first occurrence; Reset does not clear it.
        /// </summary>
        static bool _loggedError;
        /// <summary>
        /// True only while TryStoreInBackpack is inside BackpackData.AddItem, so other code running
        /// during that call can tell this store apart from others.
        /// </summary>
        internal static bool StoringOwnBackpack;

        /// <summary>
        /// Clears the cache and zeroes the rescan timer, so the next property access scans at once
        /// and logs its summaries again. Backpack tracking, _loggedError and _nextEnsureLogAt are
        /// left unchanged.
        /// </summary>
        internal static void Reset()
        {
            _blowgun = null; _dagger = null; _drink = null; _claw = null; _bandage = null;
            _backpack = null; _bigLollipop = null;
            _nextSearchAt = 0f; _loggedFound = false; _loggedMissing = false;
        }

        /// <summary>
        /// Wraps SearchCore so a failing scan never reaches the property getters; a getter then
        /// returns whatever was cached before the failure.
        /// </summary>
        static void Search()
        {
            try { SearchCore(); }
            catch (Exception e)
            {
                if (_loggedError) return;
                _loggedError = true;
                PeakModePlugin.Log?.LogError("[items] 预制体搜索异常：" + e);
            }
        }

        static void SearchCore()
        {
            // Once all seven prefabs are cached, every later call returns here without touching
            // the timer.
            if (_blowgun != null && _dagger != null && _drink != null && _claw != null &&
                _bandage != null && _backpack != null && _bigLollipop != null) return;
            // Rescan throttle: a scan at Time.time 10.0 sets the next allowed scan to 13.0, and
            // accesses before then return the cache unchanged.
            if (Time.time < _nextSearchAt) return;
            _nextSearchAt = Time.time + 3f;

            var list = new List<Item>();
            var seen = new HashSet<int>();
            int scanned = 0;

            // Candidates come from Item.ALL_ITEMS first. The Resources scan, which can also see
            // loaded objects not in that list, runs only if the first pass produced no dart or
            // dagger candidates.
            var all = Item.ALL_ITEMS;
            if (all != null)
                for (int i = 0; i < all.Count; i++)
                {
                    scanned++;
                    Collect(all[i], list, seen);
                }
            if (list.Count == 0)
            {
                var found = Resources.FindObjectsOfTypeAll<Item>();
                for (int i = 0; i < found.Length; i++)
                {
                    scanned++;
                    Collect(found[i], list, seen);
                }
            }

            // Builds a log line listing every candidate as name#id with [dart] or [dagger] tags;
            // it is used only in the summaries below.
            var sb = new StringBuilder();
            for (int i = 0; i < list.Count; i++)
            {
                var it = list[i];
                sb.Append(it.name).Append('#').Append(it.itemID);
                if (HasDart(it)) sb.Append("[dart]");
                if (HasDagger(it)) sb.Append("[dagger]");
                sb.Append("  ");
            }

            // Blowgun and dagger are picked from the candidates. The other five go through
            // ItemDatabase by name, each in its own try, so one failing lookup leaves the rest
            // intact.
            _blowgun = Pick(list, new[] { "blowgun", "blow", "dart" }, dart: true);
            _dagger = Pick(list, new[] { "ritualdagger", "ritual", "dagger" }, dart: false);
            try { _drink = PickDrink(); }
            catch (Exception e) { PeakModePlugin.Log?.LogWarning("[items] 运动饮料查找失败：" + e.GetType().Name); }
            try { _claw = PickClaw(); }
            catch (Exception e) { PeakModePlugin.Log?.LogWarning("[items] 救援抓钩查找失败：" + e.GetType().Name); }
            try { _bandage = PickBandage(); }
            catch (Exception e) { PeakModePlugin.Log?.LogWarning("[items] 绷带查找失败：" + e.GetType().Name); }
            try { _backpack = PickBackpack(); }
            catch (Exception e) { PeakModePlugin.Log?.LogWarning("[items] 背包查找失败：" + e.GetType().Name); }
            try { _bigLollipop = PickBigLollipop(); }
            catch (Exception e) { PeakModePlugin.Log?.LogWarning("[items] 大棒棒糖查找失败：" + e.GetType().Name); }

            string blowDesc = _blowgun != null ? _blowgun.name + "#" + _blowgun.itemID : "NOT FOUND";
            string daggerDesc = _dagger != null ? _dagger.name + "#" + _dagger.itemID : "NOT FOUND";
            string drinkDesc = _drink != null ? _drink.name + "#" + _drink.itemID : "NOT FOUND";
            string clawDesc = _claw != null ? _claw.name + "#" + _claw.itemID : "NOT FOUND";

            // Summary logging looks only at blowgun and dagger; a missing drink or claw shows as
            // NOT FOUND in the found line but never triggers the warning.
            if (_blowgun != null && _dagger != null && !_loggedFound)
            {
                _loggedFound = true;
                PeakModePlugin.Log?.LogInfo(string.Format("[items] scanned {0} items, {1} candidates: {2}", scanned, list.Count, sb));
                PeakModePlugin.Log?.LogInfo("[items] chosen blowgun=" + blowDesc + ", dagger=" + daggerDesc + ", drink=" + drinkDesc + ", claw=" + clawDesc);
            }
            else if ((_blowgun == null || _dagger == null) && !_loggedMissing)
            {
                _loggedMissing = true;
                PeakModePlugin.Log?.LogWarning("[items] 暂未找齐武器（blowgun=" + blowDesc + ", dagger=" + daggerDesc + "），" + string.Format("已有候选：{0}", sb));
            }
        }

        /// <summary>
        /// For every live item instance that has the dagger's id and is held by the given
        /// character, disables its Action_SacrificeFriend component, including one on an inactive
        /// child. Returns early when no dagger prefab is known (id 0); reading DaggerId may itself
        /// trigger a scan.
        /// </summary>
        internal static void DisableVanillaDagger(Character local)
        {
            if (local == null || DaggerId == 0) return;
            var all = Item.ALL_ITEMS;
            if (all == null) return;
            for (int i = 0; i < all.Count; i++)
            {
                var it = all[i];
                if (it == null || it.itemID != DaggerId || it.holderCharacter != local) continue;
                var sacrifice = it.GetComponentInChildren<Action_SacrificeFriend>(true);
                if (sacrifice != null && sacrifice.enabled)
                {
                    sacrifice.enabled = false;
                    PeakModePlugin.Log?.LogInfo("[items] 已禁用匕首的原版献祭组件");
                }
            }
        }

        /// <summary>
        /// Tries the exact ItemDatabase names in order, then takes the first ALL_ITEMS entry whose
        /// lowercased name contains a keyword. Both passes treat itemID 0 as not found.
        /// </summary>
        static Item PickBandage()
        {
            var exact = new[] { "Bandage", "Bandages", "Band_Aid", "BandAid", "Plaster" };
            for (int k = 0; k < exact.Length; k++)
            {
                Item it = null;
                if (ItemDatabase.TryGetItem(exact[k], ref it) && it != null && it.itemID != 0) return it;
            }

            var all = Item.ALL_ITEMS;
            if (all == null) return null;
            for (int i = 0; i < all.Count; i++)
            {
                var it = all[i];
                if (it == null || it.name == null || it.itemID == 0) continue;
                string n = it.name.ToLowerInvariant();
                if (n.Contains("bandage") || n.Contains("band-aid") || n.Contains("plaster")) return it;
            }
            return null;
        }

        /// <summary>
        /// Same two-pass lookup as PickBandage, but it logs which exact name matched.
        /// </summary>
        static Item PickBackpack()
        {
            string[] exact = { "Backpack", "BackPack", "Back Pack", "Rucksack" };
            for (int k = 0; k < exact.Length; k++)
            {
                Item byName = null;
                if (ItemDatabase.TryGetItem(exact[k], ref byName) && byName != null && byName.itemID != 0)
                {
                    PeakModePlugin.Log?.LogInfo(string.Format("[items] 背包：数据库命中 \"{0}\" -> {1}#{2}", exact[k], byName.name, byName.itemID));
                    return byName;
                }
            }

            var all = Item.ALL_ITEMS;
            if (all == null) return null;
            for (int i = 0; i < all.Count; i++)
            {
                var it = all[i];
                if (it == null || it.name == null || it.itemID == 0) continue;
                string n = it.name.ToLowerInvariant();
                if (n.Contains("backpack") || n.Contains("back pack") || n.Contains("rucksack")) return it;
            }
            return null;
        }

        /// <summary>
        /// The last exact name and the last keyword, "lollipop", also accept any plain lollipop
        /// when no big one is found.
        /// </summary>
        static Item PickBigLollipop()
        {
            string[] exact = { "Big Lollipop", "BIG LOLLIPOP", "BigLollipop", "Lollipop" };
            for (int k = 0; k < exact.Length; k++)
            {
                Item byName = null;
                if (ItemDatabase.TryGetItem(exact[k], ref byName) && byName != null && byName.itemID != 0)
                {
                    PeakModePlugin.Log?.LogInfo(string.Format("[items] 大棒棒糖：数据库命中 \"{0}\" -> {1}#{2}", exact[k], byName.name, byName.itemID));
                    return byName;
                }
            }

            var all = Item.ALL_ITEMS;
            if (all == null) return null;
            for (int i = 0; i < all.Count; i++)
            {
                var it = all[i];
                if (it == null || it.name == null || it.itemID == 0) continue;
                string n = it.name.ToLowerInvariant();
                if (n.Contains("big lollipop") || n.Contains("biglollipop") || n.Contains("lollipop")) return it;
            }
            return null;
        }

        /// <summary>
        /// Same two-pass lookup; the fallback takes the first item whose lowercased name contains
        /// "rescue".
        /// </summary>
        static Item PickClaw()
        {
            // 原版的 ID 是 RescueHook；保留一些近义名兜底
            string[] exact = { "RescueHook", "Rescue Hook", "RescueClaw", "Rescue Claw" };
            for (int k = 0; k < exact.Length; k++)
            {
                Item byName = null;
                if (ItemDatabase.TryGetItem(exact[k], ref byName) && byName != null && byName.itemID != 0)
                {
                    PeakModePlugin.Log?.LogInfo(string.Format("[items] 救援抓钩：数据库命中 \"{0}\" -> {1}#{2}", exact[k], byName.name, byName.itemID));
                    return byName;
                }
            }

            var all = Item.ALL_ITEMS;
            if (all == null) return null;
            for (int i = 0; i < all.Count; i++)
            {
                var it = all[i];
                if (it == null || it.name == null || it.itemID == 0) continue;
                if (it.name.ToLowerInvariant().Contains("rescue")) return it;
            }
            return null;
        }

        /// <summary>
        /// 找运动饮料：优先精确名字，其次模糊匹配。只读：不改预制体任何字段。
        /// </summary>
        static Item PickDrink()
        {
            // Exact names are tried in this order, and the first database hit wins.
            string[] exact = { "Sports Drink", "SportsDrink", "Sports_Drink", "sports drink", "sportsdrink", "sports_drink", "Energy Drink", "EnergyDrink", "Energy_Drink", "energy drink", "energydrink", "energy_drink" };
            for (int k = 0; k < exact.Length; k++)
            {
                Item byName = null;
                if (ItemDatabase.TryGetItem(exact[k], ref byName) && byName != null && byName.itemID != 0)
                {
                    PeakModePlugin.Log?.LogInfo(string.Format("[items] 运动饮料：数据库命中 \"{0}\" -> {1}#{2}", exact[k], byName.name, byName.itemID));
                    return byName;
                }
            }

            var all = Item.ALL_ITEMS;
            if (all == null) return null;
            // Keyword order outranks list order because the outer loop runs over keywords. An item
            // named "Sports Drink Can" later in the list beats an earlier "Energy Bar", because
            // "sports drink" is checked before "energy".
            string[] keywords = { "sports drink", "sportsdrink", "sports_drink", "energy", "drink", "soda", "cola", "coffee", "tea", "juice" };
            for (int k = 0; k < keywords.Length; k++)
            {
                for (int i = 0; i < all.Count; i++)
                {
                    var it = all[i];
                    if (it == null || it.name == null || it.itemID == 0) continue;
                    if (it.name.ToLowerInvariant().Contains(keywords[k])) return it;
                }
            }
            return null;
        }

        /// <summary>
        /// Adds an item to the candidates only if it has a nonzero id, has not been seen before and
        /// carries a dart or sacrifice action. Items are matched by Unity instance id, so the same
        /// object found by both scans counts once.
        /// </summary>
        static void Collect(Item item, List<Item> list, HashSet<int> seen)
        {
            if (item == null || item.itemID == 0) return;
            if (!seen.Add(item.GetInstanceID())) return;
            if (!HasDart(item) && !HasDagger(item)) return;
            list.Add(item);
        }
        /// <summary>
        /// Both checks also search inactive children.
        /// </summary>
        static bool HasDart(Item item) { return item != null && item.GetComponentInChildren<Action_RaycastDart>(true) != null; }
        static bool HasDagger(Item item) { return item != null && item.GetComponentInChildren<Action_SacrificeFriend>(true) != null; }

        /// <summary>
        /// Keyword priority comes first. With the blowgun keywords, a list [DartPistol, Blowgun]
        /// where both have darts returns Blowgun, because "blowgun" is tried before "dart". If no
        /// name matches, it returns the first candidate with the required component, or null.
        /// </summary>
        static Item Pick(List<Item> list, string[] keywords, bool dart)
        {
            for (int k = 0; k < keywords.Length; k++)
                for (int i = 0; i < list.Count; i++)
                {
                    var it = list[i];
                    if ((dart ? !HasDart(it) : !HasDagger(it))) continue;
                    if (it.name != null && it.name.ToLowerInvariant().Contains(keywords[k])) return it;
                }
            for (int i = 0; i < list.Count; i++)
                if (dart ? HasDart(list[i]) : HasDagger(list[i])) return list[i];
            return null;
        }

        /// <summary>
        /// Each getter runs Search before returning, so just reading a property can trigger a
        /// throttled rescan and its logging.
        /// </summary>
        internal static Item Blowgun { get { Search(); return _blowgun; } }
        internal static Item Dagger { get { Search(); return _dagger; } }
        internal static Item EnergyDrink { get { Search(); return _drink; } }
        internal static Item RescueClaw { get { Search(); return _claw; } }
        internal static Item Bandage { get { Search(); return _bandage; } }
        internal static Item Backpack { get { Search(); return _backpack; } }
        internal static Item BigLollipop { get { Search(); return _bigLollipop; } }
        /// <summary>
        /// Return "NOT FOUND" instead of null, matching the text of the summary log.
        /// </summary>
        internal static string BlowgunName { get { return Blowgun != null ? Blowgun.name : "NOT FOUND"; } }
        internal static string DaggerName { get { return Dagger != null ? Dagger.name : "NOT FOUND"; } }
        internal static string DrinkName { get { return EnergyDrink != null ? EnergyDrink.name : "NOT FOUND"; } }
        internal static string ClawName { get { return RescueClaw != null ? RescueClaw.name : "NOT FOUND"; } }
        /// <summary>
        /// 0 stands for no prefab; the lookups above already treat itemID 0 as invalid.
        /// </summary>
        internal static ushort BlowgunId { get { return Blowgun != null ? Blowgun.itemID : (ushort)0; } }
        internal static ushort DaggerId { get { return Dagger != null ? Dagger.itemID : (ushort)0; } }
        internal static ushort DrinkId { get { return EnergyDrink != null ? EnergyDrink.itemID : (ushort)0; } }
        internal static ushort ClawId { get { return RescueClaw != null ? RescueClaw.itemID : (ushort)0; } }
        internal static ushort BackpackId { get { return Backpack != null ? Backpack.itemID : (ushort)0; } }

        /// <summary>
        /// True if the player holds the prefab in a hand slot or in their own backpack. It is also
        /// true if any character's backpack contains it, so an item stashed in someone else's
        /// backpack still counts.
        /// </summary>
        internal static bool HasItem(Player player, Item prefab)
        {
            if (FindSlot(player, prefab) >= 0) return true;
            return FindInAnyBackpack(prefab);
        }

        /// <summary>
        /// Scans the backpack of every character that has a player; a null prefab matches nothing.
        /// </summary>
        static bool FindInAnyBackpack(Item prefab)
        {
            if (prefab == null) return false;
            var all = Character.AllCharacters;
            if (all == null) return false;
            for (int i = 0; i < all.Count; i++)
            {
                var c = all[i];
                var p = c != null ? c.player : null;
                if (p == null) continue;
                var bp = GetBackpackData(p);
                if (bp == null || bp.itemSlots == null) continue;
                for (int s = 0; s < bp.itemSlots.Length; s++)
                {
                    var slot = bp.itemSlots[s];
                    if (slot != null && !slot.IsEmpty() && slot.prefab == prefab) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the itemSlotID of the first hand slot holding the prefab. Failing that, it
        /// returns 1000 plus the index of the first matching backpack slot (backpack slot 2 gives
        /// 1002), or else -1. Callers must read values of 1000 and up as backpack positions.
        /// </summary>
        internal static int FindSlot(Player player, Item prefab)
        {
            if (player == null || prefab == null) return -1;

            var itemSlots = player.itemSlots;
            if (itemSlots != null)
                for (int i = 0; i < itemSlots.Length; i++)
                {
                    var s = itemSlots[i];
                    if (s != null && !s.IsEmpty() && s.prefab == prefab) return s.itemSlotID;
                }

            var bp = GetBackpackData(player);
            if (bp != null && bp.itemSlots != null)
                for (int i = 0; i < bp.itemSlots.Length; i++)
                {
                    var s = bp.itemSlots[i];
                    if (s != null && !s.IsEmpty() && s.prefab == prefab) return 1000 + i;
                }
            return -1;
        }

        /// <summary>
        /// Hunters always get the dagger. Survivors get the drink or claw for those kinds, falling
        /// back to the blowgun with a throttled warning when that prefab is missing, and every
        /// other kind gets the blowgun. The result is null only when the chosen prefab or its
        /// fallback is also missing.
        /// </summary>
        internal static Item PrefabFor(bool hunter, SurvivorItemKind kind)
        {
            if (hunter) return Dagger;
            switch (kind)
            {
                case SurvivorItemKind.EnergyDrink:
                    if (EnergyDrink != null) return EnergyDrink;
                    LogFallback("运动饮料");
                    return Blowgun;
                case SurvivorItemKind.RescueClaw:
                    if (RescueClaw != null) return RescueClaw;
                    LogFallback("救援抓钩");
                    return Blowgun;
                default:
                    return Blowgun;
            }
        }

        /// <summary>
        /// Shares _nextEnsureLogAt with EnsureFor, so at most one of these warnings appears per
        /// five seconds.
        /// </summary>
        static void LogFallback(string label)
        {
            if (Time.time < _nextEnsureLogAt) return;
            _nextEnsureLogAt = Time.time + 5f;
            PeakModePlugin.Log?.LogWarning("[items] 没找到" + label + "预制体，退回吹箭筒");
        }

        /// <summary>
        /// Uses the same prefab choice as EnsureFor, so for a survivor whose drink is missing, this
        /// checks for a blowgun.
        /// </summary>
        internal static bool HasRoleItem(Player player, bool hunter, SurvivorItemKind kind)
        {
            return HasItem(player, PrefabFor(hunter, kind));
        }

        // 每个角色只尝试补发一次背包（仅主机执行）。
        static readonly HashSet<int> _backpackGranted = new HashSet<int>();

        /// <summary>
        /// Runs on the master client only. Returns true when the backpack slot is occupied after
        /// the call. Returns false when the actor is already recorded, no backpack prefab is known,
        /// or AddItem did not fill the backpack slot.
        /// </summary>
        internal static bool EnsureBackpack(Player player)
        {
            if (player == null || !PhotonNetwork.IsMasterClient) return false;
            int actor = ModeUtil.ActorOf(player.character);
            if (player.backpackSlot != null && !player.backpackSlot.IsEmpty())
            {
                if (actor != 0) _backpackGranted.Add(actor);
                return true;
            }
            // An actor is recorded once they have held or been given a backpack. Once recorded, a
            // backpack they later lose is not re-granted until ForgetBackpack or ResetBackpackTracking
            // removes them. Actor 0 is never recorded, so such players are retried on every call.
            if (actor != 0 && _backpackGranted.Contains(actor)) return false;
            Item prefab = Backpack;
            if (prefab == null) return false;
            ItemSlot slot;
            if (player.AddItem(prefab.itemID, null, out slot))
            {
                // Recorded on any success, so a backpack that AddItem put in a hand slot is not
                // given again on the next call.
                if (actor != 0) _backpackGranted.Add(actor);
                // AddItem can succeed without filling the backpack slot; only when it does fill it
                // is the grant logged, the weight refreshed and true returned.
                if (player.backpackSlot != null && !player.backpackSlot.IsEmpty())
                {
                    PeakModePlugin.Log?.LogInfo("[items] granted backpack " + prefab.name + " to " + player.name);
                    RefreshWeight(player);
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Lets the given actor receive a backpack again on the next EnsureBackpack call; actor 0
        /// is ignored because it is never recorded.
        /// </summary>
        internal static void ForgetBackpack(int actor)
        {
            if (actor != 0) _backpackGranted.Remove(actor);
        }
        /// <summary>
        /// Also zeroes the purge timer, so the next PurgeIdentityItemsFromBackpacks call scans
        /// immediately.
        /// </summary>
        internal static void ResetBackpackTracking() { _backpackGranted.Clear(); _nextPurgeAt = 0f; }

        /// <summary>
        /// Earliest Time.time at which the next purge may run.
        /// </summary>
        static float _nextPurgeAt;

        /// <summary>
        /// 扫各角色背包里的身份道具，就地清出并同步背包。仅主机执行，每 0.5 秒一次。
        /// </summary>
        internal static void PurgeIdentityItemsFromBackpacks()
        {
            if (!PhotonNetwork.IsMasterClient) return;
            if (Time.time < _nextPurgeAt) return;
            _nextPurgeAt = Time.time + 0.5f;
            var all = Character.AllCharacters;
            if (all == null) return;
            for (int i = 0; i < all.Count; i++)
            {
                var c = all[i];
                var p = c != null ? c.player : null;
                if (p == null) continue;
                var bp = GetBackpackData(p);
                if (bp == null || bp.itemSlots == null) continue;
                // Tracks removals so each player's inventory is synced once, after all their
                // protected items are emptied, rather than once per slot.
                bool purged = false;
                for (int s = 0; s < bp.itemSlots.Length; s++)
                {
                    var slot = bp.itemSlots[s];
                    if (slot == null || slot.IsEmpty()) continue;
                    var prefab = slot.prefab;
                    // Only prefabs that ModeWeapons.IsProtected reports are removed; every other
                    // item stays in the backpack.
                    if (prefab == null || !ModeWeapons.IsProtected(prefab)) continue;
                    slot.EmptyOut();
                    purged = true;
                    PeakModePlugin.Log?.LogWarning("[items] " + p.name + " 的背包里发现身份道具 " + prefab.name + "，已移出（原主会重新获得一把）");
                }
                if (purged) SyncInventory(p);
            }
        }

        /// <summary>
        /// Serializes the hand slots, backpack slot and temporary slot into one InventorySyncData
        /// payload. It sends that payload with SyncInventoryRPC to every other client through the
        /// player's PhotonView. It does nothing without a backpack slot or a view, and any
        /// exception is logged instead of thrown.
        /// </summary>
        internal static void SyncInventory(Player player)
        {
            try
            {
                if (player == null || player.backpackSlot == null) return;
                byte[] data = IBinarySerializable.ToManagedArray(new InventorySyncData(player.itemSlots, player.backpackSlot, player.tempFullSlot));
                PhotonView pv = player.GetComponent<PhotonView>();
                if (pv == null) return;
                pv.RPC("SyncInventoryRPC", RpcTarget.Others, new object[] { data, true });
            }
            catch (Exception e)
            {
                PeakModePlugin.Log?.LogWarning("[items] 背包同步失败：" + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>
        /// Invokes UpdateWeight on the character's afflictions by reflection through Harmony's
        /// Traverse, so carry weight reflects an item just added.
        /// </summary>
        static void RefreshWeight(Player player)
        {
            var character = player != null ? player.character : null;
            var afflictions = character != null && character.refs != null ? character.refs.afflictions : null;
            if (afflictions != null) Traverse.Create(afflictions).Method("UpdateWeight").GetValue();
        }

        /// <summary>
        /// Returns null when the player has no backpack, its data is missing, or it holds no
        /// BackpackData entry; callers treat null as having no usable backpack.
        /// </summary>
        static BackpackData GetBackpackData(Player player)
        {
            BackpackSlot slot = player != null ? player.backpackSlot : null;
            if (slot == null || slot.IsEmpty() || slot.data == null) return null;
            BackpackData data;
            return slot.data.TryGetDataEntry(DataEntryKey.BackpackData, out data) ? data : null;
        }

        internal static bool HasBackpackSpace(Player player)
        {
            BackpackData data = GetBackpackData(player);
            return data != null && data.HasFreeSlot();
        }

        /// <summary>
        /// Puts the item into the first empty slot of the player's own backpack, and returns false
        /// without a backpack, prefab, instance data or free slot. StoringOwnBackpack is cleared in
        /// finally even if AddItem throws. True is returned once AddItem has been called, without
        /// rechecking the slot.
        /// </summary>
        internal static bool TryStoreInBackpack(Player player, Item prefab, ItemInstanceData instanceData)
        {
            BackpackData data = GetBackpackData(player);
            if (data == null || prefab == null || instanceData == null || !data.HasFreeSlot()) return false;
            for (int i = 0; i < data.itemSlots.Length; i++)
            {
                if (data.itemSlots[i] != null && data.itemSlots[i].IsEmpty())
                {
                    StoringOwnBackpack = true;
                    try { data.AddItem(prefab, instanceData, (byte)i); }
                    finally { StoringOwnBackpack = false; }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Grants a role item on the master client, in this order: resolve the prefab, force the
        /// claw's carry weight, and return true if HasItem already finds the item anywhere. It then
        /// requires at least one empty hand slot (backpack space does not count) and calls AddItem.
        /// Failures are logged at most once per five seconds through the shared timer.
        /// </summary>
        internal static bool EnsureFor(Player player, bool hunter, SurvivorItemKind kind = SurvivorItemKind.Blowgun)
        {
            if (player == null) return false;
            if (!PhotonNetwork.IsMasterClient) return false;

            Item prefab = PrefabFor(hunter, kind);
            if (prefab == null)
            {
                if (Time.time >= _nextEnsureLogAt)
                {
                    _nextEnsureLogAt = Time.time + 5f;
                    PeakModePlugin.Log?.LogWarning(string.Format("[items] ensure 失败：{0} 预制体为空", kind));
                }
                return false;
            }
            // This runs before the HasItem check, so the claw's weight is set even for players who
            // already carry one.
            if (prefab == RescueClaw)
                RoleItemWeightPatch.ForceCarryWeight(prefab, ModeRules.ClawCarryWeight);

            if (HasItem(player, prefab)) return true;

            bool hasEmpty = false;
            var itemSlots = player.itemSlots;
            if (itemSlots != null)
                for (int i = 0; i < itemSlots.Length; i++)
                    if (itemSlots[i] != null && itemSlots[i].IsEmpty()) { hasEmpty = true; break; }

            if (!hasEmpty)
            {
                if (Time.time >= _nextEnsureLogAt)
                {
                    _nextEnsureLogAt = Time.time + 5f;
                    PeakModePlugin.Log?.LogWarning(string.Format("[items] ensure 失败：背包没有空位（{0}）", kind));
                }
                return false;
            }

            ushort id = prefab.itemID;
            if (id == 0) return false;
            ItemSlot got;
            if (player.AddItem(id, null, out got) && got != null)
            {
                // An item that lands in the temporary held slot is not counted as granted: the
                // method returns false and nothing is removed.
                if (got == player.tempFullSlot)
                {
                    PeakModePlugin.Log?.LogWarning("[items] 补发落到了手持临时位，已忽略");
                    return false;
                }
                PeakModePlugin.Log?.LogInfo(string.Format("[items] granted {0} to {1} slot {2}", prefab.name, player.name, got.itemSlotID));

                RefreshWeight(player);
                return true;
            }
            if (Time.time >= _nextEnsureLogAt)
            {
                _nextEnsureLogAt = Time.time + 5f;
                PeakModePlugin.Log?.LogWarning(string.Format("[items] ensure 失败：AddItem({0}#{1}) 返回 false", prefab.name, id));
            }
            return false;
        }

        /// <summary>
        /// Acts only for the local character, then grants to Player.localPlayer. Because EnsureFor
        /// also requires the master client, this grants only when the local player is the master.
        /// </summary>
        internal static void Ensure(Character character, bool hunter, SurvivorItemKind kind = SurvivorItemKind.Blowgun)
        {
            if (character == null || !character.IsLocal) return;
            Player player = Player.localPlayer;
            EnsureFor(player, hunter, kind);
        }
    }
}
