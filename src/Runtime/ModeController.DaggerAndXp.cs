/*
 * Runs the hunter's dagger attack, what a hit does to its target, and the local player's
 * experience and upgrade flow. DaggerInputFallback checks the held item and the attack input, then
 * lets TryUseDagger allow or block the swing. DoDaggerAttack plays the animation and schedules a
 * pending hit. When UpdateDaggerHit finds that hit due, ResolveDaggerHit picks the nearest
 * survivor inside a cone, works out the passive bonuses, and passes them to both SendDaggerHit and
 * ApplyDaggerHit. ApplyDaggerHit shows effects on every client, but only the client that owns the
 * target changes its statuses. UpdateXpProgress, AddXp and the upgrade panel share _level, _xp,
 * _pendingUpgrades and _upgradeOptionsRolled.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using Peak;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using PeakMode.Core;

namespace PeakMode.Runtime
{
    public partial class ModeController : MonoBehaviour
    {
        /// <summary>
        /// While the local actor is invisible, draws a white 30-pixel strip along each screen edge
        /// with a pulsing alpha. The alpha is 0.08 + 0.10·|sin(2.4t)|, so it ranges from 0.08 to
        /// 0.18 and repeats about every 1.31 seconds. GUI drawing calls like these only work inside
        /// OnGUI.
        /// </summary>
        private void DrawInvisPulse()
        {
            if (!IsInvisible(LocalActor)) return;
            float alpha = 0.08f + 0.10f * Mathf.Abs(Mathf.Sin(Time.time * 2.4f));
            GUI.color = new Color(1f, 1f, 1f, alpha);
            GUI.DrawTexture(new Rect(0, 0, Screen.width, 30f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(0, Screen.height - 30f, Screen.width, 30f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(0, 0, 30f, Screen.height), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(Screen.width - 30f, 0, 30f, Screen.height), Texture2D.whiteTexture);
            // Resets the global GUI tint so GUI drawn after this is not faded.
            GUI.color = Color.white;
        }

        /// <summary>
        /// Always breaks the local actor's invisibility, whichever character is passed in. A second
        /// call before the first hit resolves replaces the pending hunter and pushes the deadline
        /// back, so only one hit is resolved.
        /// </summary>
        internal void DoDaggerAttack(Character hunter)
        {
            if (hunter == null) return;
            BreakInvisibility(LocalActor);
            PlayDaggerAttackAnimation(hunter.data != null ? hunter.data.currentItem : null);
            _pendingDaggerHunter = hunter;
            _pendingDaggerAt = Time.time + ModeRules.DaggerHitDelaySeconds;
        }

        /// <summary>
        /// Resolves the scheduled hit only once: the pending field is cleared before
        /// ResolveDaggerHit runs. If the hunter died or was destroyed during the delay, the swing
        /// is dropped without the miss penalty.
        /// </summary>
        private void UpdateDaggerHit()
        {
            if (_pendingDaggerHunter == null) return;
            if (Time.time < _pendingDaggerAt) return;
            Character hunter = _pendingDaggerHunter;
            _pendingDaggerHunter = null;
            // Unity's overloaded == also reports a destroyed Character as null, so this re-check
            // catches objects lost during the delay.
            if (hunter == null || hunter.data == null || hunter.data.dead) return;
            ResolveDaggerHit(hunter);
        }

        /// <summary>
        /// Aims along the camera's forward direction, flattened to the horizontal plane. If the
        /// camera looks almost straight up or down (horizontal length under 0.1), it aims along the
        /// hunter's own forward direction instead.
        /// </summary>
        private void ResolveDaggerHit(Character hunter)
        {
            MainCamera camera = MainCamera.instance;
            Vector3 forward = camera != null ? camera.transform.forward : hunter.transform.forward;
            forward.y = 0f;
            if (forward.sqrMagnitude < 0.01f) forward = hunter.transform.forward;
            forward.Normalize();
            Vector3 origin = hunter.Center;
            float range = ModeRules.DaggerRange;
            // The passive bonus is added before the advanced-agility percentage multiplies the
            // total. With a range of 2, a bonus of 0.5 and 50%, the reach is (2 + 0.5) × 1.5 =
            // 3.75.
            if (HasHunterPassive(HunterPassive.Agility)) range += ModeRules.HunterAgilityRangeBonus;
            if (_hunterSkillAdvanced && _hunterSkill == HunterSkill.Agility && Time.time < _agilityRangeUntil)
                range *= 1f + ModeRules.AgilityRangeBonusPercent / 100f;

            // best is the chosen target's distance. nearest and candidates describe every living
            // survivor, in range or not, and are only used in the log line.
            Character target = null;
            float best = float.MaxValue;
            float nearest = float.MaxValue;
            int candidates = 0;
            List<Character> all = Character.AllCharacters;
            if (all != null)
            {
                for (int i = 0; i < all.Count; i++)
                {
                    Character c = all[i];
                    if (c == null || c == hunter || !ModeUtil.IsSurvivor(c)) continue;
                    if (c.data != null && c.data.dead) continue;
                    Vector3 to = c.Center - origin;
                    float dist = to.magnitude;
                    if (dist < nearest) nearest = dist;
                    candidates++;
                    // A survivor is hittable only when its 3D distance is within range, its height
                    // difference is at most 1.8, and its horizontal bearing is within DaggerAngle
                    // of the aim. A survivor 2 ahead and 1 to the side sits at about 26.6°.
                    if (dist > range) continue;
                    if (Mathf.Abs(to.y) > 1.8f) continue;
                    Vector3 flat = new Vector3(to.x, 0f, to.z);
                    // A survivor almost directly above or below has no usable horizontal
                    // direction, so it skips the angle test and passes on distance and height
                    // alone.
                    if (flat.sqrMagnitude > 0.0001f)
                    {
                        float angle = Vector3.Angle(forward, flat.normalized);
                        if (angle > ModeRules.DaggerAngle) continue;
                    }
                    // Of all survivors that pass, the closest one is locked on.
                    if (dist < best) { best = dist; target = c; }
                }
            }
            // When there are no living survivors at all, the nearest distance is logged as -1.
            PeakModePlugin.Log?.LogInfo("[weapon] 匕首判定："
                + string.Format("存活求生者 {0} 个，最近 {1:0.00} 米（范围 {2:0.0}、半角 {3:0}°），锁定 ",
                    candidates, nearest == float.MaxValue ? -1f : nearest, range, ModeRules.DaggerAngle)
                + (target != null ? $"{target.characterName} dist={best:0.0}" : "无"));

            if (target != null)
            {
                int actor = ModeUtil.ActorOf(target);
                _lastDaggerHitAt[actor] = Time.time;
                AddXp(ModeRules.XpHunterHit);
                OnHunterDaggerHit();
                // Advanced agility spends its window on the first hit: the cooldown is reduced and
                // _agilityRangeUntil is zeroed, so the enlarged range covers only one hit.
                if (_hunterSkillAdvanced && _hunterSkill == HunterSkill.Agility && Time.time < _agilityRangeUntil)
                {
                    ReduceCooldown(_nextAgilityAt, LocalActor, ModeRules.AgilityHitCooldownReduction);
                    _agilityRangeUntil = 0f;
                    Banner($"灵巧进阶：命中，冷却 -{ModeRules.AgilityHitCooldownReduction:0} 秒");
                }
                int extraInjury = HasHunterPassive(HunterPassive.GrievousWound) ? ModeRules.HunterGrievousInjury : 0;
                int extraPetrify = 0;
                if (HasHunterPassive(HunterPassive.Precision) && _precisionMarkUntil.TryGetValue(actor, out float markUntil) && Time.time < markUntil)
                {
                    extraInjury += Mathf.RoundToInt(ModeRules.PrecisionInjury);
                    extraPetrify += Mathf.RoundToInt(ModeRules.PrecisionPetrify);
                    _precisionMarkUntil.Remove(actor);
                    Banner($"精准：额外 +{ModeRules.PrecisionInjury:0} 受伤 / +{ModeRules.PrecisionPetrify:0} 石化");
                }
                if (HasHunterPassive(HunterPassive.Precision)) _precisionMarkUntil[actor] = Time.time + ModeRules.PrecisionMarkSeconds;
                // The hit is sent to other clients and also applied locally. ApplyDaggerHit itself
                // decides whether this client owns the target.
                SendDaggerHit(actor, extraInjury, extraPetrify);
                ApplyDaggerHit(actor, extraInjury, extraPetrify);
                // Even a successful hit costs the hunter a short slow and a climb penalty. A miss
                // uses a separate slow instead.
                ApplyHunterSlow(LocalActor, ModeRules.DaggerSlowSeconds, ModeRules.DaggerSlowPercent, "dagger_hit");
                ApplyClimbPenalty(LocalActor, ModeRules.DaggerClimbPenaltySeconds);
                Banner("匕首命中！");
            }
            else
            {
                ApplyHunterSlow(LocalActor, ModeRules.DaggerMissSlowSeconds, ModeRules.DaggerMissSlowPercent, "dagger_miss");
                Banner($"匕首挥空：冷却 {EffectiveDaggerCooldownSeconds} 秒，移速 -{ModeRules.DaggerMissSlowPercent:0}%");
            }
        }

        /// <summary>
        /// Looks first for Action_PlayItemAnimation and then for Action_PlayAnimation, including
        /// inactive children. Within each type, it takes the first enabled action whose name looks
        /// like an attack, or else the first enabled action with any name. For actions named "Idle"
        /// and "Swing", "Swing" is played; with only "Idle", "Idle" is played.
        /// </summary>
        private static void PlayDaggerAttackAnimation(Item item)
        {
            if (item == null) return;

            Action_PlayItemAnimation itemAnim = null;
            Action_PlayItemAnimation[] itemActions = item.GetComponentsInChildren<Action_PlayItemAnimation>(true);
            for (int i = 0; i < itemActions.Length; i++)
            {
                Action_PlayItemAnimation action = itemActions[i];
                if (action == null || !action.enabled || string.IsNullOrEmpty(action.animationName)) continue;
                if (IsAttackAnimationName(action.animationName))
                {
                    itemAnim = action;
                    break;
                }
                if (itemAnim == null) itemAnim = action;
            }

            if (itemAnim != null)
            {
                itemAnim.RunAction();
                PeakModePlugin.Log?.LogInfo("[weapon] 匕首攻击动画：" + itemAnim.animationName);
                return;
            }

            Action_PlayAnimation animAction = null;
            Action_PlayAnimation[] actions = item.GetComponentsInChildren<Action_PlayAnimation>(true);
            for (int i = 0; i < actions.Length; i++)
            {
                Action_PlayAnimation action = actions[i];
                if (action == null || !action.enabled || string.IsNullOrEmpty(action.animationName)) continue;
                if (IsAttackAnimationName(action.animationName))
                {
                    animAction = action;
                    break;
                }
                if (animAction == null) animAction = action;
            }

            if (animAction != null)
            {
                animAction.RunAction();
                PeakModePlugin.Log?.LogInfo("[weapon] 匕首攻击动画：" + animAction.animationName);
                return;
            }

            PeakModePlugin.Log?.LogInfo("[weapon] 匕首预制体没有配置 Action_Play(Item)Animation，跳过攻击动画");
        }

        /// <summary>
        /// A case-insensitive substring test, so any name merely containing these letters counts;
        /// "Whitelight" matches through "hit".
        /// </summary>
        private static bool IsAttackAnimationName(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            string lower = name.ToLowerInvariant();
            return lower.Contains("attack") || lower.Contains("swing") || lower.Contains("slash") || lower.Contains("stab") || lower.Contains("hit");
        }

        /// <summary>
        /// The material is built once and cached in a static field. If neither shader is found,
        /// null is returned and the lookup is tried again on the next call.
        /// </summary>
        private static Material GetDaggerHitMaterial()
        {
            if (_daggerHitMaterial != null) return _daggerHitMaterial;
            Shader shader = Shader.Find("Legacy Shaders/Particles/Additive");
            if (shader == null) shader = Shader.Find("Sprites/Default");
            if (shader != null) _daggerHitMaterial = new Material(shader);
            return _daggerHitMaterial;
        }

        /// <summary>
        /// Makes a one-shot burst of 18 red-to-orange sparks from a sphere of radius 0.15. The
        /// particles are simulated in world space, so they stay where they spawned. The object is
        /// destroyed after 1 second, which is longer than the 0.25 duration plus the 0.45 maximum
        /// lifetime.
        /// </summary>
        private static void SpawnDaggerHitVfx(Vector3 position)
        {
            GameObject go = new GameObject("PeakModeDaggerHitVFX");
            go.transform.position = position;
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule main = ps.main;
            main.duration = 0.25f;
            main.loop = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.2f, 0.45f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(2f, 5f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.16f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.12f, 0.08f, 0.95f), new Color(1f, 0.65f, 0.10f, 0.95f));
            main.gravityModifier = 0.4f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;

            ParticleSystem.EmissionModule emission = ps.emission;
            emission.rateOverTime = 0f;
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)18) });

            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.15f;

            ParticleSystemRenderer renderer = go.GetComponent<ParticleSystemRenderer>();
            Material material = GetDaggerHitMaterial();
            // If no material could be created, the renderer keeps its default material.
            if (renderer != null && material != null) renderer.sharedMaterial = material;
            ps.Play();
            UnityEngine.Object.Destroy(go, 1f);
        }

        /// <summary>
        /// Advanced invisibility refunds cooldown when the hunter hits while invisible, or within
        /// InvisHitWindowSeconds after invisibility ended. This check runs whether or not
        /// Bloodthirst is owned.
        /// </summary>
        private void OnHunterDaggerHit()
        {
            if (_hunterSkillAdvanced && _hunterSkill == HunterSkill.Invisibility
                && (IsInvisible(LocalActor) || Time.time <= _invisEndedAt + ModeRules.InvisHitWindowSeconds))
            {
                ReduceCooldown(_nextInvisAt, LocalActor, ModeRules.InvisHitCooldownReduction);
                Banner($"隐身进阶：命中，冷却 -{ModeRules.InvisHitCooldownReduction:0} 秒");
                PeakModePlugin.Log?.LogInfo("[passive] 隐身进阶冷却缩减");
            }
            if (!HasHunterPassive(HunterPassive.Bloodthirst)) return;
            Character local = Character.localCharacter;
            // Bloodthirst only affects the local character, and only while the local actor is the
            // current hunter. _bloodthirstUntil starts the haste window shown in the banner.
            if (local == null || !local.IsLocal || State.HunterActor != LocalActor) return;
            local.AddExtraStamina(ModeRules.HunterBloodthirstStamina * ModeRules.PerPoint);
            _bloodthirstUntil = Time.time + ModeRules.HunterBloodthirstSeconds;
            Banner($"嗜血：+{ModeRules.HunterBloodthirstStamina} 额外体力，"
                + $"移速 +{ModeRules.HunterBloodthirstHastePercent:0}% {ModeRules.HunterBloodthirstSeconds:0} 秒");
            PeakModePlugin.Log?.LogInfo("[passive] 嗜血触发");
        }

        /// <summary>
        /// Runs on the attacking client and on every client that receives the packet. Actor 0 and
        /// the hunter are ignored. Incoming extras are clamped to what the passives could
        /// legitimately grant: with grievous 2 and precision 1.6 (rounded to 2), a request of 10
        /// becomes 4 and a request of -3 becomes 0.
        /// </summary>
        private void ApplyDaggerHit(int targetActor, int extraInjury, int extraPetrify)
        {
            if (targetActor == 0 || targetActor == State.HunterActor) return;
            int maxExtraInjury = ModeRules.HunterGrievousInjury + Mathf.RoundToInt(ModeRules.PrecisionInjury);
            extraInjury = Mathf.Clamp(extraInjury, 0, Mathf.Max(0, maxExtraInjury));
            extraPetrify = Mathf.Clamp(extraPetrify, 0, Mathf.RoundToInt(ModeRules.PrecisionPetrify));
            List<Character> all = Character.AllCharacters;
            if (all == null) return;

            Character target = null;
            // The target is the first character whose PhotonView owner is this actor.
            for (int i = 0; i < all.Count; i++)
            {
                Character c = all[i];
                if (c == null || c.photonView == null || c.photonView.OwnerActorNr != targetActor) continue;
                target = c;
                break;
            }
            if (target == null) return;

            PeakModePlugin.Log?.LogInfo($"[weapon] 收到匕首包：actor={targetActor} isMine={target.photonView.IsMine}");
            SpawnDaggerHitVfx(target.Center);
            NotifyFlinch(targetActor);
            if (HunterHasPassive(State.HunterActor, HunterPassive.Rot)) _rotMarked.Add(targetActor);
            if (!target.photonView.IsMine) return;

            CharacterAfflictions afflictions = target.refs != null ? target.refs.afflictions : null;
            if (afflictions == null) return;

            // The second status is picked by a numeric cast. It is kept in petrifyStatus and used
            // for both reading and adding.
            CharacterAfflictions.STATUSTYPE petrifyStatus = (CharacterAfflictions.STATUSTYPE)13;
            // The before and after values are only used for the log line.
            float injuryBefore = afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury);
            float petrifyBefore = afflictions.GetCurrentStatus(petrifyStatus);
            // Injury is DaggerInjury plus the clamped extra. A base of 5 plus an extra of 4 gives
            // 9, scaled by PerPoint.
            int injury = ModeRules.DaggerInjury + Mathf.Max(0, extraInjury);
            afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Injury, injury * ModeRules.PerPoint, false, true, true, false, false);
            int petrify = ModeRules.DaggerPetrify + Mathf.Max(0, extraPetrify);
            // The Rot bonus is added after clamping, so the extra limit does not cap it.
            if (HunterHasPassive(State.HunterActor, HunterPassive.Rot)) petrify += ModeRules.RotExtraPetrify;
            afflictions.AddStatus(petrifyStatus, petrify * ModeRules.PerPoint, false, true, true, false, false);
            if (HunterHasPassive(State.HunterActor, HunterPassive.Curse))
                afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Curse, ModeRules.CurseOnHit * ModeRules.PerPoint, false, true, true, false, false);
            float injuryAfter = afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury);
            float petrifyAfter = afflictions.GetCurrentStatus(petrifyStatus);

            // The hit target also gets stamina, haste and a timed climb discount; HasClimbDiscount
            // reads that discount. The banner appears only on the owner's screen.
            target.AddStamina(ModeRules.DaggerHitStamina * ModeRules.PerPoint);
            ApplyHaste(targetActor, ModeRules.DaggerHitHasteSeconds, ModeRules.DaggerHitHastePercent, "dagger_hit");
            _climbDiscountUntil[targetActor] = Time.time + ModeRules.DaggerHitClimbDiscountSeconds;
            Banner($"被匕首命中：体力 +{ModeRules.DaggerHitStamina}，移速 +{ModeRules.DaggerHitHastePercent:0}% "
                + $"{ModeRules.DaggerHitHasteSeconds:0.#} 秒，攀爬消耗 -{ModeRules.DaggerHitClimbDiscountPercent:0}% "
                + $"{ModeRules.DaggerHitClimbDiscountSeconds:0.#} 秒");
            PeakModePlugin.Log?.LogInfo("[weapon] dagger hit " + target.characterName + " "
                + $"injury {injuryBefore:0.00}->{injuryAfter:0.00} (+{injury}) "
                + $"petrify {petrifyBefore:0.00}->{petrifyAfter:0.00} (+{petrify}) "
                + $"stamina +{ModeRules.DaggerHitStamina}");
        }

        /// <summary>
        /// An item is treated as the dagger if its itemID matches a nonzero DaggerId, or it has an
        /// Action_SacrificeFriend child, or its name contains "dagger".
        /// </summary>
        private bool IsDaggerItem(Item item)
        {
            if (item == null) return false;
            if (item.itemID != 0 && item.itemID == RoleItems.DaggerId) return true;
            // Caches the result for the last item checked, by reference, so checking the same held
            // item again skips the component search. Switching items recomputes the result.
            // Matches by ID never touch the cache.
            if (ReferenceEquals(item, _daggerKindItem)) return _daggerKindResult;
            _daggerKindItem = item;
            _daggerKindResult =
                item.GetComponentInChildren<Peak.Action_SacrificeFriend>(true) != null
                || (item.name != null && item.name.IndexOf("dagger", StringComparison.OrdinalIgnoreCase) >= 0);
            return _daggerKindResult;
        }

        /// <summary>
        /// Checks in order: the mode is active, a local character exists, it is not frozen, it
        /// holds an item, and that item is a dagger. The diagnostic logs share _nextDaggerLogAt, so
        /// they appear at most every 5 seconds when empty-handed and every 2 seconds on a press
        /// with a non-dagger item.
        /// </summary>
        private void DaggerInputFallback()
        {
            if (!ModeUtil.Active) return;
            Character local = Character.localCharacter;
            if (local == null || !local.IsLocal) return;
            if (ModeUtil.C != null && ModeUtil.C.ShouldFreeze(local)) return;
            Item held = local.data != null ? local.data.currentItem : null;
            if (held == null)
            {
                if (Time.time >= _nextDaggerLogAt && RoleItems.DaggerId != 0)
                {
                    _nextDaggerLogAt = Time.time + 5f;
                    PeakModePlugin.Log?.LogInfo("[weapon] 当前未手持物品（身份物品在背包里需要按数字键装备）");
                }
                return;
            }
            if (!IsDaggerItem(held))
            {
                if (local.input != null && local.input.usePrimaryWasPressed && Time.time >= _nextDaggerLogAt)
                {
                    _nextDaggerLogAt = Time.time + 2f;
                    PeakModePlugin.Log?.LogInfo($"[weapon] 手持物不是匕首：{held.name}#{held.itemID}（daggerId={RoleItems.DaggerId}）");
                }
                return;
            }
            bool primaryPressed = local.input != null && local.input.usePrimaryWasPressed;
            bool mouseClicked = Input.GetMouseButtonDown(0);
            // Either the game's primary-use input or a raw left click triggers the attack. Both in
            // the same frame still trigger only once.
            if (!primaryPressed && !mouseClicked) return;
            // TryUseDagger must succeed before the attack happens. If it refuses, nothing is
            // played or scheduled.
            if (!TryUseDagger(LocalActor, true)) return;
            PeakModePlugin.Log?.LogInfo($"[weapon] 匕首输入兜底触发（primary={primaryPressed}, mouse={mouseClicked}）");
            DoDaggerAttack(local);
        }

        /// <summary>
        /// Alt toggles the panel and returns right away, so a digit pressed in the same frame is
        /// ignored. While the panel is open, only one choice is taken per frame, checked in order
        /// 1, 2, 3.
        /// </summary>
        private void HandleUpgradeHotkeys()
        {
            if (Input.GetKeyDown(KeyCode.LeftAlt) || Input.GetKeyDown(KeyCode.RightAlt))
            {
                if (_choosingUpgrade) _choosingUpgrade = false;
                else OpenUpgradePanel();
                return;
            }
            if (!_choosingUpgrade) return;
            if (Input.GetKeyDown(KeyCode.Alpha1)) ChooseUpgrade(UpgradeKind.ItemOrSkill);
            else if (Input.GetKeyDown(KeyCode.Alpha2)) ChooseUpgrade(UpgradeKind.Attribute);
            else if (Input.GetKeyDown(KeyCode.Alpha3)) ChooseUpgrade(UpgradeKind.Passive);
        }

        /// <summary>
        /// Grants experience at most once per second. The timer moves forward even while the player
        /// is dead, so missed seconds are not paid back later.
        /// </summary>
        private void UpdateXpProgress()
        {
            if (!ModeUtil.Active) return;
            if (Time.time < _nextXpTick) return;
            _nextXpTick = Time.time + 1f;
            Character local = Character.localCharacter;
            if (local == null || (local.data != null && local.data.dead)) return;
            bool hunter = LocalActor == State.HunterActor;
            int amount = hunter ? ModeRules.XpHunterAlivePerSecond : ModeRules.XpSurvivorAlivePerSecond;
            if (hunter)
            {
                // The hunter gets the near-survivor bonus once, whatever the number of survivors
                // close by; the break stops after the first. With two survivors nearby, the hunter
                // still gets base plus one bonus.
                foreach (ModePlayer p in State.Players.Values)
                {
                    if (!p.IsSurvivor || !p.Alive) continue;
                    Character target = FindCharacter(p.Actor);
                    if (target == null || (target.data != null && target.data.dead)) continue;
                    if (Vector3.Distance(local.Center, target.Center) <= ModeRules.XpNearRadius)
                    {
                        amount += ModeRules.XpHunterNearSurvivorPerSecond;
                        break;
                    }
                }
            }
            else
            {
                Character hunterChar = FindCharacter(State.HunterActor);
                if (hunterChar != null && Vector3.Distance(local.Center, hunterChar.Center) <= ModeRules.XpNearRadius)
                    amount += ModeRules.XpSurvivorNearHunterPerSecond;
            }
            AddXp(amount);
        }

        /// <summary>
        /// Ignores zero or negative amounts and does nothing at MaxLevel. Veteran multiplies the
        /// amount before rounding. XpPerLevel is indexed by _level - 1, so levels start at 1.
        /// Surplus carries over across several levels. For example, at level 1 with needs of 100
        /// and 150, adding 260 gives level 3 with 10 experience left.
        /// </summary>
        private void AddXp(int amount)
        {
            if (amount <= 0 || _level >= ModeRules.MaxLevel) return;
            bool veteran = State.HunterActor == LocalActor ? HasHunterPassive(HunterPassive.Veteran) : HasPassive(SurvivorPassive.Veteran);
            if (veteran) amount = Mathf.RoundToInt(amount * ModeRules.VeteranXpMultiplier);
            _xp += amount;
            int levelBefore = _level;
            while (_level < ModeRules.MaxLevel)
            {
                int need = ModeRules.XpPerLevel[_level - 1];
                if (_xp < need) break;
                _xp -= need;
                _level++;
                _pendingUpgrades++;
                Banner($"升级！Lv.{_level}");
                PeakModePlugin.Log?.LogInfo($"[xp] 升级到 Lv.{_level}，待选成长 {_pendingUpgrades}");
            }
            // At the level cap, leftover experience is discarded.
            if (_level >= ModeRules.MaxLevel) _xp = 0;
            if (_pendingUpgrades > 0)
            {
                // Clearing this flag when this call granted a level makes the next panel opening
                // roll fresh options for the new pending upgrades.
                if (_level > levelBefore) _upgradeOptionsRolled = false;
                Banner($"升级！Lv.{_level}　按 Alt 选择成长方向");
            }
        }

        /// <summary>
        /// New options are rolled only when upgrades are pending and none have been rolled yet.
        /// Closing and reopening the panel shows the same options until AddXp clears
        /// _upgradeOptionsRolled on a new level.
        /// </summary>
        private void OpenUpgradePanel()
        {
            if (_choosingUpgrade) return;
            _choosingUpgrade = true;
            if (_pendingUpgrades > 0 && !_upgradeOptionsRolled)
            {
                RollUpgradeOptions();
                _upgradeOptionsRolled = true;
            }
            PeakModePlugin.Log?.LogInfo($"[xp] 打开成长面板，待选 {_pendingUpgrades} 次");
        }

        /// <summary>
        /// The slow lasts longer with each item level: with a base of 2, 0.5 per level and level 3,
        /// it lasts 3.5 seconds. The percentage stays the same.
        /// </summary>
        internal void ApplyDartHunterSlow(int actor, int level = 0)
        {
            float seconds = ModeRules.DartHunterSlowSeconds + ModeRules.ItemDartSlowPerLevel * level;
            ApplyHunterSlow(actor, seconds, ModeRules.DartHunterSlowPercent, "dart");
            Banner($"被吹箭命中：移速 -{ModeRules.DartHunterSlowPercent:0}% " + $"{seconds:0.#} 秒");
        }

        /// <summary>
        /// Timers are keyed by actor and expire by comparison with Time.time; this code never
        /// removes the entries. Actor 0 always reports false.
        /// </summary>
        internal bool HasClimbDiscount(int actor) { return actor != 0 && _climbDiscountUntil.TryGetValue(actor, out float until) && Time.time < until; }
        internal bool HasClimbPenalty(int actor) { return actor != 0 && _climbPenaltyUntil.TryGetValue(actor, out float until) && Time.time < until; }
        /// <summary>
        /// A new penalty overwrites the old end time, so a shorter new penalty can cut an existing
        /// longer one short.
        /// </summary>
        internal void ApplyClimbPenalty(int actor, float seconds) { _climbPenaltyUntil[actor] = Time.time + seconds; }

        /// <summary>
        /// A slow is a negative speed modifier for any actor. The source tag is passed through to
        /// AddSpeedModifier.
        /// </summary>
        public void ApplyHunterSlow(int actor, float seconds, float percent, string source = "hunter_slow")
        {
            AddSpeedModifier(actor, -percent, seconds, source);
        }
    }
}
