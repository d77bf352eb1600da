/*
 * Drives the mode's campfire, chest, spawner, item, movement and cursor rules end to end, with no
 * real engine underneath. Each test calls Start to reset the harness, then moves the match into
 * the head start with ToHeadStart or into the active phase with ToActive; the argument there is
 * the hunter's actor number. It then calls game entry points directly, such as
 * Interact_CastFinished, Light_Rpc, RPCA_Die and Sample. Afterwards it checks character data,
 * statuses, total XP, sent RPCs, sent mode messages and log entries. Run and Frame advance game
 * time so timed effects can fire, and Key presses a key. Calling Start again midway starts a
 * second scenario from a clean state.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using PeakMode.Core;
using PeakMode.Runtime;
using Peak.Afflictions;
using Photon.Pun;
using UnityEngine;
using Xunit;
using static PeakMode.Tests.Harness;
using S = CharacterAfflictions.STATUSTYPE;

namespace PeakMode.Tests
{
    public class CampfireTweakTests
    {
        /// <summary>
        /// Sets the position before adding the Campfire, so the fire sits at that spot from the
        /// start. The actors stand along the x axis at 3 m steps: actor 1 at 3, actor 2 at 6, actor
        /// 3 at 9.
        /// </summary>
        static Campfire Fire(Vector3 at)
        {
            var go = new GameObject("Campfire");
            go.transform.position = at;
            return go.AddComponent<Campfire>();
        }

        /// <summary>
        /// GetField gives null for an unknown name, so a misspelt field ends in a
        /// NullReferenceException and fails the test, rather than reading a wrong value.
        /// </summary>
        static T Priv<T>(object o, string field) =>
            (T)o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);


        /// <summary>
        /// Statuses are fractions, while the rules are given in percent, so the asserts compare
        /// them against rule values times 0.01.
        /// </summary>
        static float St(int actor, S s) => Ch(actor).refs.afflictions.GetCurrentStatus(s);

        [Fact]
        public void TheHunterCannotLightAFireAndASurvivorLightsItAlone()
        {
            Start();
            // At x = 50 the fire is more than 40 m from every actor, so whoever lights it is alone
            // there.
            var fire = Fire(new Vector3(50f, 0f, 0f));
            ToActive(2);
            fire.Interact_CastFinished(Ch(2));
            Assert.False(fire.Lit);
            Assert.True(Logged("猎人不能点燃篝火"));
            // A refused hunter must leave no trace on the network: no Light_Rpc may go out.
            Assert.DoesNotContain(PhotonNetwork.SentRpcs, r => r.Method == "Light_Rpc");

            // Survivor 3 lights the fire with nobody else near it. The lighting is sent to all
            // clients through the fire's own PhotonView.
            fire.Interact_CastFinished(Ch(3));
            Assert.True(fire.Lit);
            Assert.True(Logged("已绕过原版全员在场限制"));
            Assert.Contains(PhotonNetwork.SentRpcs, r => r.Method == "Light_Rpc" && r.Target == RpcTarget.All
                && r.View == fire.GetComponent<PhotonView>());
        }

        [Fact]
        public void AFireLitInActiveRevivesTheDeadAndPunishesTheHunter()
        {
            Start();
            var at = new Vector3(13f, 0f, 0f);   // actor 3 dies 4 m from the fire: the revive curse still lands
            var fire = Fire(at);
            ToActive(2);
            Ch(3).RPCA_Die();
            // 1.5 s of game time lets the death reach the mode state, which the next assert checks
            // before the fire is lit.
            Run(1.5f);
            Assert.False(C.State.Players[3].Alive);
            int xp = TotalXp();

            // Survivor 1 lights the fire, and this one call must do all of the following: revive
            // actor 3 through an RPC on actor 3's own view, place actor 3 at the fire, add one
            // curse stack and the revive curse, and award CampfireXpReward exactly once.
            fire.Interact_CastFinished(Ch(1));
            Assert.Contains(PhotonNetwork.SentRpcs, r => r.Method == "RPCA_ReviveAtPosition" && r.View == Ch(3).photonView);
            Assert.False(Ch(3).data.dead);
            // Assert.Equal goes through Vector3.Equals, which compares exactly. So actor 3 must
            // land on the fire's very coordinates, not merely near them.
            Assert.Equal(at, Ch(3).Center);
            Assert.True(C.State.Players[3].Alive);
            Assert.Equal(1, C.State.Players[3].CurseStacks);
            Assert.Equal(ModeRules.ReviveCurse * 0.01f, St(3, S.Curse), 4);
            Assert.True(Logged("篝火复活了 1 名求生者"));
            Assert.Equal(xp + ModeRules.CampfireXpReward, TotalXp());
            var sent = Sent();
            Assert.Equal(ModeRules.CampfireXpReward, sent.Single(s => s.Msg == Msg.CampfireXp).Body.ReadInt32());
            // The punish body is read in the order it was written: the fire position as three
            // floats x, y, z, then the freeze time as a fourth float.
            var punish = sent.Single(s => s.Msg == Msg.CampfirePunish).Body;
            Assert.Equal(at, new Vector3(punish.ReadSingle(), punish.ReadSingle(), punish.ReadSingle()));
            Assert.Equal(ModeRules.CampfireHunterFreezeSeconds, punish.ReadSingle());

            // The host is the hunter: the punish applies at once on this client.
            Start();
            fire = Fire(at);
            ToActive(1);
            fire.Interact_CastFinished(Ch(2));
            // Here actor 1 is the hunter. Once survivor 2 lights the fire, actor 1 is already at
            // the fire and frozen, without any message being delivered.
            Assert.Equal(at, Ch(1).Center);
            Assert.True(C.ShouldFreeze(Ch(1)));
            Assert.True(Logged("篝火：你被传送到篝火并禁锢"));
        }

        [Fact]
        public void AFireOutsideActiveOnlyBurnsAndFiresInOneSecondGiveXpOnce()
        {
            Start();
            var fires = new[] { Fire(new Vector3(50f, 0f, 0f)), Fire(new Vector3(-50f, 0f, 0f)), Fire(new Vector3(0f, 0f, 50f)) };
            ToHeadStart(2);
            Ch(3).RPCA_Die();
            // In the head start the fire still lights, but the dead actor 3 is not revived, and
            // neither XP nor punish messages go out.
            fires[0].Interact_CastFinished(Ch(1));
            Assert.True(fires[0].Lit);
            Assert.True(Ch(3).data.dead);
            Assert.False(WasSent(Msg.CampfireXp) || WasSent(Msg.CampfirePunish));

            // PhaseEndsAt minus Time.time is the time left in the head start. The extra 0.5 s
            // carries the match into the active phase.
            Run((float)(C.State.PhaseEndsAt - Time.time) + 0.5f);
            int xp = TotalXp();
            // The two fires are lit with no time passing between them, so both fall in the same
            // second. The XP reward is therefore granted once, while each fire still sends its own
            // punish message.
            fires[1].Interact_CastFinished(Ch(1));
            fires[2].Interact_CastFinished(Ch(1));
            Assert.Equal(xp + ModeRules.CampfireXpReward, TotalXp());
            Assert.Single(Sent(), s => s.Msg == Msg.CampfireXp);
            Assert.Equal(2, Sent().Count(s => s.Msg == Msg.CampfirePunish));
        }

        [Fact]
        public void NearALitFireTheLocalCharacterIsInvincibleAndStatusesDrop()
        {
            Start();
            var fire = Fire(new Vector3(3f, 0f, 0f));   // actor 1 stands at (3,0,0), actor 2 at (6,0,0)
            ToActive(2);
            // Calls the RPC handler directly, so no lighter and no lighting rules are involved.
            // Only the effects of a lit fire are tested.
            fire.Light_Rpc(true, 0f);
            // 0.6 s of game time gives the proximity check a chance to run before the
            // invincibility is checked.
            Run(0.6f);
            var me = Ch(1);
            Assert.True(me.refs.afflictions.HasAfflictionType(Affliction.AfflictionType.Invincibility, out _));
            Assert.True(me.data.isInvincible);
            me.refs.afflictions.AddStatus(S.Injury, 0.3f);
            Assert.Equal(0f, St(1, S.Injury));
            me.RPCA_Die();
            Assert.False(me.data.dead);

            foreach (var a in new[] { 1, 2 })
                foreach (var s in new[] { S.Hunger, S.Curse, S.Weight })
                    Ch(a).refs.afflictions.SetStatus(s, 0.5f);
            // After one tick only actor 1's hunger drops. With a CampfireTickAmount of 10 it would
            // go from 0.5 to 0.4, while curse and weight stay at 0.5.
            Run(ModeRules.CampfireTickSeconds);
            float drop = ModeRules.CampfireTickAmount * 0.01f;
            Assert.Equal(0.5f - drop, St(1, S.Hunger), 4);
            Assert.Equal(0.5f, St(1, S.Curse));
            Assert.Equal(0.5f, St(1, S.Weight));
            Assert.Equal(0.5f, St(2, S.Hunger));   // the hunter keeps his

            // Moving to 100 m leaves the fire's range, and another 0.6 s lets the invincibility be
            // taken off.
            me.WarpPlayer(new Vector3(100f, 0f, 0f), false);
            Run(0.6f);
            Assert.False(me.refs.afflictions.HasAfflictionType(Affliction.AfflictionType.Invincibility, out _));
            Assert.False(me.data.isInvincible);
            Assert.True(Logged("离开篝火，移除无敌"));
        }

        [Fact]
        public void ReviveIsHeldBackInTheMatchAndAReviveCursesASurvivor()
        {
            Start();
            var fire = Fire(new Vector3(12f, 0f, 0f));   // 3 m from actor 3
            Ch(3).RPCA_Die();
            // This first revive happens before any match, so it shows the game's own revive is
            // untouched there.
            Ch(3).Revive();   // outside a match the game's revive runs
            Assert.False(Ch(3).data.dead);
            ToHeadStart(2);
            Ch(3).RPCA_Die();
            fire.Light_Rpc(true, 0f);
            // In the match the plain Revive call is held back even with a lit fire 3 m away, so
            // actor 3 stays dead.
            Ch(3).Revive();
            Assert.True(Ch(3).data.dead);
            // ReviveCharacter still revives, and it adds the revive curse to a survivor.
            Ch(3).ReviveCharacter(true);
            Assert.False(Ch(3).data.dead);
            Assert.Equal(ModeRules.ReviveCurse * 0.01f, St(3, S.Curse), 4);
            // Actor 2 is the hunter, and reviving the hunter adds no curse.
            Ch(2).ReviveCharacter(true);
            Assert.Equal(0f, St(2, S.Curse));
        }

        [Fact]
        public void SpawnersLeaveOutSuppressedItemsAndChestsSwapSupplies()
        {
            Start();
            Run(0.2f);
            // F7 is pressed after 0.2 s of game time. The ascent test below uses the same two
            // steps, and there the kiosk does nothing before them.
            Key(KeyCode.F7);
            var bandage = ItemDatabase.Items.First(i => i.name == "Bandage").gameObject;
            var lollipop = ItemDatabase.Items.First(i => i.name == "Big Lollipop").gameObject;
            var dagger = ItemDatabase.Items.First(i => i.name == "Dagger").gameObject;
            var skull = new GameObject("CursedSkull");
            var rope = new GameObject("Rope Spool");
            var food = new GameObject("Packaged Food");

            var spawner = new GameObject("Spawner").AddComponent<Spawner>();
            spawner.objectsToSpawn.AddRange(new[] { skull, dagger, bandage, food });
            // The list keeps its length and order. The skull and the dagger each come back as a
            // bandage, and the bandage and the packaged food pass through unchanged.
            Assert.Equal(new[] { bandage, bandage, bandage, food }, spawner.GetObjectsToSpawn());

            var chest = new GameObject("Luggage").AddComponent<Luggage>();
            chest.objectsToSpawn.AddRange(new[] { rope, ItemDatabase.Items.First(i => i.name == "Energy Drink").gameObject, food });
            // In a chest the rope spool and the energy drink each become a big lollipop, and the
            // food again stays.
            Assert.Equal(new[] { lollipop, lollipop, food }, chest.GetObjectsToSpawn());
        }

        [Fact]
        public void AnOpenedChestGivesSurvivorsStaminaAndTheOpenerTotalXp()
        {
            Start(players: 4);
            ToActive(2);
            Ch(4).RPCA_Die();
            int xp = TotalXp();
            var chest = new GameObject("Luggage").AddComponent<Luggage>();
            // Only living survivors get the stamina. Actors 1 and 3 receive ChestStaminaReward ×
            // 0.01 (a reward of 20 gives 0.2). The hunter, actor 2, and the dead actor 4 keep 0.
            // The total XP grows by XpSurvivorChest.
            chest.Interact_CastFinished(Ch(1));
            Assert.True(chest.opened);
            float reward = ModeRules.ChestStaminaReward * 0.01f;
            Assert.Equal(reward, Ch(1).data.extraStamina, 4);
            Assert.Equal(reward, Ch(3).data.extraStamina, 4);
            Assert.Equal(0f, Ch(2).data.extraStamina);
            Assert.Equal(0f, Ch(4).data.extraStamina);
            Assert.Equal(xp + ModeRules.XpSurvivorChest, TotalXp());
        }

        [Fact]
        public void TheAscentIsSetAtTheKioskAndInTheMatch()
        {
            Start();
            // The first Start gives a clean harness. The file written after it survives the second
            // Start because of keepConfig, so TargetAscent = 3 is read from it.
            File.WriteAllText(Path.Combine(ConfigDir, PeakModePlugin.Guid + ".cfg"), "[Rules]\nTargetAscent = 3\n");
            Start(keepConfig: true);
            var kiosk = new GameObject("Kiosk").AddComponent<AirportCheckInKiosk>();
            kiosk.BeginIslandLoadRPC();
            Assert.Equal(0, Ascents.currentAscent);   // mode off
            Run(0.2f);
            Key(KeyCode.F7);
            kiosk.BeginIslandLoadRPC();
            Assert.Equal(3, Ascents.currentAscent);
            Key(KeyCode.F7);
            // Resetting to 0 shows that entering the active phase sets the ascent from the config
            // again, not only the kiosk does.
            Ascents.currentAscent = 0;
            ToActive(2);
            Assert.Equal(3, Ascents.currentAscent);
        }

        [Fact]
        public void ItemTimingsAndWeightsTakeTheConfiguredValues()
        {
            Start();
            ToActive(2);
            var me = Ch(1);
            // With the climbing spike in use, one frame lets the mode write the throw timings and
            // the private climbingSpikeTick onto the items component.
            me.refs.items.usingClimbingSpike = true;
            Frame();
            Assert.Equal(ModeRules.ThrowChargeTime, me.refs.items.throwChargeTime);
            Assert.Equal(ModeRules.ThrowChargeDelay, me.refs.items.delayBeforeThrowCharge);
            Assert.Equal(ModeRules.ClimbingSpikeTickBoost, Priv<float>(me.refs.items, "climbingSpikeTick"));

            // Falls back to a newly made item when the database has no item of that name. The item
            // is put in the hand before use starts, so the use-time rules see it as held.
            Item Use(string name)
            {
                var it = ItemDatabase.Items.FirstOrDefault(i => i.name == name) ?? GameStandIn.CreateItem(name, 0);
                GameStandIn.Hold(me, it);
                it.StartUsePrimary();
                return it;
            }
            // Food is compared with the reciprocal of its speed multiplier: a multiplier of 2
            // gives 0.5. The other items are compared with their time multiplier directly.
            Assert.Equal(1f / ModeRules.FoodUseSpeedMultiplier, Use("Packaged Food").usingTimePrimary, 4);
            Assert.Equal(ModeRules.BandageUseTimeMultiplier, Use("Bandage").usingTimePrimary, 4);
            Assert.Equal(ModeRules.BlowgunClawUseTimeMultiplier, Use("Blowgun").usingTimePrimary, 4);
            Assert.Equal(ModeRules.BlowgunClawUseTimeMultiplier, Use("RescueHook").usingTimePrimary, 4);
            Assert.Equal(ModeRules.BlowgunClawUseTimeMultiplier, Use("RescueHook").usingTimePrimary, 4);   // no compounding

            var claw = ItemDatabase.Items.First(i => i.name == "RescueHook");
            Assert.Equal(ModeRules.ClawCarryWeight, claw.CarryWeight);
            me.player.itemSlots[0].prefab = claw;
            me.player.backpackSlot.prefab = ItemDatabase.Items.First(i => i.name == "Backpack");
            me.refs.afflictions.UpdateWeight();
            // Weight counts 0.025 per unit of carry weight. For example, a claw of 4 and a
            // backpack of 6 would give 10 × 0.025 = 0.25.
            Assert.Equal((ModeRules.ClawCarryWeight + ModeRules.BackpackCarryWeight) * 0.025f, St(1, S.Weight), 4);

            me.data.currentStamina = 0.5f;
            me.UpdateVariablesFixed();
            // One fixed update adds fixedDeltaTime × 0.2 × the regen percent / 100. At 0.02 s and
            // 150 % that is 0.006, so 0.5 becomes 0.506.
            Assert.Equal(0.5f + Time.fixedDeltaTime * 0.2f * ModeRules.SurvivorStaminaRegenPercent / 100f, me.data.currentStamina, 5);

            // Actor 2 delivers a HunterPassive message whose body is the int 2 followed by Cripple
            // as a byte. The bandage healing below is then checked against the Cripple multiplier.
            Deliver(2, Msg.HunterPassive, w => { w.Write(2); w.Write((byte)HunterPassive.Cripple); });
            GameStandIn.Hold(me, ItemDatabase.Items.First(i => i.name == "Bandage"));
            me.refs.afflictions.SetStatus(S.Injury, 0.5f);
            me.refs.afflictions.SubtractStatus(S.Injury, 0.2f);
            // Subtracting 0.2 injury heals only 0.2 × CrippleBandageHealMultiplier. With a
            // multiplier of 0.5, injury goes from 0.5 to 0.4.
            Assert.Equal(0.5f - 0.2f * ModeRules.CrippleBandageHealMultiplier, St(1, S.Injury), 4);
        }

        [Fact]
        public void SampleAppliesTheMovementFactorsAndDaggerClimbCosts()
        {
            Start();
            ToHeadStart(1);
            var me = Ch(1);
            me.input.movementInput = Vector2.one;
            me.input.Sample();
            Assert.Equal(Vector2.zero, me.input.movementInput);   // the hunter is frozen in the head start
            Run((float)(C.State.PhaseEndsAt - Time.time) + 0.5f);
            me.input.Sample();
            // After the head start, the next Sample applies the hunter's bonuses. A speed percent
            // of 20 gives a modifier of 1.2, and the base jump impulse of 10 is scaled by the
            // charged-jump multiplier.
            Assert.Equal(1f + ModeRules.HunterBaseSpeedPercent / 100f, me.refs.movement.movementModifier, 4);
            Assert.Equal(10f * ModeRules.HunterChargedJumpMultiplier, me.refs.movement.jumpImpulse, 4);

            // A dagger hit costs the hunter climb stamina; the survivor hit climbs cheaper.
            float usage = me.refs.climbing.GetAngleUsage();
            // Actor 2 is put one metre ahead of the hunter, within reach of the dagger action.
            Ch(2).WarpPlayer(me.Center + Vector3.forward, false);
            var dagger = ItemDatabase.Items.First(i => i.name == "Dagger");
            GameStandIn.Hold(me, dagger);
            dagger.GetComponent<Peak.Action_SacrificeFriend>().RunAction();
            Run(ModeRules.DaggerHitDelaySeconds + 0.1f);
            // The cost shows only after DaggerHitDelaySeconds. A penalty of 50 % makes the usage
            // 1.5 times what it was before the hit.
            Assert.Equal(usage * (1f + ModeRules.DaggerClimbPenaltyPercent / 100f), me.refs.climbing.GetAngleUsage(), 4);

            Start();
            ToActive(2);
            me = Ch(1);
            usage = me.refs.climbing.GetAngleUsage();
            // Actor 2, the hunter in this second scenario, delivers a DaggerHit message of three
            // ints, the first being 1. The local survivor's climb usage must then fall by the
            // discount percent.
            Deliver(2, Msg.DaggerHit, w => { w.Write(1); w.Write(0); w.Write(0); });
            Assert.Equal(usage * (1f - ModeRules.DaggerHitClimbDiscountPercent / 100f), me.refs.climbing.GetAngleUsage(), 4);
        }

        [Fact]
        public void TheCursorIsFreeWhileAChoiceOrUpgradePanelIsOpen()
        {
            Start();
            new GameObject("Cursor").AddComponent<CursorHandler>();
            // Entering the head start opens a choice panel, so after one frame the cursor is
            // unlocked and shown.
            ToHeadStart(2);
            Frame();
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            Assert.True(Cursor.visible);
            // Alpha2 makes a choice, which closes the panel, and the next frame locks and hides
            // the cursor again.
            Key(KeyCode.Alpha2);
            Frame();
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            Assert.False(Cursor.visible);
            Key(KeyCode.LeftAlt);
            Frame();
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            // The second LeftAlt press locks the cursor again, and this is checked without a Frame
            // call in between.
            Key(KeyCode.LeftAlt);
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        }
    }
}
