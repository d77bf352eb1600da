/*
 * Tests the engine-free core rules: packet framing and its rejection of damaged frames, weighted
 * random picks, passive growth weight tables, the rule for which sender may send each message,
 * vote tallying, and a ModeState match from lobby through voting, head start and active play to an
 * outcome. The ModeState tests drive one state object through calls in the order a match makes
 * them (Enable, AddPlayer, BeginVoting, CastVote, FinishVoting, BeginActive, then deaths and
 * Evaluate), because each step checks the phase the previous one left. Test parallelization is off
 * for the whole assembly because tests change static state such as ModeRules.HunterDeathEndsMatch
 * and restore it afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PeakMode.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PeakMode.Tests
{
    /// <summary>
    /// Round-trip and corruption cases for Protocol, plus the weight tables the growth code draws
    /// from.
    /// </summary>
    public class ProtocolTests
    {
        [Fact]
        public void FrameRoundTripsAndRejectsBrokenFrames()
        {
            // Four bytes of payload, sent with kind Command and sequence 7; unframing must give
            // back the same kind, sequence and bytes.
            byte[] payload = { 4, 1, 2, 3 };
            byte[] framed = Protocol.Frame(PacketKind.Command, 7, payload);
            Assert.True(Protocol.TryUnframe(framed, out var kind, out var seq, out var back));
            Assert.Equal(PacketKind.Command, kind);
            Assert.Equal(7, seq);
            Assert.Equal(payload, back);

            // Each broken case edits a fresh clone, so every check starts from one valid frame
            // with exactly one fault.
            byte[] Broken(Action<byte[]> edit) { var c = (byte[])framed.Clone(); edit(c); return c; }
            Assert.False(Protocol.TryUnframe(Broken(b => b[0] = 0x51), out _, out _, out _));            // magic
            Assert.False(Protocol.TryUnframe(Broken(b => b[1] = 2), out _, out _, out _));               // version
            // Flipping one bit of the byte at HeaderBytes - 4 must fail the check even though the
            // length and header stay intact.
            Assert.False(Protocol.TryUnframe(Broken(b => b[Protocol.HeaderBytes - 4] ^= 1), out _, out _, out _)); // checksum
            // The frame length must match exactly: one byte short and one byte extra are both
            // refused.
            Assert.False(Protocol.TryUnframe(framed.Take(framed.Length - 1).ToArray(), out _, out _, out _)); // truncated
            Assert.False(Protocol.TryUnframe(framed.Concat(new byte[] { 0 }).ToArray(), out _, out _, out _)); // trailing
            // A null frame gives false instead of throwing.
            Assert.False(Protocol.TryUnframe(null, out _, out _, out _));

            // The size limit is enforced when framing, so a payload one byte over MaxPayloadBytes
            // never reaches the wire.
            Assert.Throws<ArgumentOutOfRangeException>(() => Protocol.Frame(PacketKind.Command, 1, new byte[Protocol.MaxPayloadBytes + 1]));
            // SelfTest's detail string becomes the assertion message if it fails.
            Assert.True(Protocol.SelfTest(out var detail), detail);
        }

        [Fact]
        public void WeightedRandomNeverPicksZeroOrNegativeWeights()
        {
            // Only "live" has a positive weight, so every one of 200 seeded draws must return it
            // and never the zero or negative entry.
            var entries = new List<WeightedEntry<string>>
            {
                new WeightedEntry<string>("zero", 0f), new WeightedEntry<string>("live", 1f), new WeightedEntry<string>("neg", -5f),
            };
            var rng = new Random(1);
            for (int i = 0; i < 200; i++)
            {
                Assert.True(WeightedRandom.TryPick(entries, rng, out var v));
                Assert.Equal("live", v);
            }
            // With no positive weight anywhere, TryPick reports failure rather than picking
            // something.
            Assert.False(WeightedRandom.TryPick(new[] { new WeightedEntry<int>(1, 0f) }, rng, out _));
        }

        [Fact]
        public void GrowthWeightsHoldEveryPassive()
        {
            // Every enum value needs a positive weight; the failing value's name is the assertion
            // message, so a newly added passive without an entry fails here.
            foreach (SurvivorPassive p in Enum.GetValues(typeof(SurvivorPassive)))
                Assert.True(GrowthWeights.SurvivorPassive[p] > 0, p.ToString());
            foreach (HunterPassive p in Enum.GetValues(typeof(HunterPassive)))
                Assert.True(GrowthWeights.HunterPassive[p] > 0, p.ToString());
        }
    }

    /// <summary>
    /// The calls read as Accepts(message, sender is host, sender actor, hunter actor, actor named
    /// in the body).
    /// </summary>
    public class NetPolicyTests
    {
        [Fact]
        public void AcceptsEachSourceOnlyFromItsSender()
        {
            // host-only
            Assert.True(NetPolicy.Accepts(Msg.Phase, true, 1, 0, 0));
            Assert.False(NetPolicy.Accepts(Msg.Phase, false, 2, 0, 0));
            // hunter-only
            Assert.True(NetPolicy.Accepts(Msg.DaggerHit, false, 2, 2, 0));
            Assert.False(NetPolicy.Accepts(Msg.DaggerHit, false, 3, 2, 0));
            // With hunter actor 0 no sender counts as the hunter, so the hunter-only DaggerHit is
            // refused.
            Assert.False(NetPolicy.Accepts(Msg.DaggerHit, false, 3, 0, 0));
            // The sender is the hunter, but the body names actor 3, so Invis is refused.
            Assert.False(NetPolicy.Accepts(Msg.Invis, false, 2, 2, 3));
            // self-only
            Assert.True(NetPolicy.Accepts(Msg.Vote, false, 3, 2, 3));
            // A vote is accepted only when the voter it names is the sender: 3 naming 3 passes and
            // 3 naming 4 fails.
            Assert.False(NetPolicy.Accepts(Msg.Vote, false, 3, 2, 4));
            // anyone
            Assert.True(NetPolicy.Accepts(Msg.HelloAck, false, 5, 0, 0));
        }
    }

    /// <summary>
    /// Drives ModeState and VoteSession directly, with times passed in as plain numbers.
    /// </summary>
    public class ModeStateTests
    {
        /// <summary>
        /// Enable comes before AddPlayer, and actors are numbered 1..players with names "P1", "P2"
        /// and so on.
        /// </summary>
        static ModeState Lobby(int players)
        {
            var s = new ModeState();
            s.Enable();
            for (int i = 1; i <= players; i++) s.AddPlayer(i, "P" + i);
            return s;
        }

        [Fact]
        public void VoteTallyCountsOnlyCandidatesAndDrawsTies()
        {
            var v = new VoteSession();
            // Cast takes voter then candidate. Voter 4's ballot names 99, which is not among the
            // candidates.
            v.Cast(1, 2); v.Cast(2, 2); v.Cast(3, 1); v.Cast(4, 99);
            // Over candidates 1, 2 and 3 the counts are 2:2, 1:1, 3:0. Actor 2 wins outright, 3 is
            // listed with 0 and 99 is left out.
            var r = v.Tally(new[] { 1, 2, 3 }, new Random(0));
            Assert.Equal(2, r.Winner);
            Assert.False(r.Tie);
            Assert.Equal(0, r.Tally[3]);
            Assert.False(r.Tally.ContainsKey(99));

            var t = new VoteSession();
            // One vote each for 1 and 2 is a tie, and the drawn winner must come from those two,
            // never from 3 with no votes.
            t.Cast(1, 2); t.Cast(2, 1);
            var tie = t.Tally(new[] { 1, 2, 3 }, new Random(0));
            Assert.True(tie.Tie);
            Assert.Contains(tie.Winner, new[] { 1, 2 });
        }

        [Fact]
        public void OneMatchFromVoteToOutcome()
        {
            var solo = Lobby(1);
            // One player cannot start a vote.
            Assert.False(solo.BeginVoting(0));

            var s = Lobby(3);
            Assert.True(s.BeginVoting(0));
            // Actor 9 is not in the lobby, so the ballot is refused.
            Assert.False(s.CastVote(1, 9));
            Assert.True(s.CastVote(1, 2));
            Assert.True(s.CastVote(3, 2));
            // The second argument is the current time: with 20 the head start ends at 20 +
            // HeadStartSeconds, as the next checks show at one second before and exactly at that
            // time.
            var r = s.FinishVoting(new Random(0), 20);
            Assert.Equal(2, r.Winner);
            Assert.Equal(2, s.HunterActor);
            Assert.Equal(Phase.HeadStart, s.Phase);
            Assert.False(s.ReadyToActivate(20 + s.HeadStartSeconds - 1));
            // A summit during the head start decides nothing.
            s.SurvivorSummited(1);
            Assert.Equal(Outcome.None, s.Outcome);
            Assert.True(s.ReadyToActivate(20 + s.HeadStartSeconds));
            s.BeginActive();
            Assert.Equal(Phase.Active, s.Phase);

            s.SetDead(1);
            // One of two survivors is dead, so there is no outcome yet.
            Assert.Equal(Outcome.None, s.Evaluate());
            // The dead survivor comes back alive with one curse stack, while survivor 3, who never
            // died, has none.
            s.ReviveAllSurvivorsAtCampfire();
            Assert.True(s.Players[1].Alive);
            Assert.Equal(1, s.Players[1].CurseStacks);
            Assert.Equal(0, s.Players[3].CurseStacks);
            s.SetDead(1); s.SetDead(3);
            // With both survivors dead the hunter wins and the phase becomes Ended.
            Assert.Equal(Outcome.HunterWin, s.Evaluate());
            Assert.Equal(Phase.Ended, s.Phase);
        }

        [Fact]
        public void VoteWithoutBallotsOrTiedDrawsAPlayer()
        {
            var s = Lobby(3);
            s.BeginVoting(0);
            // With no ballots, every player is tied at zero, so the hunter is drawn from all three
            // and marked IsHunter.
            var r = s.FinishVoting(new Random(3), 1);
            Assert.True(r.Tie);
            Assert.Contains(r.Winner, new[] { 1, 2, 3 });
            Assert.True(s.Players[r.Winner].IsHunter);

            var t = Lobby(3);
            t.BeginVoting(0);
            // With 1 voting for 2 and 2 voting for 3, the tie is between 2 and 3 only; actor 1 got
            // no vote and cannot be drawn.
            t.CastVote(1, 2); t.CastVote(2, 3);
            var tr = t.FinishVoting(new Random(3), 1);
            Assert.True(tr.Tie);
            Assert.Contains(tr.Winner, new[] { 2, 3 });
        }

        [Fact]
        public void SurvivorsWinOnHunterDeathSummitOrLeave()
        {
            // Actor 2 becomes hunter on one vote at time 0, and BeginActive is called directly
            // without waiting out the head start.
            ModeState Active()
            {
                var s = Lobby(3);
                s.BeginVoting(0); s.CastVote(1, 2);
                s.FinishVoting(new Random(0), 0);
                s.BeginActive();
                return s;
            }
            var dead = Active();
            // SetHunterDead for a survivor is ignored, so only the second call ends the match.
            dead.SetHunterDead(1);          // not the hunter: ignored
            dead.SetHunterDead(2);
            Assert.Equal(Outcome.SurvivorWin, dead.Evaluate());

            // The flag is static, so it is restored in finally to keep later tests on the default.
            bool old = ModeRules.HunterDeathEndsMatch;
            try
            {
                ModeRules.HunterDeathEndsMatch = false;
                var off = Active();
                off.SetHunterDead(2);
                Assert.Equal(Outcome.None, off.Evaluate());
            }
            finally { ModeRules.HunterDeathEndsMatch = old; }

            var summit = Active();
            summit.SurvivorSummited(2);     // the hunter can't summit for the survivors
            Assert.Equal(Outcome.None, summit.Outcome);
            // A survivor's summit wins the match for the survivors.
            summit.SurvivorSummited(3);
            Assert.Equal(Outcome.SurvivorWin, summit.Outcome);

            var left = Active();
            // HunterLeft returns true and ends the match for the survivors when there is a hunter,
            // and false in a lobby with none.
            Assert.True(left.HunterLeft());
            Assert.Equal(Outcome.SurvivorWin, left.Outcome);
            Assert.False(Lobby(2).HunterLeft());
        }

        [Fact]
        public void SoloNeverDecidesAnOutcome()
        {
            var s = Lobby(1);
            // In a solo test as hunter, the only actor becomes hunter and a head start begins.
            Assert.True(s.BeginSolo(SoloRole.Hunter, 0));
            Assert.Equal(1, s.HunterActor);
            Assert.Equal(Phase.HeadStart, s.Phase);
            // Started at time 0, the head start lasts at least one second longer than the hunter's
            // skill choice window.
            Assert.True(s.PhaseEndsAt >= ModeRules.HunterSkillChoiceSeconds + 1);
            s.BeginActive();
            s.SetHunterDead(1);
            Assert.Equal(Outcome.None, s.Evaluate());

            var surv = Lobby(1);
            surv.BeginSolo(SoloRole.Survivor, 0);
            // A solo survivor run leaves HunterActor at -1, not 0.
            Assert.Equal(-1, surv.HunterActor);
            Assert.True(surv.Players[1].IsSurvivor);
        }
    }
}
