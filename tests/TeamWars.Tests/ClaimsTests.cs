/*
 * Drives a hosted game through presses, kills and deliveries to check team-exclusive check claims,
 * soul-orb ownership and surplus payouts. Each test loads the plug-in from a config text, opens a
 * room of actors and enters a level of checks, players and valued loot. It then steps frames
 * through GameHost and asserts on check states, TeamState totals and the events sent through
 * StandInRoom. The private helpers at the end read that outgoing traffic and the scene: the last
 * claim table, deny events and the floating notice labels. The order of presses inside each test
 * matters, since every press is judged against the claims made before it.
 */
using System;
using System.Linq;
using Photon.Pun;
using TMPro;
using UnityEngine;
using Xunit;

namespace TeamWars.Tests;

// Jobs 9 (exclusive checks), 10 (soul orbs) and 11 (surplus).
public class ClaimsTests : HostTest
{
    /// <summary>
    /// Shared by the claim tests; the tests that need a [Goals] value prepend it, so one text
    /// carries both sections.
    /// </summary>
    private const string Exclusive = "[Extraction]\nExtractionGate = Off\nExclusiveChecks = true\n";
    private static readonly Color Blue = new Color(0.2f, 0.45f, 1f);

    // Job 9: a press claims the check for the presser's team; painted, owner's goal, broadcast, on the HUD.
    [Fact]
    public void PressClaimsTheCheckForThePressersTeam()
    {
        LoadPlugin(Exclusive);
        OpenRoom(1, 2, 3);
        var level = EnterLevel(4, 4000f, 4000f, 4000f, 4000f);
        var check = level.Checks[1];

        // Players[2] is on team 1, so this press makes team 1 the owner.
        GameHost.PressButton(check, level.Players[2]);
        GameHost.Frames(2);

        Assert.Equal(ExtractionPoint.State.Active, check.currentState);
        Assert.Equal(1, TeamExclusiveClaims.OwnerOf(check));
        // Only the claiming team's goal drops, so team 1's goal falls below team 0's and the check
        // takes team 1's goal as its haul goal.
        Assert.True(TeamState.Goal[1] < TeamState.Goal[0]);
        Assert.Equal(TeamState.Goal[1], check.haulGoal);
        Assert.Equal(Blue, check.spotlight1.color);
        // Broadcast reads the last claim table sent to guests, so this shows the claim reached
        // them as well as the host.
        Assert.Equal(1, Broadcast(check));
        Assert.Contains("#4d9bff", HaulUI.instance.Text.text);
    }

    // Job 9 rules: the shared slot goes first, then the team quota; refusals are broadcast and shown for 3 s.
    [Fact]
    public void SharedSlotFirstThenQuotaAndRivalDenialsShownForThreeSeconds()
    {
        LoadPlugin(Exclusive);
        OpenRoom(1, 2);
        var level = EnterLevel(3, 4000f, 4000f, 4000f);
        var (shared, blue, spare) = (level.Checks[0], level.Checks[1], level.Checks[2]);

        // The press order is what is tested: red takes the shared slot, blue claims one check,
        // blue's second press breaks its quota, and red then presses blue's check.
        GameHost.PressButton(shared, level.Players[1]);
        GameHost.PressButton(blue, level.Players[2]);
        GameHost.PressButton(spare, level.Players[2]);
        GameHost.PressButton(blue, level.Players[1]);
        GameHost.Frames(3);

        // The shared check keeps no team owner, but its table entry carries the Shared marker.
        Assert.Equal(-1, TeamExclusiveClaims.OwnerOf(shared));
        Assert.Equal(TeamExclusiveClaims.Shared, Broadcast(shared));
        Assert.Equal(1, TeamExclusiveClaims.OwnerOf(blue));
        Assert.Equal(ExtractionPoint.State.Idle, spare.currentState);
        Assert.True(DenySent(spare, TeamExclusiveClaims.DenyQuota));
        Assert.True(DenySent(blue, TeamExclusiveClaims.DenyRival));
        Assert.Equal("CUPO LLENO", Notice(spare));
        Assert.Equal("OCUPADO POR EL RIVAL", Notice(blue));
        // Thirty frames outlast the three-second notice; a missing label reads as null and also
        // passes.
        GameHost.Frames(30);
        Assert.NotEqual("CUPO LLENO", Notice(spare));

        // Red's only accepted press was on the shared slot, not a team claim, so it can still take
        // the spare check that blue's refused press left idle.
        GameHost.PressButton(spare, level.Players[1]);
        Assert.Equal(0, TeamExclusiveClaims.OwnerOf(spare));
    }

    // Job 9 rules: one live claim per team; a wiped team's claim goes after 60 s; the revive item works at the dead player's check.
    [Fact]
    public void OneLiveClaimPerTeamAndAWipedTeamLosesItAfterAMinute()
    {
        LoadPlugin(Exclusive);
        OpenRoom(1, 2);
        var level = EnterLevel(4, 4000f, 4000f, 4000f, 4000f);
        var (first, second, red) = (level.Checks[0], level.Checks[1], level.Checks[2]);
        var bluePlayer = level.Players[2];

        // Blue already holds a live claim on first, so its press on second is refused as busy,
        // while red's press on its own check goes through.
        GameHost.PressButton(first, bluePlayer);
        GameHost.PressButton(second, bluePlayer);
        GameHost.PressButton(red, level.Players[1]);
        Assert.Equal(ExtractionPoint.State.Idle, second.currentState);
        Assert.True(DenySent(second, TeamExclusiveClaims.DenyBusy));

        // Blue has a single player, so killing it at the claimed check wipes the team.
        GameHost.Place(bluePlayer, first.transform.position);
        GameHost.Kill(bluePlayer);
        // At one second per frame, 57 s is inside the 60-second grace and the claim stays; five
        // more frames pass 60 s and both the claim and its table entry clear.
        GameHost.Frames(57, 1f);
        Assert.Equal(1, TeamExclusiveClaims.OwnerOf(first));
        GameHost.Frames(5, 1f);
        Assert.Equal(-1, TeamExclusiveClaims.OwnerOf(first));
        Assert.Equal(-1, Broadcast(first));

        // The revive item lies one unit from the check where the player died; once revived, blue
        // may claim again because its old claim is gone.
        GameHost.AddReviveItem(first.transform.position + Vector3.right);
        GameHost.Frames(2);
        Assert.False(bluePlayer.deadSet);
        GameHost.PressButton(second, bluePlayer);
        Assert.Equal(1, TeamExclusiveClaims.OwnerOf(second));
    }

    // Job 9 rules: the route leads to the own check; one extraction at a time, the other's loot parked, each owner's own bag; the last check pays currency.
    [Fact]
    public void OneExtractionAtATimeWithTheOtherLootParkedAndTheRouteOnTheTeamsCheck()
    {
        LoadPlugin("[Goals]\nCheckIntakeMaxPercent = 0\n" + Exclusive);
        OpenRoom(1, 2);
        var level = EnterLevel(3, 3000f, 4000f, 4000f, 4000f);
        var (shared, blue, red) = (level.Checks[0], level.Checks[1], level.Checks[2]);
        GameHost.PressButton(shared, level.Players[1]);
        GameHost.PressButton(red, level.Players[1]);
        GameHost.PressButton(blue, level.Players[2]);
        GameHost.Frames(1);
        // The host is on red, so its route points at red's own check, not at the shared one
        // claimed first.
        Assert.Same(red, UnityEngine.Object.FindObjectOfType<MapBacktrack>().routeTarget);

        GameHost.Place(level.Valuables[0], red.transform.position);
        GameHost.Place(level.Valuables[1], blue.transform.position);
        bool overlap = false, lootKept = true;
        // Runs until both team checks complete or 200 frames pass, sampling the two checks every
        // frame.
        for (int i = 0; i < 200 && !(Done(red) && Done(blue)); i++)
        {
            GameHost.Frames(1);
            // Becomes true if both checks are ever extracting in the same frame.
            overlap |= Extracting(red) && Extracting(blue);
            // Each valuable may only vanish after its own check's tube slams; Unity's overloaded
            // != treats a destroyed object as null, so loot removed early clears lootKept.
            lootKept &= (red.tubeSlammed || level.Valuables[0] != null) && (blue.tubeSlammed || level.Valuables[1] != null);
        }
        GameHost.Place(level.Valuables[2], shared.transform.position);
        RunUntil(() => Done(shared));
        Assert.False(overlap);
        Assert.True(lootKept);
        // The shared check's 4000 goes to neither team's haul; each team is credited only with its
        // own check's loot.
        Assert.Equal(new[] { 3000, 4000 }, TeamState.Haul);
        var bags = UnityEngine.Object.FindObjectsOfType<ValuableObject>().Where(v => v.name.StartsWith("Surplus")).ToList();
        // Ordering bags by team lines them up red then blue; each bag holds that team's loot minus
        // its check's goal, so 3000 against a goal of 2000 would leave a 1000 bag.
        Assert.Equal(new[] { 3000 - red.haulGoal, 4000 - blue.haulGoal }, bags.OrderBy(b => TeamHaul.PreviewTeam(b.gameObject)).Select(b => (int)b.dollarValueCurrent));
        // The shared check's surplus is paid as currency in whole thousands by integer division: a
        // 2500 surplus would add 2 to the 11.
        Assert.Equal(11 + (4000 - shared.haulGoal) / 1000, StatsManager.instance.runStats["currency"]);
    }

    // Job 10: the last hitter's team owns the orb of the kill and, being done, gets it counted in the rival's check.
    [Fact]
    public void KillersTeamOwnsTheOrbAndItCountsForThatTeamInTheRivalsCheck()
    {
        LoadPlugin(Exclusive);
        OpenRoom(1, 2);
        var level = EnterLevel(2, 3000f, 3000f, 4000f, 4000f);
        var (redCheck, blueCheck) = (level.Checks[0], level.Checks[1]);
        GameHost.PressButton(redCheck, level.Players[1]);
        GameHost.Place(level.Valuables[0], redCheck.transform.position);
        RunUntil(() => Done(redCheck));

        var enemy = GameHost.AddEnemy(new Vector3(0f, 0f, 40f), 100, 1000);
        // Blue strikes first but red's hit lands last, so the orb is tagged for team 0 both in the
        // haul preview and in view ownership.
        GameHost.HurtEnemy(enemy, level.Players[2], 50);
        GameHost.HurtEnemy(enemy, level.Players[1], 50);
        var orb = UnityEngine.Object.FindObjectsOfType<ValuableObject>().Single(v => v.name.StartsWith("Enemy Valuable"));
        Assert.Equal(0, TeamHaul.PreviewTeam(orb.gameObject));
        Assert.Equal(0, TeamOwnership.TeamOfByView(orb.GetComponent<PhotonView>().ViewID));

        GameHost.PressButton(blueCheck, level.Players[2]);
        GameHost.Place(orb, blueCheck.transform.position);
        GameHost.Place(level.Valuables[1], blueCheck.transform.position);
        RunUntil(() => Done(blueCheck));
        // Team 0 ends with its first 3000 plus the orb and team 1 with its 3000, so the orb
        // counted for its owner rather than for the team whose check held it.
        Assert.Equal(new[] { 4000, 3000 }, TeamState.Haul);
    }

    // Job 11: the held surplus screen shows the gross; the tax return becomes one team bag per team by contribution.
    [Fact]
    public void SurplusShowsTheGrossWhileHeldThenPaysOneBagPerTeamByContribution()
    {
        LoadPlugin("[Goals]\nCheckIntakeMaxPercent = 0\n[Extraction]\nExtractionGate = Carts\n");
        OpenRoom(1, 2);
        // Red delivers 4500 and blue 1500, so the 6000 total splits 3:1 between the teams.
        var level = EnterLevel(3, 4500f, 1500f, 4000f, 4000f);
        var carts = new[] { GameHost.AddCart(new Vector3(-2f, 0f, -10f)), GameHost.AddCart(new Vector3(2f, 0f, -10f)) };
        var check = level.Checks[0];
        GameHost.Frames(3);
        GameHost.PressButton(check, level.Players[1]);
        Deliver(level.Players[1], level.Valuables[0], check);
        GameHost.Frames(20);
        Deliver(level.Players[2], level.Valuables[1], check);
        GameHost.Frames(5);
        Assert.Equal(ExtractionPoint.State.Surplus, check.currentState);
        // While held in Surplus, the screen shows the gross excess over the check's goal, not any
        // per-team share.
        Assert.Equal("+$" + SemiFunc.DollarGetString(6000 - check.haulGoal), check.haulGoalScreen.text);
        int surplus = 6000 - level.Round.haulGoal;

        foreach (var cart in carts)
        {
            GameHost.Place(cart, check.transform.position + Vector3.back * 3f);
        }
        RunUntil(() => Done(check));
        var bags = UnityEngine.Object.FindObjectsOfType<ValuableObject>().Where(v => v.name.StartsWith("Surplus")).ToList();
        Assert.Equal(2, bags.Count);
        // Multiplying before dividing keeps whole dollars: a 2000 surplus gives 1500 to team 0 and
        // 500 to team 1.
        foreach (var (team, share) in new[] { (0, surplus * 3 / 4), (1, surplus / 4) })
        {
            var bag = bags.Single(b => TeamHaul.PreviewTeam(b.gameObject) == team);
            Assert.Equal(share, (int)bag.dollarValueCurrent);
            Assert.Equal(team, TeamOwnership.TeamOfByView(bag.GetComponent<PhotonView>().ViewID));
        }
    }

    /// <summary>
    /// Aims, grabs and releases as the given player before moving the valuable into the check, so
    /// the delivery is credited to that player's team; a failed grab fails the test.
    /// </summary>
    private static void Deliver(PlayerAvatar player, ValuableObject valuable, ExtractionPoint check)
    {
        GameHost.AimAt(player, valuable.transform.position);
        Assert.True(GameHost.Grab(player, valuable.physGrabObject));
        GameHost.Release(player);
        GameHost.Place(valuable, check.transform.position);
    }

    /// <summary>
    /// Steps at most 300 frames until done holds, then one more so the effects of the final state
    /// change land before the assertions.
    /// </summary>
    private static void RunUntil(Func<bool> done)
    {
        for (int i = 0; i < 300 && !done(); i++)
        {
            GameHost.Frames(1);
        }
        GameHost.Frames(1);
    }

    private static bool Extracting(ExtractionPoint point) => point.currentState == ExtractionPoint.State.Extracting;

    private static bool Done(ExtractionPoint point) => point.currentState == ExtractionPoint.State.Complete;

    // The point's owner in the last claim table sent to the guests, -1 when absent.
    private static int Broadcast(ExtractionPoint point)
    {
        // Enumerable.Last throws if no claims event was ever sent; the table is a flat array of
        // view ID and owner pairs, and the i + 1 bound skips a trailing odd entry.
        var table = (int[])((object[])StandInRoom.Sent.Last(e => e.Code == TeamNetworking.EventClaims).Content)[0];
        for (int i = 0; i + 1 < table.Length; i += 2)
        {
            if (table[i] == point.photonView.ViewID)
            {
                return table[i + 1];
            }
        }
        return -1;
    }

    private static bool DenySent(ExtractionPoint point, int code)
    {
        // Matches any deny event whose payload is an object array naming this check's view ID and
        // the given code; payloads of any other shape are skipped by the pattern test.
        return StandInRoom.Sent.Any(e => e.Code == TeamNetworking.EventClaimDeny
            && e.Content is object[] c && (int)c[0] == point.photonView.ViewID && (int)c[1] == code);
    }

    // The notice label floating over the check.
    private static string Notice(ExtractionPoint point)
    {
        // Takes the first active notice label within 5 units of the check (squared distance under
        // 25), or null when none is shown.
        return UnityEngine.Object.FindObjectsOfType<TextMeshPro>()
            .Where(t => t.gameObject.name == "TeamWarsCheckNotice" && t.gameObject.activeInHierarchy)
            .Where(t => (t.transform.position - point.transform.position).sqrMagnitude < 25f)
            .Select(t => t.text).FirstOrDefault();
    }
}
