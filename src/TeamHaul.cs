using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace TeamWars;

/// <summary>
/// Which team each valuable and box counts for, what each team has waiting in each check, and
/// the books when a check's extraction completes. The host keeps the accounting; every client can
/// ask for a team (HUD, notices).
/// </summary>
internal static class TeamHaul
{
    /// <summary>An item seen on a haul list, with the check and team it sat in last.</summary>
    private sealed class Tracked
    {
        public GameObject Object;
        public ExtractionPoint Point;
        public int Team;
        public int Value;
    }

    /// <summary>An item refused by the intake, and the team whose cap or claim refused it.</summary>
    private sealed class Vetoed
    {
        public GameObject Object;
        public int Team;
    }

    // Team per GameObject instance id, by source. Instance ids never repeat in a process, so a
    // stale entry of a destroyed object cannot be inherited; all of them are dropped per level.
    private static readonly Dictionary<int, int> claims = new();
    private static readonly Dictionary<int, int> pins = new();
    private static readonly Dictionary<int, int> cartTeams = new();

    private static readonly Dictionary<int, Tracked> tracked = new();
    private static readonly Dictionary<int, Vetoed> vetoed = new();
    private static readonly HashSet<int> parked = new();
    /// <summary>Pinned soul orbs seen here, so their pin can be dropped once they are gone.</summary>
    private static readonly Dictionary<int, GameObject> souls = new();

    /// <summary>Value extracted per check (instance id), [red, blue], not yet awarded.</summary>
    private static readonly Dictionary<int, int[]> delivered = new();
    /// <summary>Checks whose completion was already booked: a check pays its point once.</summary>
    private static readonly HashSet<int> awarded = new();
    /// <summary>This level's delivered value per team, from the checks already booked.</summary>
    private static readonly int[] contributions = new int[TeamState.TeamSlots];

    private static readonly HashSet<int> seenScratch = new();
    private static readonly List<int> idScratch = new();

    // ---------------------------------------------------------------
    // A valuable's team
    // ---------------------------------------------------------------

    /// <summary>
    /// The team the item counts for, also before its delivery is pinned: explicit claim, soul
    /// owner, deliverer pin, the current deliverer, the team cart it rode in, then (exclusive
    /// checks) the owner of the claimed check it sits in. -1 for none.
    /// </summary>
    public static int PreviewTeam(GameObject target)
    {
        return Resolve(target, true);
    }

    /// <summary>
    /// The team that brought the item: claim, pin, current deliverer or team cart. Neither the
    /// soul owner nor the check's owner counts here, so an item nobody of a team brought never
    /// passes for the check owner's own delivery.
    /// </summary>
    public static int DeliveryTeam(GameObject target)
    {
        return Resolve(target, false);
    }

    private static int Resolve(GameObject target, bool owners)
    {
        if (target == null)
        {
            return TeamApi.TeamNone;
        }
        int id = target.GetInstanceID();
        if (claims.TryGetValue(id, out int claimed))
        {
            return claimed;
        }
        if (owners)
        {
            int soul = TeamSouls.OwnerOf(target);
            if (soul == TeamState.Red || soul == TeamState.Blue)
            {
                return soul;
            }
        }
        // The pin is the delivery that counted; a later touch by anyone does not move it.
        if (pins.TryGetValue(id, out int pinned))
        {
            return pinned;
        }
        // Not pinned yet: the intake judges an item before the game adds it (and before the pin),
        // so the last holder's team stands in for the pin it is about to get.
        PhysGrabObject grabObject = target.GetComponent<PhysGrabObject>() ?? target.GetComponentInParent<PhysGrabObject>();
        if (grabObject != null)
        {
            int holder = GameInternals.DelivererTeam(grabObject);
            if (holder == TeamState.Red || holder == TeamState.Blue)
            {
                return holder;
            }
        }
        if (cartTeams.TryGetValue(id, out int cart))
        {
            return cart;
        }
        if (owners && TeamExclusiveClaims.Enabled && InExtraction(target))
        {
            // OwnerOfPosition takes the nearest check, so it is asked only for items that sit in one.
            int owner = TeamExclusiveClaims.OwnerOfPosition(target.transform.position);
            if (owner == TeamState.Red || owner == TeamState.Blue)
            {
                return owner;
            }
        }
        return TeamApi.TeamNone;
    }

    /// <summary>Explicit team of an item (surplus bags, soul orbs).</summary>
    public static void Claim(GameObject target, int team, bool takeOwnership)
    {
        if (target == null || (team != TeamState.Red && team != TeamState.Blue))
        {
            return;
        }
        int id = target.GetInstanceID();
        claims[id] = team;
        if (TeamSouls.IsSoulOrb(target))
        {
            souls[id] = target;
        }
        PhotonView view = target.GetComponent<PhotonView>() ?? target.GetComponentInParent<PhotonView>();
        int viewId = view != null ? view.ViewID : 0;
        if (viewId == 0)
        {
            return;
        }
        int current = TeamOwnership.TeamOfByView(viewId);
        // A claimed item is team-owned too (the rival can neither grab nor break it). Only
        // takeOwnership moves an item that another team already owns.
        if (current == team || (current != -1 && !takeOwnership))
        {
            return;
        }
        TeamOwnership.Set(viewId, team);
        TeamOwnership.Tint(target, team);
        TeamNetworking.Instance?.BroadcastOwnership(new[] { viewId, team }, TeamNetworking.OwnershipPurchase);
        Plugin.LogVerbose($"Haul claim: {target.name} -> {TeamName(team)}");
    }

    /// <summary>The delivering team of a valuable or box (TeamController.PinDeliverer).</summary>
    public static void Pin(GameObject target, int team)
    {
        if (target == null || (team != TeamState.Red && team != TeamState.Blue))
        {
            return;
        }
        pins[target.GetInstanceID()] = team;
    }

    /// <summary>
    /// An item entered a cart: a team cart gives it its team, both for the haul and as owner
    /// (the ownership grace takes it back once it is left outside a cart or check).
    /// </summary>
    public static void MarkIntoTeamCart(PhysGrabObjectImpactDetector detector)
    {
        if (detector == null)
        {
            return;
        }
        ValuableObject valuable = detector.GetComponentInParent<ValuableObject>();
        ItemValuableBox box = valuable == null ? detector.GetComponentInParent<ItemValuableBox>() : null;
        // Only what counts for the haul is claimed; bought items keep their purchase owner.
        if (valuable == null && box == null)
        {
            return;
        }
        PhysGrabCart cart = valuable != null ? GameInternals.CurrentCart(valuable) : detector.currentCart;
        int team = TeamCarts.TeamOfCart(cart);
        if (team != TeamState.Red && team != TeamState.Blue)
        {
            return;
        }
        GameObject body = valuable != null ? valuable.gameObject : box.gameObject;
        int id = body.GetInstanceID();
        cartTeams[id] = team;
        // An explicit claim keeps its owner as well as its credit.
        if (claims.ContainsKey(id))
        {
            return;
        }
        PhysGrabObject grabObject = detector.GetComponentInParent<PhysGrabObject>();
        // Every client gets the cart RPC, so each records the owner itself: nothing to send.
        TeamOwnership.Set(TeamOwnership.ViewIdOf(grabObject), team);
        Plugin.LogVerbose($"Team cart: {body.name} rides in {TeamName(team)}'s cart");
    }

    /// <summary>The item went back to neutral: it no longer counts for any team.</summary>
    public static void ClearCredit(GameObject target)
    {
        if (target == null)
        {
            return;
        }
        int id = target.GetInstanceID();
        claims.Remove(id);
        pins.Remove(id);
        cartTeams.Remove(id);
    }

    // ---------------------------------------------------------------
    // Per check: pending, uncounted, vetoed, parked
    // ---------------------------------------------------------------

    /// <summary>
    /// Value of the team's items on the haul lists inside the check, plus what they already gave to
    /// the check's running extraction. Soul-owned orbs are left out, as the intake cap leaves them
    /// out (TeamRound.CollectTeamIntake).
    /// </summary>
    public static int PendingForTeamInCheck(int team, ExtractionPoint point)
    {
        RoundDirector director = RoundDirector.instance;
        if (point == null || director == null || (team != TeamState.Red && team != TeamState.Blue))
        {
            return 0;
        }
        int total = 0;
        foreach (GameObject body in director.dollarHaulList)
        {
            if (body == null)
            {
                continue;
            }
            ValuableObject valuable = body.GetComponent<ValuableObject>();
            if (valuable == null || !GameInternals.IsInExtraction(valuable) || !GameInternals.IsInCheck(point, valuable))
            {
                continue;
            }
            int soul = TeamSouls.OwnerOf(body);
            if (soul == TeamState.Red || soul == TeamState.Blue || PreviewTeam(body) != team)
            {
                continue;
            }
            total += Mathf.Max(0, (int)GameInternals.ValuableCurrentValue(valuable));
        }
        List<ItemValuableBox> boxes = GameInternals.BoxHaulList();
        if (boxes != null)
        {
            foreach (ItemValuableBox box in boxes)
            {
                if (box == null || !GameInternals.IsBoxInExtraction(box) || !GameInternals.IsBoxInCheck(point, box))
                {
                    continue;
                }
                if (PreviewTeam(box.gameObject) == team)
                {
                    total += GameInternals.BoxCurrentValue(box);
                }
            }
        }
        return total + GivenForTeamInCheck(team, point);
    }

    /// <summary>
    /// Value the team's items already gave to the check's running extraction: booked to it, or
    /// gone since the last Track and about to be.
    /// </summary>
    public static int GivenForTeamInCheck(int team, ExtractionPoint point)
    {
        int total = delivered.TryGetValue(point.GetInstanceID(), out int[] sum) ? sum[team] : 0;
        foreach (Tracked entry in tracked.Values)
        {
            if (entry.Object == null && entry.Team == team && Extracted(entry) && entry.Point == point)
            {
                total += entry.Value;
            }
        }
        return total;
    }

    /// <summary>
    /// Value of the team's refused items that still sit in the check off the haul list (vetoed or
    /// trimmed over the cap). Parked items are held aside, not refused, so they do not show here.
    /// </summary>
    public static int UncountedForTeamInCheck(int team, ExtractionPoint point)
    {
        RoundDirector director = RoundDirector.instance;
        if (point == null || director == null || vetoed.Count == 0)
        {
            return 0;
        }
        int total = 0;
        foreach (KeyValuePair<int, Vetoed> entry in vetoed)
        {
            GameObject body = entry.Value.Object;
            if (entry.Value.Team != team || body == null || parked.Contains(entry.Key))
            {
                continue;
            }
            total += ValueOffListInCheck(director, body, point);
        }
        return total;
    }

    /// <summary>The item's value when it lies in the check but on no haul list, else 0.</summary>
    private static int ValueOffListInCheck(RoundDirector director, GameObject body, ExtractionPoint point)
    {
        ValuableObject valuable = body.GetComponent<ValuableObject>();
        if (valuable != null)
        {
            if (director.dollarHaulList.Contains(body) || !GameInternals.IsInExtraction(valuable) || !GameInternals.IsInCheck(point, valuable))
            {
                return 0;
            }
            return Mathf.Max(0, (int)GameInternals.ValuableCurrentValue(valuable));
        }
        ItemValuableBox box = body.GetComponent<ItemValuableBox>();
        List<ItemValuableBox> boxes = GameInternals.BoxHaulList();
        if (box == null || (boxes != null && boxes.Contains(box)) || !GameInternals.IsBoxInExtraction(box) || !GameInternals.IsBoxInCheck(point, box))
        {
            return 0;
        }
        return GameInternals.BoxCurrentValue(box);
    }

    /// <summary>The intake refused the item for this team (cap or rival delivery).</summary>
    public static void NoteVetoed(GameObject target, int team)
    {
        if (target == null)
        {
            return;
        }
        vetoed[target.GetInstanceID()] = new Vetoed { Object = target, Team = team };
    }

    /// <summary>
    /// Host: offers refused items that still sit in a check to the intake again once they fit;
    /// forgets those that were taken in, left the check or are gone.
    /// </summary>
    public static void RetryVetoed()
    {
        if (vetoed.Count == 0 || !TeamNetworking.IsMasterSession || RunManager.instance == null || !SemiFunc.RunIsLevel())
        {
            return;
        }
        RoundDirector director = RoundDirector.instance;
        if (director == null)
        {
            return;
        }
        idScratch.Clear();
        idScratch.AddRange(vetoed.Keys);
        foreach (int id in idScratch)
        {
            GameObject body = vetoed[id].Object;
            if (body == null)
            {
                vetoed.Remove(id);
                continue;
            }
            ValuableObject valuable = body.GetComponent<ValuableObject>();
            if (valuable == null)
            {
                // A box has no check latch: the game offers it again by itself, so its record only
                // lasts while it lies refused in a check.
                ItemValuableBox box = body.GetComponent<ItemValuableBox>();
                List<ItemValuableBox> boxes = GameInternals.BoxHaulList();
                if (box == null || (boxes != null && boxes.Contains(box)) || !GameInternals.IsBoxInExtraction(box))
                {
                    vetoed.Remove(id);
                }
                continue;
            }
            if (director.dollarHaulList.Contains(body))
            {
                vetoed.Remove(id);
                continue;
            }
            if (parked.Contains(id))
            {
                continue;
            }
            ExtractionPoint check = GameInternals.IsInExtraction(valuable) ? TeamRound.CheckContaining(valuable) : null;
            if (check == null)
            {
                // Carried out of the check: its delivery is undone, the next one pins it afresh.
                vetoed.Remove(id);
                pins.Remove(id);
                continue;
            }
            // An open latch is what makes the game offer the item to the intake again; the record
            // stays until the intake takes it, and a second refusal simply notes it again.
            if (Fits(valuable, check))
            {
                GameInternals.ClearCheckLatch(valuable);
            }
        }
    }

    /// <summary>The same tests the intake prefix makes, so a retry is only made when it passes.</summary>
    private static bool Fits(ValuableObject valuable, ExtractionPoint check)
    {
        GameObject body = valuable.gameObject;
        if (TeamExclusiveClaims.Enabled && HostConfig.Gate == GateMode.Off)
        {
            ExtractionPoint claimed = TeamExclusiveClaims.ClaimedPointAt(body.transform.position);
            if (claimed != null)
            {
                int deliverer = DeliveryTeam(body);
                if (deliverer != -1 && deliverer != TeamExclusiveClaims.OwnerOf(claimed) && !TeamExclusiveClaims.OwnerDelivered(claimed))
                {
                    return false;
                }
            }
        }
        int team = PreviewTeam(body);
        if (team != TeamState.Red && team != TeamState.Blue)
        {
            return true;
        }
        int cap = TeamRound.CheckIntakeCap(team);
        if (cap <= 0)
        {
            return true;
        }
        int pending = PendingForTeamInCheck(team, check);
        return pending <= 0 || pending + Mathf.Max(0, (int)GameInternals.ValuableCurrentValue(valuable)) <= cap;
    }

    /// <summary>The item was taken off the haul list (trimmed): it will not be extracted.</summary>
    public static void ForgetPending(int instanceId)
    {
        tracked.Remove(instanceId);
    }

    /// <summary>HaulIsolation held the item aside while another check extracts.</summary>
    public static void Park(int instanceId)
    {
        parked.Add(instanceId);
        tracked.Remove(instanceId);
    }

    public static void Unpark(int instanceId)
    {
        parked.Remove(instanceId);
    }

    // ---------------------------------------------------------------
    // Accounting (host)
    // ---------------------------------------------------------------

    /// <summary>
    /// Host: follows the haul lists, books what each extraction destroyed to the team it counted
    /// for, and once a check has finished extracting (TaxReturn or Complete) adds each team's
    /// delivery to its haul and this level's contributions and judges the check point, once.
    /// </summary>
    public static void Track()
    {
        if (!TeamNetworking.IsMasterSession || RunManager.instance == null || !SemiFunc.RunIsLevel())
        {
            return;
        }
        RoundDirector director = RoundDirector.instance;
        if (director == null)
        {
            return;
        }
        Follow(director);
        Settle();
        AwardFinished();
        ForgetGoneSouls();
    }

    /// <summary>Records every listed item in a check with its current team and value.</summary>
    private static void Follow(RoundDirector director)
    {
        seenScratch.Clear();
        foreach (GameObject body in director.dollarHaulList)
        {
            if (body == null)
            {
                continue;
            }
            ValuableObject valuable = body.GetComponent<ValuableObject>();
            if (valuable == null || !GameInternals.IsInExtraction(valuable))
            {
                continue;
            }
            ExtractionPoint point = TeamRound.CheckContaining(valuable);
            Note(body, point, Mathf.Max(0, (int)GameInternals.ValuableCurrentValue(valuable)));
        }
        List<ItemValuableBox> boxes = GameInternals.BoxHaulList();
        if (boxes == null)
        {
            return;
        }
        foreach (ItemValuableBox box in boxes)
        {
            if (box == null || !GameInternals.IsBoxInExtraction(box))
            {
                continue;
            }
            Note(box.gameObject, BoxCheck(box), GameInternals.BoxCurrentValue(box));
        }
    }

    private static void Note(GameObject body, ExtractionPoint point, int value)
    {
        int id = body.GetInstanceID();
        if (point == null || GameInternals.IsShopCheck(point) || parked.Contains(id))
        {
            return;
        }
        if (!tracked.TryGetValue(id, out Tracked entry))
        {
            entry = new Tracked { Object = body };
            tracked[id] = entry;
        }
        entry.Point = point;
        entry.Team = PreviewTeam(body);
        entry.Value = value;
        seenScratch.Add(id);
        vetoed.Remove(id);
        if (TeamSouls.IsPinned(body))
        {
            souls[id] = body;
        }
    }

    /// <summary>
    /// Entries that left the lists: still there means taken out, trimmed or parked (nothing to
    /// book); gone from a check that is extracting means extracted, booked to that check.
    /// </summary>
    private static void Settle()
    {
        idScratch.Clear();
        foreach (KeyValuePair<int, Tracked> entry in tracked)
        {
            if (!seenScratch.Contains(entry.Key))
            {
                idScratch.Add(entry.Key);
            }
        }
        foreach (int id in idScratch)
        {
            Tracked entry = tracked[id];
            tracked.Remove(id);
            if (entry.Object != null)
            {
                // Out of every check: the delivery is undone, and the next one pins it afresh.
                if (!InExtraction(entry.Object))
                {
                    pins.Remove(id);
                }
                continue;
            }
            if (!Extracted(entry) || (entry.Team != TeamState.Red && entry.Team != TeamState.Blue))
            {
                continue;
            }
            int key = entry.Point.GetInstanceID();
            if (!delivered.TryGetValue(key, out int[] sum))
            {
                sum = new int[TeamState.TeamSlots];
                delivered[key] = sum;
            }
            sum[entry.Team] += entry.Value;
        }
    }

    /// <summary>
    /// A gone entry was extracted: its check, or else the check whose extraction took it (the game
    /// extracts the whole haul list), is extracting or has just finished, unbooked. The entry is
    /// booked to that check.
    /// </summary>
    private static bool Extracted(Tracked entry)
    {
        if (!Extracting(entry.Point))
        {
            entry.Point = System.Array.Find(TeamRound.CheckPoints(), Extracting);
        }
        return entry.Point != null;
    }

    private static bool Extracting(ExtractionPoint point)
    {
        if (point == null || awarded.Contains(point.GetInstanceID()))
        {
            return false;
        }
        string state = GameInternals.ExtractionStateName(point);
        return state == "Extracting" || Finished(state);
    }

    /// <summary>The states a check reaches once its haul was extracted.</summary>
    private static bool Finished(string state)
    {
        return state == "TaxReturn" || state == "Complete";
    }

    private static void AwardFinished()
    {
        foreach (ExtractionPoint point in TeamRound.CheckPoints())
        {
            if (point == null || GameInternals.IsShopCheck(point) || !Finished(GameInternals.ExtractionStateName(point)))
            {
                continue;
            }
            int key = point.GetInstanceID();
            if (!awarded.Add(key))
            {
                continue;
            }
            delivered.TryGetValue(key, out int[] sum);
            delivered.Remove(key);
            int red = sum != null ? sum[0] : 0;
            int blue = sum != null ? sum[1] : 0;
            TeamState.Haul[0] += red;
            TeamState.Haul[1] += blue;
            contributions[0] += red;
            contributions[1] += blue;
            Plugin.Log($"Check extracted: {point.name} delivered Rojo {red}, Azul {blue} (haul Rojo {TeamState.Haul[0]}, Azul {TeamState.Haul[1]})");
            TeamRound.AwardCheckPoint(red, blue);
            TeamRound.RecalculateGoals();
            TeamNetworking.Instance?.BroadcastTally();
        }
    }

    /// <summary>
    /// A pinned orb that is gone (extracted or broken) counts for nobody any more, so its pin is
    /// dropped. TeamSouls.Drop skips an object that reads as destroyed; what it keeps then goes
    /// with TeamSouls.Forget at the level reset.
    /// </summary>
    private static void ForgetGoneSouls()
    {
        if (souls.Count == 0)
        {
            return;
        }
        idScratch.Clear();
        foreach (KeyValuePair<int, GameObject> entry in souls)
        {
            if (entry.Value == null)
            {
                idScratch.Add(entry.Key);
            }
        }
        foreach (int id in idScratch)
        {
            TeamSouls.Drop(souls[id]);
            souls.Remove(id);
        }
    }

    /// <summary>
    /// This level's delivered value per team (a copy): the booked checks plus what a check
    /// extracting right now has already taken, so a tax return paid in the same frame as the last
    /// destroy splits by the full delivery.
    /// </summary>
    public static int[] LevelContributions()
    {
        int[] result = { contributions[0], contributions[1] };
        foreach (int[] sum in delivered.Values)
        {
            result[0] += sum[0];
            result[1] += sum[1];
        }
        foreach (Tracked entry in tracked.Values)
        {
            if (entry.Object == null && (entry.Team == TeamState.Red || entry.Team == TeamState.Blue) && Extracted(entry))
            {
                result[entry.Team] += entry.Value;
            }
        }
        return result;
    }

    /// <summary>Level reset: the host first folds the level's contributions into the earned totals.</summary>
    public static void Reset()
    {
        if (TeamNetworking.IsMasterSession)
        {
            int[] level = LevelContributions();
            if (level[0] != 0 || level[1] != 0)
            {
                TeamState.Earned[0] += level[0];
                TeamState.Earned[1] += level[1];
                Plugin.Log($"Level contributions folded: Rojo +{level[0]}, Azul +{level[1]} (earned Rojo {TeamState.Earned[0]}, Azul {TeamState.Earned[1]})");
            }
        }
        claims.Clear();
        pins.Clear();
        cartTeams.Clear();
        tracked.Clear();
        vetoed.Clear();
        parked.Clear();
        souls.Clear();
        delivered.Clear();
        awarded.Clear();
        contributions[0] = 0;
        contributions[1] = 0;
    }

    // ---------------------------------------------------------------

    private static bool InExtraction(GameObject target)
    {
        ValuableObject valuable = target.GetComponent<ValuableObject>();
        if (valuable != null)
        {
            return GameInternals.IsInExtraction(valuable);
        }
        ItemValuableBox box = target.GetComponent<ItemValuableBox>();
        return box != null && GameInternals.IsBoxInExtraction(box);
    }

    /// <summary>The first check holding the box, as the haul HUD counts it.</summary>
    private static ExtractionPoint BoxCheck(ItemValuableBox box)
    {
        foreach (ExtractionPoint point in TeamRound.CheckPoints())
        {
            if (point != null && GameInternals.IsBoxInCheck(point, box))
            {
                return point;
            }
        }
        return null;
    }

    private static string TeamName(int team)
    {
        return team == TeamState.Red ? "Rojo" : "Azul";
    }
}
