// Stand-in for Photon PUN's PhotonView. Not the real Photon library: a view gets a unique id from a counter
// when it wakes (the host may set another), knows its owner's actor number (0 = room object) and can be found
// by id among the live views. Nothing is synchronised over a network.
using System.Collections.Generic;
using UnityEngine;

namespace Photon.Pun
{
    public class PhotonView : MonoBehaviour
    {
        private static readonly List<PhotonView> live = new List<PhotonView>();
        private static int lastViewID;

        public int ViewID { get; set; }

        /// <summary>Actor number of the owner; 0 for a room object.</summary>
        public int OwnerActorNr { get; set; }

        /// <summary>Owned by the local actor, or a room object and the local client is master, or no room.</summary>
        public bool IsMine =>
            !PhotonNetwork.InRoom
            || OwnerActorNr == StandInRoom.LocalActor
            || (OwnerActorNr == 0 && PhotonNetwork.IsMasterClient);

        // A view that InstantiateRoomObject already registered (an inactive clone woken later) keeps its id.
        private void Awake()
        {
            if (live.Contains(this)) return;
            ViewID = AllocateViewID();
            live.Add(this);
        }

        private void OnDestroy()
        {
            live.Remove(this);
        }

        /// <summary>The live view with this id, or null (0 never names a view).</summary>
        public static PhotonView Find(int viewID)
        {
            if (viewID == 0) return null;
            live.RemoveAll(view => view == null);
            foreach (PhotonView view in live)
            {
                if (view.ViewID == viewID) return view;
            }
            return null;
        }

        // A view of a fresh room object: registered, and given a new id unless Awake already gave it one
        // (a clone may carry its original's id).
        internal void ClaimFreshID()
        {
            live.RemoveAll(view => view == null);
            bool shared = live.Exists(view => view != this && view.ViewID == ViewID);
            if (!live.Contains(this)) live.Add(this);
            if (ViewID == 0 || shared) ViewID = AllocateViewID();
        }

        // The next unused id; ids the host set by hand are skipped.
        private static int AllocateViewID()
        {
            do { lastViewID++; } while (Find(lastViewID) != null);
            return lastViewID;
        }
    }
}
