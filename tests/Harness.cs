using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using PeakMode.Core;
using PeakMode.Example;
using PeakMode.Runtime;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace PeakMode.Tests
{
    /// <summary>
    /// Starts the plug-in in the stand-in world as the example does, and plays the other players' and the
    /// game's part: keys through the stand-in Input, packets delivered to ModeNet.PeakModeRpc as Photon does.
    /// </summary>
    public static class Harness
    {
        public static readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "peakmode-tests-" + Environment.ProcessId);

        /// <summary>A fresh world and plug-in; the config file starts from its defaults unless keep is set.</summary>
        public static PeakModePlugin Start(int players = 3, int masterActor = 1, bool keepConfig = false, string scene = "Level_0")
        {
            if (!keepConfig && Directory.Exists(ConfigDir)) Directory.Delete(ConfigDir, true);
            RestoreRules();
            // The game applies the patches once per process: take the last start's off before Awake applies them again.
            new HarmonyLib.Harmony(PeakModePlugin.Guid).UnpatchAll(PeakModePlugin.Guid);
            // Caches the plug-in keeps in statics between runs of the game.
            RoleItems.Reset();
            typeof(ModeUtil).GetField("_fires", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            StandInHost.ThrowExceptions = true;
            var plugin = StandInWorld.Start(players, ConfigDir, scene, masterActor);
            StandInHost.ThrowExceptions = true;
            return plugin;
        }

        // ModeConfig.Bind takes the rules' current values as defaults, so each start begins from the built-in ones.
        static Dictionary<FieldInfo, object> _rules;
        static void RestoreRules()
        {
            var fields = typeof(ModeRules).GetFields(BindingFlags.Public | BindingFlags.Static)
                .Concat(typeof(GrowthWeights).GetFields(BindingFlags.Public | BindingFlags.Static)).Where(f => !f.IsLiteral);
            if (_rules == null) _rules = fields.ToDictionary(f => f, f => Copy(f.GetValue(null)));
            foreach (var kv in _rules)
            {
                if (kv.Value is Array a) Array.Copy(a, (Array)kv.Key.GetValue(null), a.Length);
                else if (kv.Key.IsInitOnly) { var d = (System.Collections.IDictionary)kv.Key.GetValue(null); d.Clear(); foreach (System.Collections.DictionaryEntry e in (System.Collections.IDictionary)kv.Value) d[e.Key] = e.Value; }
                else kv.Key.SetValue(null, Copy(kv.Value));
            }
        }
        static object Copy(object v) => v is System.Collections.IDictionary d ? new System.Collections.Hashtable(d) : v is Array a ? a.Clone() : v;

        /// <summary>One player, Rules.SoloTestRole = Hunter in the config file, F7: the solo head start has begun.</summary>
        public static void StartSoloHunter()
        {
            Start(players: 1);
            File.WriteAllText(Path.Combine(ConfigDir, PeakModePlugin.Guid + ".cfg"), "[Rules]\nSoloTestRole = Hunter\n");
            Start(players: 1, keepConfig: true);
            Run(0.5f);
            Key(KeyCode.F7);
            Run(3.5f);
        }

        /// <summary>The local player (actor 1) as a client of host 2, with the mode, the phase (ending endsIn seconds on) and the hunter the host sends.</summary>
        public static void AsClient(int hunter, Phase phase, double endsIn, bool keepConfig = false)
        {
            Start(masterActor: 2, keepConfig: keepConfig);
            Run(0.2f);
            Deliver(2, Msg.Mode, w => w.Write(true));
            Deliver(2, Msg.Phase, w => { w.Write((byte)phase); w.Write((double)Time.time + endsIn); });
            Deliver(2, Msg.Hunter, w => w.Write(hunter));
        }

        /// <summary>A private field of the controller, for what nothing public shows.</summary>
        public static T Field<T>(string name) =>
            (T)typeof(ModeController).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(C);

        /// <summary>XP earned so far: the levels passed plus the XP into the current one.</summary>
        public static int TotalXp() => ModeRules.XpPerLevel.Take(Field<int>("_level") - 1).Sum() + Field<int>("_xp");

        public static ModeController C => ModeController.Instance;
        public static Character Ch(int actor) => Character.AllCharacters.First(c => c.photonView.OwnerActorNr == actor);
        public static Photon.Realtime.Player Net(int actor) => PhotonNetwork.PlayerList.First(p => p.ActorNumber == actor);

        public static void Run(float seconds) => StandInWorld.RunSeconds(seconds);
        public static void Frame() => StandInHost.Step(StandInWorld.FrameSeconds);
        public static void Key(KeyCode key) { StandInHost.Press(key); Frame(); }

        public static bool Logged(string text) => ManualLogSource.History.Any(l => l.Contains(text));

        /// <summary>The mode's packets sent through PhotonView.RPC, as (kind, body after the kind byte, target).</summary>
        public static List<(Msg Msg, BinaryReader Body, RpcTarget Target)> Sent()
        {
            var list = new List<(Msg, BinaryReader, RpcTarget)>();
            foreach (var rpc in PhotonNetwork.SentRpcs)
            {
                if (rpc.Method != "PeakModeRpc") continue;
                Assert.True(Protocol.TryUnframe((byte[])rpc.Args[0], out _, out _, out var body));
                var r = new BinaryReader(new MemoryStream(body));
                list.Add(((Msg)r.ReadByte(), r, rpc.Target));
            }
            return list;
        }

        public static bool WasSent(Msg msg) => Sent().Any(s => s.Msg == msg);

        /// <summary>A packet from another player, as Photon delivers it to ModeNet.PeakModeRpc.</summary>
        public static void Deliver(int fromActor, Msg msg, Action<BinaryWriter> write = null)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write((byte)msg);
            write?.Invoke(w);
            w.Flush();
            var net = Ch(fromActor).GetComponent<ModeNet>();
            net.PeakModeRpc(Protocol.Frame(PacketKind.Command, 1, ms.ToArray()), new PhotonMessageInfo(Net(fromActor)));
        }

        /// <summary>F7 as host, then the vote: every player votes for the hunter; returns once the head start begins.</summary>
        public static void ToHeadStart(int hunter)
        {
            Run(0.2f);
            Key(KeyCode.F7);
            Run(3.2f);
            Assert.Equal(Phase.Voting, C.State.Phase);
            foreach (var p in PhotonNetwork.PlayerList)
                if (p.ActorNumber != 1) Deliver(p.ActorNumber, Msg.Vote, w => { w.Write(p.ActorNumber); w.Write(hunter); });
            Key(KeyCode.Alpha1 + PhotonNetwork.PlayerList.ToList().FindIndex(p => p.ActorNumber == hunter));
            Run(0.2f);
            Assert.Equal(Phase.HeadStart, C.State.Phase);
            Assert.Equal(hunter, C.State.HunterActor);
        }

        /// <summary>Through the head start to Active.</summary>
        public static void ToActive(int hunter)
        {
            ToHeadStart(hunter);
            Run((float)(C.State.PhaseEndsAt - Time.time) + 0.5f);
            Assert.Equal(Phase.Active, C.State.Phase);
        }
    }
}
