// Stand-in for Photon PUN (Photon.Pun, Photon.Realtime, ExitGames.Client.Photon), the game's networking,
// which no registry serves: one in-process room. The host's part joins it with the local player and the
// others; RaiseEvent delivers to the local player when the receivers include it and records every event
// sent, and Receive hands in an event from another player as if it had arrived.
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;

namespace ExitGames.Client.Photon
{
    public sealed class EventData
    {
        public byte Code;
        public object CustomData;
        public int Sender;
    }

    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };

        public bool Reliability;
    }
}

namespace Photon.Realtime
{
    public sealed class Player
    {
        public Player(int actorNumber, string nickName)
        {
            ActorNumber = actorNumber;
            NickName = nickName;
        }

        public int ActorNumber { get; }
        public string NickName { get; }
    }

    public sealed class Room
    {
        public readonly Dictionary<int, Player> Players = new Dictionary<int, Player>();
        public int MasterClientId;

        public Player GetPlayer(int id, bool findMaster = false)
        {
            Players.TryGetValue(findMaster && id <= 0 ? MasterClientId : id, out var player);
            return player;
        }
    }

    public enum ReceiverGroup
    {
        Others,
        All,
        MasterClient
    }

    public sealed class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
        public int[] TargetActors;
    }

    public sealed class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;

        internal void Deliver(EventData photonEvent) => EventReceived?.Invoke(photonEvent);
    }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        /// Every event raised in the room: code, content and options, oldest first.
        public static readonly List<(byte Code, object Content, RaiseEventOptions Options)> Sent = new List<(byte, object, RaiseEventOptions)>();

        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();
        public static Player LocalPlayer { get; private set; }
        public static Room CurrentRoom { get; private set; }
        public static bool InRoom => CurrentRoom != null;
        public static Player MasterClient => CurrentRoom?.GetPlayer(CurrentRoom.MasterClientId);
        public static bool IsMasterClient => InRoom && MasterClient == LocalPlayer;
        public static Player[] PlayerListOthers => CurrentRoom == null ? Array.Empty<Player>() : CurrentRoom.Players.Values.Where(p => p != LocalPlayer).ToArray();

        public static void JoinRoom(Player local, int masterActor, params Player[] others)
        {
            LocalPlayer = local;
            CurrentRoom = new Room { MasterClientId = masterActor };

            foreach (var player in others.Append(local))
            {
                CurrentRoom.Players[player.ActorNumber] = player;
            }
        }

        public static void LeaveRoom() => CurrentRoom = null;

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom)
            {
                return false;
            }

            Sent.Add((eventCode, eventContent, raiseEventOptions));
            var me = LocalPlayer.ActorNumber;
            var toMe = raiseEventOptions.TargetActors != null
                ? raiseEventOptions.TargetActors.Contains(me)
                : raiseEventOptions.Receivers == ReceiverGroup.All || raiseEventOptions.Receivers == ReceiverGroup.MasterClient && IsMasterClient;

            if (toMe)
            {
                Receive(new EventData { Code = eventCode, CustomData = eventContent, Sender = me });
            }

            return true;
        }

        /// Hands the local player an event, as if it had arrived from its sender.
        public static void Receive(EventData photonEvent) => NetworkingClient.Deliver(photonEvent);
    }

    /// A networked object's id and owner.
    public sealed class PhotonView : UnityEngine.MonoBehaviour
    {
        private static readonly List<PhotonView> live = new List<PhotonView>();

        public int ViewID;
        public Player Owner;

        public static PhotonView Find(int viewID) => live.Find(view => view.ViewID == viewID);

        private void Awake() => live.Add(this);
        private void OnDestroy() => live.Remove(this);
    }
}
