/*
 * Checks how wheel spins and forced outcomes change the run currency, which Money reads back, with
 * price scaling on, with it off, and for a remote spinner. Level() takes the settings as they
 * stand, so a switch changed after it only counts from the next level.
 */
using repo_gambling_configure_obbetra;
using Xunit;

namespace RepoGamblingConfigure.Tests;

public class PayoutTests : HostTest
{
    private static int Money => SemiFunc.StatGetRunCurrency();

    [Fact]
    public void Payouts_ScaleWithTheMultiplierWhileScalingIsOn()
    {
        UpgradeDropConfig.SetScaleWheelPrice(true);
        UpgradeDropConfig.SetWheelPriceMultiplier(3);
        Level();

        Spin("Cash");
        // Starting from 300, a spin at multiplier 3 costs 5 × 3 = 15 and a cash win pays 10 × 3 =
        // 30, leaving 315.
        Assert.Equal(300 - 15 + 30, Money);
        Spin("Lose");
        // A loss takes the 15 stake and a further 15, so 315 drops to 285.
        Assert.Equal(315 - 15 - 15, Money);
        // Outcome applies a result without a spin, so no stake is taken and only the 30 is added.
        Outcome("Cash");
        Assert.Equal(285 + 30, Money);
        Assert.Contains("Mystery Prize cash voice queued: ", Output);
    }

    [Fact]
    public void Payouts_StayAsREPOGamblingHasThemWhileScalingIsOff()
    {
        UpgradeDropConfig.SetWheelPriceMultiplier(3);
        Level();
        // Switched on after the level started, so it counts from the next level.
        UpgradeDropConfig.SetScaleWheelPrice(true);

        Spin("Cash");
        Assert.Equal(300 - 5 + 10, Money);
        Spin("Lose");
        Assert.Equal(305 - 5 - 5, Money);
    }

    [Fact]
    public void MysteryCash_ForARemoteSpinnerPaysOnTheHostWithoutALine()
    {
        GameStartup.SetPlayers(2);
        Level();

        // Player 2's cash win still lands in the host's total, unscaled: 300 + 10 = 310.
        Outcome("Cash", player: 2);

        Assert.Equal(310, Money);
        Assert.DoesNotContain("[chat]", Output);
    }
}
