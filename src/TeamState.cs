using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;

namespace TeamWars;

/// <summary>
/// All team state. The host owns it and publishes it (TeamNetworking's tally); guests hold the
/// host's copy. Two-element arrays are indexed by team: Red 0, Blue 1.
/// </summary>
internal static class TeamState
{
    public const int Red = 0;
    public const int Blue = 1;
    public const int TeamSlots = 2;

    // ----- round (one level) -----
    public static readonly int[] Points = new int[TeamSlots];
    public static readonly int[] Haul = new int[TeamSlots];
    public static readonly int[] Goal = new int[TeamSlots];
    // Living crew per team when the round armed: the goal split never falls below it.
    public static readonly int[] StartPlayers = new int[TeamSlots];
    public static int LevelTotal;
    public static int RoundStartTotal;
    // Time.time from which the round may close; 0 = no clock armed.
    public static float CloseDeadline;
    public static bool RoundActive;
    public static bool RoundClosed;

    // ----- run (accounts and series, saved by TeamSave) -----
    public static readonly int[] Earned = new int[TeamSlots];
    public static readonly int[] Spent = new int[TeamSlots];
    public static readonly int[] RoundsWon = new int[TeamSlots];
    public static readonly float[] Charge = new float[TeamSlots];
    public static int ReviveUses;
    // -1 = no winner / no champion; 0 would crown Rojo.
    public static int LastWinner = -1;
    public static int SeriesWinner = -1;
    public static float OverlayUntil;
    // Item name -> bought count per team.
    public static readonly Dictionary<string, int[]> PurchasedByName = new();
    // Every single purchase in the order it happened: (item name, team).
    public static readonly List<(string, int)> PurchaseOrder = new();

    // ----- teams (one room) -----
    // Actor -> team; kept for the whole room session, also for actors that left, so nobody
    // changes side by reconnecting within it.
    private static readonly Dictionary<int, int> teamByActor = new();
    // The same actors in the order they were given a team.
    private static readonly List<int> assignOrder = new();

    /// <summary>
    /// The round/level reset: called on entering and leaving a level, before the controller arms
    /// the new round.
    /// </summary>
    public static void ResetRound()
    {
        for (int team = 0; team < TeamSlots; team++)
        {
            Points[team] = 0;
            Haul[team] = 0;
            Goal[team] = 0;
            StartPlayers[team] = 0;
        }
        RoundClosed = false;
        RoundActive = false;
        LevelTotal = 0;
        RoundStartTotal = 0;
        CloseDeadline = 0f;
    }

    // PUN reports actor -1 for the local player outside a room, and so does this with no player.
    public static int LocalActor => PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : -1;

    public static int LocalTeam => GetTeam(LocalActor);

    /// <returns>0 or 1, or -1 for an actor with no team (not assigned yet, or no actor).</returns>
    public static int GetTeam(int actor)
    {
        return teamByActor.TryGetValue(actor, out int team) ? team : -1;
    }

    /// <summary>
    /// The players in the room, in join order, with or without a team yet (TeamCharge treats a
    /// teamless one as unprovable). No room, no players.
    /// </summary>
    public static IEnumerable<int> AllActors()
    {
        var actors = new List<int>();
        foreach (Player player in PhotonNetwork.PlayerList)
        {
            actors.Add(player.ActorNumber);
        }
        return actors;
    }

    /// <summary>Members of a team still in the room.</summary>
    public static int TeamCount(int team)
    {
        int count = 0;
        foreach (int actor in AllActors())
        {
            if (GetTeam(actor) == team)
            {
                count++;
            }
        }
        return count;
    }

    /// <summary>Players alive (not disabled) per team, by the owner of their avatar's view.</summary>
    public static void LivingCounts(out int red, out int blue)
    {
        red = 0;
        blue = 0;
        List<PlayerAvatar> players = SemiFunc.PlayerGetList();
        if (players == null)
        {
            return;
        }
        foreach (PlayerAvatar avatar in players)
        {
            if (avatar == null || avatar.photonView == null || GameInternals.IsPlayerDisabled(avatar))
            {
                continue;
            }
            int team = GetTeam(avatar.photonView.OwnerActorNr);
            if (team == Red)
            {
                red++;
            }
            else if (team == Blue)
            {
                blue++;
            }
        }
    }

    /// <summary>What a team can spend: earned before this level, plus this level's
    /// contributions so far (on a guest, the host's published haul: only the host counts
    /// them), less what it already spent.</summary>
    public static int ReviveFunds(int team)
    {
        if (team != Red && team != Blue)
        {
            return 0;
        }
        int level = TeamNetworking.IsMasterSession ? TeamHaul.LevelContributions()[team] : Haul[team];
        return Earned[team] + level - Spent[team];
    }

    public static void AddPurchased(string name, int team, int count)
    {
        if (string.IsNullOrEmpty(name) || (team != Red && team != Blue) || count <= 0)
        {
            return;
        }
        if (!PurchasedByName.TryGetValue(name, out int[] counts) || counts == null)
        {
            counts = new int[TeamSlots];
            PurchasedByName[name] = counts;
        }
        counts[team] += count;
        for (int i = 0; i < count; i++)
        {
            PurchaseOrder.Add((name, team));
        }
    }

    /// <summary>
    /// The paying team of each copy of one item, oldest purchase first: the recorded order while
    /// it lasts, capped at each team's count; copies the order does not cover (a save without
    /// order entries) follow, Rojo's before Azul's.
    /// </summary>
    public static List<int> PurchaseSequence(string itemName, int[] counts)
    {
        int wantRed = counts != null && counts.Length > Red ? counts[Red] : 0;
        int wantBlue = counts != null && counts.Length > Blue ? counts[Blue] : 0;
        var sequence = new List<int>();
        int red = 0;
        int blue = 0;
        foreach ((string name, int team) in PurchaseOrder)
        {
            if (name != itemName)
            {
                continue;
            }
            if (team == Red && red < wantRed)
            {
                sequence.Add(Red);
                red++;
            }
            else if (team == Blue && blue < wantBlue)
            {
                sequence.Add(Blue);
                blue++;
            }
        }
        for (; red < wantRed; red++)
        {
            sequence.Add(Red);
        }
        for (; blue < wantBlue; blue++)
        {
            sequence.Add(Blue);
        }
        return sequence;
    }

    // ----- team table (host assigns, guests adopt) -----

    /// <summary>
    /// Host: gives every player of the room without a team the smaller team (ties to Rojo), in
    /// join order. True when the table changed.
    /// </summary>
    internal static bool AssignTeams()
    {
        bool changed = false;
        foreach (Player player in PhotonNetwork.PlayerList)
        {
            if (teamByActor.ContainsKey(player.ActorNumber))
            {
                continue;
            }
            // Counted over players present, so a side that lost a player gets the next one.
            int team = TeamCount(Red) <= TeamCount(Blue) ? Red : Blue;
            teamByActor[player.ActorNumber] = team;
            assignOrder.Add(player.ActorNumber);
            changed = true;
            Plugin.Log($"Teams: actor {player.ActorNumber} -> {(team == Red ? "Rojo" : "Azul")} (Rojo {TeamCount(Red)}, Azul {TeamCount(Blue)})");
        }
        return changed;
    }

    /// <summary>The table as [actor, team, actor, team, ...] in assignment order.</summary>
    internal static int[] TeamTable()
    {
        var table = new int[assignOrder.Count * 2];
        for (int i = 0; i < assignOrder.Count; i++)
        {
            table[i * 2] = assignOrder[i];
            table[i * 2 + 1] = teamByActor[assignOrder[i]];
        }
        return table;
    }

    /// <summary>Guest: the host's table replaces the local one; pairs with no team are dropped.</summary>
    internal static void ApplyTeamTable(int[] table)
    {
        if (table == null)
        {
            return;
        }
        teamByActor.Clear();
        assignOrder.Clear();
        for (int i = 0; i + 1 < table.Length; i += 2)
        {
            int actor = table[i];
            int team = table[i + 1];
            if ((team != Red && team != Blue) || teamByActor.ContainsKey(actor))
            {
                continue;
            }
            teamByActor[actor] = team;
            assignOrder.Add(actor);
        }
    }

    /// <summary>Forgets every team: a new room session starts with an empty table.</summary>
    internal static void ClearTeams()
    {
        teamByActor.Clear();
        assignOrder.Clear();
    }
}
