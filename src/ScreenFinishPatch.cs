/*
 * Harmony prefix on StaticGrabObject.GrabStarted: grabbing the truck screen during a level, once a
 * team has won, asks networking to close the round, logging why when refused.
 */
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;
using Random = UnityEngine.Random;

namespace TeamWars
{
    /// <summary>Grabbing the truck screen requests the round close once a team has won.</summary>
    [HarmonyPatch(typeof(StaticGrabObject), "GrabStarted")]
    internal static class ScreenFinishPatch
    {
        /// <summary>
        /// Returns void, so the original GrabStarted always runs afterwards.
        /// </summary>
        private static void Prefix(StaticGrabObject __instance)
        {
            if (TeamGate.Disabled) return;
            if (RunManager.instance == null || !SemiFunc.RunIsLevel()) return;
            if (!GameInternals.IsTruckScreen(__instance.gameObject)) return;
            if (TeamRound.Winner() == TeamApi.TeamNone) return;

            string blocker;
            // The first refusal logs its blocker and stops, so the truck hold is checked only when
            // the round can close.
            if (!TeamRound.CanClose(out blocker)) { Plugin.Log("Round finish refused at the truck screen: " + blocker); return; }
            if (!TeamTruckHold.Confirmed(out blocker)) { Plugin.Log("Round finish refused at the truck screen: " + blocker); return; }

            Plugin.Log("Round finish requested at the truck screen");
            // With no networking instance nothing is sent, although the request was already
            // logged.
            TeamNetworking.Instance?.RequestRoundClose();
        }
    }
}
