/*
 * Gets an item or monster announcement to the spinner's client. Deliver announces directly when
 * the spinner is local here. Otherwise it sends a targeted RPC, through the relay component on the
 * wheel, to the owner of the spinner's PhotonView. The receiver announces only if
 * SemiFunc.MasterOnlyRPC accepts the sender and its local avatar counts as the spinner. If the
 * wheel has no relay, a remote spinner gets nothing. AttachToWheel adds that relay to multiplayer
 * wheels.
 */
using System;
using HarmonyLib;
using Photon.Pun;
using REPOGambling;
using UnityEngine;

namespace repo_gambling_configure_obbetra;

public sealed class MysteryPrizeMessageRelay : MonoBehaviourPun
{
    internal enum Message { Item, Monster }

    private static readonly Action<string, PlayerAvatar?> AnnounceItemName = AccessTools.MethodDelegate<Action<string, PlayerAvatar?>>(
        AccessTools.Method(typeof(EnvironmentPlacementPatch), "AnnounceItemName"));

    internal static void Deliver(Transform? wheel, PlayerAvatar? spinner, Message message, string? payload)
    {
        if (MysteryPrizeVoice.IsLocalSpinner(spinner))
        {
            Announce(spinner, message, payload);
            return;
        }

        if (spinner == null || wheel == null
            || !wheel.TryGetComponent(out MysteryPrizeMessageRelay relay))
        {
            return;
        }

        Photon.Realtime.Player? owner = spinner.GetComponent<PhotonView>()?.Owner;
        if (owner is not null)
            relay.photonView.RPC(nameof(RC_ReceiveMysteryAnnouncement), owner, (int)message, payload);
    }

    [PunRPC]
    private void RC_ReceiveMysteryAnnouncement(int message, string payload, PhotonMessageInfo info)
    {
        if (!SemiFunc.MasterOnlyRPC(info)) return;
        PlayerAvatar? local = SemiFunc.PlayerAvatarLocal();
        if (MysteryPrizeVoice.IsLocalSpinner(local))
            Announce(local, (Message)message, payload);
    }

    private static void Announce(PlayerAvatar? spinner, Message message, string? payload)
    {
        switch (message)
        {
            case Message.Item:
                StatsManager? stats = StatsManager.instance;
                // The payload is the item's key in StatsManager.itemDictionary; an unknown or null
                // key announces nothing.
                if (stats != null
                    && stats.itemDictionary.TryGetValue(payload ?? string.Empty, out Item item)
                    && item != null)
                {
                    AnnounceItemName(MysteryShopItemPatch.GetDisplayName(item), spinner);
                }
                break;
            case Message.Monster:
                // The host already played the scream when it spawned the monster.
                if (!SemiFunc.IsMasterClientOrSingleplayer()) AudioScare.instance?.PlaySoft();
                MysteryPrizeVoice.TryQueue(MonsterVoiceConfig.GetLine(payload ?? string.Empty), Color.red);
                break;
        }
    }

    // Add the relay to each multiplayer wheel that carries REPOGambling's RPC handler.
    [HarmonyPatch(typeof(EnvironmentPlacementPatch), nameof(EnvironmentPlacementPatch.EnsurePhotonComponents))]
    private static class AttachToWheel
    {
        private static void Postfix(GameObject obj)
        {
            // Skips singleplayer, wheels without REPOGambling's RPC handler, and wheels that
            // already have a relay, so repeated calls never stack relays.
            if (!SemiFunc.IsMultiplayer()
                || !obj.TryGetComponent(out WheelMachineRPCHandler _)
                || obj.TryGetComponent(out MysteryPrizeMessageRelay _))
            {
                return;
            }

            obj.AddComponent<MysteryPrizeMessageRelay>();
            // With PUN's RPC MonoBehaviour cache on, the view's cached component list predates
            // this relay, so it is refreshed for the new RPC to be found.
            if (PhotonNetwork.UseRpcMonoBehaviourCache && obj.TryGetComponent(out PhotonView view))
                view.RefreshRpcMonoBehaviourCache();
        }
    }
}
