/*
 * Checks the Shop Item mystery prize: which stock items it can award and announce, how the full
 * pool widens the draw, which items it keeps out, and how category and per-item weights are worked
 * out and replaced when their settings are invalid. Each test changes settings and then calls
 * Level() so the change takes effect. OnlyGroups and Item are shared helpers for picking the
 * enabled groups and fetching a game item by name.
 */
using repo_gambling_configure_obbetra;
using Xunit;
using Kind = repo_gambling_configure_obbetra.MysteryShopRewardConfig.Kind;

namespace RepoGamblingConfigure.Tests;

public class ShopItemTests : HostTest
{
    /// <summary>
    /// Turns on exactly the groups whose setting key is in the list and turns every other group
    /// off, then starts a level so the new set is used.
    /// </summary>
    private static void OnlyGroups(params string[] groups)
    {
        foreach (var setting in MysteryShopRewardConfig.GroupSettings)
            setting.Value = groups.Contains(setting.Definition.Key);
        Level();
    }

    private static Item Item(string name) => StatsManager.instance.itemDictionary[name];

    [Fact]
    public void ShopItemPrize_AwardsAndAnnouncesAnItemFromTheShopsStock()
    {
        // With the default settings, all 20 spins award and announce an item, and Shotgun and
        // Frying Pan are never among them.
        Spin("Shop Item", times: 20);

        Assert.Equal(20, Count("Mystery Prize awarded "));
        Assert.Equal(20, Count("[chat] I won a "));
        Assert.DoesNotContain("Shotgun", Output);
        Assert.DoesNotContain("Frying Pan", Output);
        Assert.Contains("Rubber Duck from Custom", Output);
    }

    [Fact]
    public void ShopItemPrize_DrawsFromEveryItemWithTheFullPool()
    {
        // Even with only Weapons enabled, the full pool lets the draw reach both Guns and Melee.
        UpgradeDropConfig.SetUseFullMysteryShopPool(true);
        OnlyGroups("Weapons");

        Spin("Shop Item", times: 20);

        Assert.Contains("Mystery Prize awarded Shotgun from Guns.", Output);
        Assert.Contains("Mystery Prize awarded Frying Pan from Melee.", Output);
    }

    [Fact]
    public void ShopItemPrize_KeepsOutBoughtOutCappedAndUnchargeableItems()
    {
        UpgradeDropConfig.SetExtendedLogging(true);
        OnlyGroups("Upgrades", "Power Crystal");
        string id = Player(1).steamID;
        StatsManager stats = StatsManager.instance;
        // Three health purchases, a map player count of 1, a range of 10 and a charge total of 100
        // together leave neither group any eligible item.
        stats.itemsPurchased["Item Upgrade Player Health"] = 3;
        stats.playerUpgradeMapPlayerCount[id] = 1;
        stats.playerUpgradeRange[id] = 10;
        stats.runStats["chargingStationChargeTotal"] = 100;

        Spin("Shop Item");
        // With nothing eligible, the spin logs this line and posts no chat.
        Assert.Contains("Mystery Prize found no enabled Shop prizes with eligible items and positive weights.", Output);
        Assert.DoesNotContain("[chat]", Output);

        // The shop's own crystal counts as 17 charge on offer.
        stats.runStats["chargingStationChargeTotal"] = 80;
        Spin("Shop Item");
        // At 80 the crystal is eligible again, and awarding it adds 3, so the total reads 83.
        Assert.Contains("Mystery Prize awarded Power Crystal from PowerCrystals (+3 station charge).", Output);
        Assert.Equal(83, stats.runStats["chargingStationChargeTotal"]);
    }

    [Fact]
    public void CategoryWeights_TierTheCustomShareAndFallBackWhenInvalid()
    {
        // Custom's share rises with the argument: 0 at 0, 0.05 at 3 and 0.15 at 4.
        Assert.Equal(0, MysteryShopRewardConfig.GetCategoryWeights(0)[Kind.Custom]);
        Assert.Equal(0.22, MysteryShopRewardConfig.GetCategoryWeights(0)[Kind.Grenades], 9);
        Assert.Equal(0.05, MysteryShopRewardConfig.GetCategoryWeights(3)[Kind.Custom]);
        Assert.Equal(0.15, MysteryShopRewardConfig.GetCategoryWeights(4)[Kind.Custom]);

        Set("Mystery Shop Category Weights", "Upgrades", 0.1);
        Level();
        Assert.Equal(0.1, MysteryShopRewardConfig.GetCategoryWeights(4)[Kind.Upgrades]);

        // A setting of 0.6 is not kept, and the Upgrades weight reads 0.3.
        Set("Mystery Shop Category Weights", "Upgrades", 0.6);
        Level();
        Assert.Equal(0.3, MysteryShopRewardConfig.GetCategoryWeights(4)[Kind.Upgrades]);
    }

    [Fact]
    public void ItemWeights_ShareTheRemainderAndFallBackPerCategory()
    {
        Item handgun = Item("Item Gun Handgun");
        var laser = new Item { name = "Item Gun Laser" };
        // The laser has no weight of its own, so it gets the share left beside the handgun's 0.05,
        // which is 0.85.
        var weights = MysteryShopRewardConfig.GetItemWeights(Kind.Guns, [handgun, laser]).ToDictionary(pair => pair.Item, pair => pair.Weight);
        Assert.Equal(0.05, weights[handgun]);
        Assert.Equal(0.85, weights[laser], 9);
        Assert.Empty(MysteryShopRewardConfig.GetItemWeights(Kind.Vehicles, [new Item { name = "Item Vehicle Tank" }]));
        // With no weights listed for these items under Upgrades, the two items split the share
        // evenly at 0.5 each.
        Assert.Equal(0.5, MysteryShopRewardConfig.GetItemWeights(Kind.Upgrades, [handgun, laser])[0].Weight);

        // With Gun at 0.5 and Shotgun at 1.5, the Guns weights are not used and the handgun again
        // reads 0.05.
        Set("Mystery Shop Item Weights", "Gun", 0.5);
        Set("Mystery Shop Item Weights", "Shotgun", 1.5);
        Level();
        Assert.Equal(0.05, MysteryShopRewardConfig.GetItemWeights(Kind.Guns, [handgun])[0].Weight);
    }
}
