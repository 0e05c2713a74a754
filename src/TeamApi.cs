namespace TeamWars;

/// <summary>
/// Team numbers for code outside the state class; the same values as TeamState.Red/Blue and the
/// -1 that TeamState.GetTeam returns for an actor without a team.
/// </summary>
internal static class TeamApi
{
    public const int TeamRed = 0;
    public const int TeamBlue = 1;
    public const int TeamNone = -1;
}
