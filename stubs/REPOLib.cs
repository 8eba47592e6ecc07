// Stand-in for REPOLib's networked events: each event gets its own Photon event code, and an event
// that arrives with that code reaches its handler.
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;

namespace REPOLib.Modules
{
    public static class NetworkingEvents
    {
        public static readonly List<NetworkedEvent> CustomEvents = new List<NetworkedEvent>();

        static NetworkingEvents()
        {
            PhotonNetwork.EventReceived += message => CustomEvents.Find(custom => custom.EventCode == message.Code)?.Handle(message);
        }
    }

    public class NetworkedEvent
    {
        private readonly Action<EventData> handler;

        public NetworkedEvent(string name, Action<EventData> eventAction)
        {
            Name = name;
            handler = eventAction;
            EventCode = (byte)(1 + NetworkingEvents.CustomEvents.Count);
            NetworkingEvents.CustomEvents.Add(this);
        }

        public string Name { get; }
        public byte EventCode { get; }

        public void RaiseEvent(object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendingOptions) =>
            PhotonNetwork.RaiseEvent(EventCode, eventContent, raiseEventOptions, sendingOptions);

        internal void Handle(EventData message) => handler(message);
    }
}
