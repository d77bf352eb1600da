/*
 * Keeps the mode's match state apart from the engine: a table of players keyed by actor number
 * with role, life and curse count, a phase and outcome machine, and a ballot box for choosing the
 * hunter. A match moves from Lobby to Voting to HeadStart to Active to Ended. BeginVoting opens a
 * VoteSession, CastVote fills it, FinishVoting tallies it and hands out roles, and once
 * ReadyToActivate reports the head-start timer done, BeginActive starts play. During play the
 * death, revive and summit methods change players and Evaluate turns their state into an outcome,
 * while the Apply methods copy phase, hunter and outcome received from elsewhere without running
 * timers.
 */
using System.Collections.Generic;

namespace PeakMode.Core
{
    /// <summary>一名玩家的全部模式数据。角色密封在这里，不再靠名字比对。整个模块只认这一张表。</summary>
    public sealed class ModePlayer
    {
        /// <summary>
        /// The actor number is the key in ModeState.Players and is what JoinOrder, HunterActor and
        /// the ballots store; a tally uses 0 to mean no winner.
        /// </summary>
        public int Actor;
        public string Name;
        /// <summary>
        /// Every player starts as Survivor; FinishVoting, BeginSolo and ApplyHunter rewrite every
        /// role together, so at most one player matches HunterActor.
        /// </summary>
        public Role Role = Role.Survivor;

        public bool Alive = true;
        /// <summary>
        /// Raised only by ReviveAllSurvivorsAtCampfire, one stack per campfire revival; no method
        /// here decrements it.
        /// </summary>
        public int CurseStacks;
        public int VoteTarget;

        public bool IsSurvivor => Role == Role.Survivor;
        public bool IsHunter => Role == Role.Hunter;

        public override string ToString() => $"{Name}#{Actor} {Role} alive={Alive} curse={CurseStacks}";
    }

    /// <summary>一次投票的统计。票数、平票都在这里判完，和 Unity 没有任何关系。</summary>
    public sealed class VoteResult
    {
        /// <summary>
        /// Stays 0 when no candidate got a single vote; FinishVoting then draws a random actor from
        /// JoinOrder in its place.
        /// </summary>
        public int Winner;
        public bool Tie;
        /// <summary>
        /// Holds every candidate sharing the top count, so it has one entry even when there is no
        /// tie.
        /// </summary>
        public readonly List<int> Tied = new List<int>();
        /// <summary>
        /// Starts with every candidate at zero, so candidates nobody voted for still appear.
        /// </summary>
        public readonly Dictionary<int, int> Tally = new Dictionary<int, int>();
    }

    /// <summary>一轮投票。截止时间由状态机决定，这里只管记票。</summary>
    public sealed class VoteSession
    {
        /// <summary>
        /// Voter to target; each voter has one ballot, and voting again replaces the earlier
        /// choice.
        /// </summary>
        public readonly Dictionary<int, int> Ballots = new Dictionary<int, int>();
        public double OpenedAt;
        public double ClosesAt;

        /// <summary>
        /// The session counts as closed from the instant now reaches ClosesAt.
        /// </summary>
        public bool IsOpen(double now) => now < ClosesAt;

        public void Cast(int voter, int target) => Ballots[voter] = target;

        /// <summary>
        /// Counts only ballots whose target is a candidate. Example: A and C vote B and B votes A,
        /// giving B 2 and A 1, so Winner is B with Tie false; if A votes B and B votes A, both have
        /// 1, Tied holds both and rng picks one.
        /// </summary>
        public VoteResult Tally(IEnumerable<int> candidates, System.Random rng)
        {
            var r = new VoteResult();
            foreach (var c in candidates) r.Tally[c] = 0;
            foreach (var kv in Ballots)
                if (r.Tally.ContainsKey(kv.Value)) r.Tally[kv.Value]++;

            int best = -1;
            foreach (var kv in r.Tally) if (kv.Value > best) best = kv.Value;
            // No ballot hit a candidate, or there were no candidates: Winner stays 0 with Tie set
            // and Tied left empty.
            if (best <= 0) { r.Winner = 0; r.Tie = true; return r; }

            foreach (var kv in r.Tally) if (kv.Value == best) r.Tied.Add(kv.Key);
            r.Tie = r.Tied.Count > 1;
            // rng.Next(count) returns an index from 0 to count minus one, so each tied candidate
            // is equally likely.
            r.Winner = r.Tie ? r.Tied[rng.Next(r.Tied.Count)] : r.Tied[0];
            return r;
        }
    }

    /// <summary>状态机。零 Unity。Update 里每帧调一次下面的"触发"方法就是全部驱动。</summary>
    public sealed class ModeState
    {
        public readonly Dictionary<int, ModePlayer> Players = new Dictionary<int, ModePlayer>();
        /// <summary>
        /// JoinOrder keeps arrival order: JoinOrder[0] is the player BeginSolo treats as self, and
        /// the list serves as both the vote candidates and the pool for random hunter draws.
        /// AddPlayer and RemovePlayer update it together with Players.
        /// </summary>
        public readonly List<int> JoinOrder = new List<int>();

        public Phase Phase { get; private set; } = Phase.Disabled;
        public Outcome Outcome { get; private set; } = Outcome.None;
        public int HunterActor { get; private set; }
        public VoteSession Vote { get; private set; }
        public double PhaseEndsAt { get; private set; }
        /// <summary>
        /// Set by BeginSolo and cleared only by Disable; while set, Evaluate never declares a
        /// result.
        /// </summary>
        public bool SoloTest { get; private set; }

        /// <summary>
        /// BeginVoting and FinishVoting read these two instance values to set PhaseEndsAt.
        /// </summary>
        public double VoteSeconds = 20;
        public double HeadStartSeconds = 45;

        public void Enable()
        {
            // Only leaves Disabled; calling it in any other phase changes nothing.
            if (Phase == Phase.Disabled) Phase = Phase.Lobby;
        }

        public void Disable()
        {
            // Drops players, join order, hunter and result, so the next Enable opens an empty
            // lobby.
            Phase = Phase.Disabled;
            Outcome = Outcome.None;
            HunterActor = 0;
            SoloTest = false;
            Players.Clear();
            JoinOrder.Clear();
        }

        /// <summary>单人测试：跳过投票，直接进入抢跑；不做胜负结算。</summary>
        public bool BeginSolo(SoloRole role, double now)
        {
            if (Players.Count == 0) return false;
            SoloTest = true;
            // Relies on JoinOrder holding the same members as Players, which AddPlayer and
            // RemovePlayer keep true.
            int self = JoinOrder[0];
            // -1 matches no actor, so choosing Survivor leaves every player a survivor with no
            // hunter.
            HunterActor = role == SoloRole.Hunter ? self : -1;
            foreach (var p in Players.Values) p.Role = p.Actor == HunterActor ? Role.Hunter : Role.Survivor;
            Phase = Phase.HeadStart;
            double wait = 3;
            // With the default HunterSkillChoiceSeconds of 20, the hunter case waits max(3, 21) =
            // 21 seconds; the survivor case waits 3.
            if (role == SoloRole.Hunter) wait = System.Math.Max(wait, ModeRules.HunterSkillChoiceSeconds + 1);
            PhaseEndsAt = now + wait;
            return true;
        }

        /// <summary>进房就是大厅。</summary>
        public ModePlayer AddPlayer(int actor, string name)
        {
            // A repeated join returns the existing record unchanged, keeping its name, role and
            // place in JoinOrder.
            if (Players.TryGetValue(actor, out var p)) return p;
            // A null name becomes "Player" plus the actor number, for example "Player7".
            p = new ModePlayer { Actor = actor, Name = name ?? ("Player" + actor), Role = Role.Survivor };
            Players[actor] = p;
            JoinOrder.Add(actor);
            return p;
        }

        public void RemovePlayer(int actor)
        {
            Players.Remove(actor);
            JoinOrder.Remove(actor);
        }

        public bool CanStartVote(double now) => Phase == Phase.Lobby || Phase == Phase.Voting;

        public bool BeginVoting(double now)
        {
            if (Phase != Phase.Lobby && Phase != Phase.Voting) return false;
            // A vote needs at least two players; calling this again during Voting starts a fresh
            // session and drops every ballot cast so far.
            if (Players.Count < 2) return false;
            Phase = Phase.Voting;
            Vote = new VoteSession { OpenedAt = now, ClosesAt = now + VoteSeconds };
            PhaseEndsAt = Vote.ClosesAt;
            return true;
        }

        public bool CastVote(int voter, int target)
        {
            if (Phase != Phase.Voting || Vote == null) return false;
            // Voter and target must both be in the table; voting for oneself is not rejected.
            if (!Players.ContainsKey(voter) || !Players.ContainsKey(target)) return false;
            Vote.Cast(voter, target);
            return true;
        }

        /// <summary>票决出猎人。一票没投、只有一个人，就抽；不让一局卡死在统计里。</summary>
        public VoteResult FinishVoting(System.Random rng, double now)
        {
            if (Phase != Phase.Voting) return null;
            if (JoinOrder.Count == 0) return null;

            VoteResult r;
            // Vote is null when the phase reached Voting through ApplyPhase instead of
            // BeginVoting; the hunter is then drawn from JoinOrder at random.
            if (Vote == null)
            {
                r = new VoteResult { Tie = true };
                r.Winner = JoinOrder[rng.Next(JoinOrder.Count)];
            }
            else
            {
                // JoinOrder is the candidate list, so ballots naming actors who have left are not
                // counted.
                r = Vote.Tally(JoinOrder, rng);
                if (r.Winner == 0)
                {
                    r.Winner = JoinOrder[rng.Next(JoinOrder.Count)];
                    r.Tie = true;
                }
            }

            HunterActor = r.Winner;
            // Roles are reassigned for everyone, so a previous hunter becomes a survivor; Alive
            // and CurseStacks are left as they were.
            foreach (var p in Players.Values) p.Role = p.Actor == HunterActor ? Role.Hunter : Role.Survivor;
            Phase = Phase.HeadStart;
            // With the default 45 seconds, ReadyToActivate turns true 45 seconds after this call.
            PhaseEndsAt = now + HeadStartSeconds;
            return r;
        }

        /// <summary>抢跑秒表走完，可以结算和道具了。</summary>
        public bool ReadyToActivate(double now) => Phase == Phase.HeadStart && now >= PhaseEndsAt;

        /// <summary>宿主广播过来的：替身不跑秒表，照着宿主的生活。</summary>
        public void ApplyPhase(Phase phase, double endsAt)
        {
            // Takes the phase and deadline as given, with no transition check, and leaves Outcome
            // alone.
            Phase = phase;
            PhaseEndsAt = endsAt;
        }

        public void ApplyHunter(int actor)
        {
            HunterActor = actor;
            foreach (var p in Players.Values) p.Role = p.Actor == actor ? Role.Hunter : Role.Survivor;
        }

        public void BeginActive()
        {
            if (Phase != Phase.HeadStart) return;
            Phase = Phase.Active;
            // Active has no deadline, so PhaseEndsAt is zeroed; ReadyToActivate stays false
            // because the phase is no longer HeadStart.
            PhaseEndsAt = 0;
        }

        // ---------------------------------------------------------------
        // 结果全部由这里算出来。调用方广播的是结果，不是命令，所以两端不会分叉。
        // ---------------------------------------------------------------

        public void SetDead(int actor)
        {
            if (!Players.TryGetValue(actor, out var p)) return;
            // Marks any role dead without deciding the match; a caller needs Evaluate afterwards
            // to learn whether this ended it.
            p.Alive = false;
        }

        /// <summary>猎人倒了。结果由这里算，宿主广播。</summary>
        public void SetHunterDead(int actor)
        {
            // Ignored unless the actor is currently the hunter.
            if (!Players.TryGetValue(actor, out var p) || !p.IsHunter) return;
            p.Alive = false;
        }

        /// <summary>复活：只对幸存者有意义。</summary>
        public void Revive(int actor)
        {
            // Ignored for the hunter and for unknown actors.
            if (!Players.TryGetValue(actor, out var p) || !p.IsSurvivor) return;
            p.Alive = true;
        }

        /// <summary>只在抢跑和对局阶段算数：猎人离开即幸存者胜。</summary>
        public bool HunterLeft()
        {
            // Returns true only for the call that ends the match, so the result is reported once;
            // in Lobby or Voting, or after an outcome, it does nothing.
            if (Outcome != Outcome.None) return false;
            if (Phase != Phase.Active && Phase != Phase.HeadStart) return false;
            Outcome = Outcome.SurvivorWin;
            Phase = Phase.Ended;
            return true;
        }

        /// <summary>篝火：所有倒地的幸存者复活，各叠一层诅咒。</summary>
        public void ReviveAllSurvivorsAtCampfire()
        {
            foreach (var p in Players.Values)
            {
                // Skips survivors already standing and every hunter.
                if (!p.IsSurvivor || p.Alive) continue;
                p.Alive = true;
                p.CurseStacks++;
            }
        }

        public void SurvivorSummited(int actor)
        {
            // Counts only in Active; a summit during HeadStart is ignored.
            if (Outcome != Outcome.None || Phase != Phase.Active) return;
            if (!Players.TryGetValue(actor, out var p) || !p.IsSurvivor) return;
            Outcome = Outcome.SurvivorWin;
            Phase = Phase.Ended;
        }

        public void ApplyOutcome(Outcome o)
        {
            Outcome = o;
            // Setting None keeps the current phase.
            if (o != Outcome.None) Phase = Phase.Ended;
        }

        /// <summary>猎人赢：幸存者全灭。幸存者赢：猎人全灭（可由规则关闭）。单人测试不结算。</summary>
        public Outcome Evaluate()
        {
            // Once an outcome exists it is returned unchanged.
            if (Outcome != Outcome.None) return Outcome;
            if (SoloTest) return Outcome.None;

            bool survivorAlive = false, huntersExist = false, huntersAlive = false;
            foreach (var p in Players.Values)
            {
                if (p.IsHunter) { huntersExist = true; if (p.Alive) huntersAlive = true; }
                if (p.IsSurvivor && p.Alive) survivorAlive = true;
            }

            // The survivor wipe is checked first, so if the hunter and all survivors are down
            // together the result is HunterWin. With the hunter down and one survivor up, the
            // result is SurvivorWin when HunterDeathEndsMatch is true and None when it is false.
            // With no hunter assigned, neither branch can fire.
            if (huntersExist && !survivorAlive)
            {
                Outcome = Outcome.HunterWin;
                Phase = Phase.Ended;
            }
            else if (ModeRules.HunterDeathEndsMatch && huntersExist && !huntersAlive)
            {
                Outcome = Outcome.SurvivorWin;
                Phase = Phase.Ended;
            }

            return Outcome;
        }
    }
}
