// Stand-in for the game R.E.P.O.'s own types (global namespace), and the game's start-up that the
// example and the tests share: the managers, the players, the team's money, a small content set
// of items, enemies and levels, and level loading.
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;
using UnityEngine;
using Object = UnityEngine.Object;
using UnityEngine.Localization;

public static class SemiFunc
{
    public enum itemType
    {
        item_upgrade, player_upgrade, drone, orb, cart, pocket_cart, gun, melee, grenade, mine, tool, tracker, healthPack,
        launcher, power_crystal, vehicle
    }

    public static bool IsMultiplayer() => PhotonNetwork.CurrentRoom != null;

    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;

    public static bool MasterOnlyRPC(PhotonMessageInfo info) => !IsMultiplayer() || info.Sender.IsMasterClient;

    public static List<PlayerAvatar> PlayerGetList() => GameDirector.instance.PlayerList;

    public static PlayerAvatar PlayerAvatarLocal() => PlayerGetList().Find(player => player.IsLocal);

    public static string PlayerGetSteamID(PlayerAvatar player) => player.steamID;

    /// <summary>The team's money, in thousands ($K).</summary>
    public static int StatGetRunCurrency() => StatsManager.instance.runStats["currency"];

    public static void StatSetRunCurrency(int value) => StatsManager.instance.runStats["currency"] = value;
}

public class PlayerAvatar : MonoBehaviour
{
    private bool isLocal;
    private bool isDisabled;
    public string steamID;
    public string playerName;

    internal bool IsLocal => isLocal;

    internal static PlayerAvatar Spawn(Player player)
    {
        var avatar = new GameObject(player.NickName).AddComponent<PlayerAvatar>();
        Object.DontDestroyOnLoad(avatar);
        avatar.gameObject.AddComponent<PhotonView>().Owner = player;
        (avatar.isLocal, avatar.steamID, avatar.playerName) = (player.IsLocal, "7656119800000000" + player.ActorNumber, player.NickName);
        return avatar;
    }

    /// <summary>
    /// This stub only sets a flag and prints a line, and it ignores enemyIndex; in the game the
    /// player actually dies.
    /// </summary>
    public void PlayerDeath(int enemyIndex)
    {
        isDisabled = true;
        Console.WriteLine($"[game] {playerName} died.");
    }
}

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public string folderPath = "Items/";
    public Dictionary<string, Item> itemDictionary = new();
    public Dictionary<string, int> runStats = new() { ["currency"] = 0, ["chargingStationChargeTotal"] = 0 };
    public Dictionary<string, int> itemsPurchased = new();
    public Dictionary<string, int> itemsUpgradesPurchased = new();
    public Dictionary<string, int> playerUpgradeHealth = new(), playerUpgradeStamina = new(), playerUpgradeExtraJump = new(),
        playerUpgradeLaunch = new(), playerUpgradeMapPlayerCount = new(), playerUpgradeSpeed = new(), playerUpgradeStrength = new(),
        playerUpgradeRange = new(), playerUpgradeThrow = new(), playerUpgradeCrouchRest = new(), playerUpgradeTumbleWings = new(),
        playerUpgradeTumbleClimb = new(), playerUpgradeDeathHeadBattery = new();

    internal static int Raise(Dictionary<string, int> counts, string key) => counts[key] = counts.GetValueOrDefault(key) + 1;

    public void ItemPurchase(string itemName) => Raise(itemsPurchased, itemName);

    public void AddItemsUpgradesPurchased(string itemName) => Raise(itemsUpgradesPurchased, itemName);

    public int GetItemsUpgradesPurchasedTotal(string itemName) => itemsUpgradesPurchased.GetValueOrDefault(itemName);
}

/// <summary>Each upgrade raises that player's level in StatsManager by one and returns it.</summary>
public class PunManager : MonoBehaviour
{
    public static PunManager instance;
    private static StatsManager Stats => StatsManager.instance;

    /// <summary>
    /// These only count levels; the game's own upgrade methods also apply the effect to the player.
    /// </summary>
    public int UpgradePlayerHealth(string steamID) => StatsManager.Raise(Stats.playerUpgradeHealth, steamID);
    public int UpgradePlayerEnergy(string steamID) => StatsManager.Raise(Stats.playerUpgradeStamina, steamID);
    public int UpgradePlayerExtraJump(string steamID) => StatsManager.Raise(Stats.playerUpgradeExtraJump, steamID);
    public int UpgradePlayerTumbleLaunch(string steamID) => StatsManager.Raise(Stats.playerUpgradeLaunch, steamID);
    public int UpgradeMapPlayerCount(string steamID) => StatsManager.Raise(Stats.playerUpgradeMapPlayerCount, steamID);
    public int UpgradePlayerSprintSpeed(string steamID) => StatsManager.Raise(Stats.playerUpgradeSpeed, steamID);
    public int UpgradePlayerGrabStrength(string steamID) => StatsManager.Raise(Stats.playerUpgradeStrength, steamID);
    public int UpgradePlayerGrabRange(string steamID) => StatsManager.Raise(Stats.playerUpgradeRange, steamID);
    public int UpgradePlayerThrowStrength(string steamID) => StatsManager.Raise(Stats.playerUpgradeThrow, steamID);
    public int UpgradePlayerCrouchRest(string steamID) => StatsManager.Raise(Stats.playerUpgradeCrouchRest, steamID);
    public int UpgradePlayerTumbleWings(string steamID) => StatsManager.Raise(Stats.playerUpgradeTumbleWings, steamID);
    public int UpgradePlayerTumbleClimb(string steamID) => StatsManager.Raise(Stats.playerUpgradeTumbleClimb, steamID);
    public int UpgradeDeathHeadBattery(string steamID) => StatsManager.Raise(Stats.playerUpgradeDeathHeadBattery, steamID);
}

/// <summary>The local player's chat: what it says is printed.</summary>
public class ChatManager : MonoBehaviour
{
    public enum PossessChatID { None, LovePotion, PlayerDeath }

    public static ChatManager instance;

    public void PossessChatScheduleStart() { }

    /// <summary>
    /// In the game the local player says the message in chat at typingSpeed and in color; this stub
    /// ignores both and prints the message at once.
    /// </summary>
    public void PossessChat(PossessChatID possessChatID, string message, float typingSpeed, Color color) =>
        Console.WriteLine("[chat] " + message);

    public void PossessChatScheduleEnd() { }
}

public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    public List<PlayerAvatar> PlayerList = new();
}

public class Value : ScriptableObject
{
    public float valueMin, valueMax;
}

public class PrefabRef
{
    public string ResourcePath;
    public GameObject Prefab;

    public bool IsValid() => !string.IsNullOrEmpty(ResourcePath);
}

public class Item : ScriptableObject
{
    public string itemName;
    public LocalizedString itemNameLocalized;
    public SemiFunc.itemType itemType;
    public Value value;
    public PrefabRef prefab;
    public bool disabled, maxPurchase, physicalItem = true;
    public int minPlayerCount, maxAmount = 10, maxAmountInShop = 3, maxPurchaseAmount;
}

public class ItemAttributes : MonoBehaviour
{
    public Item item;
    private bool shopItem;
    private int value;

    /// <summary>Puts the item on the shop's shelf at its price.</summary>
    internal static void Stock(Item item)
    {
        var attributes = new GameObject(item.name).AddComponent<ItemAttributes>();
        (attributes.item, attributes.shopItem, attributes.value) = (item, true, (int)item.value.valueMax);
    }
}

public class Module : MonoBehaviour
{
    public enum Type { Normal, Passage, DeadEnd, Extraction }
}

public class Level : ScriptableObject
{
    public string NarrativeName;
    public List<PrefabRef> ModulesDeadEnd1 = new();
}

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public Level levelCurrent;
    public List<Level> levels = new();
}

public class EnemySetup : ScriptableObject
{
}

public class EnemyParent : MonoBehaviour
{
    public string enemyName;
}

public class AudioScare : MonoBehaviour
{
    public static AudioScare instance;

    public void PlaySoft() => Console.WriteLine("[audio] scare (soft)");
}

public class TruckSafetySpawnPoint : MonoBehaviour
{
    public static TruckSafetySpawnPoint instance;
}

/// <summary>
/// Lays a 3 x 3 grid: a column of Normal tiles in the middle and one dead end at its top right, then
/// gives every active tile a module. In the shop it also stocks the shelves.
/// </summary>
public class LevelGenerator : MonoBehaviour
{
    public class Tile
    {
        public int x, y;
        public bool active;
        public Module.Type type;
    }

    private Tile[,] LevelGrid;

    private void Start()
    {
        LevelGrid = new Tile[3, 3];
        for (int x = 0; x < 3; x++)
            for (int y = 0; y < 3; y++)
                LevelGrid[x, y] = new Tile { x = x, y = y, active = x == 1, type = Module.Type.Normal };
        (LevelGrid[2, 2].active, LevelGrid[2, 2].type) = (true, Module.Type.DeadEnd);
        ModuleGeneration();

        if (RunManager.instance.levelCurrent.NarrativeName == GameStartup.Shop)
            foreach (Item item in GameStartup.ShopStock) ItemAttributes.Stock(item);
    }

    /// <summary>Each dead end draws a room from the level's pool, a different one while unused rooms remain.</summary>
    private void ModuleGeneration()
    {
        List<PrefabRef> pool = RunManager.instance.levelCurrent.ModulesDeadEnd1;
        var unused = new List<PrefabRef>(pool);
        foreach (Tile tile in LevelGrid)
        {
            if (!tile.active) continue;
            string room = "Normal Module";
            if (tile.type == Module.Type.DeadEnd)
            {
                List<PrefabRef> draw = unused.Count > 0 ? unused : pool;
                PrefabRef prefab = draw[UnityEngine.Random.Range(0, draw.Count)];
                unused.Remove(prefab);
                room = prefab.ResourcePath;
                Console.WriteLine($"[level] Dead end at ({tile.x}, {tile.y}): {room}");
            }
            new GameObject(room[(room.LastIndexOf('/') + 1)..]).AddComponent<Module>();
        }
    }
}

/// <summary>The game's start-up and level loading, as the example and the tests drive them.</summary>
public static class GameStartup
{
    public const string Shop = "Service Station";
    internal static readonly List<Item> ShopStock = new();

    private static readonly (string Name, string Display, SemiFunc.itemType Type, int Price, bool InShop)[] VanillaItems =
    [
        ("Item Upgrade Player Health", "Health Upgrade", SemiFunc.itemType.item_upgrade, 6, true),
        ("Item Upgrade Map Player Count", "Map Player Count Upgrade", SemiFunc.itemType.item_upgrade, 5, true),
        ("Item Upgrade Player Grab Range", "Range Upgrade", SemiFunc.itemType.item_upgrade, 5, true),
        ("Item Power Crystal", "Power Crystal", SemiFunc.itemType.power_crystal, 4, true),
        ("Item Gun Handgun", "Gun", SemiFunc.itemType.gun, 10, true),
        ("Item Gun Shotgun", "Shotgun", SemiFunc.itemType.gun, 20, false),
        ("Item Grenade Explosive", "Grenade", SemiFunc.itemType.grenade, 3, true),
        ("Item Health Pack Small", "Small Health Pack", SemiFunc.itemType.healthPack, 2, true),
        ("Item Cart Medium", "C.A.R.T.", SemiFunc.itemType.cart, 8, false),
        ("Item Melee Frying Pan", "Frying Pan", SemiFunc.itemType.melee, 4, false)
    ];

    /// <summary>Makes the managers, the content, $300K of team money and one player (singleplayer).</summary>
    public static void Boot()
    {
        var managers = new GameObject("Managers");
        Object.DontDestroyOnLoad(managers);
        StatsManager.instance = managers.AddComponent<StatsManager>();
        PunManager.instance = managers.AddComponent<PunManager>();
        ChatManager.instance = managers.AddComponent<ChatManager>();
        GameDirector.instance = managers.AddComponent<GameDirector>();
        RunManager.instance = managers.AddComponent<RunManager>();
        AudioScare.instance = managers.AddComponent<AudioScare>();
        SemiFunc.StatSetRunCurrency(300);

        foreach (var (name, display, type, price, inShop) in VanillaItems)
        {
            Item item = AddItem(name, display, type, price);
            Resources.Assets.Add((StatsManager.instance.folderPath + name, item));
            if (inShop) ShopStock.Add(item);
        }
        // A mod's item: in the game's item list and the shop, but not among the game's own assets.
        ShopStock.Add(AddItem("Item Mod Rubber Duck", "Rubber Duck", SemiFunc.itemType.melee, 3));

        foreach (string enemy in new[] { "Pony", "Snatcher", "Headman", "Gnome" })
            Enemies.AllEnemies.Add(new EnemySetup { name = enemy });
        Upgrades.RegisterUpgrade("Lucky Charm");

        AddLevel(Shop, "Level/Shop/Modules/Shop - Dead End Storage", "Level/Shop/Modules/Shop - Dead End Vending");
        AddLevel("Headman Manor", "Level/Manor/Modules/Manor - Dead End Cellar", "Level/Manor/Modules/Manor - Dead End Attic");
        SetPlayers(1);
    }

    private static Item AddItem(string name, string display, SemiFunc.itemType type, int price) =>
        StatsManager.instance.itemDictionary[name] = new Item
        {
            name = name, itemName = display, itemType = type, value = new Value { valueMin = price, valueMax = price },
            prefab = new PrefabRef { ResourcePath = "Items/" + name }
        };

    private static void AddLevel(string name, params string[] deadEnds) =>
        RunManager.instance.levels.Add(new Level
        {
            name = name, NarrativeName = name, ModulesDeadEnd1 = [.. deadEnds.Select(path => new PrefabRef { ResourcePath = path })]
        });

    /// <summary>One player is singleplayer; more make a room that this machine hosts as player 1.</summary>
    public static void SetPlayers(int count)
    {
        var players = Enumerable.Range(1, count).Select(number => new Player(number, "Player " + number)).ToList();
        PhotonNetwork.LocalPlayer = PhotonNetwork.MasterClient = players[0];
        PhotonNetwork.CurrentRoom = count > 1 ? new Room(players) : null;
        GameDirector.instance.PlayerList.ForEach(avatar => GameObject.Scene.Remove(avatar.gameObject));
        GameDirector.instance.PlayerList = players.Select(PlayerAvatar.Spawn).ToList();
    }

    /// <summary>Opens a new scene with the truck, then runs the level generator as the engine would.</summary>
    public static void LoadLevel(string name)
    {
        RunManager.instance.levelCurrent = RunManager.instance.levels.Find(level => level.NarrativeName == name)
            ?? throw new ArgumentException("No level named " + name);
        GameObject.LoadScene();
        TruckSafetySpawnPoint.instance = new GameObject("Truck").AddComponent<TruckSafetySpawnPoint>();
        TruckSafetySpawnPoint.instance.transform.position = new Vector3(0f, 0f, -10f);
        new GameObject("Level Generator").AddComponent<LevelGenerator>().SendMessage("Start");
    }
}
