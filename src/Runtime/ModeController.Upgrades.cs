/*
 * Rolls, applies and announces the local player's growth choices, and runs the timers behind
 * survivor and hunter passives. RollUpgradeOptions draws an attribute option, an item or skill
 * path and a passive ahead of time from _growthRng, storing them in _rolled* fields. ChooseUpgrade
 * later applies one of those stored results and calls CompleteUpgradeStep, which spends one
 * pending upgrade. The Update* methods poll on their own fixed intervals (0.25 s, 0.5 s, 1 s, 5
 * s). Most passive effects are stored as "until" timestamps compared against Time.time.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using PeakMode.Core;
using UnityEngine;

namespace PeakMode.Runtime
{
    public partial class ModeController
    {
        /// <summary>
        /// Must run before ChooseUpgrade, because ChooseUpgrade only applies the values stored
        /// here. Every roll draws from the shared _growthRng, so the order of the picks below
        /// decides which random numbers each one uses.
        /// </summary>
        private void RollUpgradeOptions()
        {
            var ch = Character.localCharacter;
            // Option ids 1 and 2 match the two branches of ApplyAttributeBonus. The same table is
            // reused below for the bonus that replaces a passive once all passive slots are full.
            var attrOptions = new List<WeightedEntry<int>>(2)
            {
                new WeightedEntry<int>(1, GrowthWeights.AttributeOption1),
                new WeightedEntry<int>(2, GrowthWeights.AttributeOption2),
            };
            WeightedRandom.TryPick(attrOptions, _growthRng, out _rolledAttributeOption);

            if (ch != null && ModeUtil.IsSurvivor(ch))
            {
                // Entry 0 (strengthen) is always present. Charge (1) and improve (2) are one-time
                // changes, so each is offered only until it has been taken.
                var survivorTable = new List<WeightedEntry<int>>(3)
                {
                    new WeightedEntry<int>(0, GrowthWeights.ItemStrengthen),
                };
                if (!_itemChargeMode)
                {
                    survivorTable.Add(new WeightedEntry<int>(1, GrowthWeights.ItemCharge));
                }
                if (!_itemImproved)
                {
                    survivorTable.Add(new WeightedEntry<int>(2, GrowthWeights.ItemImprove));
                }

                WeightedRandom.TryPick(survivorTable, _growthRng, out int pick);
                // Folds the pick into two flags. Pick 0 gives upgrade=true, improve=false. Pick 1
                // gives upgrade=false, which ApplyItemUpgrade reads as "switch to charge mode".
                // Pick 2 sets both flags true, and ApplyItemUpgrade checks the improve flag first.
                _rolledItemUpgrade = pick != 1;
                _rolledItemImprove = pick == 2;
            }
            else if (ch != null && IsHunter(ch))
            {
                // An advance happens at most once, so after it every roll is a plain level-up.
                // true stands for a level-up and false for an advance, which
                // ApplyHunterSkillUpgrade reads as !_rolledSkillUpgrade.
                if (_hunterSkillAdvanced)
                {
                    _rolledSkillUpgrade = true;
                }
                else
                {
                    var skillTable = new List<WeightedEntry<bool>>(2)
                    {
                        new WeightedEntry<bool>(true, GrowthWeights.SkillUpgrade),
                        new WeightedEntry<bool>(false, GrowthWeights.SkillAdvance),
                    };
                    WeightedRandom.TryPick(skillTable, _growthRng, out _rolledSkillUpgrade);
                }
            }

            // With every passive slot filled, the passive choice turns into a second attribute
            // roll. The "has rolled" flag is cleared here, and RollPassiveOption also returns
            // early in this case, so ChooseUpgrade takes its full-slots branch.
            if (ch != null && ModeUtil.IsSurvivor(ch) && _passives.Count >= ModeRules.MaxPassives)
            {
                WeightedRandom.TryPick(attrOptions, _growthRng, out _rolledAttributeBonus);
                _hasRolledPassive = false;
            }
            else if (ch != null && IsHunter(ch) && _hunterPassives.Count >= ModeRules.MaxPassives)
            {
                WeightedRandom.TryPick(attrOptions, _growthRng, out _rolledAttributeBonus);
                _hasRolledHunterPassive = false;
            }

            // When passives are disabled, no passive is rolled and the _hasRolled* flags keep
            // whatever value they already had.
            if (ModeRules.EnablePassives)
            {
                RollPassiveForLocalRole();
            }
        }

        /// <summary>
        /// Routes the passive roll by the local character's role. Nothing is rolled when there is
        /// no local character.
        /// </summary>
        private void RollPassiveForLocalRole()
        {
            var ch = Character.localCharacter;
            if (ch == null) return;
            if (ModeUtil.IsSurvivor(ch))
            {
                RollPassiveOption();
            }
            else if (IsHunter(ch))
            {
                RollHunterPassiveOption();
            }
        }

        /// <summary>
        /// Closes an open choice once the phase leaves Active or HeadStart. _pendingUpgrades is
        /// left as it is, so unspent upgrades carry over.
        /// </summary>
        private void UpdateUpgradeChoice()
        {
            if (!_choosingUpgrade) return;
            if (State.Phase != Phase.Active && State.Phase != Phase.HeadStart)
            {
                _choosingUpgrade = false;
            }
        }

        /// <summary>
        /// Applies one of the pre-rolled results for the chosen kind. Each successful branch ends
        /// in CompleteUpgradeStep. A branch that only shows a banner returns without spending the
        /// upgrade, so the player can pick again.
        /// </summary>
        internal void ChooseUpgrade(UpgradeKind kind)
        {
            if (_pendingUpgrades <= 0)
            {
                Banner("当前没有待选升级");
                return;
            }
            // Checked after the pending count, so a player with nothing pending gets the banner
            // even when no choice is open.
            if (!_choosingUpgrade) return;

            if (kind == UpgradeKind.Passive)
            {
                var ch = Character.localCharacter;
                // The full-slots checks come before the "has rolled" checks. With full slots the
                // passive button gives the attribute bonus rolled in RollUpgradeOptions instead of
                // a passive.
                if (ch != null && IsHunter(ch) && _hunterPassives.Count >= ModeRules.MaxPassives)
                {
                    ApplyAttributeBonus(_rolledAttributeBonus);
                    CompleteUpgradeStep();
                    return;
                }
                if (ch != null && ModeUtil.IsSurvivor(ch) && _passives.Count >= ModeRules.MaxPassives)
                {
                    ApplyAttributeBonus(_rolledAttributeBonus);
                    CompleteUpgradeStep();
                    return;
                }
                if (ch != null && IsHunter(ch))
                {
                    // Happens when the roll found no candidates. The step is not spent, so the
                    // player can choose another kind.
                    if (!_hasRolledHunterPassive)
                    {
                        Banner("已获得全部猎人被动");
                        return;
                    }
                    GrantHunterPassive(_rolledHunterPassive);
                    _hasRolledHunterPassive = false;
                    CompleteUpgradeStep();
                    return;
                }
                // Reached by a survivor, or when there is no local character. It shows a different
                // message depending on whether passives are disabled or simply all owned.
                if (!_hasRolledPassive)
                {
                    Banner(ModeRules.EnablePassives ? "已获得全部被动技能" : "被动技能未开放（EnablePassives=false）");
                    return;
                }
                GrantPassive(_rolledPassive);
                _hasRolledPassive = false;
                CompleteUpgradeStep();
                return;
            }

            // Survivors upgrade their held item and hunters their skill. The step is spent only
            // when the apply method returns true, meaning its prerequisite choice had already been
            // made.
            if (kind == UpgradeKind.ItemOrSkill)
            {
                var ch = Character.localCharacter;
                if (ch != null && ModeUtil.IsSurvivor(ch))
                {
                    if (ApplyItemUpgrade())
                    {
                        CompleteUpgradeStep();
                    }
                    return;
                }
                if (ch != null && IsHunter(ch))
                {
                    if (ApplyHunterSkillUpgrade())
                    {
                        CompleteUpgradeStep();
                    }
                    return;
                }
                Banner("该成长选项尚未实现");
                return;
            }

            // Any kind other than Passive, ItemOrSkill or Attribute stops here without spending
            // the upgrade.
            if (kind != UpgradeKind.Attribute)
            {
                Banner("该成长选项尚未实现");
                return;
            }

            ApplyAttributeBonus(_rolledAttributeOption);
            CompleteUpgradeStep();
        }

        /// <summary>
        /// Adds the rule values for the chosen option to the running bonus totals. The totals only
        /// ever grow, so two picks of option 1 add UpgradeOpt1Speed twice.
        /// </summary>
        private void ApplyAttributeBonus(int option)
        {
            if (option == 1)
            {
                _upgradeSpeedBonus += ModeRules.UpgradeOpt1Speed;
                _upgradeStaminaRegenBonus += ModeRules.UpgradeOpt1StaminaRegen;
                _upgradeClimbSpeedBonus += ModeRules.UpgradeOpt1ClimbSpeed;
                _upgradeClimbReduction += ModeRules.UpgradeOpt1ClimbReduction;
                Banner(
                    $"属性强化①：移速 +{ModeRules.UpgradeOpt1Speed:0}%，" +
                    $"体力回复 +{ModeRules.UpgradeOpt1StaminaRegen:0}%");
            }
            else
            {
                // Every value except 1, including 0, takes this branch, so option 2 is also the
                // fallback for an unset roll.
                _upgradeClimbSpeedBonus += ModeRules.UpgradeOpt2ClimbSpeed;
                _upgradeClimbReduction += ModeRules.UpgradeOpt2ClimbReduction;
                _upgradeStaminaRegenBonus += ModeRules.UpgradeOpt2StaminaRegen;
                _upgradeSpeedBonus += ModeRules.UpgradeOpt2Speed;
                Banner(
                    $"属性强化②：攀爬速度 +{ModeRules.UpgradeOpt2ClimbSpeed:0}%，" +
                    $"攀爬消耗 -{ModeRules.UpgradeOpt2ClimbReduction:0}%");
            }

            // Logs the running totals, not the amounts added by this pick.
            PeakModePlugin.Log?.LogInfo(
                $"[xp] 属性强化：总移速 +{_upgradeSpeedBonus:0}%，" +
                $"攀爬减免 {_upgradeClimbReduction:0}%，" +
                $"攀爬速度 +{_upgradeClimbSpeedBonus:0}%，" +
                $"体力回复 +{_upgradeStaminaRegenBonus:0}%");
        }

        /// <summary>
        /// Returns false when no hunter skill has been chosen yet, and the caller then keeps the
        /// upgrade pending.
        /// </summary>
        private bool ApplyHunterSkillUpgrade()
        {
            if (!_skillChosen)
            {
                Banner("请先选择猎人技能");
                return false;
            }
            bool doAdvance = !_rolledSkillUpgrade;
            // The advance can happen only once. After it, or when the roll asked for a level-up,
            // _hunterSkillLevel goes up by one.
            if (!_hunterSkillAdvanced && doAdvance)
            {
                _hunterSkillAdvanced = true;
                Banner($"技能进阶：{SkillName()} - {HunterSkillAdvanceDescription(_hunterSkill)}");
                PeakModePlugin.Log?.LogInfo($"[skill] 进阶 {_hunterSkill}");
            }
            else
            {
                _hunterSkillLevel++;
                Banner($"技能升级：{SkillName()} Lv.{_hunterSkillLevel}");
                PeakModePlugin.Log?.LogInfo($"[skill] 升级 {_hunterSkill} -> Lv.{_hunterSkillLevel}");
            }
            return true;
        }

        /// <summary>
        /// The default case covers every skill other than Teleport and Invisibility.
        /// </summary>
        internal static string HunterSkillAdvanceDescription(HunterSkill skill)
        {
            switch (skill)
            {
                case HunterSkill.Teleport:
                    return $"传送后 +{ModeRules.TeleportAdvanceStamina} 额外体力，" +
                           $"冷却 -{ModeRules.TeleportAdvanceCooldownReduction} 秒";
                case HunterSkill.Invisibility:
                    return $"隐身中/结束后 {ModeRules.InvisHitWindowSeconds:0} 秒内命中，" +
                           $"冷却 -{ModeRules.InvisHitCooldownReduction:0} 秒";
                default:
                    return $"使用后 {ModeRules.AgilityRangeWindowSeconds:0} 秒内攻击范围 " +
                           $"+{ModeRules.AgilityRangeBonusPercent:0}%，" +
                           $"命中冷却 -{ModeRules.AgilityHitCooldownReduction:0} 秒";
            }
        }

        /// <summary>
        /// Applies the item path chosen in RollUpgradeOptions and then sends the new item state
        /// with SendItemState. It returns false, leaving the upgrade pending, until the round's
        /// item choice has been made.
        /// </summary>
        private bool ApplyItemUpgrade()
        {
            if (!_choiceMade)
            {
                Banner("请先完成本局道具选择");
                return false;
            }
            // Improve is checked first and happens once. Afterwards the flags are reset to a plain
            // level-up, so any later use of this roll without a new one strengthens the item
            // instead.
            if (_rolledItemImprove)
            {
                _itemImproved = true;
                _rolledItemImprove = false;
                _rolledItemUpgrade = true;
                Banner($"改良：{ImproveSummary()}");
                PeakModePlugin.Log?.LogInfo($"[items] 手持物改良：{ItemChoiceName()}");
                SendItemState();
                return true;
            }

            bool doLevel = _rolledItemUpgrade;
            // Charge mode is switched on only when the roll did not ask for a level-up and charge
            // mode is still off. Otherwise the item level goes up.
            if (!_itemChargeMode && !doLevel)
            {
                _itemChargeMode = true;
                // Charge mode starts with one charge and _nextChargeAt at 0, so the charge timer
                // counts as already due.
                _itemCharges = 1;
                _nextChargeAt = 0f;
                Banner($"蓄能：{ItemChoiceName()}改为充能制（上限 {ModeRules.ItemChargeMax}）");
                PeakModePlugin.Log?.LogInfo("[items] 蓄能：手持物改为充能制");
            }
            else
            {
                _itemLevel++;
                Banner($"强化：{ItemChoiceName()} Lv.{_itemLevel}");
                PeakModePlugin.Log?.LogInfo($"[items] 手持物强化到 Lv.{_itemLevel}");
            }
            SendItemState();
            return true;
        }

        /// <summary>
        /// Builds the improve banner text for the chosen item. The texts contain line breaks for
        /// display.
        /// </summary>
        internal string ImproveSummary()
        {
            switch (_survivorChoice)
            {
                case SurvivorItemKind.Blowgun:
                    return $"吹箭筒：未命中或命中队友时\n下次冷却 -{ModeRules.DartImproveCooldownReduction} 秒";
                case SurvivorItemKind.EnergyDrink:
                    return "运动饮料：使用后\n额外回复全部体力";
                case SurvivorItemKind.RescueClaw:
                    return $"救援抓钩：冷却 -{ModeRules.ClawImproveCooldownReduction} 秒";
                default:
                    return "手持物获得新特性";
            }
        }

        /// <summary>
        /// Any choice other than EnergyDrink or RescueClaw, including one not yet made, shows the
        /// blowgun name.
        /// </summary>
        private string ItemChoiceName()
        {
            switch (_survivorChoice)
            {
                case SurvivorItemKind.EnergyDrink: return "运动饮料";
                case SurvivorItemKind.RescueClaw: return "救援抓钩";
                default: return "吹箭筒";
            }
        }

        /// <summary>
        /// Closes the choice even when nothing is pending, but only decrements the count when it is
        /// above zero, so it never goes negative.
        /// </summary>
        private void CompleteUpgradeStep()
        {
            if (_pendingUpgrades <= 0)
            {
                _choosingUpgrade = false;
                return;
            }
            _pendingUpgrades--;
            _choosingUpgrade = false;
            // Marks the options as not rolled, so the next step gets a new roll. Example: with 2
            // pending, a pick leaves 1 and shows the "press Alt" prompt, and the next pick leaves
            // 0 and shows the completion banner.
            _upgradeOptionsRolled = false;
            if (_pendingUpgrades > 0)
            {
                Banner($"还有 {_pendingUpgrades} 次升级，按 Alt 继续选择");
            }
            else
            {
                Banner("成长选择完成");
            }
        }

        /// <summary>
        /// Builds the candidate table from every SurvivorPassive value and picks one by weight.
        /// _hasRolledPassive becomes true only when a pick succeeds.
        /// </summary>
        private void RollPassiveOption()
        {
            _hasRolledPassive = false;
            if (_passives.Count >= ModeRules.MaxPassives) return;
            var ch = Character.localCharacter;
            if (ch == null || !ModeUtil.IsSurvivor(ch)) return;

            var table = new List<WeightedEntry<SurvivorPassive>>(16);
            // Every passive is a candidate. One with no weight entry (TryGetValue leaves w at 0)
            // is never offered. Owned passives are skipped, so a roll never duplicates.
            foreach (SurvivorPassive p in Enum.GetValues(typeof(SurvivorPassive)))
            {
                if (_passives.Contains(p)) continue;
                GrowthWeights.SurvivorPassive.TryGetValue(p, out float w);
                if (w <= 0f) continue;
                table.Add(new WeightedEntry<SurvivorPassive>(p, w));
            }
            // An empty table, because every weighted passive is owned, leaves _hasRolledPassive
            // false. ChooseUpgrade then shows its "all passives" banner.
            if (table.Count == 0) return;
            if (!WeightedRandom.TryPick(table, _growthRng, out _rolledPassive)) return;
            _hasRolledPassive = true;
            PeakModePlugin.Log?.LogInfo(
                $"[xp] 本轮被动选项：{_rolledPassive}（候选 {table.Count} 个）");
        }

        /// <summary>
        /// HashSet.Add returns false for a passive already owned. In that case nothing is sent and
        /// no banner about gaining it is shown.
        /// </summary>
        private void GrantPassive(SurvivorPassive passive)
        {
            if (!_passives.Add(passive))
            {
                Banner("已经拥有该被动");
                return;
            }
            SendPassive(passive);
            Banner($"获得被动：{PassiveName(passive)}");
            PeakModePlugin.Log?.LogInfo($"[xp] 获得被动：{passive}");
        }

        /// <summary>
        /// Runs the Unity passive only on the rescuer's own client, rate-limited by _nextUnityAt.
        /// Actor 0 is treated as "no actor", and either side having it cancels the trigger before
        /// the cooldown starts.
        /// </summary>
        internal void OnUnityReach(Character rescuer, Character rescued)
        {
            if (!ModeUtil.Active || rescuer == null || rescued == null) return;
            if (!rescuer.IsLocal || !HasPassive(SurvivorPassive.Unity)) return;
            if (Time.time < _nextUnityAt) return;
            int rescuerActor = ModeUtil.ActorOf(rescuer);
            int rescuedActor = ModeUtil.ActorOf(rescued);
            if (rescuerActor == 0 || rescuedActor == 0) return;

            // The buff is applied locally to both actors and then sent to the other clients. Each
            // of them applies it to its own _unityUntil table.
            _nextUnityAt = Time.time + ModeRules.UnityCooldownSeconds;
            ApplyUnityBuff(rescuerActor);
            ApplyUnityBuff(rescuedActor);

            // Message layout: one Msg.UnityBuff byte, then the rescuer actor and the rescued actor
            // as two ints. Any reader must take them in this order.
            var w = new System.IO.BinaryWriter(new System.IO.MemoryStream());
            w.Write((byte)Msg.UnityBuff);
            w.Write(rescuerActor);
            w.Write(rescuedActor);
            Send(w, RpcTarget.Others);
            Banner($"团结：双方移速/攀爬 +{ModeRules.UnityHaste:0}% {ModeRules.UnitySeconds:0} 秒");
            PeakModePlugin.Log?.LogInfo($"[passive] 团结触发 rescuer={rescuerActor} rescued={rescuedActor}");
        }

        /// <summary>
        /// Stores the buff expiry for the actor. Another trigger overwrites it and does not add
        /// time, so a second trigger at t=10 with UnitySeconds 5 makes it expire at 15.
        /// </summary>
        private void ApplyUnityBuff(int actor)
        {
            if (actor == 0) return;
            _unityUntil[actor] = Time.time + ModeRules.UnitySeconds;
            if (actor == LocalActor)
            {
                Banner($"团结：移速/攀爬 +{ModeRules.UnityHaste:0}% {ModeRules.UnitySeconds:0} 秒");
            }
        }

        /// <summary>
        /// Display names for survivor passives. The default case covers Elixir and any value not
        /// listed.
        /// </summary>
        internal static string PassiveName(SurvivorPassive p)
        {
            switch (p)
            {
                case SurvivorPassive.Alert: return "警觉";
                case SurvivorPassive.Loner: return "独行";
                case SurvivorPassive.Regen: return "回生";
                case SurvivorPassive.Leader: return "领袖";
                case SurvivorPassive.Treasure: return "寻宝者";
                case SurvivorPassive.Stress: return "应激";
                case SurvivorPassive.Lightfoot: return "轻功";
                case SurvivorPassive.EagleEye: return "鹰眼";
                case SurvivorPassive.LightLoad: return "轻装";
                case SurvivorPassive.Unity: return "团结";
                case SurvivorPassive.Veteran: return "老练";
                case SurvivorPassive.Flee: return "脱兔";
                case SurvivorPassive.Companionship: return "结伴效应";
                case SurvivorPassive.Medic: return "医者";
                case SurvivorPassive.Defiance: return "抗争";
                case SurvivorPassive.Flinch: return "惊弓之鸟";
                case SurvivorPassive.HairTrigger: return "一触即发";
                default: return "灵药";
            }
        }

        /// <summary>
        /// Throttled to one pass every 0.5 s of Time.time. It drives EagleEye, Regen, Elixir and
        /// Stress for the local character, and it returns early until the affliction component is
        /// present.
        /// </summary>
        private void UpdatePassives()
        {
            if (!ModeUtil.Active) return;
            if (Time.time < _nextPassiveTick) return;
            _nextPassiveTick = Time.time + 0.5f;

            var ch = Character.localCharacter;
            if (ch == null || ch.refs == null || ch.refs.afflictions == null) return;
            var afflictions = ch.refs.afflictions;

            // The EagleEye window opens only while a live hunter is within EagleEyeRadius. The
            // interval timer is set only when the window opens, so when no hunter is near it
            // checks again on the next tick.
            if (HasPassive(SurvivorPassive.EagleEye) && Time.time >= _nextEagleEyeAt)
            {
                var hunter = FindCharacter(State.HunterActor);
                if (hunter != null && !hunter.data.dead)
                {
                    float eagleDist = Vector3.Distance(ch.Center, hunter.Center);
                    if (eagleDist <= ModeRules.EagleEyeRadius)
                    {
                        _eagleEyeUntil = Time.time + ModeRules.EagleEyeDurationSeconds;
                        _nextEagleEyeAt = Time.time + ModeRules.EagleEyeIntervalSeconds;
                    }
                }
            }

            if (HasPassive(SurvivorPassive.Regen) && Time.time >= _nextRegenAt)
            {
                _nextRegenAt = Time.time + ModeRules.RegenIntervalSeconds;
                // RegenAmount is scaled by PerPoint. For example, a RegenAmount of 5 subtracts 0.05
                // per interval.
                afflictions.SubtractStatus(
                    (CharacterAfflictions.STATUSTYPE)13,
                    ModeRules.RegenAmount * ModeRules.PerPoint,
                    false, true);
            }
            // Elixir runs on its own interval, whatever the current afflictions are.
            if (HasPassive(SurvivorPassive.Elixir) && Time.time >= _nextElixirAt)
            {
                _nextElixirAt = Time.time + ModeRules.ElixirIntervalSeconds;
                ApplyElixir(ch);
            }
            // Injury is read on every tick, whether Stress is held or not, so that _lastInjury
            // stays current for the comparison below.
            float injury = afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury);
            if (HasPassive(SurvivorPassive.Stress))
            {
                // A rise of more than 0.01 since the last tick counts as a hit. _lastInjury is
                // updated every tick, Stress held or not and even during the cooldown, so
                // injuries taken before Stress or while on cooldown never trigger afterwards.
                if (injury > _lastInjury + 0.01f && Time.time >= _nextStressAt)
                {
                    _stressUntil = Time.time + ModeRules.StressSeconds;
                    _nextStressAt = Time.time + ModeRules.StressCooldownSeconds;
                    Banner($"应激：移速/攀爬 +{ModeRules.StressMove:0}% {ModeRules.StressSeconds:0} 秒");
                }
            }
            _lastInjury = injury;
        }

        /// <summary>
        /// Runs every 0.25 s for a local survivor and returns when the hunter character cannot be
        /// found. It only drives HairTrigger.
        /// </summary>
        private void UpdateSurvivorPassives()
        {
            if (!ModeUtil.Active) return;
            if (Time.time < _nextSurvivorPassiveTick) return;
            _nextSurvivorPassiveTick = Time.time + 0.25f;
            var ch = Character.localCharacter;
            if (ch == null || !ModeUtil.IsSurvivor(ch)) return;
            var hunter = FindCharacter(State.HunterActor);
            if (hunter == null) return;
            // Fires only on the frozen-to-unfrozen transition, read every 0.25 s. Staying unfrozen
            // does not retrigger.
            // ShouldFreeze answers only for the local character, so the survivor reads the
            // hunter's freeze from the phase and the last CampfirePunish.
            bool frozen = State.Phase == Phase.HeadStart || Time.time < _campfireFreezeUntil;
            // Example: the hunter is frozen during HeadStart. On the first tick after the phase
            // changes, frozen becomes false while the stored flag is still true, so HairTrigger
            // fires once.
            if (_wasHunterFrozenForSurvivors && !frozen && HasPassive(SurvivorPassive.HairTrigger))
            {
                _hairTriggerUntil = Time.time + ModeRules.HairTriggerSeconds;
                ch.AddStamina(1f);
                Banner($"一触即发：体力回满，移速 +{ModeRules.HairTriggerHastePercent:0}% " +
                       $"{ModeRules.HairTriggerSeconds:0} 秒");
                PeakModePlugin.Log?.LogInfo("[passive] 一触即发触发");
            }
            // Updated on every tick, even without HairTrigger, so gaining the passive while the
            // hunter is already free does not cause a late trigger.
            _wasHunterFrozenForSurvivors = frozen;
        }

        /// <summary>
        /// Called with the actor of a player who was hit. Only a different survivor holding Flinch
        /// reacts, and only once per FlinchCooldownSeconds.
        /// </summary>
        internal void NotifyFlinch(int victimActor)
        {
            if (!ModeUtil.Active) return;
            if (victimActor == 0 || victimActor == LocalActor) return;
            var ch = Character.localCharacter;
            if (ch == null || !ModeUtil.IsSurvivor(ch)) return;
            if (!HasPassive(SurvivorPassive.Flinch)) return;
            if (Time.time < _flinchCooldownUntil) return;
            _flinchCooldownUntil = Time.time + ModeRules.FlinchCooldownSeconds;
            _flinchUntil = Time.time + ModeRules.FlinchSeconds;
            Banner($"惊弓之鸟：队友被刀，移速/攀爬 +{ModeRules.FlinchHastePercent:0}% {ModeRules.FlinchSeconds:0} 秒");
            PeakModePlugin.Log?.LogInfo($"[passive] 惊弓之鸟触发（victim={victimActor}）");
        }

        /// <summary>
        /// Returns true only when the actor was marked, and removes the mark, so each mark can be
        /// used once. Actor 0 always returns false.
        /// </summary>
        internal bool ConsumeRotMark(int actor) => actor != 0 && _rotMarked.Remove(actor);

        /// <summary>
        /// Runs every 0.25 s, only on the hunter's own client. It drives Wrath, Chase and
        /// HungryWolf.
        /// </summary>
        private void UpdateHunterPassives()
        {
            if (!ModeUtil.Active) return;
            if (Time.time < _nextHunterPassiveTick) return;
            _nextHunterPassiveTick = Time.time + 0.25f;
            if (State.HunterActor != LocalActor) return;
            var hunter = Character.localCharacter;
            if (hunter == null) return;
            // Wrath fires on the frozen-to-free change, the same pattern the survivors use for
            // HairTrigger, but here ShouldFreeze is read directly for the local hunter.
            bool frozen = ShouldFreeze(hunter);
            if (_wasHunterFrozen && !frozen && HasHunterPassive(HunterPassive.Wrath))
            {
                _wrathUntil = Time.time + ModeRules.WrathSeconds;
                Banner($"暴怒：移速/攀爬 +{ModeRules.WrathHastePercent:0}% {ModeRules.WrathSeconds:0} 秒");
                PeakModePlugin.Log?.LogInfo("[passive] 暴怒触发");
            }
            _wasHunterFrozen = frozen;

            // A single pass over the living survivors answers both radius checks, and it stops
            // early once both are true.
            bool nearChase = false;
            bool nearWolf = false;
            if (HasHunterPassive(HunterPassive.Chase) || HasHunterPassive(HunterPassive.HungryWolf))
            {
                foreach (var kv in State.Players)
                {
                    if (!kv.Value.IsSurvivor || !kv.Value.Alive) continue;
                    var survivor = FindCharacter(kv.Value.Actor);
                    if (survivor == null || (survivor.data != null && survivor.data.dead)) continue;
                    float dist = Vector3.Distance(survivor.Center, hunter.Center);
                    if (dist <= ModeRules.HunterChaseRadius) nearChase = true;
                    if (dist <= ModeRules.WolfRadius) nearWolf = true;
                    if (nearChase && nearWolf) break;
                }
            }

            if (HasHunterPassive(HunterPassive.Chase))
            {
                // Chase fires only when a survivor enters the radius and the cooldown has passed.
                // A survivor who stays close does not retrigger it until _chaseNear has been false
                // for a tick.
                if (nearChase && !_chaseNear && Time.time >= _nextChaseAt)
                {
                    _chaseUntil = Time.time + ModeRules.HunterChaseSeconds;
                    _nextChaseAt = Time.time + ModeRules.HunterChaseCooldownSeconds;
                    Banner($"追猎：移速/攀爬 +{ModeRules.HunterChaseHastePercent:0}% " +
                           $"{ModeRules.HunterChaseSeconds:0} 秒");
                    PeakModePlugin.Log?.LogInfo("[passive] 追猎触发");
                }
                _chaseNear = nearChase;
            }
            else
            {
                _chaseNear = false;
            }

            if (HasHunterPassive(HunterPassive.HungryWolf))
            {
                // Stacks change at most once per second. Example: with WolfMaxStacks 3, three
                // nearby seconds reach 3, and later nearby seconds only refresh _wolfLastGain.
                if (Time.time >= _nextWolfTick)
                {
                    _nextWolfTick = Time.time + 1f;
                    if (nearWolf)
                    {
                        if (_wolfStacks < ModeRules.WolfMaxStacks)
                        {
                            _wolfStacks++;
                            _wolfLastGain = Time.time;
                        }
                        else
                        {
                            _wolfLastGain = Time.time;
                        }
                    }
                    else if (Time.time - _wolfLastGain >= ModeRules.WolfDecaySeconds)
                    {
                        // Stacks drop straight to 0, not one at a time, once no survivor has been
                        // near for WolfDecaySeconds since the last gain.
                        _wolfStacks = 0;
                    }
                }
            }
            else
            {
                _wolfStacks = 0;
            }
        }

        /// <summary>
        /// While in a room, the hunter resends every owned passive every 5 s. This repeats the
        /// single send done in GrantHunterPassive.
        /// </summary>
        private void UpdateHunterPassiveSync()
        {
            if (!PhotonNetwork.InRoom || !ModeEnabled) return;
            if (State.HunterActor != LocalActor || _hunterPassives.Count == 0) return;
            if (Time.time < _nextHunterPassiveSync) return;
            _nextHunterPassiveSync = Time.time + 5f;
            foreach (var p in _hunterPassives)
                SendHunterPassive(p);
        }

        /// <summary>
        /// Mirrors RollPassiveOption for the hunter. It uses the HunterPassive weights and
        /// _hunterPassives, and it sets _hasRolledHunterPassive only when the weighted pick
        /// succeeds.
        /// </summary>
        private void RollHunterPassiveOption()
        {
            _hasRolledHunterPassive = false;
            if (_hunterPassives.Count >= ModeRules.MaxPassives) return;
            var ch = Character.localCharacter;
            if (ch == null || !IsHunter(ch)) return;
            var table = new List<WeightedEntry<HunterPassive>>(14);
            // Every passive is rolled. Owned or zero-weight passives are skipped.
            foreach (HunterPassive p in Enum.GetValues(typeof(HunterPassive)))
            {
                if (_hunterPassives.Contains(p)) continue;
                GrowthWeights.HunterPassive.TryGetValue(p, out float w);
                if (w <= 0f) continue;
                table.Add(new WeightedEntry<HunterPassive>(p, w));
            }
            if (table.Count == 0) return;
            if (!WeightedRandom.TryPick(table, _growthRng, out _rolledHunterPassive)) return;
            _hasRolledHunterPassive = true;
            PeakModePlugin.Log?.LogInfo(
                $"[xp] 本轮猎人被动选项：{_rolledHunterPassive}（候选 {table.Count} 个）");
        }

        /// <summary>
        /// Sends and announces only a newly added passive. A duplicate shows a banner and leaves
        /// the set unchanged.
        /// </summary>
        private void GrantHunterPassive(HunterPassive passive)
        {
            if (!_hunterPassives.Add(passive))
            {
                Banner("已经拥有该猎人被动");
                return;
            }
            SendHunterPassive(passive);
            Banner($"获得猎人被动：{HunterPassiveName(passive)}");
            PeakModePlugin.Log?.LogInfo($"[xp] 获得猎人被动：{passive}");
        }

        /// <summary>
        /// Display names for hunter passives. The default case covers every value not listed above.
        /// </summary>
        internal static string HunterPassiveName(HunterPassive p)
        {
            switch (p)
            {
                case HunterPassive.Bloodthirst: return "嗜血";
                case HunterPassive.Chase: return "追猎";
                case HunterPassive.GrievousWound: return "重伤";
                case HunterPassive.Agility: return "敏捷";
                case HunterPassive.Silence: return "静谧";
                case HunterPassive.Pressure: return "威压";
                case HunterPassive.HungryWolf: return "饿狼";
                case HunterPassive.Wrath: return "暴怒";
                case HunterPassive.Cripple: return "致残";
                case HunterPassive.Veteran: return "老练";
                case HunterPassive.Greed: return "贪欲";
                case HunterPassive.Curse: return "诅咒";
                case HunterPassive.Precision: return "精准";
                case HunterPassive.Rot: return "腐朽";
                default: return "暴虐";
            }
        }
    }
}
