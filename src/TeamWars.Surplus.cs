/*
 * While a team is held back by the gate, the surplus display on a level's extraction point is
 * overwritten with the full difference between haul and goal, after vanilla's count-up finishes.
 * Private fields are reached through cached field refs. Any exception sets a static flag that
 * turns the display patch off from then on. The tax-return spawn is handed to TeamSurplus.Spawn,
 * whose result decides whether vanilla spawns it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace TeamWars
{
    // While the gate holds a team back, the finished surplus display shows the
    // full difference between haul and goal.
    [HarmonyPatch(typeof(ExtractionPoint), "StateSurplus")]
    internal static class SurplusDisplayPatch
    {
        /// <summary>
        /// Field refs return the field by reference, so Invoke(point) can be both read and
        /// assigned.
        /// </summary>
        private static AccessTools.FieldRef<ExtractionPoint, int> surplusField;
        private static AccessTools.FieldRef<ExtractionPoint, int> animatedField;
        private static AccessTools.FieldRef<ExtractionPoint, bool> doneField;
        private static AccessTools.FieldRef<ExtractionPoint, bool> shopField;
        private static FieldInfo screenField;
        /// <summary>
        /// Once set, nothing shown here clears it, so the display patch stays off after its first
        /// failure.
        /// </summary>
        private static bool lookupFailed;

        private static void Postfix(ExtractionPoint __instance)
        {
            if (TeamGate.Disabled) { return; }
            ExtractionPoint point = __instance;
            if (point == null || lookupFailed || RunManager.instance == null || !SemiFunc.RunIsLevel()) { return; }
            if (HostConfig.Gate == GateMode.Off) { return; }
            try
            {
                EnsureFields();
                // Only non-shop points currently in the "Surplus" state are changed.
                if (lookupFailed || shopField.Invoke(point) || GameInternals.ExtractionStateName(point) != "Surplus") { return; }
                // Waiting for the animated-done flag replaces the final number rather than
                // fighting vanilla's count-up.
                if (!doneField.Invoke(point) || !HeldByGate(point)) { return; }

                // For example, haul 5000 and goal 3000 give 2000; haul 2000 and goal 3000 give
                // 1000, because of Abs.
                int gross = Mathf.Abs(GameInternals.CheckHaul(point) - GameInternals.CheckGoal(point));
                // When both fields already hold the value, nothing is written, so the text is not
                // reset on every call.
                if (gross == surplusField.Invoke(point) && gross == animatedField.Invoke(point)) { return; }
                surplusField.Invoke(point) = gross;
                animatedField.Invoke(point) = gross;
                TMPro.TMP_Text text = screenField.GetValue(point) as TMPro.TMP_Text;
                if (text != null) { text.text = "+$" + SemiFunc.DollarGetString(gross); }
            }
            catch (Exception)
            {
                lookupFailed = true;
            }
        }

        private static void EnsureFields()
        {
            // screenField is assigned last, so a non-null value means every lookup has succeeded.
            if (screenField != null) { return; }
            surplusField = AccessTools.FieldRefAccess<ExtractionPoint, int>("haulSurplus");
            animatedField = AccessTools.FieldRefAccess<ExtractionPoint, int>("haulSurplusAnimated");
            doneField = AccessTools.FieldRefAccess<ExtractionPoint, bool>("haulSurplusAnimatedDone");
            shopField = AccessTools.FieldRefAccess<ExtractionPoint, bool>("isShop");
            screenField = AccessTools.Field(typeof(ExtractionPoint), "haulGoalScreen");
        }

        /// <summary>
        /// Returns true when at least one team that is not wiped is still missing, from the carts
        /// in Carts mode or otherwise from the holder flags.
        /// </summary>
        private static bool HeldByGate(ExtractionPoint point)
        {
            // Wiped flags are refreshed first so the filter below works on current values.
            TeamRound.RefreshWipedFlags();
            List<int> missing;
            if (HostConfig.Gate == GateMode.Carts) { missing = TeamCarts.CartsMissingAt(point); }
            else
            {
                missing = new List<int>();
                TeamCheckConfirm.HolderFlags(point, out bool red, out bool blue);
                if (!red) { missing.Add(TeamState.Red); }
                if (!blue) { missing.Add(TeamState.Blue); }
            }
            // For example, if only red is missing but red is wiped, the list empties and the
            // display is left alone.
            missing.RemoveAll(TeamRound.WipedFilter);
            return missing.Count > 0;
        }
    }

    // Splits the shared surplus between the teams.
    [HarmonyPatch(typeof(ExtractionPoint), "SpawnTaxReturn")]
    internal static class SurplusSplitPatch
    {
        /// <summary>
        /// Outside a level, or with no RunManager, vanilla runs unchanged.
        /// </summary>
        private static bool Prefix(ExtractionPoint __instance)
        {
            if (TeamGate.Disabled) { return true; }
            if (RunManager.instance == null || !SemiFunc.RunIsLevel()) { return true; }
            return TeamSurplus.Spawn(__instance);
        }
    }
}
