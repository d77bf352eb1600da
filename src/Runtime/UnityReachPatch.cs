/*
 * Widens the reach distance of CharacterGrabbing.Reach whenever ModeUtil.C has the Unity passive,
 * without rewriting the method. A transpiler swaps each float constant 4 in the method's IL for a
 * call to CurrentReachDistance, which is evaluated every time Reach runs. A postfix then runs
 * right after a grab press. It looks for the nearest helpable character inside the widened range
 * and in front of the local player, and hands that character to the mode controller.
 */
using System.Reflection.Emit;
using HarmonyLib;
using PeakMode.Core;
using UnityEngine;

namespace PeakMode.Runtime
{
    /// <summary>
    /// 万事通的拾取距离加成。
    ///
    /// 游戏里"靠近友军伸手"的触发距离在 Reach() 里写死为 4m。
    /// 走 transpiler 把方法里那个 4f 换掉，距离逻辑本身不用重写。
    /// </summary>
    [HarmonyPatch(typeof(CharacterGrabbing), "Reach")]
    internal static class UnityReachPatch
    {
        /// <summary>
        /// 当前的伸手距离：本机模式控制器带万事通被动时加上加成。
        /// </summary>
        internal static float CurrentReachDistance()
        {
            // The passive is read at call time, so turning it on or off takes effect on the next
            // Reach without re-patching.
            ModeController ctrl = ModeUtil.C;
            if (ctrl != null && ctrl.HasPassive(SurvivorPassive.Unity))
                return 4f + ModeRules.UnityReachBonus;
            return 4f;
        }

        /// <summary>
        /// 简陋的线性扫：见到 `4f` 常量，就把它换成当前距离。
        /// </summary>
        private static System.Collections.Generic.IEnumerable<CodeInstruction>
            Transpiler(System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
        {
            foreach (CodeInstruction ins in instructions)
            {
                // The match uses the operand value only, so every ldc.r4 near 4 in Reach is
                // replaced, not just the distance check.
                if (ins.opcode == OpCodes.Ldc_R4)
                {
                    object rawValue = ins.operand;
                    if (rawValue is float)
                    {
                        float value = (float)rawValue;
                        if (Mathf.Approximately(value, 4f))
                        {
                            // The call takes no arguments and pushes one float, so the stack stays
                            // the same shape as with the constant it replaces.
                            CodeInstruction replacement = new CodeInstruction(
                                OpCodes.Call,
                                AccessTools.Method(typeof(UnityReachPatch),
                                    nameof(CurrentReachDistance)));
                            // The labels move to the replacement, so branches that targeted the
                            // constant still land on it.
                            replacement.labels.AddRange(ins.labels);
                            yield return replacement;
                            continue;
                        }
                    }
                }
                yield return ins;
            }
        }

        // 万事通伸手时，找加成距离内最近、可被扶起的队友，交给模式控制器处理。
        private static void Postfix(CharacterGrabbing __instance)
        {
            Character c = __instance != null ? __instance.GetComponent<Character>() : null;
            ModeController ctrl = ModeUtil.C;
            if (c == null || !c.IsLocal || ctrl == null
                || !ctrl.HasPassive(SurvivorPassive.Unity)) return;
            // A sinceGrabFriend of at most 0.05 s means the grab was just pressed; otherwise the
            // scan is skipped.
            if (c.data == null || c.data.sinceGrabFriend > 0.05f) return;  // 真的在按抓

            // This is the same value that CurrentReachDistance returns while the passive is on.
            float range = 4f + ModeRules.UnityReachBonus;
            Character target = null;
            float best = float.MaxValue;
            var all = Character.AllCharacters;
            if (all == null) return;
            for (int i = 0; i < all.Count; i++)
            {
                Character o = all[i];
                if (o == null || o == c) continue;
                if (o.data != null && o.data.dead) continue;
                Vector3 delta = o.Center - c.Center;
                float dist = delta.magnitude;
                // Skips targets beyond the range and any target that is not nearer than the
                // current best, so the loop keeps the closest match.
                if (dist > range || dist >= best) continue;
                // Height is dropped, so looking up or down does not count against the 60 degree
                // cone; a target straight above or below has no horizontal direction and skips the
                // angle test.
                Vector3 flat = new Vector3(delta.x, 0f, delta.z);
                // 得够得着：在面朝方向 60° 以内，且真的可被扶起
                if (flat.sqrMagnitude > 0.0001f
                    && Vector3.Angle(c.data.lookDirection, flat.normalized) > 60f) continue;
                if (!CharacterGrabbing.TargetCanBeHelped(o, c)) continue;
                target = o;
                best = dist;
            }
            // Called at most once per Reach, with the nearest qualifying character.
            if (target != null) ctrl.OnUnityReach(c, target);
        }
    }
}
