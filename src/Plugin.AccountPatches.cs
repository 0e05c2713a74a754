using System;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace TeamWars
{
    // Registers the per-account keys once StatsManager has started.
    [HarmonyPatch(typeof(StatsManager), "Start")]
    internal static class SaveRegisterPatch
    {
        private static void Postfix()
        {
            // Registering is repeated on each load, so a failure here leaves the account keys
            // unregistered only until the next LoadGame.
            try { TeamSave.Register(); }
            catch (Exception e) { Plugin.Log($"Accounts register failed: {e}"); }
        }
    }

    // Folds the account keys into the save before vanilla writes it. A round
    // that is still running is closed first.
    [HarmonyPatch(typeof(StatsManager), nameof(StatsManager.SaveGame))]
    internal static class SavePushPatch
    {
        private static void Prefix()
        {
            try
            {
                // With the mode off the keys are unregistered, so vanilla writes a save that holds
                // no account data.
                if (TeamGate.Disabled) { TeamSave.Unregister(); return; }
                // The running round is closed before Push, so its results are already in the
                // accounts being written.
                if (TeamState.RoundActive) { TeamRound.Close(); }
                // An exception is logged and swallowed, so the vanilla save always goes ahead, at
                // worst without account data.
                TeamSave.Push();
            }
            catch (Exception e) { Plugin.Log($"Accounts save failed, vanilla save continues: {e}"); }
        }
    }

    // Clears the account keys before vanilla starts reading the save.
    [HarmonyPatch(typeof(StatsManager), nameof(StatsManager.LoadGame))]
    internal static class LoadClearPatch
    {
        private static void Prefix()
        {
            try
            {
                // Registering again keeps ClearBeforeLoad and Restore working even if the Start
                // postfix failed or has not run yet.
                TeamSave.Register();
                TeamSave.ClearBeforeLoad();
            }
            catch (Exception e) { Plugin.Log($"Accounts load-clear failed: {e}"); }
        }
    }

    /// <summary>
    /// Runs after vanilla has read the save, so Restore sees the loaded values and not the ones
    /// cleared in the prefix.
    /// </summary>
    [HarmonyPatch(typeof(StatsManager), nameof(StatsManager.LoadGame))]
    internal static class LoadRestorePatch
    {
        private static void Postfix()
        {
            // Restore runs even when the gate is disabled, so saved accounts are kept and not
            // dropped.
            try { TeamSave.Restore(); }
            catch (Exception e) { Plugin.Log($"Accounts restore failed: {e}"); }
        }
    }

    // A fresh run clears the run-only totals and the round's charge counters.
    [HarmonyPatch(typeof(StatsManager), nameof(StatsManager.RunStartStats))]
    internal static class RunStartAccountsPatch
    {
        private static void Postfix()
        {
            try
            {
                if (TeamGate.Disabled) { return; }
                TeamSave.ClearRun();
                TeamCharge.ClearRun();
            }
            catch (Exception e) { Plugin.Log($"Accounts run-start clear failed: {e}"); }
        }
    }

    // ResetAllStats() is the other run-reset path; it clears the same run scope.
    [HarmonyPatch(typeof(StatsManager), nameof(StatsManager.ResetAllStats))]
    internal static class ResetAllAccountsPatch
    {
        private static void Postfix()
        {
            try
            {
                if (TeamGate.Disabled) { return; }
                TeamSave.ClearRun();
                TeamCharge.ClearRun();
            }
            catch (Exception e) { Plugin.Log($"Accounts reset failed: {e}"); }
        }
    }
}
