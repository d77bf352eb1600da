/*
 * Runs the mode's round flow once per frame and works out the local character's movement, climb
 * and jump modifiers. RoomTick can be called every frame without side effects piling up: outside a
 * room it disables the state, and on entering a run it resets. The master then moves the phase
 * from Lobby to Voting (or solo) to HeadStart to Active to Ended, broadcasting each change.
 * MovementFactor and ClimbFactor add up percentage bonuses from timers, the speed-modifier list,
 * passives and hunter state into multipliers. ApplyMovementModifier and ApplyClimbModifier write
 * those multipliers against a base value cached per actor, so repeated calls never compound. The
 * buff readouts, proximity warning and hunter radar only change what this machine shows.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using PeakMode.Core;
using UnityEngine;
using UnityEngine.EventSystems;
using Zorro.Core;
using Object = UnityEngine.Object;

namespace PeakMode.Runtime
{
   /// <summary>
   /// 模式总控（挂在 plugin 对象上）。
   /// 职责：
   ///   - Master 端推进回合（收集名单 → 选猎人 → 开幕 → 解禁 → 检测胜负），
   ///     并经 RPC 把状态广播给全房间；
   ///   - 每帧把「我的角色是不是猎人」映射到模式执行：
   ///     开幕冰冻、匕首冷却、体力消耗；
   ///   - 叠加攀爬/移动乘数。
   /// 没有开房或模式未启用时，本组件不做任何游戏改动。
   /// </summary>
   public partial class ModeController : MonoBehaviour
   {
      // ---------- 每帧：房间幂等 tick ----------
      private void RoomTick()
      {
         // Leaving the room puts the mode back to Disabled and clears the lobby timestamp, so the
         // next room waits the full vote-open delay again.
         if (!PhotonNetwork.InRoom)
         {
            if (State.Phase != Phase.Disabled) State.Disable();
            _runEnteredAt = -1f;
            return;
         }

         // _wasInRun detects the edge, so ResetForRun fires once on the frame a run starts, not on
         // every in-run frame.
         bool inRunNow = InRun();
         if (inRunNow && !_wasInRun)
         {
            // 刚踏进一局（换岛不会清存档，只能靠这里）：上一局残留的
            // 体力恢复冷却、回合状态全部作废，名单从本局重新收集。
            ResetForRun();
            // Clearing the timestamp makes the lobby re-stamp it on its first frame, which
            // restarts the vote-open delay for this run.
            _runEnteredAt = -1f;
            PeakModePlugin.Log?.LogInfo("[mode] 新一局：已清空上一局冷却与状态");
         }
         _wasInRun = inRunNow;

         // Outside a run, ResetForRun is called on every frame whose phase is not Lobby. Once the
         // phase reads Lobby, this branch does nothing.
         if (!inRunNow)
         {
            // 单局结束等异常退出 → 下一局重新建一轮
            if (State.Phase != Phase.Lobby) ResetForRun();
            return;
         }

         // The roster is synced on every in-run frame, even with the mode switched off, because
         // this comes before the ModeEnabled check.
         SyncRoster();

         // With the mode off, only the roster sync runs. Switching it back on lifts a Disabled
         // state on the next in-run frame.
         if (!ModeEnabled) return;
         if (State.Phase == Phase.Disabled) State.Enable();

         // Deadlines such as PhaseEndsAt are compared against Now, which is Photon network time
         // inside a room, so every client measures them on the same clock.
         bool isMaster = PhotonNetwork.IsMasterClient;
         double now = Now;

         // ===== 大厅：收集人员 =====
         if (State.Phase == Phase.Lobby)
         {
            // Time.time is the local clock, so each machine stamps its own lobby entry. Only the
            // master acts on the delay.
            if (_runEnteredAt < 0f) _runEnteredAt = Time.time;
            // 开幕等待：进岛后先等 3 秒再开票。
            if (isMaster && Time.time - _runEnteredAt >= VoteOpenDelay)
            {
               // The player count picks the branch: two or more start a real vote, exactly one
               // starts the solo test, and zero does nothing.
               int playerCount = PhotonNetwork.PlayerList.Length;
               if (playerCount >= 2)
               {
                  BuildRoster();
                  // BeginVoting's result gates the broadcasts. Acks are cleared and the hello
                  // deadline is set 3 seconds ahead only when voting actually begins.
                  if (State.BeginVoting(now))
                  {
                     _acks.Clear();
                     _helloDeadline = Time.time + 3f;
                     // 先发 HelloReq 让各端回执自己的身份
                     BroadcastHelloReq();
                     BroadcastMode();
                     BroadcastPhase();
                     Banner($"开始投票选猎人（{ModeRules.VoteSeconds} 秒）");
                  }
               }
               else if (playerCount == 1)
               {
                  // 单人调试：无投票，整局固定指定角色
                  BuildRoster();
                  // A missing config entry falls back to Hunter. Otherwise the entry's value is
                  // cast directly to SoloRole.
                  var role = ModeConfig.SoloTestRole != null
                     ? (SoloRole)ModeConfig.SoloTestRole.Value
                     : SoloRole.Hunter;
                  if (State.BeginSolo(role, now))
                  {
                     BroadcastMode();
                     BroadcastPhase();
                     BroadcastHunter();
                     Banner(role == SoloRole.Hunter
                        ? "单人调试：身份 = 猎人（跳过投票，3 秒后行动）"
                        : "单人调试：身份 = 求生者（跳过投票）");
                  }
               }
            }
            // Each branch returns, so a phase started this frame is handled by its own branch on
            // the next frame.
            return;
         }

         // ===== 投票阶段 =====
         if (State.Phase == Phase.Voting)
         {
            // The master closes the vote at the deadline, or earlier once AllVoted reports true. A
            // new System.Random is passed in for each call.
            if (isMaster && (now >= State.PhaseEndsAt || AllVoted()))
            {
               var result = State.FinishVoting(new System.Random(), now);
               if (result != null)
               {
                  BroadcastPhase();
                  BroadcastHunter();
                  // If the winning actor is missing from Players, the banner falls back to "#"
                  // plus the actor number, for example "#3".
                  string name = State.Players.TryGetValue(result.Winner, out var winner) ? winner.Name : "#" + result.Winner;
                  Banner(result.Tie ? "平票，随机选出猎人：" + name : "猎人是：" + name);
               }
            }
            return;
         }

         // ===== 开幕僵直 =====
         if (State.Phase == Phase.HeadStart)
         {
            // Every client checks this deadline, not only the master, so each one leaves HeadStart
            // at the shared network time. Only the master broadcasts the new phase.
            if (now >= State.PhaseEndsAt)
            {
               State.BeginActive();
               if (isMaster) BroadcastPhase();
               Banner("猎人解除禁锢，猎杀开始");
            }
            return;
         }

         // ===== 游戏中：检测 =====
         if (State.Phase == Phase.Active)
         {
            // Only the master detects the end of the round.
            if (isMaster) CheckWin();
            return;
         }

         if (State.Phase == Phase.Ended)
         {
            // A value of zero or less for _returnToAirportAt means the return is not scheduled
            // yet. This keeps ScheduleReturnToAirport to one call per Ended phase while that field
            // stays positive.
            if (isMaster && _returnToAirportAt <= 0f) ScheduleReturnToAirport();
            return;
         }
      }

      // ---------- 当前动作者的 Actor 号 ----------
      internal int LocalActor
      {
         get
         {
            // Returns 0 when there is no local player or photon view. The checks below treat 0 as
            // "no actor".
            var me = Player.localPlayer;
            if (me != null && me.photonView != null) return me.photonView.OwnerActorNr;
            return 0;
         }
      }

      internal double Now => PhotonNetwork.InRoom ? PhotonNetwork.Time : Time.time;

      /// <summary>坚忍是否生效：有存活的坚忍求生者身边没有其他求生者。</summary>
      internal bool DefianceActive(Character hunter)
      {
         // Returns true only when the character passed in is the current hunter and some living
         // Defiance survivor is alone. The survivor must be alive in the roster and not flagged
         // dead on the character.
         if (hunter == null || State.HunterActor == 0) return false;
         if (ModeUtil.ActorOf(hunter) != State.HunterActor) return false;

         foreach (var p in State.Players.Values)
         {
            if (!p.IsSurvivor || !p.Alive) continue;
            var c = FindCharacter(p.Actor);
            if (c == null) continue;
            if (c.data != null && c.data.dead) continue;
            if (!SurvivorHasPassive(p.Actor, SurvivorPassive.Defiance)) continue;
            // includeSelf is false here, so a count of zero means no other living survivor is
            // within DefianceRadius.
            if (CountNearbySurvivors(c, ModeRules.DefianceRadius, false) == 0) return true;
         }
         return false;
      }

      /// <summary>
      /// 猎人体力过低保底是否成立：总体力低于 30%。
      /// </summary>
      internal bool HunterLowStaminaInvincible(Character c)
      {
         if (c == null || State.HunterActor == 0) return false;
         if (ModeUtil.ActorOf(c) != State.HunterActor) return false;
         // Compares total stamina scaled by 100 against 30. For example, a total of 0.25 gives 25,
         // which is below 30, so the check holds.
         return c.GetTotalStamina() * 100f < 30f;
      }

      // ---------- 猎人开幕冰冻 ----------
      internal bool ShouldFreeze(Character c)
      {
         // Only the local character can freeze, and only when it belongs to the hunter. The
         // campfire freeze is checked before HeadStart, so it also applies during Voting and
         // Active.
         if (c == null || !c.IsLocal) return false;
         if (LocalActor == 0 || LocalActor != State.HunterActor) return false;
         if (State.Phase == Phase.Lobby || State.Phase == Phase.Disabled || State.Phase == Phase.Ended) return false;
         // 篝火击中后短暂冰冻（仅本机冻结）
         if (Time.time < _campfireFreezeUntil) return true;
         return State.Phase == Phase.HeadStart;
      }

      /// <summary>移动乘数下限保护与叠加。</summary>
      internal float MovementFactor(Character c)
      {
         if (c == null || !c.IsLocal) return 1f;

         // Contributions are summed as percentages in move and turned into a multiplier only at
         // the end.
         int actor = LocalActor;
         float move = 0f;
         if (_speedMods.TryGetValue(actor, out var mods))
         {
            // The list is walked backwards so that RemoveAt on an expired entry doesn't skip the
            // next one. Expired modifiers are pruned here as a side effect.
            for (int i = mods.Count - 1; i >= 0; i--)
            {
               if (Time.time >= mods[i].Until) { mods.RemoveAt(i); continue; }
               move += mods[i].Percent;
            }
         }
         // The invisibility boost fades linearly to zero across its window. With a start of 30, a
         // 10-second window and 4 seconds elapsed, it adds 30 × 0.6 = 18. The window is floored at
         // 0.01 so the division never hits zero.
         if (_invisStart.TryGetValue(actor, out float start) 
            && _invisUntil.TryGetValue(actor, out float until) 
            && Time.time < until)
         {
            float duration = Mathf.Max(0.01f, until - start);
            float elapsed = Time.time - start;
            move += EffectiveInvisStartPercent * Mathf.Clamp01(1f - elapsed / duration);
         }
         // The upgrade bonus and passives apply to either role. PassiveMoveBonus returns 0 for
         // anyone who is not a survivor.
         move += _upgradeSpeedBonus;

         // 角色被动（机警/独行/领队/轻装/同伴等）
         move += PassiveMoveBonus(c);

         if (_unityUntil.TryGetValue(actor, out float unityUntil) && Time.time < unityUntil)
         {
            move += ModeRules.UnityHaste;
         }

         // The hunter gets base, timed, stack and passive bonuses. A survivor facing a hunter with
         // Pressure is slowed instead, and the hunter's passive is read through the remote mirror.
         if (State.HunterActor == actor)
         {
            move += ModeRules.HunterBaseSpeedPercent;
            if (Time.time < _bloodthirstUntil) move += ModeRules.HunterBloodthirstHastePercent;
            if (Time.time < _chaseUntil) move += ModeRules.HunterChaseHastePercent;
            if (Time.time < _brutalityUntil) move += ModeRules.HunterBrutalityHastePercent;
            if (Time.time < _wrathUntil) move += ModeRules.WrathHastePercent;
            move += _wolfStacks * ModeRules.WolfPerStackMove;
            if (HasHunterPassive(HunterPassive.Greed))
               move += CountNearbySurvivors(c, ModeRules.GreedRadius, false) * ModeRules.GreedMove;
            if (HasHunterPassive(HunterPassive.Silence)
                && NearestSurvivorDistance(c) > ModeRules.HunterSilenceRadius)
               move += ModeRules.HunterSilenceSpeedPercent;
         }
         else if (ModeUtil.IsSurvivor(c) && HunterHasPassive(State.HunterActor, HunterPassive.Pressure))
         {
            move -= ModeRules.HunterPressureMovePercent;
         }

         // Turns the summed percent into a bounded multiplier. A move of 25 gives 1.25, -95 gives
         // 0.05 and is raised to 0.1, and 450 gives 5.5 and is capped at 5.
         return Mathf.Clamp(1f + move / 100f, 0.1f, 5f);
      }

      internal bool TryGetMovementBuff(out float percent, out float remaining, out float duration)
      {
         percent = 0f;
         remaining = 0f;
         duration = 0f;

         Character c = Character.localCharacter;
         if (c == null || !c.IsLocal) return false;

         float moveFactor = MovementFactor(c);
         // The hunter's permanent base speed is subtracted, so only extra speed shows as a buff.
         // For example, a factor of 1.3 with a base of 20 shows 10. A net slow shows as 0, and
         // true is returned only above 0.1 percent.
         float pct = (moveFactor - 1f) * 100f;
         
         if (State.HunterActor == LocalActor)
         {
            pct -= ModeRules.HunterBaseSpeedPercent;
         }

         percent = Mathf.Max(0f, pct);
         
         // 提取最长剩余时间的限时增益与其总时长
         PickLongestTimedBuff(isMovement: true, ref remaining, ref duration);
         
         return percent > 0.1f;
      }

      internal bool TryGetClimbBuff(out float percent, out float remaining, out float duration)
      {
         percent = 0f;
         remaining = 0f;
         duration = 0f;

         Character c = Character.localCharacter;
         if (c == null || !c.IsLocal) return false;

         float climbFactor = ClimbFactor(c);
         // ClimbFactor has no hunter baseline, so nothing is subtracted here.
         percent = Mathf.Max(0f, (climbFactor - 1f) * 100f);

         PickLongestTimedBuff(isMovement: false, ref remaining, ref duration);

         return percent > 0.1f;
      }

      /// <summary>
      /// Keeps the candidate with the most time left, starting from the caller's values, which are
      /// zero here. For example, bloodthirst with 4 of 8 seconds left and chase with 6 of 10 left
      /// give remaining 6 and duration 10. Duration is floored at 0.01 so it can be used as a
      /// divisor.
      /// </summary>
      private void PickLongestTimedBuff(bool isMovement, ref float remaining, ref float duration)
      {
         float bestRemaining = remaining;
         float bestDuration = duration;

         void Consider(float until, float total)
         {
            float r = until - Time.time;
            if (r > 0f && r > bestRemaining)
            {
               bestRemaining = r;
               bestDuration = Mathf.Max(0.01f, total);
            }
         }

         if (isMovement)
         {
            Consider(_treasureUntil, ModeRules.TreasureSeconds);
            Consider(_bloodthirstUntil, ModeRules.HunterBloodthirstSeconds);
            Consider(_brutalityUntil, ModeRules.HunterBrutalitySeconds);

            // 全量临时速度修正表
            if (_speedMods.TryGetValue(LocalActor, out var mods))
            {
               for (int i = 0; i < mods.Count; i++)
               {
                  var m = mods[i];
                  // Slowdowns are left out of the buff timer.
                  if (m.Percent <= 0f) continue; // 跳过减速
                  Consider(m.Until, m.Duration);
               }
            }

            // 隐身起步加速
            if (_invisStart.ContainsKey(LocalActor) && _invisUntil.TryGetValue(LocalActor, out float until))
            {
               // The invisibility boost reports InvisMaxSeconds as its total, not the actual
               // start-to-end span stored in _invisStart.
               Consider(until, ModeRules.InvisMaxSeconds);
            }
         }
         else
         {
            Consider(_drinkClimbUntil, ModeRules.DrinkHasteSeconds);
         }

         // These timers count for both the movement readout and the climb readout.
         Consider(_stressUntil, ModeRules.StressSeconds);
         Consider(_flinchUntil, ModeRules.FlinchSeconds);
         Consider(_hairTriggerUntil, ModeRules.HairTriggerSeconds);

         if (_unityUntil.TryGetValue(LocalActor, out float unityUntil))
         {
            Consider(unityUntil, ModeRules.UnitySeconds);
         }

         Consider(_chaseUntil, ModeRules.HunterChaseSeconds);
         Consider(_wrathUntil, ModeRules.WrathSeconds);

         remaining = bestRemaining;
         duration = bestDuration;
      }

      internal float ClimbFactor(Character c)
      {
         if (c == null || !c.IsLocal) return 1f;

         // Every character that is not a survivor takes this branch. Its result is returned
         // without the 0.1–5 clamp that MovementFactor applies.
         if (!ModeUtil.IsSurvivor(c))
         {
            float pct = Time.time < _chaseUntil ? ModeRules.HunterChaseClimbPercent : 0f;
            pct += _wolfStacks * ModeRules.WolfPerStackClimb;
            if (HasHunterPassive(HunterPassive.Greed))
               pct += CountNearbySurvivors(c, ModeRules.GreedRadius, false) * ModeRules.GreedClimb;
            if (Time.time < _wrathUntil) pct += ModeRules.WrathHastePercent;
            if (HasHunterPassive(HunterPassive.Silence)
                && NearestSurvivorDistance(c) > ModeRules.HunterSilenceRadius)
               pct += ModeRules.HunterSilenceSpeedPercent;
            return 1f + pct / 100f;
         }

         float climb = 0f;

         // Alert is skipped when no hunter character is found, for example while HunterActor is 0.
         Character hunter = FindCharacter(State.HunterActor);
         if (HasPassive(SurvivorPassive.Alert)
             && hunter != null
             && Vector3.Distance(c.Center, hunter.Center) <= ModeRules.PassiveRadius)
         {
            climb += ModeRules.AlertClimb;
         }
         if (HasPassive(SurvivorPassive.Loner)
             && CountNearbySurvivors(c, ModeRules.PassiveRadius, false) == 0)
         {
            climb += ModeRules.LonerClimb;
         }
         if (Time.time < _stressUntil) climb += ModeRules.StressClimb;
         if (HasPassive(SurvivorPassive.LightLoad) && IsLightLoad(c))
         {
            climb += ModeRules.LightLoadClimb;
         }
         if (HasPassive(SurvivorPassive.Companionship))
         {
            climb += CountNearbySurvivors(c, ModeRules.CompanionshipRadius, false)
                     * ModeRules.CompanionshipClimb;
         }
         // Unity is looked up by this character's actor, while MovementFactor uses LocalActor. The
         // two agree for a local character.
         if (_unityUntil.TryGetValue(ModeUtil.ActorOf(c), out float unityUntil)
             && Time.time < unityUntil)
         {
            climb += ModeRules.UnityHaste;
         }

         if (Time.time < _drinkClimbUntil) climb += ModeRules.DrinkHasteClimbPercent;
         if (Time.time < _flinchUntil) climb += ModeRules.FlinchClimbPercent;

         // Percentages add before conversion. Loner at 10 plus Stress at 15 gives 1.25.
         return 1f + climb / 100f;
      }

      private float PassiveMoveBonus(Character c)
      {
         // Mirrors ClimbFactor's survivor branch but uses the movement values, plus Leader,
         // Treasure and HairTrigger, which only affect movement.
         if (c == null || !ModeUtil.IsSurvivor(c)) return 0f;
         float bonus = 0f;
         Character hunter = FindCharacter(State.HunterActor);
         if (HasPassive(SurvivorPassive.Alert)
             && hunter != null
             && Vector3.Distance(c.Center, hunter.Center) <= ModeRules.PassiveRadius)
         {
            bonus += ModeRules.AlertMove;
         }
         if (HasPassive(SurvivorPassive.Loner)
             && CountNearbySurvivors(c, ModeRules.PassiveRadius, false) == 0)
         {
            bonus += ModeRules.LonerMove;
         }
         // The Leader aura counts this survivor's own Leader passive, or any remote Leader within
         // PassiveRadius.
         if (HasLeaderAura(c)) bonus += ModeRules.LeaderMove;
         if (Time.time < _treasureUntil) bonus += ModeRules.TreasureHaste;
         if (Time.time < _stressUntil) bonus += ModeRules.StressMove;
         if (HasPassive(SurvivorPassive.LightLoad) && IsLightLoad(c))
         {
            bonus += ModeRules.LightLoadMove;
         }
         if (HasPassive(SurvivorPassive.Companionship))
         {
            bonus += CountNearbySurvivors(c, ModeRules.CompanionshipRadius, false)
                     * ModeRules.CompanionshipMove;
         }
         if (Time.time < _flinchUntil) bonus += ModeRules.FlinchHastePercent;
         if (Time.time < _hairTriggerUntil) bonus += ModeRules.HairTriggerHastePercent;
         return bonus;
      }

      private bool IsLightLoad(Character c)
      {
         CharacterAfflictions afflictions = c != null && c.refs != null ? c.refs.afflictions : null;
         if (afflictions == null) return false;
         float weightStatus = afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Weight);
         // Divides the weight status by 0.025 and allows 0.01 over the threshold. A status of 0.05
         // gives 2, so it counts as light only when the threshold is at least 1.99.
         return weightStatus / 0.025f <= ModeRules.LightLoadWeightThreshold + 0.01f;
      }

      internal void ApplyClimbModifier(Character character, float factor)
      {
         if (character == null || character.refs == null || character.refs.climbing == null) return;
         int actor = ModeUtil.ActorOf(character);
         if (actor == 0) return;
         var climb = character.refs.climbing;
         // 记录基础值，重复覆盖避免在原值上无限乘法叠加
         if (!_baseClimbMod.TryGetValue(actor, out float baseMod))
         {
            baseMod = climb.climbSpeedMod;
            _baseClimbMod[actor] = baseMod;
         }
         climb.climbSpeedMod = baseMod * factor * (1f + _upgradeClimbSpeedBonus / 100f);

         // 攀爬体力消耗乘数
         float staminaMult = 1f;
         // Reductions multiply together. Leader at 20 and an upgrade at 30 give 0.8 × 0.7 = 0.56.
         // The upgrade is clamped to 95, so on its own it can't drive the cost to zero. Pressure
         // then raises the cost for survivors.
         if (HasLeaderAura(character)) staminaMult *= 1f - ModeRules.LeaderStaminaReduction / 100f;
         // 体力降低升级：攀爬体力消耗乘数 = 1 - total%
         float climbReduction = Mathf.Clamp(_upgradeClimbReduction, 0f, 95f);
         staminaMult *= 1f - climbReduction / 100f;
         if (ModeUtil.IsSurvivor(character) && HunterHasPassive(State.HunterActor, HunterPassive.Pressure))
         {
            staminaMult *= 1f + ModeRules.HunterPressureClimbCostPercent / 100f;
         }
         // The max and min bases are cached together on the first call, so reading _baseMinStamina
         // by key afterwards relies on both being set at once.
         if (!_baseMaxStamina.TryGetValue(actor, out float baseMax))
         {
            baseMax = climb.maxStaminaUsage;
            _baseMaxStamina[actor] = baseMax;
            _baseMinStamina[actor] = climb.minStaminaUsage;
         }
         climb.maxStaminaUsage = baseMax * staminaMult;
         climb.minStaminaUsage = _baseMinStamina[actor] * staminaMult;
      }

      private bool HasLeaderAura(Character c)
      {
         if (c == null) return false;
         // The survivor's own Leader counts at any distance. Remote characters are matched only by
         // their mirrored passive set and distance; their role or death is not checked.
         if (HasPassive(SurvivorPassive.Leader)) return true;
         List<Character> chars = Character.AllCharacters;
         if (chars == null) return false;
         for (int i = 0; i < chars.Count; i++)
         {
            Character other = chars[i];
            if (other == null || other == c || other.photonView == null) continue;
            int actor = other.photonView.OwnerActorNr;
            if (_remotePassives.TryGetValue(actor, out var set)
                && set.Contains(SurvivorPassive.Leader)
                && Vector3.Distance(c.Center, other.Center) <= ModeRules.PassiveRadius)
            {
               return true;
            }
         }
         return false;
      }

      private float NearestSurvivorDistance(Character hunter)
      {
         // float.MaxValue means no living survivor was found, so Silence's "farther than the
         // radius" test passes when no survivor exists.
         if (hunter == null) return float.MaxValue;
         List<Character> chars = Character.AllCharacters;
         if (chars == null) return float.MaxValue;
         float best = float.MaxValue;
         for (int i = 0; i < chars.Count; i++)
         {
            Character c = chars[i];
            if (c == null || c == hunter || !ModeUtil.IsSurvivor(c)) continue;
            if (c.data != null && c.data.dead) continue;
            float d = Vector3.Distance(hunter.Center, c.Center);
            if (d < best) best = d;
         }
         return best;
      }

      /// <summary>
      /// Counts living survivors within radius, excluding c itself. includeSelf adds one to the
      /// total afterwards.
      /// </summary>
      private int CountNearbySurvivors(Character c, float radius, bool includeSelf)
      {
         int count = 0;
         List<Character> chars = Character.AllCharacters;
         if (chars == null) return 0;
         for (int i = 0; i < chars.Count; i++)
         {
            Character other = chars[i];
            if (other == null || other == c || !ModeUtil.IsSurvivor(other)) continue;
            if (other.data != null && other.data.dead) continue;
            if (Vector3.Distance(c.Center, other.Center) <= radius) count++;
         }
         if (includeSelf) count++;
         return count;
      }

      internal bool HasPassive(SurvivorPassive passive)
      {
         return _passives.Contains(passive);
      }

      /// <summary>
      /// The local actor is answered from the local set and others from the remote mirror. Actor 0
      /// is always false.
      /// </summary>
      internal bool SurvivorHasPassive(int actor, SurvivorPassive passive)
      {
         if (actor == 0) return false;
         if (actor == LocalActor) return _passives.Contains(passive);
         return _remotePassives.TryGetValue(actor, out var set) && set.Contains(passive);
      }

      internal bool HasHunterPassive(HunterPassive passive)
      {
         return _hunterPassives.Contains(passive);
      }

      /// <summary>
      /// Same split as SurvivorHasPassive, but for hunter passives.
      /// </summary>
      internal bool HunterHasPassive(int actor, HunterPassive passive)
      {
         if (actor == 0) return false;
         if (actor == LocalActor) return _hunterPassives.Contains(passive);
         return _remoteHunterPassives.TryGetValue(actor, out var set) && set.Contains(passive);
      }

      /// <summary>
      /// The cooldown is floored at 1 second. A cooldown of 10 with a reduction of 3 gives 7, and a
      /// reduction of 12 gives 1.
      /// </summary>
      internal int EffectiveDaggerCooldownSeconds
      {
         get
         {
            int reduction = HasHunterPassive(HunterPassive.Agility)
                ? ModeRules.HunterAgilityCooldownReduction : 0;
            return Mathf.Max(1, ModeRules.DaggerCooldownSeconds - reduction);
         }
      }

      internal float UpgradeStaminaRegenBonus => _upgradeStaminaRegenBonus;

      internal void ApplyMovementModifier(Character character, float factor)
      {
         if (character == null || character.refs == null || character.refs.movement == null) return;
         int actor = ModeUtil.ActorOf(character);
         if (actor == 0) return;
         var move = character.refs.movement;
         // Uses the same base-per-actor caching as the climb modifier, so the multiplier never
         // compounds.
         if (!_baseMovementModifier.TryGetValue(actor, out float baseMod))
         {
            baseMod = move.movementModifier;
            _baseMovementModifier[actor] = baseMod;
         }
         move.movementModifier = baseMod * factor;
      }

      internal void ApplyJumpBoost(Character character)
      {
         if (character == null || !character.IsLocal) return;
         if (!ModeUtil.Active) return;
         if (character.data != null && character.data.dead) return;
         var movement = character.GetComponent<CharacterMovement>();
         if (movement == null) return;
         // The hunter and Lightfoot survivors get the charged-jump multiplier, while the gravity
         // multiplier applies to every living local character that reaches here. Bases are keyed
         // by instance ID, so a new character object records fresh bases.
         bool hunter = IsHunter(character);
         bool lightfoot = !hunter && ModeUtil.IsSurvivor(character)
                    && HasPassive(SurvivorPassive.Lightfoot);
         float mult = hunter || lightfoot
                    ? ModeRules.HunterChargedJumpMultiplier : 1f;
         int instanceId = character.GetInstanceID();
         if (!_jumpBaseImpulse.TryGetValue(instanceId, out float baseImpulse))
         {
            baseImpulse = movement.jumpImpulse;
            _jumpBaseImpulse[instanceId] = baseImpulse;
            PeakModePlugin.Log?.LogInfo(
               $"[jump] 记录基础 jumpImpulse={baseImpulse:0.###}，倍率 x{mult:0.##}"
               + $"（hunter={hunter} lightfoot={lightfoot}）");
         }
         float targetImpulse = baseImpulse * mult;
         // The value is written only when it differs beyond a small tolerance, which avoids
         // redundant writes every frame.
         if (Mathf.Abs(movement.jumpImpulse - targetImpulse) > 0.001f) movement.jumpImpulse = targetImpulse;
         if (!_jumpBaseGravity.TryGetValue(instanceId, out float baseGravity))
         {
            baseGravity = movement.jumpGravity;
            _jumpBaseGravity[instanceId] = baseGravity;
            PeakModePlugin.Log?.LogInfo(
               $"[jump] 记录基础 jumpGravity={baseGravity:0.###}，倍率 x{ModeRules.JumpGravityMultiplier:0.##}");
         }
         float targetGravity = baseGravity * ModeRules.JumpGravityMultiplier;
         if (Mathf.Abs(movement.jumpGravity - targetGravity) > 0.0001f) movement.jumpGravity = targetGravity;
      }

      /// <summary>
      /// There is one entry per source. Reapplying a source overwrites its percent and restarts its
      /// timer, while different sources stack. Calls with actor 0, non-positive seconds or a
      /// near-zero percent are ignored.
      /// </summary>
      private void AddSpeedModifier(int actor, float percent, float seconds, string source)
      {
         if (actor == 0 || seconds <= 0f || Mathf.Abs(percent) < 0.001f) return;
         if (!_speedMods.TryGetValue(actor, out var mods))
         {
            mods = new List<SpeedModifier>();
            _speedMods[actor] = mods;
         }
         for (int i = 0; i < mods.Count; i++)
         {
            if (mods[i].Source != source) continue;
            mods[i].Percent = percent;
            mods[i].Start = Time.time;
            mods[i].Duration = seconds;
            mods[i].Until = Time.time + seconds;
            return;
         }
         mods.Add(new SpeedModifier { 
            Percent = percent, 
            Start = Time.time, 
            Duration = seconds, 
            Until = Time.time + seconds, 
            Source = source 
         });
      }

      internal void ApplyHaste(int actor, float seconds, float percent, string source = "haste")
      {
         AddSpeedModifier(actor, percent, seconds, source);
      }

      /// <summary>
      /// A banner stays for 3 seconds, and a newer banner replaces the current one.
      /// </summary>
      private void Banner(string text)
      {
         _banner = text;
         _bannerUntil = Time.time + 3f;
         PeakModePlugin.Log?.LogInfo("[mode] " + text);
      }

      /// <summary>饮用生效窗口内压制原版体力变化，模式自身施加时放行。</summary>
      internal bool ShouldSuppressVanillaStamina(Character c)
      {
         // While _applyingDrink is set, the mode's own stamina writes get through the suppression
         // window.
         if (_applyingDrink || c == null) return false;
         int actor = ModeUtil.ActorOf(c);
         return actor != 0
                && _drinkUseUntil.TryGetValue(actor, out float until)
                && Time.time < until;
      }

      private void UpdateProximityWarning()
      {
         // The warning is stopped in any state where it doesn't apply. StopProximity logs only
         // when the warning was on, so calling it every frame is quiet.
         if (!ModeRules.ProximityWarningEnabled
             || !PhotonNetwork.InRoom
             || InAirport || !InRun()
             || State.Phase == Phase.Lobby
             || State.Phase == Phase.Disabled
             || State.Phase == Phase.Ended)
         {
            StopProximity();
            return;
         }

         Character local = Character.localCharacter;
         if (local == null || (local.data != null && local.data.dead))
         {
            StopProximity();
            return;
         }

         int hunterActor = State.HunterActor;
         // When no hunter is known, a guess is used. The hunter themself, and anyone watching an
         // invisible hunter, get no warning.
         if (hunterActor == 0) hunterActor = InferHunterActor(local);
         if (hunterActor == 0 || hunterActor == LocalActor || IsInvisible(hunterActor))
         {
            StopProximity();
            return;
         }

         Character hunter = FindCharacter(hunterActor);
         if (hunter == null)
         {
            StopProximity();
            return;
         }

         float distance = Vector3.Distance(local.Center, hunter.Center);
         float radius = ModeRules.ProximityWarningRadius;
         // Silence shrinks the warning radius to the smaller of the two values.
         if (HunterHasPassive(hunterActor, HunterPassive.Silence))
            radius = Mathf.Min(radius, ModeRules.HunterSilenceRadius);
         // _proximityActive only controls the on/off log lines. The distance is passed to
         // _proximity on every tracked frame.
         if (!_proximityActive && distance <= radius)
         {
            _proximityActive = true;
            PeakModePlugin.Log?.LogInfo($"[audio] 提示开启：距离 {distance:0.0} 米，半径 {radius:0}");
         }
         _proximity.Update(distance, radius);
      }

      private void StopProximity()
      {
         if (_proximityActive)
         {
            _proximityActive = false;
            PeakModePlugin.Log?.LogInfo("[audio] 提示关闭");
         }
         _proximity.Stop();
      }

      private int InferHunterActor(Character local)
      {
         // With exactly two roster players, the other player is returned. Otherwise the first
         // other character with a photon view is returned, whatever its role.
         if (State.Players.Count == 2)
         {
            foreach (var p in State.Players.Values)
            {
               if (p.Actor != LocalActor) return p.Actor;
            }
         }

         List<Character> chars = Character.AllCharacters;
         if (chars == null) return 0;
         for (int i = 0; i < chars.Count; i++)
         {
            Character c = chars[i];
            if (c == null || c == local || c.photonView == null) continue;
            return c.photonView.OwnerActorNr;
         }
         return 0;
      }

      /// <summary>
      /// 猎人雷达：每隔 <see cref="ModeRules.HunterRevealIntervalSeconds"/> 秒，
      /// 在 <see cref="ModeRules.HunterRevealDurationSeconds"/> 秒内显示全部存活求生者的位置。
      /// 纯本机表现。
      /// </summary>
      private void UpdateHunterRadar()
      {
         if (!ModeUtil.Active) { _radarUi.HideAll(); return; }
         Character local = Character.localCharacter;
         if (local == null || State.HunterActor != LocalActor)
         {
            _radarUi.HideAll();
            return;
         }
         float now = Time.time;
         // Each time the local clock passes _nextRevealAt, a new cycle starts. With an interval of
         // 30 and a duration of 5, survivors show for 5 of every 30 seconds.
         if (now >= _nextRevealAt)
         {
            _nextRevealAt = now + ModeRules.HunterRevealIntervalSeconds;
            _revealUntil = now + ModeRules.HunterRevealDurationSeconds;
            PeakModePlugin.Log?.LogInfo("[mode] 猎人雷达：显示全部求生者位置");
         }
         if (now >= _revealUntil)
         {
            _radarUi.HideAll();
            return;
         }

         // The target list is cleared and refilled every visible frame with the living survivors
         // other than the hunter.
         _radarTargets.Clear();
         List<Character> chars = Character.AllCharacters;
         if (chars != null)
         {
            for (int i = 0; i < chars.Count; i++)
            {
               Character c = chars[i];
               if (c == null || c == local || !ModeUtil.IsSurvivor(c)) continue;
               if (c.data != null && c.data.dead) continue;
               _radarTargets.Add(c);
            }
         }
         _radarUi.Update(local, _radarTargets);
      }
   }
}
