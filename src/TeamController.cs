using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TeamWars;

/// <summary>
/// The plug-in's per-frame driver, on the persistent object Plugin creates: it notices entering
/// and leaving a level (resetting every per-level table both times), arms the round once the
/// level's checks and valuables are in place, runs the level polls each frame, the shop polls in
/// shop and lobby, records who delivered a valuable, and draws the team HUD.
/// </summary>
internal class TeamController : MonoBehaviour
{
    public static TeamController Instance;

    // Identity of the level being played (0 = none). A new scene brings a new RoundDirector, so its
    // instance id tells two consecutive levels apart even when no shop lies between them.
    private int levelKey;
    private bool verboseScanned;
    // What the level looked like last frame while waiting to arm: the round arms only once the
    // checks and valuables stop changing between two frames, so a level still spawning its
    // valuables does not arm on a partial total.
    private int waitChecks = -1;
    private int waitValuables = -1;
    private int waitTotal = -1;
    // Inputs of the last goal calculation; the goals are recomputed only when one of them moves.
    private int goalHaulRed = int.MinValue;
    private int goalHaulBlue = int.MinValue;
    private int goalLivingRed = int.MinValue;
    private int goalLivingBlue = int.MinValue;
    // Set while the confirm buttons are kept under the dual-grab gate, so a switch away from it (a
    // guest adopting the host's setting, for one) takes them down once.
    private bool confirmBuilt;

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    // ---------------------------------------------------------------
    // Deliverer pins (ValuableHaulPatch, BoxHaulPatch): the team of the
    // last holder is what the valuable or box counts for.
    // ---------------------------------------------------------------

    public void PinDeliverer(ValuableObject valuable)
    {
        if (valuable == null)
        {
            return;
        }
        Pin(valuable.gameObject, valuable.GetComponentInParent<PhysGrabObject>());
    }

    public void PinDeliverer(ItemValuableBox box)
    {
        if (box == null)
        {
            return;
        }
        Pin(box.gameObject, box.GetComponentInParent<PhysGrabObject>());
    }

    private static void Pin(GameObject target, PhysGrabObject grabObject)
    {
        int team = grabObject != null ? GameInternals.DelivererTeam(grabObject) : TeamApi.TeamNone;
        // Nobody of a team brought it (never held, or the holder has no team yet): there is
        // nothing to record, and the haul falls back on its other rules (claims, carts).
        if (team != TeamApi.TeamRed && team != TeamApi.TeamBlue)
        {
            return;
        }
        TeamHaul.Pin(target, team);
        PlayerAvatar deliverer = GameInternals.Deliverer(grabObject);
        Plugin.LogVerbose($"Deliverer pin: {target.name} -> {TeamName(team)}"
            + (deliverer != null ? $" ({GameInternals.PlayerName(deliverer)})" : ""));
    }

    // ---------------------------------------------------------------
    // Frame loop
    // ---------------------------------------------------------------

    private void Update()
    {
        if (TeamGate.Disabled)
        {
            // Single player: no team rules run. A level tracked while team mode was on is still
            // forgotten, so nothing of it (crowns, buttons, notices, pins) outlives it.
            if (levelKey != 0)
            {
                LeaveLevel();
            }
            return;
        }

        FollowLevel();
        if (levelKey != 0)
        {
            LevelFrame();
        }
        else if (RunManager.instance != null && (SemiFunc.RunIsShop() || SemiFunc.RunIsLobby()))
        {
            ShopFrame();
        }
    }

    // Also run before the truck is populated (EnterBeforePopulatePatch): a level set up before this
    // controller's first frame in it is entered first, so the reset does not wipe what its setup notes.
    private void FollowLevel()
    {
        bool inLevel = InLevel(out int key);
        // Leaving: the scene is no longer a level, or another level replaced it.
        if (levelKey != 0 && (!inLevel || key != levelKey))
        {
            LeaveLevel();
        }
        if (inLevel && levelKey == 0)
        {
            EnterLevel(key);
        }
    }

    [HarmonyPatch(typeof(PunManager), nameof(PunManager.TruckPopulateItemVolumes))]
    private static class EnterBeforePopulatePatch
    {
        private static void Prefix()
        {
            if (!TeamGate.Disabled)
            {
                Instance?.FollowLevel();
            }
        }
    }

    private static bool InLevel(out int key)
    {
        key = 0;
        if (RunManager.instance == null || !SemiFunc.RunIsLevel())
        {
            return false;
        }
        RoundDirector director = RoundDirector.instance;
        if (director == null)
        {
            return false;
        }
        key = director.GetInstanceID();
        return key != 0;
    }

    private void EnterLevel(int key)
    {
        ResetLevelState();
        levelKey = key;
        Plugin.Log("Level entered: team state reset, waiting for checks and valuables to arm the round");
    }

    private void LeaveLevel()
    {
        ResetLevelState();
        levelKey = 0;
        Plugin.Log("Level left: team state forgotten");
    }

    // Every per-level table of the first commit, in one place; run on entering (before the
    // level's first poll) and on leaving.
    private void ResetLevelState()
    {
        TeamExclusiveClaims.Forget();
        TeamCheckConfirm.Forget();
        TeamCheckNotice.Clear();
        TeamTruckHold.Forget();
        CheckCartGatePatch.ClearPending();
        HaulIsolation.Clear();
        TeamShopLayout.Forget();
        TeamSouls.Forget();
        TeamOwnership.Reset();
        TeamExtractionGuard.Reset();
        TeamCrowns.StripAll();
        // TeamHaul folds this level's contributions into the earned totals (host) before the
        // round reset clears the hauls.
        TeamHaul.Reset();
        TeamCarts.Forget();
        // Guests never arm the round (TeamRound.Arm clears it on the host): the previous level's checks go here.
        TeamRound.ForgetCheckPoints();
        TeamState.ResetRound();

        verboseScanned = false;
        confirmBuilt = false;
        waitChecks = -1;
        waitValuables = -1;
        waitTotal = -1;
        goalHaulRed = int.MinValue;
        goalHaulBlue = int.MinValue;
        goalLivingRed = int.MinValue;
        goalLivingBlue = int.MinValue;
    }

    private void LevelFrame()
    {
        TryArm();
        VerboseScan();

        // The animation latch first: the intake and gate code below asks whether a check is
        // mid-animation.
        TeamExtractionGuard.Poll();
        // Team carts before anything reads them (ownership grace, cart gate, notices, map).
        TeamCarts.Poll();
        // Hauls, then the goals that depend on them, before the gates and notices judge.
        TeamHaul.Track();
        RecalculateGoalsOnChange();
        TeamCharge.Poll();
        TeamExclusiveClaims.Poll();
        TeamExclusiveClaims.Ensure();
        ConfirmButtons();
        // Held edges are retried once this frame's hold flags are known.
        CheckCartGatePatch.RetryHeldExtractions();
        HaulIsolation.Poll();
        TeamCheckNotice.Poll();
        TeamTruckHold.Poll();
        TeamOwnership.PollGrace();
        TeamCrowns.Poll();
        TeamMapFilter.Poll();
        TeamReviveTerminal.Ensure();
        TeamShopLayout.Arrange();
        TeamShopLayout.PollUnfreeze();
    }

    private void ShopFrame()
    {
        // Both are host-only inside; guests call them harmlessly.
        TeamShopLayout.Arrange();
        TeamShopLayout.PollUnfreeze();
        if (TeamNetworking.IsMasterSession)
        {
            TeamOwnership.ReconcilePurchases();
        }
    }

    // Host: once the level's checks and valuables exist and held still for a frame, the level
    // total is taken, the clock armed and the goals set; then everyone gets the full state.
    private void TryArm()
    {
        if (TeamState.RoundActive || !TeamNetworking.IsMasterSession)
        {
            return;
        }
        int checks = UnityEngine.Object.FindObjectsOfType<ExtractionPoint>().Length;
        ValuableObject[] valuables = UnityEngine.Object.FindObjectsOfType<ValuableObject>();
        int total = 0;
        foreach (ValuableObject valuable in valuables)
        {
            if (valuable != null)
            {
                total += Mathf.Max(0, (int)GameInternals.ValuableCurrentValue(valuable));
            }
        }
        bool steady = checks == waitChecks && valuables.Length == waitValuables && total == waitTotal;
        waitChecks = checks;
        waitValuables = valuables.Length;
        waitTotal = total;
        if (!steady || checks == 0 || valuables.Length == 0 || total <= 0)
        {
            return;
        }

        TeamState.LevelTotal = total;
        TeamState.RoundStartTotal = total;
        TeamState.LivingCounts(out int red, out int blue);
        TeamState.StartPlayers[0] = red;
        TeamState.StartPlayers[1] = blue;
        TeamState.RoundActive = true;
        TeamRound.Arm();
        RecalculateGoals(red, blue);
        Plugin.Log($"Round armed: level total {total} in {valuables.Length} valuable(s), {checks} check(s), "
                   + $"Rojo {red} vs Azul {blue}; goals Rojo {TeamState.Goal[0]}, Azul {TeamState.Goal[1]}");
        TeamNetworking.Instance?.BroadcastFullState();
    }

    // Host, armed round: the goals follow the hauls and the living crew.
    private void RecalculateGoalsOnChange()
    {
        if (!TeamState.RoundActive || !TeamNetworking.IsMasterSession)
        {
            return;
        }
        TeamState.LivingCounts(out int red, out int blue);
        if (TeamState.Haul[0] == goalHaulRed && TeamState.Haul[1] == goalHaulBlue
            && red == goalLivingRed && blue == goalLivingBlue)
        {
            return;
        }
        RecalculateGoals(red, blue);
    }

    private void RecalculateGoals(int red, int blue)
    {
        goalHaulRed = TeamState.Haul[0];
        goalHaulBlue = TeamState.Haul[1];
        goalLivingRed = red;
        goalLivingBlue = blue;
        TeamRound.RecalculateGoals();
    }

    // Confirm buttons exist only under the dual-grab gate; leaving that gate takes them down.
    private void ConfirmButtons()
    {
        if (HostConfig.Gate == GateMode.DualGrab)
        {
            confirmBuilt = true;
            TeamCheckConfirm.Ensure();
            TeamCheckConfirm.Poll();
        }
        else if (confirmBuilt)
        {
            confirmBuilt = false;
            TeamCheckConfirm.Forget();
        }
    }

    // Once per level, with verbose logs on and the checks in place: the map and check dumps.
    private void VerboseScan()
    {
        if (verboseScanned || ConfigSettings.VerboseLogs == null || !ConfigSettings.VerboseLogs.Value)
        {
            return;
        }
        if (UnityEngine.Object.FindObjectsOfType<ExtractionPoint>().Length == 0)
        {
            return;
        }
        verboseScanned = true;
        TeamMapFilter.Discover();
        TeamMapFilter.ScanChecks();
    }

    // ---------------------------------------------------------------
    // HUD
    // ---------------------------------------------------------------

    private const float HudX = 12f;
    private const float HudY = 12f;
    private const float HudWidth = 640f;
    private const float HudLineHeight = 22f;

    private void OnGUI()
    {
        if (levelKey == 0 || TeamGate.Disabled)
        {
            return;
        }
        float y = HudY;
        foreach (string line in HudLines())
        {
            GUI.Label(new Rect(HudX, y, HudWidth, HudLineHeight), line);
            y += HudLineHeight;
        }
    }

    private static List<string> HudLines()
    {
        var lines = new List<string>(8);
        int local = TeamState.LocalTeam;
        string localName = local == TeamState.Red || local == TeamState.Blue ? "Equipo " + TeamName(local) : "Sin equipo";
        lines.Add($"{localName}  |  Puntos: Rojo {TeamState.Points[0]} - Azul {TeamState.Points[1]}");
        lines.Add($"Botín: Rojo {TeamState.Haul[0]}/{TeamState.Goal[0]}{WipedTag(0)}  |  "
                  + $"Azul {TeamState.Haul[1]}/{TeamState.Goal[1]}{WipedTag(1)}");

        // The clock only exists once the round has armed.
        if (TeamState.CloseDeadline > 0f)
        {
            float left = TeamRound.SecondsUntilOpen();
            lines.Add(left > 0f ? "Salida en " + Clock(left) : "Salida abierta");
        }

        string truck = TeamTruckHold.HudLine();
        if (!string.IsNullOrEmpty(truck))
        {
            lines.Add("Camión: " + truck);
        }
        if (TeamTruckHold.TryGetSolo(out int truckTeam, out int truckSecs))
        {
            lines.Add($"Pantalla: solo {TeamName(truckTeam)}, se libera en {Clock(truckSecs)}");
        }
        if (HostConfig.Gate == GateMode.DualGrab
            && TeamCheckConfirm.TryGetSolo(out int checkTeam, out int checkSecs))
        {
            lines.Add($"Check: solo {TeamName(checkTeam)}, se libera en {Clock(checkSecs)}");
        }

        if (local == TeamState.Red || local == TeamState.Blue)
        {
            int dead = TeamRevive.DeadTeammates(local).Count;
            if (dead > 0)
            {
                lines.Add($"Compañeros caídos: {dead}");
            }
        }

        if (Time.time < TeamState.OverlayUntil && (TeamState.LastWinner == TeamState.Red || TeamState.LastWinner == TeamState.Blue))
        {
            lines.Add($"¡RONDA PARA {TeamName(TeamState.LastWinner).ToUpperInvariant()}! "
                      + $"(rondas Rojo {TeamState.RoundsWon[0]} - Azul {TeamState.RoundsWon[1]})");
        }
        if (TeamState.SeriesWinner == TeamState.Red || TeamState.SeriesWinner == TeamState.Blue)
        {
            lines.Add($"Campeón de la serie: Equipo {TeamName(TeamState.SeriesWinner)}");
        }
        return lines;
    }

    // " (eliminado)" for a team that had players and has none alive.
    private static string WipedTag(int team)
    {
        return TeamState.TeamCount(team) > 0 && TeamRound.TeamWiped(team) ? " (eliminado)" : "";
    }

    private static string TeamName(int team)
    {
        return team == TeamState.Red ? "Rojo" : team == TeamState.Blue ? "Azul" : "?";
    }

    // Minutes and zero-padded seconds, rounded up so a countdown never shows 0:00 before it ends:
    // 125.4 s shows as 2:06.
    private static string Clock(float seconds)
    {
        int whole = Mathf.CeilToInt(Mathf.Max(0f, seconds));
        return $"{whole / 60}:{whole % 60:00}";
    }
}
