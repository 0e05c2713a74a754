// Stand-in for Photon PUN's room service: not part of Photon's API and not the real thing. This control class
// is how the host program, the tests and the example put an in-process room in place (which actor is local,
// which is master, who joins and leaves), hand the local client events "from" other actors, read what the
// local client sent to others, and register the prefabs that PhotonNetwork.InstantiateRoomObject spawns.
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    /// <summary>An event the local client raised that goes to other actors (what the wire would carry).</summary>
    public class SentEvent
    {
        public byte Code;
        public object Content;
        public int[] TargetActors;
    }

    public static class StandInRoom
    {
        private static readonly List<Player> players = new List<Player>();
        private static readonly List<object> callbackTargets = new List<object>();
        private static readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();

        private static Room room;
        private static int localActor;
        private static int masterActor;

        /// <summary>Events the local client raised that go to other actors, oldest first.</summary>
        public static List<SentEvent> Sent { get; } = new List<SentEvent>();

        /// <summary>The local client joins a new room; the local and the master player are in it
        /// (the master first, as the one who made the room).</summary>
        public static void Open(int localActor = 1, int masterActor = 1)
        {
            if (localActor <= 0 || masterActor <= 0) throw new ArgumentException("actor numbers start at 1");
            players.Clear();
            room = new Room();
            StandInRoom.localActor = localActor;
            StandInRoom.masterActor = masterActor;
            players.Add(new Player(masterActor));
            if (localActor != masterActor) players.Add(new Player(localActor));
        }

        /// <summary>Another player joins; IInRoomCallbacks targets hear of it.</summary>
        public static void Join(int actor)
        {
            RequireRoom();
            if (actor <= 0) throw new ArgumentException("actor numbers start at 1");
            if (FindPlayer(actor) != null) throw new ArgumentException("actor " + actor + " is already in the room");
            var player = new Player(actor);
            players.Add(player);
            foreach (object target in LiveTargets())
            {
                if (target is IInRoomCallbacks callbacks) callbacks.OnPlayerEnteredRoom(player);
            }
        }

        /// <summary>A player leaves. The local actor leaving closes the room; the master leaving hands
        /// the master role to the lowest remaining actor number.</summary>
        public static void Leave(int actor)
        {
            RequireRoom();
            Player player = FindPlayer(actor);
            if (player == null) throw new ArgumentException("actor " + actor + " is not in the room");
            if (actor == localActor)
            {
                Close();
                return;
            }
            players.Remove(player);
            if (actor == masterActor)
            {
                int lowest = int.MaxValue;
                foreach (Player p in players) lowest = Math.Min(lowest, p.ActorNumber);
                masterActor = lowest;
            }
        }

        /// <summary>The local client leaves: no room any more.</summary>
        public static void Close()
        {
            room = null;
            players.Clear();
            localActor = 0;
            masterActor = 0;
        }

        /// <summary>An event from another actor reaches the local IOnEventCallback targets.</summary>
        public static void Deliver(int senderActor, byte code, object content)
        {
            RequireRoom();
            DeliverLocally(senderActor, code, content);
        }

        public static void RegisterPrefab(string path, GameObject prefab)
        {
            if (path == null) throw new ArgumentNullException(nameof(path));
            prefabs[path] = prefab;
        }

        /// <summary>No room and nothing sent; registered prefabs and callback targets are kept.</summary>
        public static void Reset()
        {
            Close();
            Sent.Clear();
        }

        // ---- used by PhotonNetwork, Player and PhotonView ----

        internal static Room CurrentRoom => room;

        internal static IReadOnlyList<Player> Players => players;

        internal static int LocalActor => localActor;

        internal static Player LocalPlayer => room != null ? FindPlayer(localActor) : null;

        internal static bool IsMaster(int actor) => room != null && actor == masterActor;

        internal static bool TryGetPrefab(string path, out GameObject prefab) => prefabs.TryGetValue(path, out prefab);

        internal static void AddTarget(object target)
        {
            if (target != null && !callbackTargets.Contains(target)) callbackTargets.Add(target);
        }

        internal static void RemoveTarget(object target) => callbackTargets.Remove(target);

        internal static bool Raise(byte code, object content, RaiseEventOptions options)
        {
            if (room == null) return false;
            ReceiverGroup receivers = options != null ? options.Receivers : ReceiverGroup.Others;
            int[] targets = options?.TargetActors;
            bool toLocal;
            bool toOthers;
            if (targets != null)
            {
                toLocal = Array.IndexOf(targets, localActor) >= 0;
                toOthers = Array.Exists(targets, actor => actor != localActor);
            }
            else
            {
                toLocal = receivers == ReceiverGroup.All || (receivers == ReceiverGroup.MasterClient && localActor == masterActor);
                toOthers = receivers != ReceiverGroup.MasterClient || localActor != masterActor;
            }
            if (toOthers)
            {
                Sent.Add(new SentEvent
                {
                    Code = code,
                    Content = WireCopy(content),
                    TargetActors = targets != null ? (int[])targets.Clone() : null
                });
            }
            if (toLocal) DeliverLocally(localActor, code, content);
            return true;
        }

        private static void DeliverLocally(int senderActor, byte code, object content)
        {
            foreach (object target in LiveTargets())
            {
                if (target is IOnEventCallback callback)
                {
                    // Each receiver gets its own copy, as each would deserialize its own from the wire.
                    callback.OnEvent(new EventData { Code = code, CustomData = WireCopy(content), Sender = senderActor });
                }
            }
        }

        // A snapshot, so targets may add or remove targets while being called; destroyed Unity objects are skipped.
        private static List<object> LiveTargets()
        {
            var live = new List<object>();
            foreach (object target in callbackTargets)
            {
                if (target is UnityEngine.Object unityObject && unityObject == null) continue;
                live.Add(target);
            }
            return live;
        }

        // Arrays are copied (and arrays inside object[] too): the receiver never shares the sender's array.
        private static object WireCopy(object content)
        {
            if (content is not Array array) return content;
            var copy = (Array)array.Clone();
            if (copy is object[] items)
            {
                for (int i = 0; i < items.Length; i++) items[i] = WireCopy(items[i]);
            }
            return copy;
        }

        private static Player FindPlayer(int actor)
        {
            foreach (Player player in players)
            {
                if (player.ActorNumber == actor) return player;
            }
            return null;
        }

        private static void RequireRoom()
        {
            if (room == null) throw new InvalidOperationException("no stand-in room is open (call StandInRoom.Open first)");
        }
    }
}
