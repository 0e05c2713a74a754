/*
 * Harmony patches tie extraction goals and hauls to the team rules. The goal is forced to a
 * per-check value under exclusive claims and to the round-wide value otherwise, both when it is
 * set and after each stats update. Entering Extracting parks the point's haul through
 * HaulIsolation, and destroying the whole haul list restores it. CheckTray supplies each check's
 * own tray value and goal, and a transpiler rewrites the RoundDirector haul and goal reads in
 * StateSuccess and CancelExtraction to use them.
 */
using HarmonyLib;
using Photon.Pun;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

#nullable enable

namespace TeamWars;

// Keeps the goal identical on both checks; exclusive mode hands each check its own goal instead.
[HarmonyPatch(typeof(ExtractionPoint), "HaulGoalSet")]
internal static class CheckGoalSetPatch
{
    private static void Prefix(ExtractionPoint __instance, ref int value)
    {
        if (TeamGate.Disabled)
        {
            return;
        }
        // A goal of zero or less leaves the vanilla value in place.
        int goal = TeamExclusiveClaims.Enabled ? TeamExclusiveClaims.GoalFor(__instance) : TeamRound.CheckGoal();
        if (goal > 0)
        {
            value = goal;
        }
    }
}

[HarmonyPatch(typeof(ExtractionPoint), "HaulInternalStatsUpdate")]
internal static class CheckGoalKeepPatch
{
    private static void Postfix(ExtractionPoint __instance)
    {
        if (TeamGate.Disabled)
        {
            return;
        }
        int goal = TeamExclusiveClaims.Enabled ? TeamExclusiveClaims.GoalFor(__instance) : TeamRound.CheckGoal();
        if (goal <= 0)
        {
            return;
        }
        // The goal is written only when it differs from the current one.
        if (GameInternals.CheckGoal(__instance) != goal)
        {
            GameInternals.SetCheckGoalLocal(__instance, goal);
        }
    }
}

[HarmonyPatch(typeof(ExtractionPoint), "StateSetRPC")]
internal static class CheckHaulParkPatch
{
    private static void Postfix(ExtractionPoint __instance, object?[]? __args)
    {
        if (TeamGate.Disabled)
        {
            return;
        }
        if (__args == null || __args.Length == 0 || __args[0]?.ToString() != nameof(ExtractionPoint.State.Extracting))
        {
            return;
        }
        // On the last check or last deliverable, the tax return is cleared before parking,
        // matching the StateSet prefix that pays currency instead.
        if (TeamExclusiveClaims.Enabled
            && (TeamRound.IsLastCheck() || TeamExclusiveClaims.IsLastDeliverable(__instance)))
        {
            GameInternals.ClearTaxReturn(__instance);
        }
        HaulIsolation.Park(__instance);
    }
}

[HarmonyPatch(typeof(ExtractionPoint), "DestroyAllPhysObjectsInHaulList")]
internal static class CheckHaulRestorePatch
{
    private static void Postfix(ExtractionPoint __instance)
    {
        if (TeamGate.Disabled)
        {
            return;
        }
        HaulIsolation.Restore(__instance);
    }
}

// Check-local haul and goal: with exclusive claims, round checks read their own tray and goal
// instead of the shared round-level values.
internal static class CheckTray
{
    // Shop checks carry no tray: their count is the global haul and their goal the global goal.
    public static int HaulFor(ExtractionPoint? point)
    {
        if (TeamExclusiveClaims.Enabled && point != null && !GameInternals.IsShopCheck(point) && SemiFunc.RunIsLevel())
        {
            // Shop checks, non-level scenes and claims being off all fall back to the round's
            // current haul.
            return GameInternals.CheckTrayValue(point);
        }
        return GameInternals.RoundCurrentHaul();
    }

    public static int GoalFor(ExtractionPoint? point)
    {
        if (TeamExclusiveClaims.Enabled && point != null && !GameInternals.IsShopCheck(point) && SemiFunc.RunIsLevel())
        {
            return GameInternals.CheckGoal(point);
        }
        return GameInternals.RoundHaulGoal();
    }

    /// <summary>
    /// Copies the tray value into the check's own haul field. It does nothing for shop checks,
    /// outside a level, or without exclusive claims.
    /// </summary>
    public static void Write(ExtractionPoint? point)
    {
        if (point == null || !TeamExclusiveClaims.Enabled || !SemiFunc.RunIsLevel())
        {
            return;
        }
        if (GameInternals.IsShopCheck(point)) return;
        GameInternals.SetCheckHaul(point, GameInternals.CheckTrayValue(point));
    }

    /// <summary>
    /// Rewrites each "ldsfld RoundDirector.instance; ldfld currentHaul" pair into "ldarg.0; call
    /// HaulFor", and the haulGoal pair into a GoalFor call when replaceGoal is set. The patched
    /// method thereby passes its own ExtractionPoint. Each pair still pushes exactly one int, so
    /// the stack stays balanced. Editing in place keeps any labels on those instructions.
    /// </summary>
    public static IEnumerable<CodeInstruction> ReplaceGlobalHaul(
        IEnumerable<CodeInstruction> instructions,
        bool dropSurplus,
        bool replaceGoal)
    {
        List<CodeInstruction> code = new List<CodeInstruction>(instructions);
        MethodInfo hauler = AccessTools.Method(typeof(CheckTray), nameof(HaulFor));
        MethodInfo goaler = AccessTools.Method(typeof(CheckTray), nameof(GoalFor));
        // The loop starts at 1 because each match looks one instruction back.
        for (int i = 1; i < code.Count; i++)
        {
            if (code[i].opcode != OpCodes.Ldfld || code[i].operand is not FieldInfo field || field.DeclaringType != typeof(RoundDirector))
            {
                continue;
            }
            if (code[i - 1].opcode != OpCodes.Ldsfld || code[i - 1].operand is not FieldInfo roundField)
            {
                continue;
            }
            if (roundField.DeclaringType != typeof(RoundDirector) || roundField.Name != "instance")
            {
                continue;
            }
            if (field.Name == "currentHaul")
            {
                code[i - 1].opcode = OpCodes.Ldarg_0;
                code[i - 1].operand = null;
                code[i].opcode = OpCodes.Call;
                code[i].operand = hauler;
            }
            else if (field.Name == "haulGoal" && replaceGoal)
            {
                code[i - 1].opcode = OpCodes.Ldarg_0;
                code[i - 1].operand = null;
                code[i].opcode = OpCodes.Call;
                code[i].operand = goaler;
            }
            else
            {
                continue;
            }
            if (!dropSurplus)
            {
                continue;
            }
            // With dropSurplus, a following "ldsfld RoundDirector.instance; ldfld
            // extractionPointSurplus; add" is turned into three nops, removing the added surplus.
            // Removing one push and one add leaves the stack balanced.
            if (i + 2 >= code.Count || code[i + 1].opcode != OpCodes.Ldsfld || code[i + 2].operand is not FieldInfo surplusField || surplusField.DeclaringType != typeof(RoundDirector) || surplusField.Name != "extractionPointSurplus")
            {
                continue;
            }
            if (i + 3 >= code.Count || code[i + 3].opcode != OpCodes.Add)
            {
                continue;
            }
            for (int j = i + 1; j <= i + 3; j++)
            {
                code[j].opcode = OpCodes.Nop;
                code[j].operand = null;
            }
            // The loop skips past the three nops it just wrote.
            i += 3;
        }
        return code;
    }
}

[HarmonyPatch(typeof(ExtractionPoint), "HaulInternalStatsUpdate")]
internal static class CheckTrayStatsPatch
{
    private static void Postfix(ExtractionPoint __instance)
    {
        CheckTray.Write(__instance);
    }
}

[HarmonyPatch(typeof(ExtractionPoint), "StateSuccess")]
internal static class CheckTraySuccessPatch
{
    /// <summary>
    /// In StateSuccess both the haul and the goal become per-check, and the surplus addition stays.
    /// </summary>
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) => CheckTray.ReplaceGlobalHaul(instructions, false, true);
}

[HarmonyPatch(typeof(ExtractionPoint), "CancelExtraction")]
internal static class CheckTrayCancelPatch
{
    /// <summary>
    /// In CancelExtraction the haul becomes per-check and the added surplus is removed, while the
    /// goal read stays global.
    /// </summary>
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) => CheckTray.ReplaceGlobalHaul(instructions, true, false);
}
