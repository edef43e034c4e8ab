/*
 * Builds the weighted reward pool for the mystery shop from BepInEx config. Bind registers every
 * entry: group toggles, category weights, two custom-item weights and per-item shares. The other
 * members read those entries through LevelConfig.ActiveValue, so Bind has to run first.
 * GetCategoryWeights and GetItemWeights call RefreshWeights, which rebuilds cached tables only
 * when LevelConfig.Revision changes and falls back to the built-in defaults when configured values
 * are out of range or sum past 1. PickWeighted then rolls one option from a list of item and
 * weight pairs.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace repo_gambling_configure_obbetra;

internal static class MysteryShopRewardConfig
{
    internal enum Kind
    {
        Upgrades,
        Guns,
        Melee,
        Grenades,
        Drones,
        Tools,
        Mines,
        HealthPacks,
        Trackers,
        Launchers,
        Orbs,
        Vehicles,
        Carts,
        PowerCrystals,
        Custom
    }

    private const double DefaultFewCustom = 0.05;
    private const double DefaultManyCustom = 0.15;
    private const double WeightTolerance = 1e-9;
    /// <summary>
    /// Index order must match the Group enum, because IsEnabled casts a Group to an int index into
    /// groups; reordering only one of the two would attach toggles to the wrong groups.
    /// </summary>
    private static readonly string[] GroupNames =
    {
        "Power Crystal",
        "Carts and Vehicles",
        "Utility",
        "Health Pack",
        "Grenades and Mines",
        "Weapons",
        "Upgrades",
        "Custom Mod Item"
    };
    private enum Group
    {
        PowerCrystal,
        CartsAndVehicles,
        Utility,
        HealthPack,
        GrenadesAndMines,
        Weapons,
        Upgrades,
        CustomModItem
    }

    /// <summary>
    /// The non-custom default weights sum to 0.85, which leaves exactly DefaultManyCustom (0.15) as
    /// the reserve that RefreshWeights carves out for custom items.
    /// </summary>
    private static readonly Dictionary<Kind, (Group Group, string Name, double Weight)> Categories = new()
    {
        [Kind.Upgrades] = (Group.Upgrades, "Upgrades", 0.30),
        [Kind.Guns] = (Group.Weapons, "Guns", 0.01),
        [Kind.Melee] = (Group.Weapons, "Melee", 0.01),
        [Kind.Grenades] = (Group.GrenadesAndMines, "Grenades", 0.19),
        [Kind.Drones] = (Group.Utility, "Drones", 0.03),
        [Kind.Tools] = (Group.Utility, "Tools", 0.02),
        [Kind.Mines] = (Group.GrenadesAndMines, "Mines", 0.045),
        [Kind.HealthPacks] = (Group.HealthPack, "Health Packs", 0.16),
        [Kind.Trackers] = (Group.Utility, "Trackers", 0.01),
        [Kind.Launchers] = (Group.Weapons, "Launchers", 0.01),
        [Kind.Orbs] = (Group.Utility, "Orbs", 0.02),
        [Kind.Vehicles] = (Group.CartsAndVehicles, "Vehicles", 0.02),
        [Kind.Carts] = (Group.CartsAndVehicles, "Carts and Pocket Carts", 0.02),
        [Kind.PowerCrystals] = (Group.PowerCrystal, "Power Crystals", 0.005),
        [Kind.Custom] = (Group.CustomModItem, "Custom Mod Items", 0.15)
    };
    /// <summary>
    /// These five categories absorb whatever part of the custom reserve a tier does not use, split
    /// equally among them.
    /// </summary>
    private static readonly Kind[] FlexibleCategories =
        { Kind.Grenades, Kind.HealthPacks, Kind.Mines, Kind.Drones, Kind.Tools };

    /// <summary>
    /// Key is compared with Item.name in GetItemWeights, while Name becomes the config entry label.
    /// Shares within a category need not reach 1: Guns list 0.15, so unlisted guns split the
    /// remaining 0.85.
    /// </summary>
    private static readonly (Kind Category, string Key, string Name, double Weight)[] ItemDefaults =
    {
        (Kind.Guns, "Item Gun Shotgun", "Shotgun", 0.05),
        (Kind.Guns, "Item Gun Tranq", "Tranq Gun", 0.05),
        (Kind.Guns, "Item Gun Handgun", "Gun", 0.05),
        (Kind.Melee, "Item Melee Sledge Hammer", "Sledge Hammer", 0.01),
        (Kind.Melee, "Item Melee Inflatable Hammer", "Inflatable Hammer", 0.01),
        (Kind.Melee, "Item Melee Frying Pan", "Frying Pan", 0.40),
        (Kind.Grenades, "Item Grenade Explosive", "Grenade", 0.05),
        (Kind.Grenades, "Item Grenade Stun", "Stun Grenade", 0.05),
        (Kind.Mines, "Item Mine Explosive", "Explosive Mine", 0.05),
        (Kind.Mines, "Item Mine Stun", "Trapzap", 0.05),
        (Kind.Drones, "Item Drone Indestructible", "Indestructible Drone", 0.05),
        (Kind.Drones, "Item Drone Feather", "Feather Drone", 0.05),
        (Kind.Vehicles, "Item Vehicle Semiscooter", "Hauler", 0.10),
        (Kind.Vehicles, "Item Vehicle Semiscooter Small", "Scout", 0.90),
        (Kind.Carts, "Item Cart Small", "POCKET C.A.R.T.", 0.70),
        (Kind.Carts, "Item Cart Medium", "C.A.R.T.", 0.30)
    };
    private static readonly ConfigEntry<bool>[] groups = new ConfigEntry<bool>[GroupNames.Length];
    private static readonly Dictionary<Kind, ConfigEntry<double>> categoryWeights = new();
    private static ConfigEntry<double> fewCustom;
    private static ConfigEntry<double> manyCustom;
    private static readonly Dictionary<string, ConfigEntry<double>> itemWeights = new(System.StringComparer.Ordinal);

    internal static IEnumerable<ConfigEntry<bool>> GroupSettings => groups;

    /// <summary>
    /// Custom Mod Items gets no single category weight entry; it is skipped here and bound as the
    /// two tiered entries below.
    /// </summary>
    internal static void Bind(ConfigFile config)
    {
        for (var i = 0; i < groups.Length; i++)
            groups[i] = config.Bind("Mystery Shop Item Reward", GroupNames[i], true,
                "Allow this group in the host's Mystery Free Shop Item pool on the next level load.");
        foreach (var category in Categories.Where(pair => pair.Key != Kind.Custom))
            categoryWeights[category.Key] = config.Bind("Mystery Shop Category Weights", category.Value.Name, category.Value.Weight,
                "Base weight from 0 to 1. Invalid weights use the default split.");
        fewCustom = config.Bind("Mystery Shop Category Weights", "Custom Mod Items (1-3 eligible)", DefaultFewCustom,
            "Weight when one to three custom items are eligible.");
        manyCustom = config.Bind("Mystery Shop Category Weights", "Custom Mod Items (4+ eligible)", DefaultManyCustom,
            "Weight when four or more custom items are eligible.");
        foreach (var item in ItemDefaults)
            itemWeights[item.Key] = config.Bind("Mystery Shop Item Weights", item.Name, item.Weight,
                "Share of " + Categories[item.Category].Name + " rolls, from 0 to 1. Unassigned items share the remainder.");
    }

    /// <summary>
    /// Resolves the kind to its group and reads that group's toggle as LevelConfig currently
    /// reports it.
    /// </summary>
    internal static bool IsEnabled(Kind kind) => LevelConfig.ActiveValue(groups[(int)Categories[kind].Group]);

    internal static Kind? CategoryFor(SemiFunc.itemType itemType, bool isCustom)
    {
        // The custom flag wins over the item type, so a custom gun counts as Custom rather than
        // Guns. Item types not listed below return null.
        if (isCustom) return Kind.Custom;
        return itemType switch
        {
            SemiFunc.itemType.item_upgrade or SemiFunc.itemType.player_upgrade => Kind.Upgrades,
            SemiFunc.itemType.drone => Kind.Drones,
            SemiFunc.itemType.tracker => Kind.Trackers,
            SemiFunc.itemType.tool => Kind.Tools,
            SemiFunc.itemType.mine => Kind.Mines,
            SemiFunc.itemType.healthPack => Kind.HealthPacks,
            SemiFunc.itemType.gun => Kind.Guns,
            SemiFunc.itemType.melee => Kind.Melee,
            SemiFunc.itemType.grenade => Kind.Grenades,
            SemiFunc.itemType.launcher => Kind.Launchers,
            SemiFunc.itemType.orb => Kind.Orbs,
            SemiFunc.itemType.cart or SemiFunc.itemType.pocket_cart => Kind.Carts,
            SemiFunc.itemType.power_crystal => Kind.PowerCrystals,
            SemiFunc.itemType.vehicle => Kind.Vehicles,
            _ => null
        };
    }

    internal static IReadOnlyDictionary<Kind, double> GetCategoryWeights(int eligibleCustomItems)
    {
        RefreshWeights();
        // Chooses a tier from the count of eligible custom items: 0 gives tier 0 (custom weight
        // 0), 2 gives tier 1 (few), and 5 gives tier 2 (many).
        var tier = eligibleCustomItems == 0 ? 0 : eligibleCustomItems <= 3 ? 1 : 2;
        return weightsByCustomCount[tier];
    }

    private static readonly Dictionary<Kind, (Dictionary<string, double> Weights, double Default)> resolvedItemWeights = new();
    private static IReadOnlyDictionary<Kind, double>[] weightsByCustomCount;
    private static int cachedRevision = -1;

    private static void RefreshWeights()
    {
        // Tables are reused until LevelConfig.Revision changes, so repeated rolls within one
        // revision skip the rebuild.
        if (cachedRevision == LevelConfig.Revision) return;
        var baseWeights = categoryWeights.ToDictionary(pair => pair.Key, pair => LevelConfig.ActiveValue(pair.Value));
        var few = LevelConfig.ActiveValue(fewCustom);
        var many = LevelConfig.ActiveValue(manyCustom);
        // Only the larger custom weight takes part in the sum, because that amount is reserved
        // from the total. The explicit range checks cover the smaller one. A single bad value
        // resets every category to its default, not just the bad one.
        if (!ValidWeights(baseWeights.Values.Append(System.Math.Max(few, many))) || few < 0 || few > 1 || many < 0 || many > 1)
        {
            baseWeights = Categories.Where(pair => pair.Key != Kind.Custom).ToDictionary(pair => pair.Key, pair => pair.Value.Weight);
            few = DefaultFewCustom;
            many = DefaultManyCustom;
        }
        // With the defaults the reserve is 0.15. Tier 0 adds 0.03 to each flexible category, tier
        // 1 (0.05) adds 0.02, and tier 2 (0.15) adds nothing, so every tier keeps the same total.
        var reserve = System.Math.Max(few, many);
        weightsByCustomCount = new IReadOnlyDictionary<Kind, double>[]
        {
            RebalanceCustomWeight(baseWeights, reserve, 0),
            RebalanceCustomWeight(baseWeights, reserve, few),
            RebalanceCustomWeight(baseWeights, reserve, many)
        };
        resolvedItemWeights.Clear();
        // Each category listed in ItemDefaults is validated on its own. Default is the share left
        // for unlisted items, clamped at 0. Vehicles list 0.10 + 0.90, so an unlisted vehicle gets
        // 0.
        foreach (var group in ItemDefaults.GroupBy(item => item.Category))
        {
            var weights = group.ToDictionary(item => item.Key, item => LevelConfig.ActiveValue(itemWeights[item.Key]));
            if (!ValidWeights(weights.Values))
                weights = group.ToDictionary(item => item.Key, item => item.Weight);
            resolvedItemWeights.Add(group.Key, (weights, System.Math.Max(0, 1 - weights.Values.Sum())));
        }
        cachedRevision = LevelConfig.Revision;
    }

    private static IReadOnlyDictionary<Kind, double> RebalanceCustomWeight(Dictionary<Kind, double> baseWeights, double reserve, double custom)
    {
        var weights = new Dictionary<Kind, double>(baseWeights) { [Kind.Custom] = custom };
        // custom is always 0, few or many, and reserve is the larger of few and many, so boost is
        // never negative.
        var boost = (reserve - custom) / FlexibleCategories.Length;
        foreach (var kind in FlexibleCategories) weights[kind] += boost;
        return weights;
    }

    internal static List<(Item Item, double Weight)> GetItemWeights(Kind kind, IReadOnlyList<Item> items)
    {
        RefreshWeights();
        var weighted = new List<(Item, double)>(items.Count);
        // Categories without item defaults, such as Upgrades, give every item an equal share. An
        // empty list returns empty.
        if (!resolvedItemWeights.TryGetValue(kind, out var weights))
        {
            var equalWeight = 1d / items.Count;
            foreach (var item in items) weighted.Add((item, equalWeight));
            return weighted;
        }
        // Example: five guns, three of them listed. The two unlisted guns each get 0.85 / 2 =
        // 0.425.
        var unassignedCount = items.Count(item => !weights.Weights.ContainsKey(item.name));
        var defaultWeight = unassignedCount > 0 ? weights.Default / unassignedCount : 0;
        foreach (var item in items)
        {
            var value = weights.Weights.GetValueOrDefault(item.name, defaultWeight);
            // Items whose weight works out to 0 are left out, so they can never be picked.
            if (value > 0) weighted.Add((item, value));
        }
        return weighted;
    }

    /// <summary>
    /// An empty sequence passes. The tolerance lets sums such as 0.7 + 0.3, which can round
    /// slightly above 1 in floating point, pass.
    /// </summary>
    private static bool ValidWeights(IEnumerable<double> weights)
    {
        var total = 0d;
        foreach (var weight in weights)
        {
            if (weight < 0 || weight > 1) return false;
            total += weight;
        }
        return total <= 1 + WeightTolerance;
    }

    internal static T PickWeighted<T>(IReadOnlyList<(T Item, double Weight)> options)
    {
        // Scaling the roll by the total lets weights sum to any positive amount. Example: weights
        // 0.2 and 0.3 with Random.value 0.6 give 0.3. After 0.2 is subtracted, 0.1 remains; after
        // 0.3, it is -0.2, so the second option is picked.
        var remaining = Random.value * options.Sum(option => option.Weight);
        foreach (var option in options)
        {
            remaining -= option.Weight;
            if (remaining < 0) return option.Item;
        }
        // Random.value can equal 1, which leaves remaining at exactly 0 instead of below it, so
        // the last option is the fallback. This line needs a non-empty list.
        return options[^1].Item;
    }
}
