using System.Linq;
using System.Text.RegularExpressions;
using Peak;
using PeakMode.Core;
using PeakMode.Runtime;
using UnityEngine;
using Xunit;
using static PeakMode.Tests.Harness;

namespace PeakMode.Tests
{
    public class Issue9GrowthTests
    {
        // The HUD's level line: "Lv.2  经验 53/180", or "Lv.16  MAX" at the cap.
        static (int Level, int Xp) Hud()
        {
            var m = StandInHost.GuiText.Select(t => Regex.Match(t ?? "", @"^Lv\.(\d+)  (?:经验 (\d+)/|MAX)")).First(x => x.Success);
            return (int.Parse(m.Groups[1].Value), m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : 0);
        }

        // XP gained by a step: frames until the once-a-second tick lands (act == null), or one frame after act.
        static int Gain(System.Action act = null)
        {
            var before = Hud();
            if (act != null) { act(); Frame(); }
            else for (int i = 0; i < 120 && Hud() == before; i++) Frame();
            var after = Hud();
            return after.Xp - before.Xp + ModeRules.XpPerLevel.Skip(before.Level - 1).Take(after.Level - before.Level).Sum();
        }

        static Luggage Chest() => new GameObject("Luggage").AddComponent<Luggage>();

        [Fact]
        public void XpComesFromEachSourceAndRaisesLevelsUpToSixteen()
        {
            // A survivor (the host): each second alive, more with the hunter near; a chest.
            Start();
            ToHeadStart(2);
            Gain();
            Assert.Equal(ModeRules.XpSurvivorAlivePerSecond + ModeRules.XpSurvivorNearHunterPerSecond, Gain());
            Ch(2).transform.position = new Vector3(500, 0, 0);
            Gain();
            Assert.Equal(ModeRules.XpSurvivorAlivePerSecond, Gain());
            Assert.Equal(ModeRules.XpSurvivorChest, Gain(() => Chest().Interact_CastFinished(Ch(1))));

            // A lit campfire: the host's own XP and Msg.CampfireXp to the others; crossing a step levels up.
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
            Assert.Contains("Lv.16  MAX", StandInHost.GuiText);

            // The hunter: each second alive plus near a survivor, a dagger hit and the kill that follows.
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

            // Item: strengthen, then charge mode, then improvement, as the weights draw them; each goes out.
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
            Assert.Equal(ModeRules.MaxPassives, Sent().Count(p => p.Msg == Msg.Passive));
            Key(KeyCode.LeftAlt);
            Assert.Contains("属性提升②", StandInHost.GuiText);
            Key(KeyCode.Alpha3);
            Assert.Equal(ModeRules.MaxPassives, Sent().Count(p => p.Msg == Msg.Passive));
            Assert.Equal(2, BepInEx.Logging.ManualLogSource.History.Count(l => l.Contains("[mode] 属性强化②")));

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
    }
}
