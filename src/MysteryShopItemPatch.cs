/*
 * Replaces the gambling mod's random shop prize with a weighted draw, run only on the host or in
 * singleplayer. AwardItem builds a candidate list from either the active shop items in the scene
 * or the whole item dictionary, and CollectEligibleItems filters it with IsPurchasable and
 * IsCappedForLobby and groups it by prize category. A category is drawn by weight, then an item
 * within it, and the purchase is written back to StatsManager. The vanillaItems set is filled by
 * AwardItem before CollectEligibleItems reads it, and items outside that set are classed as
 * custom.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace repo_gambling_configure_obbetra
{
    [HarmonyPatch(typeof(REPOGambling.EnvironmentPlacementPatch), "AwardRandomShopItem")]
    internal static class MysteryShopItemPatch
    {
        /// <summary>
        /// Read and write private ItemAttributes fields by name, since the scene scan needs the
        /// shop flag and price.
        /// </summary>
        private static readonly AccessTools.FieldRef<ItemAttributes, bool> IsShopItem = AccessTools.FieldRefAccess<ItemAttributes, bool>("shopItem");
        private static readonly AccessTools.FieldRef<ItemAttributes, int> ShopPrice = AccessTools.FieldRefAccess<ItemAttributes, int>("value");
        private const string ChargeTotal = "chargingStationChargeTotal";
        private const int CrystalCharge = 17;
        private const int MaximumCharge = 100;
        /// <summary>
        /// Loaded once on the first award and kept for the process; membership decides whether an
        /// item counts as custom in CategoryFor.
        /// </summary>
        private static HashSet<Item>? vanillaItems;

        /// <summary>
        /// Returning false skips the original method, so the caller receives an empty string when
        /// nothing could be awarded.
        /// </summary>
        [HarmonyPrefix]
        private static bool AwardWeightedShopItem(ref string __result)
        {
            var item = AwardItem();
            __result = item != null ? GetDisplayName(item) : string.Empty;
            return false;
        }

        /// <summary>
        /// Returns null on clients or before the stats and game director exist, so only the
        /// authoritative side changes run stats.
        /// </summary>
        internal static Item? AwardItem()
        {
            var stats = StatsManager.instance;
            if (!SemiFunc.IsMasterClientOrSingleplayer() || stats == null || GameDirector.instance == null)
            {
                return null;
            }

            vanillaItems ??= new HashSet<Item>(Resources.LoadAll<Item>(stats.folderPath));
            var useFullPool = LevelConfig.ActiveValue(UpgradeDropConfig.UseFullMysteryShopPool);
            var chargeTotal = stats.runStats.GetValueOrDefault(ChargeTotal);
            var eligibleItems = new List<Item>();
            var buyableCrystals = 0;
            // When the full pool is used and the station is already at MaximumCharge, neither the
            // list nor the crystal count matters: CrystalRewardAmount gives 0 for any stock, so
            // the scan is skipped.
            if (!useFullPool || chargeTotal < MaximumCharge)
            {
                foreach (var attributes in UnityEngine.Object.FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None))
                {
                    // Only stocked, priced and active shop entries count; a hidden or zero-price
                    // copy is ignored.
                    if (attributes == null || attributes.item == null || !IsShopItem(attributes) ||
                        ShopPrice(attributes) <= 0 || !attributes.gameObject.activeInHierarchy)
                    {
                        continue;
                    }

                    if (!useFullPool)
                    {
                        eligibleItems.Add(attributes.item);
                    }

                    // Crystals are counted even in full-pool mode, because stocked crystals reduce
                    // how much charge a prize crystal may add.
                    if (attributes.item.itemType == SemiFunc.itemType.power_crystal)
                    {
                        buyableCrystals++;
                    }
                }
            }

            var crystalAward = CrystalRewardAmount(chargeTotal, buyableCrystals);
            var source = useFullPool
                ? (IEnumerable<Item>)stats.itemDictionary.Values
                : eligibleItems;
            // A crystalAward of 0 makes IsPurchasable reject power crystals, so a full station
            // removes them from every category.
            var itemsByKind = CollectEligibleItems(source, stats, crystalAward);
            var categories = new Dictionary<MysteryShopRewardConfig.Kind, List<(Item Item, double Weight)>>(itemsByKind.Count);
            foreach (var entry in itemsByKind)
            {
                var weightedItems = MysteryShopRewardConfig.GetItemWeights(entry.Key, entry.Value);
                if (weightedItems.Count > 0)
                {
                    categories.Add(entry.Key, weightedItems);
                }
            }

            // The custom item count is passed in so the custom category's weight can depend on how
            // many custom items qualified.
            var categoryWeights = MysteryShopRewardConfig.GetCategoryWeights(
                categories.TryGetValue(MysteryShopRewardConfig.Kind.Custom, out var customItems) ? customItems.Count : 0);
            var weightedPools = new List<(MysteryShopRewardConfig.Kind Kind, double Weight)>(categories.Count);
            foreach (var kind in categories.Keys)
            {
                // Categories whose weight is zero or below are left out even if they hold items.
                if (categoryWeights[kind] > 0)
                {
                    weightedPools.Add((kind, categoryWeights[kind]));
                }
            }
            // Reached when every category is disabled, empty after filtering, or weighted at zero.
            if (weightedPools.Count == 0)
            {
                UpgradeDropConfig.LogDetailed("Mystery Prize found no enabled Shop prizes with eligible items and positive weights.");
                return null;
            }

            var pickedKind = MysteryShopRewardConfig.PickWeighted(weightedPools);
            var item = MysteryShopRewardConfig.PickWeighted(categories[pickedKind]);

            // Recording the purchase makes later draws see it in itemsPurchased, so shop limits in
            // IsPurchasable still apply to prizes.
            stats.ItemPurchase(item.name);
            if (item.itemType == SemiFunc.itemType.item_upgrade)
            {
                stats.AddItemsUpgradesPurchased(item.name);
            }
            else if (item.itemType == SemiFunc.itemType.power_crystal)
            {
                // Only the computed award is added, keeping the run's charge total from passing
                // MaximumCharge through prizes.
                stats.runStats[ChargeTotal] = chargeTotal + crystalAward;
            }

            var extra = item.itemType == SemiFunc.itemType.power_crystal
                ? $" (+{crystalAward} station charge)"
                : string.Empty;
            RepoGamblingConfigurePlugin.Logger.LogInfo($"Mystery Prize awarded {GetDisplayName(item)} from {pickedKind}{extra}.");
            return item;
        }

        private static Dictionary<MysteryShopRewardConfig.Kind, List<Item>> CollectEligibleItems(
            IEnumerable<Item> source,
            StatsManager stats,
            int crystalAward)
        {
            // Player count and accounted IDs are computed once for the whole pool instead of per
            // item.
            var playerCount = SemiFunc.PlayerGetList().Count;
            var accountedPlayerIds = GetAccountedPlayerIds();
            var seenItems = new HashSet<Item>();
            var itemsByKind = new Dictionary<MysteryShopRewardConfig.Kind, List<Item>>();
            foreach (var item in source)
            {
                // The scene scan adds one entry per stocked copy, so repeats are dropped and each
                // item gets a single chance within its category.
                if (!seenItems.Add(item) ||
                    !IsPurchasable(item, stats, playerCount, crystalAward) ||
                    IsCappedForLobby(item.name, accountedPlayerIds))
                {
                    continue;
                }

                // The null-forgiving read relies on AwardItem having filled vanillaItems before
                // this is called.
                var kind = MysteryShopRewardConfig.CategoryFor(item.itemType, !vanillaItems!.Contains(item));
                if (kind == null || !MysteryShopRewardConfig.IsEnabled(kind.Value))
                {
                    continue;
                }

                if (!itemsByKind.TryGetValue(kind.Value, out var items))
                {
                    items = new List<Item>();
                    itemsByKind.Add(kind.Value, items);
                }
                items.Add(item);
            }

            return itemsByKind;
        }

        /// <summary>
        /// Falls back from the localized name to itemName and then to the asset name; a
        /// localization failure is logged and treated as missing.
        /// </summary>
        internal static string GetDisplayName(Item item)
        {
            if (item.itemNameLocalized != null)
            {
                try
                {
                    var localized = item.itemNameLocalized.GetLocalizedString();
                    if (!string.IsNullOrWhiteSpace(localized))
                    {
                        return localized;
                    }
                }
                catch (Exception exception)
                {
                    UpgradeDropConfig.LogDetailed($"Could not localize Mystery Prize item {item.name}: {exception.Message}");
                }
            }

            return string.IsNullOrWhiteSpace(item.itemName) ? item.name : item.itemName;
        }

        /// <summary>
        /// Example: charge 50 with two stocked crystals gives 100 - 50 - 34 = 16, so a prize
        /// crystal adds 16; charge 80 gives -14, clamped to 0. The long arithmetic keeps large
        /// stock counts from overflowing.
        /// </summary>
        private static int CrystalRewardAmount(int currentCharge, int stockedCrystals)
        {
            var missingCharge = (long)MaximumCharge - currentCharge - stockedCrystals * (long)CrystalCharge;
            return (int)Math.Max(0, Math.Min(CrystalCharge, missingCharge));
        }

        private static bool IsPurchasable(Item item, StatsManager stats, int playerCount, int crystalAward)
        {
            if (item == null ||
                item.disabled ||
                item.value == null ||
                item.value.valueMax <= 0f ||
                item.prefab == null ||
                !item.prefab.IsValid() ||
                playerCount < item.minPlayerCount ||
                !stats.itemDictionary.ContainsKey(item.name))
            {
                return false;
            }

            var purchases = stats.itemsPurchased.GetValueOrDefault(item.name);
            // Upgrades with maxAmountInShop of 0 or less skip the shop-count limit; the
            // physical-item and purchase-total limits still apply.
            if ((!(item.itemType == SemiFunc.itemType.item_upgrade && item.maxAmountInShop <= 0) &&
                    purchases >= item.maxAmountInShop) ||
                (item.physicalItem && purchases >= item.maxAmount) ||
                (item.maxPurchase && stats.GetItemsUpgradesPurchasedTotal(item.name) >= item.maxPurchaseAmount))
            {
                return false;
            }

            // Power crystals stay eligible only while the station can still take some charge.
            return item.itemType != SemiFunc.itemType.power_crystal || crystalAward > 0;
        }

        /// <summary>
        /// An empty array switches off the lobby cap. It is also returned when any player lacks a
        /// Steam ID or, in multiplayer, when the room's player count differs from the number of
        /// distinct IDs.
        /// </summary>
        private static string[] GetAccountedPlayerIds()
        {
            if (!LevelConfig.ActiveValue(UpgradeDropConfig.RemovePlayerCountRepeat) &&
                !LevelConfig.ActiveValue(UpgradeDropConfig.RemoveRangeAtTen))
            {
                return Array.Empty<string>();
            }

            var steamIds = SemiFunc.PlayerGetList()
                .Where(player => player != null)
                .Select(SemiFunc.PlayerGetSteamID)
                .Distinct(StringComparer.Ordinal)
                .ToArray();
            var trustedFullLobby = !steamIds.Any(string.IsNullOrEmpty) &&
                (!SemiFunc.IsMultiplayer() || PhotonNetwork.CurrentRoom?.PlayerCount == steamIds.Length);
            return trustedFullLobby ? steamIds : Array.Empty<string>();
        }

        /// <summary>
        /// Only the two listed upgrades can be capped, and only when every accounted player is no
        /// longer eligible for that upgrade; with no accounted IDs nothing is capped.
        /// </summary>
        private static bool IsCappedForLobby(string itemName, string[] steamIds)
        {
            var upgradeKey = itemName switch
            {
                "Item Upgrade Map Player Count" => "MapPlayerCount",
                "Item Upgrade Player Grab Range" => "GrabRange",
                _ => null
            };
            return upgradeKey != null &&
                steamIds.Length > 0 &&
                steamIds.All(steamId => !UpgradeDropConfig.IsEligible(upgradeKey, steamId));
        }
    }
}
