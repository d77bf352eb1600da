/*
 * Checks plug-in start-up and the host's key-driven match: Awake applying every patch class and
 * creating the controller, the config file being written and re-read on the next start, a whole
 * match from F7 through voting, head start and Active with the diagnostic and panel keys, and a
 * solo start as hunter.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using HarmonyLib;
using PeakMode.Core;
using PeakMode.Runtime;
using UnityEngine;
using Xunit;
using static PeakMode.Tests.Harness;

namespace PeakMode.Tests
{
    public class StartTests
    {
        [Fact]
        public void AwakeAppliesEveryPatchClassAndCreatesTheController()
        {
            Start();
            // Every type in the plug-in assembly that carries HarmonyPatch, including through
            // inheritance, counts as one class, so the log must report that exact number and no
            // failures.
            int classes = typeof(PeakModePlugin).Assembly.GetTypes().Count(t => t.GetCustomAttributes(typeof(HarmonyPatch), true).Length > 0);
            Assert.True(Logged("protocol self-test PASS"));
            // On failure, the first six log lines are shown to help explain the mismatch.
            Assert.True(Logged($"Harmony patches applied: {classes} classes, failed: 0"), string.Join("\n", ManualLogSource.History.Take(6)));
            Assert.True(Logged("ModeController created"));
            Assert.NotNull(C);
        }

        [Fact]
        public void ConfigIsWrittenAndAnEditTakesEffectAtTheNextStart()
        {
            Start();
            string file = Path.Combine(ConfigDir, PeakModePlugin.Guid + ".cfg");
            string text = File.ReadAllText(file);
            // This counts .Bind( calls in the config source file, one per setting.
            int bindCalls = Regex.Matches(File.ReadAllText(SourcePath("src/Runtime/ModeConfig.cs")), @"\.Bind\(").Count;
            // A line that starts with a key and " = " is one written setting. At least three more
            // must exist than there are Bind calls.
            Assert.True(Regex.Matches(text, @"(?m)^\w+ = ").Count >= bindCalls + 3);
            // The VoteSeconds line is rewritten in place, and a restart with keepConfig must pick
            // up 7.
            File.WriteAllText(file, Regex.Replace(text, @"(?m)^VoteSeconds = .*$", "VoteSeconds = 7"));
            Start(keepConfig: true);
            Assert.Equal(7, ModeRules.VoteSeconds);
        }

        [Fact]
        public void AMatchRunsFromTheHostsKeys()
        {
            Start();
            Run(0.5f);
            Key(KeyCode.F7);
            Assert.True(C.ModeEnabled);
            Assert.True(Logged("已开启猎人模式"));
            Assert.True(WasSent(Msg.Mode));
            // After 3.2 s the match has moved past enabling and into Voting, with the hello
            // request and phase already sent.
            Run(3.2f);
            Assert.Equal(Phase.Voting, C.State.Phase);
            Assert.True(WasSent(Msg.HelloReq) && WasSent(Msg.Phase));
            Assert.Contains("2. Player2", StandInHost.GuiText);
            // Key 2 votes for player 2. The check mark shows only after the next frame draws the
            // GUI.
            Key(KeyCode.Alpha2);
            Frame();
            Assert.Contains("2. Player2   ✔", StandInHost.GuiText);
            Assert.Contains("1. Player1", StandInHost.GuiText);
            Run(ModeRules.VoteSeconds);
            Assert.Equal(Phase.HeadStart, C.State.Phase);
            // A tie is allowed, in which case the hunter is picked at random.
            Assert.True(Logged("猎人是：") || Logged("平票，随机选出猎人："));
            // The extra second gives the head-start timer room to switch to Active.
            Run(ModeRules.HeadStartSeconds + 1);
            Assert.Equal(Phase.Active, C.State.Phase);

            Key(KeyCode.F9);
            Assert.True(Logged("[diag] ====="));
            // F8 toggles the panel: the first press shows it and the second hides it.
            Key(KeyCode.F8);
            Assert.Contains(StandInHost.GuiText, t => t.StartsWith("PEAK Hunter Mode"));
            Key(KeyCode.F8);
            Assert.DoesNotContain(StandInHost.GuiText, t => t.StartsWith("PEAK Hunter Mode"));

            Key(KeyCode.F7);
            Assert.False(C.ModeEnabled);
            Assert.True(Logged("已关闭猎人模式"));
        }

        [Fact]
        public void SoloStartsWithTheConfiguredRole()
        {
            StartSoloHunter();
            Assert.True(C.State.SoloTest);
            Assert.Equal(Phase.HeadStart, C.State.Phase);
            Assert.Equal(1, C.State.HunterActor);
        }

        static string SourcePath(string rel)
        {
            var dir = new DirectoryInfo(System.AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "PeakMode.slnx"))) dir = dir.Parent;
            return Path.Combine(dir.FullName, rel);
        }
    }
}
