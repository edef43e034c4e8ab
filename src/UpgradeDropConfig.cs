/*
 * Binds the plug-in's settings to a BepInEx config file and builds the list of upgrades the
 * wheel's Upgrade prize draws from, with a matching allowed switch at the same index for each.
 * Bind must run first and only once: every property stays null until it runs, and the list is
 * fixed from what PunManager.instance and REPOLib hold at that moment. RollUpgrade narrows the
 * indices to those that are allowed and eligible and picks one at random, or falls back to the
 * caller's index. Apply raises the picked upgrade when that upgrade has a Raise method. The Set
 * methods write through Value, so each change can reach the config file at once.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using REPOLib.Modules;

namespace repo_gambling_configure_obbetra;

/// <summary>
/// The plugin's switches, and the upgrades the wheel may drop: REPOGambling's eight (indices 0-7),
/// the game's other five (8-12), then one per REPOLib upgrade. Each has an allowed switch in its
/// section, keyed by its label.
/// </summary>
internal static class UpgradeDropConfig
{
    /// <summary>
    /// Raise is left null for the first eight, which REPOGambling applies itself, and Apply returns
    /// false for them; otherwise Raise raises the level for a steam id, and its int result is
    /// unused here.
    /// </summary>
    internal sealed record Upgrade(string Label, string Section, System.Func<string, int>? Raise = null);

    /// <summary>
    /// allowed[i] is the switch of upgrades[i]; Bind fills both lists in one order, which keeps
    /// their indices aligned.
    /// </summary>
    private static readonly List<ConfigEntry<bool>> allowed = new();
    private static readonly List<Upgrade> upgrades = new();

    internal static IReadOnlyList<Upgrade> Upgrades => upgrades;

    internal static ConfigEntry<bool> RemovePlayerCountRepeat { get; private set; } = null!;
    internal static ConfigEntry<bool> RemoveRangeAtTen { get; private set; } = null!;
    internal static ConfigEntry<bool> TrySpawnShopSecret { get; private set; } = null!;
    internal static ConfigEntry<bool> IncludeMysteryDeath { get; private set; } = null!;
    internal static ConfigEntry<bool> IncludeMysteryMonster { get; private set; } = null!;
    internal static ConfigEntry<bool> UseFullMysteryShopPool { get; private set; } = null!;
    internal static ConfigEntry<bool> ScaleWheelPrice { get; private set; } = null!;
    internal static ConfigEntry<int> WheelPriceMultiplier { get; private set; } = null!;
    internal static ConfigEntry<float> ShopSecretSpawnChance { get; private set; } = null!;
    internal static ConfigEntry<bool> ExtendedLogging { get; private set; } = null!;

    internal static void Bind(ConfigFile file)
    {
        RemovePlayerCountRepeat = file.Bind("QOL", "Remove Player Count Repeat", true,
            "Stop the wheel dropping Map Player Count for a player who already has one.");
        RemoveRangeAtTen = file.Bind("QOL", "Replace Range At Max Range Upgrade", true,
            "Stop the wheel dropping Grab Range for a player whose range is 10.");
        TrySpawnShopSecret = file.Bind("QOL", "Try To Spawn Shop Secret", false,
            "Host controlled. Try to add a second, non-gambling dead end to the Service Station.");
        IncludeMysteryDeath = file.Bind("QOL", "Include Death in Mystery Prize", true,
            "Let the Mystery Prize kill the spinner.");
        IncludeMysteryMonster = file.Bind("QOL", "Include Random Monster in Mystery Prize", true,
            "Let the Mystery Prize spawn a random monster at the truck.");
        UseFullMysteryShopPool = file.Bind("QOL", "Use Full Mystery Shop Pool", false,
            "Host controlled. Draw the free shop item from every item rather than the shop's stock.");
        ScaleWheelPrice = file.Bind("QOL", "Scale Wheel Price & Payouts", false,
            "Host controlled. Multiply spin cost, cash prizes and the extra Lose penalty.");
        WheelPriceMultiplier = file.Bind("QOL", "Wheel Price & Payout Multiplier", 1,
            "Multiplier from 1 to 30, used while Scale Wheel Price & Payouts is on.");
        ShopSecretSpawnChance = file.Bind("QOL", "Shop Secret Spawn Chance", 0.25f,
            "Host controlled. Chance from 0 to 1 that a shop load tries the second dead end.");
        ExtendedLogging = file.Bind("Developer", "Extended Logging", false,
            "Log detailed lines about rolls, outcomes and settings.");

        // The Raise delegates below capture this instance, so creating them fails if
        // PunManager.instance is still null; the game's managers must exist before Bind runs.
        var pun = PunManager.instance;
        upgrades.AddRange(
        [
            new("Health", "Green Upgrade"), new("Stamina", "Yellow Upgrade"), new("Extra Jump", "Yellow Upgrade"),
            new("Tumble Launch", "Orange Upgrade"), new("Map Player Count", "Blue Upgrade"), new("Sprint Speed", "Yellow Upgrade"),
            new("Strength", "Orange Upgrade"), new("Grab Range", "Blue Upgrade"),
            new("Grab Throw", "Orange Upgrade", pun.UpgradePlayerThrowStrength),
            new("Crouch Rest", "Blue Upgrade", pun.UpgradePlayerCrouchRest),
            new("Tumble Wings", "Green Upgrade", pun.UpgradePlayerTumbleWings),
            new("Tumble Climb", "Green Upgrade", pun.UpgradePlayerTumbleClimb),
            new("Death Head Battery", "Death", pun.UpgradeDeathHeadBattery)
        ]);
        // REPOLib upgrades registered after this call get no index and no switch; each one is
        // labelled by its id under the Custom section.
        upgrades.AddRange(REPOLib.Modules.Upgrades.PlayerUpgrades.Select(
            upgrade => new Upgrade(upgrade.UpgradeId, "Custom", steamId => upgrade.AddLevel(steamId))));
        // The label is the key, so an id that BepInEx refuses as a key, such as one holding '=' or
        // '[', makes this throw, and two upgrades with the same label and section share one
        // switch.
        allowed.AddRange(upgrades.Select(upgrade => file.Bind(upgrade.Section, upgrade.Label, true,
            "Allow this upgrade from the wheel's Upgrade prize.")));
    }

    /// <summary>
    /// Each setter writes Value, which saves the file at once while SaveOnConfigSet is on and does
    /// nothing for an unchanged value.
    /// </summary>
    internal static void SetRemovePlayerCountRepeat(bool enabled) => RemovePlayerCountRepeat.Value = enabled;
    internal static void SetRemoveRangeAtTen(bool enabled) => RemoveRangeAtTen.Value = enabled;
    internal static void SetTrySpawnShopSecret(bool enabled) => TrySpawnShopSecret.Value = enabled;
    internal static void SetIncludeMysteryDeath(bool enabled) => IncludeMysteryDeath.Value = enabled;
    internal static void SetIncludeMysteryMonster(bool enabled) => IncludeMysteryMonster.Value = enabled;
    internal static void SetUseFullMysteryShopPool(bool enabled) => UseFullMysteryShopPool.Value = enabled;
    internal static void SetScaleWheelPrice(bool enabled) => ScaleWheelPrice.Value = enabled;
    internal static void SetWheelPriceMultiplier(int multiplier) => WheelPriceMultiplier.Value = multiplier;
    internal static void SetShopSecretSpawnChance(float chance) => ShopSecretSpawnChance.Value = chance;
    internal static void SetExtendedLogging(bool enabled) => ExtendedLogging.Value = enabled;

    /// <summary>
    /// index is a position in Upgrades; an index outside the list throws.
    /// </summary>
    internal static bool IsSelected(int index) => allowed[index].Value;

    internal static void SetAllowed(int index, bool enabled) => allowed[index].Value = enabled;

    /// <summary>
    /// Raises an upgrade of index 8 or more and announces it on the spinner's own client. Returns
    /// false for an index that only REPOGambling applies, or one not in the list.
    /// </summary>
    internal static bool Apply(int upgradeIndex, string steamID)
    {
        // The pattern both rejects a null Raise and names the delegate, so indices 0-7 and
        // out-of-range ones return false before anything changes.
        if (upgradeIndex < 0 || upgradeIndex >= upgrades.Count || upgrades[upgradeIndex].Raise is not { } raise)
            return false;

        raise(steamID);
        LogDetailed($"Applied {upgrades[upgradeIndex].Label} to {steamID}.");
        // Only the client whose local player has this steam id announces the upgrade; on other
        // clients, or with no local avatar, only the level is raised.
        PlayerAvatar? local = SemiFunc.PlayerAvatarLocal();
        if (local != null && SemiFunc.PlayerGetSteamID(local) == steamID)
            UpgradeAnnouncePatch.Announce(upgradeIndex, local);
        return true;
    }

    /// <summary>
    /// Map Player Count and Grab Range stop dropping for a player who has no use for more, while
    /// their switches are on in the level snapshot. Every other upgrade is always eligible.
    /// </summary>
    internal static bool IsEligible(string upgradeKey, string steamId) => upgradeKey switch
    {
        "MapPlayerCount" => !RemovePlayerCountRepeat.ActiveValue()
            || StatsManager.instance.playerUpgradeMapPlayerCount.GetValueOrDefault(steamId) < 1,
        "GrabRange" => !RemoveRangeAtTen.ActiveValue()
            || StatsManager.instance.playerUpgradeRange.GetValueOrDefault(steamId) < 10,
        _ => true
    };

    /// <summary>
    /// Rolls among the upgrades allowed in the level snapshot and eligible for the spinner. With
    /// none, the roll REPOGambling already made stands.
    /// </summary>
    internal static int RollUpgrade(int originalIndex, PlayerAvatar? avatar)
    {
        string steamId = avatar != null ? SemiFunc.PlayerGetSteamID(avatar) : string.Empty;
        // The key is the label without spaces, e.g. "MapPlayerCount".
        int[] candidates = Enumerable.Range(0, upgrades.Count)
            .Where(i => allowed[i].ActiveValue() && IsEligible(upgrades[i].Label.Replace(" ", ""), steamId))
            .ToArray();
        // When nothing is allowed and eligible, the caller's index comes back unchanged, even if
        // that upgrade's own switch is off.
        if (candidates.Length == 0)
        {
            LogDetailed("No upgrade is allowed and eligible; REPOGambling's own roll stands.");
            return originalIndex;
        }

        // Unity's integer Random.Range excludes its maximum, so each candidate is equally likely:
        // candidates {1, 4, 9} give Range(0, 3), a value from 0 to 2, and so index 1, 4 or 9.
        int index = candidates[UnityEngine.Random.Range(0, candidates.Length)];
        LogDetailed($"Upgrade roll picked {upgrades[index].Label} from {candidates.Length} allowed.");
        return index;
    }

    internal static void LogDetailed(string message)
    {
        // This reads Value on every call rather than the level snapshot, so turning the switch on
        // shows lines at once.
        if (ExtendedLogging.Value)
            RepoGamblingConfigurePlugin.Logger.LogInfo(message);
    }

    /// <summary>
    /// This logs whether or not Extended Logging is on.
    /// </summary>
    internal static void LogShopInfo(string message) => RepoGamblingConfigurePlugin.Logger.LogInfo(message);
}
