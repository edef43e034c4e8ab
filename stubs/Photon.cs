// Stand-in for Photon PUN, the game's networking: this process is one client of a room. An RPC
// runs here when its target includes the local player and is printed for every remote target;
// Receive runs an RPC that another player sent to this client.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Realtime
{
    public class Player(int actorNumber, string nickName)
    {
        public int ActorNumber { get; } = actorNumber;
        public string NickName { get; } = nickName;
        public bool IsLocal => this == Pun.PhotonNetwork.LocalPlayer;
        public bool IsMasterClient => this == Pun.PhotonNetwork.MasterClient;

        public override string ToString() => $"#{ActorNumber} '{NickName}'";
    }

    public class Room(List<Player> players)
    {
        public List<Player> Players { get; } = players;
        public int PlayerCount => Players.Count;
    }
}

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class PunRPC : Attribute
    {
    }

    public struct PhotonMessageInfo(Player sender)
    {
        public Player Sender { get; } = sender;
    }

    public static class PhotonNetwork
    {
        public static bool UseRpcMonoBehaviourCache { get; set; } = true;
        /// <summary>Null while the game is offline (singleplayer).</summary>
        public static Room CurrentRoom { get; set; }
        public static Player LocalPlayer { get; set; }
        public static Player MasterClient { get; set; }
        public static bool IsMasterClient => LocalPlayer == MasterClient;
    }

    public class PhotonView : MonoBehaviour
    {
        private MonoBehaviour[] rpcMonoBehaviours;

        public Player Owner { get; set; }

        /// <summary>The cache is built at the first RPC; components added later are not reached while it is in use.</summary>
        public void RefreshRpcMonoBehaviourCache() => rpcMonoBehaviours = gameObject.GetComponents<MonoBehaviour>();

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            List<Player> players = PhotonNetwork.CurrentRoom?.Players ?? [PhotonNetwork.LocalPlayer];
            foreach (Player player in players.Where(player => target switch
                     {
                         RpcTarget.Others => !player.IsLocal,
                         RpcTarget.MasterClient => player.IsMasterClient,
                         _ => true
                     }))
            {
                RPC(methodName, player, parameters);
            }
        }

        public void RPC(string methodName, Player targetPlayer, params object[] parameters)
        {
            if (targetPlayer.IsLocal) Receive(methodName, PhotonNetwork.LocalPlayer, parameters);
            else Console.WriteLine($"[photon] {methodName} -> {targetPlayer}");
        }

        /// <summary>Runs an RPC that the sender sent to this client on this view.</summary>
        public void Receive(string methodName, Player sender, params object[] parameters)
        {
            if (rpcMonoBehaviours == null || !PhotonNetwork.UseRpcMonoBehaviourCache) RefreshRpcMonoBehaviourCache();
            foreach (MonoBehaviour component in rpcMonoBehaviours)
            {
                MethodInfo method = component.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (method?.GetCustomAttribute<PunRPC>() == null) continue;
                object[] arguments = method.GetParameters().LastOrDefault()?.ParameterType == typeof(PhotonMessageInfo)
                    ? [.. parameters, new PhotonMessageInfo(sender)]
                    : parameters;
                method.Invoke(component, arguments);
            }
        }
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        public PhotonView photonView => GetComponent<PhotonView>();
    }
}
