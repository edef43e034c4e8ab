/*
 * Checks what plugin start leaves behind: the load line, a single upgrade roll patch, every config
 * section written to the file, and the six mystery outcomes registered in a fixed order.
 */
using repo_gambling_configure_obbetra;
using Xunit;

namespace RepoGamblingConfigure.Tests;

public class StartTests : HostTest
{
    [Fact]
    public void Start_PatchesBindsTheConfigAndRegistersTheMysteryOutcomes()
    {
        Assert.Contains("[Info   :REPO Gambling Configure] obbetra.RepoGamblingConfigureRC v0.3.0 loaded.", BootOutput);
        Assert.Contains("Upgrade roll patch count: 1.", BootOutput);

        // The file on disk is read so the test proves that binding wrote each section.
        string config = File.ReadAllText(Plugin.Config.ConfigFilePath);
        foreach (string section in new[] { "QOL", "Monster Voice Lines", "Mystery Shop Item Reward", "Mystery Shop Category Weights",
                     "Mystery Shop Item Weights", "Yellow Upgrade", "Orange Upgrade", "Blue Upgrade", "Green Upgrade", "Death", "Custom", "Developer" })
            Assert.Contains($"[{section}]", config);

        // The prefix "Mystery Prize (Configure RC 0/" is 30 characters long, so [30..^1] drops it
        // and the closing character, which leaves names such as "Cash".
        Assert.Equal(
            ["Grenades", "Monster", "Upgrade", "ShopItem", "Cash", "Death"],
            Gambling.prizeEntries.Where(prize => prize.name.StartsWith("Mystery Prize (Configure RC 0/"))
                .Select(prize => prize.name[30..^1]));
    }
}
