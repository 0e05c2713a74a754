// Stand-in for Photon PUN's Photon.Realtime types (players, room, event options and callback interfaces).
// Not the real Photon library: here a Player and a Room are plain records of the in-process room that
// Photon.Pun.StandInRoom holds; nothing goes over a network.
using Photon.Pun;

namespace Photon.Realtime
{
    /// <summary>A client in the stand-in room, known by its actor number.</summary>
    public class Player
    {
        internal Player(int actorNumber)
        {
            ActorNumber = actorNumber;
        }

        public int ActorNumber { get; }

        public bool IsMasterClient => StandInRoom.IsMaster(ActorNumber);
    }

    /// <summary>The room the local client is in (PhotonNetwork.CurrentRoom while one is open).</summary>
    public class Room
    {
        internal Room()
        {
        }
    }

    /// <summary>Who an event goes to. Values as in Photon.</summary>
    public enum ReceiverGroup : byte
    {
        Others = 0,
        All = 1,
        MasterClient = 2
    }

    /// <summary>Receivers of a raised event: TargetActors, when set, wins over Receivers (as in Photon).</summary>
    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
        public int[] TargetActors;
    }

    public interface IOnEventCallback
    {
        void OnEvent(ExitGames.Client.Photon.EventData photonEvent);
    }

    /// <summary>Only the member the mod uses; Photon's interface has more.</summary>
    public interface IInRoomCallbacks
    {
        void OnPlayerEnteredRoom(Player newPlayer);
    }
}
