/*
 * Lets UpgradeDropConfig.Apply take over upgrade indexes 8 and up. The original ApplyUpgradeDirect
 * is skipped only when Apply handles such an index.
 */
using HarmonyLib;
using REPOGambling;

namespace repo_gambling_configure_obbetra;

[HarmonyPatch(typeof(EnvironmentPlacementPatch), nameof(EnvironmentPlacementPatch.ApplyUpgradeDirect))]
internal static class ApplyUpgradeDirectPatch
{
    private static bool Prefix(int upgradeIndex, string steamID) =>
        // Indexes 0-7 are left to the original method.
        upgradeIndex < 8 || !UpgradeDropConfig.Apply(upgradeIndex, steamID);
}
