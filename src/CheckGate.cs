/*
 * A prefix on ExtractionPoint.StateSet gates extraction transitions on the master during a level.
 * It rewrites TaxReturn and Complete between each other depending on surplus and last-check
 * status, holds an Extracting edge while another check is busy, and refuses Warning or Extracting
 * while the carts or holds gate reports teams missing. Each refused edge is recorded in
 * pendingRetries, and each Extracting edge held behind another check goes into queuedExtractions.
 * RetryHeldExtractions works through those records on each call: it releases the queue, aborts
 * lost releases, kicks full Active checks, replays pending edges and re-opens stuck bell tubes.
 * ClearPending wipes all of this shared static state.
 */
using HarmonyLib;
using Photon.Pun;
using System.Collections.Generic;
using System.Reflection.Emit;
using UnityEngine;

#nullable enable

namespace TeamWars;

[HarmonyPatch(typeof(ExtractionPoint), nameof(ExtractionPoint.StateSet))]
internal static class CheckCartGatePatch
{
    /// <summary>
    /// newState is passed by ref so the prefix can redirect the transition, and returning false
    /// cancels it outright.
    /// </summary>
    private static bool Prefix(ExtractionPoint __instance, ref ExtractionPoint.State newState)
    {
        if (TeamGate.Disabled)
        {
            return true;
        }
        if (newState == ExtractionPoint.State.TaxReturn
            && TeamExclusiveClaims.Enabled
            && TeamNetworking.IsMasterSession
            && RunManager.instance != null && SemiFunc.RunIsLevel()
            && __instance != null)
        {
            // The level's last check has no team bank to queue for, so it pays currency instead.
            if (IsLastCheck()
                || TeamExclusiveClaims.IsLastDeliverable(__instance))
            {
                // The pending tax return is cleared before the edge is switched to Complete.
                GameInternals.ClearTaxReturn(__instance);
                string why = IsLastCheck() ? "is the level's last check" : "is its owner's last deliverable check";
                Plugin.Log("Extraction surplus: " + __instance.name + " " + why + ", paying currency instead of a bag");
                newState = ExtractionPoint.State.Complete;
            }
        }
        // This block's last two conditions negate the block above, so a Complete produced there
        // can never be flipped back to TaxReturn. It only fires when the point is currently
        // Extracting and the round surplus is positive.
        if (newState == ExtractionPoint.State.Complete
            && TeamNetworking.IsMasterSession
            && RunManager.instance != null && SemiFunc.RunIsLevel()
            && HostConfig.Gate != GateMode.Off
            && __instance != null
            && GameInternals.TryExtractionState(__instance, out object? curState) && curState is ExtractionPoint.State surplusCurrent
            && surplusCurrent == ExtractionPoint.State.Extracting
            && GameInternals.ExtractionSurplus() > 0
            && !IsLastCheck()
            && !TeamExclusiveClaims.IsLastDeliverable(__instance))
        {
            Plugin.Log("Extraction surplus: " + __instance.name + " Complete -> TaxReturn (pending surplus paid as team bags)");
            newState = ExtractionPoint.State.TaxReturn;
            // TaxReturn is never gated, so the transition is let through at once.
            return true;
        }
        // Only the Warning and Extracting edges go through the queue and the gate below.
        if (newState != ExtractionPoint.State.Warning && newState != ExtractionPoint.State.Extracting)
        {
            return true;
        }
        if (!TeamNetworking.IsMasterSession)
        {
            return true;
        }
        if (RunManager.instance == null || !SemiFunc.RunIsLevel())
        {
            return true;
        }
        if (__instance == null)
        {
            return true;
        }
        if (TeamExclusiveClaims.Enabled && newState == ExtractionPoint.State.Extracting)
        {
            ExtractionPoint? extracting = ExtractingOther(__instance);
            if (extracting != null)
            {
                // Queued points are restarted by RetryQueuedExtractions once no other check is
                // Extracting or in TaxReturn.
                queuedExtractions[__instance] = Time.time;
                // The held point's StateSuccess has just written its own surplus over the round's; the
                // extracting point keeps the one it was let in with until its bag is paid (TaxReturn).
                GameInternals.SetExtractionSurplus(GameInternals.ExtractionStateName(extracting) == "Extracting" ? letInSurplus : 0);
                string queued = "Extraction queue: " + __instance.name + " -> Extracting held, " + extracting.name + " is still extracting";
                // lastRefusal is shared with gate refusals, so an identical message repeated on
                // later attempts is logged only once.
                if (queued != lastRefusal)
                {
                    lastRefusal = queued;
                    Plugin.Log(queued);
                }
                return false;
            }
            // Remembers the surplus present when this point was let into Extracting, for restoring
            // when a later point is held behind it.
            letInSurplus = GameInternals.ExtractionSurplus();
        }
        if (!GateOn())
        {
            return true;
        }
        // GateMissingAt is recomputed on every attempt, so nothing is trusted from an earlier
        // check of the same extraction point.
        List<int> missing = GateMissingAt(__instance);
        // Wiped flags are refreshed first so that DropWiped filters against the current state.
        TeamRound.RefreshWipedFlags();
        DropWiped(__instance, missing);
        if (missing.Count == 0)
        {
            lastRefusal = null;
            // A pending entry is removed only when it was recorded for this same target. For
            // example, a pending Extracting survives when a Warning edge passes.
            if (pendingRetries.TryGetValue(__instance, out ExtractionPoint.State coveredBy) && coveredBy == newState)
            {
                pendingRetries.Remove(__instance);
            }
            Plugin.LogVerbose($"Extraction gate: {__instance.name} -> {newState} allowed (released)");
            return true;
        }
        // Red is labelled Rojo, and every other team id is labelled Azul.
        string who = string.Join(" y ", missing.ConvertAll(team => team == TeamState.Red ? "Rojo" : "Azul").ToArray());
        string line = $"{__instance.name} -> {newState} refused: {who} {GateNoun()} missing ({TeamCheckConfirm.GateDebug(__instance)})";
        // Remember the intended edge so a delayed release completes this extraction itself
        // instead of leaving it parked for good.
        pendingRetries[__instance] = newState;
        if (line != lastRefusal)
        {
            lastRefusal = line;
            Plugin.Log("Extraction held: " + line);
        }
        return false;
    }

    /// <summary>
    /// Every Warning check point whose gate now reports missing teams loses its pending retry and
    /// is driven back to Active. Nothing happens off the master, outside a level or with the gate
    /// off.
    /// </summary>
    public static void AbortReleased()
    {
        if (!TeamNetworking.IsMasterSession)
        {
            return;
        }
        if (RunManager.instance == null || !SemiFunc.RunIsLevel())
        {
            return;
        }
        if (!GateOn())
        {
            return;
        }
        TeamRound.RefreshWipedFlags();
        foreach (ExtractionPoint? point in TeamRound.CheckPoints())
        {
            if (point == null || !GameInternals.TryExtractionState(point, out object? raw) || raw is not ExtractionPoint.State state)
            {
                continue;
            }
            if (state != ExtractionPoint.State.Warning)
            {
                continue;
            }
            List<int> missing = GateMissingAt(point);
            DropWiped(point, missing);
            if (missing.Count == 0)
            {
                continue;
            }
            // The pending entry is dropped so the retry loop does not push the aborted point
            // straight back into Warning.
            pendingRetries.Remove(point);
            Plugin.Log($"Extraction held: {point.name} aborted {state} -> Active (release lost mid-countdown) ({TeamCheckConfirm.GateDebug(point)})");
            GameInternals.DriveExtraction(point, "Active");
        }
    }

    /// <summary>
    /// Runs the queue release, then with the gate on: lost-release aborts, kicks for full Active
    /// points, replays of pending edges, and bell-tube recovery, in that order.
    /// </summary>
    public static void RetryHeldExtractions()
    {
        if (!TeamNetworking.IsMasterSession)
        {
            return;
        }
        if (RunManager.instance == null || !SemiFunc.RunIsLevel())
        {
            return;
        }
        // The queue is released before the gate check, so queued extractions still resume while
        // the gate is off.
        RetryQueuedExtractions();
        if (!GateOn())
        {
            // With the gate off nothing can be pending, so the retry and bell bookkeeping is
            // discarded.
            pendingRetries.Clear();
            ClearBellState();
            return;
        }
        TeamRound.RefreshWipedFlags();
        AbortReleased();
        foreach (ExtractionPoint? point in TeamRound.CheckPoints())
        {
            if (point == null)
            {
                continue;
            }
            if (!GameInternals.IsActiveExtractionState(point))
            {
                continue;
            }
            // Only a point whose haul has reached its goal is kicked. For example, a haul of 3
            // against a goal of 5 is skipped.
            if (GameInternals.CheckHaul(point) < GameInternals.CheckGoal(point))
            {
                continue;
            }
            List<int> missing = GateMissingAt(point);
            DropWiped(point, missing);
            if (missing.Count > 0)
            {
                continue;
            }
            Plugin.Log($"Extraction kick: {point.name} full in Active and released, driving Warning ({TeamCheckConfirm.GateDebug(point)})");
            GameInternals.DriveExtraction(point, "Warning");
        }
        // Entries are copied first because the loop removes from pendingRetries, and changing a
        // Dictionary while enumerating it throws.
        retryScratch.Clear();
        foreach (KeyValuePair<ExtractionPoint, ExtractionPoint.State> entry in pendingRetries)
        {
            retryScratch.Add(entry);
        }
        foreach (KeyValuePair<ExtractionPoint, ExtractionPoint.State> entry in retryScratch)
        {
            ExtractionPoint point = entry.Key;
            ExtractionPoint.State desired = entry.Value;
            if (point == null)
            {
                pendingRetries.Remove(point);
                continue;
            }
            if (!GameInternals.TryExtractionState(point, out object? raw) || raw is not ExtractionPoint.State current)
            {
                continue;
            }
            // The point already reached Success, so the entry is skipped and kept as it is.
            if (desired == ExtractionPoint.State.Warning && current == ExtractionPoint.State.Success)
            {
                continue;
            }
            // A refused Extracting or Complete edge on a point stuck in Warning or Extracting
            // restarts the Warning countdown once the gate clears.
            if (desired == ExtractionPoint.State.Extracting || desired == ExtractionPoint.State.Complete)
            {
                if (current == ExtractionPoint.State.Warning || current == ExtractionPoint.State.Extracting)
                {
                    List<int> missing = GateMissingAt(point);
                    DropWiped(point, missing);
                    if (missing.Count > 0)
                    {
                        continue;
                    }
                    pendingRetries.Remove(point);
                    Plugin.Log($"Extraction retry: {point.name} {current} -> Warning (countdown restarts, release was lost)");
                    GameInternals.DriveExtraction(point, "Warning");
                    continue;
                }
            }
            // The only remaining replayed case is a Warning edge on a point sitting in Surplus.
            if (desired != ExtractionPoint.State.Warning || current != ExtractionPoint.State.Surplus)
            {
                continue;
            }
            List<int> missingWarning = GateMissingAt(point);
            DropWiped(point, missingWarning);
            if (missingWarning.Count > 0)
            {
                continue;
            }
            Plugin.Log($"Extraction retry: {point.name} {current} -> {desired} (released, completing vanilla's own edge)");
            GameInternals.DriveExtraction(point, desired.ToString());
        }
        // activePoints collects this call's Active check points, so bell entries for points that
        // left Active can be pruned afterwards.
        HashSet<ExtractionPoint> activePoints = new HashSet<ExtractionPoint>();
        foreach (ExtractionPoint? point in TeamRound.CheckPoints())
        {
            if (point == null)
            {
                continue;
            }
            if (!GameInternals.IsActiveExtractionState(point))
            {
                continue;
            }
            activePoints.Add(point);
            if (!bellActiveSince.ContainsKey(point))
            {
                bellActiveSince[point] = Time.time;
            }
            // bellReopened is emptied only by ClearBellState, so each point is re-opened at most
            // once until then.
            if (bellReopened.Contains(point))
            {
                continue;
            }
            if (!GameInternals.IsBellStuckShut(point))
            {
                bellStuckStreak[point] = 0;
                continue;
            }
            // Example: Active since t=10 and stuck at t=13 gives 3 seconds, under the 5-second
            // grace, so the streak resets. Stuck again at t=16 gives streak 1, and one more stuck
            // call gives 2, which reaches BellStuckPolls and re-opens the tube.
            float stuckFor = Time.time - bellActiveSince[point];
            if (stuckFor < BellGraceSeconds)
            {
                bellStuckStreak[point] = 0;
                continue;
            }
            int streak = bellStuckStreak.TryGetValue(point, out int prior) ? prior + 1 : 1;
            bellStuckStreak[point] = streak;
            if (streak < BellStuckPolls)
            {
                continue;
            }
            bellStuckStreak[point] = 0;
            bellReopened.Add(point);
            Plugin.Log($"Extraction bell: {point.name} stuck shut in Active ({stuckFor:F0}s in), re-opening");
            GameInternals.ResetTubeSlam(point);
            GameInternals.DriveExtraction(point, "Active");
        }
        // Entries for points no longer Active are dropped, so a later Active stretch starts a
        // fresh grace timer and streak.
        bellScratch.Clear();
        foreach (KeyValuePair<ExtractionPoint, float> entry in bellActiveSince)
        {
            if (entry.Key == null || !activePoints.Contains(entry.Key))
            {
                bellScratch.Add(entry.Key);
            }
        }
        foreach (ExtractionPoint point in bellScratch)
        {
            bellActiveSince.Remove(point);
            bellStuckStreak.Remove(point);
        }
    }

    /// <summary>
    /// The state edge each point was last refused, which the retry loop tries to complete once the
    /// gate clears.
    /// </summary>
    private static readonly Dictionary<ExtractionPoint, ExtractionPoint.State> pendingRetries = new Dictionary<ExtractionPoint, ExtractionPoint.State>();
    private static readonly List<KeyValuePair<ExtractionPoint, ExtractionPoint.State>> retryScratch = new List<KeyValuePair<ExtractionPoint, ExtractionPoint.State>>();
    /// <summary>
    /// Points whose Extracting edge was held behind another busy check, with the time they were
    /// held.
    /// </summary>
    private static readonly Dictionary<ExtractionPoint, float> queuedExtractions = new Dictionary<ExtractionPoint, float>();
    private static readonly List<ExtractionPoint> queueScratch = new List<ExtractionPoint>();
    private static readonly List<ExtractionPoint> bellScratch = new List<ExtractionPoint>();
    private static readonly Dictionary<ExtractionPoint, float> bellActiveSince = new Dictionary<ExtractionPoint, float>();
    private static readonly Dictionary<ExtractionPoint, int> bellStuckStreak = new Dictionary<ExtractionPoint, int>();
    private static readonly HashSet<ExtractionPoint> bellReopened = new HashSet<ExtractionPoint>();
    /// <summary>
    /// The last logged hold or refusal message, used to suppress repeats.
    /// </summary>
    private static string? lastRefusal = null;
    /// <summary>
    /// Surplus captured when the current extracting point was let in. It is written back as the
    /// round surplus while that point is still Extracting.
    /// </summary>
    private static int letInSurplus;

    // How long Active lasts before the bell tube is allowed to count as stuck at all.
    private const float BellGraceSeconds = 5f;
    // How many consecutive sightings of that same stuck state it takes to count as actually
    // stuck rather than a one-frame flip.
    private const int BellStuckPolls = 2;

    /// <summary>
    /// Resets every retry, queue and bell record.
    /// </summary>
    public static void ClearPending()
    {
        pendingRetries.Clear();
        queuedExtractions.Clear();
        queueScratch.Clear();
        ClearBellState();
    }

    // Once no other check is extracting, every queued check still sitting in Warning gets its
    // countdown restarted.
    public static void RetryQueuedExtractions()
    {
        if (queuedExtractions.Count == 0 || !TeamNetworking.IsMasterSession || RunManager.instance == null || !SemiFunc.RunIsLevel())
        {
            return;
        }
        // Passing null makes every check point count, so any check in Extracting or TaxReturn
        // keeps the queue waiting.
        if (ExtractingOther(null) != null)
        {
            return;
        }
        queueScratch.Clear();
        foreach (KeyValuePair<ExtractionPoint, float> entry in queuedExtractions)
        {
            queueScratch.Add(entry.Key);
        }
        foreach (ExtractionPoint point in queueScratch)
        {
            // Every queued entry is removed. Only those still in Warning are restarted, and the
            // rest are simply dropped.
            queuedExtractions.Remove(point);
            if (point == null || GameInternals.ExtractionStateName(point) != "Warning")
            {
                continue;
            }
            Plugin.Log("Extraction queue: " + point.name + " released, restarting its countdown");
            GameInternals.DriveExtraction(point, "Warning");
        }
        queueScratch.Clear();
    }

    private static void ClearBellState()
    {
        bellActiveSince.Clear();
        bellStuckStreak.Clear();
        bellReopened.Clear();
    }

    private static bool GateOn() => HostConfig.Gate != GateMode.Off;

    /// <summary>
    /// Returns the team ids the gate still lacks at this point, from carts or holds depending on
    /// the host's gate mode. With exclusive claims, KeepOwner then adjusts the list for the point's
    /// owner.
    /// </summary>
    private static List<int> GateMissingAt(ExtractionPoint point)
    {
        List<int> missing = HostConfig.Gate == GateMode.Carts
            ? TeamCarts.CartsMissingAt(point)
            : TeamCheckConfirm.MissingHolders(point);
        if (TeamExclusiveClaims.Enabled)
        {
            TeamExclusiveClaims.KeepOwner(point, missing);
        }
        return missing;
    }

    private static string GateNoun() => HostConfig.Gate == GateMode.Carts ? "cart(s)" : "hold(s)";

    /// <summary>
    /// Returns the first check point other than the given one that is Extracting or in TaxReturn,
    /// or null if there is none.
    /// </summary>
    private static ExtractionPoint? ExtractingOther(ExtractionPoint? point)
    {
        foreach (ExtractionPoint? other in TeamRound.CheckPoints())
        {
            if (other != null && other != point && GameInternals.ExtractionStateName(other) is "Extracting" or "TaxReturn")
            {
                return other;
            }
        }
        return null;
    }

    /// <summary>
    /// Removes wiped teams from the missing list, except in carts mode with exclusive claims on a
    /// point that has an owner, where the list is left intact.
    /// </summary>
    private static void DropWiped(ExtractionPoint point, List<int> missing)
    {
        if (HostConfig.Gate == GateMode.Carts
            && TeamExclusiveClaims.Enabled
            && TeamExclusiveClaims.OwnerOf(point) != TeamApi.TeamNone)
        {
            return;
        }
        missing.RemoveAll(TeamRound.WipedFilter);
    }

    private static bool IsLastCheck() => TeamRound.IsLastCheck();
}

[HarmonyPatch(typeof(ExtractionPoint), "StateSetRPC")]
internal static class ActiveTubeResetPatch
{
    /// <summary>
    /// Runs on every peer with no master check, and resets the tube slam whenever an Active state
    /// arrives over RPC.
    /// </summary>
    private static void Postfix(ExtractionPoint __instance, object?[]? __args)
    {
        if (TeamGate.Disabled)
        {
            return;
        }
        if (__args == null || __args.Length == 0 || __args[0]?.ToString() != "Active")
        {
            return;
        }
        if (RunManager.instance == null || !SemiFunc.RunIsLevel())
        {
            return;
        }
        GameInternals.ResetTubeSlam(__instance);
    }
}
