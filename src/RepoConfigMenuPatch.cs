/*
 * Replaces the entry list REPOConfig would generate for this plugin's page with a hand-built
 * layout. A Harmony prefix on REPOConfig.ConfigMenu:CreateModEntries recognises the page by one
 * known QOL entry. It then appends headers, toggles, sliders and spacers in a fixed order, which
 * is also their on-screen order. Each control writes changes back through a setter or a config
 * entry's Value, and each starts from a current value. The helpers at the bottom all append to the
 * same scroll view, so no element is positioned by hand.
 */
using BepInEx.Configuration;
using HarmonyLib;
using MenuLib;
using MenuLib.MonoBehaviors;
using System;
using System.Reflection;
using UnityEngine;
using static repo_gambling_configure_obbetra.UpgradeDropConfig;

namespace repo_gambling_configure_obbetra;

// Shows the settings provided by this plugin in the MenuLib environment used
// by REPOConfig.
[HarmonyPatch]
internal static class RepoConfigMenuPatch
{
    private static MethodBase TargetMethod() =>
        AccessTools.Method("REPOConfig.ConfigMenu:CreateModEntries", [
            typeof(REPOPopupPage),
            typeof(ConfigEntryBase[])
        ]);

    /// <summary>
    /// Returning false makes Harmony skip REPOConfig's own CreateModEntries, so its default
    /// controls for this page are never built; every other page gets true and is built as usual.
    /// </summary>
    private static bool Prefix(
        REPOPopupPage modPage,
        ConfigEntryBase[] configEntryBases)
    {
        // REPOConfig calls this once for every mod/page. Only take over the page
        // holding this plugin's entries, leaving other mods completely untouched.
        if (!Array.Exists(configEntryBases,
                entry => entry.Definition.Section == "QOL" &&
                    entry.Definition.Key == "Remove Player Count Repeat"))
        {
            return true;
        }

        AddHeader(modPage, "QOL");
        AddToggle(
            modPage,
            "Remove Player\nCount Repeat",
            SetRemovePlayerCountRepeat,
            RemovePlayerCountRepeat.Value);
        AddToggle(
            modPage,
            "Replace Range At\nMax Range Upgrade",
            SetRemoveRangeAtTen,
            RemoveRangeAtTen.Value);
        AddToggle(
            modPage,
            "Try To Spawn Shop\nSecret (Host Controlled)",
            SetTrySpawnShopSecret,
            TrySpawnShopSecret.Value);
        AddToggle(
            modPage,
            "Include Death in\nMystery Prize",
            SetIncludeMysteryDeath,
            IncludeMysteryDeath.Value);
        AddToggle(
            modPage,
            "Include Random Monster\nin Mystery Prize",
            SetIncludeMysteryMonster,
            IncludeMysteryMonster.Value);
        AddToggle(
            modPage,
            "Use Full Mystery Shop Pool\n(Host Controlled)",
            SetUseFullMysteryShopPool,
            UseFullMysteryShopPool.Value);
        AddToggle(
            modPage,
            "Use Custom Monster Lines\n(Edit text in config)",
            MonsterVoiceConfig.SetUseCustomLines,
            MonsterVoiceConfig.UseCustomLines.Value);
        AddToggle(
            modPage,
            "Scale Wheel Price & Payouts\n(Host Controlled)",
            SetScaleWheelPrice,
            ScaleWheelPrice.Value);

        // Each slider sends its changes straight to its setter; the trailing 0f and 2f are the
        // same scroll-view spacing values that toggles use.
        modPage.AddElementToScrollView(
            parent => MenuAPI.CreateREPOSlider(
                "Wheel Price & Payout Multiplier",
                "Host controlled. Scales spin cost, cash prizes, and the extra Lose penalty.",
                SetWheelPriceMultiplier,
                parent,
                new Vector2(0, 0),
                1,
                30,
                WheelPriceMultiplier.Value,
                "×",
                "").rectTransform,
            0f,
            2f);

        modPage.AddElementToScrollView(
            parent => MenuAPI.CreateREPOSlider(
                "Shop Secret Spawn Chance",
                "Host controlled. Chance to add a second dead end.",
                SetShopSecretSpawnChance,
                parent,
                new Vector2(0, 0),
                0f,
                1f,
                2,
                ShopSecretSpawnChance.Value,
                "",
                "").rectTransform,
            0f,
            2f);

        // This spacer closes the QOL block; AddUpgrades adds its own spacer after each group, so
        // no extra spacer is needed between the upgrade groups.
        AddSectionSpacer(modPage);

        // An upgrade gets a toggle only if its Section equals one of these six names exactly; the
        // order of these calls is the order in which the groups appear.
        AddUpgrades(modPage, "Yellow Upgrade");
        AddUpgrades(modPage, "Orange Upgrade");
        AddUpgrades(modPage, "Blue Upgrade");
        AddUpgrades(modPage, "Green Upgrade");
        AddUpgrades(modPage, "Death");
        AddUpgrades(modPage, "Custom");
        AddHeader(modPage, "Mystery Shop Item Reward");
        // Adds one toggle per mystery-reward group, labelled with the entry's key; the lambda
        // writes the ConfigEntry directly, and foreach gives each iteration its own setting
        // variable.
        foreach (var setting in MysteryShopRewardConfig.GroupSettings)
        {
            AddToggle(
                modPage,
                setting.Definition.Key,
                enabled => setting.Value = enabled,
                setting.Value);
        }

        AddSectionSpacer(modPage);

        AddHeader(modPage, "Developer");
        AddToggle(
            modPage,
            "Extended Logging",
            SetExtendedLogging,
            ExtendedLogging.Value);

        UpgradeDropConfig.LogDetailed("Configure menu section spacing applied (30 px).");

        return false;
    }

    // Fixed pixel gap between menu sections.
    private static void AddSectionSpacer(REPOPopupPage page) =>
        page.AddElementToScrollView(
            parent => MenuAPI.CreateREPOSpacer(
                parent,
                default,
                new Vector2(0f, 30f)).rectTransform,
            0f,
            0f);

    /// <summary>
    /// Headers are added with a larger second spacing value (4) than the controls (2).
    /// </summary>
    private static void AddHeader(REPOPopupPage page, string text) =>
        page.AddElementToScrollView(
            parent => MenuAPI.CreateREPOLabel(text, parent).transform as RectTransform,
            0f,
            4f);

    private static void AddUpgrades(REPOPopupPage page, string section)
    {
        // The header is added even when no upgrade matches, which produces an empty titled group.
        AddHeader(page, section);
        for (var i = 0; i < Upgrades.Count; i++)
        {
            var upgrade = Upgrades[i];
            if (upgrade.Section != section)
                continue;

            // The lambda runs later, when the for loop's single shared i would already equal
            // Upgrades.Count; this copy keeps each toggle bound to its own upgrade index.
            var index = i;
            AddToggle(
                page,
                upgrade.Label,
                enabled => SetAllowed(index, enabled),
                IsSelected(index));
        }

        AddSectionSpacer(page);
    }

    /// <summary>
    /// value sets only the toggle's initial state; every later click is passed to onToggle.
    /// </summary>
    private static void AddToggle(
        REPOPopupPage page,
        string text,
        Action<bool> onToggle,
        bool value) =>
        page.AddElementToScrollView(
            parent => MenuAPI.CreateREPOToggle(
                text,
                onToggle,
                parent,
                defaultValue: value).transform as RectTransform,
            0f,
            2f);
}
