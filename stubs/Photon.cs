// Stand-in for Photon PUN and Photon Realtime: the room state of this client, which the host sets,
// and its event traffic. An event raised here is kept in Sent, as it leaves for the other players;
// Receive hands an event that arrives from the network to the listeners.
using System;
using System.Collections.Generic;
using Photon.Realtime;

namespace ExitGames.Client.Photon
{
    public class EventData
    {
        public byte Code;
        public object CustomData;
        public int Sender;
    }

    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
    }
}

namespace Photon.Realtime
{
    public class Player
    {
        public Player(int actorNumber, string nickName, bool isLocal)
        {
            ActorNumber = actorNumber;
            NickName = nickName;
            IsLocal = isLocal;
        }

        public int ActorNumber { get; }
        public string NickName { get; }
        public bool IsLocal { get; }
    }

    public enum ReceiverGroup { Others, All, MasterClient }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
    }
}

namespace Photon.Pun
{
    using ExitGames.Client.Photon;

    public struct PhotonMessageInfo
    {
        public PhotonMessageInfo(Player sender) { Sender = sender; }
        public Player Sender { get; }
    }

    public static class PhotonNetwork
    {
        public static bool InRoom { get; set; }
        public static bool IsMasterClient { get; set; }
        public static Player MasterClient { get; set; }
        public static Player LocalPlayer { get; set; }
        public static List<EventData> Sent { get; } = new List<EventData>();

        public static event Action<EventData> EventReceived;

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions options, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            Sent.Add(new EventData { Code = eventCode, CustomData = eventContent, Sender = LocalPlayer?.ActorNumber ?? 0 });
            return true;
        }

        public static void Receive(EventData message) => EventReceived?.Invoke(message);
    }
}
