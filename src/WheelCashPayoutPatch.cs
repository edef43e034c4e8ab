using System;
using HarmonyLib;
using REPOGambling;
using UnityEngine;

namespace repo_gambling_configure_obbetra;

/// <summary>
/// Scales REPOGambling's spin price, cash prize and Lose penalty by the multiplier while "Scale
/// Wheel Price &amp; Payouts" is on in the level snapshot.
/// </summary>
[HarmonyPatch(typeof(EnvironmentPlacementPatch))]
internal static class WheelCashPayoutPatch
{
    /// <summary>
    /// The Mystery Prize's Cash outcome in $K, before the multiplier.
    /// </summary>
    private const int MysteryCashAmount = 10;

    private static readonly string[] CashLines =
    {
        "CHA-CHING!!!",
        "MONEY MONEY MONEY",
        "WE'RE RICH!!!",
        "DRINKS ARE ON ME"
    };

    /// <summary>
    /// Paying through REPOGambling's own AwardCash scales the Mystery cash once, by the patch below.
    /// </summary>
    private static readonly Action<int> AwardCash = AccessTools.MethodDelegate<Action<int>>(
        AccessTools.Method(typeof(EnvironmentPlacementPatch), "AwardCash"));

    private static int Multiplier =>
        LevelConfig.ActiveValue(UpgradeDropConfig.ScaleWheelPrice) ? LevelConfig.ActiveValue(UpgradeDropConfig.WheelPriceMultiplier) : 1;

    [HarmonyPostfix]
    [HarmonyPatch("GetSpinPrice")]
    private static void ScaleSpinPrice(ref int __result) => __result *= Multiplier;

    [HarmonyPrefix]
    [HarmonyPatch("AwardCash")]
    private static void ScaleCashPrize(ref int amount) => amount *= Multiplier;

    [HarmonyPrefix]
    [HarmonyPatch("LosePenalty")]
    private static void ScaleLosePenalty(ref int amount) => amount *= Multiplier;

    internal static void AwardMysteryCash() => AwardCash(MysteryCashAmount);

    // Queued on the spinner's own client only, like MysteryPrizeHazards.AnnounceGrenades.
    internal static void AnnounceCash(PlayerAvatar? spinner) =>
        MysteryPrizeVoice.QueueRandom(spinner, "cash", CashLines, Color.green);
}
