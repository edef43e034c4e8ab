/*
 * The gambling mod's upgrade RPC handles indices below 8 itself; higher indices go to
 * UpgradeDropConfig.Apply, and the original is skipped when Apply returns true.
 */
using BepInEx.Bootstrap;
using HarmonyLib;
using Photon.Pun;
using REPOGambling;
using UnityEngine;

namespace repo_gambling_configure_obbetra;

[HarmonyPatch(typeof(WheelMachineRPCHandler), nameof(WheelMachineRPCHandler.RPC_ApplyUpgrade))]
internal static class RpcApplyUpgradePatch
{
    private static bool Prefix(int upgradeIndex, string steamID) =>
        upgradeIndex < 8 || !UpgradeDropConfig.Apply(upgradeIndex, steamID);
}
