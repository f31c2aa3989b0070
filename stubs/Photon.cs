// Stand-in for Photon (PUN and its realtime client), the game's network, in one process: the room that the
// host joins, the callback targets, a record of the events raised for the other players, and the delivery of
// an event that another player raised.
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Realtime;

namespace ExitGames.Client.Photon
{
    public class EventData
    {
        public byte Code { get; set; }
        public object CustomData { get; set; }
    }

    public struct SendOptions
    {
        public bool Reliability;

        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
    }
}

namespace Photon.Realtime
{
    public interface IOnEventCallback
    {
        void OnEvent(EventData photonEvent);
    }

    public enum ReceiverGroup { Others }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers { get; set; }
    }

    /// <summary>The connection to the network; there is one while connected.</summary>
    public class LoadBalancingClient { }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        private static readonly List<IOnEventCallback> targets = new();

        /// <summary>Every event raised while in a room, as the other players receive it.</summary>
        public static readonly List<EventData> SentEvents = new();

        public static LoadBalancingClient NetworkingClient { get; private set; }
        public static bool InRoom { get; private set; }
        public static bool IsMasterClient { get; private set; }

        /// <summary>Connects and joins a room, as its master client or as a plain client.</summary>
        public static void JoinRoom(bool asMasterClient)
        {
            NetworkingClient = new LoadBalancingClient();
            InRoom = true;
            IsMasterClient = asMasterClient;
        }

        /// <summary>Leaves the room and disconnects, which is playing alone.</summary>
        public static void Disconnect()
        {
            NetworkingClient = null;
            InRoom = false;
            IsMasterClient = false;
        }

        public static void AddCallbackTarget(object target)
        {
            if (target is IOnEventCallback callback && !targets.Contains(callback)) targets.Add(callback);
        }

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            SentEvents.Add(new EventData { Code = eventCode, CustomData = eventContent });
            return true;
        }

        /// <summary>Hands another player's event to every callback target, as the client does when it arrives.</summary>
        public static void ReceiveEvent(EventData photonEvent)
        {
            foreach (var target in targets.ToArray()) target.OnEvent(photonEvent);
        }
    }
}
