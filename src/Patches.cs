/*
 * Harmony patches that hook game methods and hand each event to the team logic, and each does
 * nothing while TeamGate.Disabled is set. CheckCapacityPatch can stop a valuable from entering the
 * dollar haul list on the master session. It does so when a rival delivers to a claimed check its
 * owner has not fed yet, or when the delivery would push a team's intake at a check over its cap.
 * The postfix then trims and retracks when the valuable did enter the list.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace TeamWars;

[HarmonyPatch(typeof(ItemValuableBox), "AddToExtractionHaulLocal")]
internal static class BoxHaulPatch
{
    private static void Postfix(ItemValuableBox __instance)
    {
        if (TeamGate.Disabled)
        {
            return;
        }
        TeamController.Instance?.PinDeliverer(__instance);
    }
}

[HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "InCartRPC")]
internal static class CartClaimPatch
{
    /// <summary>
    /// Only the move into a cart is forwarded; inCartState false is ignored.
    /// </summary>
    private static void Postfix(PhysGrabObjectImpactDetector __instance, bool inCartState)
    {
        if (TeamGate.Disabled)
        {
            return;
        }
        if (inCartState)
        {
            TeamHaul.MarkIntoTeamCart(__instance);
        }
    }
}

[HarmonyPatch(typeof(ChargingStation), "Start")]
internal static class ChargeStationStartPatch
{
    private static void Postfix(ChargingStation __instance)
    {
        if (TeamGate.Disabled)
        {
            return;
        }
        TeamCharge.OnStationStart(__instance);
    }
}

[HarmonyPatch(typeof(ChargingStation), "ChargeAreaCheck")]
internal static class ChargeStationDrainPatch
{
    /// <summary>
    /// Holds the station value read in Prefix for Postfix. The field is shared by all stations, so
    /// it relies on each Prefix being followed by its own Postfix before another station's check.
    /// </summary>
    private static float beforeFloat;

    private static void Prefix(ChargingStation __instance)
    {
        if (TeamGate.Disabled)
        {
            return;
        }
        if (!SemiFunc.RunIsLevel() || __instance == null)
        {
            return;
        }
        beforeFloat = GameInternals.StationFloat(__instance);
        TeamCharge.BeginDrain(__instance);
    }

    /// <summary>
    /// Postfix uses the same guards as Prefix, so it only runs EndDrain when Prefix recorded a
    /// value and began the drain.
    /// </summary>
    private static void Postfix(ChargingStation __instance)
    {
        if (TeamGate.Disabled)
        {
            return;
        }
        if (!SemiFunc.RunIsLevel() || __instance == null)
        {
            return;
        }
        TeamCharge.EndDrain(__instance, beforeFloat);
    }
}

[HarmonyPatch(typeof(ValuableObject), "AddToDollarHaulList")]
internal static class CheckCapacityPatch
{
    /// <summary>
    /// The last logged veto texts, so the same refusal repeated on later calls is logged once
    /// instead of each time.
    /// </summary>
    private static string lastVeto;
    private static string lastRivalVeto;

    private static bool Prefix(ValuableObject __instance)
    {
        if (TeamGate.Disabled)
        {
            return true;
        }
        // Returning true lets the original method run unchanged, which is the result of every
        // guard here.
        if (__instance == null || !TeamNetworking.IsMasterSession)
        {
            return true;
        }
        if (RunManager.instance == null || !SemiFunc.RunIsLevel())
        {
            return true;
        }
        if (!GameInternals.CheckLatchAvailable())
        {
            return true;
        }
        int soulOwner = TeamSouls.OwnerOf(__instance.gameObject);
        // Valuables a team owns through TeamSouls bypass every intake rule.
        if (soulOwner == TeamState.Red || soulOwner == TeamState.Blue)
        {
            return true;
        }

        if (TeamExclusiveClaims.Enabled && HostConfig.Gate == GateMode.Off && GameInternals.IsInExtraction(__instance))
        {
            ExtractionPoint claimed = TeamExclusiveClaims.ClaimedPointAt(__instance.transform.position);
            if (claimed != null)
            {
                int owner = TeamExclusiveClaims.OwnerOf(claimed);
                int deliverer = TeamHaul.DeliveryTeam(__instance.gameObject);
                // Once the owner has delivered, the point is marked. Later rival deliveries then
                // pass this block and go on to the cap check below.
                if (deliverer == owner)
                {
                    TeamExclusiveClaims.MarkOwnerDelivered(claimed);
                }
                else if (deliverer != TeamApi.TeamNone && !TeamExclusiveClaims.OwnerDelivered(claimed))
                {
                    // Clearing the latch and noting the veto come before returning false, which
                    // skips the original so the valuable never reaches the haul list.
                    GameInternals.ClearCheckLatch(__instance);
                    TeamHaul.NoteVetoed(__instance.gameObject, owner);
                    string message = "Check intake: rival delivery of " + __instance.name + " refused (claimed check not fed by its owner yet)";
                    if (message != lastRivalVeto)
                    {
                        lastRivalVeto = message;
                        Plugin.Log(message);
                    }
                    return false;
                }
            }
        }

        int team = TeamHaul.PreviewTeam(__instance.gameObject);
        if (team != TeamState.Red && team != TeamState.Blue)
        {
            return true;
        }
        ExtractionPoint check = TeamRound.CheckContaining(__instance);
        if (check == null)
        {
            return true;
        }
        int cap = TeamRound.CheckIntakeCap(team);
        if (cap <= 0)
        {
            return true;
        }
        int pending = TeamHaul.PendingForTeamInCheck(team, check);
        // With nothing pending, even a valuable worth more than the cap alone is admitted.
        if (pending <= 0)
        {
            return true;
        }
        int value = (int)GameInternals.ValuableCurrentValue(__instance);
        // Example: cap 1000 and pending 800. A 200 valuable makes 1000 and passes; a 300 one makes
        // 1100 and goes to AdmitsNewcomer.
        if (pending + value <= cap)
        {
            return true;
        }
        string teamName = team == TeamState.Red ? "Rojo" : "Azul";
        if (TeamRound.AdmitsNewcomer(team, check, __instance.gameObject.GetInstanceID(), value))
        {
            Plugin.Log($"Check intake: admit {__instance.name} ({value}) for {teamName} at {pending}/{cap} in {check.name} (best fill, trimming losers)");
            return true;
        }
        GameInternals.ClearCheckLatch(__instance);
        TeamHaul.NoteVetoed(__instance.gameObject, team);
        string veto = $"Check intake: veto {__instance.name} ({value}) for {teamName} at {pending}/{cap} in {check.name}";
        if (veto != lastVeto)
        {
            lastVeto = veto;
            Plugin.Log(veto);
        }
        return false;
    }

    private static void Postfix(ValuableObject __instance)
    {
        if (TeamGate.Disabled)
        {
            return;
        }
        if (__instance == null || !TeamNetworking.IsMasterSession)
        {
            return;
        }
        if (RunManager.instance == null || !SemiFunc.RunIsLevel())
        {
            return;
        }
        List<GameObject> haul = RoundDirector.instance != null ? RoundDirector.instance.dollarHaulList : null;
        // Stops when the prefix vetoed or the original did not add the object, so trimming only
        // follows a real admission.
        if (haul == null || !haul.Contains(__instance.gameObject))
        {
            return;
        }
        // Trimming comes first so Track records the state after losers have been removed.
        TeamRound.TrimIntakeToCaps();
        TeamHaul.Track();
    }
}
