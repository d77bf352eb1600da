using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using Peak;
using PeakMode.Core;
using PeakMode.Runtime;
using UnityEngine;
using Xunit;
using static PeakMode.Tests.Harness;

namespace PeakMode.Tests
{
    public class GrowthTests
    {
        // The HUD's level line: "Lv.2  经验 53/180", or "Lv.16  MAX" at the cap.
        static (int Level, int Xp) Hud()
        {
            var m = StandInHost.GuiText.Select(t => Regex.Match(t ?? "", @"^Lv\.(\d+)  (?:经验 (\d+)/|MAX)")).First(x => x.Success);
            return (int.Parse(m.Groups[1].Value), m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : 0);
        }

        // XP gained: by the next once-a-second tick, or by act and one frame.
        static int Gain(System.Action act = null)
        {
            var before = Hud();
            if (act != null) { act(); Frame(); }
            else for (int i = 0; i < 120 && Hud() == before; i++) Frame();
            var a = Hud();
            return a.Xp - before.Xp + ModeRules.XpPerLevel.Skip(before.Level - 1).Take(a.Level - before.Level).Sum();
        }

        static Luggage Chest() => new GameObject("Luggage").AddComponent<Luggage>();

        [Fact]
        public void XpComesFromEachSourceAndRaisesLevelsUpToSixteen()
        {
            // The host, a survivor: each second alive (more with the hunter near), a chest.
            Start();
            ToHeadStart(2);
            Gain();
            Assert.Equal(ModeRules.XpSurvivorAlivePerSecond + ModeRules.XpSurvivorNearHunterPerSecond, Gain());
            Ch(2).transform.position = new Vector3(500, 0, 0);
            Gain();
            Assert.Equal(ModeRules.XpSurvivorAlivePerSecond, Gain());
            Assert.Equal(ModeRules.XpSurvivorChest, Gain(() => Chest().Interact_CastFinished(Ch(1))));

            // A lit campfire: the host's XP and Msg.CampfireXp to the others; a step crossed is a level.
            Run((float)(C.State.PhaseEndsAt - Time.time) + 0.5f);
            Gain();
            var before = Hud();
            new GameObject("Campfire").AddComponent<Campfire>().Light_Rpc(true, 0f);
            Frame();
            var s = Sent().Last(p => p.Msg == Msg.CampfireXp);
            Assert.Equal(ModeRules.CampfireXpReward, s.Body.ReadInt32());
            Assert.Equal((2, before.Xp + ModeRules.CampfireXpReward - ModeRules.XpPerLevel[0]), Hud());
            Assert.True(Logged("升级！Lv.2　按 Alt 选择成长方向"));
            Assert.Contains("按 Alt 选择成长（剩余 1 次）", StandInHost.GuiText);
            // The cards stay as rolled when XP that grants no level comes between two openings.
            GrowthWeights.AttributeOption2 = 0;
            Key(KeyCode.LeftAlt);
            Assert.Contains("属性强化①", StandInHost.GuiText);
            Key(KeyCode.LeftAlt);
            GrowthWeights.AttributeOption1 = 0; GrowthWeights.AttributeOption2 = 1;
            Gain();
            Key(KeyCode.LeftAlt);
            Assert.Contains("属性强化①", StandInHost.GuiText);
            Key(KeyCode.LeftAlt);
            // Only the host may hand out campfire XP.
            Deliver(3, Msg.CampfireXp, w => w.Write(5000));
            Frame();
            Assert.Equal(2, Hud().Level);

            // A client receives the host's Msg.CampfireXp; a gain past the last step stops at level 16.
            Start(masterActor: 2);
            Frame();
            Deliver(2, Msg.Mode, w => w.Write(true));
            Deliver(2, Msg.CampfireXp, w => w.Write(ModeRules.CampfireXpReward));
            Frame();
            Assert.Equal((2, ModeRules.CampfireXpReward - ModeRules.XpPerLevel[0]), Hud());
            Deliver(2, Msg.CampfireXp, w => w.Write(100000));
            Run(0.2f);
            Assert.Equal((ModeRules.MaxLevel, 0), Hud());
            Assert.Contains($"按 Alt 选择成长（剩余 {ModeRules.MaxLevel - 1} 次）", StandInHost.GuiText);

            // The hunter: each second (more near a survivor), a dagger hit, the kill.
            Start();
            ToActive(1);
            Gain();
            Assert.Equal(ModeRules.XpHunterAlivePerSecond + ModeRules.XpHunterNearSurvivorPerSecond, Gain());
            var dagger = RoleItems.Dagger;
            GameStandIn.Hold(Ch(1), dagger);
            Ch(2).transform.position = Ch(1).transform.position + new Vector3(0, 0, 2);
            Gain();
            Assert.Equal(ModeRules.XpHunterHit, Gain(() => { dagger.GetComponent<Action_SacrificeFriend>().RunAction(); Run(ModeRules.DaggerHitDelaySeconds); }));
            Assert.Equal(ModeRules.XpHunterKill, Gain(() => { Ch(2).RPCA_Die(); Run(0.2f); }));
        }

        static void Upgrade(KeyCode key) { Key(KeyCode.LeftAlt); Key(key); }

        [Fact]
        public void TheSurvivorsUpgradePanelAppliesEachKindOfChoice()
        {
            Start();
            ToHeadStart(2);
            Run(0.2f);
            Key(KeyCode.Alpha1);                 // the item choice: blowgun
            ModeRules.XpSurvivorChest = 100000;
            Chest().Interact_CastFinished(Ch(1));
            Key(KeyCode.Alpha1);                 // no panel open: nothing chosen
            Assert.False(Logged("强化：吹箭筒"));

            // Item: strengthen, charge mode, improvement, as the weights draw them; each is sent.
            GrowthWeights.ItemCharge = GrowthWeights.ItemImprove = 0;
            Key(KeyCode.LeftAlt);
            Assert.True(C.ShouldFreeCursor);
            Assert.Contains("升级！选择成长方向", StandInHost.GuiText);
            Assert.Contains("手持物强化", StandInHost.GuiText);
            Key(KeyCode.Alpha1);
            Assert.False(C.ShouldFreeCursor);
            Assert.True(Logged("强化：吹箭筒 Lv.1") && Logged("还有 14 次升级，按 Alt 继续选择"));
            var st = Sent().Last(p => p.Msg == Msg.SurvivorItemState).Body;
            Assert.Equal((1, 1, false), (st.ReadInt32(), st.ReadInt32(), st.ReadBoolean()));
            GrowthWeights.ItemStrengthen = 0; GrowthWeights.ItemCharge = 1;
            Upgrade(KeyCode.Alpha1);
            Assert.True(Logged("蓄能：吹箭筒改为充能制"));
            st = Sent().Last(p => p.Msg == Msg.SurvivorItemState).Body;
            Assert.Equal((1, 1, true), (st.ReadInt32(), st.ReadInt32(), st.ReadBoolean()));
            GrowthWeights.ItemImprove = 1;
            Upgrade(KeyCode.Alpha1);
            Assert.True(Logged("改良：吹箭筒"));

            // Attribute bonus: read back by the movement and climb factors and the stamina regen.
            var me = Ch(1);
            (float Move, float Climb, float Cost, float Regen) Read()
            {
                me.input.Sample();
                me.data.currentStamina = 0.5f;
                me.UpdateVariablesFixed();
                return (me.refs.movement.movementModifier, me.refs.climbing.climbSpeedMod, me.refs.climbing.maxStaminaUsage, me.data.currentStamina - 0.5f);
            }
            var a = Read();
            GrowthWeights.AttributeOption2 = 0;
            Upgrade(KeyCode.Alpha2);
            var b = Read();
            Assert.Equal(a.Move * (1 + ModeRules.UpgradeOpt1Speed / 100f), b.Move, 4);
            Assert.Equal(a.Regen * (ModeRules.SurvivorStaminaRegenPercent + ModeRules.UpgradeOpt1StaminaRegen) / ModeRules.SurvivorStaminaRegenPercent, b.Regen, 5);
            GrowthWeights.AttributeOption1 = 0; GrowthWeights.AttributeOption2 = 1;
            Upgrade(KeyCode.Alpha2);
            var c = Read();
            Assert.Equal(a.Climb * (1 + ModeRules.UpgradeOpt2ClimbSpeed / 100f), c.Climb, 4);
            Assert.Equal(a.Cost * (1 - ModeRules.UpgradeOpt2ClimbReduction / 100f), c.Cost, 5);

            // Passives: each drawn one is owned and sent as Msg.Passive; at six a second attribute option stands in.
            for (int i = 0; i < ModeRules.MaxPassives; i++)
            {
                Key(KeyCode.LeftAlt);
                string card = StandInHost.GuiText.First(t => t.StartsWith("被动："));
                Key(KeyCode.Alpha3);
                var body = Sent().Last(p => p.Msg == Msg.Passive).Body;
                Assert.Equal(1, body.ReadInt32());
                Assert.Equal(card, "被动：" + ModeController.PassiveName((SurvivorPassive)body.ReadByte()));
            }
            Key(KeyCode.LeftAlt);
            Assert.Contains("属性提升②", StandInHost.GuiText);
            Key(KeyCode.Alpha3);
            Assert.Equal(ModeRules.MaxPassives, Sent().Count(p => p.Msg == Msg.Passive));
            Assert.Equal(2, ManualLogSource.History.Count(l => l.Contains("[mode] 属性强化②")));

            // The panel closes outside HeadStart and Active.
            Key(KeyCode.LeftAlt);
            Assert.True(C.ShouldFreeCursor);
            Key(KeyCode.F7);
            Frame();
            Assert.False(C.ShouldFreeCursor);
        }

        [Fact]
        public void TheHuntersUpgradePanelAdvancesAndLevelsTheSkillAndSendsPassives()
        {
            Start();
            ToHeadStart(1);
            ModeRules.XpHunterChest = 1000;
            Chest().Interact_CastFinished(Ch(1));
            Run(0.2f);
            Assert.True(Logged("升级！Lv.5"));
            Key(KeyCode.Alpha2);                 // the skill choice: invisibility
            GrowthWeights.SkillUpgrade = 0;
            Upgrade(KeyCode.Alpha1);
            Assert.True(Logged("技能进阶：") && Logged("还有 3 次升级"));
            Upgrade(KeyCode.Alpha1);
            Assert.True(Logged("[skill] 升级 Invisibility -> Lv.1"));
            Key(KeyCode.LeftAlt);
            string card = StandInHost.GuiText.First(t => t.StartsWith("猎人被动："));
            Key(KeyCode.Alpha3);
            var body = Sent().Last(p => p.Msg == Msg.HunterPassive).Body;
            Assert.Equal(1, body.ReadInt32());
            Assert.Equal(card, "猎人被动：" + ModeController.HunterPassiveName((HunterPassive)body.ReadByte()));
        }

        // Owned passives set directly (the grant through the panel is covered above).
        static void Own(params SurvivorPassive[] ps)
        {
            var set = Field<HashSet<SurvivorPassive>>("_passives");
            set.Clear();
            set.UnionWith(ps);
        }

        // The local movement and climb factors and climb cost, as input sampling applies them.
        static (float Move, float Climb, float Cost) Factors()
        {
            var me = Ch(1);
            me.input.Sample();
            return (me.refs.movement.movementModifier, me.refs.climbing.climbSpeedMod, me.refs.climbing.maxStaminaUsage / 0.1f);
        }

        static void At(int actor, float x) => Ch(actor).transform.position = new Vector3(x, 0, 0);

        [Fact]
        public void AuraPassivesRaiseTheFactorsWhileTheirConditionHolds()
        {
            Start();
            ToHeadStart(2);                      // 1 at x=3, the hunter 2 at x=6, survivor 3 at x=9
            Assert.Equal((1f, 1f, 1f), Factors());
            Own(SurvivorPassive.Alert);
            Assert.Equal((1 + ModeRules.AlertMove / 100, 1 + ModeRules.AlertClimb / 100, 1f), Factors());
            At(2, 100);
            Assert.Equal((1f, 1f, 1f), Factors());

            Own(SurvivorPassive.Loner);
            Assert.Equal((1f, 1f, 1f), Factors());
            At(3, 100);
            Assert.Equal((1 + ModeRules.LonerMove / 100, 1 + ModeRules.LonerClimb / 100, 1f), Factors());

            Own(SurvivorPassive.Companionship);
            Assert.Equal((1f, 1f, 1f), Factors());
            At(3, 9);
            Assert.Equal((1 + ModeRules.CompanionshipMove / 100, 1 + ModeRules.CompanionshipClimb / 100, 1f), Factors());

            Own(SurvivorPassive.LightLoad);
            Assert.Equal((1 + ModeRules.LightLoadMove / 100, 1 + ModeRules.LightLoadClimb / 100, 1f), Factors());
            Ch(1).refs.afflictions.SetStatus(CharacterAfflictions.STATUSTYPE.Weight, 0.5f);
            Assert.Equal((1f, 1f, 1f), Factors());

            var leader = (1 + ModeRules.LeaderMove / 100, 1f, 1 - ModeRules.LeaderStaminaReduction / 100);
            Own(SurvivorPassive.Leader);
            Assert.Equal(leader, Factors());
            // A teammate's Leader, told through Msg.Passive, works within its radius.
            Own();
            Deliver(3, Msg.Passive, w => { w.Write(3); w.Write((byte)SurvivorPassive.Leader); });
            Assert.Equal(leader, Factors());
            At(3, 100);
            Assert.Equal((1f, 1f, 1f), Factors());
            // Another player can't claim it for someone else.
            Deliver(3, Msg.Passive, w => { w.Write(2); w.Write((byte)SurvivorPassive.Leader); });
            At(2, 6);
            Assert.Equal((1f, 1f, 1f), Factors());
        }

        [Fact]
        public void EventPassivesTriggerOnTheirOwnEvent()
        {
            Start();
            ToHeadStart(2);
            var me = Ch(1);
            var aff = me.refs.afflictions;
            Run(0.2f);

            // Treasure: a chest gives more XP, extra stamina and a haste; Veteran scales every XP gain.
            Own(SurvivorPassive.Treasure);
            float extra = me.data.extraStamina;
            Assert.Equal(ModeRules.XpSurvivorChest + ModeRules.TreasureChestXpBonus, Gain(() => Chest().Interact_CastFinished(me)));
            Assert.Equal(extra + (ModeRules.TreasureStamina + ModeRules.ChestStaminaReward) / 100f, me.data.extraStamina, 5);
            Assert.Equal(1 + ModeRules.TreasureHaste / 100, Factors().Move);
            Own(SurvivorPassive.Veteran);
            Assert.Equal(Mathf.RoundToInt(ModeRules.XpSurvivorChest * ModeRules.VeteranXpMultiplier), Gain(() => Chest().Interact_CastFinished(me)));
            Run(ModeRules.TreasureSeconds + 0.1f);

            // Stress: a rise in injury, not an injury taken before it was held.
            aff.AddStatus(CharacterAfflictions.STATUSTYPE.Injury, 0.2f);
            Run(0.6f);
            Own(SurvivorPassive.Stress);
            Run(0.6f);
            Assert.Equal(1f, Factors().Move);
            aff.AddStatus(CharacterAfflictions.STATUSTYPE.Injury, 0.2f);
            Run(0.6f);
            Assert.Equal((1 + ModeRules.StressMove / 100, 1 + ModeRules.StressClimb / 100), (Factors().Move, Factors().Climb));
            Run(ModeRules.StressSeconds + 0.1f);

            // Flinch: a teammate (not oneself) hit by the hunter's dagger.
            Own(SurvivorPassive.Flinch);
            Key(KeyCode.LeftAlt);                // the growth overview names it
            Assert.Contains("被动：惊弓之鸟", StandInHost.GuiText);
            Key(KeyCode.LeftAlt);
            Deliver(2, Msg.DaggerHit, w => { w.Write(1); w.Write(0); w.Write(0); });
            Assert.Equal(1f, Factors().Climb);
            Run(ModeRules.DaggerHitHasteSeconds + 0.1f);
            Deliver(2, Msg.DaggerHit, w => { w.Write(3); w.Write(0); w.Write(0); });
            Assert.Equal((1 + ModeRules.FlinchHastePercent / 100, 1 + ModeRules.FlinchClimbPercent / 100), (Factors().Move, Factors().Climb));
            Run(ModeRules.FlinchSeconds + 0.1f);

            // Unity: the reach goes farther, and pulling a teammate buffs both (Msg.UnityBuff to the others).
            Own(SurvivorPassive.Unity);
            At(2, 100);
            Ch(3).transform.position = me.Center + new Vector3(0, 0, 5);
            me.data.sinceGrabFriend = 0f;
            me.refs.grabbing.Reach();
            Assert.Equal((4 + ModeRules.UnityReachBonus, Ch(3)), (me.refs.grabbing.lastReachDistance, me.refs.grabbing.reachTarget));
            var ub = Sent().Last(p => p.Msg == Msg.UnityBuff).Body;
            Assert.Equal((1, 3), (ub.ReadInt32(), ub.ReadInt32()));
            Assert.Equal(1 + ModeRules.UnityHaste / 100, Factors().Move);
            Run(ModeRules.UnitySeconds + 0.1f);
            Assert.Equal(1f, Factors().Move);
            // A teammate's pull that names the local player buffs it here; one naming the hunter does nothing.
            Own();
            Deliver(3, Msg.UnityBuff, w => { w.Write(3); w.Write(2); });
            Assert.Equal(1f, Factors().Move);
            Deliver(3, Msg.UnityBuff, w => { w.Write(3); w.Write(1); });
            Assert.Equal(1 + ModeRules.UnityHaste / 100, Factors().Move);

            // Regen lowers petrification, Elixir all statuses but weight and curse, on their intervals.
            Own(SurvivorPassive.Regen, SurvivorPassive.Elixir);
            foreach (var t in new[] { 0, 1, 5, 7, 13 }) aff.SetStatus((CharacterAfflictions.STATUSTYPE)t, 0.5f);
            Run(0.6f);
            float cut = ModeRules.ElixirAmount / 100f, regen = ModeRules.RegenAmount / 100f;
            Assert.Equal(0.5f - cut, aff.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Hunger), 4);
            Assert.Equal(0.5f, aff.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Curse));
            Assert.Equal(0.5f - cut - regen, aff.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Petrify), 4);
            Run(ModeRules.ElixirIntervalSeconds);
            Assert.Equal(0.5f - 2 * cut, aff.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Hunger), 4);
            Assert.Equal(0.5f - 2 * cut - regen, aff.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Petrify), 4);

            // EagleEye: the hunter within its radius is marked on the HUD.
            Own(SurvivorPassive.EagleEye);
            Run(0.6f);
            Assert.DoesNotContain(StandInHost.GuiText, t => t.StartsWith("鹰眼 "));
            At(2, 6);
            Run(0.6f);
            Assert.Contains(StandInHost.GuiText, t => t.StartsWith("鹰眼 "));
        }

        [Fact]
        public void PassivesThatChangeTheGamesOwnCalls()
        {
            Start();
            ToHeadStart(2);
            var me = Ch(1);
            var injury = CharacterAfflictions.STATUSTYPE.Injury;
            Run(0.2f);

            // Lightfoot: a short fall does no damage, a longer one half.
            Own(SurvivorPassive.Lightfoot);
            me.refs.movement.fallSeconds = ModeRules.LightfootFallThreshold - 0.5f;
            me.refs.movement.CheckFallDamage();
            Assert.Equal(0f, me.refs.afflictions.GetCurrentStatus(injury));
            me.refs.movement.fallSeconds = 4f;
            me.refs.movement.CheckFallDamage();
            Assert.Equal(4f * me.refs.movement.fallDamagePerSecond * ModeRules.LightfootFallMultiplier, me.refs.afflictions.GetCurrentStatus(injury), 5);

            // Medic: a bandage is used faster and heals more.
            Own(SurvivorPassive.Medic);
            var bandage = ItemDatabase.GetItem(14);   // "Bandage"
            GameStandIn.Hold(me, bandage);
            bandage.StartUsePrimary();
            Assert.Equal(ModeRules.MedicBandageUseTimeMultiplier, bandage.usingTimePrimary, 5);
            me.refs.afflictions.SetStatus(injury, 0.5f);
            me.refs.afflictions.SubtractStatus(injury, 0.1f);
            Assert.Equal(0.5f - 0.1f * ModeRules.MedicBandageHealMultiplier, me.refs.afflictions.GetCurrentStatus(injury), 5);

            // Defiance (a teammate's, told through Msg.Passive): with no other survivor near it, the hunter's
            // stamina costs more and comes back slower.
            Own();
            Deliver(3, Msg.Passive, w => { w.Write(3); w.Write((byte)SurvivorPassive.Defiance); });
            var hunter = Ch(2);
            hunter.data.currentStamina = 0.5f;
            hunter.UseStamina(0.1f);
            Assert.Equal(0.4f, hunter.data.currentStamina, 5);
            At(3, 60);
            hunter.UseStamina(0.1f);
            Assert.Equal(0.4f - 0.1f * (1 + ModeRules.DefianceStaminaCostPenalty / 100), hunter.data.currentStamina, 5);
            hunter.data.currentStamina = 0.5f;
            hunter.AddStamina(0.1f);
            Assert.Equal(0.5f + 0.1f * (1 - ModeRules.DefianceStaminaRegenPenalty / 100), hunter.data.currentStamina, 5);

            // Flee: death revives at the nearest living teammate, once; Msg.FleeTrigger to the others.
            Own(SurvivorPassive.Flee);
            At(3, 40);
            At(2, 100);
            me.RPCA_Die();
            Assert.Equal((false, Ch(3).Center), (me.data.dead, me.Center));
            Assert.Equal(ModeRules.FleePoison / 100, me.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Poison), 5);
            var f = Sent().Last(p => p.Msg == Msg.FleeTrigger).Body;
            Assert.Equal((1, 40f), (f.ReadInt32(), f.ReadSingle()));
            me.RPCA_Die();
            Assert.True(me.data.dead);
            // A teammate's Flee: its character, dead here, comes back where its message says, unless it is known
            // (through Msg.Passive) not to have Flee.
            Ch(3).RPCA_Die();
            void Flee() => Deliver(3, Msg.FleeTrigger, w => { w.Write(3); w.Write(20f); w.Write(0f); w.Write(0f); });
            Flee();
            Assert.True(Ch(3).data.dead);
            Deliver(3, Msg.Passive, w => { w.Write(3); w.Write((byte)SurvivorPassive.Flee); });
            Flee();
            Assert.Equal((false, new Vector3(20, 0, 0)), (Ch(3).data.dead, Ch(3).Center));
        }
    }
}
