using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace TeamWars;

internal static class TeamRevive
{
    // Cost as a percentage of the round's starting point total: the same
    // decision weight whatever the route (a flat number buys nothing on the
    // big maps). Flat fallback (used before the round snapshot exists).
    public static int Cost()
    {
        int cost;
        float percent = HostConfig.ReviveCostPercent;
        if (percent > 0f && TeamState.RoundStartTotal > 0)
            cost = Mathf.Max(0, (int)(percent / 100f * TeamState.RoundStartTotal / TeamRound.SpawnDivisor()));
        else
            cost = Mathf.Max(0, HostConfig.ReviveCostFlat);
        // Attrition: every ticket already used makes the next one T% dearer,
        // so long rounds run out of lives instead of buying forever.
        float escalation = HostConfig.ReviveEscalationPercent;
        if (escalation > 0f && TeamState.ReviveUses > 0 && cost > 0)
            cost = (int)(cost * (1f + escalation / 100f * TeamState.ReviveUses));
        return cost;
    }

    public static string CostLabel(int cost)
    {
        // Values under ±1000 show in full; above that they are truncated to whole thousands, so
        // 1999 shows as 1k.
        return cost < 1000 && cost > -1000 ? cost.ToString() : $"{cost / 1000}k";
    }

    public static List<PlayerAvatar> DeadTeammates(int team)
    {
        var dead = new List<PlayerAvatar>();
        if (team != TeamState.Red && team != TeamState.Blue) return dead;
        var list = SemiFunc.PlayerGetList();
        if (list == null) return dead;
        foreach (var avatar in list)
        {
            if (IsRevivable(avatar, team)) dead.Add(avatar);
        }
        return dead;
    }

    public static int DeadCount(int team)
    {
        if (team != TeamState.Red && team != TeamState.Blue) return 0;
        int count = 0;
        var list = SemiFunc.PlayerGetList();
        if (list == null) return 0;
        foreach (var avatar in list)
        {
            if (IsRevivable(avatar, team)) count++;
        }
        return count;
    }

    /// <summary>First revivable teammate (player list order), or false.</summary>
    public static bool TryFirstDead(int team, out PlayerAvatar avatar)
    {
        avatar = null;
        if (team != TeamState.Red && team != TeamState.Blue) return false;
        var list = SemiFunc.PlayerGetList();
        if (list == null) return false;
        foreach (var candidate in list)
        {
            if (!IsRevivable(candidate, team)) continue;
            avatar = candidate;
            return true;
        }
        return false;
    }

    private static bool IsRevivable(PlayerAvatar avatar, int team)
    {
        if (avatar == null || avatar.photonView == null) return false;
        if (TeamState.GetTeam(avatar.photonView.OwnerActorNr) != team) return false;
        // Revivable means on the team, disabled, and still having a death head; a disabled player
        // without a head cannot be revived.
        if (!GameInternals.IsPlayerDisabled(avatar)) return false;
        return GameInternals.DeathHead(avatar) != null;
    }

    private static PlayerAvatar AvatarOf(int actor)
    {
        var list = SemiFunc.PlayerGetList();
        if (list == null) return null;
        foreach (var avatar in list)
        {
            if (avatar != null && avatar.photonView != null && avatar.photonView.OwnerActorNr == actor)
                return avatar;
        }
        return null;
    }

    /// <summary>Host applies a revive request: the requester must stand in the
    /// truck with enough team funds; the cost is debited and the tally broadcast.
    /// False = refused (nothing changes).</summary>
    public static bool ApplyRequest(int targetActor, int requesterActor)
    {
        // Only the master session changes funds, and only during a running level.
        if (!TeamNetworking.IsMasterSession || RunManager.instance == null || !SemiFunc.RunIsLevel())
            return false;
        var director = GameDirector.instance;
        // No revives while the level is loading, ending or lost.
        if (director != null && (director.currentState == GameDirector.gameState.Load
            || director.currentState == GameDirector.gameState.Outro
            || director.currentState == GameDirector.gameState.End
            || director.currentState == GameDirector.gameState.EndWait
            || director.currentState == GameDirector.gameState.Death))
            return false;
        PlayerAvatar avatar = AvatarOf(targetActor);
        if (avatar == null || avatar.photonView == null || !GameInternals.IsPlayerDisabled(avatar))
            return false;
        if (GameInternals.DeathHead(avatar) == null)
        {
            Plugin.Log($"Revive refused: actor {targetActor} has no death head left");
            return false;
        }
        int team = TeamState.GetTeam(targetActor);
        if (team != TeamState.Red && team != TeamState.Blue) return false;
        PlayerAvatar requester = AvatarOf(requesterActor);
        if (requester == null || GameInternals.IsPlayerDisabled(requester)
            || TeamState.GetTeam(requesterActor) != team)
            return false; // only a living teammate can fund a revive
        if (!GameInternals.IsInTruck(requester.RoomVolumeCheck))
            return false; // revives are bought from inside the truck
        int cost = Cost();
        // Funds are checked against the cost at the moment of the request, including escalation
        // from earlier uses.
        if (TeamState.ReviveFunds(team) < cost)
        {
            Plugin.Log($"Revive refused: {(team == TeamState.Red ? "Rojo" : "Azul")} funds {TeamState.ReviveFunds(team)} < {cost}");
            return false;
        }
        // The debit happens before Revive so a throw can be undone by the refund below, leaving
        // funds as they were.
        TeamState.Spent[team] += cost;
        try
        {
            avatar.Revive(false);
        }
        catch (Exception e)
        {
            TeamState.Spent[team] -= cost; // nothing revived, nothing paid
            Plugin.Log($"Revive failed for actor {targetActor}, refunded: {e.Message}");
            return false;
        }
        string teamLabel = team == TeamState.Red ? "Rojo" : "Azul";
        // ReviveUses rises only after a successful revive, so a failed one never raises the next
        // price.
        Plugin.Log($"Revive: actor {targetActor} ({teamLabel}) bought back for {cost} (use #{TeamState.ReviveUses + 1})");
        TeamState.ReviveUses++;
        TeamNetworking.Instance?.BroadcastTally();
        return true;
    }
}
