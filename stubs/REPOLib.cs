// Stand-in for REPOLib, the modding library: its enemy list and spawner, its registry of network
// prefabs by path, and modded player upgrades with a level per player.
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace REPOLib.Modules
{
    public static class Enemies
    {
        public static List<EnemySetup> AllEnemies { get; } = new();

        /// <summary>
        /// Ignores rotation and spawnDespawned and makes only a bare named object, whereas REPOLib
        /// instantiates the setup's spawn objects.
        /// </summary>
        public static List<EnemyParent> SpawnEnemy(EnemySetup enemySetup, Vector3 position, Quaternion rotation, bool spawnDespawned = true)
        {
            var enemy = new GameObject(enemySetup.name).AddComponent<EnemyParent>();
            enemy.transform.position = position;
            enemy.enemyName = enemySetup.name;
            Console.WriteLine($"[game] {enemy.enemyName} spawned at {position}.");
            return [enemy];
        }
    }

    public static class NetworkPrefabs
    {
        private static readonly Dictionary<string, PrefabRef> Prefabs = new();
        private static readonly ManualLogSource Log = new("REPOLib");

        public static PrefabRef GetNetworkPrefabRef(string prefabId) => Prefabs.GetValueOrDefault(prefabId);

        public static PrefabRef RegisterNetworkPrefab(string prefabId, GameObject prefab)
        {
            Log.LogInfo("Registered network prefab " + prefabId);
            return Prefabs[prefabId] = new PrefabRef { ResourcePath = prefabId, Prefab = prefab };
        }
    }

    public static class Upgrades
    {
        private static readonly List<PlayerUpgrade> playerUpgrades = new();

        public static IReadOnlyList<PlayerUpgrade> PlayerUpgrades => playerUpgrades;

        public static PlayerUpgrade RegisterUpgrade(string upgradeId)
        {
            var upgrade = new PlayerUpgrade(upgradeId);
            playerUpgrades.Add(upgrade);
            return upgrade;
        }
    }

    public class PlayerUpgrade(string upgradeId)
    {
        private readonly Dictionary<string, int> levels = new();

        public string UpgradeId { get; } = upgradeId;

        public int GetLevel(string steamId) => levels.GetValueOrDefault(steamId);

        public int AddLevel(string steamId, int amount = 1) => levels[steamId] = GetLevel(steamId) + amount;
    }
}
