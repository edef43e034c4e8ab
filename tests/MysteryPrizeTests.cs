/*
 * Exercises the Mystery Prize. The host picks an outcome, and config switches can drop the death
 * and monster outcomes. Monster voice lines come from config, taken at level load, and fall back
 * to a default line. A relay on the wheel sends a remote spinner's announcements to that client
 * only.
 */
using Photon.Pun;
using repo_gambling_configure_obbetra;
using REPOLib.Modules;
using Xunit;

namespace RepoGamblingConfigure.Tests;

public class MysteryPrizeTests : HostTest
{
    [Fact]
    public void MysteryPrize_BringsEveryOutcomeAndEachDoesItsWork()
    {
        // The "host selected" lines below are printed only with extended logging on.
        UpgradeDropConfig.SetExtendedLogging(true);

        // Sixty spins give each of the six outcomes many chances to come up.
        Spin("Mystery Prize", times: 60);

        foreach (string outcome in new[] { "Grenades", "Monster", "Upgrade", "ShopItem", "Cash", "Death" })
            Assert.Contains($"Mystery Prize host selected {outcome}.", Output);
        // REPOGambling's SpecialPrize prints the grenade line, so the Grenades outcome runs it;
        // that method plays no Grenade sound itself.
        Assert.Contains("[game] 5 grenades spawned at the wheel", Output);
        Assert.Contains("[audio] wheel Grenade", Output);
        Assert.Contains("Mystery Prize grenade voice queued: ", Output);
        // "Something is coming" is the default monster line.
        Assert.Contains("[chat] Something is coming", Output);
        Assert.Contains("Mystery Prize awarded ", Output);
        Assert.Contains("Mystery Prize cash voice queued: ", Output);
        // The Death outcome kills the spinner.
        Assert.Contains("[game] Player 1 died.", Output);
    }

    [Fact]
    public void MysteryPrize_LeavesOutDeathAndMonsterWhenSwitchedOff()
    {
        UpgradeDropConfig.SetExtendedLogging(true);
        UpgradeDropConfig.SetIncludeMysteryDeath(false);
        UpgradeDropConfig.SetIncludeMysteryMonster(false);
        // The level load is where the switched settings are taken.
        Level();

        Spin("Mystery Prize", times: 60);

        Assert.DoesNotContain("selected Death", Output);
        Assert.DoesNotContain("selected Monster", Output);
        Assert.Contains("selected Grenades", Output);
    }

    [Fact]
    public void Monster_SpawnsAtTheTruckWithTheCustomLine()
    {
        // AllEnemies is a static list; narrowing it to Snatcher fixes which monster spawns.
        Enemies.AllEnemies.RemoveAll(enemy => enemy.name != "Snatcher");
        MonsterVoiceConfig.SetUseCustomLines(true);
        // The configured value is padded with spaces, while the chat line checked below is
        // trimmed.
        Set("Monster Voice Lines", "Pony", "  NEIGH!  ");
        Level();

        Outcome("Monster");

        // (0.0, 0.0, -10.0) is the position passed to REPOLib's SpawnEnemy, printed with one
        // decimal.
        Assert.Contains("[game] Snatcher spawned at (0.0, 0.0, -10.0).", Output);
        Assert.Contains("[audio] scare (soft)", Output);
        // The \n ends the chat line, so nothing follows the trimmed text.
        Assert.Contains("[chat] NEIGH!\n", Output);
    }

    [Fact]
    public void GetLine_FallsBackToTheDefaultLine()
    {
        Set("Monster Voice Lines", "Mentalist", "Mind games");
        Set("Monster Voice Lines", "Pony", " ");
        Level();
        // Custom lines are still off, so even a configured key gives the default.
        Assert.Equal("Something is coming", MonsterVoiceConfig.GetLine("Virus"));
        MonsterVoiceConfig.SetUseCustomLines(true);
        Level();

        // Virus gets the line stored under the Mentalist key.
        Assert.Equal("Mind games", MonsterVoiceConfig.GetLine("Virus"));
        // A value of only whitespace counts as empty and falls back.
        Assert.Equal("Something is coming", MonsterVoiceConfig.GetLine("Pony"));
        Assert.Equal("Something is coming", MonsterVoiceConfig.GetLine(""));
        // Keys must match exactly: a trailing bracket, an added suffix or a leading space each
        // give the default.
        Assert.Equal("Something is coming", MonsterVoiceConfig.GetLine("Mentalist]"));
        Assert.Equal("Something is coming", MonsterVoiceConfig.GetLine("Pony's Ghost"));
        Assert.Equal("Something is coming", MonsterVoiceConfig.GetLine(" Pony"));
        Assert.Equal("Something is coming", MonsterVoiceConfig.GetLine("New Monster"));
        Set("Monster Voice Lines", "New Monster", "Boo");
        // A value set after the level load is not seen until the next load.
        Assert.Equal("Something is coming", MonsterVoiceConfig.GetLine("New Monster"));
        Level();
        Assert.Equal("Boo", MonsterVoiceConfig.GetLine("New Monster"));
    }

    [Fact]
    public void Relay_SendsARemoteSpinnersAnnouncementsToThatClientOnly()
    {
        GameStartup.SetPlayers(2);
        Level();

        // Player 2 spins while this instance hosts, so the announcements are meant for player 2,
        // not for the host.
        Outcome("Monster", player: 2);
        Outcome("ShopItem", player: 2);

        // Two outcomes leave a single relay on the wheel, so the relay is not added once per
        // announcement.
        Assert.Single(Wheel.gameObject.GetComponents<MysteryPrizeMessageRelay>());
        // Both the monster and the shop-item announcement go as RPCs to player #2.
        Assert.Equal(2, Count("[photon] RC_ReceiveMysteryAnnouncement -> #2 'Player 2'"));
        // The host's own chat shows neither announcement.
        Assert.DoesNotContain("[chat]", Output);
    }

    [Fact]
    public void Relay_OnTheClientShowsOnlyTheMastersAnnouncement()
    {
        GameStartup.SetPlayers(2);
        Level();
        PhotonView view = Wheel.GetComponent<PhotonView>();
        // Players[1] becomes both the master and the owner of the wheel's view, so this instance
        // acts as a client.
        PhotonNetwork.MasterClient = view.Owner = PhotonNetwork.CurrentRoom!.Players[1];

        // An announcement sent by the local player, who is not master, is ignored.
        view.Receive("RC_ReceiveMysteryAnnouncement", PhotonNetwork.LocalPlayer, 1, "Pony");
        Assert.DoesNotContain("[chat]", Output);
        view.Receive("RC_ReceiveMysteryAnnouncement", PhotonNetwork.MasterClient, 0, "Item Gun Handgun");
        view.Receive("RC_ReceiveMysteryAnnouncement", PhotonNetwork.MasterClient, 1, "Pony");

        // Lines come in the order received: the item announcement with the item shown as "Gun",
        // then the monster's scare sound and the default line, since custom lines are off.
        Assert.Contains("[chat] I won a Gun!\n[audio] scare (soft)\n[chat] Something is coming", Output);
    }
}
