using HarmonyLib;

namespace TeamWars
{
    // Remembers who delivered a valuable once it joins the haul list.
    [HarmonyPatch(typeof(ValuableObject), "AddToDollarHaulList")]
    internal static class ValuableHaulPatch
    {
        private static void Postfix(ValuableObject __instance)
        {
            if (TeamGate.Disabled) { return; }
            // The null check skips pinning while the controller does not exist, so such a valuable
            // has no deliverer recorded.
            TeamController.Instance?.PinDeliverer(__instance);
        }
    }

    // A valuable only breaks where team ownership allows the damage.
    [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "Break")]
    internal static class ValuableProtectionPatch
    {
        private static bool Prefix(PhysGrabObjectImpactDetector __instance)
        {
            if (TeamGate.Disabled) { return true; }
            // Returning false skips vanilla Break entirely, so the valuable stays intact.
            return TeamOwnership.AllowsDamage(__instance);
        }
    }
}
