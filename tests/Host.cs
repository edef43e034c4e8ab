using BepInEx.Bootstrap;
using BepInEx.Configuration;
using REPOGambling;
using repo_gambling_configure_obbetra;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RepoGamblingConfigure.Tests;

/// <summary>
/// Starts the game and loads REPOGambling and the plug-in once for the whole run, as the example
/// does. Each test then begins in singleplayer with the default settings, fresh stats and the shop
/// loaded, and reads what is printed from Output.
/// </summary>
public abstract class HostTest
{
    private static readonly StringWriter Printed = new();
    private static string defaults = "";
    private static float[] weights = [];
    private static List<EnemySetup> enemies = [];
    protected static readonly string BootOutput;

    static HostTest() => BootOutput = Boot();

    private static string Boot()
    {
        if (Directory.Exists("BepInEx")) Directory.Delete("BepInEx", true);
        Console.SetOut(Printed);
        GameStartup.Boot();
        Chainloader.Load(typeof(REPOGambling.REPOGambling), typeof(RepoGamblingConfigurePlugin));
        GameStartup.LoadLevel(GameStartup.Shop);
        defaults = File.ReadAllText(Plugin.Config.ConfigFilePath);
        weights = [.. Gambling.prizeEntries.Select(prize => prize.weight)];
        enemies = [.. REPOLib.Modules.Enemies.AllEnemies];
        return Printed.ToString();
    }

    protected HostTest()
    {
        File.WriteAllText(Plugin.Config.ConfigFilePath, defaults);
        Plugin.Config.Reload();
        for (int i = 0; i < weights.Length; i++) Gambling.prizeEntries[i].weight = weights[i];
        REPOLib.Modules.Enemies.AllEnemies.Clear();
        REPOLib.Modules.Enemies.AllEnemies.AddRange(enemies);
        StatsManager stats = StatsManager.instance;
        foreach (var counts in typeof(StatsManager).GetFields().Select(field => field.GetValue(stats)).OfType<Dictionary<string, int>>())
            counts.Clear();
        (stats.runStats["currency"], stats.runStats["chargingStationChargeTotal"]) = (300, 0);
        UnityEngine.Random.InitState(7);
        GameStartup.SetPlayers(1);
        Level();
    }

    protected static RepoGamblingConfigurePlugin Plugin => RepoGamblingConfigurePlugin.Instance;
    protected static REPOGambling.REPOGambling Gambling =>
        (REPOGambling.REPOGambling)Chainloader.PluginInfos["DirtyGames.REPOGambling"].Instance;
    protected static PlayerAvatar Player(int number) => SemiFunc.PlayerGetList()[number - 1];
    protected static WheelMachine Wheel => Object.FindObjectsByType<WheelMachine>(UnityEngine.FindObjectsSortMode.None).Single();
    protected static string Output => Printed.ToString();

    /// <summary>Starts Output afresh and loads a level, which takes the settings' snapshot.</summary>
    protected static void Level(string name = GameStartup.Shop)
    {
        Printed.GetStringBuilder().Clear();
        GameStartup.LoadLevel(name);
    }

    protected static void Set(string section, string key, object value) =>
        Plugin.Config.Single(pair => pair.Key == new ConfigDefinition(section, key)).Value.BoxedValue = value;

    /// <summary>Spins until the wheel can only land on this prize.</summary>
    protected static void Spin(string prize, int player = 1, int times = 1)
    {
        foreach (PrizeEntry entry in Gambling.prizeEntries) entry.weight = entry.name == prize ? 1f : 0f;
        for (int i = 0; i < times; i++) Wheel.Interact(Player(player));
    }

    /// <summary>Hands the wheel a Mystery Prize outcome by name, as the prize RPC does on every client.</summary>
    protected static void Outcome(string outcome, int player = 1) =>
        EnvironmentPlacementPatch.HandleWheelPrize(
            Gambling.prizeEntries.Single(prize => prize.name == $"Mystery Prize (Configure RC 0/{outcome})"),
            Wheel.transform, Player(player));

    protected static int Count(string text) => Output.Split(text).Length - 1;
}
