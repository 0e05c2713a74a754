/*
 * Resolves each round setting from one of three sources in turn. The first is a float array pushed
 * by the host, used while in a Photon room and only if it has that slot. Next is the local BepInEx
 * ConfigEntry, and last a built-in default. Snapshot builds that array from local values in slot
 * order, and Apply stores a received array on the other side. Whole numbers travel as floats and
 * are rounded back. Flags travel as 1 or 0 and read true at 0.5 or more, and the gate enum travels
 * as its integer.
 */
using BepInEx.Configuration;
using Photon.Pun;
using UnityEngine;

namespace TeamWars;

/// <summary>
/// Live round settings. While in a networked room with a pushed payload, the host's values are
/// the effective config; otherwise the local Config Manager values apply.
/// </summary>
internal static class HostConfig
{
    // Slot indices are the payload's wire format; never reorder.
    private const int IndexTeamGoalBasePercent = 0;
    /// <summary>
    /// Each index must match the position of the same value in the array Snapshot returns.
    /// </summary>
    private const int IndexCheckIntakeMaxPercent = 1;
    private const int IndexTeamGoalMultiplier = 2;
    private const int IndexMinTimeBaseMinutes = 3;
    private const int IndexMinTimePerModuleMinutes = 4;
    private const int IndexCloseGraceMinutes = 5;
    private const int IndexValuableMultiplier = 6;
    private const int IndexCartRadius = 7;
    private const int IndexSoloHoldMinutes = 8;
    private const int IndexBothGoalsSoloMinutes = 9;
    private const int IndexOwnershipGraceSeconds = 10;
    private const int IndexReviveCostFlat = 11;
    private const int IndexReviveCostPercent = 12;
    private const int IndexReviveEscalationPercent = 13;
    private const int IndexSeriesWinLead = 14;
    private const int IndexFreeWalkies = 15;
    private const int IndexGate = 16;
    private const int IndexExclusiveChecks = 17;
    private const int IndexBlockRivalTouch = 18;
    private const int IndexAllowGrabHeldByRival = 19;
    private const int IndexDuplicateForTeams = 20;
    private const int IndexSeriesEnable = 21;

    /// <summary>
    /// Null until Apply gets an array; Apply(null) drops the hosted values.
    /// </summary>
    private static float[] hosted;

    public static void Apply(float[] payload)
    {
        // Copied so later writes to the caller's array do not change the effective settings.
        hosted = payload == null ? null : (float[])payload.Clone();
    }

    /// <summary>
    /// The room check makes every setting fall back to local values outside a room, even while an
    /// array is still stored. The length check leaves settings local when a shorter array has no
    /// slot for them.
    /// </summary>
    private static bool Has(int index) => PhotonNetwork.CurrentRoom != null && hosted != null && index < hosted.Length;

    private static float Num(int index, ConfigEntry<float> local, float fallback)
    {
        if (Has(index))
        {
            return hosted[index];
        }
        return local == null ? fallback : local.Value;
    }

    private static int Count(int index, ConfigEntry<int> local, int fallback)
    {
        if (Has(index))
        {
            // Mathf.RoundToInt turns a sent 2.6 into 3. Halves go to the even neighbour, so 2.5
            // becomes 2.
            return Mathf.RoundToInt(hosted[index]);
        }
        return local == null ? fallback : local.Value;
    }

    private static bool Flag(int index, ConfigEntry<bool> local, bool fallback)
    {
        if (Has(index))
        {
            // A sent 1f reads true and 0f reads false.
            return hosted[index] >= 0.5f;
        }
        return local == null ? fallback : local.Value;
    }

    public static float TeamGoalBasePercent => Num(IndexTeamGoalBasePercent, ConfigSettings.TeamGoalBasePercent, 50f);

    public static float CheckIntakeMaxPercent => Num(IndexCheckIntakeMaxPercent, ConfigSettings.CheckIntakeMaxPercent, 50f);

    public static float TeamGoalMultiplier => Num(IndexTeamGoalMultiplier, ConfigSettings.TeamGoalMultiplier, 1f);

    public static float MinTimeBaseMinutes => Num(IndexMinTimeBaseMinutes, ConfigSettings.MinTimeBaseMinutes, 10f);

    public static float MinTimePerModuleMinutes => Num(IndexMinTimePerModuleMinutes, ConfigSettings.MinTimePerModuleMinutes, 3f);

    public static float CloseGraceMinutes => Num(IndexCloseGraceMinutes, ConfigSettings.CloseGraceMinutes, 5f);

    public static float ValuableMultiplier => Num(IndexValuableMultiplier, ConfigSettings.ValuableMultiplier, 2f);

    public static float CartRadius => Num(IndexCartRadius, ConfigSettings.CartRadius, 12f);

    public static float SoloHoldMinutes => Num(IndexSoloHoldMinutes, ConfigSettings.SoloHoldMinutes, 0f);

    public static float BothGoalsSoloMinutes => Num(IndexBothGoalsSoloMinutes, ConfigSettings.BothGoalsSoloMinutes, 1f);

    public static float ReviveCostPercent => Num(IndexReviveCostPercent, ConfigSettings.ReviveCostPercent, 5f);

    public static float ReviveEscalationPercent => Num(IndexReviveEscalationPercent, ConfigSettings.ReviveEscalationPercent, 1f);

    public static int ReviveCostFlat => Count(IndexReviveCostFlat, ConfigSettings.ReviveCostFlat, 5000);

    public static float OwnershipGraceSeconds => Num(IndexOwnershipGraceSeconds, ConfigSettings.OwnershipGraceSeconds, 5f);

    public static int SeriesWinLead => Count(IndexSeriesWinLead, ConfigSettings.SeriesWinLead, 3);

    public static int FreeWalkies => Count(IndexFreeWalkies, ConfigSettings.FreeWalkies, 0);

    public static bool ExclusiveChecks => Flag(IndexExclusiveChecks, ConfigSettings.ExclusiveChecks, false);

    public static bool BlockRivalTouch => Flag(IndexBlockRivalTouch, ConfigSettings.BlockRivalTouch, true);

    public static bool AllowGrabHeldByRival => Flag(IndexAllowGrabHeldByRival, ConfigSettings.AllowGrabHeldByRival, false);

    public static bool DuplicateForTeams => Flag(IndexDuplicateForTeams, ConfigSettings.DuplicateForTeams, true);

    public static bool SeriesEnable => Flag(IndexSeriesEnable, ConfigSettings.SeriesEnable, false);

    public static GateMode Gate
    {
        get
        {
            if (Has(IndexGate))
            {
                int value = Mathf.RoundToInt(hosted[IndexGate]);
                // An integer outside 0 to 2, such as 3 or -1, maps to DualGrab instead of being
                // cast to the enum.
                if (value < 0 || value > 2)
                {
                    return GateMode.DualGrab;
                }
                return (GateMode)value;
            }
            // With no local entry, DualGrab is used.
            return ConfigSettings.ExtractionGate == null ? GateMode.DualGrab : ConfigSettings.ExtractionGate.Value;
        }
    }

    /// <summary>
    /// Values appear in slot order 0 to 21, each with the same default the matching getter uses, so
    /// a missing local entry sends the default the getter would have returned. Flags become 1f or
    /// 0f and the gate becomes its enum integer.
    /// </summary>
    public static float[] Snapshot()
    {
        return new float[]
        {
            Local(ConfigSettings.TeamGoalBasePercent, 50f),
            Local(ConfigSettings.CheckIntakeMaxPercent, 50f),
            Local(ConfigSettings.TeamGoalMultiplier, 1f),
            Local(ConfigSettings.MinTimeBaseMinutes, 10f),
            Local(ConfigSettings.MinTimePerModuleMinutes, 3f),
            Local(ConfigSettings.CloseGraceMinutes, 5f),
            Local(ConfigSettings.ValuableMultiplier, 2f),
            Local(ConfigSettings.CartRadius, 12f),
            Local(ConfigSettings.SoloHoldMinutes, 0f),
            Local(ConfigSettings.BothGoalsSoloMinutes, 1f),
            Local(ConfigSettings.OwnershipGraceSeconds, 5f),
            Local(ConfigSettings.ReviveCostFlat, 5000),
            Local(ConfigSettings.ReviveCostPercent, 5f),
            Local(ConfigSettings.ReviveEscalationPercent, 1f),
            Local(ConfigSettings.SeriesWinLead, 3),
            Local(ConfigSettings.FreeWalkies, 0),
            ConfigSettings.ExtractionGate == null ? 0f : (int)ConfigSettings.ExtractionGate.Value,
            Local(ConfigSettings.ExclusiveChecks, false) ? 1f : 0f,
            Local(ConfigSettings.BlockRivalTouch, true) ? 1f : 0f,
            Local(ConfigSettings.AllowGrabHeldByRival, false) ? 1f : 0f,
            Local(ConfigSettings.DuplicateForTeams, true) ? 1f : 0f,
            Local(ConfigSettings.SeriesEnable, false) ? 1f : 0f,
        };
    }

    private static float Local(ConfigEntry<float> entry, float fallback) => entry == null ? fallback : entry.Value;

    /// <summary>
    /// Returns float so integer settings fit the float array without another conversion at the call
    /// site.
    /// </summary>
    private static float Local(ConfigEntry<int> entry, int fallback) => entry == null ? fallback : entry.Value;

    private static bool Local(ConfigEntry<bool> entry, bool fallback) => entry == null ? fallback : entry.Value;
}
