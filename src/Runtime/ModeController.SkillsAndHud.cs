/*
 * Runs the per-client side of the hunter mode. It covers the one-time Flee passive that revives a
 * dying local survivor beside the nearest living teammate, the hunter's skill-choice window, and
 * the Teleport, Invisibility and Agility casts. It also handles the per-frame invisibility and
 * dash upkeep and the OnGUI HUD. Cooldowns live in dictionaries keyed by Photon actor number that
 * hold absolute end times on the Now clock. Invisibility and dash timing use Time.time. Game
 * methods that are not public are looked up by reflection once and cached in static fields. Skill
 * and Flee events reach other clients as BinaryWriter messages that start with a Msg byte and go
 * through Send.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PeakMode.Core;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace PeakMode.Runtime
{
    public partial class ModeController : MonoBehaviour
    {
        /// <summary>脱兔等场景：先 ReviveCharacter 再传送、清状态（不走原版 Start 的字符串拼状态）。</summary>
        private static void ReviveWithoutStatus(Character character)
        {
            // A null character is ignored. The reflected method is called with false as its only
            // argument.
            if (character == null)
                return;
            // The cached MethodInfo is filled only when the lookup succeeds, so a failed lookup is
            // retried on every call; WarpTo and DashForce instead remember that they already
            // tried.
            if (_reviveCharacterMethod == null)
                _reviveCharacterMethod = typeof(Character).GetMethod("ReviveCharacter",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            if (_reviveCharacterMethod != null)
                _reviveCharacterMethod.Invoke(character, new object[] { false });
        }

        /// <summary>脱兔附加：AddStatus 中毒并浮空。</summary>
        private void ApplyFleeStatus(Character character)
        {
            // Both the poison and the float are skipped when the afflictions component is missing.
            // The poison amount is FleePoison points scaled by PerPoint, the same
            // point-to-fraction conversion used for the teleport stamina grant.
            if (character == null || character.refs == null || character.refs.afflictions == null)
                return;
            character.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Poison,
                ModeRules.FleePoison * ModeRules.PerPoint, false, true, true, false, false);
            ApplyFloat(character, ModeRules.FleeFloatSeconds);
        }

        /// <summary>脱兔：本地死亡时复活并传送到最近的存活队友位置，再附加状态。</summary>
        internal void OnFleeDeath(Character local)
        {
            // Acts only for the local character, while the mode is active, and only if Flee has
            // not been spent this session.
            if (!ModeUtil.Active || local == null || !local.IsLocal || _fleeUsed)
                return;
            if (!ModeUtil.IsSurvivor(local) || !HasPassive(SurvivorPassive.Flee))
                return;
            // Looks for the nearest survivor other than the local player who is alive both in the
            // mode state and in the game's own death flag, comparing Center positions.
            Character mate = null;
            float best = float.MaxValue;
            foreach (ModePlayer mp in State.Players.Values)
            {
                if (!mp.IsSurvivor || !mp.Alive || mp.Actor == LocalActor)
                    continue;
                Character c = FindCharacter(mp.Actor);
                if (c == null || (c.data != null && c.data.dead))
                    continue;
                float d = Vector3.Distance(local.Center, c.Center);
                if (d < best) { best = d; mate = c; }
            }
            // With no eligible teammate the death is left alone and _fleeUsed stays false, so Flee
            // can still trigger on a later death.
            if (mate == null)
                return;
            _fleeUsed = true;
            // The destination is read from the teammate before the revive and warp, and the same
            // point is sent to other clients.
            Vector3 warpPoint = mate.Center;
            // Order matters: the revive comes first, then the warp moves the revived body, then
            // the poison and float are applied to the live character.
            ReviveWithoutStatus(local);
            WarpTo(local, warpPoint);
            ApplyFleeStatus(local);
            // Marks the local player alive in the mode state and opens a 1.5 s grace window in
            // _reviveGraceUntil for code that checks it.
            State.Revive(LocalActor);
            _reviveGraceUntil[LocalActor] = Time.time + 1.5f;
            // Message layout: Msg.FleeTrigger byte, reviving actor int, then the warp point as
            // three floats. It goes to other clients only, because this client has already applied
            // the effect.
            BinaryWriter w = new BinaryWriter(new MemoryStream());
            w.Write((byte)Msg.FleeTrigger);
            w.Write(LocalActor);
            w.Write(warpPoint.x);
            w.Write(warpPoint.y);
            w.Write(warpPoint.z);
            Send(w, Photon.Pun.RpcTarget.Others);
            Banner(string.Format("脱兔：传送至队友并重置状态（中毒 {0:0} / 浮空 {1:0} 秒）", ModeRules.FleePoison, ModeRules.FleeFloatSeconds));
            PeakModePlugin.Log?.LogInfo(string.Format("[passive] 脱兔触发 -> actor={0}", ModeUtil.ActorOf(mate)));
        }

        /// <summary>
        /// Moves a character with the game's WarpPlayer method, called with (position, true). If
        /// that method cannot be found, the transform position is set directly instead.
        /// </summary>
        private static void WarpTo(Character character, Vector3 position)
        {
            if (character == null)
                return;
            // _warpResolved makes the reflection lookup happen once, even when it finds nothing.
            if (!_warpResolved)
            {
                _warpResolved = true;
                _warpMethod = typeof(Character).GetMethod("WarpPlayer",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            }

            if (_warpMethod != null)
                _warpMethod.Invoke(character, new object[] { position, true });
            else
                character.transform.position = position;
        }

        /// <summary>
        /// Returns the first character in Character.AllCharacters whose PhotonView owner matches
        /// the actor number, or null. Actor 0 is treated as "nobody" and returns null without
        /// scanning.
        /// </summary>
        private Character FindCharacter(int actor)
        {
            if (actor == 0)
                return null;
            List<Character> all = Character.AllCharacters;
            if (all == null) return null;
            for (int i = 0; i < all.Count; i++)
            {
                Character c = all[i];
                if (c == null || c.photonView == null) continue;
                if (c.photonView.OwnerActorNr == actor) return c;
            }
            return null;
        }

        /// <summary>
        /// True only for a found, non-dead character whose Center the mountain progress handler
        /// reports as at the peak. It is false when there is no handler instance.
        /// </summary>
        private bool IsAtPeak(int actor)
        {
            Character c = FindCharacter(actor);
            if (c == null || c.data == null || c.data.dead) return false;
            MountainProgressHandler mph = MountainProgressHandler.Instance;
            return mph != null && mph.IsAtPeak(c.Center);
        }

        /// <summary>
        /// During Voting, number keys 1–9 on the top row or the keypad vote for the player at that
        /// index in PhotonNetwork.PlayerList. For example, pressing 3 votes for PlayerList[2].
        /// Players beyond the ninth cannot be picked this way.
        /// </summary>
        private void HandleVoteHotkeys()
        {
            if (State.Phase != Phase.Voting) return;
            Photon.Realtime.Player[] players = PhotonNetwork.PlayerList;
            for (int i = 0; i < players.Length && i < 9; i++)
            {
                // KeyCode.Alpha1 + i and KeyCode.Keypad1 + i rely on the digit key codes being
                // consecutive enum values.
                bool pressed = Input.GetKeyDown(KeyCode.Alpha1 + i)
                    || Input.GetKeyDown(KeyCode.Keypad1 + i);
                // Only the first pressed key in list order casts a vote each frame.
                if (pressed) { CastVote(players[i].ActorNumber); return; }
            }
        }

        private void UpdateSkillChoice()
        {
            // A hunter who reaches Active without a choice gets whatever _hunterSkill currently
            // holds, so the hunter always has a skill once the round starts.
            if (State.Phase == Phase.Active && !_skillChosen && LocalActor != 0 && State.HunterActor == LocalActor)
                ChooseSkill(_hunterSkill);

            // The choice window opens once, at HeadStart, on the hunter's client. It lasts
            // HunterSkillChoiceSeconds of Time.time.
            if (State.Phase == Phase.HeadStart && !_skillChosen && !_choosingSkill && State.HunterActor != 0 && State.HunterActor == LocalActor)
            {
                _choosingSkill = true;
                _skillWindowUntil = Time.time + ModeRules.HunterSkillChoiceSeconds;
                PeakModePlugin.Log?.LogInfo(string.Format("[mode] 技能选择开始（{0:0} 秒）", ModeRules.HunterSkillChoiceSeconds));
            }

            if (!_choosingSkill)
                return;

            if (State.Phase == Phase.Active && !_skillChosen && State.HunterActor == LocalActor)
            {
                ChooseSkill(_hunterSkill);
                return;
            }

            // Losing the hunter role, or the round leaving play, closes the window without setting
            // _skillChosen.
            if (State.HunterActor != LocalActor || State.Phase == Phase.Lobby || State.Phase == Phase.Ended || State.Phase == Phase.Disabled)
            {
                FinishSkillChoosing();
                return;
            }

            // On timeout the current _hunterSkill value is committed, the same as the Active-phase
            // fallback.
            if (Time.time >= _skillWindowUntil)
                ChooseSkill(_hunterSkill);
        }

        /// <summary>
        /// Commits the skill and closes the window. Any value other than Agility or Invisibility
        /// shows the teleport banner, matching SkillName's default.
        /// </summary>
        private void ChooseSkill(HunterSkill skill)
        {
            _hunterSkill = skill;
            _skillChosen = true;
            _choosingSkill = false;
            Banner(skill == HunterSkill.Agility ? "已选择：灵巧" : skill == HunterSkill.Invisibility ? "已选择：隐身" : "已选择：传送");
            PeakModePlugin.Log?.LogInfo(string.Format("[mode] 猎人选择技能：{0}", skill));
        }

        private void FinishSkillChoosing()
        {
            _choosingSkill = false;
        }

        /// <summary>
        /// Runs on the hunter's client only, and not while ShouldFreeze holds for the local
        /// character.
        /// </summary>
        private void HandleHunterSkill()
        {
            if (!ModeUtil.Active || LocalActor == 0 || State.HunterActor != LocalActor)
                return;
            if (ShouldFreeze(Character.localCharacter))
                return;

            // The double-tap check runs before the Z check, because Agility is triggered by Space
            // rather than Z.
            HandleAgilityDoubleTap();
            if (!_skillChosen || !Input.GetKeyDown(KeyCode.Z))
                return;

            switch (_hunterSkill)
            {
                case HunterSkill.Teleport:
                    CastTeleport();
                    break;
                case HunterSkill.Invisibility:
                    CastInvisibility();
                    break;
                // Z only shows a hint for Agility; the dash itself comes from
                // HandleAgilityDoubleTap.
                case HunterSkill.Agility:
                    Banner("灵巧：双击空格触发");
                    break;
            }
        }

        /// <summary>
        /// Cooldown shrinks linearly with skill level and, once advanced, by a flat extra
        /// reduction, never going below 1 s. With illustrative numbers (base 30, 5 per level, level
        /// 2, advanced reduction 5) the result is 30 − 10 − 5 = 15. At level 6 the subtraction goes
        /// below 1 and is clamped to 1.
        /// </summary>
        private int EffectiveTeleportCooldown
        {
            get { return Mathf.Max(1, ModeRules.TeleportCooldownSeconds - ModeRules.TeleportCooldownPerLevel * _hunterSkillLevel - (_hunterSkillAdvanced ? ModeRules.TeleportAdvanceCooldownReduction : 0)); }
        }

        /// <summary>
        /// Same linear reduction and 1 s floor as the teleport cooldown, without an advanced bonus.
        /// </summary>
        private int EffectiveInvisCooldown
        {
            get { return Mathf.Max(1, ModeRules.InvisCooldownSeconds - ModeRules.InvisCooldownPerLevel * _hunterSkillLevel); }
        }

        /// <summary>
        /// Duration and starting speed bonus grow linearly with level and have no upper clamp.
        /// </summary>
        private float EffectiveInvisDuration
        {
            get { return ModeRules.InvisMaxSeconds + ModeRules.InvisDurationPerLevel * _hunterSkillLevel; }
        }

        private float EffectiveInvisStartPercent
        {
            get { return ModeRules.InvisSpeedStartPercent + ModeRules.InvisStartPerLevel * _hunterSkillLevel; }
        }

        /// <summary>
        /// Same linear reduction and 1 s floor as the other skill cooldowns.
        /// </summary>
        private int EffectiveAgilityCooldown
        {
            get { return Mathf.Max(1, ModeRules.AgilityCooldownSeconds - ModeRules.AgilityCooldownPerLevel * _hunterSkillLevel); }
        }

        private float EffectiveAgilityDashSpeed
        {
            get { return ModeRules.AgilityDashSpeed + ModeRules.AgilityDashSpeedPerLevel * _hunterSkillLevel; }
        }

        /// <summary>
        /// Pulls an existing cooldown end earlier by the given seconds, but never before Now. For
        /// example, end 100, Now 95 and a 10 s reduction gives max(95, 90) = 95, so the skill is
        /// ready. Non-positive amounts and actors with no entry are ignored.
        /// </summary>
        private void ReduceCooldown(Dictionary<int, float> table, int actor, float seconds)
        {
            if (seconds <= 0)
                return;
            float end;
            if (!table.TryGetValue(actor, out end))
                return;
            table[actor] = Mathf.Max((float)Now, end - seconds);
        }

        /// <summary>
        /// On success the new end time Now + seconds is written immediately, so the cooldown starts
        /// when the cast is attempted. A caller that then fails must remove the entry itself, as
        /// CastTeleport does when there is no target. On failure the remaining seconds are shown in
        /// a banner and nothing is stored.
        /// </summary>
        private bool TryCooldown(Dictionary<int, float> table, int actor, float seconds, string label)
        {
            double now = Now;
            float end;
            if (table.TryGetValue(actor, out end) && now < end)
            {
                Banner(string.Format("{0}冷却中：{1:0} 秒", label, end - now));
                return false;
            }
            table[actor] = (float)(now + seconds);
            return true;
        }

        /// <summary>
        /// Warps the hunter to the nearest survivor who is alive in both the mode state and the
        /// game, then applies float, slow and, once advanced, bonus stamina.
        /// </summary>
        private void CastTeleport()
        {
            if (!TryCooldown(_nextTeleportAt, LocalActor, EffectiveTeleportCooldown, "传送"))
                return;
            Character hunter = Character.localCharacter;
            if (hunter == null)
                return;
            Character target = null;
            float best = float.MaxValue;
            foreach (ModePlayer mp in State.Players.Values)
            {
                if (!mp.IsSurvivor || !mp.Alive)
                    continue;
                Character c = FindCharacter(mp.Actor);
                if (c == null)
                    continue;
                if (c.data != null && c.data.dead)
                    continue;
                float d = Vector3.Distance(hunter.Center, c.Center);
                if (d < best)
                {
                    best = d;
                    target = c;
                }
            }

            // Removing the entry refunds the cooldown that TryCooldown just started, so a cast
            // with no target costs nothing.
            if (target == null)
            {
                Banner("没有可传送的求生者");
                _nextTeleportAt.Remove(LocalActor);
                return;
            }

            WarpTo(hunter, target.Center);
            ApplyFloat(hunter, ModeRules.TeleportFloatSeconds);
            ApplyHunterSlow(LocalActor, ModeRules.TeleportFloatSeconds, ModeRules.TeleportSlowPercent, "teleport");

            if (_hunterSkillAdvanced)
            {
                // The advanced stamina grant is clamped to 0..1 after the point-to-fraction
                // conversion. Extra stamina is read before and after only for the log line.
                float beforeExtra = hunter.data != null ? hunter.data.extraStamina : 0f;
                float advGrant = Mathf.Clamp01(ModeRules.TeleportAdvanceStamina * ModeRules.PerPoint);
                hunter.AddExtraStamina(advGrant);
                float afterExtra = hunter.data != null ? hunter.data.extraStamina : 0f;
                PeakModePlugin.Log?.LogInfo(string.Format("[skill] 传送进阶额外体力 grant={0:0.00} "
                    + "extraStamina {1:0.00}->{2:0.00}", advGrant, beforeExtra, afterExtra));
            }

            // Teleporting overwrites the dagger cooldown with a fresh full one, even if a longer
            // one was already running.
            _nextDaggerAt[LocalActor] = (float)(Now + EffectiveDaggerCooldownSeconds);
            // The warning goes to all clients, including this one, and names the target actor.
            SendTeleportWarn(ModeUtil.ActorOf(target));
            Banner("传送：已锁定最近求生者（匕首进入冷却）"
                + (_hunterSkillAdvanced ? string.Format("，进阶 +{0} 体力", ModeRules.TeleportAdvanceStamina) : ""));
            PeakModePlugin.Log?.LogInfo(string.Format("[skill] 传送 -> actor={0} dist={1:0.0}，"
                + "匕首冷却 {2} 秒", ModeUtil.ActorOf(target), best, EffectiveDaggerCooldownSeconds));
        }

        /// <summary>
        /// Invisibility timing is kept on Time.time per actor. The cooldown stays on the Now clock
        /// used by TryCooldown.
        /// </summary>
        private void CastInvisibility()
        {
            if (!TryCooldown(_nextInvisAt, LocalActor, EffectiveInvisCooldown, "隐身"))
                return;
            float duration = EffectiveInvisDuration;
            _invisStart[LocalActor] = Time.time;
            _invisUntil[LocalActor] = Time.time + duration;
            // _invisEndedAt is cleared when invisibility starts and stamped when the local actor's
            // invisibility ends, here or in UpdateInvisibilityVisuals.
            _invisEndedAt = 0f;
            // The duration is broadcast to all clients, and the renderers are hidden locally right
            // away instead of waiting for the next visuals update.
            SendInvisState(LocalActor, duration);
            ApplyInvisVisual(LocalActor, true);
            Banner(string.Format("隐身：移速 +{0:0}% 在 {1:0.#} 秒内衰减到 0", EffectiveInvisStartPercent, duration));
            PeakModePlugin.Log?.LogInfo("[skill] 隐身开始");
        }

        /// <summary>
        /// Does nothing for an actor with no active entry. The entry's times are zeroed rather than
        /// removed, so the next UpdateInvisibilityVisuals pass sees it as expired and removes it. A
        /// duration of 0 is sent so other clients end it too.
        /// </summary>
        private void BreakInvisibility(int actor)
        {
            if (!_invisUntil.ContainsKey(actor))
                return;
            _invisUntil[actor] = 0f;
            _invisStart[actor] = 0f;
            if (actor == LocalActor) _invisEndedAt = Time.time;
            SendInvisState(actor, 0f);
            ApplyInvisVisual(actor, false);
            PeakModePlugin.Log?.LogInfo("[skill] 攻击破隐");
        }

        /// <summary>原版跳跃是 Space；双击 Space 才进突进。</summary>
        private void HandleAgilityDoubleTap()
        {
            // Only for a hunter who has committed to Agility, and never while climbing.
            if (_hunterSkill != HunterSkill.Agility || !_skillChosen)
                return;
            Character hunter = Character.localCharacter;
            if (hunter == null)
                return;
            if (hunter.data != null && hunter.data.isClimbing)
                return;
            if (!Input.GetKeyDown(KeyCode.Space))
                return;
            // A second Space press within 0.35 s of the first dashes. For example, presses at
            // 10.00 and 10.30 are 0.30 apart, so the hunter dashes. The timestamp is then zeroed
            // so a third quick press starts a new pair instead of dashing again.
            if (Time.time - _lastJumpPress <= 0.35f)
            {
                _lastJumpPress = 0f;
                CastAgility(hunter);
            }
            else
                _lastJumpPress = Time.time;
        }

        private void CastAgility(Character hunter)
        {
            if (!TryCooldown(_nextAgilityAt, LocalActor, EffectiveAgilityCooldown, "灵巧"))
                return;
            Camera cam = Camera.main;
            // The dash follows the camera's horizontal facing. When the camera points nearly
            // straight up or down (flattened length under 0.1), the character's forward is used
            // instead.
            Vector3 dir = cam != null ? cam.transform.forward : hunter.transform.forward;
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.01f)
                dir = hunter.transform.forward;
            dir.Normalize();

            // Stores the direction, speed and end time so UpdateDash can keep the horizontal speed
            // up for AgilityDashSeconds after this first push.
            _dashUntil = Time.time + ModeRules.AgilityDashSeconds;
            _dashDir = dir;
            _dashSpeed = EffectiveAgilityDashSpeed;
            DashVelocity(hunter, dir, EffectiveAgilityDashSpeed, ModeRules.AgilityDashUpSpeed);
            ApplyHaste(LocalActor, ModeRules.AgilityHasteSeconds, ModeRules.AgilityHastePercent, "agility");
            // When advanced, it also opens a window in which the dagger range bonus applies.
            // _agilityRangeUntil is only set here.
            if (_hunterSkillAdvanced)
            {
                _agilityRangeUntil = Time.time + ModeRules.AgilityRangeWindowSeconds;
                Banner(string.Format("灵巧进阶：{0:0} 秒内匕首都攻击范围 +{1:0}%", ModeRules.AgilityRangeWindowSeconds, ModeRules.AgilityRangeBonusPercent));
            }
            else
                Banner("灵巧：突进");
            PeakModePlugin.Log?.LogInfo("[skill] 灵巧突进");
        }

        /// <summary>
        /// Shows or hides all customization renderers and records the hidden state in _invisHidden.
        /// If the character or its customization is not found, the set is left unchanged, so the
        /// next visuals update tries again.
        /// </summary>
        private void ApplyInvisVisual(int actor, bool hide)
        {
            Character c = FindCharacter(actor);
            if (c == null || c.refs == null || c.refs.customization == null)
                return;
            if (hide)
            {
                c.refs.customization.HideAllRenderers();
                _invisHidden.Add(actor);
            }
            else
            {
                c.refs.customization.ShowAllRenderers();
                _invisHidden.Remove(actor);
            }
        }

        /// <summary>
        /// Each call brings every tracked actor's renderers in line with its end time, then drops
        /// the expired entries.
        /// </summary>
        private void UpdateInvisibilityVisuals()
        {
            if (_invisUntil.Count == 0)
                return;
            // Expired actors are gathered first and removed after the loop, because removing from
            // _invisUntil while enumerating it would throw.
            List<int> endedActors = new List<int>();
            foreach (KeyValuePair<int, float> kv in _invisUntil)
            {
                bool invisible = Time.time < kv.Value;
                if (invisible && !_invisHidden.Contains(kv.Key))
                    ApplyInvisVisual(kv.Key, true);
                else if (!invisible && _invisHidden.Contains(kv.Key))
                    ApplyInvisVisual(kv.Key, false);

                if (!invisible)
                    endedActors.Add(kv.Key);
            }
            for (int i = 0; i < endedActors.Count; i++)
            {
                if (endedActors[i] == LocalActor) _invisEndedAt = Time.time;
                _invisUntil.Remove(endedActors[i]);
                _invisStart.Remove(endedActors[i]);
            }
        }

        /// <summary>
        /// True only while an entry exists and Time.time is before its end; a zeroed entry from
        /// BreakInvisibility reads as not invisible.
        /// </summary>
        internal bool IsInvisible(int actor)
        {
            float end;
            return _invisUntil.TryGetValue(actor, out end) && Time.time < end;
        }

        /// <summary>
        /// Layout: Msg.TeleportWarn byte and target actor int, sent to all clients.
        /// </summary>
        private void SendTeleportWarn(int targetActor)
        {
            BinaryWriter w = new BinaryWriter(new MemoryStream());
            w.Write((byte)Msg.TeleportWarn);
            w.Write(targetActor);
            Send(w, Photon.Pun.RpcTarget.All);
        }

        /// <summary>
        /// Layout: Msg.Invis byte, actor int and duration float, sent to all clients. A duration of
        /// 0 means the invisibility ended.
        /// </summary>
        private void SendInvisState(int actor, float duration)
        {
            BinaryWriter w = new BinaryWriter(new MemoryStream());
            w.Write((byte)Msg.Invis);
            w.Write(actor);
            w.Write(duration);
            Send(w, Photon.Pun.RpcTarget.All);
        }

        /// <summary>
        /// While the dash window is open, each ragdoll part's horizontal velocity is raised to at
        /// least the dash velocity on each axis. A component that is already larger is kept,
        /// whatever its sign. For example, with cx = 8, v.x = 3 becomes 8, while v.x = −10 is left
        /// as is.
        /// </summary>
        private void UpdateDash()
        {
            if (Time.time >= _dashUntil)
                return;
            Character hunter = Character.localCharacter;
            CharacterRagdoll ragdoll = hunter != null && hunter.refs != null ? hunter.refs.ragdoll : null;
            if (ragdoll == null || ragdoll.partList == null)
                return;
            float cx = _dashDir.x * _dashSpeed;
            float cz = _dashDir.z * _dashSpeed;
            for (int i = 0; i < ragdoll.partList.Count; i++)
            {
                Rigidbody rb = ragdoll.partList[i] != null ? ragdoll.partList[i].Rig : null;
                if (rb == null) continue;
                Vector3 v = rb.linearVelocity;
                if (Mathf.Abs(v.x) < Mathf.Abs(cx)) v.x = cx;
                if (Mathf.Abs(v.z) < Mathf.Abs(cz)) v.z = cz;
                rb.linearVelocity = v;
            }
        }

        /// <summary>
        /// Adds the dash speed to each part's horizontal velocity and lifts vertical velocity to at
        /// least upSpeed without reducing a faster rise. With no ragdoll parts, it falls back to
        /// DashForce with AgilityDashForce, which does not use upSpeed.
        /// </summary>
        private static void DashVelocity(Character character, Vector3 dir, float speed, float upSpeed)
        {
            CharacterRagdoll ragdoll = character != null && character.refs != null ? character.refs.ragdoll : null;
            if (ragdoll == null || ragdoll.partList == null || ragdoll.partList.Count == 0)
            {
                DashForce(character, dir * ModeRules.AgilityDashForce);
                return;
            }
            for (int i = 0; i < ragdoll.partList.Count; i++)
            {
                Rigidbody rb = ragdoll.partList[i] != null ? ragdoll.partList[i].Rig : null;
                if (rb == null)
                    continue;
                Vector3 v = rb.linearVelocity;
                rb.linearVelocity = new Vector3(v.x + dir.x * speed, Mathf.Max(v.y, upSpeed), v.z + dir.z * speed);
            }
        }

        /// <summary>
        /// Prefers the character's own AddForce(Vector3, float, float), found once by exact
        /// signature and called with 1 and 1. Otherwise it applies the force as an impulse to every
        /// ragdoll part.
        /// </summary>
        private static void DashForce(Character character, Vector3 force)
        {
            if (character == null)
                return;
            if (!_addForceResolved)
            {
                _addForceResolved = true;
                _addForceMethod = typeof(Character).GetMethod("AddForce",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic,
                    null,
                    new Type[] { typeof(Vector3), typeof(float), typeof(float) },
                    null);
            }

            if (_addForceMethod != null)
            {
                _addForceMethod.Invoke(character, new object[] { force, 1f, 1f });
                return;
            }

            CharacterRagdoll ragdoll = character.refs != null ? character.refs.ragdoll : null;
            if (ragdoll == null || ragdoll.partList == null)
                return;
            for (int i = 0; i < ragdoll.partList.Count; i++)
                ragdoll.partList[i].AddForce(force, ForceMode.Impulse);
        }

        private string SkillName()
        {
            switch (_hunterSkill)
            {
                case HunterSkill.Invisibility: return "隐身";
                case HunterSkill.Agility: return "灵巧";
                default: return "传送";
            }
        }

        /// <summary>
        /// Reads the cooldown table that matches the chosen skill. It returns 0 when there is no
        /// entry and never a negative value.
        /// </summary>
        private float SkillCooldownRemaining()
        {
            float end;
            Dictionary<int, float> table = _hunterSkill == HunterSkill.Invisibility ? _nextInvisAt : _hunterSkill == HunterSkill.Agility ? _nextAgilityAt : _nextTeleportAt;
            if (!table.TryGetValue(LocalActor, out end))
                return 0f;
            return Mathf.Max(0f, (float)(end - Now));
        }

        // ================================================================ GUI

        private void OnGUI()
        {
            // The font and bold styles are set on every OnGUI call, before any early return, so
            // the airport panel uses them too.
            Font font = UiFont.Get(26);
            if (font != null)
                GUI.skin.font = font;
            // 全局 Bold 保证所有 GUI 文字统一
            GUI.skin.label.fontStyle = FontStyle.Bold;
            GUI.skin.box.fontStyle = FontStyle.Bold;
            GUI.skin.button.fontStyle = FontStyle.Bold;

            EnsureHudStyles(26);
            // Nothing is drawn outside a Photon room.
            if (!PhotonNetwork.InRoom)
                return;

            if (InAirport) // 机场场景：模式控制台
            {
                DrawAirportPanel();
                return;
            }

            if (!ModeEnabled)
            {
                // When the mode is off, only the master client sees the hint to enable it.
                if (PhotonNetwork.IsMasterClient)
                    DrawHudText(new Rect(16, 16, 600, 34), "PEAK 猎人模式：房主按 F7 或回机场勾选开启");
                return;
            }

            // HUD strings are rebuilt at most every 0.1 s. Unscaled time is used, so they keep
            // refreshing when timeScale is 0.
            if (Time.unscaledTime >= _nextHudTextRefresh)
            {
                _nextHudTextRefresh = Time.unscaledTime + 0.1f;
                RebuildHudTexts();
            }

            // y is a running cursor: each line that is drawn moves later lines down, so optional
            // lines leave no gaps.
            float y = 16f;
            DrawHudText(new Rect(16, y, 900, 38), _hudHeader, false);
            y += 42f;
            DrawXpBar(y);
            y += 54f;
            if (!string.IsNullOrEmpty(_hudCharge)) { DrawHudText(new Rect(16, y, 900, 34), _hudCharge, false); y += 36f; }
            if (_hudPending != null && !_choosingUpgrade) { DrawHudText(new Rect(16, y, 900, 34), _hudPending, false); y += 36f; }

            DrawMovementBuff(ref y);
            DrawClimbBuff(ref y);
            if (Time.time < _eagleEyeUntil && LocalActor != State.HunterActor)
            { DrawEagleEyeMarker(); y += 4f; }
            DrawPassiveIcons(ref y);

            if (!string.IsNullOrEmpty(_pingDistanceText) && Time.time < _pingDistanceUntil)
            { DrawHudText(new Rect(16, y, 900, 34), _pingDistanceText, false); y += 36f; }
            if (_hudSkill != null) { DrawHudText(new Rect(16, y, 900, 38), _hudSkill, false); y += 40f; }

            if (_hudInvis != null) { DrawHudText(new Rect(16, y, 900, 38), _hudInvis, false); y += 40f; }
            if (_hudFreeze != null) { DrawHudText(new Rect(16, y, 900, 38), _hudFreeze, false); y += 40f; }

            // At most one panel is drawn, in this priority order. The HeadStart countdown appears
            // only when no panel or vote is showing.
            if (_choosingUpgrade)
                DrawUpgradeChoicePanel();
            else if (_choosingSkill)
                DrawSkillChoicePanel();
            else if (_choosingItem)
                DrawItemChoicePanel();
            else if (State.Phase == Phase.Voting)
                DrawVotePanel();
            else if (_hudHeadStart != null)
            {
                DrawHudText(new Rect(16, y, 900, 38), _hudHeadStart, false);
                y += 40f;
            }

            // The banner is drawn across the full screen width, 180 px above the bottom edge, with
            // the centered style.
            if (_banner != null && Time.time < _bannerUntil)
                DrawHudText(new Rect(0, Screen.height - 180, Screen.width, 50), _banner, true);
            DrawInvisPulse();
        }

        /// <summary>
        /// Builds the cached strings that OnGUI draws. A null or empty string means the line is
        /// skipped.
        /// </summary>
        private void RebuildHudTexts()
        {
            _hudHeader = "PEAK 猎人模式 ｜ " + PhaseName() + " ｜ " + RoleText();
            _hudCharge = ItemChargeText();
            _hudPending = _pendingUpgrades > 0 ? string.Format("按 Alt 选择成长（剩余 {0} 次）", _pendingUpgrades) : null;
            // The skill line exists only for the hunter after committing a skill. It shows either
            // the remaining cooldown or a ready prompt.
            if (State.HunterActor == LocalActor && _skillChosen)
            {
                float cd = SkillCooldownRemaining();
                _hudSkill = cd > 0f ? string.Format("技能 {0} 冷却 {1:0} 秒", SkillName(), cd) : "技能 " + SkillName() + " 就绪（Z）";
            }
            else
                _hudSkill = null;
            float invEnd;
            _hudInvis = IsInvisible(LocalActor) && _invisUntil.TryGetValue(LocalActor, out invEnd)
                ? string.Format("隐身剩余 {0:0.0} 秒", Mathf.Max(0f, invEnd - Time.time)) : null;
            // The campfire freeze countdown is shown only to the hunter.
            _hudFreeze = LocalActor == State.HunterActor && Time.time < _campfireFreezeUntil
                ? string.Format("篝火禁锢剩余 {0:0.0} 秒", Mathf.Max(0f, _campfireFreezeUntil - Time.time)) : null;

            if (State.Phase == Phase.HeadStart)
            {
                // The countdown uses the shared PhaseEndsAt on the Now clock, clamped at 0. The
                // hunter and survivors get different prefixes.
                float left = Mathf.Max(0f, (float)(State.PhaseEndsAt - Now));
                _hudHeadStart = (LocalActor == State.HunterActor ? "你被禁锢：还剩 " : "快跑！还剩 ") + left.ToString("0.0") + " 秒";
            }
            else
                _hudHeadStart = null;
        }

        /// <summary>
        /// Styles are rebuilt only when missing or when the font size changes. The centered banner
        /// style is always size 32, whatever fontSize is passed.
        /// </summary>
        private static void EnsureHudStyles(int fontSize)
        {
            if (_hudDark != null && _hudStyleFontSize == fontSize)
                return;
            _hudStyleFontSize = fontSize;
            _hudDark = new GUIStyle(GUI.skin.label) { fontSize = fontSize, fontStyle = FontStyle.Bold };
            _hudDark.normal.textColor = new Color(0.08f, 0.07f, 0.06f, 1f);
            _hudDarkCenter = new GUIStyle(_hudDark) { alignment = TextAnchor.MiddleCenter, fontSize = 32 };
        }

        private static void DrawHudText(Rect rect, string text, bool center = false)
        {
            GUIStyle style = center ? _hudDarkCenter : _hudDark;
            // The label is drawn 10 px taller than the rect the caller passed, so text has extra
            // room below it.
            GUI.Label(new Rect(rect.x, rect.y, rect.width, rect.height + 10f), text, style);
        }
    }
}
