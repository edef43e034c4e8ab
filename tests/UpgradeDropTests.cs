/*
 * Checks the Upgrade prize: only allowed upgrades drop and are announced, a remote player's
 * upgrade goes through an RPC, modded upgrades go through REPOLib, REPO Gambling's own roll is
 * kept when nothing is allowed, and upgrades a player has no use for are skipped. IsEligible reads
 * the switches from the snapshot taken at the last Level(), and Apply refuses indices it does not
 * hold. AllowOnly allows upgrades by label and then starts a level so the list takes effect.
 */
using repo_gambling_configure_obbetra;
using Xunit;

namespace RepoGamblingConfigure.Tests;

public class UpgradeDropTests : HostTest
{
    /// <summary>
    /// Compares each upgrade's Label against the list, so an empty call disallows every upgrade.
    /// </summary>
    private static void AllowOnly(params string[] labels)
    {
        for (int i = 0; i < UpgradeDropConfig.Upgrades.Count; i++)
            UpgradeDropConfig.SetAllowed(i, labels.Contains(UpgradeDropConfig.Upgrades[i].Label));
        Level();
    }

    [Fact]
    public void UpgradePrize_DropsOnlyTheAllowedUpgradeAndAnnouncesIt()
    {
        AllowOnly("Death Head Battery");

        // Two spins and one forced outcome give three battery levels and three announcements.
        Spin("Upgrade", times: 2);
        Outcome("Upgrade");

        Assert.Equal(3, StatsManager.instance.playerUpgradeDeathHeadBattery[Player(1).steamID]);
        Assert.Equal(3, Count("Death Head Battery\n"));
    }

    [Fact]
    public void UpgradePrize_ForARemotePlayerGoesThroughTheRpc()
    {
        AllowOnly("Grab Throw");
        GameStartup.SetPlayers(2);
        Level();

        // Player 2 is remote, so the host sends RPC_ApplyUpgrade and posts no chat line for it.
        Spin("Upgrade", player: 2);

        Assert.Equal(1, StatsManager.instance.playerUpgradeThrow[Player(2).steamID]);
        Assert.Contains("[photon] RPC_ApplyUpgrade -> #2 'Player 2'", Output);
        Assert.DoesNotContain("[chat]", Output);
    }

    [Fact]
    public void UpgradePrize_DropsAModdedUpgradeThroughREPOLib()
    {
        AllowOnly("Lucky Charm");

        Spin("Upgrade");

        Assert.Equal(1, REPOLib.Modules.Upgrades.PlayerUpgrades.Single().GetLevel(Player(1).steamID));
    }

    [Fact]
    public void UpgradePrize_KeepsREPOGamblingsRollWhenNothingIsAllowed()
    {
        AllowOnly();

        Spin("Upgrade");

        // With nothing allowed, the announced upgrade comes from this built-in set instead.
        Assert.Matches(@"\[chat\] Upgraded (Health|Stamina|Extra Jump|Tumble Launch|Map Player Count|Sprint Speed|Strength|Grab Range)\n", Output);
    }

    [Fact]
    public void UpgradePrize_SkipsUpgradesAPlayerHasNoUseFor()
    {
        AllowOnly("Health", "Map Player Count", "Grab Range");
        string id = Player(1).steamID;
        // A map player count of 1 and a range of 10 rule out those two upgrades, so all ten spins
        // go to Health.
        StatsManager.instance.playerUpgradeMapPlayerCount[id] = 1;
        StatsManager.instance.playerUpgradeRange[id] = 10;

        Spin("Upgrade", times: 10);

        Assert.Equal(10, StatsManager.instance.playerUpgradeHealth[id]);
    }

    [Fact]
    public void IsEligible_FollowsEachSwitchInTheLevelSnapshot()
    {
        string id = Player(1).steamID;
        StatsManager.instance.playerUpgradeMapPlayerCount[id] = 1;
        StatsManager.instance.playerUpgradeRange[id] = 10;
        Assert.False(UpgradeDropConfig.IsEligible("MapPlayerCount", id));
        Assert.False(UpgradeDropConfig.IsEligible("GrabRange", id));
        // The limits are checked per player, so another id is still eligible.
        Assert.True(UpgradeDropConfig.IsEligible("MapPlayerCount", "another player"));
        Assert.True(UpgradeDropConfig.IsEligible("Health", id));

        UpgradeDropConfig.SetRemovePlayerCountRepeat(false);
        UpgradeDropConfig.SetRemoveRangeAtTen(false);
        // Changing the switches does not affect the snapshot until the next Level().
        Assert.False(UpgradeDropConfig.IsEligible("MapPlayerCount", id));
        Level();
        Assert.True(UpgradeDropConfig.IsEligible("MapPlayerCount", id));
        Assert.True(UpgradeDropConfig.IsEligible("GrabRange", id));
    }

    [Fact]
    public void Apply_RefusesAnIndexItDoesNotHold()
    {
        // Both calls return false, and the launch upgrade table stays empty.
        Assert.False(UpgradeDropConfig.Apply(UpgradeDropConfig.Upgrades.Count, Player(1).steamID));
        Assert.False(UpgradeDropConfig.Apply(3, Player(1).steamID));
        Assert.Equal(0, StatsManager.instance.playerUpgradeLaunch.Count);
    }
}
