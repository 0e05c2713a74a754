using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace TeamWars.Tests;

// Jobs 4, 5, 6, 17, 18: round clock and goals, team haul and check points, intake cap, accounts, valuable spawn.
public class RoundHaulTests : HostTest
{
    private const string GateOff = "[Extraction]\nExtractionGate = Off\n";

    // The player carries the item into the check and lets go; the game takes it in on the next frames.
    private static void Deliver(PlayerAvatar player, Component item, ExtractionPoint check)
    {
        GameHost.Grab(player, item.GetComponent<PhysGrabObject>());
        GameHost.Place(item, check.transform.position);
        GameHost.Release(player);
        GameHost.Frames(4);
    }

    // The check's button is pressed and frames run until the extraction has finished.
    private static void Extract(ExtractionPoint check, PlayerAvatar presser)
    {
        GameHost.PressButton(check, presser);
        for (int i = 0; i < 200 && check.currentState != ExtractionPoint.State.Complete; i++)
        {
            GameHost.Frames(1);
        }
        Assert.Equal(ExtractionPoint.State.Complete, check.currentState);
        GameHost.Frames(2);
    }

    // Job 4: arming sets the level total, clock and goals by living crew; a death lowers its team's goal; checks and HUD show them.
    [Fact]
    public void Job4_EnteringALevelArmsTheClockAndTheTeamGoals()
    {
        LoadPlugin();
        OpenRoom(1, 2, 3);
        var level = EnterLevel(2, 4000f, 4000f, 2000f, 2000f);
        var check = level.Checks[0];

        Assert.Equal(12000, TeamState.LevelTotal);
        Assert.Equal(new[] { 2000, 1000 }, TeamState.Goal);
        Assert.All(level.Checks, point => Assert.Equal(2000, point.haulGoal));
        Assert.Contains("Salida en 28:00", Engine.GuiLines);
        Assert.Contains(Engine.GuiLines, line => line.StartsWith("Equipo Rojo") && line.Contains("Puntos: Rojo 0 - Azul 0"));

        GameHost.PressButton(check, level.Players[1]);
        Assert.Equal(2000, check.haulGoal);
        GameHost.Kill(level.Players[3]);
        GameHost.Frames(2);
        Assert.Equal(new[] { 1000, 1000 }, TeamState.Goal);
        Assert.Equal(1000, check.haulGoal);
        check.haulGoal = 5000;
        GameHost.Frames(1);
        Assert.Equal(TeamRound.CheckGoal(), check.haulGoal);
        Assert.Contains(Engine.GuiLines, line => line.Contains("Botín: Rojo 0/1000"));
    }

    // Job 5: a Rojo valuable and an Azul box count for their teams; the larger fraction of goal takes the point, a draw none; a new level clears the round.
    [Fact]
    public void Job5_TheTeamWithTheLargerFractionOfItsGoalGetsTheCheckPoint()
    {
        LoadPlugin(GateOff);
        OpenRoom(1, 2);
        var level = EnterLevel(2, 6000f, 3000f, 3000f, 12000f);
        PlayerAvatar rojo = level.Players[1], azul = level.Players[2];
        var box = GameHost.AddBox(new Vector3(-3f, 0f, 15f), 2000);
        Assert.Equal(new[] { 3000, 3000 }, TeamState.Goal);

        Deliver(rojo, level.Valuables[0], level.Checks[0]);
        Deliver(azul, box, level.Checks[0]);
        GameHost.Grab(azul, level.Valuables[0].physGrabObject);
        GameHost.Release(azul);
        Extract(level.Checks[0], rojo);
        Assert.Equal(new[] { 6000, 2000 }, TeamState.Haul);
        Assert.Equal(new[] { 1, 0 }, TeamState.Points);

        Deliver(rojo, level.Valuables[1], level.Checks[1]);
        Deliver(azul, level.Valuables[2], level.Checks[1]);
        Extract(level.Checks[1], azul);
        Assert.Equal(new[] { 9000, 5000 }, TeamState.Haul);
        Assert.Equal(new[] { 1, 0 }, TeamState.Points);
        Assert.Contains("Check point: draw", Log.ToString());

        GameHost.LoadLevel();
        GameHost.Frames(2);
        Assert.Equal(new[] { 0, 0 }, TeamState.Points);
        Assert.Equal(new[] { 0, 0 }, TeamState.Haul);
        Assert.Equal(new[] { 9000, 5000 }, TeamState.Earned);
    }

    // Job 5: the extraction takes loot lying in another check too, so it counts for its team there.
    [Fact]
    public void Job5_LootInAnotherCheckCountsWithTheExtractionThatTakesIt()
    {
        LoadPlugin(GateOff);
        OpenRoom(1, 2, 3, 4);
        var level = EnterLevel(3, 4000f, 1000f, 12000f);
        PlayerAvatar rojo = level.Players[1], azul = level.Players[2];
        var box = GameHost.AddBox(new Vector3(-3f, 0f, 15f), 2000);

        Deliver(rojo, level.Valuables[0], level.Checks[0]);
        Deliver(azul, box, level.Checks[0]);
        Deliver(azul, level.Valuables[1], level.Checks[1]);
        Extract(level.Checks[0], rojo);
        Assert.Equal(7000, StatsManager.instance.RunStat("totalHaul"));
        Assert.Equal(new[] { 4000, 3000 }, TeamState.Haul);
    }

    // Loot carried out and delivered again counts for the new carrier's team; loot nobody carried counts for no team.
    [Fact]
    public void LootCountsForItsLastDeliveryAndUnheldLootForNobody()
    {
        LoadPlugin(GateOff);
        OpenRoom(1, 2);
        var level = EnterLevel(2, 6000f, 3000f, 3000f);
        PlayerAvatar rojo = level.Players[1], azul = level.Players[2];
        var check = level.Checks[0];

        Deliver(rojo, level.Valuables[0], check);
        GameHost.Place(level.Valuables[0], new Vector3(0f, 0f, 20f));
        GameHost.Frames(2);
        Deliver(azul, level.Valuables[0], check);
        GameHost.Place(level.Valuables[1], check.transform.position);
        GameHost.Frames(2);
        Extract(check, rojo);

        Assert.Equal(new[] { 0, 6000 }, TeamState.Haul);
        Assert.Equal(new[] { 0, 1 }, TeamState.Points);
        Assert.Equal(9000, StatsManager.instance.RunStat("totalHaul"));
    }

    private static string Notice()
    {
        return Object.FindObjectsOfType<TMPro.TextMeshPro>()
            .Where(label => label.name == "TeamWarsCheckNotice" && label.gameObject.activeSelf)
            .Select(label => label.text).SingleOrDefault();
    }

    // Job 6: best-fill admit trims back to the tray, a veto shows on the notice, refused loot counts once it fits and stays out while the check extracts, the last check is uncapped.
    [Fact]
    public void Job6_ATeamsIntakeInOneCheckStopsAtItsCap()
    {
        LoadPlugin(GateOff);
        OpenRoom(1, 2);
        var level = EnterLevel(2, 500f, 2000f, 1500f, 3000f, 1000f);
        PlayerAvatar rojo = level.Players[1];
        ExtractionPoint check = level.Checks[0], last = level.Checks[1];
        var haul = level.Round.dollarHaulList;
        GameObject[] v = level.Valuables.Select(valuable => valuable.gameObject).ToArray();
        GameHost.PressButton(check, rojo);

        Deliver(rojo, level.Valuables[0], check);
        Deliver(rojo, level.Valuables[1], check);
        Assert.Equal(new[] { v[1] }, haul);
        Assert.True(check.InArea(v[0].transform.position));
        Assert.Equal("LLENO ROJO 2k/2k +500", Notice());
        Deliver(rojo, level.Valuables[2], check);
        Assert.Equal(new[] { v[1] }, haul);
        Assert.Equal("LLENO ROJO 2k/2k +2k", Notice());

        GameHost.Place(level.Valuables[1], new Vector3(0f, 0f, 20f));
        GameHost.Frames(4);
        Assert.Equal(new[] { v[0], v[2] }.ToHashSet(), haul.ToHashSet());
        Deliver(rojo, level.Valuables[1], check);

        level.Round.haulGoal = 2000;
        for (int i = 0; i < 200 && check.currentState != ExtractionPoint.State.Complete; i++)
        {
            GameHost.Frames(1);
        }
        foreach (int i in new[] { 1, 3, 4 })
        {
            Deliver(rojo, level.Valuables[i], last);
        }
        Assert.Equal(new[] { v[1], v[3], v[4] }, haul);
        Assert.Equal(new[] { 2000, 0 }, TeamState.Haul);
    }

    // Job 17: the save carries the level's contributions and rounds, a new run clears them, a load restores them.
    [Fact]
    public void Job17_TheSaveCarriesTheTeamAccountsAndANewRunClearsThem()
    {
        string previous = StatsManager.saveFilePath;
        StatsManager.saveFilePath = Path.Combine(ConfigDir, "save.txt");
        try
        {
            LoadPlugin(GateOff);
            OpenRoom(1, 2);
            var level = EnterLevel(2, 6000f, 3000f, 3000f);
            Deliver(level.Players[1], level.Valuables[0], level.Checks[0]);
            Extract(level.Checks[0], level.Players[1]);

            StatsManager.instance.SaveGame();
            string save = File.ReadAllText(StatsManager.saveFilePath);
            Assert.Contains("[teamWars]", save);
            Assert.Contains("earnedRed=6000", save);
            Assert.Contains("roundsRed=1", save);

            StatsManager.instance.RunStartStats();
            Assert.Equal(new[] { 0, 0 }, TeamState.Earned);
            Assert.Equal(new[] { 0, 0 }, TeamState.RoundsWon);
            StatsManager.instance.LoadGame();
            Assert.Equal(new[] { 6000, 0 }, TeamState.Earned);
            Assert.Equal(new[] { 1, 0 }, TeamState.RoundsWon);
        }
        finally
        {
            StatsManager.saveFilePath = previous;
        }
    }

    // Job 18: the spawn curves and max amount are scaled from the first snapshot, never compounded.
    [Fact]
    public void Job18_TheValuableSpawnIsScaledFromASnapshotEachSetup()
    {
        LoadPlugin();
        OpenRoom(1, 2);
        GameHost.LoadLevel();
        var director = ValuableDirector.instance;
        Assert.Equal(40000f, director.totalMaxValue);
        Assert.Equal(40, director.totalMaxAmount);
        Assert.Equal(8, director.tinyMaxAmount);

        director.SetupHost();
        Assert.Equal(40000f, director.totalMaxValue);
        Assert.Equal(40, director.totalMaxAmount);
        ConfigSettings.ValuableMultiplier.Value = 3f;
        director.SetupHost();
        Assert.Equal(60000f, director.totalMaxValue);
        Assert.Equal(60, director.totalMaxAmount);
    }
}
