using System.Linq;
using Photon.Pun;
using UnityEngine;
using Xunit;
using static TeamWars.TeamNetworking;

namespace TeamWars.Tests;

// Jobs 2 (teams) and 3 (host settings), issue 8 (messages between host and guests), issue 4 (settings file).
public class TeamsNetworkTests : HostTest
{
    private const int Red = TeamState.Red;
    private const int Blue = TeamState.Blue;

    private static Color? Crown(PlayerAvatar player)
    {
        Transform crown = player.playerAvatarVisuals.attachPointTopHeadMiddle.Find("TeamWars_TeamCrown");
        return crown == null ? null : crown.GetComponentInChildren<MeshRenderer>().sharedMaterial.color;
    }

    private static int[] Teams(params int[] actors) => actors.Select(TeamState.GetTeam).ToArray();

    private static object LastSent(byte code) => StandInRoom.Sent.Last(sent => sent.Code == code).Content;

    [Fact]
    public void HostSplitsTeamsGuestLearnsThemAndCrownsFollow()
    {
        LoadPlugin();
        OpenRoom(1, 2, 3);
        var level = EnterLevel(2);

        Assert.Equal(new[] { Red, Blue, Red }, Teams(1, 2, 3));
        Assert.True(Crown(level.Players[1]).Value.r > 0.5f);
        Assert.True(Crown(level.Players[2]).Value.b > 0.5f);

        // The same scene seen by actor 2 as a guest: a new room starts with no table until the host's tally.
        TeamState.Spent[Red] = 700;
        GameHost.Frames(6);
        object tally = LastSent(EventTally);
        StandInRoom.Open(2, 1);
        TeamState.Spent[Red] = 0;
        GameHost.Frames(11);
        Assert.Equal(-1, TeamState.LocalTeam);
        Assert.Null(Crown(level.Players[1]));
        StandInRoom.Deliver(1, EventTally, tally);
        GameHost.Frames(11);
        Assert.Equal(Blue, TeamState.LocalTeam);
        Assert.Equal(new[] { Red, Blue, Red }, Teams(1, 2, 3));
        Assert.Equal(700, TeamState.Spent[Red]);
        Assert.True(Crown(level.Players[3]).Value.r > 0.5f);

        GameHost.Kill(level.Players[3]);
        GameHost.Frames(11);
        Assert.Null(Crown(level.Players[3]));
        Assert.NotNull(Crown(level.Players[2]));

        ConfigSettings.TeamCrowns.Value = false;
        GameHost.Frames(11);
        Assert.Null(Crown(level.Players[1]));
        Assert.Null(Crown(level.Players[2]));
    }

    [Fact]
    public void TeamsFillTheSmallerSideAndLastTheRoom()
    {
        LoadPlugin();
        OpenRoom(1, 2, 3);
        StandInRoom.Leave(2);
        StandInRoom.Join(4);
        StandInRoom.Join(5);
        // Rojo 1,3 against nobody: both newcomers go Azul; actor 2 comes back on its old side.
        StandInRoom.Join(2);
        Assert.Equal(new[] { Red, Red, Blue, Blue, Blue }, Teams(1, 3, 4, 5, 2));

        OpenRoom(1);
        GameHost.Frames(1);
        Assert.Equal(new[] { Red, -1 }, Teams(1, 2));
    }

    [Fact]
    public void HostSettingsFromTheFileReachGuestsWhileInTheRoom()
    {
        LoadPlugin("[Extraction]\nExtractionGate = Carts\nCartRadius = 20\n");
        Assert.Equal(20f, HostConfig.CartRadius);
        OpenRoom(1, 2);
        object config = LastSent(EventConfig);

        // Actor 2 as a guest with other settings of its own.
        ConfigSettings.CartRadius.Value = 7f;
        ConfigSettings.ExtractionGate.Value = GateMode.Off;
        StandInRoom.Open(2, 1);
        StandInRoom.Deliver(1, EventConfig, config);
        Assert.Equal(20f, HostConfig.CartRadius);
        Assert.Equal(GateMode.Carts, HostConfig.Gate);

        StandInRoom.Close();
        Assert.Equal(7f, HostConfig.CartRadius);
        Assert.Equal(GateMode.Off, HostConfig.Gate);

        // Its own room, joined by actor 6: it plays by what it sends (issue 17).
        StandInRoom.Open(2, 2);
        StandInRoom.Join(6);
        Assert.Equal(7f, ((float[])((object[])LastSent(EventConfig))[0])[7]);
        Assert.Equal(7f, HostConfig.CartRadius);

        // Back in actor 1's room; the host leaves and actor 2 is the master.
        StandInRoom.Open(2, 1);
        StandInRoom.Deliver(1, EventConfig, config);
        StandInRoom.Leave(1);
        GameHost.Frames(1);
        Assert.Equal(GateMode.Off, HostConfig.Gate);
    }

    [Fact]
    public void HostTakesGuestHoldsAndRevivesFromTheRoomsSender()
    {
        LoadPlugin("[Revive]\nReviveCostPercent = 0\nReviveCostFlat = 1000\n");
        OpenRoom(1, 2, 3, 4);
        var level = EnterLevel(2);

        StandInRoom.Deliver(2, EventHold, new object[] { 0 });
        Assert.Equal(new[] { Red }, TeamCheckConfirm.MissingHolders(level.Checks[0]));

        // Azul (2, 4) has 1500; actor 2 in the truck buys back actor 4, then can't afford the dearer second.
        TeamState.Earned[Blue] = 1500;
        GameHost.Kill(level.Players[4]);
        StandInRoom.Deliver(2, EventRequestRevive, new object[] { 4 });
        var result = StandInRoom.Sent.Last(sent => sent.Code == EventReviveResult);
        Assert.Equal(new[] { 2 }, result.TargetActors);
        Assert.Equal(new object[] { true }, result.Content);
        Assert.Equal(1000, TeamState.Spent[Blue]);
        Assert.False(level.Players[4].isDisabled);

        GameHost.Kill(level.Players[4]);
        StandInRoom.Deliver(2, EventRequestRevive, new object[] { 4 });
        Assert.Equal(new object[] { false }, LastSent(EventReviveResult));
        Assert.Equal(1000, TeamState.Spent[Blue]);
        Assert.True(level.Players[4].isDisabled);
    }

    [Fact]
    public void GuestAppliesWhatOnlyTheHostPublishes()
    {
        LoadPlugin("[Extraction]\nExclusiveChecks = true\n");
        OpenRoom(2, 3);
        // A level just before: its checks must not stand in for this one's (the claims come 0.3 s in).
        EnterLevel(2);
        var level = EnterLevel(2);
        int check = level.Checks[1].photonView.ViewID;
        int valuable = GameHost.AddValuable(new Vector3(0f, 0f, 20f), 500f).GetComponent<PhotonView>().ViewID;

        StandInRoom.Deliver(1, EventClaims, new object[] { new[] { check, Blue } });
        StandInRoom.Deliver(1, EventConfirm, new object[] { 0, false, true, false, -1, -1 });
        StandInRoom.Deliver(1, EventTruckConfirm, new object[] { true, false, Red, 42 });
        StandInRoom.Deliver(1, EventOwnership, new object[] { new[] { valuable, Red }, OwnershipPurchase });
        StandInRoom.Deliver(1, EventRoundClosed, new object[] { Blue, 1, 2, -1 });

        Assert.Equal(Blue, TeamExclusiveClaims.OwnerOf(level.Checks[1]));
        GameHost.Frames(1);
        Assert.Equal(new Color(0.2f, 0.45f, 1f), level.Checks[1].spotlight1.color);
        TeamCheckConfirm.HolderFlags(level.Checks[0], out bool red, out bool blue);
        Assert.True(red && !blue);
        Assert.True(TeamTruckHold.TryGetSolo(out int soloTeam, out int soloSecs) && soloTeam == Red && soloSecs == 42);
        Assert.Equal(Red, TeamOwnership.TeamOfByView(valuable));
        Assert.True(TeamState.RoundClosed && TeamState.LastWinner == Blue && TeamState.RoundsWon[Blue] == 2);

        // The host's tally: Azul earned 1000 before, hauled 3000 in this level, spent 500.
        int[] accounts = { 0, 1000, 0, 500, 0, 0, 0, 0, 0, 3000, 0, 0, 0, 0, 0, -1, 0, 0 };
        StandInRoom.Deliver(1, EventTally, new object[] { new[] { 1, Red, 2, Blue, 3, Red }, accounts, new float[3], false, new int[0], new int[0] });
        Assert.Equal(3500, TeamState.ReviveFunds(Blue));

        // Actor 3 is no host: its published state and its host-only requests change nothing here.
        StandInRoom.Deliver(3, EventClaims, new object[] { new[] { check, Red } });
        StandInRoom.Deliver(3, EventRoundClosed, new object[] { Red, 5, 0, Red });
        StandInRoom.Deliver(3, EventRequestRevive, new object[] { 2 });
        Assert.Equal(Blue, TeamExclusiveClaims.OwnerOf(level.Checks[1]));
        Assert.Equal(Blue, TeamState.LastWinner);
        Assert.DoesNotContain(StandInRoom.Sent, sent => sent.Code == EventReviveResult);
    }
}
