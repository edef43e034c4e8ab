using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using REPOGambling;

namespace repo_gambling_configure_obbetra;

[HarmonyPatch(typeof(EnvironmentPlacementPatch), nameof(EnvironmentPlacementPatch.HandleWheelPrize))]
internal static class UpgradeDropRollTranspiler
{
    private static int rewrittenRolls;

    /// <summary>
    /// Passes REPOGambling's own upgrade roll, Random.Range(0, 8), through UpgradeDropConfig's roll
    /// for the spinner, so the original index is kept only when nothing is allowed and eligible.
    /// </summary>
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase original)
    {
        List<CodeInstruction> codes = instructions.ToList();
        MethodInfo range = AccessTools.Method(typeof(UnityEngine.Random), nameof(UnityEngine.Random.Range), [typeof(int), typeof(int)]);
        int avatar = original.GetParameters().First(parameter => parameter.Name == "avatar").Position;

        for (int i = codes.Count - 1; i >= 2; i--)
        {
            if (!codes[i].Calls(range) || !codes[i - 2].LoadsConstant(0) || !codes[i - 1].LoadsConstant(8))
                continue;

            codes.InsertRange(i + 1,
            [
                CodeInstruction.LoadArgument(avatar),
                new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(UpgradeDropConfig), nameof(UpgradeDropConfig.RollUpgrade)))
            ]);
            rewrittenRolls++;
        }

        return codes;
    }

    /// <summary>
    /// A count of 0 means REPOGambling's code has changed and its own roll stays.
    /// </summary>
    internal static void LogPatchCounts()
    {
        string message = $"Upgrade roll patch count: {rewrittenRolls}.";
        if (rewrittenRolls == 0)
            RepoGamblingConfigurePlugin.Logger.LogWarning(message + " REPOGambling's own upgrade roll stays.");
        else
            RepoGamblingConfigurePlugin.Logger.LogInfo(message);
    }
}
