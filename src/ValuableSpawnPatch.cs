/*
 * On the master, the valuable director's curves and totalMaxAmount are scaled before vanilla
 * SetupHost runs. The first call for a director stores its values; later calls for the same
 * instance id restore them before scaling. A single snapshot is kept, so a different director
 * replaces it. FieldInfo lookups are cached by name, including names that are not found.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TeamWars
{
    // On the master, the valuable director's value and amount caps are scaled
    // by the host's multiplier (never below 1). The original curves are kept
    // per director, so repeated setups scale from the same values.
    [HarmonyPatch(typeof(ValuableDirector), "SetupHost")]
    internal static class ValuableSpawnPatch
    {
        private const BindingFlags AnyField = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

        /// <summary>
        /// Names of the director's AnimationCurve fields that are scaled; any that is missing or
        /// not a curve is skipped.
        /// </summary>
        private static readonly string[] CurveFields =
        {
            "totalMaxValueCurve1", "totalMaxValueCurve2",
            "tinyMaxAmountCurve1", "tinyMaxAmountCurve2",
            "smallMaxAmountCurve1", "smallMaxAmountCurve2",
            "mediumMaxAmountCurve1", "mediumMaxAmountCurve2",
            "bigMaxAmountCurve1", "bigMaxAmountCurve2",
            "wideMaxAmountCurve1", "wideMaxAmountCurve2",
            "tallMaxAmountCurve1", "tallMaxAmountCurve2",
            "veryTallMaxAmountCurve1", "veryTallMaxAmountCurve2",
        };

        /// <summary>
        /// Failed lookups are stored as null, so a missing field is looked up only once.
        /// </summary>
        private static readonly Dictionary<string, FieldInfo> fields = new Dictionary<string, FieldInfo>();
        private static int snapshotForId;
        private static Dictionary<string, Keyframe[]> snapshotCurves;
        private static int snapshotTotalMaxAmount;

        private static void Prefix(ValuableDirector __instance)
        {
            if (TeamGate.Disabled) { return; }
            if (__instance == null || !TeamNetworking.IsMasterSession) { return; }
            float multiplier = HostConfig.ValuableMultiplier;
            // For example, a multiplier of 0.5 is raised to 1, so the caps are never lowered.
            if (multiplier < 1f) { multiplier = 1f; }
            int id = __instance.GetInstanceID();
            // Restoring before scaling keeps results from stacking: two setups at x2 leave the
            // caps at x2 of the original, not x4.
            if (snapshotCurves == null || snapshotForId != id) { TakeSnapshot(__instance, id); }
            else { RestoreSnapshot(__instance); }
            ApplyMultiplier(__instance, multiplier);
            Plugin.Log($"Valuable spawn x{multiplier}: totalMaxAmount {snapshotTotalMaxAmount} -> {CurrentTotalMaxAmount(__instance)}");
        }

        private static FieldInfo Field(string name)
        {
            if (!fields.TryGetValue(name, out FieldInfo field))
            {
                field = typeof(ValuableDirector).GetField(name, AnyField);
                fields[name] = field;
            }
            return field;
        }

        private static void TakeSnapshot(ValuableDirector director, int id)
        {
            snapshotForId = id;
            snapshotCurves = new Dictionary<string, Keyframe[]>();
            foreach (string name in CurveFields)
            {
                AnimationCurve curve = Field(name)?.GetValue(director) as AnimationCurve;
                // Keyframe is a struct and keys gives a separate array, so later edits to the
                // curve do not change the snapshot.
                snapshotCurves[name] = curve != null ? curve.keys : null;
            }
            snapshotTotalMaxAmount = CurrentTotalMaxAmount(director);
        }

        private static void RestoreSnapshot(ValuableDirector director)
        {
            foreach (string name in CurveFields)
            {
                // Curves that were missing when the snapshot was taken are left as they are.
                if (snapshotCurves.TryGetValue(name, out Keyframe[] keys) && keys != null)
                {
                    AnimationCurve curve = Field(name)?.GetValue(director) as AnimationCurve;
                    if (curve != null) { curve.keys = keys; }
                }
            }
            Field("totalMaxAmount")?.SetValue(director, snapshotTotalMaxAmount);
        }

        private static void ApplyMultiplier(ValuableDirector director, float multiplier)
        {
            int applied = 0;
            foreach (string name in CurveFields)
            {
                if (!snapshotCurves.TryGetValue(name, out Keyframe[] keys) || keys == null) { continue; }
                // The scaled keys go into a new array, so the snapshot stays at the original
                // values.
                Keyframe[] scaled = new Keyframe[keys.Length];
                for (int i = 0; i < keys.Length; i++)
                {
                    Keyframe key = keys[i];
                    // Tangents scale with the value, so the whole curve is stretched vertically; a
                    // key of value 10 and slope 2 becomes 15 and 3 at x1.5.
                    key.value *= multiplier;
                    key.inTangent *= multiplier;
                    key.outTangent *= multiplier;
                    scaled[i] = key;
                }
                AnimationCurve curve = Field(name)?.GetValue(director) as AnimationCurve;
                if (curve != null)
                {
                    curve.keys = scaled;
                    applied++;
                }
            }
            // The cast truncates: a snapshot of 7 at x1.5 gives 10.5, stored as 10.
            Field("totalMaxAmount")?.SetValue(director, (int)(snapshotTotalMaxAmount * multiplier));
            if (applied != CurveFields.Length)
            {
                Plugin.Log($"Valuable spawn: only {applied}/{CurveFields.Length} curves found; the value/size caps may not have doubled");
            }
        }

        private static int CurrentTotalMaxAmount(ValuableDirector director)
        {
            // Returns 0 when the field is missing or does not hold an int.
            return Field("totalMaxAmount")?.GetValue(director) is int amount ? amount : 0;
        }
    }
}
