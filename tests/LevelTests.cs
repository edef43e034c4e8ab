/*
 * Covers the shop-level changes: the gambling room forced into the shop's dead-end pool, the
 * optional extra "shop secret" dead end, the settings taken at level load, and extended logging.
 * Each test runs on a HostTest and checks either the printed log in Output or the shop level's
 * ModulesDeadEnd1 pool. The tests call Level() after changing settings, because the plugin reads
 * them at level load.
 */
using HarmonyLib;
using repo_gambling_configure_obbetra;
using Xunit;

namespace RepoGamblingConfigure.Tests;

public class LevelTests : HostTest
{
    /// <summary>
    /// The shop level's dead-end module list, found by its narrative name; Single throws if the run
    /// holds no shop level or more than one.
    /// </summary>
    private static List<PrefabRef> ShopPool => RunManager.instance.levels.Single(level => level.NarrativeName == GameStartup.Shop).ModulesDeadEnd1;

    [Fact]
    public void Snapshot_TakesAHandEditAtTheNextLevelLoadOnly()
    {
        // Edits the saved file directly rather than through the setters, so the plugin only sees
        // the change when it next takes its settings.
        string path = Plugin.Config.ConfigFilePath;
        File.WriteAllText(path, File.ReadAllText(path)
            .Replace("Scale Wheel Price & Payouts = False", "Scale Wheel Price & Payouts = True")
            .Replace("Wheel Price & Payout Multiplier = 1", "Wheel Price & Payout Multiplier = 3"));

        // No level has loaded since the edit, so the old settings hold: scaling off gives the base
        // price of 5.
        Spin("Death");
        Assert.Contains("Player 1 paid $5K to spin.", Output);
        Level();
        // After the level load the edit is in effect: scaling on with multiplier 3 gives 5 × 3 =
        // 15.
        Spin("Death");
        Assert.Contains("Player 1 paid $15K to spin.", Output);
    }

    [Fact]
    public void ShopRoom_IsTheOnlyDeadEndAndIsRegisteredOnce()
    {
        // The room was registered before this test's level load, under Level/Shop/Modules/ plus
        // one of the two names that LoadModulePrefabsFromBundle gives; the trailing \n stops a
        // longer path from matching.
        Assert.Matches(@"Registered network prefab Level/Shop/Modules/Shop - (Gambling Room|Solo Wheel)\n", BootOutput);

        Level();

        // Assert.Single fails unless the gambling room is the pool's only entry.
        PrefabRef room = Assert.Single(ShopPool);
        Assert.Contains("Guaranteed Gambling room selected: " + room.ResourcePath, Output);
        Assert.Contains("[level] Dead end at (2, 2): " + room.ResourcePath, Output);
        // Loading the level must not register the prefab a second time.
        Assert.DoesNotContain("Registered network prefab", Output);
        // PlaceWheels adds a wheel to any module whose name ends in " - Gambling Room" or " - Solo
        // Wheel", so a placed room yields a wheel.
        Assert.NotNull(Wheel);
    }

    [Fact]
    public void ShopRoom_LeavesOtherLevelsAlone()
    {
        Level("Headman Manor");

        // Neither the room selection line nor a wheel placement line may appear, since both
        // contain "Gambling".
        Assert.DoesNotContain("Gambling", Output);
        // The non-shop level keeps both of its own dead ends.
        Assert.Equal(2, RunManager.instance.levelCurrent.ModulesDeadEnd1.Count);
    }

    [Fact]
    public void ShopSecret_AddsASecondOrdinaryDeadEndAtFullChance()
    {
        UpgradeDropConfig.SetTrySpawnShopSecret(true);
        // With chance 1 the secret always spawns.
        UpgradeDropConfig.SetShopSecretSpawnChance(1f);
        Level();

        Assert.Contains("Shop secret queued at (", Output);
        // The pool then holds the gambling room once and one ordinary dead end, whose path
        // contains " - Dead End ".
        Assert.Single(ShopPool, ShopDeadEndCapturePatch.IsGamblingRoom);
        Assert.Single(ShopPool, prefab => prefab.ResourcePath.Contains(" - Dead End "));
        // Two dead ends are placed: the gambling room and the secret.
        Assert.Equal(2, Count("[level] Dead end at "));
    }

    [Fact]
    public void ShopSecret_IsSkippedAtZeroChanceWhenOffAndOnAClient()
    {
        UpgradeDropConfig.SetTrySpawnShopSecret(true);
        UpgradeDropConfig.SetShopSecretSpawnChance(0f);
        Level();
        // At chance 0 the secret never spawns, and the skip line shows the host's chance with two
        // decimals.
        Assert.Contains("Shop secret skipped by the host's spawn chance (0.00).", Output);

        UpgradeDropConfig.SetShopSecretSpawnChance(1f);
        GameStartup.SetPlayers(2);
        // Handing the master role to Players[1] makes this instance a client, which must not try
        // the secret at all, even at chance 1.
        Photon.Pun.PhotonNetwork.MasterClient = Photon.Pun.PhotonNetwork.CurrentRoom!.Players[1];
        Level();
        Assert.DoesNotContain("Shop secret", Output);

        UpgradeDropConfig.SetTrySpawnShopSecret(false);
        GameStartup.SetPlayers(1);
        // With the setting off, the secret is not tried even back in single player.
        Level();
        Assert.DoesNotContain("Shop secret", Output);
    }

    [Fact]
    public void FindDeadEndSockets_TakesOnlyTilesBesideOneNormalTile()
    {
        // Row y = 0 is active and row y = 1 is empty. The active tiles (0, 0) and (1, 0) each
        // touch one active normal tile, yet they are not returned, so only inactive tiles qualify.
        var grid = new LevelGenerator.Tile[3, 2];
        for (int x = 0; x < 3; x++)
            for (int y = 0; y < 2; y++)
                grid[x, y] = new LevelGenerator.Tile { x = x, y = y, active = y == 0, type = Module.Type.Normal };
        grid[2, 0].type = Module.Type.DeadEnd;

        // AccessTools also finds non-public methods; the null target invokes the method as static,
        // with the grid as its only argument.
        IEnumerable<(int, int)> Sockets() =>
            ((List<LevelGenerator.Tile>)AccessTools.Method(typeof(ShopSecretPlacementPatch), "FindDeadEndSockets").Invoke(null, [grid])!)
            .Select(tile => (tile.x, tile.y));

        // (2, 1) is beside the dead end.
        Assert.Equal([(0, 1), (1, 1)], Sockets());
        // (1, 1) and (0, 0) are now each beside two active tiles.
        (grid[0, 0].active, grid[0, 1].active) = (false, true);
        // (2, 1) is still ruled out by the dead end beside it, so no socket is left.
        Assert.Empty(Sockets());
    }

    [Fact]
    public void ExtendedLogging_ShowsDetailedLinesOnlyWhileOn()
    {
        // Checked before any change, while extended logging is at its default of off.
        Assert.DoesNotContain("Applied RC settings for this level.", Output);

        UpgradeDropConfig.SetExtendedLogging(true);
        Level();

        // The detailed line appears once a level loads with the setting on.
        Assert.Contains("Applied RC settings for this level.", Output);
    }
}
