/*
 * Exercises the hunter's side of a running match through the static Harness helpers: the skill
 * choice window, the dagger on both the swinging and the struck client, teleport, invisibility,
 * the agility dash, base hunter speed, carry weight and stamina rules, the radar, the proximity
 * tone and the distance ping. Each test calls Start, moves the match to HeadStart or Active with a
 * given hunter actor (actor 1 is the local player, so hunter 1 tests the local hunter and hunter 2
 * tests a survivor client), then advances time, presses keys or delivers packets. It asserts on
 * log lines, GUI text, sent packets and character fields. Several tests call Start again partway
 * through to check the other client's view in a new session.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using PeakMode.Core;
using PeakMode.Runtime;
using Peak;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static PeakMode.Tests.Harness;
using STATUS = CharacterAfflictions.STATUSTYPE;

namespace PeakMode.Tests
{
    /// <summary>
    /// Timing checks are built from ModeRules values, so the tests follow changes to the rules.
    /// </summary>
    public class HunterTests
    {
        [Fact]
        public void SkillWindowOpensInTheHeadStartAndKeysOrTheTimeOutChoose()
        {
            Start();
            // Actor 1 becomes hunter and the head start begins, which opens the skill window and
            // frees the cursor.
            ToHeadStart(1);
            Frame();
            Assert.True(Logged("[mode] 技能选择开始"));
            Assert.True(C.ShouldFreeCursor);
            Assert.Contains(StandInHost.GuiText, t => t.StartsWith("选择猎人技能"));
            // The countdown runs on game time, as the window does.
            Time.timeScale = 0.5f;
            Run(2f);
            // The expected text is worked out from the private _skillWindowUntil minus Time.time
            // with one decimal, so the shown countdown must follow Time.time.
            Assert.Contains(string.Format("选择猎人技能　剩余 {0:0.0} 秒", Field<float>("_skillWindowUntil") - Time.time), StandInHost.GuiText);
            // Alpha3 picks the third skill, the window closes and the cursor is no longer freed.
            Key(KeyCode.Alpha3);
            Assert.True(Logged("已选择：灵巧"));
            Assert.False(C.ShouldFreeCursor);

            Start();
            ToHeadStart(1);
            // With no key pressed, a default skill is chosen when the window times out, while the
            // phase is still HeadStart.
            Run(ModeRules.HunterSkillChoiceSeconds + 0.5f);
            Assert.Equal(Phase.HeadStart, C.State.Phase);
            Assert.True(Logged("已选择：传送"));
        }

        [Fact]
        public void DaggerHitsASurvivorInFrontAfterTheDelayAndIsGatedByItsCooldown()
        {
            Start();
            // Passive XP rates are zeroed so that _xp after the hit equals XpHunterHit exactly.
            ModeRules.XpHunterAlivePerSecond = ModeRules.XpHunterNearSurvivorPerSecond = 0;
            ToActive(1);
            var hunter = Ch(1);
            // Survivor 2 stands 2 units along +z from the hunter's centre, in front of the swing.
            Place(2, hunter.Center + new Vector3(0, 0, 2f));
            var action = HoldDagger(hunter);
            action.RunAction();
            // At half the delay nothing has been sent; after a further full delay exactly one
            // DaggerHit is sent.
            Run(ModeRules.DaggerHitDelaySeconds * 0.5f);
            Assert.False(WasSent(Msg.DaggerHit));
            Run(ModeRules.DaggerHitDelaySeconds);
            var hit = Sent().Single(s => s.Msg == Msg.DaggerHit);
            // The body starts with the struck actor, and the packet goes to Others.
            Assert.Equal(2, hit.Body.ReadInt32());
            Assert.Equal(Photon.Pun.RpcTarget.Others, hit.Target);
            Assert.True(Logged("匕首命中！"));
            Assert.Equal(ModeRules.XpHunterHit, Field<int>("_xp"));
            // Sample applies the movement modifier, and the swing leaves the hunter below normal
            // speed.
            Sample(hunter);
            Assert.True(hunter.refs.movement.movementModifier < 1f);

            // Inside the cooldown: nothing is scheduled.
            action.RunAction();
            // A second swing inside the cooldown is refused, and no second hit is sent.
            Assert.True(Logged("匕首冷却中"));
            Run(1f);
            Assert.Single(Sent(), s => s.Msg == Msg.DaggerHit);

            // After it, a primary press (the fallback) swings at nobody: a miss.
            Run(ModeRules.DaggerCooldownSeconds);
            // The survivor is moved 2 units behind, so the next swing finds no target.
            Place(2, hunter.Center + new Vector3(0, 0, -2f));
            // Mouse button 0 is the primary press and takes the fallback path, which still slows
            // the hunter on a miss.
            StandInHost.PressMouse(0);
            Run(1f);
            Assert.True(Logged("匕首输入兜底触发"));
            Assert.True(Logged("匕首挥空"));
            Sample(hunter);
            Assert.True(hunter.refs.movement.movementModifier < 1f);
            Assert.Single(Sent(), s => s.Msg == Msg.DaggerHit);
        }

        [Fact]
        public void DaggerHitOnTheVictimsClientRaisesInjuryAndPetrifyAndGivesStaminaAndHaste()
        {
            Start();
            ToActive(2);
            var me = Ch(1);
            // Stamina starts at 0.2 so the gain from the hit can be measured.
            me.data.currentStamina = 0.2f;
            // The passive extras ride in the packet, clamped to what Grievous Wound plus Precision can give.
            Deliver(2, Msg.DaggerHit, w => { w.Write(1); w.Write(99); w.Write(99); });
            var a = me.refs.afflictions;
            // Rule values are percentages and statuses run from 0 to 1, hence the factor 0.01. The
            // 99s in the packet are cut down to GrievousInjury plus PrecisionInjury.
            float injury = (ModeRules.DaggerInjury + ModeRules.HunterGrievousInjury + ModeRules.PrecisionInjury) * 0.01f;
            Assert.Equal(injury, a.GetCurrentStatus(STATUS.Injury), 3);
            Assert.Equal((ModeRules.DaggerPetrify + ModeRules.PrecisionPetrify) * 0.01f, a.GetCurrentStatus(STATUS.Petrify), 3);
            // The struck survivor gains DaggerHitStamina percent of stamina and is sped up above
            // 1.
            Assert.Equal(0.2f + ModeRules.DaggerHitStamina * 0.01f, me.data.currentStamina, 3);
            Assert.True(Logged("被匕首命中"));
            Sample(me);
            Assert.True(me.refs.movement.movementModifier > 1f);

            // A survivor cannot send one.
            Deliver(3, Msg.DaggerHit, w => { w.Write(1); w.Write(0); w.Write(0); });
            // The packet from survivor 3 is dropped, so injury is unchanged.
            Assert.Equal(injury, a.GetCurrentStatus(STATUS.Injury), 3);
        }

        [Fact]
        public void TeleportWarpsTheHunterToTheNearestSurvivorAndWarnsThem()
        {
            Start();
            ToActive(1);
            var hunter = Ch(1);
            // Z uses the skill chosen by default. The hunter lands exactly on survivor 2's centre,
            // becomes weightless and is slowed.
            Key(KeyCode.Z);
            Assert.Equal(Ch(2).Center, hunter.Center);
            Assert.True(hunter.refs.afflictions.HasAfflictionType(Peak.Afflictions.Affliction.AfflictionType.Weightless, out _));
            Sample(hunter);
            Assert.True(hunter.refs.movement.movementModifier < 1f);
            // Only the nearest survivor gets a warning, and its body is that survivor's actor.
            var warn = Sent().Single(s => s.Msg == Msg.TeleportWarn);
            Assert.Equal(2, warn.Body.ReadInt32());
            Assert.True(Logged("传送：已锁定最近求生者"));
            // Teleport also puts the dagger on cooldown, and a second Z is refused.
            Assert.True(C.DaggerCooldownRemaining(1) > 0f);
            Key(KeyCode.Z);
            Assert.True(Logged("传送冷却中"));

            Start();
            ToActive(2);
            // On survivor 1's client, the hunter's warning naming actor 1 shows the alert.
            Deliver(2, Msg.TeleportWarn, w => w.Write(1));
            Assert.True(Logged("猎人传送到你附近！"));
        }

        [Fact]
        public void TeleportWithNoTargetGivesTheCooldownBack()
        {
            // With no survivor to teleport to, the press reports no target and gives the cooldown
            // back, so the next press is not refused as cooling down.
            StartSoloHunter();
            // Runs half a second past PhaseEndsAt so the match is Active.
            Run((float)(C.State.PhaseEndsAt - Time.time) + 0.5f);
            Key(KeyCode.Z);
            Assert.True(Logged("没有可传送的求生者"));
            Key(KeyCode.Z);
            Assert.False(Logged("传送冷却中"));
        }

        [Fact]
        public void InvisibilityHidesTheHunterUntilTheTimeRunsOutOrTheDaggerSwings()
        {
            Start();
            // Alpha2 chooses invisibility.
            ActiveWithSkill(KeyCode.Alpha2);
            var hunter = Ch(1);
            Sample(hunter);
            // The speed before going invisible is kept so the invisibility haste can be compared
            // with it.
            float baseMove = hunter.refs.movement.movementModifier;
            Key(KeyCode.Z);
            var inv = Sent().Single(s => s.Msg == Msg.Invis);
            // The body starts with the hunter's actor, followed by a duration.
            Assert.Equal(1, inv.Body.ReadInt32());
            Assert.True(hunter.refs.customization.renderersHidden);
            Sample(hunter);
            Assert.True(hunter.refs.movement.movementModifier > baseMove);
            // Invisibility ends by itself after InvisMaxSeconds.
            Run(ModeRules.InvisMaxSeconds + 0.5f);
            Assert.False(hunter.refs.customization.renderersHidden);

            Run(ModeRules.InvisCooldownSeconds);
            Key(KeyCode.Z);
            Assert.True(hunter.refs.customization.renderersHidden);
            // A dagger swing ends invisibility at once and sends Invis with duration 0.
            HoldDagger(hunter).RunAction();
            Assert.False(hunter.refs.customization.renderersHidden);
            Assert.Contains(Sent(), s => s.Msg == Msg.Invis && s.Body.ReadInt32() == 1 && s.Body.ReadSingle() == 0f);

            // Another client: the hunter's packet hides and shows its renderers there too.
            Start();
            ToActive(2);
            // Actor 2's packet hides its renderers for the 5 seconds it carries, and they show
            // again by 5.5.
            Deliver(2, Msg.Invis, w => { w.Write(2); w.Write(5f); });
            Assert.True(Ch(2).refs.customization.renderersHidden);
            Run(5.5f);
            Assert.False(Ch(2).refs.customization.renderersHidden);
        }

        [Fact]
        public void AgilityDashesOnADoubleSpaceButNotWhileClimbing()
        {
            Start();
            ActiveWithSkill(KeyCode.Alpha3);
            var hunter = Ch(1);
            // The dash is measured on the z velocity of the first ragdoll part's rigidbody.
            var rb = hunter.refs.ragdoll.partList[0].Rig;
            // While climbing, a double Space does nothing and the z velocity stays 0.
            hunter.data.isClimbing = true;
            Key(KeyCode.Space);
            Key(KeyCode.Space);
            Assert.Equal(0f, rb.linearVelocity.z);
            hunter.data.isClimbing = false;
            // Presses 0.5 s apart do not count as a double press; the third press, right after the
            // second, does.
            Run(0.5f);
            Key(KeyCode.Space);
            Run(0.5f);
            Key(KeyCode.Space);
            Assert.False(Logged("灵巧：突进"));
            Key(KeyCode.Space);
            Assert.True(Logged("灵巧：突进"));
            Assert.True(rb.linearVelocity.z >= ModeRules.AgilityDashSpeed - 0.01f);
            Sample(hunter);
            // Percentages add before scaling: speed is 1 + (HunterBaseSpeedPercent +
            // AgilityHastePercent) / 100.
            Assert.Equal(1f + (ModeRules.HunterBaseSpeedPercent + ModeRules.AgilityHastePercent) / 100f, hunter.refs.movement.movementModifier, 3);
        }

        [Fact]
        public void HunterBaseRulesSpeedWeightTicksAndLowStaminaGuard()
        {
            Start();
            ToActive(1);
            var hunter = Ch(1);
            Sample(hunter);
            // Only the hunter has the base speed bonus; survivor 2 stays at 1.
            Assert.Equal(1f + ModeRules.HunterBaseSpeedPercent / 100f, hunter.refs.movement.movementModifier, 3);
            Assert.Equal(1f, Ch(2).refs.movement.movementModifier);

            var rock = GameStandIn.CreateItem("Rock", 90, 4);
            GameStandIn.Hold(hunter, rock);
            // The same rock weighs 2 when the hunter holds it and 4 in a survivor's hands.
            Assert.Equal(2, rock.CarryWeight);
            GameStandIn.Hold(Ch(2), rock);
            Assert.Equal(4, rock.CarryWeight);

            var a = hunter.refs.afflictions;
            // Injury, hunger and weight all start at 0.5; after one stamina tick only injury has
            // dropped, and extra stamina has grown.
            a.currentStatuses[(int)STATUS.Injury] = 0.5f;
            a.currentStatuses[(int)STATUS.Hunger] = 0.5f;
            a.currentStatuses[(int)STATUS.Weight] = 0.5f;
            float extra = hunter.data.extraStamina;
            Run(ModeRules.HunterStaminaTickSeconds + 0.1f);
            Assert.True(a.GetCurrentStatus(STATUS.Injury) < 0.5f - 0.01f);
            Assert.Equal(0.5f, a.GetCurrentStatus(STATUS.Hunger));
            Assert.Equal(0.5f, a.GetCurrentStatus(STATUS.Weight));
            Assert.True(hunter.data.extraStamina > extra);
            Assert.True(Logged($"猎人恢复 {ModeRules.HunterStaminaTickAmount} 点额外体力"));

            // With low stamina and no extra stamina, Cold is not added and RPCA_Die does not kill.
            // Once stamina is back at 1, Cold applies in full.
            hunter.data.currentStamina = 0.1f;
            hunter.data.extraStamina = 0f;
            a.AddStatus(STATUS.Cold, 0.3f, false, true, true, false, false);
            Assert.Equal(0f, a.GetCurrentStatus(STATUS.Cold));
            hunter.RPCA_Die();
            Assert.False(hunter.data.dead);
            hunter.data.currentStamina = 1f;
            a.AddStatus(STATUS.Cold, 0.3f, false, true, true, false, false);
            Assert.Equal(0.3f, a.GetCurrentStatus(STATUS.Cold), 3);
        }

        [Fact]
        public void RadarShowsEachLivingSurvivorForTheRevealWindow()
        {
            Start();
            ToActive(1);
            // With survivor 3 dead, only the living survivor 2 may appear on the radar.
            Ch(3).RPCA_Die();
            // The first loop waits, one frame at a time and no longer than a reveal, for any shown
            // labels to clear; the second waits up to one interval for the next reveal.
            for (float t = 0; RadarLabels().Length > 0 && t < ModeRules.HunterRevealDurationSeconds; t += StandInWorldFrame) Frame();
            Assert.Empty(RadarLabels());
            for (float t = 0; RadarLabels().Length == 0 && t < ModeRules.HunterRevealIntervalSeconds; t += StandInWorldFrame) Frame();
            Assert.Equal(new[] { "Player2  3m" }, RadarLabels());
            // The label stands upright, centred 16 px below the turned icon.
            var label = ActiveRadarLabels().Single().transform;
            // The label's rotation maps right onto right, so it does not turn with the icon; its
            // offset is 16 times the parent's y scale.
            Assert.True(Vector3.Distance(label.rotation * Vector3.right, Vector3.right) < 0.001f);
            Assert.True(Vector3.Distance(label.position - label.parent.position, new Vector3(0f, -16f * label.parent.localScale.y, 0f)) < 0.001f);
            // The labels stay until just before the reveal duration ends and are gone 0.1 s after.
            Run(ModeRules.HunterRevealDurationSeconds - 0.1f);
            Assert.NotEmpty(RadarLabels());
            Run(0.2f);
            Assert.Empty(RadarLabels());
        }

        [Fact]
        public void ProximityToneRisesAsTheHunterNearsAndStopsWhenInvisibleOrFar()
        {
            Start();
            ToActive(2);
            // Exactly one AudioSource exists, and it plays the beep for the survivor client.
            var src = Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None).Single();
            Assert.True(src.isPlaying);
            Assert.Equal("PeakModeProximityBeep", src.clip.name);
            // Moving the hunter out to 0.8 of the warning radius lowers both pitch and volume.
            float near = src.pitch, vol = src.volume;
            Place(2, Ch(1).Center + new Vector3(0, 0, ModeRules.ProximityWarningRadius * 0.8f));
            Frame();
            Assert.True(src.pitch < near && src.volume < vol);
            // While the hunter is invisible the tone stops; it resumes when the 5 s invisibility
            // ends, stops beyond the radius, and stops again after F7.
            Deliver(2, Msg.Invis, w => { w.Write(2); w.Write(5f); });
            Frame();
            Assert.False(src.isPlaying);
            Run(5.5f);
            Assert.True(src.isPlaying);
            Place(2, Ch(1).Center + new Vector3(0, 0, ModeRules.ProximityWarningRadius + 1f));
            Frame();
            Assert.False(src.isPlaying);
            Place(2, Ch(1).Center + new Vector3(0, 0, 2f));
            Frame();
            Assert.True(src.isPlaying);
            Key(KeyCode.F7);
            Frame();
            Assert.False(src.isPlaying);
        }

        [Fact]
        public void MiddleClickPingsTheDistanceOrAMiss()
        {
            Start();
            ToActive(1);
            // The first ray hit is the player's own collider at 0.5 and must be skipped, so the
            // ping reports the 12 m hit with one decimal.
            var own = Ch(1).gameObject.AddComponent<Collider>();
            Physics.StandInHits.Add(new RaycastHit { collider = own, point = Ch(1).Center, distance = 0.5f });
            Physics.StandInHits.Add(new RaycastHit { point = Ch(1).Center + new Vector3(0, 0, 12f), distance = 12f });
            StandInHost.PressMouse(2);
            Frame();
            Assert.Contains("标记距离：12.0 米", StandInHost.GuiText);
            // With only the own hit left, the ping reports a miss.
            Physics.StandInHits.RemoveAt(1);
            StandInHost.PressMouse(2);
            Frame();
            Assert.Contains("标记距离：未命中", StandInHost.GuiText);
        }

        /// <summary>
        /// Picks a skill with the given key during actor 1's head start, then runs past PhaseEndsAt
        /// into Active.
        /// </summary>
        static void ActiveWithSkill(KeyCode key)
        {
            ToHeadStart(1);
            Key(key);
            Run((float)(C.State.PhaseEndsAt - Time.time) + 0.5f);
            Assert.Equal(Phase.Active, C.State.Phase);
        }

        /// <summary>
        /// Loop counters step by one frame's length.
        /// </summary>
        const float StandInWorldFrame = PeakMode.Example.StandInWorld.FrameSeconds;

        static void Place(int actor, Vector3 at) => Ch(actor).transform.position = at;

        /// <summary>
        /// Puts the dagger item in the character's hands and returns its action component, whose
        /// RunAction swings it.
        /// </summary>
        static Action_SacrificeFriend HoldDagger(Character c)
        {
            var dagger = ItemDatabase.GetItem(RoleItems.DaggerId);
            GameStandIn.Hold(c, dagger);
            return dagger.GetComponent<Action_SacrificeFriend>();
        }

        static void Sample(Character c) => c.input.Sample();


        /// <summary>
        /// Only active Text objects named "Label" count, so hidden radar labels are excluded.
        /// </summary>
        static Text[] ActiveRadarLabels() => Object.FindObjectsByType<Text>(FindObjectsSortMode.None)
            .Where(t => t.gameObject.activeInHierarchy && t.name == "Label").ToArray();

        static string[] RadarLabels() => ActiveRadarLabels().Select(t => t.text).ToArray();
    }
}
