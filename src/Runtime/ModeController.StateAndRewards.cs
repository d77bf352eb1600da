/*
 * Holds the per-actor state of the mode controller and the rewards built on it. Most timers,
 * cooldowns and cached base values are dictionaries keyed by Photon actor number, alongside
 * passive sets, UI helpers and the shared ModeState. HunterPassiveDescription turns each hunter
 * passive into display text with numbers taken from ModeRules. ApplyElixir strips statuses from
 * survivors near a caster. OnChestOpened grants chest XP and the treasure bonus. TrackKills polls
 * survivors on the hunter's client and turns an alive-to-dead transition shortly after a dagger
 * hit into kill XP.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using PeakMode.Core;
using Zorro.Core;

namespace PeakMode.Runtime
{
    public partial class ModeController : MonoBehaviour
    {
        /// <summary>
        /// A timed speed change: Percent is the amount, Start and Until bound the window in
        /// Time.time seconds, and Source labels where it came from.
        /// </summary>
        private sealed class SpeedModifier
        {
            public float Percent;
            public float Start;
            public float Until;
            public float Duration;
            public string Source;
        }

        /// <summary>
        /// Shared mode state; HunterActor and Players are read by OnChestOpened and TrackKills to
        /// tell the hunter from survivors.
        /// </summary>
        internal readonly ModeState State = new ModeState();
        /// <summary>
        /// Per-actor lists of SpeedModifier, so one actor can hold several overlapping speed
        /// changes.
        /// </summary>
        private readonly Dictionary<int, List<SpeedModifier>> _speedMods
            = new Dictionary<int, List<SpeedModifier>>();
        private readonly Dictionary<int, float> _nextDrinkAt
            = new Dictionary<int, float>();
        private readonly Dictionary<int, float> _nextClawAt
            = new Dictionary<int, float>();
        private readonly Dictionary<int, float> _nextTeleportAt
            = new Dictionary<int, float>();
        private readonly Dictionary<int, float> _nextInvisAt
            = new Dictionary<int, float>();
        private readonly Dictionary<int, float> _nextAgilityAt
            = new Dictionary<int, float>();
        private readonly Dictionary<int, float> _invisStart
            = new Dictionary<int, float>();
        private readonly Dictionary<int, float> _invisUntil
            = new Dictionary<int, float>();
        private readonly HashSet<int> _invisHidden
            = new HashSet<int>();
        private readonly Dictionary<int, float> _baseMovementModifier
            = new Dictionary<int, float>();

        // ===== 升级系统 =====
        private int _level = 1;
        /// <summary>
        /// Rolled upgrade options start at 1 and true until a roll replaces them.
        /// </summary>
        private int _rolledAttributeOption = 1, _rolledAttributeBonus = 1;
        private bool _rolledItemUpgrade = true, _rolledSkillUpgrade = true;
        /// <summary>
        /// Time.time of the last dagger hit per survivor actor; TrackKills credits a kill only if
        /// the death comes within 6 seconds of this time.
        /// </summary>
        private readonly Dictionary<int, float> _lastDaggerHitAt = new Dictionary<int, float>();
        private readonly Dictionary<int, float> _precisionMarkUntil = new Dictionary<int, float>();      // 狩猎者被动：精准标记到期时间
        /// <summary>
        /// Last-seen alive flag per survivor, rewritten on every TrackKills scan so a kill is
        /// counted once, on the true-to-false transition.
        /// </summary>
        private readonly Dictionary<int, bool> _alivePrev = new Dictionary<int, bool>();                // 击杀检测
        private readonly Dictionary<int, float> _drinkUseUntil = new Dictionary<int, float>();
        private readonly HashSet<int> _hookedDrinkItems = new HashSet<int>();
        private readonly Dictionary<int, float> _climbDiscountUntil = new Dictionary<int, float>();
        private int _itemCharges = 1;
        private readonly Dictionary<int, int> _remoteItemLevels = new Dictionary<int, int>();
        private readonly Dictionary<int, bool> _remoteItemChargeModes = new Dictionary<int, bool>();
        // ===== 求生者道具选择 =====
        private readonly HashSet<int> _chosenActors = new HashSet<int>();                               // 本局已选道具的求生者
        /// <summary>
        /// The item kind each survivor actor picked, alongside _chosenActors which records who has
        /// already chosen.
        /// </summary>
        private readonly Dictionary<int, SurvivorItemKind> _actorChoices = new Dictionary<int, SurvivorItemKind>();
        private readonly HashSet<SurvivorPassive> _passives = new HashSet<SurvivorPassive>();
        private readonly System.Random _growthRng = new System.Random();
        /// <summary>
        /// Passive sets reported by other actors, kept apart from the local _passives.
        /// </summary>
        private readonly Dictionary<int, HashSet<SurvivorPassive>> _remotePassives
            = new Dictionary<int, HashSet<SurvivorPassive>>();

        // ===== 狩猎者增益 =====
        private readonly HashSet<HunterPassive> _hunterPassives = new HashSet<HunterPassive>();
        private readonly Dictionary<int, HashSet<HunterPassive>> _remoteHunterPassives
            = new Dictionary<int, HashSet<HunterPassive>>();
        /// <summary>
        /// Hunter passives already announced per actor, so each one is announced only once.
        /// </summary>
        private readonly Dictionary<int, HashSet<HunterPassive>> _announcedHunterPassives
            = new Dictionary<int, HashSet<HunterPassive>>();
        private readonly HashSet<int> _rotMarked = new HashSet<int>();
        private readonly Dictionary<int, float> _baseClimbMod = new Dictionary<int, float>();
        private readonly Dictionary<int, float> _baseMaxStamina = new Dictionary<int, float>();
        private readonly Dictionary<int, float> _baseMinStamina = new Dictionary<int, float>();
        private readonly Dictionary<int, float> _unityUntil = new Dictionary<int, float>();
        private readonly Dictionary<int, float> _climbPenaltyUntil = new Dictionary<int, float>();
        private readonly Dictionary<int, float> _nextDartAt = new Dictionary<int, float>(); // 飞标下一次允许时间
        private readonly Dictionary<int, float> _nextDaggerAt = new Dictionary<int, float>(); // 匕首下一次允许时间

        private readonly SlotCooldownUi _slotUi = new SlotCooldownUi();
        private readonly SurvivorRadarUi _radarUi = new SurvivorRadarUi();
        private readonly ProximityWarning _proximity = new ProximityWarning();
        private readonly List<Character> _radarTargets = new List<Character>();
        private readonly Dictionary<int, int> _shownVotes = new Dictionary<int, int>();
        private readonly Dictionary<int, string> _acks = new Dictionary<int, string>();
        private float _runEnteredAt = -1f;
        private readonly Dictionary<int, float> _reviveGraceUntil = new Dictionary<int, float>();
        private readonly Dictionary<int, float> _netRejectLog = new Dictionary<int, float>();
        private readonly Dictionary<int, float> _jumpBaseImpulse = new Dictionary<int, float>();
        private readonly Dictionary<int, float> _jumpBaseGravity = new Dictionary<int, float>();
        private int _xpLabelLevel = -1;
        private int _xpLabelXp = -1;
        private readonly List<string> _passiveGlyphs = new List<string>(8);
        private readonly List<bool> _passiveActive = new List<bool>(8);
        private readonly List<string> _passiveCdTexts = new List<string>(8);
        private readonly List<string> _passiveStackTexts = new List<string>(8);

        /// <summary>
        /// Warm palette for the light-themed cards: normal, selected and disabled fills, then
        /// borders and three text shades.
        /// </summary>
        private static readonly Color LightCard = new Color(0.99f, 0.94f, 0.81f, 0.99f);
        private static readonly Color LightCardSelected = new Color(1f, 0.86f, 0.54f, 0.99f);
        private static readonly Color LightCardDisabled = new Color(0.88f, 0.82f, 0.69f, 0.97f);
        private static readonly Color LightBorder = new Color(0.72f, 0.55f, 0.28f, 1f);
        private static readonly Color LightBorderSelected = new Color(0.78f, 0.42f, 0.06f, 1f);
        private static readonly Color LightText = new Color(0.2f, 0.14f, 0.07f, 1f);
        private static readonly Color LightTextMuted = new Color(0.38f, 0.3f, 0.18f, 1f);
        private static readonly Color LightTextFaint = new Color(0.52f, 0.43f, 0.28f, 1f);

        /// <summary>
        /// Builds a multi-line description for a hunter passive, interpolating its numbers from
        /// ModeRules so the text follows any tuning change. Passives without a case of their own,
        /// Brutality among them, fall to the default text.
        /// </summary>
        internal static string HunterPassiveDescription(HunterPassive p)
        {
            switch (p)
            {
                case HunterPassive.Bloodthirst:
                    return $"命中后 +{ModeRules.HunterBloodthirstStamina} 额外体力\n" +
                           $"移速 +{ModeRules.HunterBloodthirstHastePercent:0}% / {ModeRules.HunterBloodthirstSeconds:0} 秒";
                case HunterPassive.Chase:
                    return $"求生进入 {ModeRules.HunterChaseRadius:0} 米时\n" +
                           $"移速/攀爬 +{ModeRules.HunterChaseHastePercent:0}% / {ModeRules.HunterChaseSeconds:0} 秒\n" +
                           $"冷却 {ModeRules.HunterChaseCooldownSeconds:0} 秒";
                case HunterPassive.GrievousWound:
                    return $"匕首命中额外\n+{ModeRules.HunterGrievousInjury} 受伤";
                case HunterPassive.Agility:
                    return $"匕首冷却 -{ModeRules.HunterAgilityCooldownReduction} 秒\n" +
                           $"判定距离 +{ModeRules.HunterAgilityRangeBonus:0.#} 米";
                case HunterPassive.Silence:
                    return $"求生音效提示\n半径降至 {ModeRules.HunterSilenceRadius:0} 米\n" +
                           $"范围外移速/攀爬 +{ModeRules.HunterSilenceSpeedPercent:0}%";
                case HunterPassive.Pressure:
                    return $"全场求生移速 -{ModeRules.HunterPressureMovePercent:0}%\n" +
                           $"攀爬消耗 +{ModeRules.HunterPressureClimbCostPercent:0}%";
                case HunterPassive.HungryWolf:
                    return $"{ModeRules.WolfRadius:0} 米内有求生者时\n" +
                           $"每秒移速/攀爬 +{ModeRules.WolfPerStackMove:0.#}%\n" +
                           $"最多 {ModeRules.WolfMaxStacks} 层，{ModeRules.WolfDecaySeconds:0} 秒未增加清空";
                case HunterPassive.Wrath:
                    return $"禁锢结束后\n移速/攀爬 +{ModeRules.WrathHastePercent:0}% / {ModeRules.WrathSeconds:0} 秒";
                case HunterPassive.Cripple:
                    return "向所有求生播报\n绷带使用速度/回复量减半";
                case HunterPassive.Veteran:
                    // The multiplier is shown as a percentage gain; for example a multiplier of
                    // 1.25 prints "+25%".
                    return $"经验获取量 +{(ModeRules.VeteranXpMultiplier - 1f) * 100f:0}%";
                case HunterPassive.Greed:
                    return $"{ModeRules.GreedRadius:0} 米内每名求生者\n" +
                           $"移速 +{ModeRules.GreedMove:0}%、攀爬 +{ModeRules.GreedClimb:0}%";
                case HunterPassive.Curse:
                    return $"攻击命中额外施加\n{ModeRules.CurseOnHit:0} 点诅咒";
                case HunterPassive.Precision:
                    return $"命中后标记目标 {ModeRules.PrecisionMarkSeconds:0} 秒\n" +
                           $"下一次命中额外 +{ModeRules.PrecisionInjury:0} 受伤 / +{ModeRules.PrecisionPetrify:0} 石化";
                case HunterPassive.Rot:
                    return $"命中额外 +{ModeRules.RotExtraPetrify:0} 石化\n" +
                           $"目标下一次绷带时间 ×{ModeRules.RotBandageTimeMultiplier:0.#}\n" +
                           "用后失效";
                default:
                    return "击杀后重置匕首冷却\n" +
                           $"移速 +{ModeRules.HunterBrutalityHastePercent:0}% / {ModeRules.HunterBrutalitySeconds:0} 秒\n" +
                           $"击杀经验额外 +{ModeRules.HunterBrutalityKillXpBonus}\n" +
                           $"冷却 {ModeRules.HunterBrutalityCooldownSeconds:0} 秒";
            }
        }

        /// <summary>
        /// For every survivor within ElixirRadius of the caster, the caster included when it is a
        /// survivor, lowers status types 0 to 14 by ElixirAmount points, leaving Weight and Curse
        /// untouched.
        /// </summary>
        private void ApplyElixir(Character caster)
        {
            var all = Character.AllCharacters;
            if (all == null) return;
            for (int i = 0; i < all.Count; i++)
            {
                var c = all[i];
                if (c == null || !ModeUtil.IsSurvivor(c)) continue;
                // Distance is measured between character centers; a survivor exactly at the radius
                // still counts.
                if (Vector3.Distance(caster.Center, c.Center) > ModeRules.ElixirRadius) continue;
                var afflictions = c.refs?.afflictions;
                if (afflictions == null) continue;
                for (int t = 0; t <= 14; t++)
                {
                    if (t == (int)CharacterAfflictions.STATUSTYPE.Weight || t == (int)CharacterAfflictions.STATUSTYPE.Curse)
                        continue;
                    // The amount is converted from points to the status scale through
                    // ModeRules.PerPoint.
                    afflictions.SubtractStatus((CharacterAfflictions.STATUSTYPE)t, ModeRules.ElixirAmount * ModeRules.PerPoint, false);
                }
            }
        }

        /// <summary>
        /// 本机开箱：按身份加经验；寻宝者被动额外加经验与体力，并在冷却外播报移速增益。
        /// </summary>
        internal void OnChestOpened(Character opener)
        {
            // Does nothing outside an active mode or without an opener.
            if (!ModeUtil.Active || opener == null) return;
            // Hunter status is decided by comparing the opener's actor with State.HunterActor, so
            // a survivor's Treasure passive never applies to the hunter.
            bool isHunter = (State.HunterActor == ModeUtil.ActorOf(opener));
            bool treasure = !isHunter && HasPassive(SurvivorPassive.Treasure);
            // A survivor holding Treasure earns XpSurvivorChest plus TreasureChestXpBonus; the
            // hunter earns XpHunterChest only.
            int add = isHunter ? ModeRules.XpHunterChest : ModeRules.XpSurvivorChest;
            if (treasure) add += ModeRules.TreasureChestXpBonus;
            AddXp(add);
            if (treasure)
            {
                // The stamina bonus is granted on every chest, even while a haste window is
                // already running.
                opener.AddExtraStamina(ModeRules.TreasureStamina * ModeRules.PerPoint);
                // _treasureUntil is both the haste window and the banner gate: a chest opened
                // before it expires neither extends the window nor shows the banner again.
                if (Time.time >= _treasureUntil)
                {
                    _treasureUntil = Time.time + ModeRules.TreasureSeconds;
                    Banner("寻宝者：体力 +" + ModeRules.TreasureStamina + "，" +
                           "移速 +" + ModeRules.TreasureHaste.ToString("0") + "% " +
                           ModeRules.TreasureSeconds.ToString("0") + " 秒");
                }
            }
        }

        // 狩猎者击杀检测：本机为狩猎者时，求生者由生转死且 6 秒内被匕首命中过 → 击杀经验
        private void TrackKills()
        {
            // Runs only on the client whose local actor is the hunter, since kill XP goes to the
            // local player.
            if (!ModeUtil.Active || LocalActor == 0 || State.HunterActor != LocalActor) return;
            // Polls at most once every 0.15 seconds instead of every frame.
            if (Time.time < _nextKillScan) return;
            _nextKillScan = Time.time + 0.15f;
            foreach (var p in State.Players.Values)
            {
                if (!p.IsSurvivor) continue;
                var c = FindCharacter(p.Actor);
                // A missing character or character data counts as not dead, so it is recorded as
                // alive for the next scan.
                bool dead = c != null && c.data != null && c.data.dead;
                // Needs an earlier scan that saw the survivor alive, a death now, and a dagger hit
                // within 6 seconds. Example: hit at t=12 and death seen at t=17.5 gives 5.5 and
                // counts; death first seen at t=18.2 gives 6.2 and does not.
                if (_alivePrev.TryGetValue(p.Actor, out var wasAlive) && wasAlive && dead && _lastDaggerHitAt.TryGetValue(p.Actor, out var lastHitAt) && Time.time - lastHitAt <= 6f)
                {
                    int add = ModeRules.XpHunterKill;
                    if (HasHunterPassive(HunterPassive.Brutality))
                    {
                        // Brutality raises the XP of every credited kill, whether or not its
                        // cooldown below allows the haste.
                        add += ModeRules.HunterBrutalityKillXpBonus;
                    }
                    AddXp(add);
                    PeakModePlugin.Log?.LogInfo($"[xp] 击杀 actor={p.Actor} +{add}");
                    // 暴虐：击杀后重置匕首冷却并短暂加速（有冷却）
                    if (HasHunterPassive(HunterPassive.Brutality))
                    {
                        // The cooldown gates only the reset and haste; the XP above is granted
                        // regardless.
                        if (Time.time >= _nextBrutalityAt)
                        {
                            _nextBrutalityAt = Time.time + ModeRules.HunterBrutalityCooldownSeconds;
                            // Dropping the local actor's entry is how the dagger cooldown is reset
                            // here.
                            _nextDaggerAt.Remove(LocalActor);
                            _brutalityUntil = Time.time + ModeRules.HunterBrutalitySeconds;
                            Banner("暴虐：匕首冷却重置，移速 +" + ModeRules.HunterBrutalityHastePercent.ToString("0") +
                                   "% " + ModeRules.HunterBrutalitySeconds.ToString("0") + " 秒");
                            PeakModePlugin.Log?.LogInfo($"[passive] 暴虐触发");
                        }
                    }
                }
                // Written after the check, so the transition is seen once and later scans of a
                // dead survivor see wasAlive false.
                _alivePrev[p.Actor] = !dead;
            }
        }
    }
}
