// The host's part: starts the game stand-in, loads REPOGambling and then the plug-in through the
// chainloader, and runs the commands read from standard input (see README.md).
using System.Globalization;
using BepInEx.Bootstrap;
using MenuLib.MonoBehaviors;
using REPOGambling;
using REPOLib.Modules;
using repo_gambling_configure_obbetra;
using Object = UnityEngine.Object;

// Boot runs before the plug-ins load, since UpgradeDropConfig.Bind reads PunManager.instance and
// REPOLib's registered upgrades, and Boot creates both.
GameStartup.Boot();
Chainloader.Load(typeof(REPOGambling.REPOGambling), typeof(RepoGamblingConfigurePlugin));
// menu sets this; a click before any menu fails on the null page, and the catch below reports it.
REPOPopupPage? page = null;

while (Console.ReadLine() is { } line)
{
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    Console.WriteLine("> " + line);
    // A missing word gives the fallback; a word that is not a whole number throws, so "spin two"
    // is reported as an error.
    int Number(int index, int fallback) => words.Length > index ? int.Parse(words[index]) : fallback;
    try
    {
        switch (words[0])
        {
            case "players":
                GameStartup.SetPlayers(Number(1, 1));
                break;
            case "level":
                GameStartup.LoadLevel(string.Join(' ', words[1..]));
                break;
            case "spin":
                WheelMachine? wheel = Object.FindObjectsByType<WheelMachine>(UnityEngine.FindObjectsSortMode.None).FirstOrDefault();
                if (wheel == null)
                {
                    Console.WriteLine("This level has no wheel.");
                    break;
                }
                // Players are numbered from 1, so "spin 2 3" has the second player spin three
                // times; a number past the end of the list throws.
                PlayerAvatar spinner = SemiFunc.PlayerGetList()[Number(1, 1) - 1];
                // A count of zero or less spins nothing.
                for (int spin = Number(2, 1); spin > 0; spin--) wheel.Interact(spinner);
                break;
            case "menu":
                page = REPOConfig.ConfigMenu.OpenModPage("obbetra.RepoGamblingConfigureRC");
                // Elements are listed from 1, which is the numbering click takes.
                for (int i = 0; i < page.Elements.Count; i++) Console.WriteLine($"{i + 1}. {page.Elements[i]}");
                break;
            case "click":
                // Without a number this asks for index -1, which is out of range and reported as
                // an error.
                REPOElement element = page!.Elements[Number(1, 0) - 1];
                if (element is REPOToggle toggle) toggle.SetState(!toggle.state, true);
                // Invariant culture makes "0.5" parse the same in every locale; a slider click
                // with no value throws on words[2].
                if (element is REPOSlider slider) slider.SetValue(float.Parse(words[2], CultureInfo.InvariantCulture), true);
                Console.WriteLine(element);
                break;
            case "stats":
                PrintStats();
                break;
            case "quit":
                return;
            default:
                Console.WriteLine("Commands: players <n>, level <name>, spin [player] [times], menu, click <n> [value], stats, quit");
                break;
        }
    }
    catch (Exception ex)
    {
        // Any failed command is printed and sets exit code 1 for the run, but the loop goes on to
        // the next line.
        Console.WriteLine("error: " + ex.Message);
        Environment.ExitCode = 1;
    }
}

static void PrintStats()
{
    StatsManager stats = StatsManager.instance;
    // Money is shown in thousands, as the game keeps it.
    Console.WriteLine($"Money: ${SemiFunc.StatGetRunCurrency()}K, station charge {stats.runStats["chargingStationChargeTotal"]}");
    foreach (PlayerAvatar player in SemiFunc.PlayerGetList())
    {
        // Every StatsManager field whose name starts with playerUpgrade gives one entry named by
        // the rest of its name, so playerUpgradeRange becomes "Range"; REPOLib upgrades follow
        // under their ids, and levels of 0 are left out.
        var levels = typeof(StatsManager).GetFields()
            .Where(field => field.Name.StartsWith("playerUpgrade"))
            .Select(field => (Name: field.Name["playerUpgrade".Length..], Level: ((Dictionary<string, int>)field.GetValue(stats)!).GetValueOrDefault(player.steamID)))
            .Concat(Upgrades.PlayerUpgrades.Select(upgrade => (Name: upgrade.UpgradeId, Level: upgrade.GetLevel(player.steamID))))
            .Where(upgrade => upgrade.Level > 0)
            .Select(upgrade => $"{upgrade.Name} {upgrade.Level}");
        Console.WriteLine($"{player.playerName}: {string.Join(", ", levels.DefaultIfEmpty("no upgrades"))}");
    }
    Console.WriteLine("Purchases: " + string.Join(", ", stats.itemsPurchased.Select(pair => $"{pair.Key} x{pair.Value}").DefaultIfEmpty("none")));
}
