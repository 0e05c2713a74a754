/*
 * Keeps the truck screen from advancing to the next level until the team round can close and the
 * truck hold is confirmed, logging the reason and repairing the screen when it refuses.
 */
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace TeamWars
{
    [HarmonyPatch(typeof(TruckScreenText), "GotoNextLevel")]
    internal static class LevelClosePatch
    {
        private static bool Prefix()
        {
            if (TeamGate.Disabled) return true;
            // A departure the screen has already committed to always proceeds, even if the close
            // checks would now fail.
            if (DepartureCommitted()) return true;
            string error;
            if (TeamRound.CanClose(out error))
            {
                // Both checks must pass; either failure takes the same path of log, RepairScreen
                // and false, which skips the game's method.
                if (TeamTruckHold.Confirmed(out string holdError)) return true;
                Plugin.Log("Level close not allowed yet: " + holdError);
                TeamTruckHold.RepairScreen();
                return false;
            }
            Plugin.Log("Level close not allowed yet: " + error);
            TeamTruckHold.RepairScreen();
            return false;
        }

        /// <summary>
        /// True once the truck hold is active and the truck screen has already locked into starting the truck.
        /// </summary>
        private static bool DepartureCommitted()
        {
            try
            {
                TruckScreenText screen = TruckScreenText.instance;
                if (screen == null || RunManager.instance == null || !SemiFunc.RunIsLevel()) return false;
                if (!TeamTruckHold.GateActive()) return false;
                object state = typeof(TruckScreenText).GetField("playerChatBoxState",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)?.GetValue(screen);
                // Compares the enum value's name, so no reference to the enum type is needed; any
                // reflection error reads as not committed.
                return state != null && state.GetType().IsEnum && state.ToString() == "LockedStartingTruck";
            }
            catch { return false; }
        }

    }
}
