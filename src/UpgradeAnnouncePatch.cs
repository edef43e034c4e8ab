/*
 * Builds a chat line from the upgrade's Label in UpgradeDropConfig.Upgrades and shows it through
 * ChatManager's possess-chat calls. The gambling mod's private UpgradeAnnounce is bound to a
 * delegate once, when the class is initialised.
 */
using HarmonyLib;
using REPOGambling;
using System;
using System.Reflection;
using UnityEngine;

namespace repo_gambling_configure_obbetra;

// Duplicates the gambling mod's successful-drop chat announcement for this mod's
// additional upgrade outcomes. Original indices still use the original method.
internal static class UpgradeAnnouncePatch
{
    private static readonly Action<int, PlayerAvatar> AnnounceOriginal =
        AccessTools.MethodDelegate<Action<int, PlayerAvatar>>(
            AccessTools.Method(typeof(EnvironmentPlacementPatch), "UpgradeAnnounce"));
    private static readonly FieldInfo IsDisabledField =
        AccessTools.Field(typeof(PlayerAvatar), "isDisabled");

    internal static void Announce(int index, PlayerAvatar avatar)
    {
        if (index < 8)
        {
            AnnounceOriginal(index, avatar);
            return;
        }

        // Silently skips a missing or disabled avatar and any index past the end of the configured
        // upgrade list.
        if (avatar == null || IsDisabledField.GetValue(avatar) as bool? == true ||
            index >= UpgradeDropConfig.Upgrades.Count)
        {
            return;
        }

        var chat = ChatManager.instance;
        if (chat == null)
            return;

        try
        {
            // Random.value picks between the two prefixes, each about half the time. The Start and
            // End calls bracket the message, and any exception is logged as a warning instead of
            // being rethrown.
            var prefix = UnityEngine.Random.value > 0.5f ? "Upgraded" : "Just what I wanted, a";
            chat.PossessChatScheduleStart();
            chat.PossessChat(
                ChatManager.PossessChatID.LovePotion,
                $"{prefix} {UpgradeDropConfig.Upgrades[index].Label}",
                2f,
                Color.blue);
            chat.PossessChatScheduleEnd();
        }
        catch (Exception ex)
        {
            RepoGamblingConfigurePlugin.Logger.LogWarning(
                $"Failed to show upgrade announcement: {ex}");
        }
    }
}
