/*
 * On the master during a level with the truck gate active, the prefix checks the truck screen's
 * hold chat before vanilla HoldChat runs. It always returns true, so vanilla runs every time. When
 * the round can close and both teams are confirmed, it may start the chat. Otherwise it clears any
 * chat progress first, so vanilla has nothing to advance.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Photon.Pun;
using TMPro;
using UnityEngine;

namespace TeamWars
{
    // On the master, the truck screen's hold animation only runs while the
    // round can close and both teams are confirmed; otherwise its progress
    // is reset.
    [HarmonyPatch(typeof(TruckScreenText), "HoldChat")]
    internal static class TruckHoldAnimPatch
    {
        private const BindingFlags Flags =
            BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

        /// <summary>
        /// Cached on the first call that passes the checks above; timerField being null marks the
        /// lookup as not done.
        /// </summary>
        private static FieldInfo timerField;
        private static FieldInfo activeField;
        private static FieldInfo grabObjectField;
        private static FieldInfo charIndexField;
        private static FieldInfo chatMessageField;

        private static bool Prefix(TruckScreenText __instance)
        {
            if (TeamGate.Disabled || !TeamNetworking.IsMasterSession) { return true; }
            // Only the singleton screen is handled; any other TruckScreenText is left to vanilla.
            if (__instance == null || __instance != TruckScreenText.instance) { return true; }
            if (RunManager.instance == null || !SemiFunc.RunIsLevel() || !TeamTruckHold.GateActive()) { return true; }

            if (timerField == null)
            {
                timerField = typeof(TruckScreenText).GetField("chatMessageTimer", Flags);
                activeField = typeof(TruckScreenText).GetField("chatActive", Flags);
                grabObjectField = typeof(TruckScreenText).GetField("staticGrabObject", Flags);
                charIndexField = typeof(TruckScreenText).GetField("chatCharacterIndex", Flags);
                chatMessageField = typeof(TruckScreenText).GetField("chatMessage", Flags);
            }
            // The occupant count is how many players hold the screen's grab object, and 0 when the
            // object or its list is missing.
            int occupants = (grabObjectField?.GetValue(__instance) as StaticGrabObject)?.playerGrabbing?.Count ?? 0;
            bool active = activeField?.GetValue(__instance) is bool b && b;
            float timer = timerField?.GetValue(__instance) is float f ? f : 0f;
            // An idle screen, with nobody holding, no chat and no timer, needs nothing from this
            // prefix.
            if (occupants == 0 && !active && timer <= 0f) { return true; }

            // The second call overwrites why, and the reason text is not used here.
            if (TeamRound.CanClose(out string why) && TeamTruckHold.Confirmed(out why))
            {
                // The chat starts only when nothing is already running and someone is holding, so
                // a message in progress is not restarted.
                if (!active && timer <= 0f && occupants > 0) { __instance.StartChat(); }
                return true;
            }
            if (active || timer > 0f) { ResetProgress(__instance); }
            return true;
        }

        /// <summary>
        /// Clears the active flag, timer, character index and message text; any exception is
        /// ignored, so the prefix still returns true.
        /// </summary>
        private static void ResetProgress(TruckScreenText instance)
        {
            try
            {
                activeField?.SetValue(instance, false);
                timerField?.SetValue(instance, 0f);
                charIndexField?.SetValue(instance, 0);
                if (chatMessageField?.GetValue(instance) is TextMeshProUGUI text) { text.text = string.Empty; }
            }
            catch { }
        }
    }
}
