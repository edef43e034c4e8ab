// Stand-in for the REPOGambling plug-in (1.8.0), whose shop wheel this plug-in reconfigures: its
// prize list, its room prefabs, the wheel it places in each gambling room, the spin and its RPCs,
// and the prizes' own plain effects.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace REPOGambling
{
    [BepInPlugin("DirtyGames.REPOGambling", "REPOGambling", "1.8.0")]
    public class REPOGambling : BaseUnityPlugin
    {
        internal static REPOGambling Instance;
        internal static ManualLogSource Log;

        public List<PrizeEntry> prizeEntries =
        [
            new("Upgrade", 0f, 1f), new("Cash", 60f, 1f), new("Lose", 120f, 1f), new("Death", 180f, 0.5f),
            new("Shop Item", 240f, 1f), new("Mystery Prize", 300f, 1f)
        ];

        private void Awake()
        {
            (Instance, Log) = (this, Logger);
            new Harmony(Info.Metadata.GUID).PatchAll();
        }

        public List<GameObject> LoadModulePrefabsFromBundle() => [new("Shop - Gambling Room"), new("Shop - Solo Wheel")];
    }

    /// <summary>The wheel never lands on a prize of weight 0.</summary>
    public class PrizeEntry(string name, float angle, float weight)
    {
        public string name = name;
        public float angle = angle;
        public float weight = weight;
    }

    public enum GamblingSound { Spin, Cash, Lose, Grenade }

    public class WheelMachine : MonoBehaviour
    {
        /// <summary>Takes the spin price from the team's money, or refuses, then spins.</summary>
        public void Interact(PlayerAvatar avatar)
        {
            int price = EnvironmentPlacementPatch.GetSpinPrice();
            int money = SemiFunc.StatGetRunCurrency();
            if (money < price)
            {
                ChatManager.instance.PossessChat(ChatManager.PossessChatID.None, $"I need ${price}K to spin.", 2f, Color.red);
                return;
            }
            SemiFunc.StatSetRunCurrency(money - price);
            REPOGambling.Log.LogInfo($"{avatar.playerName} paid ${price}K to spin.");
            EnvironmentPlacementPatch.SpinWheel(transform, avatar);
        }
    }

    public class WheelMachineRPCHandler : MonoBehaviour
    {
        [PunRPC]
        private void RPC_WheelPrize(string prizeName, string steamID) =>
            EnvironmentPlacementPatch.HandleWheelPrize(REPOGambling.Instance.prizeEntries.Find(prize => prize.name == prizeName),
                transform, SemiFunc.PlayerGetList().Find(player => player.steamID == steamID));

        [PunRPC]
        public void RPC_ApplyUpgrade(int upgradeIndex, string steamID) => EnvironmentPlacementPatch.ApplyUpgradeDirect(upgradeIndex, steamID);
    }

    [HarmonyPatch(typeof(LevelGenerator), "ModuleGeneration")]
    public static class EnvironmentPlacementPatch
    {
        private const int SpinPrice = 5;
        private const int CashPrize = 10;
        private const int LoseAmount = 5;

        private static readonly string[] UpgradeNames =
            ["Health", "Stamina", "Extra Jump", "Tumble Launch", "Map Player Count", "Sprint Speed", "Strength", "Grab Range"];

        /// <summary>Places a wheel in each gambling room that the level generated.</summary>
        [HarmonyPostfix]
        private static void PlaceWheels()
        {
            foreach (Module module in Object.FindObjectsByType<Module>(FindObjectsSortMode.None))
            {
                if (!module.gameObject.name.EndsWith(" - Gambling Room") && !module.gameObject.name.EndsWith(" - Solo Wheel")) continue;
                var wheel = new GameObject("Wheel Machine");
                wheel.transform.parent = module.transform;
                wheel.AddComponent<WheelMachine>();
                EnsurePhotonComponents(wheel);
                REPOGambling.Log.LogInfo("Wheel placed in " + module.gameObject.name + ".");
            }
        }

        public static void EnsurePhotonComponents(GameObject obj)
        {
            if (!SemiFunc.IsMultiplayer()) return;
            obj.AddComponent<PhotonView>().Owner = PhotonNetwork.MasterClient;
            obj.AddComponent<WheelMachineRPCHandler>();
        }

        public static void SpinWheel(Transform parent, PlayerAvatar avatar)
        {
            List<PrizeEntry> prizes = REPOGambling.Instance.prizeEntries;
            string steamID = SemiFunc.PlayerGetSteamID(avatar);
            float total = prizes.Sum(entry => entry.weight);
            float roll = Random.value * total;
            PrizeEntry prize = prizes.Last(entry => entry.weight > 0f);
            foreach (PrizeEntry entry in prizes)
            {
                if (entry.weight > 0f && (roll -= entry.weight) < 0f)
                {
                    prize = entry;
                    break;
                }
            }

            PlayWheelSound(GamblingSound.Spin, parent);
            REPOGambling.Log.LogInfo("The wheel landed on " + prize.name + ".");
            if (SemiFunc.IsMultiplayer())
                parent.GetComponent<PhotonView>().RPC("RPC_WheelPrize", RpcTarget.All, prize.name, steamID);
            else
                HandleWheelPrize(prize, parent, avatar);
        }

        public static void HandleWheelPrize(PrizeEntry prize, Transform parent, PlayerAvatar avatar)
        {
            bool master = SemiFunc.IsMasterClientOrSingleplayer();
            switch (prize.name)
            {
                case "Upgrade" when master:
                    int upgradeIndex = Random.Range(0, 8);
                    string steamID = SemiFunc.PlayerGetSteamID(avatar);
                    if (SemiFunc.IsMultiplayer())
                        parent.GetComponent<PhotonView>().RPC(nameof(WheelMachineRPCHandler.RPC_ApplyUpgrade), RpcTarget.All, upgradeIndex, steamID);
                    else
                        ApplyUpgradeDirect(upgradeIndex, steamID);
                    break;
                case "Cash" when master:
                    AwardCash(CashPrize);
                    PlayWheelSound(GamblingSound.Cash, parent);
                    break;
                case "Lose" when master:
                    LosePenalty(LoseAmount);
                    PlayWheelSound(GamblingSound.Lose, parent);
                    break;
                case "Death":
                    avatar.PlayerDeath(-1);
                    break;
                case "Shop Item" when master:
                    AnnounceItemName(AwardRandomShopItem(), avatar);
                    break;
                case "Mystery Prize" when master:
                    SpecialPrize(parent);
                    break;
            }
        }

        public static void ApplyUpgradeDirect(int upgradeIndex, string steamID)
        {
            PunManager pun = PunManager.instance;
            _ = upgradeIndex switch
            {
                0 => pun.UpgradePlayerHealth(steamID),
                1 => pun.UpgradePlayerEnergy(steamID),
                2 => pun.UpgradePlayerExtraJump(steamID),
                3 => pun.UpgradePlayerTumbleLaunch(steamID),
                4 => pun.UpgradeMapPlayerCount(steamID),
                5 => pun.UpgradePlayerSprintSpeed(steamID),
                6 => pun.UpgradePlayerGrabStrength(steamID),
                7 => pun.UpgradePlayerGrabRange(steamID),
                _ => 0
            };
            PlayerAvatar local = SemiFunc.PlayerAvatarLocal();
            if (local != null && local.steamID == steamID) UpgradeAnnounce(upgradeIndex, local);
        }

        internal static int GetSpinPrice() => SpinPrice;

        internal static void AwardCash(int amount)
        {
            SemiFunc.StatSetRunCurrency(SemiFunc.StatGetRunCurrency() + amount);
            REPOGambling.Log.LogInfo($"The team won ${amount}K.");
        }

        internal static void LosePenalty(int amount)
        {
            SemiFunc.StatSetRunCurrency(Math.Max(0, SemiFunc.StatGetRunCurrency() - amount));
            REPOGambling.Log.LogInfo($"The team lost ${amount}K.");
        }

        private static void Say(string line, Color color)
        {
            ChatManager chat = ChatManager.instance;
            chat.PossessChatScheduleStart();
            chat.PossessChat(ChatManager.PossessChatID.LovePotion, line, 2f, color);
            chat.PossessChatScheduleEnd();
        }

        private static void UpgradeAnnounce(int index, PlayerAvatar avatar) => Say("Upgraded " + UpgradeNames[index], Color.blue);

        private static void AnnounceItemName(string itemName, PlayerAvatar avatar)
        {
            if (!string.IsNullOrEmpty(itemName) && avatar == SemiFunc.PlayerAvatarLocal()) Say($"I won a {itemName}!", Color.green);
        }

        private static void PlayWheelSound(GamblingSound sound, Transform parent) => Console.WriteLine($"[audio] wheel {sound}");

        /// <summary>A random item of the game's, bought for the team.</summary>
        private static string AwardRandomShopItem()
        {
            Item item = StatsManager.instance.itemDictionary.Values.ElementAt(Random.Range(0, StatsManager.instance.itemDictionary.Count));
            StatsManager.instance.ItemPurchase(item.name);
            return item.itemName;
        }

        /// <summary>Five grenades at the wheel.</summary>
        private static void SpecialPrize(Transform parent)
        {
            for (int i = 0; i < 5; i++) new GameObject("Item Grenade Explosive").transform.position = parent.position;
            Console.WriteLine($"[game] 5 grenades spawned at the wheel {parent.position}.");
        }
    }
}
