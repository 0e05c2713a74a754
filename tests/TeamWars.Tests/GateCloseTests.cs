/*
 * Exercises the host-side gates that hold a full check back from extracting, and the rules for
 * closing a round at the truck and crowning a series. Tests step the engine in 0.1-second frames
 * through Run, which can replay a guest's network message once per simulated second, as the guest
 * client keeps resending it. FillFirstCheck pushes the first check over its goal. The gate is then
 * met with knob grabs, guest hold events or cart positions, and the tests check the floating
 * notice, HUD lines, log text and sent events.
 */
using System;
using System.Linq;
using Photon.Pun;
using TMPro;
using UnityEngine;
using Xunit;
using static TeamWars.TeamNetworking;
using State = ExtractionPoint.State;

namespace TeamWars.Tests;

// Jobs 7, 8, 16: the dual-grab gate, the carts gate, the round close at the truck and the series.
public class GateCloseTests : HostTest
{
    /// <summary>
    /// Ends at the per-module value, so each caller appends its own number followed by the rest of
    /// its config.
    /// </summary>
    private const string FastClock = "[Round]\nMinTimeBaseMinutes = 0\nMinTimePerModuleMinutes = ";

    /// <summary>
    /// Joins every active notice label with a bar, giving an empty string when none is shown.
    /// </summary>
    private static string Notice() => string.Join("|", UnityEngine.Object.FindObjectsOfType<TextMeshPro>()
        .Where(text => text.name == "TeamWarsCheckNotice" && text.gameObject.activeSelf).Select(text => text.text));

    private static bool Hud(string part) => Engine.GuiLines.Any(line => line.Contains(part));

    /// <summary>
    /// Picks the knob nearest the check; First throws if the scene has none.
    /// </summary>
    private static StaticGrabObject Knob(ExtractionPoint check) => UnityEngine.Object.FindObjectsOfType<StaticGrabObject>()
        .Where(grab => grab.name == "Knob").OrderBy(grab => Vector3.Distance(grab.transform.position, check.transform.position)).First();

    // Frames; every second (10 frames) a guest's message arrives, as its client resends it.
    private static void Run(int frames, Action guestEachSecond = null)
    {
        for (int i = 0; i < frames; i++)
        {
            // Fires on frames 0, 10, 20 and so on, so Run(10, ...) sends once and Run(30, ...)
            // three times.
            if (guestEachSecond != null && i % 10 == 0) guestEachSecond();
            Engine.Step(0.1f);
        }
    }

    // Red's player carries the 5000 valuable into the first check and presses it: the check is full (goal 3750).
    private static ExtractionPoint FillFirstCheck(Level level)
    {
        var check = level.Checks[0];
        var player = level.Players[1];
        GameHost.AimAt(player, level.Valuables[0].transform.position);
        GameHost.Grab(player, level.Valuables[0].physGrabObject);
        GameHost.Place(level.Valuables[0], check.transform.position + Vector3.up * 0.5f);
        Engine.Step(0.1f);
        GameHost.Release(player);
        GameHost.PressButton(check, player);
        Run(10);
        return check;
    }

    [Fact]
    public void Job7_CheckWaitsUntilBothTeamsHoldTheirButton()
    {
        LoadPlugin();
        OpenRoom(1, 2);
        var level = EnterLevel(2, 5000f, 25000f);
        // The default dual-grab gate adds one knob per check.
        Assert.Equal(2, UnityEngine.Object.FindObjectsOfType<StaticGrabObject>().Count(grab => grab.name == "Knob"));
        var check = FillFirstCheck(level);
        Assert.Equal("FALTAN ROJO Y AZUL", Notice());

        // Red holds its knob; the check moves on to Surplus but still waits for blue.
        GameHost.GrabStatic(level.Players[1], Knob(check));
        Run(30);
        Assert.Equal(State.Surplus, check.currentState);
        Assert.Equal("FALTA AZUL", Notice());

        // i counts frames ten at a time, capping the wait at 100 frames while blue's hold arrives
        // once per second.
        for (int i = 0; i < 100 && check.currentState != State.Complete; i += 10)
        {
            Run(10, () => StandInRoom.Deliver(2, EventHold, new object[] { 0 }));
        }
        Assert.Equal(State.Complete, check.currentState);
        // SequenceEqual compares the boxed payload items with Equals, so both the values and their
        // order must match.
        Assert.Contains(StandInRoom.Sent, sent => sent.Code == EventConfirm && ((object[])sent.Content).SequenceEqual(new object[] { 0, true, true, true, -1, -1 }));
    }

    [Fact]
    public void Job7_SoloHoldReleasesAfterItsMinutesAndALostHoldStopsTheCountdown()
    {
        // 0.05 minutes is 3 seconds, which is 30 frames of 0.1 s.
        LoadPlugin("[Extraction]\nSoloHoldMinutes = 0.05\n");
        OpenRoom(1, 2);
        var level = EnterLevel(2, 5000f, 25000f);
        var check = FillFirstCheck(level);
        GameHost.GrabStatic(level.Players[1], Knob(check));
        Run(10);
        Assert.Equal(State.Surplus, check.currentState);
        Assert.Matches(@"^FALTA AZUL 0:0[1-3]$", Notice());
        Assert.True(Hud("Check: solo Rojo, se libera en 0:0"));

        // Together with the earlier 10, these 35 frames pass the 30-frame solo limit, so the check
        // enters Warning.
        Run(25);
        Assert.Equal(State.Warning, check.currentState);
        GameHost.Release(level.Players[1]);
        Run(30);
        Assert.Equal(State.Active, check.currentState);
        Assert.Contains("aborted Warning -> Active (release lost mid-countdown)", Log.ToString());

        // A fresh hold restarts the countdown, and 40 frames again exceed the 30-frame limit.
        GameHost.GrabStatic(level.Players[1], Knob(check));
        Run(40);
        Assert.Equal(State.Warning, check.currentState);
    }

    [Fact]
    public void Job8_CheckWaitsUntilBothTeamCartsStandNearIt()
    {
        // With radius 8, blue's cart at 7 units counts and red's at 9 does not; moving red to 5
        // units clears the gate.
        LoadPlugin("[Extraction]\nExtractionGate = Carts\nCartRadius = 8\n");
        OpenRoom(1, 2);
        var level = EnterLevel(2, 5000f, 25000f);
        var red = GameHost.AddCart(new Vector3(-2f, 0f, 3f));
        var blue = GameHost.AddCart(new Vector3(2f, 0f, 3f));
        Run(11);
        var check = FillFirstCheck(level);
        Assert.Equal("FALTAN CARROS ROJO Y AZUL", Notice());

        GameHost.Place(blue, check.transform.position + new Vector3(7f, 0f, 0f));
        GameHost.Place(red, check.transform.position + new Vector3(-9f, 0f, 0f));
        Run(20);
        Assert.Equal(State.Surplus, check.currentState);
        Assert.Equal("FALTA CARRO ROJO", Notice());

        GameHost.Place(red, check.transform.position + new Vector3(-5f, 0f, 0f));
        Run(5);
        Assert.Equal(State.Warning, check.currentState);
        Assert.Equal("", Notice());
    }

    [Fact]
    public void Job8_ATeamWithoutACartIsNotAskedForOne()
    {
        LoadPlugin("[Extraction]\nExtractionGate = Carts\n");
        OpenRoom(1, 2);
        var level = EnterLevel(2, 5000f, 25000f);
        // Only one cart exists, so the notice names just red's cart and blue is never asked for
        // one.
        var only = GameHost.AddCart(new Vector3(0f, 0f, 3f));
        Run(11);
        var check = FillFirstCheck(level);
        Assert.Equal("FALTA CARRO ROJO", Notice());

        Run(10);
        Assert.Equal(State.Surplus, check.currentState);
        GameHost.Place(only, check.transform.position + Vector3.right * 3f);
        Run(5);
        Assert.Equal(State.Warning, check.currentState);
    }

    [Fact]
    public void Job16_BothTeamsOnTheScreenCloseTheRoundAndCrownTheSeries()
    {
        // 0.02 minutes per module with no base time is 1.2 seconds, so departure is refused at
        // first and allowed after the 20 frames below.
        LoadPlugin(FastClock + "0.02\nSeriesEnable = true\nSeriesWinLead = 1\n[Extraction]\nExtractionGate = Carts\n");
        OpenRoom(1, 2);
        var level = EnterLevel(2, 5000f, 25000f);
        var check = FillFirstCheck(level);
        Run(50);
        Assert.Equal(State.Complete, check.currentState);

        var truck = level.Truck;
        truck.GotoNextLevel();
        Assert.False(truck.levelLeft);
        Assert.Contains("Level close not allowed yet: faltan 0:0", Log.ToString());

        Run(20);
        var host = level.Players[1];
        GameHost.Place(host, new Vector3(0f, 0f, 2f));
        GameHost.AimAt(host, truck.transform.position);
        // Holding secondary aim at the truck does not close the round by itself; the grab on the
        // truck's static object does.
        GameHost.Hold(InputKey.SecondaryAim, true);
        Run(10, () => StandInRoom.Deliver(2, EventTruckHold, new object[] { true }));
        Assert.False(TeamState.RoundClosed);
        GameHost.GrabStatic(host, truck.staticGrabObject);

        Assert.True(TeamState.RoundClosed);
        // Red takes the round, and with a win lead of 1 that single round already crowns it.
        Assert.Equal(new[] { 1, 0 }, TeamState.RoundsWon);
        Assert.Equal(0, TeamState.SeriesWinner);
        Assert.Equal(new object[] { 0, 1, 0, 0 }, StandInRoom.Sent.Last(sent => sent.Code == EventRoundClosed).Content);
        // Blue keeps holding for 20 more frames, after which the truck leaves.
        Run(20, () => StandInRoom.Deliver(2, EventTruckHold, new object[] { true }));
        Assert.True(truck.levelLeft);
        Assert.True(Hud("¡RONDA PARA ROJO! (rondas Rojo 1 - Azul 0)"));
        // Thirty frames later the round banner is gone and the series champion line remains.
        Run(30);
        Assert.False(Hud("¡RONDA PARA"));
        Assert.True(Hud("Campeón de la serie: Equipo Rojo"));
    }

    [Fact]
    public void Job16_DepartureRefusedForPlayersOutsideOrAMissingTeamAndADrawAwardsNoRound()
    {
        // A zero per-module time removes the clock, so the refusals below come from the player and
        // screen rules.
        LoadPlugin(FastClock + "0\nSeriesEnable = true\nSeriesWinLead = 1\n");
        OpenRoom(1, 2);
        var level = EnterLevel(2, 5000f, 25000f);
        var truck = level.Truck;
        // Blue stands 20 units away, which counts as alive and outside the truck.
        GameHost.Place(level.Players[2], new Vector3(20f, 0f, 0f));
        truck.GotoNextLevel();
        Assert.False(truck.levelLeft);
        Assert.Contains("Level close not allowed yet: hay jugadores vivos fuera del camión", Log.ToString());

        GameHost.Place(level.Players[2], new Vector3(1f, 0f, 0f));
        GameHost.GrabStatic(level.Players[1], truck.staticGrabObject);
        Run(10);
        Assert.Equal(TruckScreenText.PlayerChatBoxState.Typing, truck.playerChatBoxState);
        // A refused departure also resets the screen's chat box from Typing to Idle.
        truck.GotoNextLevel();
        Assert.False(truck.levelLeft);
        Assert.Equal(TruckScreenText.PlayerChatBoxState.Idle, truck.playerChatBoxState);
        Assert.Contains("Level close not allowed yet: falta AZUL en la pantalla", Log.ToString());

        Run(10, () => StandInRoom.Deliver(2, EventTruckHold, new object[] { true }));
        GameHost.Release(level.Players[1]);
        // Red grabs again after blue's hold has arrived, yet the round stays open until more held
        // frames pass.
        GameHost.GrabStatic(level.Players[1], truck.staticGrabObject);
        Assert.False(TeamState.RoundClosed);
        Run(20, () => StandInRoom.Deliver(2, EventTruckHold, new object[] { true }));
        Assert.True(truck.levelLeft);

        // Saving and one more frame close the round; nothing was extracted, so neither team leads,
        // no round is awarded and there is no winner.
        StatsManager.instance.SaveGame();
        Run(1);
        Assert.True(TeamState.RoundClosed);
        Assert.Equal(-1, TeamState.LastWinner);
        Assert.Equal(new[] { 0, 0 }, TeamState.RoundsWon);
        Assert.Equal(-1, TeamState.SeriesWinner);
        Assert.False(Hud("RONDA PARA"));
    }
}
