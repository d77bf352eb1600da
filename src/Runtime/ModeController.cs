/*
 * Drives a hunter-versus-survivors round from one Unity component. Awake publishes the instance
 * and enables the shared State, and Update then calls a fixed list of per-frame steps. The steps
 * shown here throttle themselves with Time.time deadlines kept in fields, so each works at its own
 * interval however often Update runs. When a campfire is lit, the host grants XP, revives dead
 * survivors at the fire and sends a punish message that warps and freezes the hunter. Near lit
 * fires, statuses are reduced and a short affliction is kept refreshed, while the hunter gets
 * separate status and stamina ticks.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using Peak.Afflictions;
using PeakMode.Core;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using System.IO;
using System.Text;

namespace PeakMode.Runtime;

public partial class ModeController : MonoBehaviour
{
    /// <summary>
    /// Set to the component in Awake; a later Awake replaces it, so only the most recent component
    /// is reachable through this field.
    /// </summary>
    public static ModeController Instance;

    /// <summary>
    /// In the shown code, only the host's F7 handler flips this, and that handler also enables or
    /// disables State and broadcasts the new value.
    /// </summary>
    internal bool ModeEnabled;

    private int _xp;

    private float _nextXpTick;

    private bool _choosingUpgrade;

    private int _pendingUpgrades;

    private bool _rolledItemImprove;

    private bool _itemImproved;

    private bool _upgradeOptionsRolled;

    private float _upgradeSpeedBonus;

    private float _upgradeClimbReduction;

    private float _upgradeClimbSpeedBonus;

    private float _upgradeStaminaRegenBonus;

    private bool _fleeUsed;

    private Character _pendingDaggerHunter;

    private float _pendingDaggerAt;

    private float _nextHeartbeatAt;

    private float _nextDaggerLogAt;

    private string _pingDistanceText = "";

    private float _pingDistanceUntil;

    private float _dashUntil;

    private Vector3 _dashDir;

    private float _dashSpeed;

    private float _drinkClimbUntil;

    private bool _applyingDrink;

    private SurvivorItemKind _survivorChoice;

    private bool _choiceMade;

    private int _itemLevel;

    private bool _itemChargeMode;

    private float _nextChargeAt;

    private float _nextItemStateSync;

    private bool _choosingItem;

    private bool _choosingSkill;

    private bool _skillChosen;

    private HunterSkill _hunterSkill;

    private int _hunterSkillLevel;

    private bool _hunterSkillAdvanced;

    private float _invisEndedAt;

    private float _agilityRangeUntil;

    private float _skillWindowUntil;

    private float _lastJumpPress;

    private float _choiceStartedAt;

    private bool _cursorFreed;

    private bool _freezeStarted;

    /// <summary>
    /// The Time.time deadline of the hunter's campfire freeze: set by ApplyCampfirePunish on the
    /// hunter's client, and kept on survivors' clients from the punish they send or receive.
    /// </summary>
    private float _campfireFreezeUntil;

    private bool _wasInRun;

    private SurvivorPassive _rolledPassive;

    private bool _hasRolledPassive;

    private HunterPassive _rolledHunterPassive;

    private bool _hasRolledHunterPassive;

    private float _bloodthirstUntil;

    private float _chaseUntil;

    private float _nextChaseAt;

    private bool _chaseNear;

    private float _brutalityUntil;

    private float _nextBrutalityAt;

    private float _nextHunterPassiveTick;

    private float _nextHunterPassiveSync;

    private float _treasureUntil;

    private float _stressUntil;

    private float _flinchUntil;

    private float _flinchCooldownUntil;

    private float _hairTriggerUntil;

    private bool _wasHunterFrozenForSurvivors;

    private float _nextSurvivorPassiveTick;

    private float _nextStressAt;

    private float _nextRegenAt;

    private float _nextElixirAt;

    private float _lastInjury;

    private float _nextPassiveTick;

    private float _nextEagleEyeAt;

    private float _eagleEyeUntil;

    private float _nextUnityAt;

    private int _wolfStacks;

    private float _wolfLastGain;

    private float _nextWolfTick;

    private bool _wasHunterFrozen;

    private float _wrathUntil;

    private Phase _lastPhase;

    private float _nextRevealAt;

    private float _revealUntil;

    private float _nextStateSync;

    private float _helloDeadline;

    private byte _seq;

    /// <summary>
    /// Next CampfireTick run, set CampfireTickSeconds after the previous run.
    /// </summary>
    private float _nextCampfireTick;

    /// <summary>
    /// Deadline for the next campfire affliction check, which runs every half second.
    /// </summary>
    private float _nextInvincibilityTick;

    /// <summary>
    /// True while this client has last applied the fire affliction to its local character, so
    /// removal happens once, on the first tick after leaving, instead of on every tick.
    /// </summary>
    private bool _invincibleNearFire;

    /// <summary>
    /// Limits the out-of-range distance log to once every 5 seconds.
    /// </summary>
    private float _nextCampfireDiagAt;

    /// <summary>
    /// Limits campfire XP to one grant per second, so fires lit within the same second reward only
    /// once.
    /// </summary>
    private float _nextCampfireXpAt;

    private float _returnToAirportAt;

    private bool _returnToAirportRequested;

    private string _banner;

    private float _bannerUntil;

    private const float VoteOpenDelay = 3f;

    /// <summary>
    /// Next time the host rebroadcasts the mode while in the airport, set 3 seconds ahead each
    /// time.
    /// </summary>
    private float _nextModeSync;

    private float _nextItemEnsureAt;

    private bool _loggedMissingHunter;

    private static Material _daggerHitMaterial;

    private float _nextHunterTick;

    private float _nextHunterStaminaAt;

    /// <summary>
    /// Makes the hunter status-cleanup log line appear only once per component lifetime.
    /// </summary>
    private bool _loggedHunterTick;

    /// <summary>
    /// Reflection handle for the Item field named carryWeight, shared by all instances and looked
    /// up on the first diagnostics dump that has item slots; it stays null if no such field exists,
    /// and the dump then logs an empty value.
    /// </summary>
    private static FieldInfo _diagCarryWeightField;

    private float _nextRosterSync;

    private float _nextSummitCheck;

    private static GUIStyle _hudDark;

    private static GUIStyle _hudDarkCenter;

    private static int _hudStyleFontSize = -1;

    private Item _daggerKindItem;

    private bool _daggerKindResult;

    private static MethodInfo _addForceMethod;

    private static bool _addForceResolved;

    private static MethodInfo _warpMethod;

    private static bool _warpResolved;

    private static MethodInfo _reviveCharacterMethod;

    private bool _proximityActive;
    private static PauseMainMenu _pauseMenuCache;
    private static float _nextPauseMenuSearchAt;

    private float _nextKillScan;

    private string _hudHeader;

    private string _hudCharge;

    private string _hudPending;

    private string _hudSkill;

    private string _hudInvis;

    private string _hudFreeze;

    private string _hudHeadStart;

    private float _nextHudTextRefresh;

    private string _xpLabel;

    private static GUIStyle _passiveGlyphStyle;

    private static GUIStyle _passiveCdStyle;

    private static GUIStyle _passiveStackStyle;

    private static GUISkin _passiveSkin;

    private float _nextPassiveRebuild;

    private string _movementBuffText;

    private float _nextMovementBuffText;

    private string _climbBuffText;

    private float _nextClimbBuffText;

    /// <summary>
    /// Runs on every client where the mode is active. For each character near a lit campfire other
    /// than the hunter, it reduces statuses through SubtractStatus with notify set. The deadline
    /// moves before the character list is checked, so a null list still waits a full interval
    /// before the next try.
    /// </summary>
    private void CampfireTick()
    {
        if (!ModeUtil.Active)
        {
            return;
        }
        // Assigned inside the loop condition, so a character without afflictions is skipped in the
        // same test that checks the other conditions.
        CharacterAfflictions characterAfflictions;
        if (Time.time < _nextCampfireTick)
        {
            return;
        }
        _nextCampfireTick = Time.time + ModeRules.CampfireTickSeconds;
        List<Character> allCharacters = Character.AllCharacters;
        if (allCharacters == null)
        {
            return;
        }
        for (int index = 0; index < allCharacters.Count; index++)
        {
            Character character = allCharacters[index];
            // The hunter is excluded by comparing actor numbers, so the hunter's character never
            // gets this cleanup even when standing beside a fire.
            if (character != null && character.refs != null && (characterAfflictions = character.refs.afflictions) != null && State.HunterActor != ModeUtil.ActorOf(character) && ModeUtil.NearLitCampfire(character))
            {
                // Status indices 0 to 14 are walked, and Weight and Curse are left untouched.
                // HunterTick skips Hunger instead of Curse, so the two sets differ on purpose and
                // must be edited separately.
                for (int i = 0; i <= 14; i++)
                {
                    if (i != (int)CharacterAfflictions.STATUSTYPE.Weight && i != (int)CharacterAfflictions.STATUSTYPE.Curse)
                    {
                        // The rule amount is scaled by PerPoint, so a CampfireTickAmount of 5
                        // subtracts 0.05 from each status on every tick.
                        characterAfflictions.SubtractStatus((CharacterAfflictions.STATUSTYPE)i, ModeRules.CampfireTickAmount * ModeRules.PerPoint, false, notify: true);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Clears the hunter's own statuses, only on the hunter's client, every HunterTickSeconds. When
    /// HunterTickRequiresCampfire is set, this happens only near a lit fire. The deadline advances
    /// before the role checks, so survivors and clients without a local character just reschedule.
    /// </summary>
    private void HunterTick()
    {
        if (!ModeUtil.Active)
        {
            return;
        }
        if (Time.time < _nextHunterTick)
        {
            return;
        }
        _nextHunterTick = Time.time + ModeRules.HunterTickSeconds;
        Character localCharacter = Character.localCharacter;
        if (localCharacter == null || !localCharacter.IsLocal)
        {
            return;
        }
        if (State.HunterActor != LocalActor)
        {
            return;
        }
        if (ModeRules.HunterTickRequiresCampfire && !ModeUtil.NearLitCampfire(localCharacter))
        {
            return;
        }
        CharacterAfflictions characterAfflictions = ((localCharacter.refs != null) ? localCharacter.refs.afflictions : null);
        if (characterAfflictions == null)
        {
            return;
        }
        // Example: with HunterTickAmount 5, each included status drops by 5 times PerPoint per
        // tick, and curse is among the statuses reduced.
        for (int i = 0; i <= 14; i++)
        {
            if (i != (int)CharacterAfflictions.STATUSTYPE.Weight && i != (int)CharacterAfflictions.STATUSTYPE.Hunger)
            {
                characterAfflictions.SubtractStatus((CharacterAfflictions.STATUSTYPE)i, ModeRules.HunterTickAmount * ModeRules.PerPoint, false, notify: true);
            }
        }
        // Logged on the first tick that actually subtracts, not on earlier ticks that returned
        // early.
        if (!_loggedHunterTick)
        {
            _loggedHunterTick = true;
            PeakModePlugin.Log?.LogInfo($"[mode] 猎人状态清理已启用：每 {ModeRules.HunterTickSeconds} 秒 -{ModeRules.HunterTickAmount}");
        }
    }

    /// <summary>
    /// Grants the hunter extra stamina, only on the hunter's client, every
    /// HunterStaminaTickSeconds, with a banner and a log line on each grant. Non-hunters and the
    /// zero-amount case still move the deadline forward.
    /// </summary>
    private void HunterStaminaTick()
    {
        if (!ModeUtil.Active)
        {
            return;
        }
        if (Time.time < _nextHunterStaminaAt)
        {
            return;
        }
        _nextHunterStaminaAt = Time.time + ModeRules.HunterStaminaTickSeconds;
        Character localCharacter = Character.localCharacter;
        if (localCharacter == null || !localCharacter.IsLocal)
        {
            return;
        }
        if (State.HunterActor != LocalActor)
        {
            return;
        }
        // An amount of zero or less turns this tick off. The amount is scaled by PerPoint, so 10
        // adds 0.1 extra stamina.
        if (ModeRules.HunterStaminaTickAmount <= 0)
        {
            return;
        }
        localCharacter.AddExtraStamina(ModeRules.HunterStaminaTickAmount * ModeRules.PerPoint);
        Banner($"猎人恢复 {ModeRules.HunterStaminaTickAmount} 点额外体力");
        PeakModePlugin.Log?.LogInfo($"[mode] 猎人额外体力 +{ModeRules.HunterStaminaTickAmount}" + $"（每 {ModeRules.HunterStaminaTickSeconds} 秒）");
    }

    /// <summary>
    /// Keeps a short affliction on the local character while it stands near a lit campfire,
    /// checking every half second. There is no role check, so a hunter near a fire is handled the
    /// same way as a survivor.
    /// </summary>
    private void CampfireInvincibilityTick()
    {
        if (!ModeUtil.Active)
        {
            return;
        }
        if (Time.time < _nextInvincibilityTick)
        {
            return;
        }
        // The half-second interval is fixed here rather than taken from ModeRules.
        _nextInvincibilityTick = Time.time + 0.5f;
        Character localCharacter = Character.localCharacter;
        if (localCharacter == null || localCharacter.refs == null || localCharacter.refs.afflictions == null)
        {
            return;
        }
        bool nearLitCampfire = ModeUtil.NearLitCampfire(localCharacter);
        CharacterAfflictions characterAfflictions = localCharacter.refs.afflictions;
        // The distance log runs only when out of range, at most every 5 seconds, and only if some
        // fire is lit; the nearest distance is measured over lit fires only.
        if (!nearLitCampfire && Time.time >= _nextCampfireDiagAt)
        {
            _nextCampfireDiagAt = Time.time + 5f;
            Campfire[] fires = ModeUtil.Fires;
            float nearestLitDistance = float.MaxValue;
            bool anyLitFire = false;
            if (fires != null)
            {
                for (int i = 0; i < fires.Length; i++)
                {
                    if (fires[i] != null && fires[i].Lit)
                    {
                        anyLitFire = true;
                        nearestLitDistance = Mathf.Min(nearestLitDistance, Vector3.Distance(localCharacter.Center, fires[i].Center()));
                    }
                }
            }
            if (anyLitFire)
            {
                PeakModePlugin.Log?.LogInfo($"[campfire] 当前不在无敌范围，最近点燃篝火 {nearestLitDistance:0.0} 米");
            }
        }
        if (nearLitCampfire)
        {
            // If the affliction already exists, its end is pushed to 2 seconds past the time
            // already elapsed. After the next half-second check it still has 1.5 seconds left. For
            // example, timeElapsed 6.2 gives totalTime 8.2.
            if (characterAfflictions.HasAfflictionType((Affliction.AfflictionType)16, out var affliction) && affliction != null)
            {
                affliction.totalTime = affliction.timeElapsed + 2f;
            }
            else
            {
                // Otherwise a fresh instance lasting 2 seconds is added and logged, so while it
                // keeps being refreshed the log line appears once per stay at a fire rather than
                // on every tick.
                Affliction_Invincibility invincibility = new Affliction_Invincibility
                {
                    totalTime = 2f
                };
                characterAfflictions.AddAffliction(invincibility, false);
                PeakModePlugin.Log?.LogInfo("[campfire] 已施加原生无敌 Affliction_Invincibility");
            }
            // RecalculateInvincibility runs after both adding and removing, so the character data
            // reflects the change on the same tick.
            if (localCharacter.data != null)
            {
                localCharacter.data.RecalculateInvincibility();
            }
            _invincibleNearFire = true;
        }
        else if (_invincibleNearFire)
        {
            _invincibleNearFire = false;
            characterAfflictions.RemoveAffliction((Affliction.AfflictionType)16);
            if (localCharacter.data != null)
            {
                localCharacter.data.RecalculateInvincibility();
            }
            PeakModePlugin.Log?.LogInfo("[campfire] 离开篝火，移除无敌");
        }
    }

    /// <summary>
    /// Host-only and limited to one grant per second. Each grant writes the CampfireXp byte
    /// followed by the reward, and other clients must read them in that order.
    /// </summary>
    private void GrantCampfireXp()
    {
        if (!PhotonNetwork.IsMasterClient)
        {
            return;
        }
        if (Time.time < _nextCampfireXpAt)
        {
            return;
        }
        _nextCampfireXpAt = Time.time + 1f;
        // The host adds XP locally because Send targets Others. The CampfireXp message carries the
        // reward as the next value.
        AddXp(ModeRules.CampfireXpReward);
        BinaryWriter binaryWriter = new BinaryWriter(new MemoryStream());
        binaryWriter.Write((byte)Msg.CampfireXp);
        binaryWriter.Write(ModeRules.CampfireXpReward);
        Send(binaryWriter, RpcTarget.Others);
        PeakModePlugin.Log?.LogInfo($"[xp] 点燃篝火，双方各 +{ModeRules.CampfireXpReward} 经验");
    }

    /// <summary>
    /// Host-side handling of a lit fire during the Active phase. XP comes first, then an RPC to all
    /// clients revives each dead survivor at the fire centre, then the hunter is punished. A null
    /// character list returns before the punish step, so in that case the hunter is neither warped
    /// nor frozen. With 2 dead survivors, the RPC is sent twice and the banner reports 2.
    /// </summary>
    internal void OnCampfireLit(Campfire fire)
    {
        if (fire == null || !PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient)
        {
            return;
        }
        if (State.Phase != Phase.Active)
        {
            return;
        }
        GrantCampfireXp();
        Vector3 pos = fire.Center();
        int revivedCount = 0;
        List<Character> allCharacters = Character.AllCharacters;
        if (allCharacters == null)
        {
            return;
        }
        for (int i = 0; i < allCharacters.Count; i++)
        {
            Character character = allCharacters[i];
            // Living characters, non-survivors and characters without a PhotonView are skipped, so
            // the hunter is never revived here.
            if (character == null || character.data == null || !character.data.dead || !ModeUtil.IsSurvivor(character) || character.photonView == null)
            {
                continue;
            }
            character.photonView.RPC("RPCA_ReviveAtPosition", RpcTarget.All, pos, true, -1);
            revivedCount++;
        }
        // State is updated only when at least one revive RPC went out.
        if (revivedCount > 0)
        {
            State.ReviveAllSurvivorsAtCampfire();
            Banner($"篝火复活了 {revivedCount} 名求生者，各 +{ModeRules.ReviveCurse} 点诅咒");
        }
        SendCampfirePunish(pos, ModeRules.CampfireHunterFreezeSeconds);
    }

    /// <summary>
    /// Sends the punish to other clients, then handles the host's own role locally, since the
    /// message is sent to Others and does not reach the host. A zero or negative duration sends
    /// nothing and changes nothing.
    /// </summary>
    private void SendCampfirePunish(Vector3 pos, float seconds)
    {
        if (!(seconds <= 0f))
        {
            BinaryWriter w = new BinaryWriter(new MemoryStream());
            // CampfirePunish is laid out as x, y, z, then seconds, all floats. The reader must use
            // the same order.
            w.Write((byte)Msg.CampfirePunish);
            w.Write(pos.x);
            w.Write(pos.y);
            w.Write(pos.z);
            w.Write(seconds);
            Send(w, RpcTarget.Others);
            // If the host is the hunter, it warps and freezes itself; otherwise it only records
            // the freeze deadline and shows the survivor-side banner.
            if (LocalActor == State.HunterActor)
            {
                ApplyCampfirePunish(pos, seconds);
            }
            else
            {
                _campfireFreezeUntil = Time.time + seconds;
                Banner($"篝火：猎人被传送到篝火并禁锢 {seconds:0} 秒");
            }
            PeakModePlugin.Log?.LogInfo($"[campfire] 猎人传送+禁锢 {seconds:0} 秒 -> {pos}");
        }
    }

    /// <summary>
    /// Acts only on the hunter's own client, and only if the local character is not dead; a
    /// character with no data is treated as alive. The warp happens before the deadline is set, so
    /// the freeze starts at the fire position.
    /// </summary>
    private void ApplyCampfirePunish(Vector3 pos, float seconds)
    {
        Character localCharacter = Character.localCharacter;
        if (localCharacter != null && LocalActor == State.HunterActor && (localCharacter.data == null || !localCharacter.data.dead))
        {
            WarpTo(localCharacter, pos);
            _campfireFreezeUntil = Time.time + seconds;
            Banner($"篝火：你被传送到篝火并禁锢 {seconds:0} 秒");
        }
    }

    /// <summary>
    /// Refuses only when the lighter is the hunter, showing a banner on this client; a null lighter
    /// is allowed.
    /// </summary>
    internal bool CanLightCampfire(Character lighter, Vector3 pos)
    {
        if (lighter == null)
        {
            return true;
        }
        if (IsHunter(lighter))
        {
            Banner("猎人不能点燃篝火");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Runs once per component: it publishes the instance, enables State and copies the vote and
    /// head-start durations from ModeRules.
    /// </summary>
    private void Awake()
    {
        Instance = this;
        State.Enable();
        ApplyRulesToState();
    }

    /// <summary>
    /// Calls every step each frame in this order. The throttled steps check their own deadlines, so
    /// frame rate does not change their intervals. Network attachment and the room tick come first,
    /// and the hotkey and input handlers run after all the ticks.
    /// </summary>
    private void Update()
    {
        AttachNet();
        RoomTick();
        CampfireInvincibilityTick();
        TrackPhaseChange();
        SyncStateToClients();
        AirportSync();
        ApplyAscents();
        CampfireTick();
        HunterTick();
        HunterStaminaTick();
        EnsureRoleItems();
        UpdateItemCharges();
        UpdateItemStateSync();
        SummitCheck();
        UpdateSlotCooldownUi();
        UpdateHunterRadar();
        UpdateProximityWarning();
        UpdateChoiceState();
        UpdateSkillChoice();
        UpdateCursorFreedom();
        UpdateInvisibilityVisuals();
        UpdateDash();
        UpdateXpProgress();
        TrackKills();
        UpdateUpgradeChoice();
        UpdatePassives();
        UpdateHunterPassives();
        UpdateSurvivorPassives();
        UpdateHunterPassiveSync();
        UpdateDaggerHit();
        HandleHunterSkill();
        HookDrinkItem();
        DrinkFallbackIfUnhooked();
        DaggerInputFallback();
        HandleChoiceHotkeys();
        HandleSkillHotkeys();
        HandleUpgradeHotkeys();
        HandleVoteHotkeys();
        HandlePingDistance();
        HandleInput();
        UpdateForcedReturn();
    }

    /// <summary>
    /// Logs a one-line summary of phase, mode, roles, choices and XP, at most once every 10
    /// seconds.
    /// </summary>
    private void Heartbeat()
    {
        if (!(Time.time < _nextHeartbeatAt))
        {
            _nextHeartbeatAt = Time.time + 10f;
            PeakModePlugin.Log?.LogInfo($"[hb] phase={State.Phase} mode={ModeEnabled} hunter={State.HunterActor} " + $"local={LocalActor} choice={_choiceMade}/{_survivorChoice} skill={_skillChosen} " + $"xp={_xp}/{_level}");
        }
    }

    /// <summary>
    /// Returns false while the active scene is not yet loaded; otherwise it makes an exact,
    /// case-sensitive comparison of the scene name with Airport.
    /// </summary>
    internal bool InAirport
    {
        get
        {
            Scene activeScene = SceneManager.GetActiveScene();
            if (!activeScene.isLoaded)
            {
                return false;
            }
            return activeScene.name == "Airport";
        }
    }

    /// <summary>
    /// While in the airport, the host in a room repeats BroadcastMode every 3 seconds; other
    /// clients and other scenes do nothing.
    /// </summary>
    private void AirportSync()
    {
        if (!InAirport)
        {
            return;
        }
        if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient)
        {
            return;
        }
        if (Time.time < _nextModeSync)
        {
            return;
        }
        _nextModeSync = Time.time + 3f;
        BroadcastMode();
    }

    /// <summary>
    /// A HunterActor of 0 counts as no hunter, so the result is false for everyone. With
    /// HunterActor 3, only a character whose actor is 3 matches.
    /// </summary>
    internal bool IsHunter(Character c)
    {
        if (c == null || State.HunterActor == 0)
        {
            return false;
        }
        return ModeUtil.ActorOf(c) == State.HunterActor;
    }

    /// <summary>
    /// Only the vote and head-start durations are copied. Because Awake calls this once, later
    /// changes to these rules are not picked up here.
    /// </summary>
    private void ApplyRulesToState()
    {
        State.VoteSeconds = ModeRules.VoteSeconds;
        State.HeadStartSeconds = ModeRules.HeadStartSeconds;
    }

    /// <summary>
    /// Enforced every frame while the mode is active, so any other change to the ascent is
    /// overwritten on the next frame.
    /// </summary>
    private void ApplyAscents()
    {
        if (ModeUtil.Active)
        {
            ForceTargetAscent();
        }
    }

    /// <summary>
    /// Writes and logs only when the value differs, so the log appears once per change. The log
    /// prints the target plus one, so a target of 0 shows as 1.
    /// </summary>
    internal void ForceTargetAscent()
    {
        int targetAscent = ModeRules.TargetAscent;
        if (Ascents.currentAscent != targetAscent)
        {
            Ascents.currentAscent = targetAscent;
            PeakModePlugin.Log?.LogInfo($"[mode] ascent -> {targetAscent} (天阶{targetAscent + 1}), " + $"hunger x{Ascents.hungerRateMultiplier}");
        }
    }

    /// <summary>
    /// F9 dumps diagnostics on any client. F7 works only for the host in a room, and it toggles
    /// ModeEnabled and State and broadcasts the result together, so clients follow the host's
    /// choice.
    /// </summary>
    private void HandleInput()
    {
        if (Input.GetKeyDown(KeyCode.F9))
        {
            LogDiagnostics();
        }
        if (Input.GetKeyDown(KeyCode.F7) && PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient)
        {
            ModeEnabled = !ModeEnabled;
            if (ModeEnabled)
            {
                State.Enable();
            }
            else
            {
                State.Disable();
            }
            BroadcastMode();
            Banner(ModeEnabled ? "已开启猎人模式" : "已关闭猎人模式");
        }
    }

    /// <summary>
    /// Writes a multi-line snapshot to the plugin log. It covers network and scene, performance,
    /// mode state, role item names, ascent multipliers, the local character's statuses, carried
    /// weight by slot and backpack, claw items, buffs, the nearest campfire and each player in
    /// State. Nothing is written if the log is null.
    /// </summary>
    private void LogDiagnostics()
    {
        ManualLogSource log = PeakModePlugin.Log;
        if (log == null)
        {
            return;
        }
        log.LogInfo("[diag] ===== PEAK 猎人模式诊断 =====");
        log.LogInfo($"[diag] scene={SceneManager.GetActiveScene().name} inRoom={PhotonNetwork.InRoom} host={PhotonNetwork.IsMasterClient}");
        // FPS is the inverse of the smoothed frame time; below 0.0001 seconds it reports 0 instead
        // of a huge or infinite value.
        float fps = ((Time.smoothDeltaTime > 0.0001f) ? (1f / Time.smoothDeltaTime) : 0f);
        // Memory is divided by 1048576 to print megabytes. Counting every GameObject in the scene
        // makes this line costly, which is acceptable for a manual dump.
        log.LogInfo($"[diag] perf fps={fps:0.0} frame={Time.frameCount} " + $"gcMB={GC.GetTotalMemory(forceFullCollection: false) / 1048576f:0.0} " + $"objects={UnityEngine.Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None).Length}");
        log.LogInfo($"[diag] mode={ModeEnabled} phase={State.Phase} hunter={State.HunterActor} local={LocalActor} players={State.Players.Count}");
        log.LogInfo(("[diag] blowgun=" + RoleItems.BlowgunName + " dagger=" + RoleItems.DaggerName));
        log.LogInfo($"[diag] campfires={ModeUtil.Fires.Length} ascent={Ascents.currentAscent} " + $"hunger={Ascents.hungerRateMultiplier} climb={Ascents.climbStaminaMultiplier}");
        Character localCharacter = Character.localCharacter;
        CharacterAfflictions characterAfflictions = ((localCharacter == null || localCharacter.refs == null) ? null : localCharacter.refs.afflictions);
        if (characterAfflictions != null)
        {
            StringBuilder statusLine = new StringBuilder();
            // Only statuses above 0.001 are printed, each named through StatusKind with the same
            // index.
            for (int i = 0; i <= 14; i++)
            {
                float currentStatus = characterAfflictions.GetCurrentStatus((CharacterAfflictions.STATUSTYPE)i);
                if (currentStatus > 0.001f)
                {
                    statusLine.Append((StatusKind)i).Append('=').Append(currentStatus.ToString("0.00"))
                        .Append(' ');
                }
            }
            log.LogInfo("[diag] statuses " + statusLine);
        }
        Player player = (localCharacter == null ? null : localCharacter.player);
        if (player != null)
        {
            StringBuilder weightLine = new StringBuilder();
            ItemSlot[] itemSlots = player.itemSlots;
            if (itemSlots != null)
            {
                for (int j = 0; j < itemSlots.Length; j++)
                {
                    ItemSlot itemSlot = itemSlots[j];
                    if (itemSlot != null && !itemSlot.IsEmpty() && itemSlot.prefab != null)
                    {
                        weightLine.Append(j).Append(':').Append(itemSlot.prefab.name)
                            .Append('#')
                            .Append(itemSlot.prefab.itemID)
                            .Append(" cw=")
                            .Append(itemSlot.prefab.CarryWeight)
                            .Append("  ");
                    }
                }
            }
            BackpackSlot backpackSlot = player.backpackSlot;
            if (backpackSlot != null && !backpackSlot.IsEmpty() && backpackSlot.prefab != null)
            {
                weightLine.Append("bag:").Append(backpackSlot.prefab.name)
                    .Append('#')
                    .Append(backpackSlot.prefab.itemID)
                    .Append(" cw=")
                    .Append(backpackSlot.prefab.CarryWeight);
                // Backpack contents are read from the backpack's data entry; if there is no such
                // entry, only the bag itself is listed.
                if (backpackSlot.data != null && backpackSlot.data.TryGetDataEntry<BackpackData>(DataEntryKey.BackpackData, out var backpackData) && backpackData != null && backpackData.itemSlots != null)
                {
                    for (int k = 0; k < backpackData.itemSlots.Length; k++)
                    {
                        ItemSlot bagItemSlot = backpackData.itemSlots[k];
                        if (bagItemSlot != null && !bagItemSlot.IsEmpty() && bagItemSlot.prefab != null)
                        {
                            weightLine.Append("  bag").Append(k).Append(':')
                                .Append(bagItemSlot.prefab.name)
                                .Append('#')
                                .Append(bagItemSlot.prefab.itemID)
                                .Append(" cw=")
                                .Append(bagItemSlot.prefab.CarryWeight);
                        }
                    }
                }
            }
            log.LogInfo("[diag] weights " + weightLine);
            ItemSlot extraSlot = player.GetItemSlot(250);
            if (extraSlot != null && !extraSlot.IsEmpty() && extraSlot.prefab != null)
            {
                log.LogInfo($"[diag] weight extra250={extraSlot.prefab.name}#{extraSlot.prefab.itemID} " + $"cw={extraSlot.prefab.CarryWeight}");
            }
            if (localCharacter != null && localCharacter.data != null)
            {
                StickyItemComponent currentStickyItem = localCharacter.data.currentStickyItem;
                if (currentStickyItem != null)
                {
                    log.LogInfo("[diag] weight sticky=" + currentStickyItem.name + " " + $"add={currentStickyItem.addWeightToStuckPlayer} thorns={currentStickyItem.addThornsToStuckPlayer}");
                }
                if (localCharacter.data.carriedPlayer != null)
                {
                    log.LogInfo("[diag] weight carriedPlayer=+8（背着队友）");
                }
            }
            if (characterAfflictions != null)
            {
                float weightStatus = characterAfflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Weight);
                log.LogInfo($"[diag] weight total={weightStatus / 0.025f:0} 点（status={weightStatus:0.000}）");
            }
            if (itemSlots != null)
            {
                if (_diagCarryWeightField == null)
                {
                    _diagCarryWeightField = typeof(Item).GetField("carryWeight", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                }
                for (int l = 0; l < itemSlots.Length; l++)
                {
                    ItemSlot slot = itemSlots[l];
                    if (slot == null || slot.IsEmpty() || slot.prefab == null)
                    {
                        continue;
                    }
                    Item prefab = slot.prefab;
                    // Only items that RoleItemWeightPatch.IsClaw accepts get the line comparing
                    // the raw carryWeight field with the CarryWeight value.
                    if (RoleItemWeightPatch.IsClaw(prefab))
                    {
                        object rawCarryWeight = _diagCarryWeightField?.GetValue(prefab);
                        log.LogInfo($"[diag] claw slot{l}={prefab.name}#{prefab.itemID} " + $"carryWeight={rawCarryWeight} CarryWeight={prefab.CarryWeight} " + $"weightMod={Ascents.itemWeightModifier}");
                    }
                }
            }
        }
        // The return values are ignored, and whatever the out parameters hold is logged.
        TryGetMovementBuff(out var moveBonus, out var moveElapsed, out var moveDuration);
        TryGetClimbBuff(out var climbBonus, out var climbElapsed, out var climbDuration);
        log.LogInfo($"[diag] haste move={moveBonus:0}% ({moveElapsed:0.0}/{moveDuration:0.0}s) " + $"climb={climbBonus:0}% ({climbElapsed:0.0}/{climbDuration:0.0}s) " + $"local={LocalActor} hunter={State.HunterActor}");
        log.LogInfo($"[diag] rules: vote={ModeRules.VoteSeconds}s headstart={ModeRules.HeadStartSeconds}s");
        if (localCharacter != null)
        {
            Campfire nearestFire = null;
            float nearestDistance = float.MaxValue;
            Campfire[] fires = ModeUtil.Fires;
            for (int m = 0; m < fires.Length; m++)
            {
                Campfire fire = fires[m];
                if (fire != null)
                {
                    float distance = Vector3.Distance(fire.Center(), localCharacter.Center);
                    // Picks the strictly nearest fire, lit or not; on a tie, the earlier fire in
                    // the array is kept.
                    if (!(distance >= nearestDistance))
                    {
                        nearestDistance = distance;
                        nearestFire = fire;
                    }
                }
            }
            if (nearestFire != null)
            {
                log.LogInfo($"[diag] nearest campfire dist={nearestDistance:0.0} lit={nearestFire.Lit} " + $"radius={ModeRules.CampfireSafeRadius}");
            }
            else
            {
                log.LogInfo("[diag] nearest campfire: none found");
            }
            if (characterAfflictions != null)
            {
                log.LogInfo($"[diag] invincible={characterAfflictions.HasAfflictionType((Affliction.AfflictionType)16, out var _)} " + $"nearFire={ModeUtil.NearLitCampfire(localCharacter)}");
            }
        }
        // Logs one line for each player entry held in State, with role, alive flag and curse
        // stacks.
        foreach (ModePlayer modePlayer in State.Players.Values)
        {
            log.LogInfo($"[diag] player {modePlayer.Actor} {modePlayer.Name} role={modePlayer.Role} alive={modePlayer.Alive} curse={modePlayer.CurseStacks}");
        }
    }
}
