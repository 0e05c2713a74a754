/*
 * Harmony prefixes route each extraction activation path through TeamExclusiveClaims.TryActivate
 * on the master when exclusive claims are on, and skip the original method when it refuses. The
 * request RPC, the activate RPC and the sender resolve the point from a PhotonView id in their
 * first argument, while ButtonPress gets the point directly. An allowed activation through the
 * three RoundDirector paths also clears the single-active flag. The vanilla ExtractionPointsLock
 * is skipped entirely while exclusive claims are enabled.
 */
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

#nullable enable

namespace TeamWars;

[HarmonyPatch(typeof(RoundDirector), nameof(RoundDirector.RequestExtractionPointActivationRPC))]
internal static class ClaimRequestPatch
{
    /// <summary>
    /// Harmony supplies the original call's arguments as __args, and a false result stops the
    /// original from running.
    /// </summary>
    private static bool Prefix(object[] __args) => CheckClaimGate(__args);

    /// <summary>
    /// Returns true, letting the original run, whenever the gate does not apply: claims off, not
    /// the master, no readable id, or no matching point. Otherwise it returns TryActivate's verdict
    /// for the presser's team.
    /// </summary>
    internal static bool CheckClaimGate(object[] args)
    {
        if (!TeamExclusiveClaims.Enabled || !TeamNetworking.IsMasterSession)
        {
            return true;
        }
        // The first argument must be a boxed int view id. Anything else passes through untouched.
        if (args == null || args.Length == 0 || args[0] is not int viewId)
        {
            return true;
        }
        ExtractionPoint? point = CheckClaimPatch.FindPoint(viewId);
        if (point == null)
        {
            return true;
        }
        bool activating = TeamExclusiveClaims.TryActivate(point, GameInternals.CheckPresserTeam(point));
        if (activating)
        {
            // The flag is cleared only on an allowed activation, so a refused press leaves it as
            // it was.
            GameInternals.ClearSingleActiveFlag();
        }
        return activating;
    }
}

[HarmonyPatch(typeof(RoundDirector), nameof(RoundDirector.ExtractionPointActivateRPC))]
internal static class ClaimActivatePatch
{
    private static bool Prefix(object[] __args) => ClaimRequestPatch.CheckClaimGate(__args);
}

[HarmonyPatch(typeof(RoundDirector), nameof(RoundDirector.ExtractionPointActivate))]
internal static class ClaimSenderPatch
{
    /// <summary>
    /// Makes the same decision as CheckClaimGate, written inline: a refused activation skips the
    /// original, and an allowed one clears the flag first.
    /// </summary>
    private static bool Prefix(object[] __args)
    {
        if (!TeamExclusiveClaims.Enabled || !TeamNetworking.IsMasterSession)
        {
            return true;
        }
        if (__args == null || __args.Length == 0 || __args[0] is not int viewId)
        {
            return true;
        }
        ExtractionPoint? point = CheckClaimPatch.FindPoint(viewId);
        if (point == null)
        {
            return true;
        }
        if (!TeamExclusiveClaims.TryActivate(point, GameInternals.CheckPresserTeam(point)))
        {
            return false;
        }
        GameInternals.ClearSingleActiveFlag();
        return true;
    }
}

internal static class CheckClaimPatch
{
    internal static ExtractionPoint? FindPoint(int viewId)
    {
        // Id 0 is treated as no point. Otherwise the result is null when either the view or its
        // ExtractionPoint component is missing.
        if (viewId == 0)
        {
            return null;
        }
        PhotonView view = PhotonView.Find(viewId);
        return view != null ? view.GetComponent<ExtractionPoint>() : null;
    }
}

[HarmonyPatch(typeof(ExtractionPoint), nameof(ExtractionPoint.ButtonPress))]
internal static class ClaimButtonPatch
{
    private static bool Prefix(ExtractionPoint __instance)
    {
        if (!TeamExclusiveClaims.Enabled || !TeamNetworking.IsMasterSession || __instance == null)
        {
            return true;
        }
        // Unlike the RoundDirector paths, a direct button press does not clear the single-active
        // flag here.
        return TeamExclusiveClaims.TryActivate(
            __instance, GameInternals.CheckPresserTeam(__instance));
    }
}

// With exclusive claims the vanilla press lock is dropped outright: TryActivate is the only
// gate left.
[HarmonyPatch(typeof(RoundDirector), nameof(RoundDirector.ExtractionPointsLock))]
internal static class ClaimLockPatch
{
    private static bool Prefix() => !TeamExclusiveClaims.Enabled;
}
