using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace TeamWars;

/// <summary>
/// Per-object team ownership, keyed by PhotonView viewID. Cleared at round reset.
/// </summary>
internal static class TeamOwnership
{
    /// <summary>
    /// Team per PhotonView viewID; value -1 marks an object neutralized by the grace poll, which
    /// TeamOfByView reports the same as an unknown id.
    /// </summary>
    private static readonly Dictionary<int, int> TeamByViewId = new();
    // Map carts keep their owner forever: without this they would go neutral
    // once outside the extraction check, freezing whatever is inside them.
    private static readonly HashSet<int> permanentViewIds = new();
    // Shop purchases, replayed to late joiners.
    private static readonly HashSet<int> purchaseViewIds = new();
    // Owned objects outside cart/check, awaiting neutralization.
    private static readonly Dictionary<int, float> pendingOutsideSince = new();
    // Scratch buffers never survive a scan (only `keys` snapshots into a list).
    private static readonly HashSet<int> shelteredScratch = new();
    /// <summary>
    /// Keys are copied here before the grace scan because the loop removes and overwrites
    /// TeamByViewId entries, which would invalidate a live enumerator.
    /// </summary>
    private static readonly List<int> pollKeysScratch = new();
    private static readonly HashSet<int> shopStockViewIds = new();
    private static readonly Dictionary<int, List<ShopTint>> shopTints = new();

    /// <summary>
    /// shopTints and viewIdCache survive this; shop tints are dropped only when restored or pruned
    /// once their view is gone.
    /// </summary>
    public static void Reset()
    {
        TeamByViewId.Clear();
        permanentViewIds.Clear();
        purchaseViewIds.Clear();
        pendingOutsideSince.Clear();
        shopStockViewIds.Clear();
    }

    /// <summary>Registers a round item as shop stock.</summary>
    public static void MarkShopStock(int viewId)
    {
        if (viewId != 0) shopStockViewIds.Add(viewId);
    }

    public static bool IsShopStockView(int viewId)
    {
        return viewId != 0 && shopStockViewIds.Contains(viewId);
    }

    public static bool IsShopStock(PhysGrabObject grabObject)
    {
        return IsShopStockView(ViewIdOf(grabObject));
    }

    /// <summary>Marks an object whose ownership follows it forever.</summary>
    public static void MarkPermanent(int viewId)
    {
        if (viewId != 0) permanentViewIds.Add(viewId);
    }

    /// <summary>
    /// Setting the same team again returns early and keeps any pending grace timer running; only a
    /// change of team clears it.
    /// </summary>
    public static void Set(int viewId, int team)
    {
        if (viewId == 0) return;
        if (TeamByViewId.TryGetValue(viewId, out int current) && current == team)
            return;
        TeamByViewId[viewId] = team;
        // A fresh claim (or reclaim) restarts no grace: a returning object is
        // simply owned again, its pending toll is dropped.
        pendingOutsideSince.Remove(viewId);
    }

    public static int OwnershipCount => TeamByViewId.Count;

    /// <returns>0/1 for a team, -1 for neutral or unknown.</returns>
    public static int TeamOfByView(int viewId)
    {
        // viewId 0 means "no PhotonView" throughout this class and is never stored, so it always
        // reads as neutral.
        return viewId != 0 && TeamByViewId.TryGetValue(viewId, out var t) ? t : TeamApi.TeamNone;
    }

    public static int ViewIdOf(PhysGrabObject grabObject)
    {
        if (grabObject == null) return 0;
        var view = grabObject.GetComponent<PhotonView>();
        return view != null ? view.ViewID : 0;
    }

    /// <summary>viewId, team pairs.</summary>
    public static int[] Snapshot()
    {
        // Flattened as [viewId, team, viewId, team, ...]; two owned objects give a four-element
        // array.
        var entries = new List<int>(TeamByViewId.Count * 2);
        foreach (var kv in TeamByViewId)
        {
            entries.Add(kv.Key);
            entries.Add(kv.Value);
        }
        return entries.ToArray();
    }

    /// <returns>0/1 for a team, -1 for neutral or unknown.</returns>
    public static int TeamOf(PhysGrabObject grabObject)
    {
        return TeamOfByView(ViewIdOf(grabObject));
    }

    /// <summary>Master only: an owned object unsheltered and outside
    /// the check/cart for longer than the grace goes back to neutral.</summary>
    public static void PollGrace()
    {
        // Clients never run the timer; when nothing is owned the pending map is emptied too so
        // stale timestamps cannot expire later.
        if (!TeamNetworking.IsMasterSession || TeamByViewId.Count == 0)
        {
            if (TeamByViewId.Count == 0) pendingOutsideSince.Clear();
            return;
        }
        float grace = HostConfig.OwnershipGraceSeconds;
        // A negative grace is treated as zero, so an object neutralizes on the poll after its
        // timer starts, never on the same poll.
        if (grace < 0f) grace = 0f;
        shelteredScratch.Clear();
        TeamCarts.CollectCartContentViewIds(shelteredScratch);
        pollKeysScratch.Clear();
        foreach (var kv in TeamByViewId) pollKeysScratch.Add(kv.Key);
        float now = Time.time;
        foreach (int viewId in pollKeysScratch)
        {
            if (permanentViewIds.Contains(viewId))
            {
                // Map carts: ownership forever.
                pendingOutsideSince.Remove(viewId);
                continue;
            }
            // Entries already set to -1 (or any non-team value) stay in the map but stop being
            // timed.
            if (!TeamByViewId.TryGetValue(viewId, out int owner) || (owner != TeamState.Red && owner != TeamState.Blue))
            {
                pendingOutsideSince.Remove(viewId);
                continue;
            }
            PhotonView view = PhotonView.Find(viewId);
            if (view == null)
            {
                // Despawned for good (pooled reuse spawns a NEW viewID).
                TeamByViewId.Remove(viewId);
                permanentViewIds.Remove(viewId);
                pendingOutsideSince.Remove(viewId);
                RestoreShopTint(viewId);
                continue;
            }
            // A cart reaching here is made permanent on the spot, so it is never timed even if
            // first claimed through Set.
            if (view.gameObject.GetComponent<PhysGrabCart>() != null)
            {
                // A cart not yet marked permanent: claim it now.
                permanentViewIds.Add(viewId);
                pendingOutsideSince.Remove(viewId);
                continue;
            }
            if (shelteredScratch.Contains(viewId))
            {
                if (pendingOutsideSince.Remove(viewId))
                    Plugin.LogVerbose($"Ownership grace cancelled: {view.gameObject.name} back in a team cart");
                continue;
            }
            GameObject go = view.gameObject;
            var valuable = go.GetComponent<ValuableObject>();
            if (valuable == null) valuable = go.GetComponentInParent<ValuableObject>();
            if (valuable != null)
            {
                // Sheltered checks run in order: team cart contents, extraction for valuables, the
                // valuable's own cart, then the object's room check. Any hit cancels a running
                // timer.
                if (GameInternals.IsInExtraction(valuable))
                {
                    if (pendingOutsideSince.Remove(viewId))
                        Plugin.LogVerbose($"Ownership grace cancelled: {go.name} back in the check");
                    continue;
                }
                PhysGrabCart cart = GameInternals.CurrentCart(valuable);
                PhysGrabObject cartObj = cart != null ? cart.GetComponent<PhysGrabObject>() : null;
                // Only a cart that belongs to some team shelters its contents; a neutral cart does
                // not.
                if (cartObj != null && TeamOf(cartObj) != TeamApi.TeamNone)
                {
                    if (pendingOutsideSince.Remove(viewId))
                        Plugin.LogVerbose($"Ownership grace cancelled: {go.name} back in a team cart");
                    continue;
                }
            }
            var check = go.GetComponent<RoomVolumeCheck>();
            if (check != null && GameInternals.IsInExtractionPoint(check))
            {
                if (pendingOutsideSince.Remove(viewId))
                    Plugin.LogVerbose($"Ownership grace cancelled: {go.name} back in the check");
                continue;
            }
            if (!pendingOutsideSince.TryGetValue(viewId, out float since))
            {
                // The first unsheltered poll only records the start time; expiry is measured from
                // here, e.g. started at 10s with grace 30 neutralizes on the first poll at or
                // after 40s.
                pendingOutsideSince[viewId] = now;
                Plugin.LogVerbose($"Ownership grace started: {go.name} outside cart/check, neutralizing in {grace:F0}s");
                continue;
            }
            if (now - since < grace) continue;
            pendingOutsideSince.Remove(viewId);
            RestoreShopTint(viewId);
            // Kept as -1 rather than removed so snapshots and the broadcast carry the neutral
            // state to every client.
            TeamByViewId[viewId] = TeamApi.TeamNone;
            TeamHaul.ClearCredit(go);
            TeamNetworking.Instance?.BroadcastOwnership(new[] { viewId, TeamApi.TeamNone }, TeamNetworking.OwnershipNeutralised);
            Plugin.Log($"Ownership grace expired: {go.name} neutralized after {grace:F0}s outside cart/check");
        }
    }

    /// <summary>Blocks grabbing objects owned by the rival team.</summary>
    public static bool AllowsGrab(PhysGrabObject grabObject, PhysGrabber grabber)
    {
        int grabberTeam = TeamApi.TeamNone;
        if (grabber != null && grabber.playerAvatar != null && grabber.playerAvatar.photonView != null)
        {
            // A grabber with no avatar or view counts as teamless (-1), which passes every team
            // check below.
            grabberTeam = TeamState.GetTeam(grabber.playerAvatar.photonView.OwnerActorNr);
        }
        // Shop stock is tradable: any player picks up what is still marked
        // neutral, but a claimed owner still locks it to its team.
        if (IsShopStock(grabObject))
        {
            int owner = TeamOf(grabObject);
            // Shop stock bypasses the held-by-rival and BlockRivalTouch rules entirely.
            return owner == TeamApi.TeamNone || grabberTeam == owner;
        }
        // Ownership follows the hand, not the body: a pick-up attempt on an
        // object held by an enemy would hijack it from their grab.
        if (grabberTeam != TeamApi.TeamNone && HeldByRival(grabObject, grabber, grabberTeam))
        {
            // The held-by-rival check runs before BlockRivalTouch, so it applies even when rival
            // touch blocking is off.
            return HostConfig.AllowGrabHeldByRival;
        }
        if (!HostConfig.BlockRivalTouch) return true;
        int ownerTeam = TeamOf(grabObject);
        if (ownerTeam == TeamApi.TeamNone || grabberTeam == TeamApi.TeamNone) return true; // map/neutral item
        return grabberTeam == ownerTeam;
    }

    private static bool HeldByRival(PhysGrabObject grabObject, PhysGrabber grabber, int grabberTeam)
    {
        foreach (var avatar in GameInternals.CurrentHolders(grabObject))
        {
            if (avatar == null || avatar.photonView == null) continue;
            // The grabber's own current hold is skipped so re-grabbing an object they already hold
            // is never blocked.
            if (grabber != null && avatar == grabber.playerAvatar) continue;
            int otherTeam = TeamState.GetTeam(avatar.photonView.OwnerActorNr);
            if (otherTeam != TeamApi.TeamNone && otherTeam != grabberTeam) return true;
        }
        return false;
    }

    /// <summary>Blocks cross-team damage: a hit on an owned body is refused when
    /// its deliverer belongs to the other team. Sheltered valuables never take damage.</summary>
    public static bool AllowsDamage(PhysGrabObjectImpactDetector detector)
    {
        if (detector == null) return true;
        // The shelter check comes first, so a sheltered valuable refuses damage even from its own
        // team and with BlockRivalTouch off.
        if (TeamExtractionGuard.IsSheltered(detector.GetComponentInParent<ValuableObject>())) return false;
        if (!HostConfig.BlockRivalTouch) return true;
        var body = detector.GetComponentInParent<PhysGrabObject>();
        int bodyTeam = TeamOf(body);
        if (bodyTeam == TeamApi.TeamNone) return true; // neutral game object (cart, valuable, prop)
        PlayerAvatar deliverer = GameInternals.Deliverer(body);
        // With no known deliverer the hit is allowed; only a known rival team blocks it.
        if (deliverer == null || deliverer.photonView == null) return true;
        int delivererTeam = TeamState.GetTeam(deliverer.photonView.OwnerActorNr);
        if (delivererTeam == TeamApi.TeamNone || delivererTeam == bodyTeam) return true;
        Plugin.LogVerbose($"Rival damage blocked: {body.name} ({GameInternals.PlayerName(deliverer)})");
        return false;
    }

    /// <summary>
    /// Gives the object a team-colored appearance (Rojo red / Azul blue).
    /// Clones the material per renderer: never tints shared project assets.
    /// </summary>
    public static void Tint(GameObject target, int team)
    {
        TintInner(target, team, null);
    }

    private static Color TeamColor(int team)
    {
        return team == TeamState.Red ? new Color(0.7f, 0.1f, 0.1f) : new Color(0.1f, 0.35f, 0.9f);
    }

    private static void TintInner(GameObject target, int team, List<ShopTint> record)
    {
        if (target == null) return;
        Color color = TeamColor(team);
        var renderers = target.GetComponentsInChildren<Renderer>();
        for (int i = 0; i < renderers.Length; i++)
        {
            Renderer renderer = renderers[i];
            if (renderer == null) continue;
            // Already tinted: nothing to repaint.
            Material shared = renderer.sharedMaterial;
            // Skipped only when every colour property already matches within 0.01 per channel, so
            // repeated tints do not clone again.
            if (shared != null && MatchesTeamColor(shared, color)) continue;
            // Touch only the instance: .material clones this renderer's copy
            // once, leaving the shared asset untouched for other uses.
            Material material = renderer.material;
            if (material == null) continue;
            // A renderer is recorded once; Cloned marks that its material instance was created
            // here and must be destroyed on restore.
            ShopTint known = record?.Find(entry => entry.Renderer == renderer);
            if (known != null) known.Cloned = true;
            else record?.Add(new ShopTint { Renderer = renderer, Original = shared, Cloned = true });
            if (material.HasProperty("_Color")) material.color = color;
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
        }
    }

    /// <summary>Shop tint that remembers every renderer's original
    /// sharedMaterial, so it can be restored later.</summary>
    public static void TintShop(GameObject target, int viewId, int team)
    {
        // Only teams 0 and 1 with a real viewID are tinted; the first call snapshots each
        // renderer's shared material before anything is cloned.
        if (target == null || viewId == 0 || (team != TeamState.Red && team != TeamState.Blue)) return;
        if (!shopTints.TryGetValue(viewId, out List<ShopTint> record))
        {
            record = new List<ShopTint>();
            foreach (Renderer renderer in target.GetComponentsInChildren<Renderer>())
            {
                if (renderer == null) continue;
                record.Add(new ShopTint { Renderer = renderer, Original = renderer.sharedMaterial });
            }
            shopTints[viewId] = record;
        }
        TintInner(target, team, record);
        PruneShopTints();
    }

    public static void RestoreShopTint(int viewId)
    {
        if (!shopTints.TryGetValue(viewId, out List<ShopTint> record)) return;
        shopTints.Remove(viewId);
        foreach (ShopTint entry in record)
        {
            Renderer renderer = entry.Renderer;
            if (renderer == null) continue; // renderer destroyed: nothing left to restore
            // The instance is destroyed before the shared material is put back, so the clone does
            // not outlive the restore.
            if (entry.Cloned) Object.Destroy(renderer.material); // our throwaway instance copy
            renderer.sharedMaterial = entry.Original;
        }
    }

    private static void PruneShopTints()
    {
        // Pruning only starts above 64 records and drops those whose view no longer exists,
        // without restoring them.
        if (shopTints.Count <= 64) return;
        foreach (int viewId in new List<int>(shopTints.Keys))
        {
            if (PhotonView.Find(viewId) == null) shopTints.Remove(viewId);
        }
    }

    private static readonly Dictionary<ItemAttributes, int> viewIdCache = new();

    private sealed class ShopTint
    {
        public Renderer Renderer;
        public Material Original;
        public bool Cloned;
    }

    private static bool MatchesTeamColor(Material material, Color color)
    {
        if (material.HasProperty("_Color") && !Close(material.color, color)) return false;
        if (material.HasProperty("_BaseColor") && !Close(material.GetColor("_BaseColor"), color)) return false;
        return true;
    }

    private static bool Close(Color left, Color right)
    {
        // Alpha is ignored; only RGB must match within 0.01 each.
        return Mathf.Abs(left.r - right.r) < 0.01f
            && Mathf.Abs(left.g - right.g) < 0.01f
            && Mathf.Abs(left.b - right.b) < 0.01f;
    }

    /// <summary>Live item scan, grouped by item name.</summary>
    internal static Dictionary<string, List<ItemAttributes>> ScanByName()
    {
        var scan = new Dictionary<string, List<ItemAttributes>>();
        foreach (ItemAttributes item in Object.FindObjectsOfType<ItemAttributes>())
        {
            // Stock still on the shop's shelves is nobody's purchase and is left out of the scan.
            if (item == null || item.shopItem) continue;
            string name = GameInternals.ItemName(item);
            // Items with no name cannot be paired to a purchase record and are left out of the
            // scan.
            if (string.IsNullOrEmpty(name)) continue;
            if (!scan.TryGetValue(name, out var list))
            {
                list = new List<ItemAttributes>();
                scan[name] = list;
            }
            list.Add(item);
        }
        return scan;
    }

    public static void ReconcilePurchases()
    {
        if (!TeamNetworking.IsMasterSession || TeamState.PurchasedByName.Count == 0) return;
        ReconcilePurchases(ScanByName());
    }

    /// <param name="present">Live item scan by name (from <see cref="ScanByName"/>).</param>
    internal static void ReconcilePurchases(Dictionary<string, List<ItemAttributes>> present)
    {
        if (!TeamNetworking.IsMasterSession || TeamState.PurchasedByName.Count == 0 || present == null)
            return;
        foreach (KeyValuePair<string, int[]> kv in TeamState.PurchasedByName)
        {
            if (!present.TryGetValue(kv.Key, out var list) || list.Count == 0) continue;
            foreach (KeyValuePair<ItemAttributes, int> pair in PairPurchases(kv.Key, list, kv.Value))
                Claim(pair.Key, pair.Value);
        }
        viewIdCache.Clear();
    }

    /// <summary>Pairs world items of one name to their buy history.
    /// Counts already spent on items that ARE held are set aside first,
    /// the rest follow the purchase sequence.</summary>
    internal static List<KeyValuePair<ItemAttributes, int>> PairPurchases(
        string itemName, List<ItemAttributes> items, int[] counts)
    {
        // Items are ordered by viewID, then instance ID, so every pass pairs the same items to the
        // same purchase slots.
        var ordered = new List<ItemAttributes>(items);
        ordered.Sort((left, right) =>
        {
            int cmp = CachedViewId(left).CompareTo(CachedViewId(right));
            return cmp != 0 ? cmp : left.GetInstanceID().CompareTo(right.GetInstanceID());
        });
        // redLeft and blueLeft are the remaining Rojo and Azul buy counts; missing entries count as
        // zero.
        int redLeft = counts != null && counts.Length > 0 ? counts[0] : 0;
        int blueLeft = counts != null && counts.Length > 1 ? counts[1] : 0;

        var held = new Dictionary<ItemAttributes, int>();
        var free = new List<ItemAttributes>();
        foreach (ItemAttributes item in ordered)
        {
            if (item == null) continue;
            // The equipped owner's team decides first, the body's delivery
            // team only seeds items nobody has equipped.
            int equipped = GameInternals.EquippedOwnerTeam(item);
            bool hasEquipped = equipped == TeamState.Red || equipped == TeamState.Blue;
            int holder = GameInternals.DelivererTeam(item.GetComponentInParent<PhysGrabObject>());
            int claim = hasEquipped ? equipped : holder;
            if (claim != TeamState.Red && claim != TeamState.Blue)
            {
                free.Add(item);
                continue;
            }
            int other = claim == TeamState.Red ? TeamState.Blue : TeamState.Red;
            int use;
            // A holder's own team is charged first; if it has no buys left the other team's buy is
            // used, and with neither the holder still keeps it uncharged.
            if ((claim == TeamState.Red ? redLeft : blueLeft) > 0) use = claim;
            else if ((other == TeamState.Red ? redLeft : blueLeft) > 0)
            {
                use = other; // claimant spent: the other wallet paid
                Plugin.Log($"Item ownership: {GameInternals.ItemName(item)} held by {TeamLabel(claim)} covers {TeamLabel(other)}'s short buy");
            }
            else
            {
                // Neither wallet left: keep whoever holds it.
                use = claim;
                Plugin.Log($"Item ownership: {GameInternals.ItemName(item)} {(hasEquipped ? "pocketed" : "held")} by {TeamLabel(claim)} beyond its buys; holder keeps it");
            }
            held[item] = use;
            if (use == TeamState.Red && redLeft > 0) redLeft--;
            else if (use == TeamState.Blue && blueLeft > 0) blueLeft--;
        }
        List<int> sequence = TeamState.PurchaseSequence(itemName, counts ?? new int[TeamState.TeamSlots]);
        // heldRed and heldBlue are how many buys the held items consumed, e.g. counts [3,1] with
        // redLeft at 1 means two Rojo slots are struck from the sequence.
        int heldRed = (counts != null && counts.Length > 0 ? counts[0] : 0) - redLeft;
        int heldBlue = (counts != null && counts.Length > 1 ? counts[1] : 0) - blueLeft;
        var rest = new List<int>(sequence.Count);
        // Removes the consumed buys from the purchase sequence in order; the remaining entries go
        // to unheld items by viewID order.
        foreach (int t in sequence)
        {
            if (t == TeamState.Red && heldRed > 0) heldRed--;
            else if (t == TeamState.Blue && heldBlue > 0) heldBlue--;
            else rest.Add(t);
        }
        var pairs = new List<KeyValuePair<ItemAttributes, int>>(ordered.Count);
        int next = 0;
        foreach (ItemAttributes item in ordered)
        {
            if (held.TryGetValue(item, out int team)) pairs.Add(new KeyValuePair<ItemAttributes, int>(item, team));
            else if (next < rest.Count) pairs.Add(new KeyValuePair<ItemAttributes, int>(item, rest[next++]));
        }
        viewIdCache.Clear();
        return pairs;
    }

    private static string TeamLabel(int team)
    {
        return team == TeamState.Blue ? "Azul" : team == TeamState.Red ? "Rojo" : "sin equipo";
    }

    private static int CachedViewId(ItemAttributes item)
    {
        if (item == null) return 0;
        if (!viewIdCache.TryGetValue(item, out int id))
        {
            id = ViewIdOf(item);
            viewIdCache[item] = id;
        }
        return id;
    }

    /// <summary>viewId, team pairs for the late-joiner burst.</summary>
    public static int[] PurchaseSnapshot()
    {
        var entries = new List<int>(purchaseViewIds.Count * 2);
        foreach (int id in purchaseViewIds)
        {
            int team = TeamOfByView(id);
            if (team != TeamState.Red && team != TeamState.Blue) continue;
            entries.Add(id);
            entries.Add(team);
        }
        return entries.ToArray();
    }

    internal static void Claim(ItemAttributes item, int team)
    {
        PhysGrabObject grabObject = item.GetComponentInParent<PhysGrabObject>();
        PhotonView view = item.GetComponentInParent<PhotonView>();
        int current = TeamOf(grabObject);
        // Same team again is a no-op, including neutral to neutral.
        if (current == team) return;
        if (view == null) return;
        if (current != TeamApi.TeamNone)
        {
            // Flipping an owned item needs proof that the new team's player
            // has it equipped NOW.
            if (GameInternals.EquippedOwnerTeam(item) != team) return;
            Plugin.Log($"Item ownership: {item.name} reclaimed by its pocket owner -> {(team == TeamState.Red ? "Rojo" : "Azul")}");
        }
        Tint(grabObject != null ? grabObject.gameObject : item.gameObject, team);
        Set(view.ViewID, team); // the PhysGrabObject viewID the grab checks read
        // Set ignores viewID 0, so nothing is marked, recorded or broadcast for it.
        if (view.ViewID == 0) return;
        // Made permanent so the grace poll never neutralizes it, and recorded for the late-joiner
        // snapshot.
        MarkPermanent(view.ViewID); // purchases never neutralize
        purchaseViewIds.Add(view.ViewID);
        Plugin.LogVerbose($"Item ownership: {item.name} -> {(team == TeamState.Red ? "Rojo" : "Azul")}");
        TeamNetworking.Instance?.BroadcastOwnership(new[] { view.ViewID, team }, TeamNetworking.OwnershipPurchase);
    }

    private static int ViewIdOf(ItemAttributes item)
    {
        var view = item.GetComponentInParent<PhotonView>();
        return view != null ? view.ViewID : 0;
    }
}
