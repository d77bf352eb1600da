/*
 * Plugin entry point plus two patches for the Lightfoot passive. Awake binds config, runs the
 * protocol self-test, applies every Harmony patch class one by one and creates a persistent
 * ModeController; with the mode disabled it skips patches and the controller and keeps only the
 * debug HUD. The patches act only on the local character while the mode is on and the passive is
 * held. Update toggles the debug overlay that OnGUI draws.
 */
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using Zorro.Core;
using PeakMode.Core;

namespace PeakMode.Runtime
{
    // 轻足被动补丁
    [HarmonyPatch(typeof(CharacterMovement), "CheckFallDamage")]
    internal static class LightfootFallThresholdPatch
    {
        /// <summary>
        /// Returning false skips the original fall-damage check, so with Lightfoot a fall shorter
        /// than LightfootFallThreshold produces no check at all; any other case runs the original.
        /// </summary>
        static bool Prefix(CharacterMovement __instance)
        {
            var mc = ModeUtil.C;
            if (mc == null || !ModeUtil.ModeOn || !mc.HasPassive(SurvivorPassive.Lightfoot)) return true;
            var ch = __instance != null ? __instance.GetComponent<Character>() : null;
            if (ch == null || !ch.IsLocal) return true;
            return __instance.FallTime() >= ModeRules.LightfootFallThreshold;
        }
    }

    [HarmonyPatch(typeof(CharacterMovement), "FallFactor")]
    internal static class LightfootFallDamagePatch
    {
        /// <summary>
        /// Scales the computed fall factor for the local Lightfoot holder; for example a multiplier
        /// of 0.5 turns 0.8 into 0.4.
        /// </summary>
        static void Postfix(CharacterMovement __instance, ref float __result)
        {
            var mc = ModeUtil.C;
            if (mc == null || !ModeUtil.ModeOn || !mc.HasPassive(SurvivorPassive.Lightfoot)) return;
            var ch = __instance != null ? __instance.GetComponent<Character>() : null;
            if (ch == null || !ch.IsLocal) return;
            __result *= ModeRules.LightfootFallMultiplier;
        }
    }

    [BepInPlugin(Guid, Name, Version)]
    public class PeakModePlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id.
        /// </summary>
        public const string Guid = "local.peak.mode";
        public const string Name = "PEAK Hunter Mode";
        public const string Version = "0.13.4";

        internal static ManualLogSource Log;
        internal static PeakModePlugin Instance;
        internal ConfigEntry<bool> Enabled;
        internal ConfigEntry<bool> Verbose;
        internal ConfigEntry<KeyCode> OverlayKey;

        bool _showOverlay;
        private Harmony _harmony;

        void Awake()
        {
            // Instance and Log are set first because everything below, and the patches, rely on
            // them.
            Instance = this;
            Log = Logger;
            Enabled = Config.Bind("Mode", "Enabled", true, "总开关。关闭后不加载任何玩法逻辑，只保留调试 HUD。");
            Verbose = Config.Bind("Debug", "Verbose", false, "输出详细日志（协议包、阶段变化）。");
            OverlayKey = Config.Bind("Debug", "OverlayKey", KeyCode.F8, "调试 HUD 开关按键。");
            ModeConfig.Bind(Config);

            // The self-test result is only logged; loading continues whether it passes or fails.
            if (Protocol.SelfTest(out string selfTestDetail))
                Log.LogInfo("PEAK Hunter Mode " + Version + " loaded; protocol self-test PASS (" + selfTestDetail + ")");
            else
                Log.LogError("PEAK Hunter Mode " + Version + " protocol self-test FAILED (" + selfTestDetail + ")");

            if (Enabled.Value)
            {
                _harmony = new Harmony(Guid);
                int ok = 0, fail = 0;
                // Patches each attributed class separately so one failure is logged and skipped
                // while the rest still apply; the counts go into the summary log.
                foreach (var type in Assembly.GetExecutingAssembly().GetTypes())
                {
                    if (type.GetCustomAttributes(typeof(HarmonyPatch), true).Length == 0) continue;
                    try { _harmony.CreateClassProcessor(type).Patch(); ok++; }
                    catch (Exception e) { fail++; Log.LogError("[harmony] " + type.Name + " 补丁失败（已跳过，其余补丁继续）：" + e.Message); }
                }
                Log.LogInfo($"Harmony patches applied: {ok} classes, failed: {fail}, " +
                    $"methods: {_harmony.GetPatchedMethods().Count()}");
                var go = new GameObject("PeakModeController");
                // Keeps the controller object across scene loads.
                DontDestroyOnLoad(go);
                go.AddComponent<ModeController>();
                Log.LogInfo("ModeController created");
            }
            else
            {
                Log.LogWarning("Mode disabled by config; skipping patches");
            }

            Log.LogInfo($"game={Application.version}, unity={Application.unityVersion}");
        }

        void Update()
        {
            // Each press of the configured key flips the overlay.
            if (Input.GetKeyDown(OverlayKey.Value)) _showOverlay = !_showOverlay;
        }

        void OnGUI()
        {
            if (!_showOverlay) return;
            GUI.skin.label.fontStyle = FontStyle.Bold;
            GUI.skin.box.fontStyle = FontStyle.Bold;
            var r = new Rect(16, 16, 360, 150);
            GUI.Box(r, string.Empty);
            GUILayout.BeginArea(new Rect(r.x + 10, r.y + 8, r.width - 20, r.height - 16));
            GUILayout.Label("PEAK Hunter Mode " + Version);
            GUILayout.Label($"protocol v{Protocol.Version}  enabled={Enabled.Value}");
            // Frame rate from unscaled delta time, clamped so a zero delta cannot divide by zero.
            GUILayout.Label($"fps={1f / Mathf.Max(Time.unscaledDeltaTime, 0.0001f):0}");
            var mc = ModeController.Instance;
            // Mode details are shown only once the controller exists, which needs the mode enabled
            // in config.
            if (mc != null)
            {
                GUILayout.Label($"phase={mc.State.Phase}  hunter={mc.State.HunterActor}");
                GUILayout.Label("mode=" + (mc.ModeEnabled ? "ON" : "OFF") + " (host F7)");
            }
            GUILayout.Label($"[{OverlayKey.Value}] close");
            GUILayout.EndArea();
        }
    }
}
