/*
 * Manages the round's role items for the local player and, on the master client, for every player.
 * When a round enters HeadStart, the per-round choice state is reset. Survivors then pick an item
 * by hotkey within a real-time window. The choice goes to the host, which records it in
 * _actorChoices, grants the item, and starts the hunter freeze once every survivor has chosen.
 * Every two seconds the host re-ensures items for all living players, while each client requests
 * only its own missing item. Item use is gated by per-actor next-use tables, or in charge mode by
 * a local charge counter, and the drink applies its effects through hooked item events with a
 * key-press fallback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using HarmonyLib;
using PeakMode.Core;
using Peak.Afflictions;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using Random = UnityEngine.Random;

namespace PeakMode.Runtime
{
    /// <summary>
    /// 吹爆猎人 (PeakMode) — BepInEx 联机模组。
    /// 求生者互为队友；一名猎人追猎全员。
    /// </summary>
    public partial class ModeController : MonoBehaviour
    {
        // 全局菜单（暂停、选项等）探测：直接读游戏自己的菜单状态。
        private static bool IsGameMenuOpen()
        {
            // Three sources are checked in order: any open MenuWindow, then the cached pause menu,
            // then the cursor state as a last resort.
            List<MenuWindow> windows = MenuWindow.AllActiveWindows;
            if (windows != null)
            {
                for (int i = 0; i < windows.Count; i++)
                {
                    MenuWindow w = windows[i];
                    if (w != null && w.isOpen)
                    {
                        return true;
                    }
                }
            }

            // 暂停菜单用缓存按需发现。
            if (_pauseMenuCache == null && Time.unscaledTime >= _nextPauseMenuSearchAt)
            {
                // While nothing is cached, the scene search runs at most once every 2 real
                // seconds. Unscaled time keeps advancing when timeScale is 0, and including
                // inactive objects finds the pause menu even while it is hidden.
                _nextPauseMenuSearchAt = Time.unscaledTime + 2f;
                _pauseMenuCache = UnityEngine.Object.FindFirstObjectByType<PauseMainMenu>(FindObjectsInactive.Include);
            }
            if (_pauseMenuCache != null && _pauseMenuCache.mainMenu != null && _pauseMenuCache.mainMenu.isOpen)
            {
                return true;
            }

            // 兜底：游戏为驱动 UI 会把光标设为可见且未锁定。
            return UnityEngine.Cursor.visible && UnityEngine.Cursor.lockState != CursorLockMode.Locked;
        }

        /// <summary>
        /// Draws a cooldown bar over the hotbar slot that holds the local role item. Every early
        /// exit hides the bar so it never lingers. Checks run in this order: paused or menu open,
        /// mode inactive, no local actor or player, survivor in charge mode, then the role-specific
        /// lookup.
        /// </summary>
        private void UpdateSlotCooldownUi()
        {
            // A time scale at or below 0.0001 counts as paused.
            if (Time.timeScale <= 0.0001f || IsGameMenuOpen())
            {
                _slotUi.Hide();
                return;
            }
            if (!ModeUtil.Active)
            {
                _slotUi.Hide();
                return;
            }
            int actor = LocalActor;
            Player player = Player.localPlayer;
            if (actor == 0 || player == null)
            {
                _slotUi.Hide();
                return;
            }

            // 蓄能模式下求生者不显示冷却条。
            if (_itemChargeMode && State.HunterActor != actor)
            {
                // Charge-mode survivors spend charges instead of the per-actor tables, so there is
                // no cooldown to draw for them.
                _slotUi.Hide();
                return;
            }

            // The hunter always reads the dagger. A survivor reads the drink or claw only if that
            // kind was chosen and its item id is non-zero. Everything else, including a chosen
            // item whose id is 0, falls back to the blowgun.
            float remaining;
            float cooldown;
            Item itemRef;
            if (State.HunterActor == actor)
            {
                remaining = DaggerCooldownRemaining(actor);
                cooldown = EffectiveDaggerCooldownSeconds;
                itemRef = RoleItems.Dagger;
            }
            else if (_survivorChoice == SurvivorItemKind.EnergyDrink && RoleItems.DrinkId != 0)
            {
                remaining = DrinkCooldownRemaining(actor);
                cooldown = EffectiveDrinkCooldownSeconds;
                itemRef = RoleItems.EnergyDrink;
            }
            else if (_survivorChoice == SurvivorItemKind.RescueClaw && RoleItems.ClawId != 0)
            {
                remaining = ClawCooldownRemaining(actor);
                cooldown = EffectiveClawCooldownSeconds;
                itemRef = RoleItems.RescueClaw;
            }
            else
            {
                remaining = DartCooldownRemaining(actor);
                cooldown = EffectiveDartCooldownSeconds;
                itemRef = RoleItems.Blowgun;
            }

            // Leftovers at or under 0.01 s, a non-positive cooldown, or a missing item reference
            // all leave nothing to draw.
            if (remaining <= 0.01f || cooldown <= 0f || itemRef == null)
            {
                _slotUi.Hide();
                return;
            }

            // 定位角色专属 slot，把条画在槽位物品头顶。
            int slot = RoleItems.FindSlot(player, itemRef);
            GUIManager ui = GUIManager.instance;
            // A negative slot means the item is not in the hotbar. The index is also
            // bounds-checked against GUIManager's item array before its rectTransform is used.
            if (slot < 0 || ui == null || ui.items == null || slot >= ui.items.Length || ui.items[slot] == null)
            {
                _slotUi.Hide();
                return;
            }

            _slotUi.Show(ui.items[slot].rectTransform, remaining, cooldown);
        }


        /// <summary>
        /// Acts only on a phase transition, compared against _lastPhase. HeadStart resets
        /// everything a survivor decided last round. Lobby, Ended and Disabled close any open item
        /// or skill menu.
        /// </summary>
        private void TrackPhaseChange()
        {
            if (State.Phase == _lastPhase)
            {
                return;
            }

            // The new phase is stored first, so each reset below runs once per transition, not
            // once per frame.
            _lastPhase = State.Phase;
            if (State.Phase == Phase.HeadStart)
            {
                _choiceMade = false;
                _skillChosen = false;
                // Blowgun is the default that the choice-window timeout and the Active-phase
                // fallback in UpdateChoiceState end up committing when no key was pressed.
                _survivorChoice = SurvivorItemKind.Blowgun;
                _freezeStarted = false;
                _campfireFreezeUntil = 0f;
                // These host-side records are cleared so the all-survivors-chosen count in
                // HostRegisterChoice starts from zero each round.
                _chosenActors.Clear();
                _actorChoices.Clear();
                PeakModePlugin.Log?.LogInfo("[mode] 先手阶段：求生者可选择本局道具，猎人冻结至本阶段结束");
            }
            else if (State.Phase == Phase.Lobby || State.Phase == Phase.Ended || State.Phase == Phase.Disabled)
            {
                // 菜单尽早退出：不能拖到整局结束才关闭。
                FinishChoosing();
                FinishSkillChoosing();
            }
        }

        // ───────────── 本地玩家选择菜单 ─────────────

        internal bool ShouldFreeCursor => _choosingItem || _choosingSkill || _choosingUpgrade;

        internal SurvivorItemKind SurvivorChoice => _survivorChoice;
        internal int SurvivorItemLevel => _itemLevel;
        internal bool SurvivorItemChargeMode => _itemChargeMode;
        internal float ClawRangeBonus => ModeRules.ItemClawRangePerLevel * _itemLevel;
        /// <summary>
        /// Each effective cooldown is the base minus the rounded per-level reduction, floored at 1
        /// second. For example, a base of 30, a per-level value of 2.4 and level 3 give 30 −
        /// RoundToInt(7.2) = 23.
        /// </summary>
        private int EffectiveDartCooldownSeconds => Mathf.Max(1,
            ModeRules.DartCooldownSeconds - Mathf.RoundToInt(ModeRules.ItemDartCooldownPerLevel * _itemLevel));
        /// <summary>
        /// Slow duration grows linearly with level and has no cap.
        /// </summary>
        private float EffectiveDartSlowSeconds =>
            ModeRules.DartHunterSlowSeconds + ModeRules.ItemDartSlowPerLevel * _itemLevel;
        private int EffectiveDrinkCooldownSeconds => Mathf.Max(1,
            ModeRules.DrinkCooldownSeconds - Mathf.RoundToInt(ModeRules.ItemDrinkCooldownPerLevel * _itemLevel));
        private float EffectiveDrinkHasteSeconds =>
            ModeRules.DrinkHasteSeconds + ModeRules.ItemDrinkHastePerLevel * _itemLevel;
        /// <summary>
        /// The claw also loses a flat reduction when it is improved, and the 1-second floor applies
        /// after both subtractions.
        /// </summary>
        private int EffectiveClawCooldownSeconds => Mathf.Max(1,
            ModeRules.ClawCooldownSeconds - Mathf.RoundToInt(ModeRules.ItemClawCooldownPerLevel * _itemLevel)
            - (IsItemImproved(SurvivorItemKind.RescueClaw) ? ModeRules.ClawImproveCooldownReduction : 0));

        /// <summary>
        /// _cursorFreed tracks what this method last did, so it writes the cursor only on a
        /// transition. It re-locks the cursor only if it was the one that freed it, leaving the
        /// game's own cursor handling alone otherwise.
        /// </summary>
        private void UpdateCursorFreedom()
        {
            bool needMouse = _choosingItem || _choosingSkill || _choosingUpgrade;
            if (needMouse && !_cursorFreed)
            {
                _cursorFreed = true;
                UnityEngine.Cursor.lockState = CursorLockMode.None;
                UnityEngine.Cursor.visible = true;
            }
            else if (!needMouse && _cursorFreed)
            {
                _cursorFreed = false;
                UnityEngine.Cursor.lockState = CursorLockMode.Locked;
                UnityEngine.Cursor.visible = false;
            }
        }

        /// <summary>
        /// Only closes the menu; it does not commit a choice. Closing it through a phase change
        /// therefore leaves _choiceMade false.
        /// </summary>
        private void FinishChoosing()
        {
            _choosingItem = false;
        }

        /// <summary>
        /// Keys 1, 2 and 3 pick Teleport, Invisibility and Agility, and only while the skill menu
        /// is open. The else-if chain takes at most one pick per frame.
        /// </summary>
        private void HandleSkillHotkeys()
        {
            if (!_choosingSkill)
            {
                return;
            }

            if (Input.GetKeyDown(KeyCode.Alpha1))
            {
                ChooseSkill(HunterSkill.Teleport);
            }
            else if (Input.GetKeyDown(KeyCode.Alpha2))
            {
                ChooseSkill(HunterSkill.Invisibility);
            }
            else if (Input.GetKeyDown(KeyCode.Alpha3))
            {
                ChooseSkill(HunterSkill.Agility);
            }
        }

        /// <summary>
        /// A middle click casts a ray from the screen centre and reports the distance to the first
        /// hit that is not the local character. Hit text stays for 5 s and a miss for 2 s.
        /// </summary>
        private void HandlePingDistance()
        {
            if (!ModeUtil.Active)
            {
                // Text is dropped at once while the mode is inactive.
                _pingDistanceText = null;
                return;
            }
            // 文字只显示短暂时间。
            if (Time.time >= _pingDistanceUntil)
            {
                // Expired text is cleared every frame, even when there is no click.
                _pingDistanceText = null;
            }

            if (!Input.GetMouseButtonDown(2))
            {
                return;
            }

            Character me = Character.localCharacter;
            if (me == null)
            {
                return;
            }

            Camera cam = Camera.main;
            // Camera.main can be null, so the MainCamera instance is tried next: first its own
            // Camera component, then a child Camera, including inactive ones.
            if (cam == null && MainCamera.instance != null)
            {
                cam = MainCamera.instance.GetComponent<Camera>();
                if (cam == null)
                {
                    cam = MainCamera.instance.GetComponentInChildren<Camera>(true);
                }
            }

            if (cam == null)
            {
                return;
            }

            Ray ray = cam.ScreenPointToRay(new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f));
            // RaycastAll reaches up to 500 m on all layers, ignores triggers, and returns hits in
            // no set order, so they are sorted nearest-first below.
            RaycastHit[] hits = Physics.RaycastAll(ray, 500f, ~0, QueryTriggerInteraction.Ignore);
            if (hits != null && hits.Length > 0)
            {
                System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
                for (int i = 0; i < hits.Length; i++)
                {
                    // Hits on any collider whose parent Character is the local one are skipped.
                    // Hits on other characters still count.
                    Character target = hits[i].collider != null ? hits[i].collider.GetComponentInParent<Character>() : null;
                    if (target == me)
                    {
                        continue;
                    }

                    // Distance is measured from the character's Center to the hit point, not from
                    // the camera, so it can differ from the ray length.
                    float distance = Vector3.Distance(me.Center, hits[i].point);
                    _pingDistanceText = string.Format("标记距离：{0:0.0} 米", distance);
                    _pingDistanceUntil = Time.time + 5f;
                    return;
                }
            }

            // Also reached when every hit belonged to the local character.
            _pingDistanceText = "标记距离：未命中";
            _pingDistanceUntil = Time.time + 2f;
        }

        // ───────────── 道具发放 ─────────────

        private void EnsureRoleItems()
        {
            // The 2-second throttle is advanced before the room and phase checks, so even a
            // skipped pass is not retried every frame.
            if (Time.time < _nextItemEnsureAt)
            {
                return;
            }

            _nextItemEnsureAt = Time.time + 2.0f;

            if (!PhotonNetwork.InRoom || !ModeEnabled)
            {
                return;
            }

            if (State.Phase != Phase.HeadStart && State.Phase != Phase.Active)
            {
                return;
            }

            // The host re-ensures items for every player. It waits until a hunter exists and logs
            // that wait only once, through _loggedMissingHunter.
            if (PhotonNetwork.IsMasterClient)
            {
                if (State.HunterActor == 0)
                {
                    if (!_loggedMissingHunter)
                    {
                        _loggedMissingHunter = true;
                        PeakModePlugin.Log?.LogInfo("[items] 猎人未确定，暂不发放身份物品");
                    }

                    return;
                }

                Photon.Realtime.Player[] photonPlayers = PhotonNetwork.PlayerList;
                // Identity items are purged from backpacks before the per-player pass re-ensures
                // the role items.
                RoleItems.PurgeIdentityItemsFromBackpacks();
                for (int i = 0; i < photonPlayers.Length; i++)
                {
                    int actor = photonPlayers[i].ActorNumber;
                    Character c = FindCharacter(actor);
                    if (c == null || c.player == null)
                    {
                        continue;
                    }

                    // Dead players are skipped, so they are never re-issued items.
                    if (c.data != null && c.data.dead)
                    {
                        continue;
                    }

                    if (actor == State.HunterActor)
                    {
                        // The hunter gets the hunter item set; Blowgun is passed as the kind, as
                        // GrantRoleItem also does.
                        RoleItems.EnsureFor(c.player, true, SurvivorItemKind.Blowgun);
                    }
                    else
                    {
                        // Every living survivor gets a backpack ensured, but a role item only once
                        // the host has that survivor's choice recorded.
                        RoleItems.EnsureBackpack(c.player);
                        SurvivorItemKind kind;
                        if (_actorChoices.TryGetValue(actor, out kind))
                        {
                            RoleItems.EnsureFor(c.player, false, kind);
                        }
                    }
                }

                // Returns so the host does not also run the client branch below.
                return;
            }

            // 客户端：本机补领防丢失。
            Character localChar = Character.localCharacter;
            // A client checks only itself and asks the host for a missing item. A survivor asks
            // only after making a choice.
            if (localChar == null || (localChar.data != null && localChar.data.dead))
            {
                return;
            }

            int localActor = LocalActor;
            Player player = Player.localPlayer;
            if (localActor == 0 || player == null)
            {
                return;
            }

            if (localActor == State.HunterActor)
            {
                if (!RoleItems.HasRoleItem(player, true, SurvivorItemKind.Blowgun))
                {
                    RequestRoleItem(localActor, SurvivorItemKind.Blowgun, true);
                }
            }
            else
            {
                if (!_choiceMade)
                {
                    return;
                }

                if (!RoleItems.HasRoleItem(player, false, _survivorChoice))
                {
                    RequestRoleItem(localActor, _survivorChoice, false);
                }
            }
        }

        /// <summary>
        /// Runs only on the host. The passed hunter and kind values are overwritten: the role comes
        /// from State.Players and the kind from _actorChoices, so a request cannot change what gets
        /// granted. A survivor with no recorded choice, an unknown actor, or a missing or dead
        /// character gets nothing.
        /// </summary>
        private void GrantRoleItem(int actor, bool hunter, SurvivorItemKind kind)
        {
            if (!PhotonNetwork.IsMasterClient)
            {
                return;
            }

            ModePlayer mp;
            if (!State.Players.TryGetValue(actor, out mp))
            {
                return;
            }

            if (mp.IsHunter)
            {
                hunter = true;
                kind = SurvivorItemKind.Blowgun;
            }
            else
            {
                hunter = false;
                SurvivorItemKind chosen;
                if (!_actorChoices.TryGetValue(actor, out chosen))
                {
                    return;
                }

                kind = chosen;
            }

            Character c = FindCharacter(actor);
            if (c == null || c.player == null)
            {
                return;
            }

            if (c.data != null && c.data.dead)
            {
                return;
            }

            RoleItems.EnsureFor(c.player, hunter, kind);
        }

        /// <summary>
        /// Refills charges for a local survivor in charge mode. _nextChargeAt of 0 means idle: the
        /// first call with room starts the timer, and reaching the maximum stops it. For example,
        /// with a max of 3, 1 charge and a 20 s cooldown, the timer is set at 100, charges go to 2
        /// at 120 and to 3 at 140, and the timer then resets to 0. Each call adds at most one
        /// charge, and the next timer starts from the current time.
        /// </summary>
        private void UpdateItemCharges()
        {
            if (!_itemChargeMode || !_choiceMade)
            {
                return;
            }
            if (LocalActor == 0 || State.HunterActor == LocalActor)
            {
                return;
            }
            if (_itemCharges >= ModeRules.ItemChargeMax)
            {
                _nextChargeAt = 0f;
                return;
            }

            int cooldown = EffectiveCooldownForChoice();
            if (_nextChargeAt <= 0f)
            {
                _nextChargeAt = Time.time + cooldown;
                return;
            }
            if (Time.time < _nextChargeAt)
            {
                return;
            }

            _itemCharges++;
            if (_itemCharges >= ModeRules.ItemChargeMax)
            {
                _nextChargeAt = 0f;
            }
            else
            {
                _nextChargeAt = Time.time + cooldown;
            }
            Banner($"手持物充能：{_itemCharges}/{ModeRules.ItemChargeMax}");
            PeakModePlugin.Log?.LogInfo($"[items] 蓄能 +1 -> {_itemCharges}/{ModeRules.ItemChargeMax}");
        }

        /// <summary>
        /// Survivors broadcast their item level and charge-mode flag every 5 seconds. The hunter
        /// and an unset local actor send nothing.
        /// </summary>
        private void UpdateItemStateSync()
        {
            if (!PhotonNetwork.InRoom || !ModeEnabled)
            {
                return;
            }
            if (LocalActor == 0 || State.HunterActor == LocalActor)
            {
                return;
            }
            if (Time.time < _nextItemStateSync)
            {
                return;
            }
            _nextItemStateSync = Time.time + 5f;
            SendItemState();
        }

        // ───────────── CD/蓄能 门控 ─────────────

        private bool TryUseSurvivorItem(System.Collections.Generic.Dictionary<int, float> table, int actor,
            int cooldown, string label, bool quiet)
        {
            // In charge mode the table and actor are ignored and one local charge is spent.
            // Otherwise the per-actor table holds the next allowed use time; a missing entry means
            // the item is ready.
            double now = Now;

            if (_itemChargeMode)
            {
                if (_itemCharges <= 0)
                {
                    if (!quiet)
                    {
                        float chargeRemaining = Mathf.Max(0f, _nextChargeAt - Time.time);
                        Banner($"{label}充能中：{chargeRemaining:0} 秒");
                    }
                    return false;
                }
                _itemCharges--;
                // Checked after the decrement. If the counter was full, the timer is idle at 0 and
                // must start. If it is already recharging, the running timer is kept, so spending
                // does not push back the next charge.
                if (_itemCharges < ModeRules.ItemChargeMax && _nextChargeAt <= 0f)
                {
                    _nextChargeAt = Time.time + cooldown;
                }
                return true;
            }

            float next;
            if (table.TryGetValue(actor, out next) && now < next)
            {
                if (!quiet)
                {
                    Banner($"{label}冷却中：{next - now:0} 秒");
                }
                return false;
            }
            // Now is a double, but the table stores float, so the next-use time is narrowed here.
            table[actor] = (float)(now + cooldown);
            return true;
        }

        /// <summary>
        /// Dart use always shows the cooldown banner.
        /// </summary>
        internal bool TryUseDart(int actor) =>
            TryUseSurvivorItem(_nextDartAt, actor, EffectiveDartCooldownSeconds, "吹箭", false);

        /// <summary>
        /// The dagger has its own table and never uses charges, whatever the charge mode.
        /// </summary>
        internal bool TryUseDagger(int actor, bool quiet = false)
        {
            double now = Now;
            float next;
            if (_nextDaggerAt.TryGetValue(actor, out next) && now < next)
            {
                if (!quiet)
                {
                    Banner($"匕首冷却中：{next - now:0} 秒");
                }
                return false;
            }

            _nextDaggerAt[actor] = (float)(now + EffectiveDaggerCooldownSeconds);
            return true;
        }

        /// <summary>
        /// Returns 0 when there is no entry or it has passed. For example, next 50 and Now 47.3
        /// give 2.7.
        /// </summary>
        internal float DartCooldownRemaining(int actor)
        {
            float next;
            return _nextDartAt.TryGetValue(actor, out next) ? Mathf.Max(0f, (float)(next - Now)) : 0f;
        }

        internal float DaggerCooldownRemaining(int actor)
        {
            float next;
            return _nextDaggerAt.TryGetValue(actor, out next) ? Mathf.Max(0f, (float)(next - Now)) : 0f;
        }

        internal bool TryUseDrink(int actor, bool quiet = false) =>
            TryUseSurvivorItem(_nextDrinkAt, actor, EffectiveDrinkCooldownSeconds, "运动饮料", quiet);

        internal float DrinkCooldownRemaining(int actor)
        {
            float next;
            return _nextDrinkAt.TryGetValue(actor, out next) ? Mathf.Max(0f, (float)(next - Now)) : 0f;
        }

        internal bool TryUseClaw(int actor, bool quiet = false) =>
            TryUseSurvivorItem(_nextClawAt, actor, EffectiveClawCooldownSeconds, "救援抓钩", quiet);

        internal float ClawCooldownRemaining(int actor)
        {
            float next;
            return _nextClawAt.TryGetValue(actor, out next) ? Mathf.Max(0f, (float)(next - Now)) : 0f;
        }

        // ───────────── 专属命中效果 ─────────────

        internal bool IsItemImproved(SurvivorItemKind kind) =>
            _itemImproved && _survivorChoice == kind;

        /// <summary>
        /// When the blowgun is improved, a pending dart cooldown is cut by
        /// DartImproveCooldownReduction. In charge mode the dart table is not written, so there is
        /// usually nothing to refund.
        /// </summary>
        internal void OnDartMissedOrFriendly(int actor)
        {
            if (!IsItemImproved(SurvivorItemKind.Blowgun))
            {
                return;
            }

            float next;
            if (!_nextDartAt.TryGetValue(actor, out next))
            {
                return;
            }

            float now = (float)Now;
            if (next <= now)
            {
                return;
            }

            // The cut is clamped at now, so the dart becomes ready instead of holding a time in
            // the past.
            _nextDartAt[actor] = Mathf.Max(now, next - ModeRules.DartImproveCooldownReduction);
            Banner($"改良：吹箭冷却 -{ModeRules.DartImproveCooldownReduction} 秒");
            PeakModePlugin.Log?.LogInfo("[items] 改良：吹箭未命中猎人，冷却返还");
        }

        /// <summary>
        /// The single-argument form uses ClawFloatSeconds as the duration.
        /// </summary>
        internal void ApplyFloat(Character c) =>
            ApplyFloat(c, ModeRules.ClawFloatSeconds);

        /// <summary>
        /// Adds a Weightless affliction for the given seconds. Does nothing if the character's
        /// affliction refs are missing or the affliction cannot be created.
        /// </summary>
        internal void ApplyFloat(Character c, float seconds)
        {
            if (c == null || c.refs == null || c.refs.afflictions == null)
            {
                return;
            }

            Affliction aff = Affliction.CreateBlankAffliction(Affliction.AfflictionType.Weightless);
            if (aff == null)
            {
                return;
            }

            aff.totalTime = seconds;
            c.refs.afflictions.AddAffliction(aff, false);
        }

        /// <summary>
        /// Stamina is added only to the local character, with _applyingDrink raised around each
        /// call. The finally blocks lower the flag even if a call throws. Haste and the climb
        /// window are applied by actor, even when no local character exists.
        /// </summary>
        private void ApplyDrinkEffects(int actor)
        {
            Character me = Character.localCharacter;
            if (me != null)
            {
                _applyingDrink = true;
                try
                {
                    // DrinkStamina is in points scaled by PerPoint, e.g. 25 points adds 0.25 extra
                    // stamina.
                    me.AddExtraStamina(ModeRules.DrinkStamina * ModeRules.PerPoint);
                }
                finally
                {
                    _applyingDrink = false;
                }

                if (me.data != null)
                {
                    PeakModePlugin.Log?.LogInfo($"[drink] 额外体力 -> {me.data.extraStamina:0.00}（本次 +{ModeRules.DrinkStamina} 点）");
                }

                // 改良：喝完额外恢复 1 点当前体力。
                if (IsItemImproved(SurvivorItemKind.EnergyDrink))
                {
                    _applyingDrink = true;
                    try
                    {
                        me.AddStamina(1f);
                    }
                    finally
                    {
                        _applyingDrink = false;
                    }
                }
            }

            ApplyHaste(actor, EffectiveDrinkHasteSeconds, ModeRules.DrinkHastePercent, "drink");
            // The climb boost window uses the same duration as the haste.
            _drinkClimbUntil = Time.time + EffectiveDrinkHasteSeconds;

            Banner($"运动饮料：+{ModeRules.DrinkStamina} 体力，"
                + $"移速 +{ModeRules.DrinkHastePercent:0}%、"
                + $"攀爬速度 +{ModeRules.DrinkHasteClimbPercent:0}%，"
                + $"{EffectiveDrinkHasteSeconds:0.#} 秒");
        }

        /// <summary>
        /// Scans all items for drinks held by the local survivor. Instance IDs added to
        /// _hookedDrinkItems ensure each item is subscribed only once. Both handlers read
        /// LocalActor when they fire, not when they are attached.
        /// </summary>
        private void HookDrinkItem()
        {
            if (!ModeUtil.Active || RoleItems.DrinkId == 0)
            {
                return;
            }

            Character me = Character.localCharacter;
            if (me == null || !ModeUtil.IsSurvivor(me))
            {
                return;
            }

            List<Item> all = Item.ALL_ITEMS;
            if (all == null)
            {
                return;
            }

            for (int i = 0; i < all.Count; i++)
            {
                Item it = all[i];
                if (it == null || it.itemID != RoleItems.DrinkId || it.holderCharacter != me)
                {
                    continue;
                }

                if (!_hookedDrinkItems.Add(it.GetInstanceID()))
                {
                    continue;
                }

                it.OnPrimaryStarted += () =>
                {
                    // Marks a 4-second use window as soon as drinking starts.
                    _drinkUseUntil[LocalActor] = Time.time + 4f;
                };
                it.OnPrimaryFinishedCast += () => OnDrinkFinished(LocalActor);
                PeakModePlugin.Log?.LogInfo("[drink] 已挂接原版使用事件");
            }
        }

        /// <summary>
        /// Shortens the use window to 1 second once the cast finishes. It then gates the use
        /// quietly, showing its own short banner when the drink is still cooling down.
        /// </summary>
        private void OnDrinkFinished(int actor)
        {
            if (actor == 0)
            {
                return;
            }

            _drinkUseUntil[actor] = Time.time + 1f;

            if (!ModeUtil.Active)
            {
                return;
            }

            if (!TryUseDrink(actor, true))
            {
                Banner("运动饮料冷却中");
                return;
            }

            PeakModePlugin.Log?.LogInfo("[drink] 使用完成，开始结算");
            ApplyDrinkEffects(actor);
        }

        // 兜底：未挂接原版事件时，手持饮料按下使用键直接结算。
        private void DrinkFallbackIfUnhooked()
        {
            // Runs only while no drink item has been hooked; any entry in _hookedDrinkItems turns
            // this path off.
            if (_hookedDrinkItems.Count > 0)
            {
                return;
            }

            if (!ModeUtil.Active)
            {
                return;
            }

            Character me = Character.localCharacter;
            if (me == null || !me.IsLocal || !ModeUtil.IsSurvivor(me))
            {
                return;
            }

            Item cur = me.data != null ? me.data.currentItem : null;
            if (cur == null || cur.itemID != RoleItems.DrinkId)
            {
                return;
            }

            // Effects apply on the press itself, not after a cast finishes.
            if (me.input == null || !me.input.usePrimaryWasPressed)
            {
                return;
            }

            if (!TryUseDrink(LocalActor, true))
            {
                return;
            }

            PeakModePlugin.Log?.LogInfo("[drink] 未挂接原版事件，直接结算");
            ApplyDrinkEffects(LocalActor);
        }

        // ───────────── 求生者道具选择与冻结 ─────────────

        private void HandleChoiceHotkeys()
        {
            // Keys 1, 2 and 3 pick Blowgun, EnergyDrink and RescueClaw, at most one per frame.
            if (!_choosingItem)
            {
                return;
            }

            if (Input.GetKeyDown(KeyCode.Alpha1))
            {
                ChooseItem(SurvivorItemKind.Blowgun);
            }
            else if (Input.GetKeyDown(KeyCode.Alpha2))
            {
                ChooseItem(SurvivorItemKind.EnergyDrink);
            }
            else if (Input.GetKeyDown(KeyCode.Alpha3))
            {
                ChooseItem(SurvivorItemKind.RescueClaw);
            }
        }

        /// <summary>
        /// Commits the choice locally, closes the menu, and reports it to the host. On the host the
        /// item is also ensured directly, in addition to the grant inside HostRegisterChoice.
        /// </summary>
        private void ChooseItem(SurvivorItemKind kind)
        {
            _survivorChoice = kind;
            _choiceMade = true;
            if (LocalActor != 0)
            {
                _actorChoices[LocalActor] = kind;
            }

            FinishChoosing();
            ReportItemChosen();
            // 主机会立刻发放，保底走通。
            if (PhotonNetwork.IsMasterClient && Player.localPlayer != null)
            {
                RoleItems.EnsureFor(Player.localPlayer, false, kind);
            }

            string label = kind == SurvivorItemKind.RescueClaw ? "已选择：救援抓钩"
                : kind == SurvivorItemKind.EnergyDrink ? "已选择：运动饮料"
                : "已选择：吹箭筒";
            Banner(label);
            PeakModePlugin.Log?.LogInfo($"[mode] 求生者选择道具：{kind}");
        }

        /// <summary>
        /// The local level comes from _itemLevel and remote levels from _remoteItemLevels. An
        /// unknown actor or actor 0 gives 0.
        /// </summary>
        internal int ItemLevelOf(int actor)
        {
            if (actor == 0)
            {
                return 0;
            }

            if (actor == LocalActor)
            {
                return _itemLevel;
            }

            int level;
            return _remoteItemLevels.TryGetValue(actor, out level) ? level : 0;
        }

        private int EffectiveCooldownForChoice()
        {
            switch (_survivorChoice)
            {
                case SurvivorItemKind.EnergyDrink: return EffectiveDrinkCooldownSeconds;
                case SurvivorItemKind.RescueClaw: return EffectiveClawCooldownSeconds;
                // Blowgun and any other value use the dart cooldown.
                default: return EffectiveDartCooldownSeconds;
            }
        }

        private void ReportItemChosen()
        {
            if (LocalActor == 0)
            {
                return;
            }

            if (PhotonNetwork.IsMasterClient)
            {
                // The host registers its own choice directly instead of messaging itself.
                HostRegisterChoice(LocalActor, _survivorChoice);
                return;
            }

            BinaryWriter w = new BinaryWriter(new MemoryStream());
            // ItemChosen carries the actor int, then the kind byte. The host must read them in
            // this order.
            w.Write((byte)Msg.ItemChosen);
            w.Write(LocalActor);
            w.Write((byte)_survivorChoice);
            Send(w, RpcTarget.MasterClient);
        }

        /// <summary>
        /// Runs only on the host. Ignores the hunter, unknown actors and undefined kinds. The first
        /// recorded choice is kept and later reports do not overwrite it. For the host's own actor,
        /// ChooseItem writes the record first, so the kept value is that one.
        /// </summary>
        private void HostRegisterChoice(int actor, SurvivorItemKind kind)
        {
            if (!PhotonNetwork.IsMasterClient)
            {
                return;
            }

            ModePlayer mp;
            if (!State.Players.TryGetValue(actor, out mp) || mp.IsHunter)
            {
                return;
            }

            if (!Enum.IsDefined(typeof(SurvivorItemKind), kind))
            {
                return;
            }

            if (!_actorChoices.ContainsKey(actor))
            {
                _actorChoices[actor] = kind;
            }

            SurvivorItemKind finalKind = _actorChoices[actor];
            if (_chosenActors.Add(actor))
            {
                PeakModePlugin.Log?.LogInfo($"[mode] 求生者 {actor} 已完成道具选择：{finalKind}");
            }

            // The grant repeats on every report, so a repeated request re-ensures the item.
            GrantRoleItem(actor, false, finalKind);

            if (_freezeStarted)
            {
                return;
            }

            // Counts survivors in State.Players and how many have chosen. For example, with 3
            // survivors, 2 chosen does nothing and the third choice starts the freeze.
            int total = 0;
            int chosen = 0;
            foreach (ModePlayer p in State.Players.Values)
            {
                if (!p.IsSurvivor)
                {
                    continue;
                }

                total++;
                if (_chosenActors.Contains(p.Actor))
                {
                    chosen++;
                }
            }

            // Requiring total > 0 keeps a round with no survivors from freezing.
            if (total > 0 && chosen >= total)
            {
                StartFreeze();
            }
        }

        /// <summary>
        /// Runs once per round, only on the host and only during HeadStart. Remaining time is
        /// PhaseEndsAt − Now, clamped at 0. For example, 120 − 95.4 = 24.6, which the banner shows
        /// as 25.
        /// </summary>
        private void StartFreeze()
        {
            if (_freezeStarted || !PhotonNetwork.IsMasterClient)
            {
                return;
            }

            if (State.Phase != Phase.HeadStart)
            {
                return;
            }

            _freezeStarted = true;
            float remaining = Mathf.Max(0f, (float)(State.PhaseEndsAt - Now));
            SendFreezeStart(remaining);
            Banner($"求生者已选定道具，猎人禁锢至先手结束（剩余 {remaining:0} 秒）");
            PeakModePlugin.Log?.LogInfo($"[mode] 求生者已选完，猎人继续禁锢 {remaining:0.0} 秒");
        }

        /// <summary>
        /// Runs in three steps. If the round reached Active with no choice, Blowgun is picked.
        /// Otherwise a HeadStart survivor gets the window opened. An open window is then closed by
        /// an end phase or committed on timeout. Because the Active fallback runs first, the window
        /// is never opened once Active has begun.
        /// </summary>
        private void UpdateChoiceState()
        {
            // 兜底：先手阶段已过仍未选择时，默认选择吹箭筒。
            if (!_choosingItem && !_choiceMade && State.Phase == Phase.Active && State.HunterActor != 0)
            {
                Character me = Character.localCharacter;
                if (me != null && ModeUtil.IsSurvivor(me))
                {
                    ChooseItem(SurvivorItemKind.Blowgun);
                }
            }

            if (!_choosingItem && !_choiceMade && State.Phase == Phase.HeadStart && State.HunterActor != 0)
            {
                Character me = Character.localCharacter;
                if (me != null && ModeUtil.IsSurvivor(me))
                {
                    _choosingItem = true;
                    // The window start uses real time so the timeout counts from when the window
                    // opened.
                    _choiceStartedAt = UnityEngine.Time.unscaledTime;
                    PeakModePlugin.Log?.LogInfo($"[mode] 道具选择窗口开始：{PeakMode.Core.ModeRules.ChoiceSeconds:0} 秒（真实计时）");
                }
            }

            if (!_choosingItem)
            {
                return;
            }

            if (State.Phase == Phase.Lobby || State.Phase == Phase.Disabled || State.Phase == Phase.Ended)
            {
                FinishChoosing();
                return;
            }

            // 真实(unscaled)计时，与冻结时间缩放无关；超窗自动锁定当前选择。
            float elapsedReal = UnityEngine.Time.unscaledTime - _choiceStartedAt;
            if (elapsedReal >= PeakMode.Core.ModeRules.ChoiceSeconds)
            {
                PeakModePlugin.Log?.LogInfo($"[mode] 道具选择超时（{elapsedReal:0.0} 秒），锁定当前选择");
                // The timeout commits whatever _survivorChoice holds, which HeadStart resets to
                // Blowgun.
                ChooseItem(_survivorChoice);
            }
        }

        private void RequestRoleItem(int actor, SurvivorItemKind kind, bool hunter)
        {
            // With no local actor assigned, nothing is sent.
            if (actor == 0)
            {
                return;
            }

            BinaryWriter w = new BinaryWriter(new MemoryStream());
            // ItemRequest carries the actor, the kind byte, then the hunter flag. The host
            // re-derives role and kind anyway.
            w.Write((byte)Msg.ItemRequest);
            w.Write(actor);
            w.Write((byte)kind);
            w.Write(hunter);
            Send(w, RpcTarget.MasterClient);
        }

        private void SendItemState()
        {
            if (LocalActor == 0)
            {
                return;
            }

            BinaryWriter w = new BinaryWriter(new MemoryStream());
            // SurvivorItemState carries the actor, the level int, then the charge-mode flag.
            // Readers must match this order.
            w.Write((byte)Msg.SurvivorItemState);
            w.Write(LocalActor);
            w.Write(_itemLevel);
            w.Write(_itemChargeMode);
            // RpcTarget.Others sends the state to every other client, not only the host.
            Send(w, RpcTarget.Others);
        }
    }
}
