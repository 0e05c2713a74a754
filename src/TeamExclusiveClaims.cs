/*
 * Keeps the table of exclusive extraction claims that decides which team may use each check point,
 * and derives routing, HUD, delivery and tint state from it. The host is the authority:
 * TryActivate gates each point activation and records the claim and its history. Broadcast then
 * sends both as flat arrays, which clients load through Apply and ApplyHistory. Poll, on the host,
 * frees the claims of wiped teams and finished points through ReleaseFinished. Points are keyed by
 * PhotonView ID, so a point without a view is never claimed. Ensure repaints claimed points and
 * map markers with per-renderer property blocks, and Forget resets every table.
 */
using System.Collections.Generic;
using System.Reflection;
using Photon.Pun;
using UnityEngine;

namespace TeamWars;

internal static class TeamExclusiveClaims
{
    /// <summary>
    /// Current claims, mapping view ID to owner (Red, Blue or Shared). The per-team arrays indexed
    /// by owner and the 0-to-Shared walk in HudChecks rely on Red and Blue being 0 and 1.
    /// </summary>
    private static readonly Dictionary<int, int> claims = new();
    /// <summary>
    /// Every team claim ever made, mapping view ID to Red or Blue. Shared claims are not recorded
    /// here and releasing a slot does not remove entries, so this table drives the per-team quota.
    /// </summary>
    private static readonly Dictionary<int, int> claimedEver = new();
    /// <summary>
    /// The owner each point was last painted for, so Ensure repaints a point only when its owner
    /// changes.
    /// </summary>
    private static readonly Dictionary<int, int> painted = new();
    /// <summary>
    /// Reused by Ensure to collect paint entries for removal outside the enumeration of painted.
    /// </summary>
    private static readonly List<int> deadPaintScratch = new();
    /// <summary>
    /// View IDs of points marked by MarkOwnerDelivered; an entry goes away when its claim is
    /// released.
    /// </summary>
    private static readonly HashSet<int> ownerDelivered = new();
    /// <summary>
    /// The last denial per view ID with its expiry time, read by DenyText.
    /// </summary>
    private static readonly Dictionary<int, DenyRec> denies = new();
    /// <summary>
    /// Per team, the time its members were first all seen dead, or -1 while the team is not wiped.
    /// </summary>
    private static readonly float[] wipedSince = { -1f, -1f };
    /// <summary>
    /// Claim value for a point open to both teams, distinct from the team numbers.
    /// </summary>
    public const int Shared = 2;
    /// <summary>
    /// Denial codes, broadcast with the view ID and mapped to announce text in DenyText.
    /// </summary>
    public const int DenyRival = 1;
    public const int DenyBusy = 2;
    public const int DenyTeamless = 3;
    public const int DenyRunning = 4;
    public const int DenySharedBusy = 5;
    public const int DenyQuota = 6;
    /// <summary>
    /// A team wiped for this long loses its claims in ReleaseFinished.
    /// </summary>
    private const float WipeReleaseSeconds = 60f;
    private const BindingFlags AnyField = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    private static FieldInfo buttonField;
    private static FieldInfo mapActiveField, mapUsedField, mapObjectField;
    private static FieldInfo spotlight1Field;
    private static FieldInfo spotlight2Field;
    private static FieldInfo spotColorField;
    private static FieldInfo cancelSoundField;
    private static readonly Color SharedTint = new(0.75f, 0.75f, 0.78f);
    private static readonly Color CompletedTint = new(0.2f, 0.9f, 0.3f);
    /// <summary>
    /// TintRenderer writes whichever of these two color properties a material has.
    /// </summary>
    private static readonly int ColorProperty = Shader.PropertyToID("_Color");
    private static readonly int BaseColorProperty = Shader.PropertyToID("_BaseColor");
    /// <summary>
    /// One block is reused for every renderer; TintRenderer reloads it from each renderer before
    /// writing, so values do not carry over between renderers.
    /// </summary>
    private static readonly MaterialPropertyBlock paintBlock = new();

    public static bool Enabled => !TeamGate.Disabled && HostConfig.ExclusiveChecks;

    public static void Forget()
    {
        claims.Clear();
        claimedEver.Clear();
        painted.Clear();
        denies.Clear();
        ownerDelivered.Clear();
        wipedSince[0] = -1f;
        wipedSince[1] = -1f;
    }

    // Owner team (0/1) of a claimed point, or -1.
    public static int OwnerOf(ExtractionPoint point)
    {
        // A Shared claim also returns TeamNone, so callers see shared points as unowned.
        if (!Enabled || point == null)
        {
            return TeamApi.TeamNone;
        }
        var view = point.GetComponent<PhotonView>();
        // View ID 0 stands for a point with no PhotonView, which is never in the claim table.
        var viewId = view != null ? view.ViewID : 0;
        if (viewId == 0 || !claims.TryGetValue(viewId, out var owner))
        {
            return TeamApi.TeamNone;
        }
        if (owner != TeamState.Red && owner != TeamState.Blue)
        {
            return TeamApi.TeamNone;
        }
        return owner;
    }

    // True when `point` is its owner team's last chance to deliver: no other
    // open point is theirs or shared, and no free point is left they could
    // still claim.
    public static bool IsLastDeliverable(ExtractionPoint point)
    {
        if (!Enabled || point == null)
        {
            return false;
        }
        var owner = OwnerOf(point);
        if (owner != TeamState.Red && owner != TeamState.Blue)
        {
            return false;
        }
        foreach (var other in TeamRound.CheckPoints())
        {
            // Completed points, and the point itself, are no further chance to deliver.
            if (other == null || other == point || GameInternals.ExtractionStateName(other) == "Complete")
            {
                continue;
            }
            var otherId = PointId(other);
            if (otherId != 0 && claims.TryGetValue(otherId, out var otherOwner))
            {
                // A claimed point counts as another chance when it is shared or belongs to the
                // owner; a rival's point does not.
                if (otherOwner == Shared || otherOwner == owner)
                {
                    return false;
                }
            }
            else if (Claimable(other) && ClaimCountEver(owner) < MaxPerTeam())
            {
                // An unclaimed point counts only while it can be claimed and the owner's lifetime
                // claims are below MaxPerTeam: with MaxPerTeam 2 and one past claim, any free
                // claimable point makes this false.
                return false;
            }
        }
        return true;
    }

    public static bool IsLastDeliverableTeam(int team)
    {
        if (!Enabled || (team != TeamState.Red && team != TeamState.Blue))
        {
            return false;
        }

        // First pass: count the open points the team owns or shares. The answer needs exactly one,
        // and a second one ends the search early.
        var opportunities = 0;
        foreach (var point in TeamRound.CheckPoints())
        {
            if (point == null || GameInternals.ExtractionStateName(point) == "Complete")
            {
                continue;
            }
            var id = PointId(point);
            if (id != 0 && claims.TryGetValue(id, out var own))
            {
                if (own != team && own != Shared)
                {
                    continue;
                }
                opportunities++;
                if (opportunities > 1)
                {
                    return false;
                }
            }
        }
        if (opportunities != 1)
        {
            return false;
        }

        // The second pass mirrors TryActivate for each unclaimed, claimable point. While the
        // shared quota has room, the point would turn shared unless another shared check is open;
        // otherwise the team could claim it while under its quota. Any such point means this is
        // not the last chance.
        var sharedAvailable = SharedCount() < SharedQuota();
        foreach (var point in TeamRound.CheckPoints())
        {
            if (point == null || GameInternals.ExtractionStateName(point) == "Complete")
            {
                continue;
            }
            var id = PointId(point);
            // Parsed as (claimed) or (not Claimable); either one skips the point.
            if (id != 0 && claims.TryGetValue(id, out _) || !Claimable(point))
            {
                continue;
            }
            if (sharedAvailable)
            {
                if (!ActiveSharedExists(id))
                {
                    return false;
                }
            }
            else if (ClaimCountEver(team) < MaxPerTeam())
            {
                return false;
            }
        }
        return true;
    }

    // Force missing treasure onto the check owner, trimming every other team's
    // claim. Mutates `missing` in place; leaves it untouched when the point has
    // no team owner.
    public static void KeepOwner(ExtractionPoint point, List<int> missing)
    {
        var owner = OwnerOf(point);
        if (owner != TeamState.Red && owner != TeamState.Blue || missing == null)
        {
            return;
        }
        // Example: missing [0, 1, 1] on a point owned by team 1 becomes [1, 1].
        missing.RemoveAll(team => team != owner);
    }

    // The extraction goal at this point: the owner team's goal, or the shared
    // check goal.
    public static int GoalFor(ExtractionPoint point)
    {
        var owner = OwnerOf(point);
        // Team Goal is indexed by owner, which is valid only for Red or Blue; shared and unowned
        // points use the round's check goal.
        return owner == TeamState.Red || owner == TeamState.Blue
            ? TeamState.Goal[owner]
            : TeamRound.CheckGoal();
    }

    // Owner of the check point closest to a world position, or -1.
    public static int OwnerOfPosition(Vector3 position)
    {
        if (!Enabled)
        {
            return TeamApi.TeamNone;
        }
        return OwnerOf(NearestPoint(position));
    }

    // The point nearest a position when a team owns it, or null.
    public static ExtractionPoint ClaimedPointAt(Vector3 position)
    {
        if (!Enabled)
        {
            return null;
        }
        var point = NearestPoint(position);
        // The nearest point is taken at any distance, and a shared or unclaimed nearest point
        // gives null.
        return OwnerOf(point) == TeamApi.TeamNone ? null : point;
    }

    public static bool OwnerDelivered(ExtractionPoint point)
    {
        return point != null && ownerDelivered.Contains(PointId(point));
    }

    public static void MarkOwnerDelivered(ExtractionPoint point)
    {
        var id = PointId(point);
        // Points without a view ID are not recorded.
        if (id != 0)
        {
            ownerDelivered.Add(id);
        }
    }

    private static ExtractionPoint NearestPoint(Vector3 position)
    {
        ExtractionPoint best = null;
        var bestSqr = float.MaxValue;
        foreach (var point in TeamRound.CheckPoints())
        {
            if (point == null)
            {
                continue;
            }
            var sqr = (point.transform.position - position).sqrMagnitude;
            // Squared distances avoid a square root; on a tie the earlier point stays, and the
            // result is null when no points exist.
            if (sqr < bestSqr)
            {
                bestSqr = sqr;
                best = point;
            }
        }
        return best;
    }

    private static int PointId(ExtractionPoint point)
    {
        var view = point != null ? point.GetComponent<PhotonView>() : null;
        return view != null ? view.ViewID : 0;
    }

    // Host-side activation gate. Returns true to let the activation proceed.
    public static bool TryActivate(ExtractionPoint point, int presserTeam)
    {
        // Clients, and sessions with claims off, do not gate activation; only the host decides.
        if (!Enabled || !TeamNetworking.IsMasterSession || point == null)
        {
            return true;
        }
        // Free finished or wiped slots first so they cannot block this press.
        ReleaseFinished();

        var view = point.GetComponent<PhotonView>();
        var viewId = view != null ? view.ViewID : 0;
        if (viewId == 0)
        {
            // A point without a PhotonView cannot be keyed and is left ungated.
            return true;
        }

        if (claims.TryGetValue(viewId, out var owner))
        {
            // A shared point accepts any presser, including one without a team.
            if (owner == Shared)
            {
                return true;
            }
            if (presserTeam == owner)
            {
                return true;
            }
            Deny(point, viewId, presserTeam, DenyRival, "claimed by the other team");
            return false;
        }

        // An unclaimed point that is already running is refused rather than claimed mid-run.
        if (!Claimable(point))
        {
            Deny(point, viewId, presserTeam, DenyRunning, "already running");
            return false;
        }

        var quota = SharedQuota();
        var shared = SharedCount();
        // While the shared quota has room, the next fresh activation turns shared whatever the
        // presser's team, and is refused while another shared check besides this one is still
        // open. Example: 5 checks give a quota of 1, so the first fresh activation is shared and
        // later ones become team claims.
        if (shared < quota)
        {
            if (ActiveSharedExists(viewId))
            {
                Deny(point, viewId, presserTeam, DenySharedBusy, "another shared check still active");
                return false;
            }
            claims[viewId] = Shared;
            Plugin.Log(
                $"Exclusive checks: {point.name} activates shared ({shared + 1}/{quota} shared)");
            Broadcast();
            return true;
        }

        if (presserTeam != TeamState.Red && presserTeam != TeamState.Blue)
        {
            Deny(point, viewId, presserTeam, DenyTeamless, "no team yet (pick one first)");
            return false;
        }

        // The quota counts lifetime claims, so completed and released claims still use it up.
        if (ClaimCountEver(presserTeam) >= MaxPerTeam())
        {
            Deny(point, viewId, presserTeam, DenyQuota, "team claim quota reached");
            return false;
        }

        // A team holds at most one current claim: any current entry with the presser's team
        // refuses another.
        foreach (var other in claims.Values)
        {
            if (other == presserTeam)
            {
                Deny(point, viewId, presserTeam, DenyBusy, "team already holds an active check");
                return false;
            }
        }
        // The claim is recorded both as a current claim and in the lifetime history before
        // broadcasting.
        claims[viewId] = presserTeam;
        claimedEver[viewId] = presserTeam;
        Plugin.Log(
            $"Exclusive checks: {point.name} claimed by {(presserTeam == TeamState.Red ? "Rojo" : "Azul")} ({ClaimCountEver(presserTeam)}/{MaxPerTeam()} quota)");
        Broadcast();
        return true;
    }

    // One shared check is allowed when there is a single point or the total
    // point count is odd; none otherwise.
    private static int SharedQuota()
    {
        var total = TeamRound.CheckTotal();
        // Examples: 0 or 1 checks give 1, 4 checks give 0, 5 checks give 1.
        return total <= 1 ? 1 : (total % 2 != 0 ? 1 : 0);
    }

    public static int MaxPerTeam()
    {
        // Integer division: with TeamSlots at 2, 5 checks give 2 per team and a single check gives
        // 0.
        return TeamRound.CheckTotal() / TeamState.TeamSlots;
    }

    public static int ClaimCountEver(int team)
    {
        if (team != TeamState.Red && team != TeamState.Blue)
        {
            return 0;
        }
        var count = 0;
        // Counts the lifetime history, not the current claims.
        foreach (var owner in claimedEver.Values)
        {
            if (owner == team)
            {
                count++;
            }
        }
        return count;
    }

    public static bool TeamDone(int team)
    {
        if (!Enabled || team != TeamState.Red && team != TeamState.Blue)
        {
            return false;
        }
        // A zero quota never counts as done; otherwise the full quota must already have been
        // claimed.
        if (MaxPerTeam() <= 0 || ClaimCountEver(team) < MaxPerTeam())
        {
            return false;
        }
        // Done only when no current claim of the team sits on an existing, uncompleted point; a
        // missing point does not block.
        foreach (var claim in claims)
        {
            if (claim.Value != team)
            {
                continue;
            }
            var point = FindPoint(claim.Key);
            if (point != null && GameInternals.ExtractionStateName(point) != "Complete")
            {
                return false;
            }
        }
        return true;
    }

    private static int SharedCount()
    {
        var count = 0;
        // Counts current shared entries; ReleaseFinished leaves shared claims in place, so they
        // keep counting until Forget or Apply replaces the table.
        foreach (var owner in claims.Values)
        {
            if (owner == Shared)
            {
                count++;
            }
        }
        return count;
    }

    private static bool ActiveSharedExists(int exceptId)
    {
        foreach (var claim in claims)
        {
            // exceptId lets a caller ignore the point it is considering.
            if (claim.Value != Shared || claim.Key == exceptId)
            {
                continue;
            }
            var point = FindPoint(claim.Key);
            if (point != null && GameInternals.ExtractionStateName(point) != "Complete")
            {
                return true;
            }
        }
        return false;
    }

    private static bool Claimable(ExtractionPoint point)
    {
        // The active test runs before the live test, so a point reporting both is claimable; any
        // other state except Complete is claimable too.
        if (GameInternals.IsActiveExtractionState(point))
        {
            return true;
        }
        if (GameInternals.IsLiveExtractionState(point))
        {
            return false;
        }
        return GameInternals.ExtractionStateName(point) != "Complete";
    }

    private static void Deny(ExtractionPoint point, int viewId, int presserTeam, int code, string reason)
    {
        // Records the denial locally, tells clients through the network instance and plays the
        // point's cancel sound. The sound field is looked up once, and sound errors are logged
        // without undoing the denial.
        Plugin.Log($"Exclusive checks: activation denied on {point.name} ({reason})");
        NoteDeny(viewId, code);
        TeamNetworking.Instance?.BroadcastClaimDeny(viewId, code);
        try
        {
            cancelSoundField ??= typeof(ExtractionPoint).GetField("soundCancel", AnyField);
            if (cancelSoundField?.GetValue(point) is Sound sound)
            {
                sound.Play(point.transform.position, 1f, 1f, 1f, 1f);
            }
        }
        catch (System.Exception ex)
        {
            Plugin.Log("Exclusive checks deny sound failed: " + ex.Message);
        }
    }

    public static void NoteDeny(int viewId, int code)
    {
        if (viewId == 0)
        {
            return;
        }
        // Lasts three seconds and overwrites any earlier denial for the same point.
        denies[viewId] = new DenyRec { Code = code, Until = Time.time + 3f };
    }

    // Announce text for a point whose activation was denied in the last few
    // seconds.
    public static bool DenyText(ExtractionPoint point, out string text)
    {
        text = null;
        if (!Enabled || point == null)
        {
            return false;
        }
        var view = point.GetComponent<PhotonView>();
        var viewId = view != null ? view.ViewID : 0;
        if (viewId == 0 || !denies.TryGetValue(viewId, out var rec))
        {
            return false;
        }
        // Expired entries are removed here, when read, rather than by a timer.
        if (Time.time > rec.Until)
        {
            denies.Remove(viewId);
            return false;
        }
        switch (rec.Code)
        {
            case DenyRival: text = "OCUPADO POR EL RIVAL"; break;
            case DenyBusy: text = "YA TENES UN CHECK ACTIVO"; break;
            case DenyTeamless: text = "SIN EQUIPO"; break;
            case DenyRunning: text = "CHECK YA EN MARCHA"; break;
            case DenySharedBusy: text = "COMPARTIDO EN MARCHA"; break;
            case DenyQuota: text = "CUPO LLENO"; break;
            // An unknown code shows no text.
            default: return false;
        }
        return true;
    }

    // Host-side: free slots whose wipe timer expired or whose check completed.
    public static void Poll()
    {
        if (!Enabled || !TeamNetworking.IsMasterSession)
        {
            return;
        }
        // Broadcasts only when a slot was freed.
        if (ReleaseFinished())
        {
            Broadcast();
        }
    }

    private static bool ReleaseFinished()
    {
        // With no claims there is nothing to free, and wipe timers are not updated.
        if (claims.Count == 0)
        {
            return false;
        }
        var now = Time.time;
        // Update wipe timers first.
        for (var team = 0; team < TeamState.TeamSlots; team++)
        {
            // A team counts as wiped when it has members but none alive. The start time is kept
            // until someone lives again, and a team with no members resets as well.
            if (TeamState.TeamCount(team) > 0 && TeamRound.LivingCount(team) == 0)
            {
                if (wipedSince[team] < 0f)
                {
                    wipedSince[team] = now;
                    Plugin.Log($"Exclusive checks: {(team == TeamState.Red ? "Rojo" : "Azul")} wiped, slot frees in {(int)WipeReleaseSeconds}s");
                }
            }
            else
            {
                wipedSince[team] = -1f;
            }
        }
        var releaseScratch = new List<int>();
        foreach (var claim in claims)
        {
            // Only team claims are examined; shared claims stay in the table.
            if (claim.Value != TeamState.Red && claim.Value != TeamState.Blue)
            {
                continue;
            }
            // Example: a team wiped at time 100 has its claims freed on the first poll at or after
            // time 160.
            if (wipedSince[claim.Value] >= 0f && now - wipedSince[claim.Value] >= WipeReleaseSeconds)
            {
                Plugin.Log($"Exclusive checks: {(claim.Value == TeamState.Red ? "Rojo" : "Azul")} wiped for {(int)WipeReleaseSeconds}s, slot freed");
                releaseScratch.Add(claim.Key);
                continue;
            }
            var point = FindPoint(claim.Key);
            // A claim is also freed when its point is no longer among the check points or has
            // completed.
            if (point == null || GameInternals.ExtractionStateName(point) == "Complete")
            {
                releaseScratch.Add(claim.Key);
            }
        }
        // Removal happens after the enumeration because a dictionary cannot change while it is
        // being enumerated; claimedEver is kept so the quota still counts the freed claim.
        foreach (var id in releaseScratch)
        {
            claims.Remove(id);
            painted.Remove(id);
            ownerDelivered.Remove(id);
            var point = FindPoint(id);
            if (point != null)
            {
                ClearPaint(point);
            }
            Plugin.Log("Exclusive checks: slot freed");
        }
        return releaseScratch.Count > 0;
    }

    private static ExtractionPoint FindPoint(int viewId)
    {
        if (viewId == 0)
        {
            return null;
        }
        // Linear search over the round's check points by PhotonView ID; returns null when none
        // matches or the ID is 0.
        foreach (var point in TeamRound.CheckPoints())
        {
            if (point == null)
            {
                continue;
            }
            var view = point.GetComponent<PhotonView>();
            if (view != null && view.ViewID == viewId)
            {
                return point;
            }
        }
        return null;
    }

    // Routing target for a team: its own claimed point first; a team that has
    // finished its claims takes the nearest usable point; otherwise the nearest
    // shared point.
    public static ExtractionPoint RoutePoint(int team, Vector3 origin)
    {
        if (!Enabled)
        {
            return null;
        }
        // The team's own claim excludes extracting states, so a point that is already extracting
        // is not chosen as the route.
        var own = ClaimedPoint(team, shared: false, includeExtracting: false, origin: origin);
        if (own != null)
        {
            return own;
        }
        // A team that has used its whole quota and has no open claim is routed to the nearest
        // usable point, whoever holds it.
        if ((team == TeamState.Red || team == TeamState.Blue) && TeamDone(team))
        {
            return NearestUsableAny(origin);
        }
        // Otherwise the route is the nearest usable shared point, or null when there is none.
        return ClaimedPoint(
            TeamApi.TeamNone, shared: true, includeExtracting: false, origin: origin);
    }

    // Nearest usable point, claimed or not: the route for a team that has
    // finished its claims.
    private static ExtractionPoint NearestUsableAny(Vector3 origin)
    {
        ExtractionPoint best = null;
        var bestSqr = float.MaxValue;
        foreach (var point in TeamRound.CheckPoints())
        {
            if (point == null || !UsablePoint(point, false))
            {
                continue;
            }
            var sqr = (point.transform.position - origin).sqrMagnitude;
            if (sqr < bestSqr)
            {
                bestSqr = sqr;
                best = point;
            }
        }
        return best;
    }

    // Own claimed point, nearest to the local player.
    public static ExtractionPoint OwnPoint(int team, bool includeExtracting)
    {
        return ClaimedPoint(team, false, includeExtracting, LocalPosition());
    }

    // Shared claimed point, nearest to the local player.
    public static ExtractionPoint SharedPoint(bool includeExtracting)
    {
        return ClaimedPoint(TeamApi.TeamNone, true, includeExtracting, LocalPosition());
    }

    // Every uncompleted claimed check with its owner, followed by unclaimed
    // checks that hold value or are live, with owner -1.
    internal static List<(ExtractionPoint Point, int Owner)> HudChecks()
    {
        var result = new List<(ExtractionPoint, int)>();
        if (!Enabled)
        {
            return result;
        }
        // Red, then Blue, then shared claims.
        for (var owner = 0; owner <= Shared; owner++)
        {
            // Walking owners from 0 to Shared relies on Red and Blue being 0 and 1; within one
            // owner, the order follows the dictionary's enumeration.
            foreach (var claim in claims)
            {
                if (claim.Value != owner)
                {
                    continue;
                }
                var point = FindPoint(claim.Key);
                if (point == null || GameInternals.ExtractionStateName(point) == "Complete")
                {
                    continue;
                }
                result.Add((point, owner));
            }
        }
        // Unclaimed points that hold value or are live.
        var unmarked = new List<ExtractionPoint>();
        foreach (var point in TeamRound.CheckPoints())
        {
            if (point == null
                || GameInternals.ExtractionStateName(point) == "Complete"
                || IsKnown(point))
            {
                continue;
            }
            // An unclaimed point is listed when its tray holds value or it is running.
            if (GameInternals.CheckTrayValue(point) > 0 || GameInternals.IsLiveExtractionState(point))
            {
                unmarked.Add(point);
            }
        }
        // Stable order by position so the HUD does not jitter.
        unmarked.Sort((left, right) =>
        {
            // Ordered by x, then by z, both ascending.
            var c = left.transform.position.x.CompareTo(right.transform.position.x);
            return c != 0 ? c : left.transform.position.z.CompareTo(right.transform.position.z);
        });
        foreach (var point in unmarked)
        {
            result.Add((point, TeamApi.TeamNone));
        }
        return result;
    }

    private static bool IsKnown(ExtractionPoint point)
    {
        // A point counts as known under any claim, team or shared.
        foreach (var viewId in claims.Keys)
        {
            if (FindPoint(viewId) == point)
            {
                return true;
            }
        }
        return false;
    }

    // Nearest usable point claimed by a team, or by nobody in particular
    // (shared) when `shared` is set.
    private static ExtractionPoint ClaimedPoint(int team, bool shared, bool includeExtracting, Vector3 origin)
    {
        if (!Enabled)
        {
            return null;
        }
        ExtractionPoint best = null;
        var bestSqr = float.MaxValue;
        foreach (var claim in claims)
        {
            // In shared mode only Shared entries match. In team mode the team must be Red or Blue
            // and equal the entry, so TeamNone with shared false finds nothing.
            if (shared
                ? claim.Value != Shared
                : claim.Value != team || (team != TeamState.Red && team != TeamState.Blue))
            {
                continue;
            }
            var point = FindPoint(claim.Key);
            if (point == null || !UsablePoint(point, includeExtracting))
            {
                continue;
            }
            var sqr = (point.transform.position - origin).sqrMagnitude;
            if (sqr < bestSqr)
            {
                bestSqr = sqr;
                best = point;
            }
        }
        return best;
    }

    private static bool UsablePoint(ExtractionPoint point, bool includeExtracting)
    {
        var state = GameInternals.ExtractionStateName(point);
        // Usable states are matched by name; the extracting states are added only on request.
        if (state == "Active" || state == "Warning"
            || state == "Surplus" || state == "Success")
        {
            return true;
        }
        if (!includeExtracting)
        {
            return false;
        }
        return state == "Extracting" || state == "TaxReturn"
            || state == "Cancel";
    }

    private static Vector3 LocalPosition()
    {
        // Falls back to the world origin when no player controller exists.
        return PlayerController.instance != null ? PlayerController.instance.transform.position : Vector3.zero;
    }

    // In a level, paint every claimed point and its map marker, clear the paint
    // of released points and tint the markers of completed points.
    public static void Ensure()
    {
        if (!Enabled || !SemiFunc.RunIsLevel())
        {
            return;
        }
        // The field handles must be loaded before TintMapMarker reads mapActiveField.
        InitPaintFields();

        foreach (var claim in claims)
        {
            var owner = claim.Value;
            if (owner != TeamState.Red && owner != TeamState.Blue && owner != Shared)
            {
                continue;
            }
            var point = FindPoint(claim.Key);
            if (point == null)
            {
                continue;
            }
            // The map marker is tinted on every call, while the model is repainted only when the
            // painted owner differs.
            TintMapMarker(point, ColorFor(owner));
            if (!painted.TryGetValue(claim.Key, out var prev) || prev != owner)
            {
                painted[claim.Key] = owner;
                Paint(point, owner);
            }
        }
        // Clear points that lost their claim so their tint doesn't linger.
        deadPaintScratch.Clear();
        // Any painted entry whose claim is gone or holds another value is cleared, which keeps
        // painted in step with claims.
        foreach (var paint in painted)
        {
            if (!claims.TryGetValue(paint.Key, out var owner)
                || owner != TeamState.Red && owner != TeamState.Blue && owner != Shared)
            {
                deadPaintScratch.Add(paint.Key);
            }
        }
        foreach (var dead in deadPaintScratch)
        {
            painted.Remove(dead);
            var point = FindPoint(dead);
            if (point != null)
            {
                ClearPaint(point);
            }
        }
        // Completed points get the completed tint on their used-map floors.
        TintCompletedMapMarkers();
    }

    private static Color ColorFor(int owner)
    {
        // Any owner other than Red or Blue, Shared included, gets SharedTint.
        return owner switch
        {
            TeamState.Blue => new Color(0.2f, 0.45f, 1f),
            TeamState.Red => new Color(0.9f, 0.15f, 0.12f),
            _ => SharedTint,
        };
    }

    private static void Paint(ExtractionPoint point, int owner)
    {
        var color = ColorFor(owner);
        try
        {
            InitPaintFields();
            // Team claims tint every model renderer of the point; shared claims tint only the
            // button renderer.
            if (owner == TeamState.Red || owner == TeamState.Blue)
            {
                foreach (var renderer in point.GetComponentsInChildren<Renderer>(true))
                {
                    if (IsModelRenderer(renderer))
                    {
                        TintRenderer(renderer, color);
                    }
                }
            }
            else
            {
                TintRenderer(buttonField?.GetValue(point) as Renderer, color);
            }
            var spot1 = spotlight1Field?.GetValue(point) as Light;
            var spot2 = spotlight2Field?.GetValue(point) as Light;
            if (spot1 != null)
            {
                spot1.color = color;
            }
            if (spot2 != null)
            {
                spot2.color = color;
            }
            // The spotlights and the stored spotlight color take the owner color in both cases.
            spotColorField?.SetValue(point, color);
            var label = owner == TeamState.Blue ? "Azul" : owner == TeamState.Red ? "Rojo" : "compartido";
            Plugin.Log($"Exclusive checks: {point.name} tinted {label}");
        }
        catch (System.Exception ex)
        {
            Plugin.Log("Exclusive checks tint failed: " + ex.Message);
        }
    }

    private static void InitPaintFields()
    {
        // buttonField doubles as the loaded flag for all seven handles.
        if (buttonField != null)
        {
            return;
        }
        buttonField = typeof(ExtractionPoint).GetField("button", AnyField);
        spotlight1Field = typeof(ExtractionPoint).GetField("spotlight1", AnyField);
        spotlight2Field = typeof(ExtractionPoint).GetField("spotlight2", AnyField);
        spotColorField = typeof(ExtractionPoint).GetField("spotLightColor", AnyField);
        mapActiveField = typeof(ExtractionPoint).GetField("mapActive", AnyField);
        mapUsedField = typeof(ExtractionPoint).GetField("mapUsed", AnyField);
        mapObjectField = typeof(DirtFinderMapFloor).GetField("MapObject", AnyField);
    }

    private static bool IsModelRenderer(Renderer renderer)
    {
        if (renderer == null || !renderer.enabled || renderer is ParticleSystemRenderer)
        {
            return false;
        }
        var name = renderer.name;
        // Floor tiles and the extraction area are excluded by name, and renderers on the engine's
        // default material are skipped.
        if (name.StartsWith("Floor 1x1") || name == "ExtractionArea")
        {
            return false;
        }
        var mat = renderer.sharedMaterial;
        return mat != null && mat.name != "Default-Material";
    }

    // Owner color for this check's map marker, tracking claim/release.
    private static void TintMapMarker(ExtractionPoint point, Color color)
    {
        TintMapFloors(mapActiveField, point, color);
    }

    private static void TintCompletedMapMarkers()
    {
        if (mapUsedField == null)
        {
            return;
        }
        foreach (var point in TeamRound.CheckPoints())
        {
            if (point == null || GameInternals.ExtractionStateName(point) != "Complete")
            {
                continue;
            }
            TintMapFloors(mapUsedField, point, CompletedTint);
        }
    }

    private static void TintMapFloors(FieldInfo field, ExtractionPoint point, Color color)
    {
        if (field == null || mapObjectField == null)
        {
            return;
        }
        var floors = field.GetValue(point) as DirtFinderMapFloor[];
        if (floors == null)
        {
            return;
        }
        foreach (var floor in floors)
        {
            if (floor == null)
            {
                continue;
            }
            if (mapObjectField.GetValue(floor) is not MapObject mapObject || mapObject == null)
            {
                continue;
            }
            foreach (var renderer in mapObject.GetComponentsInChildren<Renderer>(true))
            {
                TintRenderer(renderer, color);
            }
        }
    }

    private static void TintRenderer(Renderer renderer, Color color)
    {
        if (renderer == null)
        {
            return;
        }
        var mat = renderer.sharedMaterial;
        if (mat == null)
        {
            return;
        }
        // Reads the renderer's current block first so other overrides survive, then sets whichever
        // of _Color and _BaseColor the shared material has. The shared material itself is not
        // changed, so other objects using it keep their look.
        renderer.GetPropertyBlock(paintBlock);
        var any = false;
        if (mat.HasProperty(ColorProperty))
        {
            paintBlock.SetColor(ColorProperty, color);
            any = true;
        }
        if (mat.HasProperty(BaseColorProperty))
        {
            paintBlock.SetColor(BaseColorProperty, color);
            any = true;
        }
        // A material with neither property gets no block written.
        if (any)
        {
            renderer.SetPropertyBlock(paintBlock);
        }
    }

    private static void ClearPaint(ExtractionPoint point)
    {
        try
        {
            InitPaintFields();
            foreach (var renderer in point.GetComponentsInChildren<Renderer>(true))
            {
                if (IsModelRenderer(renderer))
                {
                    ClearRenderer(renderer);
                }
            }
            // The button is cleared separately because shared claims tint it even when
            // IsModelRenderer rejects it.
            ClearRenderer(buttonField?.GetValue(point) as Renderer);
            // Clears only the active map marker; the completed tint on used floors is not touched.
            ClearMapMarker(point);
        }
        catch (System.Exception ex)
        {
            Plugin.Log("Exclusive checks tint clear failed: " + ex.Message);
        }
    }

    // Removes the tint from the map-camera marker.
    private static void ClearMapMarker(ExtractionPoint point)
    {
        if (mapActiveField == null || mapObjectField == null)
        {
            return;
        }
        var floors = mapActiveField.GetValue(point) as DirtFinderMapFloor[];
        if (floors == null)
        {
            return;
        }
        foreach (var floor in floors)
        {
            if (floor == null)
            {
                continue;
            }
            if (mapObjectField.GetValue(floor) is not MapObject mapObject || mapObject == null)
            {
                continue;
            }
            foreach (var renderer in mapObject.GetComponentsInChildren<Renderer>(true))
            {
                ClearRenderer(renderer);
            }
        }
    }

    private static void ClearRenderer(Renderer renderer)
    {
        if (renderer != null)
        {
            // Passing null removes every property override on the renderer, not only the tint.
            renderer.SetPropertyBlock(null);
        }
    }

    // Sends the claim table and the claim history to every client.
    private static void Broadcast()
    {
        // Claims are sent before history, both as flat arrays.
        TeamNetworking.Instance?.BroadcastClaims(Snapshot());
        TeamNetworking.Instance?.BroadcastHistory(HistorySnapshot());
    }

    public static int[] Snapshot()
    {
        // Flattens the table to ID and owner pairs: {101: 0, 205: 2} gives [101, 0, 205, 2].
        var list = new List<int>(claims.Count * 2);
        foreach (var claim in claims)
        {
            list.Add(claim.Key);
            list.Add(claim.Value);
        }
        return list.ToArray();
    }

    public static void Apply(int[] payload)
    {
        if (payload == null)
        {
            return;
        }
        // The table is replaced wholesale; pairs with any other owner value are dropped, and a
        // trailing odd element is ignored.
        claims.Clear();
        for (var i = 0; i + 1 < payload.Length; i += 2)
        {
            var team = payload[i + 1];
            if (team == TeamState.Red || team == TeamState.Blue || team == Shared)
            {
                claims[payload[i]] = team;
            }
        }
    }

    public static int[] HistorySnapshot()
    {
        var list = new List<int>(claimedEver.Count * 2);
        foreach (var item in claimedEver)
        {
            list.Add(item.Key);
            list.Add(item.Value);
        }
        return list.ToArray();
    }

    public static void ApplyHistory(int[] payload)
    {
        if (payload == null)
        {
            return;
        }
        claimedEver.Clear();
        for (var i = 0; i + 1 < payload.Length; i += 2)
        {
            var owner = payload[i + 1];
            // History keeps only Red and Blue entries, matching what TryActivate records.
            if (owner is TeamState.Red or TeamState.Blue)
            {
                claimedEver[payload[i]] = owner;
            }
        }
    }

    private static ExtractionPoint CurrentPoint()
    {
        if (RoundDirector.instance == null)
        {
            return null;
        }
        try
        {
            // The vanilla current point, read through a field handle cached once; returns null
            // without a RoundDirector.
            currentPointField ??= typeof(RoundDirector).GetField("extractionPointCurrent", AnyField);
            return currentPointField?.GetValue(RoundDirector.instance) as ExtractionPoint;
        }
        catch (System.Exception ex)
        {
            Plugin.Log("Exclusive checks current point failed: " + ex.Message);
            return null;
        }
    }

    private static FieldInfo reviveTargetField;
    private static FieldInfo reviveHeadField;
    private static FieldInfo currentPointField;

    // The check that counts for this revive: the check nearest the downed
    // player's head. Falls back to the round's current check.
    internal static ExtractionPoint RelevantReviveCheck(ItemReviveItem item)
    {
        // The fallback is computed first so that every exit, including errors, returns the round's
        // current check.
        var fallback = CurrentPoint();
        if (!Enabled || RoundDirector.instance == null)
        {
            return fallback;
        }
        try
        {
            reviveTargetField ??= typeof(ItemReviveItem).GetField("playerTarget", AnyField);
            reviveHeadField ??= typeof(PlayerAvatar).GetField("playerDeathHead", AnyField);
            // Follows the item's target avatar to its death head; with no target or no head, the
            // fallback is used.
            var target = reviveTargetField?.GetValue(item) as PlayerAvatar;
            var head = target != null ? reviveHeadField?.GetValue(target) as PlayerDeathHead : null;
            if (head == null || head.transform == null)
            {
                return fallback;
            }
            return NearestCheck(head.transform.position, fallback);
        }
        catch (System.Exception ex)
        {
            Plugin.Log("Exclusive checks revive target failed: " + ex.Message);
            return fallback;
        }
    }

    /// <summary>
    /// Same lookup for an avatar given directly; the UpdatePlayerTarget rewrite passes its argument
    /// 1 here.
    /// </summary>
    internal static ExtractionPoint RelevantReviveCheckFor(PlayerAvatar avatar)
    {
        var fallback = CurrentPoint();
        if (!Enabled || RoundDirector.instance == null)
        {
            return fallback;
        }
        try
        {
            reviveHeadField ??= typeof(PlayerAvatar).GetField("playerDeathHead", AnyField);
            var head = avatar != null ? reviveHeadField?.GetValue(avatar) as PlayerDeathHead : null;
            if (head == null || head.transform == null)
            {
                return fallback;
            }
            return NearestCheck(head.transform.position, fallback);
        }
        catch (System.Exception ex)
        {
            Plugin.Log("Exclusive checks revive target failed: " + ex.Message);
            return fallback;
        }
    }

    private static ExtractionPoint NearestCheck(Vector3 position, ExtractionPoint fallback)
    {
        // bestSqr starts at MaxValue, so any existing check replaces the fallback; the fallback is
        // returned only when no check is found.
        var best = fallback;
        var bestSqr = float.MaxValue;
        foreach (var point in TeamRound.CheckPoints())
        {
            if (point == null)
            {
                continue;
            }
            var sqr = (point.transform.position - position).sqrMagnitude;
            if (sqr < bestSqr)
            {
                bestSqr = sqr;
                best = point;
            }
        }
        return best;
    }

    /// <summary>
    /// Code is one of the deny constants; Until is the Time.time after which DenyText discards the
    /// entry.
    /// </summary>
    private sealed class DenyRec
    {
        public int Code;
        public float Until;
    }
}
