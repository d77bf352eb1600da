/*
 * Checks how the mode changes game behaviour: chest opening time, backpacks refusing role items,
 * the Defiance stamina penalty on the hunter, the curse a dagger hit carries, the rolling of every
 * passive, and when HairTrigger fires. Each test starts with the harness's Start or AsClient,
 * moves the match into a phase, feeds messages through Deliver, then checks state or logged lines.
 * OnlyWeights writes passive weights into the config file, and a later start with keepConfig reads
 * them. Dispose puts the static weights back after each test.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using PeakMode.Core;
using PeakMode.Runtime;
using UnityEngine;
using Xunit;
using static PeakMode.Tests.Harness;

namespace PeakMode.Tests
{
    /// <summary>
    /// xUnit makes a new instance for every test and calls Dispose afterwards, so the weights are
    /// reset after each test, not once per class.
    /// </summary>
    public class MendTests : IDisposable
    {
        // The weights a test's config sets stay in GrowthWeights' statics, which CoreTests read without a start.
        public void Dispose()
        {
            // Every enum member gets its default back, not only the ones a test zeroed, so any mix
            // OnlyWeights left behind is undone.
            foreach (var p in Enum.GetValues<SurvivorPassive>()) GrowthWeights.SurvivorPassive[p] = GrowthWeights.DefaultSurvivorWeight(p);
            foreach (var p in Enum.GetValues<HunterPassive>()) GrowthWeights.HunterPassive[p] = GrowthWeights.DefaultHunterWeight(p);
        }

        [Fact]
        public void ChestSpeedMultiplierShortensOpeningForSurvivorsOnly()
        {
            Start();
            ToActive(2);
            var chest = new GameObject("Luggage").AddComponent<Luggage>();
            chest.openTime = 3f;
            // The third argument is a precision of 3 decimals. The log expects 3.00s to become
            // 1.50s, and the value expects 3 / ChestSpeedMultiplier, so both pass only when the
            // multiplier is 2.
            Assert.Equal(3f / ModeRules.ChestSpeedMultiplier, chest.GetInteractTime(Ch(1)), 3);
            Assert.True(Logged("[chest] 开箱时间 3.00s -> 1.50s"));
            // Actor 2 was made hunter by ToActive(2), so its time stays at the raw openTime.
            Assert.Equal(3f, chest.GetInteractTime(Ch(2)));
        }

        [Fact]
        public void BackpackRefusesARoleItemWhileAPlainItemGoesIn()
        {
            Start();
            ToActive(2);
            var bag = new BackpackData();
            var blowgun = Held(Ch(1), "Blowgun", 10);
            // The refused add must leave slot 0 empty without throwing. The refusal shows only in
            // the log.
            bag.AddItem(blowgun, null, 0);
            Assert.True(bag.itemSlots[0].IsEmpty());
            Assert.True(Logged("[items] 已拦截把身份道具 Blowgun 放入背包"));
            bag.AddItem(Held(Ch(1), "Bandage", 14), null, 1);
            Assert.Equal(14, bag.itemSlots[1].prefab.itemID);
        }

        [Fact]
        public void DefianceRaisesTheHuntersStaminaCostAndCutsItsRegen()
        {
            Start();
            ToActive(1);
            var hunter = Ch(1);
            hunter.data.currentStamina = 0.5f;
            hunter.UseStamina(0.1f);
            // No survivor holds Defiance yet, so UseStamina takes the exact amount: 0.5 - 0.1 =
            // 0.4.
            Assert.Equal(0.4f, hunter.data.currentStamina, 4);

            // Survivor 2 holds Defiance and no other survivor is near it.
            Deliver(2, Msg.Passive, w => { w.Write(2); w.Write((byte)SurvivorPassive.Defiance); });
            // At 500 units along x, actor 3 is out of range of survivor 2, which is what Defiance
            // needs.
            Ch(3).transform.position = new Vector3(500f, 0f, 0f);
            hunter.UseStamina(0.1f);
            // The penalty is a percent. With a penalty P, the cost becomes 0.1 * (1 + P/100). For
            // example, P = 50 costs 0.15 and leaves 0.25.
            Assert.Equal(0.4f - 0.1f * (1f + ModeRules.DefianceStaminaCostPenalty / 100f), hunter.data.currentStamina, 4);
            hunter.data.currentStamina = 0.5f;
            hunter.AddStamina(0.1f);
            // Regen is scaled down the same way, by (1 - P/100), from a reset base of 0.5.
            Assert.Equal(0.5f + 0.1f * (1f - ModeRules.DefianceStaminaRegenPenalty / 100f), hunter.data.currentStamina, 4);
        }

        [Fact]
        public void TheHuntersCurseReachesTheVictimsClient()
        {
            Start();
            ToActive(2);
            var curse = CharacterAfflictions.STATUSTYPE.Curse;
            Deliver(2, Msg.DaggerHit, w => { w.Write(1); w.Write(0); w.Write(0); });
            // The first hit lands before the hunter holds Curse, so it must add no curse status.
            Assert.Equal(0f, Ch(1).refs.afflictions.GetCurrentStatus(curse));
            Deliver(2, Msg.HunterPassive, w => { w.Write(2); w.Write((byte)HunterPassive.Curse); });
            Deliver(2, Msg.DaggerHit, w => { w.Write(1); w.Write(0); w.Write(0); });
            // CurseOnHit is a percent, and the status is stored as a 0–1 fraction, so the test
            // scales it by 0.01.
            Assert.Equal(ModeRules.CurseOnHit * 0.01f, Ch(1).refs.afflictions.GetCurrentStatus(curse), 4);
        }

        [Fact]
        public void EveryPassiveCanBeRolledAndShowsItsOwnName()
        {
            // Only the members past the old roll ranges keep a weight.
            OnlyWeights(SurvivorPassive.Flinch, SurvivorPassive.HairTrigger, HunterPassive.Rot);
            // keepConfig makes this client start read the file OnlyWeights just wrote instead of a
            // fresh default.
            AsClient(hunter: 3, Phase.Active, 1e6, keepConfig: true);
            Run(0.2f);
            // XP equal to the first two levels' costs gives exactly two level-ups, which is why
            // the passive is chosen twice.
            Deliver(2, Msg.CampfireXp, w => w.Write(ModeRules.XpPerLevel[0] + ModeRules.XpPerLevel[1]));
            ChoosePassive();
            ChoosePassive();
            Assert.True(Logged("获得被动：惊弓之鸟") && Logged("获得被动：一触即发"));
            // This checks that a passive whose weight was zeroed never comes out of the roll.
            Assert.False(Logged("获得被动：灵药"));

            AsClient(hunter: 1, Phase.Active, 1e6, keepConfig: true);
            Run(0.2f);
            // One level's XP for the hunter side, where Rot is the only hunter passive with a
            // weight.
            Deliver(2, Msg.CampfireXp, w => w.Write(ModeRules.XpPerLevel[0]));
            ChoosePassive();
            Assert.True(Logged("获得猎人被动：腐朽"));
        }

        [Fact]
        public void HairTriggerFiresWhenTheHuntersFreezeEnds()
        {
            const string fired = "一触即发：体力回满";
            OnlyWeights(SurvivorPassive.HairTrigger);
            // A client survivor: the head start ends into Active, then a campfire punish message.
            AsClient(hunter: 3, Phase.HeadStart, 1e6, keepConfig: true);
            Run(0.2f);
            Deliver(2, Msg.CampfireXp, w => w.Write(ModeRules.XpPerLevel[0]));
            ChoosePassive();
            Assert.True(Logged("获得被动：一触即发"));
            Run(1f);
            Assert.False(Logged(fired));
            // Stamina is lowered before the phase change so that the refill to full can be seen.
            Ch(1).data.currentStamina = 0.2f;
            Deliver(2, Msg.Phase, w => { w.Write((byte)Phase.Active); w.Write(0.0); });
            Run(0.5f);
            // Count is used instead of Logged because the refill must happen exactly once per
            // freeze ending.
            Assert.Equal(1, Count(fired));
            Assert.Equal(1f, Ch(1).data.currentStamina);
            // The last float, 2, is the freeze length. The second firing must wait for it to end.
            Deliver(2, Msg.CampfirePunish, w => { w.Write(0f); w.Write(0f); w.Write(0f); w.Write(2f); });
            Run(1.5f);
            // At 1.5 s the 2 s freeze is still running, so the count stays at 1. After another
            // second it has ended and the count reaches 2.
            Assert.Equal(1, Count(fired));
            Run(1f);
            Assert.Equal(2, Count(fired));

            // The host survivor lights the fire itself: the punish it sends is its freeze's length.
            Start(keepConfig: true);
            ToActive(2);
            new GameObject("Campfire").AddComponent<Campfire>().Interact_CastFinished(Ch(1));
            ChoosePassive();
            Assert.True(Logged("获得被动：一触即发"));
            // One second before CampfireHunterFreezeSeconds has passed the freeze is still on, and
            // 0.5 s after it ends the refill has fired.
            Run(ModeRules.CampfireHunterFreezeSeconds - 1f);
            Assert.False(Logged(fired));
            Run(1.5f);
            Assert.True(Logged(fired));
        }

        static Item Held(Character c, string name, ushort id)
        {
            var item = new GameObject(name).AddComponent<Item>();
            item.itemID = id;
            GameStandIn.Hold(c, item);
            return item;
        }

        /// <summary>
        /// This counts matching log lines so repeated firings can be told apart. Logged only says
        /// whether a line appears at all.
        /// </summary>
        static int Count(string text) => ManualLogSource.History.Count(l => l.Contains(text));

        /// <summary>A config whose passive weights are all 0 except the given passives' defaults.</summary>
        static void OnlyWeights(params Enum[] keep)
        {
            Start();
            // keep holds boxed enum values. Enum equality also compares the type, so a
            // SurvivorPassive never matches a HunterPassive that has the same number.
            var lines = Enum.GetValues<SurvivorPassive>().Where(p => !keep.Contains(p)).Select(p => $"SurvivorPassive_{p} = 0")
                .Concat(Enum.GetValues<HunterPassive>().Where(p => !keep.Contains(p)).Select(p => $"HunterPassive_{p} = 0"));
            // Only the passives not kept get a zero line, so the kept ones fall back to their
            // default weights when the config is read.
            File.WriteAllText(Path.Combine(ConfigDir, PeakModePlugin.Guid + ".cfg"), "[Weights]\n" + string.Join("\n", lines) + "\n");
        }

        static void ChoosePassive()
        {
            // Alt opens the growth panel, and 3 picks its third option, the passive.
            Key(KeyCode.LeftAlt);
            Key(KeyCode.Alpha3);
        }
    }
}
