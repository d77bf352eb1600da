using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using PeakMode.Core;
using PeakMode.Runtime;
using Peak;
using Photon.Pun;
using UnityEngine;
using Xunit;
using static PeakMode.Tests.Harness;

namespace PeakMode.Tests
{
    /// <summary>Issue 9, item 4: the hunter passives, each on its own trigger (Curse is issue 5's).</summary>
    public class HunterPassiveTests
    {
        [Fact]
        public void DaggerPassivesActOnTheHuntersHitsKillsAndXp()
        {
            Start();
            ToActive(1);
            Give(HunterPassive.Bloodthirst, HunterPassive.GrievousWound, HunterPassive.Precision,
                 HunterPassive.Agility, HunterPassive.Brutality, HunterPassive.Veteran);
            Character h = Ch(1), s = Ch(2);
            // Agility: 3 m ahead is past the dagger's 2.8 m but inside 2.8 + 0.3.
            s.transform.position = h.Center + new Vector3(0f, 0f, 3f);
            var dagger = Make("Dagger", RoleItems.DaggerId);
            dagger.gameObject.AddComponent<Action_SacrificeFriend>();
            GameStandIn.Hold(h, dagger);
            h.data.extraStamina = 0f;

            Swing(dagger);
            Assert.True(Logged("匕首命中！"));
            Assert.Equal(ModeRules.DaggerCooldownSeconds - ModeRules.HunterAgilityCooldownReduction, C.DaggerCooldownRemaining(1), 0);
            // Bloodthirst: extra stamina on the hit.
            Assert.Equal(ModeRules.HunterBloodthirstStamina * 0.01f, h.data.extraStamina, 3);
            // GrievousWound alone on the first hit; Precision's mark adds on the second.
            Assert.Equal((2, ModeRules.HunterGrievousInjury, 0), LastDaggerHit());
            Run(C.DaggerCooldownRemaining(1) + 0.1f);
            Swing(dagger);
            Assert.Equal((2, ModeRules.HunterGrievousInjury + (int)ModeRules.PrecisionInjury, (int)ModeRules.PrecisionPetrify), LastDaggerHit());
            Assert.True(Logged("精准：额外"));

            // Brutality: a kill within 6 s of a hit gives the bonus XP and clears the dagger's cooldown.
            s.RPCA_Die();
            Run(0.3f);
            Assert.True(Logged($"[xp] 击杀 actor=2 +{ModeRules.XpHunterKill + ModeRules.HunterBrutalityKillXpBonus}"));
            Assert.True(Logged("暴虐：匕首冷却重置"));
            Assert.Equal(0f, C.DaggerCooldownRemaining(1));

            // Veteran: a chest's XP is scaled.
            int xp = TotalXp();
            new GameObject("Luggage").AddComponent<Luggage>().Interact_CastFinished(h);
            Assert.Equal(Mathf.RoundToInt(ModeRules.XpHunterChest * ModeRules.VeteranXpMultiplier), TotalXp() - xp);
        }

        [Fact]
        public void MovementPassivesSpeedTheHunterOnTheirTriggersAndAreResentEvery5s()
        {
            Start();
            ToHeadStart(1);
            Give(HunterPassive.Wrath);
            Character h = Ch(1), s2 = Ch(2), s3 = Ch(3);
            // Wrath: the head start's freeze ends.
            Run((float)(C.State.PhaseEndsAt - Time.time) + 0.5f);
            Assert.True(Logged("暴怒：移速/攀爬"));
            float wrath = Move(h);
            Run(ModeRules.WrathSeconds);
            float m0 = Move(h);
            Assert.Equal(ModeRules.WrathHastePercent / 100f, wrath - m0, 3);

            // Greed: each survivor within its radius (both, 3 and 6 m away).
            Give(HunterPassive.Greed);
            Assert.Equal(2 * ModeRules.GreedMove / 100f, Move(h) - m0, 3);
            // Silence: no survivor within its radius; Greed counts none.
            s2.transform.position = h.Center + new Vector3(40f, 0f, 0f);
            s3.transform.position = h.Center + new Vector3(50f, 0f, 0f);
            Give(HunterPassive.Silence, HunterPassive.Chase, HunterPassive.HungryWolf);
            Run(1f);
            Assert.Equal(ModeRules.HunterSilenceSpeedPercent / 100f, Move(h) - m0, 3);
            Assert.False(Logged("追猎："));

            // Chase on entering its radius; HungryWolf stacks each second a survivor is near.
            s2.transform.position = h.Center + new Vector3(10f, 0f, 0f);
            Run(3f);
            Assert.True(Logged("追猎：移速/攀爬"));
            int stacks = Field<int>("_wolfStacks");
            Assert.InRange(stacks, 3, 4);
            float expect = (ModeRules.HunterChaseHastePercent + ModeRules.GreedMove + stacks * ModeRules.WolfPerStackMove) / 100f;
            Assert.Equal(expect, Move(h) - m0, 3);
            // Leaving and re-entering inside the cooldown does not trigger it again; the stacks drop after the decay.
            s2.transform.position = h.Center + new Vector3(40f, 0f, 0f);
            Run(ModeRules.WolfDecaySeconds + 1.5f);
            Assert.Equal(0, Field<int>("_wolfStacks"));
            s2.transform.position = h.Center + new Vector3(10f, 0f, 0f);
            Run(0.5f);
            Assert.Single(ManualLogSource.History, l => l.Contains("[passive] 追猎触发"));

            // The hunter re-sends all its passives to the others every 5 s.
            int before = HunterPassivesSent().Count;
            Run(5.05f);
            var sent = HunterPassivesSent().Skip(before).ToList();
            Assert.Equal(Field<HashSet<HunterPassive>>("_hunterPassives").OrderBy(p => p), sent.OrderBy(p => p));
        }

        [Fact]
        public void SurvivorsFeelPressureSilenceCrippleAndRotFromTheHuntersPassives()
        {
            Start();
            ToActive(2);
            Character me = Ch(1), hunter = Ch(2);
            var af = me.refs.afflictions;
            float m0 = Move(me), climb0 = me.refs.climbing.maxStaminaUsage;
            // Pressure: only the hunter may announce its passive.
            Announce(3, HunterPassive.Pressure);
            Assert.Equal(m0, Move(me), 4);
            Announce(2, HunterPassive.Pressure);
            Assert.Equal(m0 - ModeRules.HunterPressureMovePercent / 100f, Move(me), 3);
            Assert.Equal(climb0 * (1f + ModeRules.HunterPressureClimbCostPercent / 100f), me.refs.climbing.maxStaminaUsage, 4);

            // Silence: the warning sounds only within the Silence radius (24 m, not 36).
            Announce(2, HunterPassive.Silence);
            hunter.transform.position = me.Center + new Vector3(30f, 0f, 0f);
            Run(0.2f);
            var horn = Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None).Single(a => a.name == "PeakModeProximityAudio");
            Assert.False(horn.isPlaying);
            hunter.transform.position = me.Center + new Vector3(20f, 0f, 0f);
            Run(0.2f);
            Assert.True(horn.isPlaying);

            // Cripple: one banner however often it is re-sent.
            Announce(2, HunterPassive.Cripple);
            Announce(2, HunterPassive.Cripple);
            Assert.Single(ManualLogSource.History, l => l.Contains("猎人获得「致残」"));

            // Rot: extra petrify on the hit; extras in the packet are capped at GrievousWound + Precision.
            Announce(2, HunterPassive.Rot);
            float injury0 = af.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury);
            Deliver(2, Msg.DaggerHit, w => { w.Write(1); w.Write(999); w.Write(999); });
            Assert.Equal(injury0 + (ModeRules.DaggerInjury + ModeRules.HunterGrievousInjury + ModeRules.PrecisionInjury) / 100f,
                af.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury), 3);
            Assert.Equal((ModeRules.DaggerPetrify + ModeRules.PrecisionPetrify + ModeRules.RotExtraPetrify) / 100f,
                af.GetCurrentStatus((CharacterAfflictions.STATUSTYPE)13), 3);

            // Bandages: Cripple slows each use, Rot the next one only; Cripple halves the healing.
            var bandage = Make("Bandage", 14);
            GameStandIn.Hold(me, bandage);
            float baseTime = bandage.usingTimePrimary * ModeRules.BandageUseTimeMultiplier * ModeRules.CrippleBandageSpeedMultiplier;
            bandage.StartUsePrimary();
            Assert.Equal(baseTime * ModeRules.RotBandageTimeMultiplier, bandage.usingTimePrimary, 3);
            bandage.StartUsePrimary();
            Assert.Equal(baseTime, bandage.usingTimePrimary, 3);
            float injury1 = af.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury);
            af.SubtractStatus(CharacterAfflictions.STATUSTYPE.Injury, 0.2f);
            Assert.Equal(injury1 - 0.2f * ModeRules.CrippleBandageHealMultiplier, af.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury), 3);
        }


        // What a chosen passive card leaves: the passive in the hunter's own set.
        static void Give(params HunterPassive[] passives)
        {
            foreach (var p in passives) Field<HashSet<HunterPassive>>("_hunterPassives").Add(p);
        }

        // The hunter's own Msg.HunterPassive, as it sends it.
        static void Announce(int from, HunterPassive p) =>
            Deliver(from, Msg.HunterPassive, w => { w.Write(from); w.Write((byte)p); });

        // The game samples the input each frame; the mode's factors land on movementModifier.
        static float Move(Character c)
        {
            c.input.Sample();
            return c.refs.movement.movementModifier;
        }

        // A spawned item of the kind, as the game puts it in a hand.
        static Item Make(string name, ushort id)
        {
            var item = new GameObject(name).AddComponent<Item>();
            item.itemID = id;
            return item;
        }

        static void Swing(Item dagger)
        {
            dagger.GetComponent<Action_SacrificeFriend>().RunAction();
            Run(ModeRules.DaggerHitDelaySeconds + 0.05f);
        }

        static (int, int, int) LastDaggerHit()
        {
            var r = Sent().Last(s => s.Msg == Msg.DaggerHit).Body;
            return (r.ReadInt32(), r.ReadInt32(), r.ReadInt32());
        }

        static List<HunterPassive> HunterPassivesSent() => Sent().Where(s => s.Msg == Msg.HunterPassive)
            .Select(s => { Assert.Equal(1, s.Body.ReadInt32()); Assert.Equal(RpcTarget.Others, s.Target); return (HunterPassive)s.Body.ReadByte(); }).ToList();
    }
}
