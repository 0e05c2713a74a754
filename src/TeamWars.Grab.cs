/*
 * When the gate is on and a static grab object's PhotonView has no view id, the three prefixes
 * replace its grab start, grab end and grab link with direct local changes and skip the vanilla
 * methods. ValidGrabView.From is the check they share: a valid view, or a disabled gate, lets
 * vanilla run unchanged. Grab start and end keep the object's grabbed flag and playerGrabbing list
 * in step. The link step writes the grab point straight into the grabbing PhysGrabber through
 * reflected fields, which are cached after the first lookup.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace TeamWars
{
    // A static grab object whose PhotonView has no view id cannot replicate its
    // grab RPCs; the patches below apply them locally instead.
    internal static class ValidGrabView
    {
        /// <summary>
        /// A missing view counts as invalid, the same as a view whose ViewID is 0, so either case
        /// takes the local path.
        /// </summary>
        internal static bool From(StaticGrabObject grab)
        {
            PhotonView view = GameInternals.StaticGrabView(grab);
            return view != null && view.ViewID != 0;
        }
    }

    [HarmonyPatch(typeof(StaticGrabObject), nameof(StaticGrabObject.GrabStarted))]
    internal static class StaticGrabStartRpcPatch
    {
        private static bool Prefix(StaticGrabObject __instance, PhysGrabber player)
        {
            if (TeamGate.Disabled || ValidGrabView.From(__instance)) { return true; }
            __instance.grabbed = true;
            // The Contains check keeps a player from being listed twice if the start is reported
            // again.
            if (player != null && !__instance.playerGrabbing.Contains(player)) { __instance.playerGrabbing.Add(player); }
            // Returning false skips the vanilla GrabStarted, so its RPC is never sent for this
            // object.
            return false;
        }
    }

    [HarmonyPatch(typeof(StaticGrabObject), nameof(StaticGrabObject.GrabEnded))]
    internal static class StaticGrabEndRpcPatch
    {
        private static bool Prefix(StaticGrabObject __instance, PhysGrabber player)
        {
            if (TeamGate.Disabled || ValidGrabView.From(__instance)) { return true; }
            __instance.grabbed = false;
            if (player != null && __instance.playerGrabbing.Contains(player)) { __instance.playerGrabbing.Remove(player); }
            return false;
        }
    }

    [HarmonyPatch(typeof(StaticGrabObject), nameof(StaticGrabObject.GrabLink))]
    internal static class StaticGrabLinkPatch
    {
        /// <summary>
        /// These FieldInfo objects are shared by every call and resolved from the runtime type of
        /// the first grabber seen.
        /// </summary>
        private static FieldInfo pointField;
        private static FieldInfo localPositionField;
        private static FieldInfo objectTransformField;
        private static FieldInfo grabbedField;

        private static bool Prefix(StaticGrabObject __instance, int playerPhotonID, Vector3 point)
        {
            if (TeamGate.Disabled || ValidGrabView.From(__instance)) { return true; }
            try
            {
                // An unknown view id, or a view with no PhysGrabber, ends here with no change, and
                // vanilla is still skipped.
                PhysGrabber actor = PhotonView.Find(playerPhotonID)?.GetComponent<PhysGrabber>();
                if (actor == null) { return false; }
                BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
                Type type = actor.GetType();
                // Only pointField guards the lookup, so if physGrabPoint is not found the four
                // lookups repeat on every call.
                if (pointField == null)
                {
                    pointField = type.GetField("physGrabPoint", flags);
                    localPositionField = type.GetField("localGrabPosition", flags);
                    objectTransformField = type.GetField("grabbedObjectTransform", flags);
                    grabbedField = type.GetField("grabbed", flags);
                }
                (pointField?.GetValue(actor) as Transform).position = point;
                // The grab position is stored relative to the collider, so it follows the object
                // if the collider moves.
                localPositionField?.SetValue(actor, __instance.colliderTransform.InverseTransformPoint(point));
                objectTransformField?.SetValue(actor, __instance.colliderTransform);
                grabbedField?.SetValue(actor, true);
            }
            catch (Exception e)
            {
                // Only the message is logged, and the method still returns false, so vanilla never
                // runs for an invalid view.
                Plugin.Log($"Confirm link fallback failed: {e.Message}");
            }
            return false;
        }
    }
}
