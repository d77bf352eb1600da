/*
 * Draws the mode's immediate-mode GUI panels and HUD pieces: the survivor item picker, the hunter
 * skill picker, the XP bar, the row of passive icons, an edge-clamped hunter marker, timed speed
 * and climb buff readouts, and an item charge string. The two pickers lay out three equal cards,
 * and each card has an invisible button that forwards a click to ChooseItem or ChooseSkill. The
 * passive row shares four parallel lists with RebuildPassiveLists, which refills them at most
 * every 0.1 s; the draw loop only reads them. Several readouts cache their formatted strings and
 * rebuild them only when the values change or a short timer expires, so they do not allocate a new
 * string every frame.
 */
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using PeakMode.Core;
using Photon.Pun;
using ExitGames.Client.Photon;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;
using Zorro.Core;

namespace PeakMode.Runtime
{
    public partial class ModeController : MonoBehaviour
    {
        /// <summary>
        /// Renders the survivor item choice screen: a countdown title, a hint line, and three cards
        /// whose descriptions are built from ModeRules values, so changing a rule changes the card
        /// text too.
        /// </summary>
        private void DrawItemChoicePanel()
        {
            // The countdown uses unscaled time since _choiceStartedAt and is clamped at 0. For
            // example, with 10 s allowed and 12 s elapsed it shows 0.0, not -2.0.
            float secondsLeft = Mathf.Max(0f, ModeRules.ChoiceSeconds - (Time.unscaledTime - this._choiceStartedAt));
            GUIStyle titleStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 26,
                alignment = TextAnchor.MiddleCenter
            };
            titleStyle.normal.textColor = ModeController.LightText;
            GUI.Label(new Rect(0f, Screen.height * 0.18f - 46f, Screen.width, 42f), string.Format("选择本局道具　剩余 {0:0.0} 秒", secondsLeft), titleStyle);
            GUIStyle hintStyle = new GUIStyle(titleStyle)
            {
                fontSize = 18
            };
            hintStyle.normal.textColor = ModeController.LightTextMuted;
            GUI.Label(new Rect(0f, Screen.height * 0.18f - 6f, Screen.width, 32f), "点击卡片选择，或按数字键 1 / 2 / 3", hintStyle);
            // 742 is three 230 px cards plus two 26 px gaps (690 + 52), so rowX centres the whole
            // row horizontally.
            float rowWidth = 742f;
            float rowX = (Screen.width - rowWidth) * 0.5f;
            // Puts the top of the 330 px cards at half the screen height minus 145, so the row's
            // centre sits 20 px below the screen centre.
            float rowY = Screen.height * 0.5f - 165f + 20f;
            this.DrawItemCard(SurvivorItemKind.Blowgun, "吹箭筒", string.Format("命中猎人 +{0} 困倦、减速 {1:0}%\n", ModeRules.DartDrowsy, ModeRules.DartHunterSlowPercent) + string.Format("命中队友清除 {0} 受伤\n", ModeRules.DartFriendlyHeal) + string.Format("冷却 {0} 秒", ModeRules.DartCooldownSeconds), RoleItems.Blowgun, new Rect(rowX, rowY, 230f, 330f));
            this.DrawItemCard(SurvivorItemKind.EnergyDrink, "运动饮料", string.Format("回复 {0} 点额外体力\n", ModeRules.DrinkStamina) + string.Format("移速 +{0:0}% / 攀爬 +{1:0}%\n", ModeRules.DrinkHastePercent, ModeRules.DrinkHasteClimbPercent) + string.Format("{0:0.#} 秒\n", ModeRules.DrinkHasteSeconds) + string.Format("冷却 {0} 秒", ModeRules.DrinkCooldownSeconds), RoleItems.EnergyDrink, new Rect(rowX + 230f + 26f, rowY, 230f, 330f));
            // 512 is two card widths plus two gaps (2 × 256), which places the third card directly
            // after the second.
            this.DrawItemCard(SurvivorItemKind.RescueClaw, "救援抓钩", "原版救援效果\n" + string.Format("使用后浮空 {0:0.#} 秒\n", ModeRules.ClawFloatSeconds) + string.Format("冷却 {0} 秒 / 无限耐久", ModeRules.ClawCooldownSeconds), RoleItems.RescueClaw, new Rect(rowX + 512f, rowY, 230f, 330f));
        }

        /// <summary>
        /// Draws one item card in layers: a dark outer frame, an offset drop shadow, the body, four
        /// 5 px border strips, the optional icon and three text lines, and finally a full-size
        /// click area.
        /// </summary>
        private void DrawItemCard(SurvivorItemKind kind, string name, string description, Item prefab, Rect rect)
        {
            // A card counts as selected only after a choice is made, so the kind that
            // _survivorChoice holds before any pick is not highlighted.
            bool selected = this._survivorChoice == kind && this._choiceMade;
            GUI.color = new Color(0.16f, 0.13f, 0.09f, 0.55f);
            // The frame is 3 px larger on every side than the card. The next fill is the same size
            // as the card, shifted by (3, 4), and acts as a soft shadow.
            GUI.DrawTexture(new Rect(rect.x - 3f, rect.y - 3f, rect.width + 6f, rect.height + 6f), Texture2D.whiteTexture);
            GUI.color = new Color(0.15f, 0.13f, 0.1f, 0.18f);
            GUI.DrawTexture(new Rect(rect.x + 3f, rect.y + 4f, rect.width, rect.height), Texture2D.whiteTexture);
            GUI.color = (selected ? ModeController.LightCardSelected : ModeController.LightCard);
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = (selected ? ModeController.LightBorderSelected : ModeController.LightBorder);
            // Top, bottom, left and right strips are drawn separately because IMGUI has no outline
            // primitive. Each uses the border colour that was just set.
            GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width, 5f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.x, rect.yMax - 5f, rect.width, 5f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.x, rect.y, 5f, rect.height), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.xMax - 5f, rect.y, 5f, rect.height), Texture2D.whiteTexture);
            // Resets the tint so the icon and later draws are not coloured by the border colour.
            GUI.color = Color.white;
            // The icon is looked up only when both the prefab and its UI data are present.
            // Otherwise no icon area is drawn and the text keeps its fixed offsets.
            Texture2D icon = ((prefab != null) && (prefab.UIData != null)) ? prefab.UIData.GetIcon() : null;
            if (icon != null)
            {
                GUI.DrawTexture(new Rect(rect.x + 45f, rect.y + 26f, rect.width - 90f, 150f), icon, ScaleMode.ScaleToFit);
            }
            GUIStyle nameStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 22,
                alignment = TextAnchor.MiddleCenter
            };
            nameStyle.normal.textColor = (selected ? ModeController.LightBorderSelected : ModeController.LightText);
            GUI.Label(new Rect(rect.x + 8f, rect.y + 186f, rect.width - 16f, 38f), name, nameStyle);
            GUIStyle descriptionStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 15,
                alignment = TextAnchor.UpperCenter,
                wordWrap = true
            };
            descriptionStyle.normal.textColor = ModeController.LightTextMuted;
            GUI.Label(new Rect(rect.x + 12f, rect.y + 224f, rect.width - 24f, 100f), description, descriptionStyle);
            GUIStyle footerStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 16,
                alignment = TextAnchor.MiddleCenter
            };
            footerStyle.normal.textColor = ModeController.LightTextFaint;
            // The key number shown is the enum's integer value plus one, so a kind whose value is
            // 0 shows key 1.
            GUI.Label(new Rect(rect.x, rect.yMax - 32f, rect.width, 28f), selected ? "已选择" : (("按 " + ((int)(kind + 1)).ToString()) + " 或点击"), footerStyle);
            // The transparent button is drawn last and covers the whole card, so a click anywhere
            // on it, text included, calls ChooseItem.
            if (GUI.Button(rect, GUIContent.none, GUIStyle.none))
            {
                this.ChooseItem(kind);
            }
        }
        
        /// <summary>
        /// Draws the hunter skill picker with the same title, hint and three-card layout as the
        /// item picker. The descriptions are built from the skill values in ModeRules.
        /// </summary>
        private void DrawSkillChoicePanel()
        {
            // This countdown is measured against _skillWindowUntil in scaled game time, unlike the
            // item picker's unscaled timer, and is also clamped at 0.
            float secondsLeft = Mathf.Max(0f, this._skillWindowUntil - Time.time);
            GUIStyle titleStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 26,
                alignment = TextAnchor.MiddleCenter
            };
            titleStyle.normal.textColor = ModeController.LightText;
            GUI.Label(new Rect(0f, Screen.height * 0.18f - 46f, Screen.width, 42f), string.Format("选择猎人技能　剩余 {0:0.0} 秒", secondsLeft), titleStyle);
            GUIStyle hintStyle = new GUIStyle(titleStyle)
            {
                fontSize = 18
            };
            hintStyle.normal.textColor = ModeController.LightTextMuted;
            GUI.Label(new Rect(0f, Screen.height * 0.18f - 6f, Screen.width, 32f), "点击卡片选择，或按数字键 1 / 2 / 3", hintStyle);
            float rowWidth = 742f;
            float rowX = (Screen.width - rowWidth) * 0.5f;
            float rowY = Screen.height * 0.5f - 165f + 20f;
            this.DrawSkillCard(HunterSkill.Teleport, "传送", "Z 键", string.Format("传送至最近求生者位置\n落地后浮空 {0:0.#} 秒\n", ModeRules.TeleportFloatSeconds) + string.Format("移速 -{0:0}% 持续同样时间\n", ModeRules.TeleportSlowPercent) + "对方收到提示\n" + string.Format("冷却 {0} 秒", ModeRules.TeleportCooldownSeconds), new Rect(rowX, rowY, 230f, 330f));
            this.DrawSkillCard(HunterSkill.Invisibility, "隐身", "Z 键", string.Format("移速 +{0:0}%，{1:0.#} 秒内线性衰减到 0\n", ModeRules.InvisSpeedStartPercent, ModeRules.InvisMaxSeconds) + "隐身且不触发求生者音效\n攻击立即破隐并失去加成\n" + string.Format("冷却 {0} 秒", ModeRules.InvisCooldownSeconds), new Rect(rowX + 230f + 26f, rowY, 230f, 330f));
            this.DrawSkillCard(HunterSkill.Agility, "灵巧", "双击空格", "非攀爬状态下向前突进\n" + string.Format("随后 {0:0.#} 秒移速 +{1:0}%\n", ModeRules.AgilityHasteSeconds, ModeRules.AgilityHastePercent) + string.Format("冷却 {0} 秒", ModeRules.AgilityCooldownSeconds), new Rect(rowX + 512f, rowY, 230f, 330f));
        }
        
        /// <summary>
        /// Draws one skill card with the same frame, shadow, body and border layers as an item
        /// card. In place of an icon it shows a larger name and a key hint line above the
        /// description.
        /// </summary>
        private void DrawSkillCard(HunterSkill skill, string name, string keyHint, string description, Rect rect)
        {
            // As with items, highlighting needs both _skillChosen and a matching _hunterSkill.
            bool selected = this._skillChosen && this._hunterSkill == skill;
            GUI.color = new Color(0.16f, 0.13f, 0.09f, 0.55f);
            GUI.DrawTexture(new Rect(rect.x - 3f, rect.y - 3f, rect.width + 6f, rect.height + 6f), Texture2D.whiteTexture);
            GUI.color = new Color(0.15f, 0.13f, 0.1f, 0.18f);
            GUI.DrawTexture(new Rect(rect.x + 3f, rect.y + 4f, rect.width, rect.height), Texture2D.whiteTexture);
            GUI.color = (selected ? ModeController.LightCardSelected : ModeController.LightCard);
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = (selected ? ModeController.LightBorderSelected : ModeController.LightBorder);
            GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width, 5f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.x, rect.yMax - 5f, rect.width, 5f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.x, rect.y, 5f, rect.height), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.xMax - 5f, rect.y, 5f, rect.height), Texture2D.whiteTexture);
            GUI.color = Color.white;
            GUIStyle nameStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 26,
                alignment = TextAnchor.MiddleCenter
            };
            nameStyle.normal.textColor = (selected ? ModeController.LightBorderSelected : ModeController.LightText);
            GUI.Label(new Rect(rect.x + 8f, rect.y + 28f, rect.width - 16f, 40f), name, nameStyle);
            GUIStyle keyHintStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 17,
                alignment = TextAnchor.MiddleCenter
            };
            keyHintStyle.normal.textColor = ModeController.LightTextFaint;
            GUI.Label(new Rect(rect.x + 8f, rect.y + 70f, rect.width - 16f, 26f), keyHint, keyHintStyle);
            GUIStyle descriptionStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 15,
                alignment = TextAnchor.UpperCenter,
                wordWrap = true
            };
            descriptionStyle.normal.textColor = ModeController.LightTextMuted;
            GUI.Label(new Rect(rect.x + 14f, rect.y + 112f, rect.width - 28f, 170f), description, descriptionStyle);
            // The footer copies the key hint style, including its faint colour, and only changes
            // the font size.
            GUIStyle footerStyle = new GUIStyle(keyHintStyle)
            {
                fontSize = 16
            };
            footerStyle.normal.textColor = ModeController.LightTextFaint;
            // Shows the skill's enum integer value plus one as the number key.
            GUI.Label(new Rect(rect.x, rect.yMax - 36f, rect.width, 28f), selected ? "已选择" : (("按 " + ((int)(skill + 1)).ToString()) + " 或点击"), footerStyle);
            // This is an invisible full-card click target that calls ChooseSkill. It is drawn
            // after the labels so it covers them.
            if (GUI.Button(rect, GUIContent.none, GUIStyle.none))
            {
                this.ChooseSkill(skill);
            }
        }
        
        /// <summary>
        /// Draws the level and XP line at height y, with a 320 px progress bar 34 px below it.
        /// </summary>
        private void DrawXpBar(float y)
        {
            // Once the level reaches MaxLevel, the last XpPerLevel entry is used. Below that, the
            // entry at index _level - 1 is the current threshold, which relies on _level being at
            // least 1.
            bool atMaxLevel = this._level >= ModeRules.MaxLevel;
            int levelXpNeeded = atMaxLevel ? ModeRules.XpPerLevel[ModeRules.XpPerLevel.Length - 1] : ModeRules.XpPerLevel[this._level - 1];
            // The label string is rebuilt only when the level or XP differs from the cached
            // values, or on the first call.
            if (this._xpLabel == null || this._xpLabelLevel != this._level || this._xpLabelXp != this._xp)
            {
                this._xpLabelLevel = this._level;
                this._xpLabelXp = this._xp;
                this._xpLabel = (atMaxLevel ? ("Lv." + this._level + "  MAX") : ("Lv." + this._level + "  经验 " + this._xp + "/" + levelXpNeeded));
            }
            // The text is drawn before the bar, and the bar's background is a semi-transparent
            // black strip of the full bar width.
            DrawHudText(new Rect(16f, y, 520f, 34f), this._xpLabel, false);
            Rect rect = new Rect(16f, y + 34f, 320f, 12f);
            GUI.color = new Color(0f, 0f, 0f, 0.45f);
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            // Max(1, levelXpNeeded) avoids dividing by a zero threshold, and Clamp01 caps overflow.
            // For example, 30 of 120 xp gives 0.25, which fills 80 of the 320 px.
            float fill = atMaxLevel ? 1f : Mathf.Clamp01(this._xp / Mathf.Max(1f, levelXpNeeded));
            GUI.color = new Color(0.96f, 0.78f, 0.24f, 0.95f);
            GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width * fill, rect.height), Texture2D.whiteTexture);
            GUI.color = Color.white;
        }
        //绘制增益图标
        private static void EnsurePassiveStyles()
        {
            // The styles are cached in static fields, keyed on the current GUI.skin. They are
            // recreated only when the skin object changes or before they first exist.
            if ((ModeController._passiveSkin == GUI.skin) && (ModeController._passiveGlyphStyle != null))
            {
                return;
            }
            ModeController._passiveSkin = GUI.skin;
            // The cooldown style and the stack style are copied from the glyph style, keeping its
            // bold, centred setup, and then change size and colour.
            ModeController._passiveGlyphStyle = new GUIStyle(GUI.skin.label) { fontSize = 22, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            ModeController._passiveGlyphStyle.normal.textColor = ModeController.LightText;
            ModeController._passiveCdStyle = new GUIStyle(ModeController._passiveGlyphStyle) { fontSize = 14 };
            ModeController._passiveCdStyle.normal.textColor = Color.white;
            ModeController._passiveStackStyle = new GUIStyle(ModeController._passiveGlyphStyle) { fontSize = 11 };
            ModeController._passiveStackStyle.normal.textColor = new Color(1f, 0.82f, 0.35f);
        }

        /// <summary>
        /// Draws the local player's passive tiles at the given y and advances y by 46. Nothing is
        /// drawn and y stays the same when the player is neither the hunter nor a survivor, or when
        /// there are no passives.
        /// </summary>
        private void DrawPassiveIcons(ref float y)
        {
            // Survivor and hunter are exclusive here: the survivor flag also requires that the
            // local actor is not the hunter.
            bool survivor = (this.LocalActor != State.HunterActor) && ModeUtil.IsSurvivor(Character.localCharacter);
            bool hunter = this.LocalActor == State.HunterActor;
            if (!survivor && !hunter)
            {
                return;
            }
            ModeController.EnsurePassiveStyles();
            // The passive lists and their per-frame strings are rebuilt once every 100 ms.
            List<string> passiveGlyphs = this._passiveGlyphs;
            List<bool> passiveActive = this._passiveActive;
            if (Time.time >= this._nextPassiveRebuild)
            {
                // The next rebuild is scheduled before rebuilding, giving at most one refresh
                // every 0.1 s of scaled time.
                this._nextPassiveRebuild = Time.time + 0.1f;
                this.RebuildPassiveLists(survivor);
            }
            if (passiveGlyphs.Count == 0)
            {
                return;
            }
            float x = 16f;
            // The four lists are filled together, one entry per passive, so index i refers to the
            // same passive in each list.
            for (int i = 0; i < passiveGlyphs.Count; i++)
            {
                // Tiles are 38 px square and placed 42 px apart, leaving a 4 px gap. For example,
                // the third tile starts at x = 16 + 84 = 100.
                Rect tileRect = new Rect(x, y, 38f, 38f);
                // 资源包风格：米白底 + 深色厚框；激活时边框加粗且金色。
                GUI.color = new Color(0.97f, 0.91f, 0.76f, 0.92f);
                GUI.DrawTexture(tileRect, Texture2D.whiteTexture);
                // An active passive gets a 4 px gold border. An inactive one gets a thinner 2 px
                // brown border.
                float borderThickness = passiveActive[i] ? 4f : 2f;
                GUI.color = passiveActive[i] ? ModeController.LightBorderSelected : new Color(0.72f, 0.55f, 0.28f, 0.95f);
                GUI.DrawTexture(new Rect(tileRect.x, tileRect.y, tileRect.width, borderThickness), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(tileRect.x, tileRect.yMax - borderThickness, tileRect.width, borderThickness), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(tileRect.x, tileRect.y, borderThickness, tileRect.height), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(tileRect.xMax - borderThickness, tileRect.y, borderThickness, tileRect.height), Texture2D.whiteTexture);
                GUI.color = Color.white;
                GUIStyle glyphStyle = ModeController._passiveGlyphStyle;
                // The shared static style's text colour is set again each frame before use.
                glyphStyle.normal.textColor = ModeController.LightText;
                GUI.Label(tileRect, passiveGlyphs[i], glyphStyle);
                // A cooldown takes precedence over the stack badge: the tile is darkened and shows
                // the seconds left, and only when there is no cooldown is the stack text drawn.
                string cooldownText = this._passiveCdTexts[i];
                if (cooldownText != null)
                {
                    GUI.color = new Color(0f, 0f, 0f, 0.55f);
                    GUI.DrawTexture(tileRect, Texture2D.whiteTexture);
                    GUI.color = Color.white;
                    GUI.Label(tileRect, cooldownText, ModeController._passiveCdStyle);
                }
                else
                {
                    string stackText = this._passiveStackTexts[i];
                    if (stackText != null)
                    {
                        // The badge is a 15 px strip along the tile's bottom edge.
                        Rect badgeRect = new Rect(tileRect.x, tileRect.yMax - 15f, tileRect.width, 15f);
                        GUI.color = new Color(0.12f, 0.08f, 0.03f, 0.78f);
                        GUI.DrawTexture(badgeRect, Texture2D.whiteTexture);
                        GUI.color = Color.white;
                        GUI.Label(badgeRect, stackText, ModeController._passiveStackStyle);
                    }
                }
                x += 42f;
            }
            y += 46f;
        }

        // ===== Passive/skill HUD indicators (survivors + hunter) =====
        private void RebuildPassiveLists(bool survivor)
        {
            // All four lists are cleared first so they can be refilled in matching order.
            this._passiveGlyphs.Clear();
            this._passiveCdTexts.Clear();
            this._passiveStackTexts.Clear();
            this._passiveActive.Clear();
            if (survivor)
            {
                Character local = Character.localCharacter;
                // The hunter character may be absent. In that case Alert stays inactive, and the
                // null is also passed to DefianceActive.
                Character hunter = FindCharacter(State.HunterActor);
                foreach (SurvivorPassive passive in this._passives)
                {
                    this._passiveGlyphs.Add(SurvivorPassiveGlyph(passive));
                    float cooldownLeft = 0f;
                    // Only Stress, Unity, Regen and Elixir have cooldown timers here. Every other
                    // survivor passive keeps 0 and gets no cooldown text.
                    if (passive == SurvivorPassive.Stress) cooldownLeft = Mathf.Max(0f, this._nextStressAt - Time.time);
                    else if (passive == SurvivorPassive.Unity) cooldownLeft = Mathf.Max(0f, this._nextUnityAt - Time.time);
                    else if (passive == SurvivorPassive.Regen) cooldownLeft = Mathf.Max(0f, this._nextRegenAt - Time.time);
                    else if (passive == SurvivorPassive.Elixir) cooldownLeft = Mathf.Max(0f, this._nextElixirAt - Time.time);
                    // Cooldowns of 0.1 s or less show no number. Longer ones are rounded up, so
                    // 2.3 s displays as 3.
                    this._passiveCdTexts.Add(cooldownLeft > 0.1f ? Mathf.CeilToInt(cooldownLeft).ToString() : null);
                    // Survivor passives never show a stack badge.
                    this._passiveStackTexts.Add(null);
                    bool active = false;
                    if (passive == SurvivorPassive.Alert)
                    {
                        // Alert is lit while the hunter's centre is within PassiveRadius of the
                        // local player's centre.
                        active = hunter != null && Vector3.Distance(local.Center, hunter.Center) <= ModeRules.PassiveRadius;
                    }
                    else if (passive == SurvivorPassive.Loner)
                    {
                        // Loner is lit only when the nearby survivor count within PassiveRadius is
                        // zero.
                        active = this.CountNearbySurvivors(local, ModeRules.PassiveRadius, false) == 0;
                    }
                    else if (passive == SurvivorPassive.Leader)
                    {
                        active = this.HasLeaderAura(local);
                    }
                    else if (passive == SurvivorPassive.Treasure)
                    {
                        active = Time.time < this._treasureUntil;
                    }
                    else if (passive == SurvivorPassive.Stress)
                    {
                        active = Time.time < this._stressUntil;
                    }
                    else if (passive == SurvivorPassive.EagleEye)
                    {
                        active = Time.time < this._eagleEyeUntil;
                    }
                    else if (passive == SurvivorPassive.LightLoad)
                    {
                        active = this.IsLightLoad(local);
                    }
                    else if (passive == SurvivorPassive.Companionship)
                    {
                        active = this.CountNearbySurvivors(local, ModeRules.CompanionshipRadius, false) > 0;
                    }
                    else if (passive == SurvivorPassive.Defiance)
                    {
                        active = this.DefianceActive(hunter);
                    }
                    else if (passive == SurvivorPassive.Unity)
                    {
                        float unityEnd;
                        // Unity reads the local actor's end time from a dictionary and stays
                        // inactive when there is no entry.
                        active = this._unityUntil.TryGetValue(this.LocalActor, out unityEnd) && Time.time < unityEnd;
                    }
                    else if (passive == SurvivorPassive.Flinch)
                    {
                        active = Time.time < this._flinchUntil;
                    }
                    else if (passive == SurvivorPassive.HairTrigger)
                    {
                        active = Time.time < this._hairTriggerUntil;
                    }
                    this._passiveActive.Add(active);
                }
            }
            else
            {
                foreach (HunterPassive passive in this._hunterPassives)
                {
                    this._passiveGlyphs.Add(HunterPassiveGlyph(passive));
                    float cooldownLeft = 0f;
                    // Among hunter passives, only Chase and Brutality have cooldown timers.
                    if (passive == HunterPassive.Chase) cooldownLeft = Mathf.Max(0f, this._nextChaseAt - Time.time);
                    else if (passive == HunterPassive.Brutality) cooldownLeft = Mathf.Max(0f, this._nextBrutalityAt - Time.time);
                    this._passiveCdTexts.Add(cooldownLeft > 0.1f ? Mathf.CeilToInt(cooldownLeft).ToString() : null);
                    // Only HungryWolf has stacks. For example, 3 stacks with a maximum of 5 shows
                    // the badge "x3/5", and 0 stacks shows no badge.
                    int stacks = passive == HunterPassive.HungryWolf ? this._wolfStacks : 0;
                    this._passiveStackTexts.Add(stacks > 0 ? ("x" + stacks + "/" + ModeRules.WolfMaxStacks) : null);
                    bool active = false;
                    if (passive == HunterPassive.Bloodthirst) active = Time.time < this._bloodthirstUntil;
                    else if (passive == HunterPassive.Chase) active = Time.time < this._chaseUntil;
                    else if (passive == HunterPassive.Brutality) active = Time.time < this._brutalityUntil;
                    else if (passive == HunterPassive.HungryWolf) active = stacks > 0;
                    else if (passive == HunterPassive.Greed) active = this.CountNearbySurvivors(Character.localCharacter, ModeRules.GreedRadius, false) > 0;
                    else if (passive == HunterPassive.Wrath) active = Time.time < this._wrathUntil;
                    else if (passive == HunterPassive.Rot) active = this._rotMarked.Count > 0;
                    this._passiveActive.Add(active);
                }
            }
        }

        /// <summary>
        /// Draws an orange square and a distance label at the hunter's screen position, clamped to
        /// the screen edges. It returns early when either character or a camera is missing.
        /// </summary>
        private void DrawEagleEyeMarker()
        {
            Character hunter = FindCharacter(State.HunterActor);
            Character local = Character.localCharacter;
            if (hunter == null || local == null)
            {
                return;
            }
            Camera cam = Camera.main;
            // When Camera.main is absent, it looks for a Camera on MainCamera.instance, first on
            // the object and then among its children, including inactive ones.
            if (cam == null && MainCamera.instance != null)
            {
                cam = MainCamera.instance.GetComponent<Camera>();
                if (cam == null) cam = MainCamera.instance.GetComponentInChildren<Camera>(true);
            }
            if (cam == null)
            {
                return;
            }
            Vector3 screen = cam.WorldToScreenPoint(hunter.Center);
            // A point behind the camera projects with z <= 0 and mirrored coordinates. Flipping x
            // and y puts the marker on the side the hunter is actually on.
            if (screen.z <= 0f)
            {
                screen.x = Screen.width - screen.x;
                screen.y = Screen.height - screen.y;
            }
            // The marker is kept at least 30 px inside the screen. For example, on a 1920 px wide
            // screen an x of 2100 becomes 1890.
            float mx = Mathf.Clamp(screen.x, 30f, Screen.width - 30f);
            float my = Mathf.Clamp(screen.y, 30f, Screen.height - 30f);
            Rect dot = new Rect(mx - 8f, my - 8f, 16f, 16f);
            GUI.color = new Color(1f, 0.35f, 0.1f, 0.95f);
            GUI.DrawTexture(dot, Texture2D.whiteTexture);
            GUI.color = Color.white;
            GUIStyle label = new GUIStyle(GUI.skin.label) { fontSize = 16, fontStyle = FontStyle.Bold };
            label.normal.textColor = new Color(1f, 0.35f, 0.1f, 1f);
            // The label shows the straight-line world distance rounded to a whole number.
            float dist = Vector3.Distance(local.Center, hunter.Center);
            GUI.Label(new Rect(mx + 12f, my - 8f, 180f, 28f), string.Format("鹰眼 {0:0}m", dist), label);
        }
        /// <summary>
        /// Draws the movement buff line at y, plus a draining bar when the buff has a duration, and
        /// advances y past whatever it drew.
        /// </summary>
        private void DrawMovementBuff(ref float y)
        {
            float bonus;
            float left;
            float total;
            if (!this.TryGetMovementBuff(out bonus, out left, out total))
            {
                return;
            }
            // The text is reformatted at most every 0.1 s of unscaled time, so the seconds shown
            // change in 0.1 s steps.
            if (Time.unscaledTime >= this._nextMovementBuffText)
            {
                this._nextMovementBuffText = Time.unscaledTime + 0.1f;
                // A total duration above 0.01 counts as a timed buff that shows seconds left.
                // Otherwise only the bonus percentage is shown.
                this._movementBuffText = ((total > 0.01f) ? string.Format("移速增益 +{0:0}%　剩余 {1:0.0} 秒", bonus, left) : string.Format("移速增益 +{0:0}%", bonus));
            }
            DrawHudText(new Rect(16f, y, 900f, 34f), this._movementBuffText, false);
            // The text takes 32 px. A timed buff adds another 20 px for its 10 px bar.
            y += 32f;
            if (total > 0.01f)
            {
                Rect rect = new Rect(16f, y, 260f, 10f);
                GUI.color = new Color(0f, 0f, 0f, 0.45f);
                GUI.DrawTexture(rect, Texture2D.whiteTexture);
                GUI.color = new Color(0.35f, 0.95f, 0.45f, 0.95f);
                // The fill is the fraction of time left. For example, 2 s left of 8 s gives 0.25,
                // which fills 65 of the 260 px.
                float fill = Mathf.Clamp01(left / Mathf.Max(0.01f, total));
                GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width * fill, rect.height), Texture2D.whiteTexture);
                GUI.color = Color.white;
                y += 20f;
            }
        }

        /// <summary>
        /// Same layout and caching as the movement buff, but for the climb bonus, with a blue bar.
        /// </summary>
        private void DrawClimbBuff(ref float y)
        {
            float bonus;
            float left;
            float total;
            if (!this.TryGetClimbBuff(out bonus, out left, out total))
            {
                return;
            }
            if (Time.unscaledTime >= this._nextClimbBuffText)
            {
                this._nextClimbBuffText = Time.unscaledTime + 0.1f;
                // A total duration above 0.01 counts as timed and includes the seconds left.
                // Otherwise only the percentage is shown.
                this._climbBuffText = ((total > 0.01f) ? string.Format("攀爬增益 +{0:0}%　剩余 {1:0.0} 秒", bonus, left) : string.Format("攀爬增益 +{0:0}%", bonus));
            }
            DrawHudText(new Rect(16f, y, 900f, 34f), this._climbBuffText, false);
            y += 32f;
            if (total > 0.01f)
            {
                Rect rect = new Rect(16f, y, 260f, 10f);
                GUI.color = new Color(0f, 0f, 0f, 0.45f);
                GUI.DrawTexture(rect, Texture2D.whiteTexture);
                GUI.color = new Color(0.35f, 0.8f, 1f, 0.95f);
                // The divisor is at least 0.01 so the fill stays finite, and it is clamped to
                // 0..1.
                float fill = Mathf.Clamp01(left / Mathf.Max(0.01f, total));
                GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width * fill, rect.height), Texture2D.whiteTexture);
                GUI.color = Color.white;
                y += 20f;
            }
        }
        /// <summary>
        /// Returns the survivor's item charge line, or null when charge mode is off, there is no
        /// local actor, the local player is the hunter, or no item has been chosen yet.
        /// </summary>
        private string ItemChargeText()
        {
            if (!_itemChargeMode || LocalActor == 0 || State.HunterActor == LocalActor || !this._choiceMade)
            {
                return null;
            }
            string text = ItemChoiceName() + $" 充能：{_itemCharges}/{ModeRules.ItemChargeMax}";
            // At full charges there is nothing to count down, so the time suffix is left off.
            if (_itemCharges >= ModeRules.ItemChargeMax)
            {
                return text;
            }
            // Otherwise the seconds until _nextChargeAt are appended with one decimal and clamped
            // at 0, for example "(3.4 秒)".
            return text + $"（{Mathf.Max(0f, _nextChargeAt - Time.time):0.0} 秒）";
        }

    }
}
