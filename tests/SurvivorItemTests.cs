/*
 * Checks survivors' role items from choice to use. It covers the head-start choice by click, key,
 * client message or timeout, and the host upkeep that hands out and restores items. It also covers
 * the rules that stop role items from being dropped, consumed or packed, and the effects,
 * cooldowns, charges and HUD of the blowgun, energy drink and rescue claw. Most tests enter
 * through SurvivorActive, which chooses by key and runs to Active. ItemUpgrade fixes the static
 * growth weights so the roll has one outcome, then levels once and picks the item option.
 */
using System.Linq;
using PeakMode.Core;
using PeakMode.Runtime;
using Peak.Afflictions;
using Photon.Pun;
using UnityEngine;
using Xunit;
using static PeakMode.Tests.Harness;

namespace PeakMode.Tests
{
    public class SurvivorItemTests
    {
        // Local player 1 is a survivor, 2 the hunter; the head start's choice is made by key (1/2/3).
        static void SurvivorActive(KeyCode choice)
        {
            Start();
            ToHeadStart(2);
            Key(choice);
            // This runs the time left until PhaseEndsAt plus half a second, so the switch to
            // Active has passed whatever the head start length is.
            Run((float)(C.State.PhaseEndsAt - Time.time) + 0.5f);
            Assert.Equal(Phase.Active, C.State.Phase);
        }

        /// <summary>
        /// FindSlot gives a negative index when no slot holds the prefab.
        /// </summary>
        static bool Holds(int actor, Item prefab) => RoleItems.FindSlot(Ch(actor).player, prefab) >= 0;

        // The item in the character's hand, as the game equips it.
        static T InHand<T>(int actor, Item prefab) where T : Component
        {
            GameStandIn.Hold(Ch(actor), prefab);
            // The action components live on the prefab, so tests call them directly after it is
            // held.
            return prefab.GetComponent<T>();
        }

        // One level from the XP tick, then the growth panel (Alt) and its item option (1), with only the named option weighted.
        static void ItemUpgrade(bool charge)
        {
            // Strengthen is zeroed and only one of Charge or Improve has weight, so the item
            // option always rolls the named upgrade.
            GrowthWeights.ItemStrengthen = 0f;
            GrowthWeights.ItemCharge = charge ? 1f : 0f;
            GrowthWeights.ItemImprove = charge ? 0f : 1f;
            // The first level costs 1 XP, so a single XP tick within 1.1 s is enough to level up.
            ModeRules.XpPerLevel[0] = 1;
            Run(1.1f);
            Key(KeyCode.LeftAlt);
            Key(KeyCode.Alpha1);
        }

        [Fact]
        public void ChoiceByClickAndFromAClientIsKeptGrantedAndStartsTheFreeze()
        {
            Start();
            ToHeadStart(2);
            Assert.True(Logged("道具选择窗口开始"));
            StandInHost.ClickAt(960f, 560f);     // the centre of the middle card, the energy drink
            Frame();
            Assert.True(Logged("已选择：运动饮料"));
            Assert.True(Holds(1, RoleItems.EnergyDrink));
            // The host's own choice alone does not start the hunter's freeze.
            Assert.False(WasSent(Msg.FreezeStart));

            Deliver(3, Msg.ItemChosen, w => { w.Write(3); w.Write((byte)SurvivorItemKind.RescueClaw); });
            // A second choice from the same actor is ignored. Actor 3 keeps the rescue claw and
            // never gets the blowgun.
            Deliver(3, Msg.ItemChosen, w => { w.Write(3); w.Write((byte)SurvivorItemKind.Blowgun); });
            Assert.True(Holds(3, RoleItems.RescueClaw));
            Assert.False(Holds(3, RoleItems.Blowgun));
            // FreezeStart goes out once actor 3's choice has arrived.
            Assert.True(WasSent(Msg.FreezeStart));

            // A window left to run out keeps the current choice, the blowgun.
            Start();
            ToHeadStart(2);
            // The window runs out, and the choice it holds is the blowgun.
            Run(ModeRules.ChoiceSeconds + 0.1f);
            Assert.True(Logged("道具选择超时") && Logged("已选择：吹箭筒"));
            Assert.True(Holds(1, RoleItems.Blowgun));
        }

        [Fact]
        public void HostUpkeepGrantsDaggerBackpackAndItemAndAnswersARequest()
        {
            SurvivorActive(KeyCode.Alpha1);
            // Host upkeep gives the hunter its dagger and gives each survivor a backpack.
            Assert.True(Holds(2, RoleItems.Dagger));
            Assert.False(Ch(1).player.backpackSlot.IsEmpty());
            Assert.False(Ch(3).player.backpackSlot.IsEmpty());
            // No item for a survivor whose choice the host has not had.
            Assert.False(Holds(3, RoleItems.Blowgun));
            Deliver(3, Msg.ItemChosen, w => { w.Write(3); w.Write((byte)SurvivorItemKind.Blowgun); });
            Assert.True(Holds(3, RoleItems.Blowgun));

            var p3 = Ch(3).player;
            // The item is removed, then a request from actor 3 makes the host hand it back.
            p3.itemSlots[RoleItems.FindSlot(p3, RoleItems.Blowgun)].EmptyOut();
            Deliver(3, Msg.ItemRequest, w => { w.Write(3); w.Write((byte)SurvivorItemKind.Blowgun); w.Write(false); });
            Assert.True(Holds(3, RoleItems.Blowgun));

            var p1 = Ch(1).player;
            p1.itemSlots[RoleItems.FindSlot(p1, RoleItems.Blowgun)].EmptyOut();
            // For the host's own survivor no request is needed. Upkeep restores the blowgun within
            // 2.1 s.
            Run(2.1f);
            Assert.True(Holds(1, RoleItems.Blowgun));
        }

        [Fact]
        public void AClientSendsItsChoiceAndAsksForAMissingItem()
        {
            AsClient(hunter: 3, Phase.HeadStart, 40);
            Run(0.2f);
            Key(KeyCode.Alpha3);
            // Single requires exactly one ItemChosen. Its body is the actor number, then the item
            // kind byte.
            var chosen = Sent().Single(s => s.Msg == Msg.ItemChosen);
            Assert.Equal(RpcTarget.MasterClient, chosen.Target);
            Assert.Equal(1, chosen.Body.ReadInt32());
            Assert.Equal((byte)SurvivorItemKind.RescueClaw, chosen.Body.ReadByte());
            // After 2.1 s without the item, the client asks the master client for it.
            Run(2.1f);
            Assert.Contains(Sent(), s => s.Msg == Msg.ItemRequest && s.Target == RpcTarget.MasterClient);

            // A client that reaches Active without a choice takes the blowgun.
            AsClient(hunter: 3, Phase.Active, 600);
            Frame();
            Assert.True(Logged("已选择：吹箭筒"));
            var late = Sent().Single(s => s.Msg == Msg.ItemChosen);
            // The actor number is skipped so the kind byte can be read.
            late.Body.ReadInt32();
            Assert.Equal((byte)SurvivorItemKind.Blowgun, late.Body.ReadByte());
        }

        [Fact]
        public void RoleItemsAreNotDroppedConsumedSpentOrPackedAndOnlyTheHunterUsesADagger()
        {
            SurvivorActive(KeyCode.Alpha1);
            var me = Ch(1);
            var gun = RoleItems.Blowgun;
            GameStandIn.Hold(me, gun);
            me.input.dropWasPressed = true;
            me.refs.items.DoDropping();
            // The drop press leaves the blowgun in hand.
            Assert.Same(gun, me.data.currentItem);
            gun.Consume();
            // Consume neither destroys the item nor takes it out of its slot.
            Assert.True(gun != null && Holds(1, gun));
            var uses = gun.gameObject.AddComponent<Action_ReduceUses>();
            uses.RunAction();
            // Spending a use leaves usesLeft at 1.
            Assert.Equal(1, uses.usesLeft);
            var pack = (BackpackData)me.player.backpackSlot.data.data[DataEntryKey.BackpackData];
            pack.AddItem(gun, new ItemInstanceData(), 0);
            Assert.True(pack.itemSlots[0].IsEmpty());

            // Other items go as the game lets them.
            GameStandIn.Hold(me, RoleItems.Bandage);
            me.refs.items.DoDropping();
            Assert.Null(me.data.currentItem);

            GameStandIn.Hold(me, RoleItems.Dagger);
            // The dagger's primary use is refused for this survivor, who is not the hunter.
            Assert.False(RoleItems.Dagger.CanUsePrimary());
        }

        [Fact]
        public void BlowgunCooldownRefusesAShotAndAnImprovedMissRefundsIt()
        {
            SurvivorActive(KeyCode.Alpha1);
            var dart = InHand<Action_RaycastDart>(1, RoleItems.Blowgun);
            dart.RunAction();
            dart.RunAction();
            // runCount counts only actions that ran, so the second shot, taken during the
            // cooldown, adds nothing.
            Assert.Equal(1, dart.runCount);
            Assert.True(Logged("吹箭冷却中"));

            ItemUpgrade(charge: false);
            Assert.True(C.IsItemImproved(SurvivorItemKind.Blowgun));
            float before = C.DartCooldownRemaining(1);
            // A view id of -1 is a miss. With the improvement, a miss takes
            // DartImproveCooldownReduction off the remaining cooldown.
            dart.RPC_DartImpact(-1);
            Assert.True(Logged("改良：吹箭冷却 -"));
            // The precision is one decimal, because time keeps running between the two readings.
            Assert.Equal(before - ModeRules.DartImproveCooldownReduction, C.DartCooldownRemaining(1), 1);
        }

        [Fact]
        public void DartImpactHealsASurvivorAndMakesTheHunterDrowsyAndSlowByTheShootersLevel()
        {
            // On the survivor's own client: a teammate's dart heals injury.
            SurvivorActive(KeyCode.Alpha1);
            var aff = Ch(1).refs.afflictions;
            aff.SetStatus(CharacterAfflictions.STATUSTYPE.Injury, 0.8f);
            // Actor 3 shoots actor 1 here. With DartFriendlyHeal at 20, injury would go from 0.8
            // to 0.6.
            InHand<Action_RaycastDart>(3, RoleItems.Blowgun).RPC_DartImpact(Ch(1).photonView.ViewID);
            Assert.Equal(0.8f - ModeRules.DartFriendlyHeal * 0.01f, aff.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury), 3);

            // On the hunter's client: the shooter's level came with its item state.
            Start();
            ToActive(1);
            // The message carries actor 3, item level 2 and a false flag. The hunter's client
            // keeps the level for later hits.
            Deliver(3, Msg.SurvivorItemState, w => { w.Write(3); w.Write(2); w.Write(false); });
            Assert.Equal(2, C.ItemLevelOf(3));
            InHand<Action_RaycastDart>(3, RoleItems.Blowgun).RPC_DartImpact(Ch(1).photonView.ViewID);
            Assert.Equal(ModeRules.DartDrowsy * 0.01f, Ch(1).refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Drowsy), 3);
            // The slow lasts the base time plus the level times the per-level bonus. For example,
            // a base of 3 s with 0.5 s per level gives 4 s at level 2.
            float slow = ModeRules.DartHunterSlowSeconds + 2 * ModeRules.ItemDartSlowPerLevel;
            Assert.True(Logged($"被吹箭命中：移速 -{ModeRules.DartHunterSlowPercent:0}% {slow:0.#} 秒"));
            float baseMove = Ch(1).refs.movement.movementModifier;
            // Sample applies the slow, so the movement modifier drops below the value read before
            // it.
            Ch(1).input.Sample();
            Assert.True(Ch(1).refs.movement.movementModifier < baseMove);
        }

        [Fact]
        public void FinishingTheDrinkGivesStaminaHasteAndClimbAndStartsItsCooldown()
        {
            SurvivorActive(KeyCode.Alpha2);
            var me = Ch(1);
            var drink = RoleItems.EnergyDrink;
            GameStandIn.Hold(me, drink);
            Frame();
            drink.StartUsePrimary();
            me.AddExtraStamina(0.3f);
            // While the drink is being cast, other extra stamina is blocked, so the 0.3 is not
            // added.
            Assert.Equal(0f, me.data.extraStamina);
            drink.FinishCastPrimary();
            Assert.Equal(ModeRules.DrinkStamina * 0.01f, me.data.extraStamina, 3);
            Assert.True(Logged("运动饮料：+"));
            // Finishing the cast starts the cooldown.
            Assert.True(C.DrinkCooldownRemaining(1) > 0f);
            float move = me.refs.movement.movementModifier, climb = me.refs.climbing.climbSpeedMod;
            me.input.Sample();
            Assert.True(me.refs.movement.movementModifier > move && me.refs.climbing.climbSpeedMod > climb);

            drink.StartUsePrimary();
            drink.FinishCastPrimary();
            Assert.True(Logged("运动饮料冷却中"));
            // A second drink during the cooldown is refused and adds no more extra stamina.
            Assert.Equal(ModeRules.DrinkStamina * 0.01f, me.data.extraStamina, 3);

            // A drink the plug-in could not hook is settled on the use press.
            SurvivorActive(KeyCode.Alpha2);
            // Once it is taken out of ALL_ITEMS, the drink has no hook, so the use press settles
            // the effect directly.
            Item.ALL_ITEMS.Remove(RoleItems.EnergyDrink);
            GameStandIn.Hold(Ch(1), RoleItems.EnergyDrink);
            Ch(1).input.usePrimaryWasPressed = true;
            Frame();
            Assert.True(Logged("未挂接原版事件，直接结算"));
            Assert.Equal(ModeRules.DrinkStamina * 0.01f, Ch(1).data.extraStamina, 3);
        }

        [Fact]
        public void TheClawIsRangedByTheLookAngleFloatsTheUserAndThenCoolsDown()
        {
            SurvivorActive(KeyCode.Alpha3);
            var hook = InHand<RescueHook>(1, RoleItems.RescueClaw);
            // A 30° upward pitch gives the midpoint between the claw's low and high base ranges.
            MainCamera.instance.transform.rotation = Quaternion.Euler(-30f, 0f, 0f);
            hook.Fire();
            Assert.Equal(1, hook.fireCount);
            Assert.Equal(Mathf.Lerp(ModeRules.ClawBaseRangeLow, ModeRules.ClawBaseRangeHigh, 0.5f), hook.range, 2);
            Assert.True(Ch(1).refs.afflictions.HasAfflictionType(Affliction.AfflictionType.Weightless, out var a));
            // Firing also makes the user Weightless for ClawFloatSeconds.
            Assert.Equal(ModeRules.ClawFloatSeconds, a.totalTime);

            hook.Fire();
            // The second fire falls in the cooldown, so fireCount stays at 1.
            Assert.Equal(1, hook.fireCount);
            Assert.True(Logged("救援抓钩冷却中"));
        }

        [Fact]
        public void WithFullHandsAPickUpGoesIntoTheBackpackAndIsSynced()
        {
            SurvivorActive(KeyCode.Alpha1);
            var p = Ch(1).player;
            while (p.itemSlots.Any(s => s.IsEmpty())) p.AddItem(RoleItems.Bandage.itemID, null, out _);
            // With all slots full, the pick-up still succeeds. It goes to the backpack, the
            // temporary full slot stays empty, and the inventory is sent to the other clients.
            Assert.True(p.AddItem(RoleItems.BigLollipop.itemID, null, out _));
            Assert.True(p.tempFullSlot.IsEmpty());
            var pack = (BackpackData)p.backpackSlot.data.data[DataEntryKey.BackpackData];
            Assert.Contains(pack.itemSlots, s => s.prefab == RoleItems.BigLollipop);
            Assert.Contains(PhotonNetwork.SentRpcs, r => r.Method == "SyncInventoryRPC" && r.Target == RpcTarget.Others);
        }

        [Fact]
        public void InChargeModeACooldownReturnsAChargeAndTheItemStateIsSent()
        {
            // The cooldown is set before the start so the timing below uses 5 s.
            ModeRules.DartCooldownSeconds = 5;
            SurvivorActive(KeyCode.Alpha1);
            ItemUpgrade(charge: true);
            Assert.True(C.SurvivorItemChargeMode);
            var dart = InHand<Action_RaycastDart>(1, RoleItems.Blowgun);
            dart.RunAction();
            dart.RunAction();
            Assert.Equal(1, dart.runCount);
            // Each finished cooldown gives back one charge. After one cooldown the count is 1.
            Run(ModeRules.DartCooldownSeconds + 0.2f);
            Assert.True(Logged($"手持物充能：1/{ModeRules.ItemChargeMax}"));
            Run(2 * ModeRules.DartCooldownSeconds);
            Assert.True(Logged($"手持物充能：{ModeRules.ItemChargeMax}/{ModeRules.ItemChargeMax}"));
            // Two more cooldowns bring the charges to ItemChargeMax, and the count never goes past
            // it.
            Assert.False(Logged($"手持物充能：{ModeRules.ItemChargeMax + 1}/"));

            // The latest state message holds actor 1, then the level, which is skipped, then a
            // true charge-mode flag.
            var state = Sent().Last(s => s.Msg == Msg.SurvivorItemState);
            Assert.Equal(1, state.Body.ReadInt32());
            state.Body.ReadInt32();
            Assert.True(state.Body.ReadBoolean());
        }

        [Fact]
        public void TheHandSlotShowsTheCooldownAndHidesWhenItEnds()
        {
            ModeRules.DartCooldownSeconds = 3;
            SurvivorActive(KeyCode.Alpha1);
            InHand<Action_RaycastDart>(1, RoleItems.Blowgun).RunAction();
            Frame();
            var text = Object.FindObjectsByType<UnityEngine.UI.Text>(FindObjectsSortMode.None).Single(t => t.name == "CooldownText");
            // Right after a shot, the cooldown text is showing.
            Assert.True(text.gameObject.activeSelf);
            // Over the blowgun's slot of the world's HUD: the mask hangs from its top-left corner.
            var corners = new Vector3[4];
            // The HUD item list is indexed by inventory slot. GetWorldCorners fills bottom-left,
            // top-left, top-right, bottom-right, so corners[1] is the top-left corner.
            GUIManager.instance.items[RoleItems.FindSlot(Player.localPlayer, RoleItems.Blowgun)].rectTransform.GetWorldCorners(corners);
            var mask = Object.FindObjectsByType<UnityEngine.UI.Image>(FindObjectsSortMode.None).Single(i => i.name == "CooldownMask");
            Assert.Equal(corners[1], mask.transform.position);
            Assert.EndsWith("s", text.text);
            Run(ModeRules.DartCooldownSeconds);
            // Once the full cooldown has run, the text hides again.
            Assert.False(text.gameObject.activeSelf);
        }
    }
}
