/*
 * Draws the mode's immediate-mode GUI overlays and builds the short texts they show. It covers the
 * three-card upgrade chooser with a growth summary, the hunter vote list, the airport toggle
 * panel, and labels for passives, phase and role. DrawUpgradeChoicePanel reads the controller's
 * rolled-upgrade fields and the local role to build a name, description and enabled flag for each
 * card. It passes these to DrawUpgradeCard, which paints the card and calls ChooseUpgrade when an
 * enabled card is clicked. Unity's GUI.color is global and tints everything drawn after it, so
 * every tinted fill here is followed by a reset to white before text is drawn.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Zorro.Core;
using PeakMode.Core;

namespace PeakMode.Runtime;

public partial class ModeController : MonoBehaviour
{
    /// <summary>
    /// Maps each survivor passive to a single-character glyph for the card's icon box. Any value
    /// without its own arm falls through to the default glyph, so a new enum member would share it.
    /// </summary>
    private static string SurvivorPassiveGlyph(SurvivorPassive p) => p switch
    {
        SurvivorPassive.Alert => "警",
        SurvivorPassive.Loner => "独",
        SurvivorPassive.Regen => "生",
        SurvivorPassive.Leader => "领",
        SurvivorPassive.Treasure => "宝",
        SurvivorPassive.Stress => "压",
        SurvivorPassive.Lightfoot => "轻",
        SurvivorPassive.EagleEye => "鹰",
        SurvivorPassive.LightLoad => "装",
        SurvivorPassive.Unity => "团",
        SurvivorPassive.Veteran => "练",
        SurvivorPassive.Flee => "兔",
        SurvivorPassive.Companionship => "伴",
        SurvivorPassive.Medic => "医",
        SurvivorPassive.Defiance => "抗",
        SurvivorPassive.Flinch => "惊",
        SurvivorPassive.HairTrigger => "触",
        _ => "药",
    };
    /// <summary>
    /// Hunter counterpart of the glyph map. HunterPassive.Veteran uses the same glyph as
    /// SurvivorPassive.Veteran, and any unlisted value gets the default glyph.
    /// </summary>
    private static string HunterPassiveGlyph(HunterPassive p) => p switch
    {
        HunterPassive.Bloodthirst => "血",
        HunterPassive.Chase => "猎",
        HunterPassive.GrievousWound => "伤",
        HunterPassive.Agility => "敏",
        HunterPassive.Silence => "静",
        HunterPassive.Pressure => "威",
        HunterPassive.HungryWolf => "狼",
        HunterPassive.Wrath => "怒",
        HunterPassive.Cripple => "残",
        HunterPassive.Veteran => "练",
        HunterPassive.Greed => "欲",
        HunterPassive.Curse => "咒",
        HunterPassive.Precision => "精",
        HunterPassive.Rot => "朽",
        _ => "暴",
    };

    /// <summary>
    /// Builds multi-line card text by interpolating ModeRules values, so the wording follows the
    /// tuning constants. Values with the ":0" format print as whole numbers, and those without a
    /// format print in default form. The LightLoad threshold is multiplied by WeightDisplayScale
    /// before display. Veteran shows (multiplier − 1) × 100, so a multiplier of 1.25 reads as +25%.
    /// Any value without its own arm gets the default radius-and-interval text.
    /// </summary>
    private static string PassiveDescription(SurvivorPassive p) => p switch
    {
        SurvivorPassive.Alert => $"猎人在 {ModeRules.PassiveRadius:0} 米内时\n"
            + $"移速 +{ModeRules.AlertMove:0}%，攀爬 +{ModeRules.AlertClimb:0}%",
        SurvivorPassive.Loner => $"{ModeRules.PassiveRadius:0} 米内没有其他求生者时\n"
            + $"移速 +{ModeRules.LonerMove:0}%，攀爬 +{ModeRules.LonerClimb:0}%",
        SurvivorPassive.Regen => $"每 {ModeRules.RegenIntervalSeconds} 秒\n降低 {ModeRules.RegenAmount} 点石化",
        SurvivorPassive.Leader => $"{ModeRules.PassiveRadius:0} 米内（含自己）\n"
            + $"移速 +{ModeRules.LeaderMove:0}%，攀爬消耗 -{ModeRules.LeaderStaminaReduction:0}%",
        SurvivorPassive.Treasure => $"开箱 +{ModeRules.TreasureStamina} 体力、+{ModeRules.TreasureChestXpBonus} 经验\n"
            + $"{ModeRules.TreasureSeconds:0} 秒 +{ModeRules.TreasureHaste:0}% 移速（不叠加）",
        SurvivorPassive.Stress => $"受伤后 {ModeRules.StressSeconds:0} 秒\n"
            + $"移速/攀爬 +{ModeRules.StressMove:0}%（{ModeRules.StressCooldownSeconds} 秒冷却）",
        SurvivorPassive.Lightfoot => "摔落伤害减半、阈值提升\n可长按空格蓄力跳",
        SurvivorPassive.EagleEye => $"猎人进入 {ModeRules.EagleEyeRadius:0} 米内\n"
            + $"每 {ModeRules.EagleEyeIntervalSeconds:0} 秒标记其位置 {ModeRules.EagleEyeDurationSeconds:0} 秒",
        SurvivorPassive.LightLoad => $"负重 ≤{ModeRules.LightLoadWeightThreshold * ModeRules.WeightDisplayScale:0} 时\n"
            + $"移速/攀爬 +{ModeRules.LightLoadMove:0}%",
        SurvivorPassive.Unity => $"按住右键拉人距离 +{ModeRules.UnityReachBonus:0} 米\n"
            + $"拉拽后双方移速/攀爬 +{ModeRules.UnityHaste:0}% / {ModeRules.UnitySeconds:0} 秒\n"
            + $"冷却 {ModeRules.UnityCooldownSeconds} 秒",
        SurvivorPassive.Veteran => $"经验获取量 +{(ModeRules.VeteranXpMultiplier - 1f) * 100f:0}%",
        SurvivorPassive.Flee => "死亡时若有存活队友\n传送至其位置并重置状态\n"
            + $"随后中毒 {ModeRules.FleePoison:0} / 浮空 {ModeRules.FleeFloatSeconds:0} 秒\n每局仅 1 次",
        SurvivorPassive.Companionship => $"{ModeRules.CompanionshipRadius:0} 米内每名其他求生者\n"
            + $"自身移速 +{ModeRules.CompanionshipMove:0}%、攀爬 +{ModeRules.CompanionshipClimb:0}%",
        SurvivorPassive.Medic => "绷带使用速度大幅提升\n自身使用的绷带回复量翻倍",
        SurvivorPassive.Defiance => $"{ModeRules.DefianceRadius:0} 米内无其他求生者时\n"
            + $"猎人体力消耗 +{ModeRules.DefianceStaminaCostPenalty:0}%\n"
            + $"体力回复 -{ModeRules.DefianceStaminaRegenPenalty:0}%（不叠加）",
        SurvivorPassive.Flinch => "队友被匕首命中时\n"
            + $"移速/攀爬 +{ModeRules.FlinchHastePercent:0}%，{ModeRules.FlinchSeconds:0} 秒\n"
            + $"冷却 {ModeRules.FlinchCooldownSeconds:0} 秒",
        SurvivorPassive.HairTrigger => "猎人禁锢结束时\n"
            + $"体力回满，移速 +{ModeRules.HairTriggerHastePercent:0}%\n"
            + $"持续 {ModeRules.HairTriggerSeconds:0} 秒",
        _ => $"每 {ModeRules.ElixirIntervalSeconds} 秒\n"
            + $"{ModeRules.ElixirRadius:0} 米内求生者 -{ModeRules.ElixirAmount} 异常",
    };

    /// <summary>
    /// Lays out a title, a subtitle and three cards in a centered row, then the growth summary in
    /// the top-left corner. The panel also serves as a read-only overview, because every card's
    /// enabled flag depends on a pending upgrade.
    /// </summary>
    void DrawUpgradeChoicePanel()
    {
        // With zero pending upgrades every card is drawn disabled, so no card draws a click
        // button.
        bool hasPending = _pendingUpgrades > 0;

        GUIStyle titleStyle = new(GUI.skin.label) { fontSize = 26, alignment = TextAnchor.MiddleCenter };
        titleStyle.normal.textColor = LightText;
        GUI.Label(new Rect(0f, Screen.height * 0.18f - 46f, Screen.width, 42f),
            hasPending ? "升级！选择成长方向" : "成长总览", titleStyle);

        GUIStyle subStyle = new(titleStyle) { fontSize = 18 };
        subStyle.normal.textColor = LightTextMuted;
        GUI.Label(new Rect(0f, Screen.height * 0.18f - 6f, Screen.width, 32f),
            hasPending ? "点击卡片或按 1 / 2 / 3；按 Alt 关闭面板，不会超时自动选择" : "当前没有待选升级；按 Alt 关闭面板", subStyle);

        // Total row width is 240 × 3 + 26 × 2 = 772, so on a 1920-wide screen the first card
        // starts at (1920 − 772) / 2 = 574.
        const float cardWidth = 240f, gap = 26f, total = cardWidth * 3f + gap * 2f;
        float left = (Screen.width - total) * 0.5f;
        // Subtracting 130, half the 260 card height, centers the cards vertically around 52% of
        // the screen height.
        float top = Screen.height * 0.52f - 130f;

        Character local = Character.localCharacter;
        bool isSurvivor = local != null && ModeUtil.IsSurvivor(local);
        var isHunter = local != null && IsHunter(local);
        // The survivor title is chosen in priority order: an improve roll first, then charge mode
        // or an upgrade roll, otherwise the charge offer. Anyone who is not a survivor gets the
        // skill title.
        var categoryName = isSurvivor ? (_rolledItemImprove ? "手持物改良" : (_itemChargeMode || _rolledItemUpgrade ? "手持物强化" : "手持物蓄能"))
            : "技能强化";
        var categoryDesc = "";
        var categoryEnabled = false;

        if (isSurvivor)
        {
            categoryEnabled = hasPending;
            // Description priority mirrors the title: improve summary, then level +1 while already
            // in charge mode, then level +1 for an upgrade roll, otherwise the offer to switch to
            // charges capped at ItemChargeMax.
            if (_rolledItemImprove) categoryDesc = ImproveSummary();
            else if (_itemChargeMode) categoryDesc = $"已蓄能：充能制（{_itemCharges}/{ModeRules.ItemChargeMax}）\n本次：等级 +1（当前 Lv.{_itemLevel}）";
            else if (_rolledItemUpgrade) categoryDesc = $"强化：手持物等级 +1\n当前等级 Lv.{_itemLevel}";
            else categoryDesc = $"蓄能：改为充能制\n冷却结束 +1 次，上限 {ModeRules.ItemChargeMax}";
        }
        else if (isHunter)
        {
            categoryEnabled = hasPending;
            // The checks run in this order: no skill chosen yet, already advanced (level +1),
            // upgrade roll (shows current level + 1), otherwise the advance description for the
            // current skill.
            if (!_skillChosen) categoryDesc = "请先选择猎人技能";
            else if (_hunterSkillAdvanced) categoryDesc = $"已进阶：{SkillName()} Lv.{_hunterSkillLevel}\n本次：等级 +1";
            else if (_rolledSkillUpgrade) categoryDesc = $"升级：{SkillName()} Lv.{_hunterSkillLevel + 1}";
            else categoryDesc = $"进阶：{SkillName()}\n{HunterSkillAdvanceDescription(_hunterSkill)}";
        }
        else
        {
            // With no local character, or one that is neither survivor nor hunter, the first card
            // is forced disabled with a no-role text.
            categoryName = "技能强化";
            categoryDesc = "尚无可用角色";
            categoryEnabled = false;
        }

        DrawUpgradeCard(UpgradeKind.ItemOrSkill, categoryName, categoryDesc, categoryEnabled,
            new Rect(left, top, cardWidth, 260f));

        // Option 1 is shown only when _rolledAttributeOption equals 1. Any other value shows
        // option 2.
        var attrName = _rolledAttributeOption == 1 ? "属性强化①" : "属性强化②";
        var attrDesc = _rolledAttributeOption == 1
            ? $"移速 +{ModeRules.UpgradeOpt1Speed:0}%\n体力回复 +{ModeRules.UpgradeOpt1StaminaRegen:0}%"
            : $"攀爬速度 +{ModeRules.UpgradeOpt2ClimbSpeed:0}%\n攀爬消耗 -{ModeRules.UpgradeOpt2ClimbReduction:0}%";
        DrawUpgradeCard(UpgradeKind.Attribute, attrName, attrDesc, hasPending,
            new Rect(left + cardWidth + gap, top, cardWidth, 260f));

        // Once the role's passive list reaches MaxPassives, the third card turns into an attribute
        // bonus. It uses the same two texts as the middle card, chosen by _rolledAttributeBonus,
        // with a fixed glyph.
        bool hunterPassivesFull = isHunter && _hunterPassives.Count >= ModeRules.MaxPassives;
        bool survivorPassivesFull = isSurvivor && _passives.Count >= ModeRules.MaxPassives;
        bool isAttributeUpgrade = hunterPassivesFull || survivorPassivesFull;
        string passiveCardName;
        string passiveCardDesc;
        string passiveIconGlyph = null;
        bool passiveCardEnabled;
        if (isAttributeUpgrade)
        {
            bool first = _rolledAttributeBonus == 1;
            passiveCardName = first ? "属性提升①" : "属性提升②";
            passiveCardDesc = first
                ? $"移速 +{ModeRules.UpgradeOpt1Speed:0}%\n体力回复 +{ModeRules.UpgradeOpt1StaminaRegen:0}%"
                : $"攀爬速度 +{ModeRules.UpgradeOpt2ClimbSpeed:0}%\n攀爬消耗 -{ModeRules.UpgradeOpt2ClimbReduction:0}%";
            passiveCardEnabled = hasPending;
            passiveIconGlyph = "属";
        }
        else if (isHunter)
        {
            // The hunter passive card names and describes the rolled passive only when one was
            // rolled this round.
            passiveCardName = _hasRolledHunterPassive ? "猎人被动：" + HunterPassiveName(_rolledHunterPassive) : "猎人被动";
            passiveCardDesc = _hasRolledHunterPassive
                ? HunterPassiveDescription(_rolledHunterPassive)
                : _hunterPassives.Count >= 10 ? "已获得全部猎人被动" : "本轮未刷出";
            passiveCardEnabled = hasPending && isHunter && _hasRolledHunterPassive;
            if (_hasRolledHunterPassive)
            {
                passiveIconGlyph = HunterPassiveGlyph(_rolledHunterPassive);
            }
        }
        else
        {
            passiveCardName = _hasRolledPassive ? "被动：" + PassiveName(_rolledPassive) : "被动技能";
            // A non-survivor sees the survivor-only text. A survivor with no roll sees the
            // all-owned text when EnablePassives is on, otherwise the not-enabled text.
            passiveCardDesc = !isSurvivor ? "求生者专属"
                : _hasRolledPassive ? PassiveDescription(_rolledPassive)
                : ModeRules.EnablePassives ? "已获得全部被动" : "未开放\n(EnablePassives=false)";
            // The card is clickable only when an upgrade is pending, the local character is a
            // survivor and a passive was actually rolled.
            passiveCardEnabled = hasPending && isSurvivor && _hasRolledPassive;
            if (_hasRolledPassive)
            {
                passiveIconGlyph = SurvivorPassiveGlyph(_rolledPassive);
            }
        }
        DrawUpgradeCard(UpgradeKind.Passive, passiveCardName, passiveCardDesc, passiveCardEnabled,
            new Rect(left + (cardWidth + gap) * 2f, top, cardWidth, 260f), passiveIconGlyph);
        // The summary sits in a fixed 500 × 300 box. A cream fill is drawn by tinting the white
        // texture, and the tint is reset before the text is drawn.
        Rect summaryRect = new(18f, 18f, 500f, 300f);
        GUI.color = new Color(0.97f, 0.91f, 0.76f, 0.88f);
        GUI.DrawTexture(summaryRect, Texture2D.whiteTexture);
        GUI.color = Color.white;
        DrawGrowthSummary(summaryRect);
    }

    /// <summary>
    /// Stacks text rows top to bottom using a running y offset. The rows are the title, four
    /// attribute bonuses, then either the item or the skill line, then the passive list.
    /// </summary>
    void DrawGrowthSummary(Rect rect)
    {
        GUIStyle title = new(GUI.skin.label)
        {
            fontSize = 22,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleLeft
        };
        title.normal.textColor = LightText;
        GUI.Label(new Rect(rect.x + 14f, rect.y + 10f, rect.width - 110f, 34f), "当前成长", title);

        GUIStyle attrTitle = new(GUI.skin.label)
        {
            fontSize = 18,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleLeft
        };
        attrTitle.normal.textColor = LightTextMuted;

        // Starting 46 pixels down clears the 34-pixel title row. Each later row advances y by a
        // fixed step.
        float y = rect.y + 46f;
        GUI.Label(new Rect(rect.x + 14f, y, rect.width - 28f, 28f), "属性", attrTitle);
        y += 27f;
        // The leading full-width space indents each bonus under its heading. Bonuses print as
        // whole-number percentages.
        GUI.Label(new Rect(rect.x + 14f, y, rect.width - 28f, 28f), $"　移速 +{_upgradeSpeedBonus:0}%", attrTitle);
        y += 26f;
        GUI.Label(new Rect(rect.x + 14f, y, rect.width - 28f, 28f), $"　攀爬消耗 -{_upgradeClimbReduction:0}%", attrTitle);
        y += 26f;
        GUI.Label(new Rect(rect.x + 14f, y, rect.width - 28f, 28f), $"　攀爬速度 +{_upgradeClimbSpeedBonus:0}%", attrTitle);
        y += 26f;
        GUI.Label(new Rect(rect.x + 14f, y, rect.width - 28f, 28f), $"　体力回复 +{_upgradeStaminaRegenBonus:0}%", attrTitle);
        y += 31f;

        // The item row takes precedence over the skill row: when _choiceMade is set, the hunter
        // skill line is not drawn.
        if (_choiceMade)
        {
            Item iconItem = RoleItems.PrefabFor(false, _survivorChoice);
            // Both the item and its UIData are null-checked. Without an icon only the light
            // background square is drawn.
            Texture2D itemIconTexture = iconItem != null && iconItem.UIData != null ? iconItem.UIData.GetIcon() : null;
            // The 70-pixel icon box sits in the top-right corner, and the icon is inset 4 pixels
            // on each side and scaled to fit.
            Rect iconBg = new(rect.xMax - 86f, rect.y + 12f, 70f, 70f);
            GUI.color = new Color(1f, 0.95f, 0.82f, 0.95f);
            GUI.DrawTexture(iconBg, Texture2D.whiteTexture);
            if (itemIconTexture != null)
            {
                GUI.color = Color.white;
                GUI.DrawTexture(new Rect(iconBg.x + 4f, iconBg.y + 4f, iconBg.width - 8f, iconBg.height - 8f),
                    itemIconTexture, ScaleMode.ScaleToFit);
            }
            GUI.color = Color.white;

            var itemTitle = $"手持物：{ItemChoiceName()} Lv.{_itemLevel}";
            if (_itemChargeMode) itemTitle += $"（蓄能 {_itemCharges}/{ModeRules.ItemChargeMax}）";
            // This row is 112 pixels narrower than the other rows.
            GUI.Label(new Rect(rect.x + 14f, y, rect.width - 112f, 30f), itemTitle, attrTitle);
            y += 32f;
        }
        else if (_skillChosen)
        {
            string skillLine = $"技能：{SkillName()} Lv.{_hunterSkillLevel}";
            if (_hunterSkillAdvanced) skillLine += "（已进阶）";
            GUI.Label(new Rect(rect.x + 14f, y, rect.width - 28f, 30f), skillLine, attrTitle);
            y += 32f;
        }

        // Survivor and hunter passives are merged into one comma-joined line. An empty list shows
        // a placeholder.
        List<string> passiveNames = new();
        foreach (var p in _passives) passiveNames.Add(PassiveName(p));
        foreach (var p in _hunterPassives) passiveNames.Add(HunterPassiveName(p));
        GUIStyle passiveStyle = new(attrTitle) { wordWrap = true };
        // Word wrap keeps long passive lists inside the 95-pixel-tall label. Text beyond that
        // height is clipped.
        GUI.Label(new Rect(rect.x + 14f, y, rect.width - 28f, 95f),
            "被动：" + (passiveNames.Count > 0 ? string.Join("、", passiveNames) : "暂无"), passiveStyle);
    }

    /// <summary>
    /// Paints in order a dark 3-pixel frame, an offset drop shadow, the fill, four 5-pixel border
    /// strips, an optional glyph box, then the title, body and key hint. An invisible full-size
    /// button is added last only for enabled cards.
    /// </summary>
    void DrawUpgradeCard(UpgradeKind kind, string name, string description, bool enabled, Rect rect, string iconGlyph = null)
    {
        bool hasIcon = !string.IsNullOrEmpty(iconGlyph);
        // The frame is 3 pixels larger on every side. The shadow after it is offset 3 right and 4
        // down.
        GUI.color = new Color(0.16f, 0.13f, 0.09f, 0.55f);
        GUI.DrawTexture(new Rect(rect.x - 3f, rect.y - 3f, rect.width + 6f, rect.height + 6f), Texture2D.whiteTexture);
        GUI.color = new Color(0.15f, 0.13f, 0.1f, 0.18f);
        GUI.DrawTexture(new Rect(rect.x + 3f, rect.y + 4f, rect.width, rect.height), Texture2D.whiteTexture);
        GUI.color = enabled ? LightCard : LightCardDisabled;
        GUI.DrawTexture(rect, Texture2D.whiteTexture);
        GUI.color = enabled ? LightBorder : new Color(0.66f, 0.64f, 0.6f, 1f);
        GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width, 5f), Texture2D.whiteTexture);
        GUI.DrawTexture(new Rect(rect.x, rect.yMax - 5f, rect.width, 5f), Texture2D.whiteTexture);
        GUI.DrawTexture(new Rect(rect.x, rect.y, 5f, rect.height), Texture2D.whiteTexture);
        GUI.DrawTexture(new Rect(rect.xMax - 5f, rect.y, 5f, rect.height), Texture2D.whiteTexture);
        GUI.color = Color.white;
        if (hasIcon)
        {
            // The 62-pixel glyph box is centered horizontally, 14 pixels below the card top, with
            // 2-pixel borders.
            Rect iconRect = new(rect.x + (rect.width - 62f) * 0.5f, rect.y + 14f, 62f, 62f);
            GUI.color = enabled ? LightCardSelected : LightCardDisabled;
            GUI.DrawTexture(iconRect, Texture2D.whiteTexture);
            GUI.color = enabled ? LightBorderSelected : LightTextFaint;
            GUI.DrawTexture(new Rect(iconRect.x, iconRect.y, iconRect.width, 2f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(iconRect.x, iconRect.yMax - 2f, iconRect.width, 2f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(iconRect.x, iconRect.y, 2f, iconRect.height), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(iconRect.xMax - 2f, iconRect.y, 2f, iconRect.height), Texture2D.whiteTexture);
            GUI.color = Color.white;
            GUIStyle glyphStyle = new(GUI.skin.label)
            {
                fontSize = 34,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter
            };
            glyphStyle.normal.textColor = enabled ? LightText : LightTextFaint;
            GUI.Label(iconRect, iconGlyph, glyphStyle);
        }
        GUIStyle titleStyle = new(GUI.skin.label) { fontSize = 24, alignment = TextAnchor.MiddleCenter };
        titleStyle.normal.textColor = enabled ? LightText : LightTextFaint;
        // With a glyph the title moves from 34 to 82 pixels down. The body moves from 96 to 122
        // and shrinks from 120 to 96 pixels tall.
        GUI.Label(new Rect(rect.x + 8f, rect.y + (hasIcon ? 82f : 34f), rect.width - 16f, 40f), name, titleStyle);
        GUIStyle bodyStyle = new(GUI.skin.label) { fontSize = 16, alignment = TextAnchor.UpperCenter, wordWrap = true };
        bodyStyle.normal.textColor = enabled ? LightTextMuted : LightTextFaint;
        GUI.Label(new Rect(rect.x + 16f, rect.y + (hasIcon ? 122f : 96f), rect.width - 32f, hasIcon ? 96f : 120f), description, bodyStyle);
        GUIStyle hintStyle = new(GUI.skin.label) { fontSize = 15, alignment = TextAnchor.MiddleCenter };
        hintStyle.normal.textColor = enabled ? LightBorderSelected : LightTextFaint;
        // The key number is (int)kind + 1. It matches the subtitle's 1 / 2 / 3 only if the
        // UpgradeKind values run 0, 1, 2 in card order. Disabled passive cards say unavailable,
        // and the other disabled cards say in development.
        var hint = enabled ? $"按 {(int)kind + 1} 或点击"
            : (kind == UpgradeKind.Passive ? "不可用" : "开发中");
        GUI.Label(new Rect(rect.x, rect.yMax - 46f, rect.width, 28f), hint, hintStyle);

        // Because of the short-circuit, GUI.Button is never called for a disabled card.
        // GUIStyle.none keeps the button invisible while the whole card rect stays clickable.
        if (enabled && GUI.Button(rect, GUIContent.none, GUIStyle.none))
        {
            ChooseUpgrade(kind);
        }
    }

    /// <summary>
    /// Height grows 34 pixels per player, so 4 players give 92 + 136 = 228. The box is centered
    /// horizontally at 20% of the screen height, but never less than 70 pixels from the top.
    /// </summary>
    void DrawVotePanel()
    {
        var players = PhotonNetwork.PlayerList;
        // Remaining time is clamped at zero, so the countdown never shows a negative value after
        // the phase deadline passes.
        float remain = Mathf.Max(0f, (float)(State.PhaseEndsAt - Now));
        float w = 460f, h = 92f + players.Length * 34f;
        Rect rect = new((Screen.width - w) * 0.5f, Mathf.Max(70f, Screen.height * 0.2f), w, h);
        GUI.Box(rect, string.Empty);
        GUILayout.BeginArea(new Rect(rect.x + 18f, rect.y + 10f, rect.width - 36f, rect.height - 20f));
        GUIStyle titleStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 21,
            alignment = TextAnchor.MiddleCenter
        };
        GUILayout.Label($"投票选猎人　剩余 {remain:0.0} 秒", titleStyle);
        GUIStyle hintStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 16,
            alignment = TextAnchor.MiddleCenter
        };
        GUILayout.Label("按数字键 1~N 投票（鼠标可用时也能点）", hintStyle);
        GUILayout.Space(4f);
        for (int i = 0; i < players.Length; i++)
        {
            Photon.Realtime.Player p = players[i];
            // Marks the row whose actor number equals the local actor's entry in _shownVotes. With
            // no entry, no row is marked.
            bool mine = _shownVotes.TryGetValue(LocalActor, out int votedActor) && votedActor == p.ActorNumber;
            // The number shown is the row's position in PhotonNetwork.PlayerList plus one, not the
            // actor number. A click sends the player's ActorNumber.
            if (GUILayout.Button($"{i + 1}. {p.NickName}" + (mine ? "   ✔" : ""), GUILayout.Height(28f)))
            {
                CastVote(p.ActorNumber);
            }
        }
        GUILayout.EndArea();
    }

    /// <summary>
    /// The master client's box is taller (132 versus 92 pixels) to fit the toggle and its note.
    /// Other clients see only a status line.
    /// </summary>
    void DrawAirportPanel()
    {
        bool master = PhotonNetwork.IsMasterClient;
        Rect rect = new Rect(16f, 16f, 360f, master ? 132f : 92f);
        GUI.Box(rect, string.Empty);
        GUILayout.BeginArea(new Rect(rect.x + 12f, rect.y + 8f, rect.width - 24f, rect.height - 16f));
        GUILayout.Label("PEAK 猎人模式");
        if (master)
        {
            bool toggled = GUILayout.Toggle(ModeEnabled, " 启用猎人模式");
            // Work runs only on the frame the toggle value changes: set the flag, enable or
            // disable State, broadcast and show a banner. After that ModeEnabled matches the
            // toggle again.
            if (toggled != ModeEnabled)
            {
                ModeEnabled = toggled;
                if (toggled) State.Enable();
                else State.Disable();
                BroadcastMode();
                Banner(toggled ? "已开启猎人模式" : "已关闭猎人模式");
            }
            GUILayout.Label("房主设置，对全房间生效");
        }
        else
        {
            // Non-master clients cannot change the mode here. They only see whether the master has
            // enabled it.
            GUILayout.Label(ModeEnabled ? "状态：房主已开启" : "状态：未开启（等待房主）");
        }
        GUILayout.Label("开局后先投票选出猎人");
        GUILayout.EndArea();
    }

    /// <summary>
    /// Any Phase value without its own arm shows the not-enabled text.
    /// </summary>
    string PhaseName() => State.Phase switch
    {
        Phase.Lobby => "等待开局",
        Phase.Voting => "投票选猎人",
        Phase.HeadStart => "求生者先手",
        Phase.Active => "猎杀进行中",
        Phase.Ended => "本局结束",
        _ => "未启用",
    };

    /// <summary>
    /// Returns empty text when there is no local actor (0) or while in the lobby.
    /// </summary>
    string RoleText()
    {
        if (LocalActor == 0) return "";
        if (State.Phase == Phase.Lobby) return "";
        // In solo test the role depends only on whether HunterActor is positive, without comparing
        // it to LocalActor.
        if (State.SoloTest)
            return State.HunterActor > 0 ? "你是猎人（单人调试）" : "你是求生者（单人调试）";
        // A HunterActor of 0 outside the lobby means the vote has not picked a hunter yet.
        if (State.HunterActor == 0) return "尚未选出猎人";
        return LocalActor == State.HunterActor ? "你是猎人" : "你是求生者";
    }
}
