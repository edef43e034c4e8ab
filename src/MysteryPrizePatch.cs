/*
 * Splits each Mystery Prize wheel entry into six hidden copies, one per Outcome, at the same
 * angle. A transpiler on SpinWheel makes the host swap the landed prize for a rolled copy before
 * the multiplayer branch. A prefix on HandleWheelPrize then reads the copy's Result: Death and
 * Upgrade are renamed and passed to the original handler, while the other outcomes run here and
 * skip it. RegisterOutcomes must process the prize list before any spin.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using REPOGambling;
using REPOLib.Modules;
using UnityEngine;

namespace repo_gambling_configure_obbetra;

[HarmonyPatch(typeof(EnvironmentPlacementPatch))]
internal static class MysteryPrizePatch
{
    private const string MysteryPrize = "Mystery Prize";
    /// <summary>
    /// Maps each original Mystery Prize entry to its copies, indexed by (int)Outcome; Add throws if
    /// the same entry is registered twice.
    /// </summary>
    private static readonly Dictionary<PrizeEntry, AssignedPrize[]> Outcomes = new();

    /// <summary>
    /// The default values 0 to 5 double as array indexes, so the order and count here must match
    /// the copy arrays.
    /// </summary>
    private enum Outcome { Grenades, Monster, Upgrade, ShopItem, Cash, Death }

    internal static void RegisterOutcomes(List<PrizeEntry> prizes)
    {
        Outcome[] outcomes = (Outcome[])Enum.GetValues(typeof(Outcome));
        // ToArray collects the matches first, since adding copies to prizes while lazily
        // enumerating it would throw.
        foreach (PrizeEntry prize in prizes.Where(p => p.name == MysteryPrize).ToArray())
        {
            AssignedPrize[] assigned = new AssignedPrize[outcomes.Length];
            foreach (Outcome outcome in outcomes)
            {
                // Outcomes.Count counts the entries already registered, so the first entry's Cash
                // copy is named "Mystery Prize (Configure RC 0/Cash)" and copies of different
                // entries stay distinct.
                AssignedPrize copy = new(
                    $"{MysteryPrize} (Configure RC {Outcomes.Count}/{outcome})",
                    prize.angle,
                    outcome);
                assigned[(int)outcome] = copy;
                prizes.Add(copy);
            }

            Outcomes.Add(prize, assigned);
        }
    }

    [HarmonyTranspiler]
    [HarmonyPatch(nameof(EnvironmentPlacementPatch.SpinWheel))]
    private static IEnumerable<CodeInstruction> RollBeforeDispatch(IEnumerable<CodeInstruction> instructions)
    {
        List<CodeInstruction> codes = instructions.ToList();
        MethodInfo isMultiplayer = AccessTools.Method(typeof(SemiFunc), nameof(SemiFunc.IsMultiplayer));
        FieldInfo nameField = AccessTools.Field(typeof(PrizeEntry), nameof(PrizeEntry.name));

        // Finds the last IsMultiplayer call, then the first load of PrizeEntry.name after it; the
        // ldloc.s just before that load names the local holding the prize. Any other shape throws
        // rather than rewriting the wrong place.
        int offlineBranch = codes.FindLastIndex(instruction => instruction.Calls(isMultiplayer));
        int dispatch = codes.FindIndex(offlineBranch + 1, instruction => instruction.LoadsField(nameField));
        if (offlineBranch < 0 || dispatch <= offlineBranch
            || codes[dispatch - 1].opcode != OpCodes.Ldloc_S)
        {
            throw new InvalidOperationException("Could not locate the REPOGambling wheel prize before dispatch.");
        }

        object prizeLocal = codes[dispatch - 1].operand;
        // Inserted before the IsMultiplayer call: load the prize, pass it to AssignOutcome, and
        // store the result back into the same local.
        codes.InsertRange(offlineBranch, new[]
        {
            // Take over the branch's labels so every path rolls once here.
            new CodeInstruction(OpCodes.Ldloc_S, prizeLocal).MoveLabelsFrom(codes[offlineBranch]),
            new CodeInstruction(OpCodes.Call,
                AccessTools.Method(typeof(MysteryPrizePatch), nameof(AssignOutcome))),
            new CodeInstruction(OpCodes.Stloc_S, prizeLocal)
        });

        return codes;
    }

    private static PrizeEntry? AssignOutcome(PrizeEntry? prize)
    {
        // Only the host or singleplayer rolls; other clients, and prizes with no registered
        // copies, keep the prize unchanged.
        if (prize is null || !SemiFunc.IsMasterClientOrSingleplayer()) return prize;
        if (!Outcomes.TryGetValue(prize, out AssignedPrize[]? outcomes)) return prize;

        Outcome outcome = RollOutcome();
        UpgradeDropConfig.LogDetailed($"Mystery Prize host selected {outcome}.");
        return outcomes[(int)outcome];
    }

    /// <summary>
    /// Death, when enabled, takes a quarter of rolls and the rest split in thirds. With both
    /// options on, that gives Death 1/4, Cash 1/4, and about 1/8 each for Monster, Grenades,
    /// Upgrade and ShopItem. With both off, it gives Grenades 1/3, Cash 1/3, and 1/6 each for
    /// Upgrade and ShopItem.
    /// </summary>
    private static Outcome RollOutcome()
    {
        if (LevelConfig.ActiveValue(UpgradeDropConfig.IncludeMysteryDeath) && UnityEngine.Random.Range(0, 4) == 0)
            return Outcome.Death;

        return UnityEngine.Random.Range(0, 3) switch
        {
            0 when LevelConfig.ActiveValue(UpgradeDropConfig.IncludeMysteryMonster)
                && UnityEngine.Random.value >= 0.5f => Outcome.Monster,
            0 => Outcome.Grenades,
            1 => UnityEngine.Random.value < 0.5f ? Outcome.Upgrade : Outcome.ShopItem,
            _ => Outcome.Cash
        };
    }

    [HarmonyPrefix]
    [HarmonyPatch(nameof(EnvironmentPlacementPatch.HandleWheelPrize))]
    private static bool ApplyAssignedOutcome(
        ref PrizeEntry? prize, Transform? parent, PlayerAvatar? avatar)
    {
        // Entries that are not rolled copies run the original handler untouched.
        if (prize is not AssignedPrize assignment) return true;

        // Death and Upgrade go on as their ordinary prizes; the other outcomes are handled here.
        if (assignment.Result is Outcome.Upgrade or Outcome.Death)
        {
            string routedPrize = assignment.Result == Outcome.Death ? "Death" : "Upgrade";
            // prize is passed by ref, so the original handler receives a plain entry with this
            // name.
            prize = new PrizeEntry(routedPrize, assignment.angle, 0f);
            return true;
        }

        // Swapped back to a plain Mystery Prize entry so anything reading the argument after this
        // prefix no longer sees the copy.
        prize = new PrizeEntry(MysteryPrize, assignment.angle, 0f);
        bool master = SemiFunc.IsMasterClientOrSingleplayer();

        switch (assignment.Result)
        {
            case Outcome.Grenades:
                // Spawn only on the host; the spinner's own client queues the chat line.
                if (master)
                {
                    MysteryPrizeHazards.SpawnGrenades(parent);
                    WheelAudio.Play(GamblingSound.Grenade, parent);
                }
                MysteryPrizeHazards.AnnounceGrenades(avatar);
                break;
            case Outcome.Monster:
                // The monster warning reaches the spinner through the relay inside AwardMonster,
                // so non-host clients do nothing here.
                if (master) MysteryPrizeHazards.AwardMonster(parent, avatar);
                break;
            case Outcome.ShopItem:
                if (master)
                {
                    // The item's name becomes the payload; when no item is awarded, nothing is
                    // announced.
                    Item? item = MysteryShopItemPatch.AwardItem();
                    if (item != null)
                        MysteryPrizeMessageRelay.Deliver(parent, avatar,
                            MysteryPrizeMessageRelay.Message.Item, item.name);
                }
                break;
            case Outcome.Cash:
                // The host pays out and plays the wheel sound; the spinner gets the announcement.
                if (master)
                {
                    WheelCashPayoutPatch.AwardMysteryCash();
                    WheelAudio.Play(GamblingSound.Cash, parent);
                }
                WheelCashPayoutPatch.AnnounceCash(avatar);
                break;
        }

        return false;
    }

    private sealed class AssignedPrize : PrizeEntry
    {
        internal readonly Outcome Result;

        internal AssignedPrize(string name, float angle, Outcome result)
            : base(name, angle, 0f)
        {
            Result = result;
        }
    }

    private static class WheelAudio
    {
        internal static readonly Action<GamblingSound, Transform?> Play =
            AccessTools.MethodDelegate<Action<GamblingSound, Transform?>>(AccessTools.Method(
                typeof(EnvironmentPlacementPatch), "PlayWheelSound"));
    }
}
