// Stand-in for Photon's ExitGames.Client.Photon types (EventData, SendOptions). Not the real Photon library:
// EventData is what the in-process room hands to IOnEventCallback targets; SendOptions carries nothing
// (every in-process delivery is reliable).
namespace ExitGames.Client.Photon
{
    /// <summary>An event as received: its code, its (copied) content and the sending actor.</summary>
    public class EventData
    {
        public byte Code;
        public object CustomData;
        public int Sender;
    }

    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions();
    }
}
