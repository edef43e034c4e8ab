/*
 * Opens mod pages through REPOConfig's menu and reads the MenuLib elements in page order. The
 * tests check that this plugin lays out its own sections, that clicks reach its saved config, and
 * that another plugin's page is left to REPOConfig.
 */
using MenuLib.MonoBehaviors;
using repo_gambling_configure_obbetra;
using Xunit;

namespace RepoGamblingConfigure.Tests;

public class MenuTests : HostTest
{
    [Fact]
    public void Menu_ShowsThePluginsOwnPageAndClicksReachTheConfig()
    {
        // Elements keep their scroll-view order, and labels count too, so the indexes below are
        // positions on the page.
        var elements = REPOConfig.ConfigMenu.OpenModPage("obbetra.RepoGamblingConfigureRC").Elements;

        // Nine section labels, in page order.
        Assert.Equal(
            ["QOL", "Yellow Upgrade", "Orange Upgrade", "Blue Upgrade", "Green Upgrade", "Death", "Custom", "Mystery Shop Item Reward", "Developer"],
            elements.OfType<REPOLabel>().Select(label => label.gameObject.name));
        // Index 1 is the first control, directly under the "QOL" label.
        Assert.Equal("toggle Remove Player Count Repeat: on", elements[1].ToString());
        Assert.Equal("slider Wheel Price & Payout Multiplier (1-30): 1", elements[9].ToString());
        Assert.Equal("slider Shop Secret Spawn Chance (0-1): 0.25", elements[10].ToString());
        Assert.Equal("toggle Lucky Charm: on", elements[36].ToString());
        Assert.Equal("toggle Extended Logging: off", elements[^1].ToString());

        ((REPOToggle)elements[1]).SetState(false, true);
        ((REPOToggle)elements[36]).SetState(false, true);
        ((REPOSlider)elements[9]).SetValue(3f, true);
        ((REPOSlider)elements[10]).SetValue(0.5f, true);

        // The clicks above pass invokeCallback true, so the callbacks stored by MenuAPI fire.
        // Math.Round(0.5, 0) gives 0 under default to-even rounding, so the expected 0.5 shows
        // that the chance slider rounds to at least one decimal.
        string config = File.ReadAllText(Plugin.Config.ConfigFilePath);
        Assert.Contains("Remove Player Count Repeat = False", config);
        Assert.Contains("Lucky Charm = False", config);
        Assert.Equal(3, UpgradeDropConfig.WheelPriceMultiplier.Value);
        Assert.Equal(0.5f, UpgradeDropConfig.ShopSecretSpawnChance.Value);
    }

    [Fact]
    public void Menu_LeavesAnotherPluginsPageToREPOConfig()
    {
        // Binds a setting on the REPOGambling plugin's own config, so that plugin's page should
        // hold just this toggle.
        Gambling.Config.Bind("General", "Loud Wheel", true, "Plays the wheel loudly.");

        var page = REPOConfig.ConfigMenu.OpenModPage("DirtyGames.REPOGambling");

        // Assert.Single rules out any section labels or other elements being added to this page.
        Assert.Equal("toggle Loud Wheel: on", Assert.Single(page.Elements).ToString());
    }
}
