using HarmonyLib;
using UnityEngine;

namespace TeamWars
{
    // While the truck gate is active and not yet confirmed, the local player
    // may not grab the truck screen.
    [HarmonyPatch(typeof(PhysGrabber), "StartGrabbingPhysObject")]
    internal static class TruckGrabBlockPatch
    {
        private static bool Prefix(PhysGrabber __instance)
        {
            if (TeamGate.Disabled) { return true; }
            if (!TeamTruckHold.GateActive()) { return true; }
            // A confirmed truck lets every grab through, including grabs on the screen.
            if (TeamTruckHold.Confirmed(out _)) { return true; }
            // Only the local player's grabs are refused; other players' grabbers are left to their
            // own clients.
            if (!GameInternals.IsLocalGrabber(__instance)) { return true; }
            if (!TeamTruckHold.AimingAtScreen(__instance)) { return true; }
            Plugin.Log("Truck screen grab refused: waiting for both teams (no lock engaged)");
            return false;
        }
    }
}
