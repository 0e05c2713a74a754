/*
 * Harmony patches that make grabbing, the map route and revive items respect exclusive extraction
 * claims. Grabbing is refused outright when TeamOwnership denies it. After each aim raycast, a
 * denied target is dropped and the local player's cursor shows the forbidden state, which also
 * happens when the aimed static object belongs to an extraction point a rival team holds. The map
 * backtrack enumerator and two revive item methods are rewritten so that their reads of
 * RoundDirector.extractionPointCurrent are answered by TeamExclusiveClaims instead. The revive
 * rewrite keeps the method unchanged whenever the expected code pattern is not found.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TeamWars
{
    #region Patches

    [HarmonyPatch(typeof(PhysGrabber), "StartGrabbingPhysObject")]
    internal static class GrabOwnershipPatch
    {
        /// <summary>
        /// Returning false skips the game's StartGrabbingPhysObject, so a denied object is never
        /// grabbed.
        /// </summary>
        private static bool Prefix(PhysGrabber __instance, PhysGrabObject _physGrabObject)
        {
            if (TeamGate.Disabled) return true;

            return TeamOwnership.AllowsGrab(_physGrabObject, __instance);
        }
    }

    [HarmonyPatch(typeof(PhysGrabber), "RayCheck")]
    internal static class GrabAimPatch
    {
        private static void Postfix(PhysGrabber __instance)
        {
            if (TeamGate.Disabled) return;

            // forced means the cursor should show GrabForbidden; an allowed or empty target can
            // still be forced by a rival-claimed button.
            bool forced = false;
            PhysGrabObject target = GameInternals.LookingAt(__instance);
            if (target == null || TeamOwnership.AllowsGrab(target, __instance))
            {
                forced = IsRivalClaimedButton(__instance);
            }
            else
            {
                // Clearing the looked-at object stops the grabber from treating it as a target.
                GameInternals.ClearLookingAt(__instance);
                forced = true;
            }

            // Only the local player's grabber sets the shared Aim cursor, so other players'
            // raycasts do not change it.
            if (forced && Aim.instance != null && GameInternals.IsLocalGrabber(__instance))
            {
                Aim.instance.SetState(Aim.State.GrabForbidden);
            }
        }

        private static bool IsRivalClaimedButton(PhysGrabber grabber)
        {
            int team = TeamState.LocalTeam;
            if (team != TeamState.Red && team != TeamState.Blue) return false;

            StaticGrabObject staticObject = GameInternals.LookingAtStatic(grabber);
            ExtractionPoint point = staticObject != null ? staticObject.GetComponentInParent<ExtractionPoint>() : null;
            if (point == null) return false;

            int owner = TeamExclusiveClaims.OwnerOf(point);
            // Shared claims and unclaimed points are not rivals: the owner must be Red or Blue and
            // differ from the local team.
            return (owner == TeamState.Red || owner == TeamState.Blue) && owner != team;
        }
    }

    [HarmonyPatch]
    internal static class MapRoutePatch
    {
        private static ExtractionPoint lastPoint;
        private static MapBacktrack cachedBacktrack;
        private static FieldInfo pointsField;
        private static FieldInfo spriteField;
        private static FieldInfo currentField;

        /// <summary>
        /// Patches MoveNext of the first nested type of MapBacktrack whose name contains Backtrack
        /// and that has such a method; returns null when none matches.
        /// </summary>
        private static MethodBase TargetMethod()
        {
            foreach (Type nested in typeof(MapBacktrack).GetNestedTypes(BindingFlags.NonPublic | BindingFlags.Public))
            {
                if (!nested.Name.Contains("Backtrack")) continue;
                MethodInfo moveNext = AccessTools.Method(nested, "MoveNext");
                if (moveNext != null) return moveNext;
            }
            return null;
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo resolve = AccessTools.Method(typeof(MapRoutePatch), nameof(Resolve));
            foreach (CodeInstruction instruction in instructions)
            {
                FieldInfo field = instruction.operand as FieldInfo;
                // Matches only loads of the extractionPointCurrent field declared on
                // RoundDirector.
                if (instruction.opcode == System.Reflection.Emit.OpCodes.Ldfld && field != null
                    && field.Name == "extractionPointCurrent" && field.DeclaringType == typeof(RoundDirector))
                {
                    // The RoundDirector reference already on the stack becomes Resolve's argument
                    // and its return value replaces the field value, so the stack depth is
                    // unchanged.
                    yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Call, resolve);
                }
                else
                {
                    yield return instruction;
                }
            }
        }

        private static ExtractionPoint Resolve(RoundDirector director)
        {
            if (!TeamExclusiveClaims.Enabled)
            {
                return director != null ? VanillaCurrent(director) : null;
            }

            // Without a player controller the route is resolved from the world origin.
            Vector3 position = PlayerController.instance != null ? PlayerController.instance.transform.position : Vector3.zero;
            ExtractionPoint point = TeamExclusiveClaims.RoutePoint(TeamState.LocalTeam, position);
            // When the route target changes, the trail drawn toward the previous point is hidden
            // so it does not linger on the map.
            if (point != lastPoint)
            {
                ClearTrail();
                lastPoint = point;
            }
            return point;
        }

        private static ExtractionPoint VanillaCurrent(RoundDirector director)
        {
            if (currentField == null) currentField = AccessTools.Field(typeof(RoundDirector), "extractionPointCurrent");
            return currentField?.GetValue(director) as ExtractionPoint;
        }

        private static void ClearTrail()
        {
            try
            {
                // The MapBacktrack and its field handles are looked up once and reused; if none
                // exists yet, the clear is skipped and retried on the next target change.
                if (cachedBacktrack == null)
                {
                    cachedBacktrack = UnityEngine.Object.FindObjectOfType<MapBacktrack>();
                    if (cachedBacktrack == null) return;
                    pointsField = AccessTools.Field(typeof(MapBacktrack), "points");
                    spriteField = AccessTools.Field(typeof(MapBacktrackPoint), "spriteRenderer");
                }

                IList points = pointsField?.GetValue(cachedBacktrack) as IList;
                if (points == null) return;
                foreach (object entry in points)
                {
                    if (!(entry is MapBacktrackPoint point)) continue;
                    if (!(spriteField?.GetValue(point) is SpriteRenderer sprite)) continue;
                    Color color = sprite.color;
                    // Only alpha is zeroed; the sprite's color channels are kept.
                    color.a = 0f;
                    sprite.color = color;
                }
            }
            catch (Exception e)
            {
                Plugin.Log("Map route trail clear failed: " + e.Message);
            }
        }
    }

    [HarmonyPatch(typeof(ItemReviveItem), "Update")]
    internal static class ReviveUpdatePatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            // Update is rewritten with argument 0, the revive item itself, passed to
            // RelevantReviveCheck.
            return ReviveClaimPatch.SwapCurrent(instructions, false);
        }
    }

    [HarmonyPatch(typeof(ItemReviveItem), "UpdatePlayerTarget")]
    internal static class ReviveTargetPatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            // UpdatePlayerTarget is rewritten so that argument 1 is passed to
            // RelevantReviveCheckFor, which takes a PlayerAvatar.
            return ReviveClaimPatch.SwapCurrent(instructions, true);
        }
    }

    internal static class ReviveClaimPatch
    {
        internal static IEnumerable<CodeInstruction> SwapCurrent(IEnumerable<CodeInstruction> instructions, bool useArg1)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            List<int> sites = new List<int>();
            // Scans adjacent instruction pairs; i + 1 < Count keeps the second index in range.
            for (int i = 0; i + 1 < code.Count; i++)
            {
                if (IsCurrentLoad(code[i], code[i + 1])) sites.Add(i);
            }

            // The rewrite is all or nothing: unless exactly three instance-then-field reads are
            // found, the original instructions are returned unchanged.
            if (sites.Count != 3)
            {
                Plugin.Log("Exclusive checks revive patch: expected 3 sites, found " + sites.Count + "; vanilla kept");
                return code;
            }

            System.Reflection.MethodInfo method = AccessTools.Method(typeof(TeamExclusiveClaims),
                useArg1 ? "RelevantReviveCheckFor" : "RelevantReviveCheck");
            if (method == null)
            {
                Plugin.Log("Exclusive checks revive patch: lookup method missing, vanilla kept");
                return code;
            }
            foreach (int site in sites)
            {
                // Each two-instruction pair is rewritten in place: the static load becomes an
                // argument load and the field read becomes the call. The net stack effect stays
                // one value, and any labels on those instruction objects are kept.
                code[site].opcode = useArg1 ? System.Reflection.Emit.OpCodes.Ldarg_1 : System.Reflection.Emit.OpCodes.Ldarg_0;
                code[site].operand = null;
                code[site + 1].opcode = System.Reflection.Emit.OpCodes.Call;
                code[site + 1].operand = method;
            }
            return code;
        }

        private static bool IsCurrentLoad(CodeInstruction first, CodeInstruction second)
        {
            // A site is a load of RoundDirector.instance immediately followed by a read of its
            // extractionPointCurrent field.
            if (first.opcode != System.Reflection.Emit.OpCodes.Ldsfld
                || second.opcode != System.Reflection.Emit.OpCodes.Ldfld) return false;
            System.Reflection.FieldInfo instanceField = first.operand as System.Reflection.FieldInfo;
            if (instanceField == null || instanceField.Name != "instance" || instanceField.DeclaringType != typeof(RoundDirector)) return false;
            System.Reflection.FieldInfo currentField = second.operand as System.Reflection.FieldInfo;
            if (currentField == null || currentField.Name != "extractionPointCurrent" || currentField.DeclaringType != typeof(RoundDirector)) return false;
            return true;
        }
    }
    #endregion
}
