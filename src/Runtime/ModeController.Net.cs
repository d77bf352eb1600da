/*
 * Carries the mode's network traffic between peers in the room. Each outgoing message is a
 * BinaryWriter body whose first byte is a Msg code. Protocol.Frame wraps it as a Command with a
 * rising sequence number, and ModeNet.Send delivers it to Others, All or the master client.
 * OnPacket unframes incoming data and drops packets that have no sender, or HostOnly ones from a
 * non-host. It checks claimed authors through NetPolicy, then applies each message to State and to
 * this controller's fields. On the master, periodic calls rebroadcast the mode, phase and hunter,
 * report handshake gaps, keep the roster in step with the room, judge wins and return everyone to
 * the airport five seconds after an outcome.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;
using PeakMode.Core;

namespace PeakMode.Runtime;

public partial class ModeController : MonoBehaviour
{
    /// <summary>
    /// Layout is the Msg byte followed by three Int32 values (target, extraInjury, extraPetrify),
    /// which the DaggerHit case in OnPacket reads back in the same order. The packet goes to
    /// Others, so the sender never receives its own hit through this path.
    /// </summary>
    void SendDaggerHit(int targetActor, int extraInjury, int extraPetrify)
    {
        PeakModePlugin.Log?.LogInfo($"[weapon] 发送匕首命中包：actor={targetActor} extraInjury={extraInjury} extraPetrify={extraPetrify}");
        var w = new BinaryWriter(new MemoryStream());
        w.Write((byte)Msg.DaggerHit); w.Write(targetActor); w.Write(extraInjury); w.Write(extraPetrify);
        Send(w, RpcTarget.Others);
    }

    /// <summary>
    /// Only the master in a room with the mode on does anything here, and at most once every 3
    /// seconds through _nextStateSync. During Voting, HeadStart and Active it resends Mode, Phase
    /// and Hunter, so a client that missed one of these packets catches up within one period.
    /// </summary>
    void SyncStateToClients()
    {
        if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
        if (!ModeEnabled) return;
        if (Time.time < _nextStateSync) return;
        _nextStateSync = Time.time + 3f;
        if (State.Phase == Phase.Voting || State.Phase == Phase.HeadStart || State.Phase == Phase.Active)
        {
            BroadcastMode();
            BroadcastPhase();
            BroadcastHunter();
        }

        // 握手校验：有人没响应 → 横幅 + 日志告警；版本不一致 → 日志告警。
        if (_helloDeadline > 0f && Time.time >= _helloDeadline)
        {
            // Setting the deadline back to 0 makes this handshake report run once per deadline
            // instead of on every later sync.
            _helloDeadline = 0f;
            foreach (var p in PhotonNetwork.PlayerList)
            {
                // The master skips itself because it never acks: only non-master peers answer
                // HelloReq.
                if (p.ActorNumber == PhotonNetwork.LocalPlayer.ActorNumber) continue;
                if (!_acks.ContainsKey(p.ActorNumber))
                {
                    Banner($"玩家 {p.NickName} 未响应模组握手，可能没装或没加载");
                    PeakModePlugin.Log?.LogWarning($"[net] 未收到 {p.ActorNumber}/{p.NickName} 的握手回应");
                }
            }

            foreach (var kv in _acks)
            {
                // A version mismatch is only logged; play goes on.
                if (kv.Value != BuildVersion.Value)
                    PeakModePlugin.Log?.LogWarning($"[net] 玩家 {kv.Key} 版本 {kv.Value} 与本地 {BuildVersion.Value} 不一致");
            }
        }
    }

    /// <summary>
    /// Sent to All, master included; the master ignores it because the HelloReq case answers only
    /// on non-master peers.
    /// </summary>
    void BroadcastHelloReq()
    {
        var w = new BinaryWriter(new MemoryStream());
        w.Write((byte)Msg.HelloReq);
        Send(w, RpcTarget.All);
    }

    /// <summary>
    /// The version goes out as a length-prefixed BinaryWriter string, which the HelloAck case reads
    /// with ReadString and stores in _acks under the sender's actor number.
    /// </summary>
    void SendHelloAck()
    {
        var w = new BinaryWriter(new MemoryStream());
        w.Write((byte)Msg.HelloAck);
        w.Write(BuildVersion.Value);
        Send(w, RpcTarget.MasterClient);
    }

    /// <summary>
    /// Flush comes first so that ToArray holds every written byte. _seq is post-incremented, so
    /// each packet gets a new number even when the send fails. A false result from ModeNet.Send
    /// drops the packet without queuing it, and the only trace is the warning.
    /// </summary>
    void Send(BinaryWriter writer, RpcTarget target)
    {
        writer.Flush();
        var ms = (MemoryStream)writer.BaseStream;
        if (!ModeNet.Send(
                Protocol.Frame(PacketKind.Command, _seq++, ms.ToArray()),
                target))
            PeakModePlugin.Log?.LogWarning("[net] 发送失败：本地角色尚未生成");
    }

    void RejectNet(Msg msg, int senderActor)
    {
        // The sender goes in the bits above the low 8 and the message code in the low 8, so each
        // sender and message pair has its own 5-second warning throttle. For example, actor 3 with
        // code 6 gives (3 << 8) | 6 = 774.
        int key = (senderActor << 8) | (byte)msg;
        float now = Time.time;
        if (_netRejectLog.TryGetValue(key, out float until) && now < until) return;
        _netRejectLog[key] = now + 5f;
        PeakModePlugin.Log?.LogWarning(
            $"[net] 丢弃来源非法的包：msg={msg} sender={senderActor} " +
            $"来源要求={NetPolicy.SourceOf(msg)}");
    }

    // 来源校验集中在 NetPolicy.Accepts；不通过一律丢弃 + 限频告警。
    bool AcceptAuthor(Msg msg, int senderActor, bool senderIsHost, int claimedAuthor)
    {
        // claimedAuthor is the actor the packet says it acts for; messages that name no such actor
        // pass 0. The current HunterActor is handed over so the policy can judge hunter-only or
        // survivor-only sources.
        if (NetPolicy.Accepts(msg, senderIsHost, senderActor, State.HunterActor, claimedAuthor)) return true;
        RejectNet(msg, senderActor);
        return false;
    }

    /// <summary>
    /// Frame kind and sequence are discarded. Every read and handler runs inside the try, so a
    /// short or malformed body is logged and ignored instead of escaping to the caller. Each case
    /// reads its fields before calling AcceptAuthor, because the claimed actor is one of those
    /// fields.
    /// </summary>
    internal void OnPacket(Photon.Realtime.Player sender, byte[] payload)
    {
        if (!Protocol.TryUnframe(payload, out _, out _, out var body)) return;
        if (body == null || body.Length == 0) return;
        // 信任边界：来源未知（sender == null）一律丢弃。
        if (sender == null)
        {
            PeakModePlugin.Log?.LogWarning("[net] 丢弃来源未知的包（sender == null）");
            return;
        }
        int senderActor = sender.ActorNumber;
        // Host status comes from the room's MasterClientId, not from a local flag. Outside a room
        // no sender counts as host, so every HostOnly message is rejected.
        bool senderIsHost = PhotonNetwork.CurrentRoom != null
                            && senderActor == PhotonNetwork.CurrentRoom.MasterClientId;
        try
        {
            using var r = new BinaryReader(new MemoryStream(body));
            // A code that matches no case falls through the switch with no effect.
            var msg = (Msg)r.ReadByte();
            // 仅房主权威的消息：来源不是房主一律丢弃。
            if (NetPolicy.SourceOf(msg) == MsgSource.HostOnly && !senderIsHost)
            {
                RejectNet(msg, senderActor);
                return;
            }
            switch (msg)
            {
                case Msg.Vote:
                    {
                        int voter = r.ReadInt32();
                        int target = r.ReadInt32();
                        if (!AcceptAuthor(Msg.Vote, senderActor, senderIsHost, voter)) break;
                        // Only the master writes the ballot into State, but every peer records it
                        // in _shownVotes.
                        if (PhotonNetwork.IsMasterClient) State.CastVote(voter, target);
                        _shownVotes[voter] = target;
                        break;
                    }
                case Msg.Phase:
                    {
                        var p = (Phase)r.ReadByte();
                        double end = r.ReadDouble();
                        // A peer whose roster is still empty builds it on the first phase that is
                        // neither Lobby nor Ended, so ApplyPhase has players to work on.
                        // BuildRoster also wipes State first.
                        if (State.Players.Count == 0 && p != Phase.Lobby && p != Phase.Ended) BuildRoster();
                        State.ApplyPhase(p, end);
                        break;
                    }
                case Msg.Hunter:
                    {
                        // 尚未收到 Mode/Phase（BuildRoster 未跑）时先建名册。
                        if (State.Players.Count == 0) BuildRoster();
                        int actor = r.ReadInt32();
                        State.ApplyHunter(actor);
                        break;
                    }
                case Msg.Mode:
                    {
                        bool on = r.ReadBoolean();
                        // Turning the mode on or off here also enables or disables State on this
                        // peer.
                        ModeEnabled = on;
                        if (on) State.Enable(); else State.Disable();
                        break;
                    }
                case Msg.Outcome:
                    {
                        var o = (Outcome)r.ReadByte();
                        State.ApplyOutcome(o);
                        Banner(o == Outcome.HunterWin ? "猎人获胜" : "求生者获胜");
                        break;
                    }
                case Msg.DaggerHit:
                    {
                        int target = r.ReadInt32();
                        int extraInjury = r.ReadInt32();
                        int extraPetrify = r.ReadInt32();
                        // DaggerHit names no author actor, so 0 is passed and acceptance rests on
                        // the sender alone.
                        if (!AcceptAuthor(Msg.DaggerHit, senderActor, senderIsHost, 0)) break;
                        ApplyDaggerHit(target, extraInjury, extraPetrify);
                        break;
                    }
                case Msg.SurvivorSummit:
                    {
                        int srcActor = r.ReadInt32();
                        if (!AcceptAuthor(Msg.SurvivorSummit, senderActor, senderIsHost, srcActor)) break;
                        // Only the master acts, and only in Active outside SoloTest; other peers
                        // read the packet and do nothing. The outcome is broadcast and the return
                        // is scheduled only after IsAtPeak passes on the master.
                        if (!State.SoloTest
                            && PhotonNetwork.IsMasterClient && State.Phase == Phase.Active)
                        {
                            // 房主本地复核该 actor 是否真在山顶，不只信客户端的登顶声明。
                            if (!IsAtPeak(srcActor))
                            {
                                PeakModePlugin.Log?.LogWarning(
                                    $"[net] 拒绝登顶声明：actor={srcActor} 房主本地判定不在顶峰");
                                break;
                            }
                            State.SurvivorSummited(srcActor);
                            BroadcastOutcome(); ScheduleReturnToAirport(); Banner("求生者获胜");
                        }
                        break;
                    }
                case Msg.HelloReq:
                    // Only non-master peers reply, and the reply goes to the master alone.
                    if (!PhotonNetwork.IsMasterClient) SendHelloAck();
                    break;
                case Msg.HelloAck:
                    // Acks are kept only on the master, keyed by the sender's actor number rather
                    // than by anything inside the packet.
                    if (PhotonNetwork.IsMasterClient && sender != null)
                        _acks[sender.ActorNumber] = r.ReadString();
                    break;
                case Msg.TeleportWarn:
                    {
                        int target = r.ReadInt32();
                        if (!AcceptAuthor(Msg.TeleportWarn, senderActor, senderIsHost, 0)) break;
                        // Sent to every peer, but only the targeted survivor sees the warning.
                        if (target == LocalActor) Banner("猎人传送到你附近！");
                        break;
                    }
                case Msg.Passive:
                    {
                        int actor = r.ReadInt32(); var passive = (SurvivorPassive)r.ReadByte();
                        if (!AcceptAuthor(Msg.Passive, senderActor, senderIsHost, actor)) break;
                        // 线上字节必须是定义值。
                        if (!Enum.IsDefined(typeof(SurvivorPassive), passive)) break;
                        // Each actor gets a set on first use, so a resent passive adds nothing
                        // new.
                        if (!_remotePassives.TryGetValue(actor, out var list)) { list = new HashSet<SurvivorPassive>(); _remotePassives[actor] = list; }
                        list.Add(passive);
                        break;
                    }
                case Msg.HunterPassive:
                    {
                        int actor = r.ReadInt32(); var passive = (HunterPassive)r.ReadByte();
                        if (!AcceptAuthor(Msg.HunterPassive, senderActor, senderIsHost, actor)) break;
                        // 线上字节必须是定义值。
                        if (!Enum.IsDefined(typeof(HunterPassive), passive)) break;
                        if (!_remoteHunterPassives.TryGetValue(actor, out var list)) { list = new HashSet<HunterPassive>(); _remoteHunterPassives[actor] = list; }
                        list.Add(passive);
                        // The Cripple banner appears only on a survivor's peer, never the
                        // hunter's. _announcedHunterPassives keeps it to one banner per actor and
                        // passive, because HashSet.Add returns false when the pair is already
                        // there.
                        if (passive == HunterPassive.Cripple
                            && LocalActor != State.HunterActor && Character.localCharacter != null
                            && ModeUtil.IsSurvivor(Character.localCharacter))
                        {
                            if (!_announcedHunterPassives.TryGetValue(actor, out var announced))
                            {
                                announced = new HashSet<HunterPassive>();
                                _announcedHunterPassives[actor] = announced;
                            }
                            if (announced.Add(passive))
                                Banner("猎人获得「致残」：全员绷带使用速度与回复量减半");
                        }
                        break;
                    }
                case Msg.SurvivorItemState:
                    {
                        int actor = r.ReadInt32(); int level = r.ReadInt32(); bool chargeMode = r.ReadBoolean();
                        if (!AcceptAuthor(Msg.SurvivorItemState, senderActor, senderIsHost, actor)) break;
                        // The level is held to 0..16, so 20 becomes 16 and -3 becomes 0. The same
                        // 16 is the level cap used in the invisibility limit below.
                        _remoteItemLevels[actor] = Mathf.Clamp(level, 0, 16);
                        _remoteItemChargeModes[actor] = chargeMode;
                        break;
                    }
                case Msg.CampfireXp:
                    {
                        int amount = r.ReadInt32();
                        AddXp(amount);
                        break;
                    }
                case Msg.UnityBuff:
                    {
                        int from     = r.ReadInt32();
                        int receiver = r.ReadInt32();
                        if (!AcceptAuthor(Msg.UnityBuff, senderActor, senderIsHost, from)) break;
                        // 不得给猎人或空目标生效。
                        if (receiver == 0 || receiver == from || receiver == State.HunterActor) break;
                        // Both the giver and the receiver get the buff on every peer that accepts
                        // the packet.
                        ApplyUnityBuff(from);
                        ApplyUnityBuff(receiver);
                        break;
                    }
                case Msg.FleeTrigger:
                    {
                        int actor = r.ReadInt32(); float px = r.ReadSingle(); float py = r.ReadSingle(); float pz = r.ReadSingle();
                        if (!AcceptAuthor(Msg.FleeTrigger, senderActor, senderIsHost, actor)) break;
                        var c = FindCharacter(actor);
                        // Only a character that is dead on this peer is revived. If this peer
                        // knows the actor's passives, the set must hold Flee; an actor with no
                        // entry in _remotePassives is let through.
                        if (c == null || c.data == null || !c.data.dead) break;
                        if (_remotePassives.ContainsKey(actor) && !SurvivorHasPassive(actor, SurvivorPassive.Flee)) break;
                        // The steps run in a fixed order: revive without status, move to the sent
                        // position, apply the flee status, then mark the actor alive in State.
                        ReviveWithoutStatus(c);
                        WarpTo(c, new Vector3(px, py, pz));
                        ApplyFleeStatus(c);
                        State.Revive(actor);
                        // MarkDeaths skips this actor for 1.5 seconds, in case the character's
                        // dead flag has not cleared yet.
                        _reviveGraceUntil[actor] = Time.time + 1.5f;
                        break;
                    }
                case Msg.ItemChosen:
                    {
                        int actor = r.ReadInt32();
                        var kind = (SurvivorItemKind)r.ReadByte();
                        // 来源必须等于包内 actor（伪造他人 actor 的选择被拒）。
                        if (!AcceptAuthor(Msg.ItemChosen, senderActor, senderIsHost, actor)) break;
                        if (PhotonNetwork.IsMasterClient) HostRegisterChoice(actor, kind);
                        break;
                    }
                case Msg.ItemRequest:
                    {
                        int actor = r.ReadInt32();
                        var kind = (SurvivorItemKind)r.ReadByte();
                        r.ReadBoolean();
                        if (!AcceptAuthor(Msg.ItemRequest, senderActor, senderIsHost, actor)) break;
                        if (PhotonNetwork.IsMasterClient)
                            GrantRoleItem(actor, actor == State.HunterActor, kind);
                        break;
                    }
                case Msg.FreezeStart:
                    {
                        float dur = r.ReadSingle();
                        _freezeStarted = true;
                        // The duration is used only for the banner, and "0" rounds it to whole
                        // seconds, so 12.6 shows as 13.
                        Banner($"求生者已选定道具，猎人禁锢至先手结束（剩余 {dur:0} 秒）");
                        break;
                    }
                case Msg.CampfirePunish:
                    {
                        float px = r.ReadSingle(), py = r.ReadSingle(), pz = r.ReadSingle();
                        float dur = r.ReadSingle();
                        var pos = new Vector3(px, py, pz);
                        ApplyCampfirePunish(pos, dur);
                        if (LocalActor != State.HunterActor)
                        {
                            // A survivor's client keeps the end of the hunter's freeze, for HairTrigger.
                            _campfireFreezeUntil = Time.time + dur;
                            Banner($"篝火：猎人被传送到篝火并禁锢 {dur:0} 秒");
                        }
                        break;
                    }
                case Msg.Invis:
                    {
                        int actor = r.ReadInt32();
                        float dur = r.ReadSingle();
                        if (!AcceptAuthor(Msg.Invis, senderActor, senderIsHost, actor)) break;
                        // The cap is twice the longest duration at level 16. For example, values
                        // of 10 and 0.5 would give (10 + 0.5 * 16) * 2 = 36 seconds.
                        float maxInvisSeconds = (ModeRules.InvisMaxSeconds + ModeRules.InvisDurationPerLevel * 16f) * 2f;
                        dur = Mathf.Clamp(dur, 0f, maxInvisSeconds);
                        // A zero duration, which includes any negative value clamped to 0, ends
                        // invisibility at once. A positive one restarts the timer from now.
                        if (dur <= 0f)
                        {
                            _invisUntil[actor] = 0f;
                            _invisStart[actor] = 0f;
                            ApplyInvisVisual(actor, false);
                        }
                        else
                        {
                            _invisStart[actor] = Time.time;
                            _invisUntil[actor] = Time.time + dur;
                            ApplyInvisVisual(actor, true);
                        }
                        break;
                    }
            }
        }
        catch (Exception e)
        {
            PeakModePlugin.Log?.LogWarning("[net] 处理包失败（已忽略）：" + e.Message);
        }
    }

    void BroadcastPhase()
    {
        var w = new BinaryWriter(new MemoryStream());
        w.Write((byte)Msg.Phase);
        w.Write((byte)State.Phase);
        // Read back with ReadDouble in the Phase case, so PhaseEndsAt has to stay a double for the
        // Write overload to match.
        w.Write(State.PhaseEndsAt);
        Send(w, RpcTarget.All);
    }

    void BroadcastHunter()
    {
        var w = new BinaryWriter(new MemoryStream());
        w.Write((byte)Msg.Hunter); w.Write(State.HunterActor); Send(w, RpcTarget.All);
    }

    void BroadcastMode()
    {
        var w = new BinaryWriter(new MemoryStream());
        w.Write((byte)Msg.Mode); w.Write(ModeEnabled); Send(w, RpcTarget.All);
    }

    void BroadcastOutcome()
    {
        var w = new BinaryWriter(new MemoryStream());
        w.Write((byte)Msg.Outcome); w.Write((byte)State.Outcome);
        Send(w, RpcTarget.All);
    }

    void SendFreezeStart(float duration)
    {
        var w = new BinaryWriter(new MemoryStream());
        w.Write((byte)Msg.FreezeStart); w.Write(duration); Send(w, RpcTarget.All);
    }

    void SendPassive(SurvivorPassive passive)
    {
        var w = new BinaryWriter(new MemoryStream());
        w.Write((byte)Msg.Passive); w.Write(LocalActor); w.Write((byte)passive); Send(w, RpcTarget.All);
    }

    void SendHunterPassive(HunterPassive passive)
    {
        var w = new BinaryWriter(new MemoryStream());
        w.Write((byte)Msg.HunterPassive); w.Write(LocalActor); w.Write((byte)passive);
        // Sent to Others, so the hunter's own peer never puts it in _remoteHunterPassives.
        // SendPassive goes to All and so reaches its sender too.
        Send(w, RpcTarget.Others);
    }

    bool AllVoted()
    {
        var v = State.Vote;
        // A null vote or an empty roster never counts as all voted. Otherwise ballots must reach
        // the roster size: 4 players need 4 ballots.
        return v != null && State.Players.Count > 0 && v.Ballots.Count >= State.Players.Count;
    }

    /// <summary>
    /// Does nothing in SoloTest. Deaths are marked first so that Evaluate sees the current state.
    /// Any outcome other than None is broadcast, shown and followed by the scheduled return.
    /// </summary>
    void CheckWin()
    {
        if (State.SoloTest) return;
        MarkDeaths();
        if (State.Evaluate() != Outcome.None)
        {
            BroadcastOutcome();
            Banner(State.Outcome == Outcome.HunterWin ? "猎人获胜" : "求生者获胜");
            ScheduleReturnToAirport();
        }
    }

    void ScheduleReturnToAirport()
    {
        if (!PhotonNetwork.IsMasterClient || State.SoloTest) return;
        // Once a return time is set, later calls keep it instead of pushing it back. ResetForRun
        // clears it.
        if (_returnToAirportAt > 0f) return;
        _returnToAirportAt = Time.time + 5f;
        Banner("5 秒后返回机场大厅");
        PeakModePlugin.Log?.LogInfo("[mode] 已结算，5 秒后强制返回机场");
    }

    /// <summary>
    /// Master only. _returnToAirportRequested keeps the load from being started again on every
    /// later call. GameOverHandler is searched for among inactive objects too, and EndScreen is the
    /// second choice. When neither exists, the flag is cleared so the next call tries again.
    /// </summary>
    void UpdateForcedReturn()
    {
        if (!PhotonNetwork.IsMasterClient || _returnToAirportAt <= 0f) return;
        if (_returnToAirportRequested || Time.time < _returnToAirportAt) return;
        _returnToAirportRequested = true;
        var gameOver = FindFirstObjectByType<GameOverHandler>(FindObjectsInactive.Include);
        if (gameOver != null)
        {
            gameOver.LoadAirportMaster();
            PeakModePlugin.Log?.LogInfo("[mode] 调用 GameOverHandler.LoadAirportMaster 返回机场");
            return;
        }
        if (EndScreen.instance != null)
        {
            EndScreen.instance.ReturnToAirport();
            PeakModePlugin.Log?.LogInfo("[mode] GameOverHandler 不存在，改用 EndScreen.ReturnToAirport");
            return;
        }
        // 两者都不在：下一帧重试
        _returnToAirportRequested = false;
    }

    void MarkDeaths()
    {
        var all = Character.AllCharacters;
        if (all is null) return;
        for (int i = 0; i < all.Count; i++)
        {
            var ch = all[i];
            if (ch == null || ch.data == null) continue;
            // A character with no PhotonView gets actor 0 and is skipped, as is any owner that is
            // not in the roster.
            int actor = ch.photonView != null ? ch.photonView.OwnerActorNr : 0;
            if (actor == 0 || !State.Players.TryGetValue(actor, out var p) || !ch.data.dead) continue;
            // 刚复活的宽限期内不判死
            if (_reviveGraceUntil.TryGetValue(actor, out float grace) && Time.time < grace) continue;
            // A survivor is marked dead and the hunter is marked hunter-dead, but every dead
            // roster actor, whatever its role, has its backpack forgotten.
            if (p.IsSurvivor) State.SetDead(actor);
            else if (actor == State.HunterActor) State.SetHunterDead(actor);
            RoleItems.ForgetBackpack(actor);
        }
    }

    /// <summary>
    /// Runs at most once a second. Departed actors are collected into a list first because
    /// State.Players cannot change while its Keys are being enumerated. Late joiners are added only
    /// outside Lobby and Ended. Only the master in HeadStart or Active reacts to a change: the
    /// hunter leaving can end the round, and otherwise a win is checked in Active.
    /// </summary>
    void SyncRoster()
    {
        if (!PhotonNetwork.InRoom) return;
        if (Time.time < _nextRosterSync) return;
        _nextRosterSync = Time.time + 1f;
        var players = PhotonNetwork.PlayerList;
        bool changed = false;

        // 1) 离开者：名册里有但房间里已没有 → 移除
        List<int> gone = null;
        foreach (var a in State.Players.Keys)
        {
            bool found = false; for (int i = 0; i < players.Length; i++) if (players[i].ActorNumber == a) { found = true; break; }
            if (!found) { gone ??= new List<int>(); gone.Add(a); }
        }
        bool hunterGone = false;
        if (gone is not null)
        {
            changed = true;
            foreach (var actor in gone)
            {
                // Read before RemovePlayer so it reflects the role the player held when leaving,
                // whatever removal does to HunterActor.
                bool wasHunter = actor == State.HunterActor;
                State.RemovePlayer(actor);
                hunterGone |= wasHunter;
                _shownVotes.Remove(actor);
                _actorChoices.Remove(actor);
                _chosenActors.Remove(actor);
                _remoteItemLevels.Remove(actor);
                _remoteItemChargeModes.Remove(actor);
                _remotePassives.Remove(actor);
                _remoteHunterPassives.Remove(actor);

                PeakModePlugin.Log?.LogInfo($"[net] 玩家离开房间：actor={actor} hunter={wasHunter}");
            }
        }
        // 2) 中途加入者：房间里有但名册里没有 → 补进名册
        if (State.Phase != Phase.Lobby && State.Phase != Phase.Ended)
        {
            for (int i = 0; i < players.Length; i++)
            {
                int actor = players[i].ActorNumber;
                if (State.Players.ContainsKey(actor)) continue;
                State.AddPlayer(actor, players[i].NickName);
                changed = true;
                PeakModePlugin.Log?.LogInfo($"[net] 玩家中途加入名册：actor={actor} name={players[i].NickName}");
            }
        }
        if (!changed) return;
        if (!PhotonNetwork.IsMasterClient) return;
        if (State.Phase != Phase.Active && State.Phase != Phase.HeadStart) return;
        if (hunterGone && State.HunterLeft())
        {
            BroadcastOutcome(); Banner("猎人已离开，本局求生者获胜"); ScheduleReturnToAirport(); return;
        }
        if (State.Phase == Phase.Active) CheckWin();
    }

    /// <summary>
    /// Applies the summit on whichever peer calls it, and only the master broadcasts and schedules
    /// the return. Unlike the SurvivorSummit packet, this path does no IsAtPeak check.
    /// </summary>
    public void NotifySurvivorSummit(int actor)
    {
        if (State.SoloTest) return;
        if (State.Phase != Phase.Active) return;
        State.SurvivorSummited(actor);
        if (PhotonNetwork.IsMasterClient)
        {
            BroadcastOutcome(); ScheduleReturnToAirport();
        }
        Banner("求生者获胜");
    }

    /// <summary>
    /// The local survivor polls once a second. While it stays at the peak and the phase stays
    /// Active, the claim is sent again every second, and the master checks the position itself.
    /// </summary>
    void SummitCheck()
    {
        if (!ModeUtil.Active || State.Phase != Phase.Active) return;
        if (Time.time < _nextSummitCheck) return;
        _nextSummitCheck = Time.time + 1.0f;
        var ch = Character.localCharacter;
        if (ch == null || !ModeUtil.IsSurvivor(ch)) return;
        var mp = Singleton<MountainProgressHandler>.Instance;
        if (mp == null || !mp.IsAtPeak(ch.Center)) return;
        var w = new BinaryWriter(new MemoryStream());
        w.Write((byte)Msg.SurvivorSummit); w.Write(LocalActor);
        Send(w, RpcTarget.MasterClient);
        PeakModePlugin.Log?.LogInfo("[mode] local survivor reached the peak");
    }

    /// <summary>
    /// Ignored outside Voting or when there is no local actor (0). The local display updates at
    /// once. The master writes State directly, while other peers send the vote to the master.
    /// </summary>
    internal void CastVote(int targetActor)
    {
        if (State.Phase != Phase.Voting) return;
        int self = LocalActor;
        if (self == 0) return;
        _shownVotes[self] = targetActor;   // 本地立即显示
        if (PhotonNetwork.IsMasterClient)
        {
            State.CastVote(self, targetActor);
        }
        else
        {
            var w = new BinaryWriter(new MemoryStream());
            w.Write((byte)Msg.Vote); w.Write(self); w.Write(targetActor);
            Send(w, RpcTarget.MasterClient);
        }
    }

    // === attach / env ===

    void AttachNet()
    {
        var all = Character.AllCharacters;
        if (all is null) return;
        for (int i = 0; i < all.Count; i++)
        {
            var ch = all[i];
            if (ch == null) continue;
            // A character that already has a ModeNet is left alone, so repeated calls add no
            // duplicates.
            if (ch.GetComponent<ModeNet>() == null) ch.gameObject.AddComponent<ModeNet>();
        }
    }

    bool InRun()
    {
        var scene = SceneManager.GetActiveScene();
        if (!scene.isLoaded) return false;
        // The Airport scene or a scene still loading never counts as a run, even if RunManager
        // exists.
        if (scene.name == "Airport") return false;
        return RunManager.Instance != null;
    }

    void BuildRoster()
    {
        // 先清掉遗留状态（新一局重开），再按当前房间成员建名册。
        State.Disable();
        // The Disable then Enable pair wipes State. ApplyRulesToState runs on that fresh state
        // before every current room member, including the local player, is added.
        State.Enable();
        ApplyRulesToState();
        foreach (var p in PhotonNetwork.PlayerList) State.AddPlayer(p.ActorNumber, p.NickName);
    }

    /// <summary>
    /// Clears every per-run field and timer. _invisHidden is copied before the loop because
    /// ApplyInvisVisual may change that set while it is being iterated.
    /// </summary>
    void ResetForRun()
    {
        State.Disable();   // 清掉所有状态
        State.Enable();
        _runEnteredAt = -1f;
        _shownVotes.Clear();
        _speedMods.Clear();
        _invincibleNearFire = false; _nextCampfireDiagAt = 0f;
        _baseMovementModifier.Clear();
        _nextDrinkAt.Clear(); _nextClawAt.Clear(); _nextTeleportAt.Clear(); _nextInvisAt.Clear(); _nextAgilityAt.Clear(); _climbDiscountUntil.Clear(); _drinkUseUntil.Clear(); _drinkClimbUntil = 0f;
        _jumpBaseImpulse.Clear(); _jumpBaseGravity.Clear();
        _flinchUntil = 0f; _flinchCooldownUntil = 0f; _hairTriggerUntil = 0f; _wasHunterFrozenForSurvivors = false;
        _rotMarked.Clear();
        _hookedDrinkItems.Clear(); _alivePrev.Clear(); _reviveGraceUntil.Clear(); _lastDaggerHitAt.Clear(); _precisionMarkUntil.Clear();
        // After a reset the survivor choice starts at Blowgun and item charges at 1.
        _fleeUsed = false; _choiceMade = false; _survivorChoice = SurvivorItemKind.Blowgun;
        _itemLevel = 0; _itemChargeMode = false; _itemImproved = false; _rolledItemImprove = false;
        RoleItems.ResetBackpackTracking(); _itemCharges = 1; _nextChargeAt = 0f; _nextItemStateSync = 0f; _remoteItemLevels.Clear(); _remoteItemChargeModes.Clear();
        _nextDartAt.Clear(); _nextDaggerAt.Clear();
        // 隐身展示复位：对所有隐身中的角色恢复可见（拷贝后遍历）
        foreach (int actor in new List<int>(_invisHidden)) ApplyInvisVisual(actor, false);
        _invisHidden.Clear(); _invisStart.Clear(); _invisUntil.Clear();
        _xp = 0; _level = 1; _pendingUpgrades = 0; _upgradeOptionsRolled = false;
        _returnToAirportAt = 0f;
        _returnToAirportRequested = false;
        _pendingDaggerHunter = null; _pendingDaggerAt = 0f;
        _wolfStacks = 0; _wolfLastGain = 0f; _nextWolfTick = 0f; _wrathUntil = 0f; _wasHunterFrozen = false; _eagleEyeUntil = 0f; _nextEagleEyeAt = 0f;
        _unityUntil.Clear(); _nextUnityAt = 0f;
        _choosingUpgrade = false;
        _upgradeSpeedBonus = 0f; _upgradeClimbReduction = 0f; _upgradeClimbSpeedBonus = 0f; _upgradeStaminaRegenBonus = 0f;
        _skillChosen = false; _hunterSkillLevel = 0; _hunterSkillAdvanced = false; _invisEndedAt = 0f; _agilityRangeUntil = 0f;
        _choosingSkill = false;
        _choosingItem = false; _choiceStartedAt = 0f; _nextItemEnsureAt = 0f; _nextXpTick = 0f;
        // The first hunter stamina tick comes one full HunterStaminaTickSeconds after the reset,
        // not at once.
        _nextHunterStaminaAt = Time.time + ModeRules.HunterStaminaTickSeconds; _freezeStarted = false; _campfireFreezeUntil = 0f;
        _chosenActors.Clear(); _actorChoices.Clear();

        _passives.Clear(); _remotePassives.Clear(); _hunterPassives.Clear(); _remoteHunterPassives.Clear();
        _announcedHunterPassives.Clear();
        _hasRolledPassive = false; _hasRolledHunterPassive = false;
        _bloodthirstUntil = 0f;
        _chaseUntil = 0f; _nextChaseAt = 0f; _chaseNear = false;
        _brutalityUntil = 0f; _nextBrutalityAt = 0f;
        _nextHunterPassiveTick = 0f; _nextHunterPassiveSync = 0f;
        _treasureUntil = 0f;
        _stressUntil = 0f; _nextStressAt = 0f; _nextRegenAt = 0f; _nextElixirAt = 0f; _lastInjury = 0f;
        _baseClimbMod.Clear(); _baseMaxStamina.Clear(); _baseMinStamina.Clear();

        _proximityActive = false; _proximity.Stop();
    }
}
