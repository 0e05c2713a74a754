using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace TeamWars;

/// <summary>
/// Each team's carts: the host hands one of the level's carts to each team (the main cart),
/// records it as a permanent team-owned object and publishes it; bought carts keep the team that
/// owns them. Everyone then reads team carts from TeamOwnership. Also the truck's frame for the
/// shop layout.
/// </summary>
internal static class TeamCarts
{
    /// <summary>The cart hand-out scans the scene at most this often.</summary>
    private const float ScanSeconds = 1f;
    /// <summary>
    /// With purchases on the books, an unowned cart waits this long before it is handed out, so a
    /// bought cart is paired to its buyer (TeamOwnership.ReconcilePurchases) rather than given away.
    /// </summary>
    private const float PurchaseWaitSeconds = 2f;

    /// <summary>Host: cart view ids handed out or confirmed this level, with their team.</summary>
    private static readonly Dictionary<int, int> assigned = new();
    /// <summary>Host: view id of each team's main cart (0 none yet).</summary>
    private static readonly int[] mainCart = new int[TeamState.TeamSlots];
    /// <summary>Host: when each unowned cart was first seen.</summary>
    private static readonly Dictionary<int, float> firstSeen = new();
    private static float nextScan;

    /// <summary>Level reset: nothing handed out yet.</summary>
    public static void Forget()
    {
        assigned.Clear();
        firstSeen.Clear();
        mainCart[0] = 0;
        mainCart[1] = 0;
        nextScan = 0f;
    }

    /// <summary>
    /// Host, each frame in a level: carts a team already owns keep that team; then each team
    /// without a main cart gets the next unowned cart, in view id order.
    /// </summary>
    public static void Poll()
    {
        if (!TeamNetworking.IsMasterSession || RunManager.instance == null || !SemiFunc.RunIsLevel())
        {
            return;
        }
        if (Time.time < nextScan)
        {
            return;
        }
        nextScan = Time.time + ScanSeconds;
        List<PhysGrabCart> carts = LiveCarts();
        foreach (PhysGrabCart cart in carts)
        {
            int viewId = ViewIdOf(cart);
            int owner = TeamOwnership.TeamOfByView(viewId);
            if ((owner == TeamState.Red || owner == TeamState.Blue) && (!assigned.TryGetValue(viewId, out int known) || known != owner))
            {
                Give(cart, viewId, owner, false);
            }
        }
        bool waitForPurchases = TeamState.PurchasedByName.Count > 0;
        foreach (PhysGrabCart cart in carts)
        {
            if (mainCart[0] != 0 && mainCart[1] != 0)
            {
                return;
            }
            int viewId = ViewIdOf(cart);
            int owner = TeamOwnership.TeamOfByView(viewId);
            if (owner == TeamState.Red || owner == TeamState.Blue)
            {
                continue;
            }
            if (!firstSeen.TryGetValue(viewId, out float seen))
            {
                seen = Time.time;
                firstSeen[viewId] = seen;
            }
            if (waitForPurchases && Time.time - seen < PurchaseWaitSeconds)
            {
                continue;
            }
            Give(cart, viewId, mainCart[0] == 0 ? TeamState.Red : TeamState.Blue, true);
        }
    }

    private static void Give(PhysGrabCart cart, int viewId, int team, bool main)
    {
        assigned[viewId] = team;
        firstSeen.Remove(viewId);
        if (main)
        {
            mainCart[team] = viewId;
        }
        TeamOwnership.Set(viewId, team);
        // Carts keep their team for the whole level, inside a check or not.
        TeamOwnership.MarkPermanent(viewId);
        TeamOwnership.Tint(cart.gameObject, team);
        TeamNetworking.Instance?.BroadcastOwnership(new[] { viewId, team }, TeamNetworking.OwnershipPurchase);
        Plugin.Log($"Team carts: {cart.name} -> {(team == TeamState.Red ? "Rojo" : "Azul")}{(main ? " (main cart)" : " (owned)")}");
    }

    /// <summary>
    /// The teams whose carts all stand farther than HostConfig.CartRadius from the check. A team
    /// that has no cart at all is not asked for one: it could never bring it, and the check would
    /// be held for good.
    /// </summary>
    public static List<int> CartsMissingAt(ExtractionPoint point)
    {
        List<int> missing = new List<int>();
        if (point == null)
        {
            return missing;
        }
        Vector3 at = point.transform.position;
        float radius = HostConfig.CartRadius;
        bool[] has = new bool[2];
        bool[] near = new bool[2];
        foreach (PhysGrabCart cart in LiveCarts())
        {
            int team = TeamOfCart(cart);
            if (team != TeamState.Red && team != TeamState.Blue)
            {
                continue;
            }
            has[team] = true;
            if (Vector3.Distance(cart.transform.position, at) <= radius)
            {
                near[team] = true;
            }
        }
        for (int team = 0; team < TeamState.TeamSlots; team++)
        {
            if (has[team] && !near[team])
            {
                missing.Add(team);
            }
        }
        return missing;
    }

    /// <summary>View ids of the team's carts, in view id order.</summary>
    public static IEnumerable<int> ViewIdsForTeam(int team)
    {
        List<int> ids = new List<int>();
        if (team != TeamState.Red && team != TeamState.Blue)
        {
            return ids;
        }
        foreach (PhysGrabCart cart in LiveCarts())
        {
            if (TeamOfCart(cart) == team)
            {
                ids.Add(ViewIdOf(cart));
            }
        }
        return ids;
    }

    /// <summary>
    /// The team's main cart: the one the host handed out, else (guests, who only know the owners)
    /// the team's first cart by view id. Null when the team has none.
    /// </summary>
    public static GameObject MainCartObject(int team)
    {
        if (team != TeamState.Red && team != TeamState.Blue)
        {
            return null;
        }
        if (mainCart[team] != 0 && TeamOwnership.TeamOfByView(mainCart[team]) == team)
        {
            PhotonView view = PhotonView.Find(mainCart[team]);
            if (view != null)
            {
                return view.gameObject;
            }
        }
        foreach (PhysGrabCart cart in LiveCarts())
        {
            if (TeamOfCart(cart) == team)
            {
                return cart.gameObject;
            }
        }
        return null;
    }

    /// <summary>View ids of whatever rides in a team cart: sheltered from the ownership grace.</summary>
    public static void CollectCartContentViewIds(HashSet<int> into)
    {
        foreach (PhysGrabCart cart in LiveCarts())
        {
            int team = TeamOfCart(cart);
            if ((team != TeamState.Red && team != TeamState.Blue) || cart.itemsInCart == null)
            {
                continue;
            }
            foreach (PhysGrabObject item in cart.itemsInCart)
            {
                int viewId = TeamOwnership.ViewIdOf(item);
                if (viewId != 0)
                {
                    into.Add(viewId);
                }
            }
        }
    }

    /// <summary>Team (0/1) owning the cart, -1 for a neutral cart or none.</summary>
    internal static int TeamOfCart(PhysGrabCart cart)
    {
        if (cart == null)
        {
            return TeamApi.TeamNone;
        }
        return TeamOwnership.TeamOf(cart.GetComponent<PhysGrabObject>());
    }

    /// <summary>
    /// The truck's frame, from the truck's room: its middle (anchor), its right side (lateral),
    /// the way from the middle to the rear where bought items are loaded (length), and its yaw
    /// (rotation). Flat axes, so a truck on a slope still lays items out level. False without a
    /// truck.
    /// </summary>
    public static bool TruckBasis(out Vector3 anchor, out Vector3 lateral, out Vector3 length, out Quaternion rotation)
    {
        anchor = Vector3.zero;
        lateral = Vector3.right;
        length = Vector3.back;
        rotation = Quaternion.identity;
        Transform truck = TruckTransform();
        if (truck == null)
        {
            return false;
        }
        rotation = Quaternion.Euler(0f, truck.eulerAngles.y, 0f);
        anchor = truck.position;
        lateral = rotation * Vector3.right;
        length = rotation * Vector3.back;
        return true;
    }

    private static Transform TruckTransform()
    {
        foreach (RoomVolume room in Object.FindObjectsOfType<RoomVolume>())
        {
            if (room != null && room.Truck)
            {
                return room.transform;
            }
        }
        return null;
    }

    /// <summary>Live carts with a view id, in view id order so every pass hands them out alike.</summary>
    private static List<PhysGrabCart> LiveCarts()
    {
        List<PhysGrabCart> carts = new List<PhysGrabCart>();
        foreach (PhysGrabCart cart in Object.FindObjectsOfType<PhysGrabCart>())
        {
            if (cart != null && ViewIdOf(cart) != 0)
            {
                carts.Add(cart);
            }
        }
        carts.Sort((left, right) => ViewIdOf(left).CompareTo(ViewIdOf(right)));
        return carts;
    }

    private static int ViewIdOf(PhysGrabCart cart)
    {
        return TeamOwnership.ViewIdOf(cart.GetComponent<PhysGrabObject>());
    }
}
