/*
 * Holds one BepInEx ConfigEntry per setting and creates them all in Bind, each under a section
 * (Goals, Round, Level, Extraction, Ownership, Revive, Shop, Display, Debug) with its default and
 * description. Every key is the field's own name through nameof. Renaming a field therefore
 * changes the key written to the file, and a value saved under the old key is no longer read. The
 * fields stay null until Bind runs, so Bind has to be called before anything reads them. No
 * acceptable-value range is attached to any entry, so an entry yields whatever the file holds,
 * negative values included.
 */
using BepInEx.Configuration;

namespace TeamWars;

/// <summary>
/// The local settings file. Inside a room HostConfig reads the host's pushed values instead; the
/// defaults here are the same fallbacks HostConfig uses, so an entry that was never bound and a
/// fresh file agree.
/// </summary>
internal static class ConfigSettings
{
    public static ConfigEntry<float> TeamGoalBasePercent;
    public static ConfigEntry<float> CheckIntakeMaxPercent;
    public static ConfigEntry<float> TeamGoalMultiplier;
    public static ConfigEntry<float> MinTimeBaseMinutes;
    public static ConfigEntry<float> MinTimePerModuleMinutes;
    public static ConfigEntry<float> CloseGraceMinutes;
    public static ConfigEntry<float> ValuableMultiplier;
    public static ConfigEntry<float> CartRadius;
    public static ConfigEntry<float> SoloHoldMinutes;
    public static ConfigEntry<float> BothGoalsSoloMinutes;
    public static ConfigEntry<float> OwnershipGraceSeconds;
    public static ConfigEntry<int> ReviveCostFlat;
    public static ConfigEntry<float> ReviveCostPercent;
    public static ConfigEntry<float> ReviveEscalationPercent;
    public static ConfigEntry<int> SeriesWinLead;
    public static ConfigEntry<int> FreeWalkies;
    public static ConfigEntry<GateMode> ExtractionGate;
    public static ConfigEntry<bool> ExclusiveChecks;
    public static ConfigEntry<bool> BlockRivalTouch;
    public static ConfigEntry<bool> AllowGrabHeldByRival;
    public static ConfigEntry<bool> DuplicateForTeams;
    public static ConfigEntry<bool> SeriesEnable;
    public static ConfigEntry<bool> TeamCrowns;
    public static ConfigEntry<bool> VerboseLogs;

    internal static void Bind(ConfigFile config)
    {
        // Percent entries take whole percents: the default 50 stands for half of the level's
        // value, not 0.5.
        TeamGoalBasePercent = config.Bind("Goals", nameof(TeamGoalBasePercent), 50f,
            "Percent of the level's value that the two team goals are built from.");
        // By its description, 0 turns the cap off. With the default, a team delivers at most half
        // the level's value into one check.
        CheckIntakeMaxPercent = config.Bind("Goals", nameof(CheckIntakeMaxPercent), 50f,
            "Most a team may deliver into one check, as a percent of the level's value (0 = no cap).");
        TeamGoalMultiplier = config.Bind("Goals", nameof(TeamGoalMultiplier), 1f,
            "Multiplier applied to every team goal.");

        // Read this together with the per-module entry below. By their descriptions, a level of 4
        // modules stays open at least 10 + 4 × 3 = 22 minutes with the defaults.
        MinTimeBaseMinutes = config.Bind("Round", nameof(MinTimeBaseMinutes), 10f,
            "Minutes the round stays open before it may close, before the per-module time.");
        MinTimePerModuleMinutes = config.Bind("Round", nameof(MinTimePerModuleMinutes), 3f,
            "Extra round minutes for each module of the level.");
        CloseGraceMinutes = config.Bind("Round", nameof(CloseGraceMinutes), 5f,
            "Minutes after the round clock during which living players outside the truck still block the close.");
        // SeriesWinLead only matters when this is true. With the defaults a series needs a
        // three-round lead, such as 5 rounds to 2.
        SeriesEnable = config.Bind("Round", nameof(SeriesEnable), false,
            "Crown a series champion once a team leads by SeriesWinLead rounds.");
        SeriesWinLead = config.Bind("Round", nameof(SeriesWinLead), 3,
            "Round lead that wins the series.");

        ValuableMultiplier = config.Bind("Level", nameof(ValuableMultiplier), 2f,
            "Multiplier on the level's valuable spawn (value curves and max amount).");

        // BepInEx writes an enum entry to the file by its value name, so the file holds text such
        // as DualGrab rather than a number.
        ExtractionGate = config.Bind("Extraction", nameof(ExtractionGate), GateMode.DualGrab,
            "What a check needs before it extracts: DualGrab (both teams hold its button), Carts (both team carts nearby) or Off.");
        CartRadius = config.Bind("Extraction", nameof(CartRadius), 12f,
            "Distance within which a team cart counts as at the check (Carts gate).");
        // The two solo entries work together. By their descriptions, with the defaults a lone team
        // can never release the gate until both goals are met. After that, a 1-minute solo hold is
        // enough.
        SoloHoldMinutes = config.Bind("Extraction", nameof(SoloHoldMinutes), 0f,
            "Minutes a single team must hold alone before the gate releases for it (0 = never alone).");
        BothGoalsSoloMinutes = config.Bind("Extraction", nameof(BothGoalsSoloMinutes), 1f,
            "Minutes a single team must hold alone once both goals are met (0 = off).");
        ExclusiveChecks = config.Bind("Extraction", nameof(ExclusiveChecks), false,
            "Pressing a check claims it for the presser's team.");

        OwnershipGraceSeconds = config.Bind("Ownership", nameof(OwnershipGraceSeconds), 5f,
            "Seconds an owned item may stay outside a team cart or check before it loses its owner.");
        BlockRivalTouch = config.Bind("Ownership", nameof(BlockRivalTouch), true,
            "The rival team cannot grab or break a team's items, carts and bags.");
        AllowGrabHeldByRival = config.Bind("Ownership", nameof(AllowGrabHeldByRival), false,
            "Allow grabbing an object that a rival is holding.");

        // This is an int, unlike the other cost entries. By the description of ReviveCostPercent
        // below, it is also the cost used when that percent is set to 0.
        ReviveCostFlat = config.Bind("Revive", nameof(ReviveCostFlat), 5000,
            "Revive cost used before the round's value is known.");
        ReviveCostPercent = config.Bind("Revive", nameof(ReviveCostPercent), 5f,
            "Revive cost as a percent of the round's starting value (0 = use the flat cost).");
        ReviveEscalationPercent = config.Bind("Revive", nameof(ReviveEscalationPercent), 1f,
            "Percent added to the revive cost for every revive already bought.");

        DuplicateForTeams = config.Bind("Shop", nameof(DuplicateForTeams), true,
            "Double the shop stock: one copy of each item per team.");
        // This is a count per team; the default 0 gives none.
        FreeWalkies = config.Bind("Shop", nameof(FreeWalkies), 0,
            "Walkie-talkies each team gets without paying in the shop.");

        TeamCrowns = config.Bind("Display", nameof(TeamCrowns), true,
            "Show a crown of the team colour over each living teammate.");
        VerboseLogs = config.Bind("Debug", nameof(VerboseLogs), false,
            "Write detailed diagnostic lines to the log.");
    }
}
