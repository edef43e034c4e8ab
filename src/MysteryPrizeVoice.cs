/*
 * Queues a chat line for the local player to speak, but only on the spinner's own client. In
 * multiplayer, IsLocalSpinner reads PlayerAvatar's private isLocal field through reflection.
 * TryQueue wraps PossessChat between a schedule start and end, and returns false when there is no
 * ChatManager or the call throws.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;

namespace repo_gambling_configure_obbetra;

internal static class MysteryPrizeVoice
{
    private static readonly System.Random VoiceRandom = new();
    private static readonly FieldInfo IsLocalField = AccessTools.Field(typeof(PlayerAvatar), "isLocal");

    internal static bool IsLocalSpinner(PlayerAvatar? avatar)
    {
        if (avatar == null) return false;

        // Singleplayer has one local participant, while Photon instantiates remote avatars as non-local.
        if (!SemiFunc.IsMultiplayer()) return true;
        // A value that isn't a bool counts as not local.
        return IsLocalField.GetValue(avatar) is bool isLocal && isLocal;
    }

    internal static void QueueRandom(PlayerAvatar? avatar, string outcome, string[] lines, Color color)
    {
        if (!IsLocalSpinner(avatar)) return;

        // Next(Length) returns 0 to Length - 1, so lines must not be empty.
        string line = lines[VoiceRandom.Next(lines.Length)];
        // Logs only when the line was actually queued.
        if (TryQueue(line, color))
            RepoGamblingConfigurePlugin.Logger.LogInfo("Mystery Prize " + outcome + " voice queued: " + line);
    }

    internal static bool TryQueue(string line, Color color)
    {
        ChatManager? chat = ChatManager.instance;
        if (chat == null) return false;

        try
        {
            chat.PossessChatScheduleStart();
            chat.PossessChat(ChatManager.PossessChatID.PlayerDeath, line, 2f, color);
            chat.PossessChatScheduleEnd();
            return true;
        }
        catch (Exception ex)
        {
            RepoGamblingConfigurePlugin.Logger.LogWarning($"Failed to queue Mystery Prize voice line: {ex}");
            return false;
        }
    }
}
