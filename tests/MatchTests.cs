/*
 * Plays whole matches across host and clients through the static Harness helpers. It covers the
 * airport toggle and the repeated Mode broadcast, the client handshake and voting through the
 * host, clients following the host's phases and outcome, dropping packets from the wrong sender,
 * version and missing-handshake warnings, random hunter draws, solo runs that never end, input
 * freezing, roster changes, the return to the airport and a clean next run. Host tests call Start
 * with defaults, client tests use masterActor 2 or AsClient, and packets are injected with Deliver
 * from a chosen sender actor. Recorded RPCs are cleared before sections that count sent packets,
 * so earlier traffic does not leak into the counts.
 */
using System.IO;
using System.Linq;
using PeakMode.Core;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static PeakMode.Tests.Harness;

namespace PeakMode.Tests
{
    /// <summary>Issue 6: a whole match, beyond the host's F7/vote/head-start path that StartTests runs.</summary>
    public class MatchTests
    {
        // The host's airport panel toggle (DrawAirportPanel) is a GUILayout.Toggle, clicked by its text.
        [Fact]
        public void InTheAirportTheHostTogglesWithF7OrThePanelAndResendsModeEvery3Seconds()
        {
            // In the airport the host panel is drawn, and F7 turns the mode on.
            Start(scene: "Airport");
            Run(0.5f);
            Assert.Contains("房主设置，对全房间生效", StandInHost.GuiText);
            Assert.Contains(" 启用猎人模式", StandInHost.GuiText);
            Key(KeyCode.F7);
            Assert.True(C.ModeEnabled);
            Assert.True(Logged("已开启猎人模式"));
            // After clearing, 3.1 s yields exactly one Mode resend, carrying true to All, with the
            // phase still Lobby.
            PhotonNetwork.SentRpcs.Clear();
            Run(3.1f);
            var resent = Sent().Where(s => s.Msg == Msg.Mode).ToList();
            Assert.Single(resent);
            Assert.True(resent[0].Body.ReadBoolean());
            Assert.Equal(RpcTarget.All, resent[0].Target);
            Assert.Equal(Phase.Lobby, C.State.Phase);

            PhotonNetwork.SentRpcs.Clear();
            // Clicking the toggle by its label turns the mode off and broadcasts false.
            StandInHost.Click("启用猎人模式");
            Frame();
            Assert.False(C.ModeEnabled);
            Assert.True(Logged("已关闭猎人模式"));
            Assert.False(Sent().Single(s => s.Msg == Msg.Mode).Body.ReadBoolean());
        }

        [Fact]
        public void AClientAnswersHelloAppliesModeAndVotesThroughTheHost()
        {
            // Actor 2 is host, so the local actor 1 is a client.
            Start(masterActor: 2);
            Run(0.2f);
            // The host's hello is answered to MasterClient, with the version string first.
            Deliver(2, Msg.HelloReq);
            var ack = Sent().Single(s => s.Msg == Msg.HelloAck);
            Assert.Equal(RpcTarget.MasterClient, ack.Target);
            Assert.Equal("0.13.4", ack.Body.ReadString());

            Deliver(2, Msg.Mode, w => w.Write(true));
            Assert.True(C.ModeEnabled);
            // A Phase packet is a phase byte followed by its end time as a double.
            Deliver(2, Msg.Phase, w => { w.Write((byte)Phase.Voting); w.Write((double)Time.time + 20); });
            Assert.Equal(Phase.Voting, C.State.Phase);
            // Alpha3 votes for actor 3, and the ballot (voter 1, candidate 3) goes to MasterClient
            // for the host to count.
            Key(KeyCode.Alpha3);
            var vote = Sent().Single(s => s.Msg == Msg.Vote);
            Assert.Equal(RpcTarget.MasterClient, vote.Target);
            Assert.Equal((1, 3), (vote.Body.ReadInt32(), vote.Body.ReadInt32()));
        }

        [Fact]
        public void AClientFollowsTheHostsPhaseHunterFreezeAndOutcome()
        {
            AsClient(hunter: 3, Phase.HeadStart, 2);
            Assert.Equal(Phase.HeadStart, C.State.Phase);
            Assert.Equal(3, C.State.HunterActor);
            Assert.True(C.State.Players[3].IsHunter && C.State.Players[1].IsSurvivor);
            // FreezeStart carries the seconds left in the head start, shown in the log.
            Deliver(2, Msg.FreezeStart, w => w.Write(2f));
            Assert.True(Logged("求生者已选定道具，猎人禁锢至先手结束（剩余 2 秒）"));

            // The head start ends on the shared clock on every client; only the host sends Phase.
            PhotonNetwork.SentRpcs.Clear();
            // Clearing first means any Phase sent in the next 2.2 s would come from this client.
            Run(2.2f);
            Assert.Equal(Phase.Active, C.State.Phase);
            Assert.True(Logged("猎人解除禁锢，猎杀开始"));
            Assert.False(WasSent(Msg.Phase));

            // The host's Outcome ends the match here, and 6 s later the Level_0 scene is active.
            Deliver(2, Msg.Outcome, w => w.Write((byte)Outcome.HunterWin));
            Assert.Equal(Phase.Ended, C.State.Phase);
            Assert.Equal(Outcome.HunterWin, C.State.Outcome);
            Assert.True(Logged("[mode] 猎人获胜"));
            Run(6f);
            Assert.Equal("Level_0", SceneManager.GetActiveScene().name);
        }

        [Fact]
        public void MessagesFromTheWrongSenderAreDroppedWithANetWarning()
        {
            // A client in an Active match where actor 3 is hunter.
            AsClient(hunter: 3, Phase.Active, 0);

            // Host-only from a non-host.
            Deliver(3, Msg.Outcome, w => w.Write((byte)Outcome.HunterWin));
            Assert.Equal(Phase.Active, C.State.Phase);
            Assert.True(Logged("[net] 丢弃来源非法的包：msg=Outcome sender=3 来源要求=HostOnly"));
            // Hunter-only from the host, who is not the hunter; then from the hunter.
            Deliver(2, Msg.TeleportWarn, w => w.Write(1));
            Assert.True(Logged("[net] 丢弃来源非法的包：msg=TeleportWarn sender=2 来源要求=HunterOnly"));
            Assert.False(Logged("猎人传送到你附近"));
            Deliver(3, Msg.TeleportWarn, w => w.Write(1));
            Assert.True(Logged("猎人传送到你附近"));
            // Self-only naming another author.
            Deliver(3, Msg.Passive, w => { w.Write(2); w.Write((byte)SurvivorPassive.Regen); });
            Assert.True(Logged("[net] 丢弃来源非法的包：msg=Passive sender=3 来源要求=SelfOnly"));
            Assert.False(C.SurvivorHasPassive(2, SurvivorPassive.Regen));
        }

        [Fact]
        public void TheHostWarnsAboutMissingAndOtherVersionsAndDrawsATie()
        {
            Start();
            Run(0.2f);
            // F7 and 3.2 s open the vote. Actor 2 answers the handshake with another version, and
            // actor 3 never does.
            Key(KeyCode.F7);
            Run(3.2f);
            Assert.Equal(Phase.Voting, C.State.Phase);
            Deliver(2, Msg.HelloAck, w => w.Write("0.9.0"));
            // With 1→2, 2→3 and 3→1, each player has one vote, so the hunter is drawn from all
            // three.
            Key(KeyCode.Keypad2);
            Deliver(2, Msg.Vote, w => { w.Write(2); w.Write(3); });
            Deliver(3, Msg.Vote, w => { w.Write(3); w.Write(1); });
            Run(0.1f);
            Assert.Equal(Phase.HeadStart, C.State.Phase);
            Assert.True(Logged("平票，随机选出猎人：Player" + C.State.HunterActor));
            Assert.True(WasSent(Msg.Hunter));

            // After 6 s the unanswered handshake from 3 and the version mismatch from 2 are
            // logged, and 2 is not listed as missing.
            Run(6f);
            Assert.True(Logged("[net] 未收到 3/Player3 的握手回应"));
            Assert.True(Logged("玩家 Player3 未响应模组握手"));
            Assert.True(Logged("[net] 玩家 2 版本 0.9.0 与本地 0.13.4 不一致"));
            Assert.False(Logged("未收到 2/Player2"));
        }

        [Fact]
        public void WithNoVotesTheHostPicksARandomHunterAtTheTimeOut()
        {
            Start(players: 2);
            Run(0.2f);
            Key(KeyCode.F7);
            // 3.2 s to open the vote plus the full VoteSeconds with no ballots.
            Run(3.2f + ModeRules.VoteSeconds);
            Assert.Equal(Phase.HeadStart, C.State.Phase);
            Assert.Contains(C.State.HunterActor, new[] { 1, 2 });
            Assert.True(Logged("平票，随机选出猎人："));
        }

        [Fact]
        public void SoloTestNeverDecidesAnOutcome()
        {
            // With one player the mode runs as a solo test.
            Start(players: 1);
            Run(0.5f);
            Key(KeyCode.F7);
            Run(3.5f);
            Assert.True(C.State.SoloTest);
            Run(3.5f);
            Assert.Equal(Phase.Active, C.State.Phase);
            // Neither death nor standing at the summit height (y 1000, as the summit test uses)
            // ends a solo run, and no Outcome is sent.
            Ch(1).RPCA_Die();
            Ch(1).transform.position = new Vector3(0f, 1000f, 0f);
            Run(2f);
            Assert.Equal(Phase.Active, C.State.Phase);
            Assert.Equal(Outcome.None, C.State.Outcome);
            Assert.False(WasSent(Msg.Outcome));
        }

        [Fact]
        public void TheFrozenHunterSamplesNoInputUntilTheHostSendsActive()
        {
            // During the head start the local hunter is frozen, so Sample clears every movement
            // and button input.
            Start();
            ToHeadStart(1);
            var input = Ch(1).input;
            SetInput(input);
            input.Sample();
            Assert.Equal(Vector2.zero, input.movementInput);
            Assert.False(input.jumpIsPressed || input.jumpWasPressed || input.sprintIsPressed
                         || input.usePrimaryIsPressed || input.usePrimaryWasPressed);

            PhotonNetwork.SentRpcs.Clear();
            // After the head start the host sends Active, and the same inputs then pass through.
            Run((float)(C.State.PhaseEndsAt - Time.time) + 0.2f);
            Assert.Equal(Phase.Active, C.State.Phase);
            Assert.Contains(Sent(), s => s.Msg == Msg.Phase && s.Body.ReadByte() == (byte)Phase.Active);
            SetInput(input);
            input.Sample();
            Assert.True(input.jumpIsPressed && input.movementInput == Vector2.one);
        }

        static void SetInput(CharacterInput i)
        {
            i.movementInput = Vector2.one;
            i.jumpIsPressed = i.jumpWasPressed = i.sprintIsPressed = i.usePrimaryIsPressed = i.usePrimaryWasPressed = true;
        }

        [Fact]
        public void TheRosterFollowsTheRoomAndTheHuntersLeavingEndsTheMatch()
        {
            Start();
            ToActive(2);
            // Actor 3 leaves and actor 4 joins mid-match; 1.1 s later the roster matches the room
            // and the match goes on.
            PhotonNetwork.Leave(3);
            PhotonNetwork.AddPlayer(4, "Late");
            Run(1.1f);
            Assert.Equal(new[] { 1, 2, 4 }, C.State.Players.Keys.OrderBy(a => a));
            Assert.True(Logged("[net] 玩家离开房间：actor=3 hunter=False"));
            Assert.True(Logged("[net] 玩家中途加入名册：actor=4 name=Late"));
            Assert.Equal(Phase.Active, C.State.Phase);

            // The hunter leaving gives the survivors the win, and the host broadcasts it.
            PhotonNetwork.Leave(2);
            Run(1.1f);
            Assert.Equal(Outcome.SurvivorWin, C.State.Outcome);
            Assert.True(Logged("猎人已离开，本局求生者获胜"));
            Assert.Contains(Sent(), s => s.Msg == Msg.Outcome && s.Body.ReadByte() == (byte)Outcome.SurvivorWin);
        }

        [Fact]
        public void AllSurvivorsDeadTheHunterWinsThenAirportAndTheNextRunStartsClean()
        {
            Start();
            ToActive(2);
            // With both survivors dead, the hunter wins, and the outcome goes to All.
            Ch(1).RPCA_Die();
            Ch(3).RPCA_Die();
            Run(0.1f);
            Assert.Equal(Outcome.HunterWin, C.State.Outcome);
            Assert.True(Logged("[mode] 猎人获胜"));
            var outcome = Sent().Single(s => s.Msg == Msg.Outcome);
            Assert.Equal((byte)Outcome.HunterWin, outcome.Body.ReadByte());
            Assert.Equal(RpcTarget.All, outcome.Target);

            // The scene is Level_0 4.7 s after the outcome and Airport 0.4 s later.
            Run(4.7f);
            Assert.Equal("Level_0", SceneManager.GetActiveScene().name);
            Run(0.4f);
            Assert.Equal("Airport", SceneManager.GetActiveScene().name);
            Assert.True(Logged("调用 GameOverHandler.LoadAirportMaster 返回机场"));

            // The next run: the last one is cleared and the vote opens 3 s after entering.
            SceneManager.LoadScene("Level_1");
            Run(2.5f);
            Assert.True(Logged("[mode] 新一局：已清空上一局冷却与状态"));
            Assert.Equal(Phase.Lobby, C.State.Phase);
            Run(0.8f);
            Assert.Equal(Phase.Voting, C.State.Phase);
            Assert.Equal((Outcome.None, 0), (C.State.Outcome, C.State.HunterActor));
            Assert.All(C.State.Players.Values, p => Assert.True(p.Alive));
        }

        [Fact]
        public void TheHunterDeadSurvivorsWinAndTheReturnFallsBackToTheEndScreen()
        {
            Start();
            ToActive(2);
            // Without a GameOverHandler, the return to the airport falls back to the EndScreen.
            Object.Destroy(Object.FindFirstObjectByType<GameOverHandler>().gameObject);
            new GameObject("EndScreen").AddComponent<EndScreen>();
            Ch(2).RPCA_Die();
            Run(0.1f);
            Assert.Equal(Outcome.SurvivorWin, C.State.Outcome);
            Assert.True(Logged("[mode] 求生者获胜"));
            Assert.True(WasSent(Msg.Outcome));
            Run(5.1f);
            Assert.Equal("Airport", SceneManager.GetActiveScene().name);
            Assert.True(Logged("改用 EndScreen.ReturnToAirport"));
        }

        [Fact]
        public void TheHostRefusesASummitClaimFromBelowAndAcceptsOneAtThePeak()
        {
            Start();
            ToActive(2);
            // The host checks the claimed survivor's position itself and refuses a claim from
            // below the peak.
            Deliver(3, Msg.SurvivorSummit, w => w.Write(3));
            Assert.True(Logged("[net] 拒绝登顶声明：actor=3"));
            Assert.Equal(Phase.Active, C.State.Phase);

            // The local survivor's SummitCheck sends the claim to the host, who checks the peak itself.
            Ch(1).transform.position = new Vector3(0f, 1000f, 0f);
            Run(1.1f);
            Assert.Contains(Sent(), s => s.Msg == Msg.SurvivorSummit && s.Target == RpcTarget.MasterClient);
            Assert.Equal(Outcome.SurvivorWin, C.State.Outcome);
            Assert.True(WasSent(Msg.Outcome));
        }
    }
}
