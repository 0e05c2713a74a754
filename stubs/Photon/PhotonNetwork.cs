// Stand-in for Photon PUN's PhotonNetwork. Not the real Photon library: there is no server; the room is the
// in-process one that StandInRoom holds. Raised events reach the local callback targets synchronously when
// the local client is a receiver and are recorded in StandInRoom.Sent when they go to other actors.
using System;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        public static bool InRoom => StandInRoom.CurrentRoom != null;

        /// <summary>False outside a room, as in Photon.</summary>
        public static bool IsMasterClient => StandInRoom.IsMaster(StandInRoom.LocalActor);

        /// <summary>The local player while in a room, otherwise null.</summary>
        public static Player LocalPlayer => StandInRoom.LocalPlayer;

        /// <summary>The players of the room in join order (empty outside a room).</summary>
        public static Player[] PlayerList
        {
            get
            {
                var list = new Player[StandInRoom.Players.Count];
                for (int i = 0; i < list.Length; i++) list[i] = StandInRoom.Players[i];
                return list;
            }
        }

        public static Room CurrentRoom => StandInRoom.CurrentRoom;

        /// <summary>Clones the prefab registered under prefabName; its views get fresh ids and belong to the
        /// room (owner 0). As in Photon only the master client in a room may do this; otherwise, or for an
        /// unknown prefab, the failure is logged and null returned.</summary>
        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            if (!InRoom || !IsMasterClient)
            {
                Console.WriteLine("[Error  :PhotonNetwork] InstantiateRoomObject(" + prefabName + ") failed: the client is not the master client of a room");
                return null;
            }
            if (prefabName == null || !StandInRoom.TryGetPrefab(prefabName, out GameObject prefab) || prefab == null)
            {
                Console.WriteLine("[Error  :PhotonNetwork] InstantiateRoomObject failed: no prefab registered under \"" + prefabName + "\"");
                return null;
            }
            GameObject clone = UnityEngine.Object.Instantiate(prefab, position, rotation);
            foreach (PhotonView view in clone.GetComponentsInChildren<PhotonView>(true))
            {
                view.ClaimFreshID();
                view.OwnerActorNr = 0;
            }
            return clone;
        }

        /// <summary>False outside a room; see StandInRoom for who receives what.</summary>
        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            return StandInRoom.Raise(eventCode, eventContent, raiseEventOptions);
        }

        /// <summary>IOnEventCallback targets get events; IInRoomCallbacks targets hear of joining players.</summary>
        public static void AddCallbackTarget(object target) => StandInRoom.AddTarget(target);

        public static void RemoveCallbackTarget(object target) => StandInRoom.RemoveTarget(target);
    }
}
