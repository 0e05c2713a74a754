using System.Collections.Generic;
using System.Text;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace TeamWars;

/// <summary>
/// The messages between host and guests, as Photon events. The host owns every team table:
/// guests send only their own inputs (holds, revive and close requests) and adopt what the host
/// publishes. Every receive hands on to the method of the class that owns the state.
/// </summary>
internal class TeamNetworking : MonoBehaviour, IOnEventCallback, IInRoomCallbacks
{
    // One block of event codes, clear of the game's own events.
    public const byte EventHold = 170;
    public const byte EventTruckHold = 171;
    public const byte EventRequestRevive = 172;
    public const byte EventRequestRoundClose = 173;
    public const byte EventReviveResult = 174;
    public const byte EventConfig = 175;
    public const byte EventTally = 176;
    public const byte EventClaims = 177;
    public const byte EventHistory = 178;
    public const byte EventClaimDeny = 179;
    public const byte EventConfirm = 180;
    public const byte EventHoldSync = 181;
    public const byte EventTruckConfirm = 182;
    public const byte EventOwnership = 183;
    public const byte EventRoundClosed = 184;

    // Ownership reasons: how a guest paints what changed hands.
    public const int OwnershipShopStock = 1;
    public const int OwnershipNeutralised = 2;
    public const int OwnershipPurchase = 3;

    // The host looks for tally changes this often; points, hauls and goals change with play and
    // nothing else publishes them.
    private const float TallyCheckSeconds = 0.5f;

    public static TeamNetworking Instance { get; private set; }

    /// <summary>The master client, or no room at all (single player decides for itself).</summary>
    public static bool IsMasterSession => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;

    // The room the team table belongs to; a different room starts a new table.
    private Room sessionRoom;
    private string lastTallySignature;
    private float nextTallyCheck;

    private void Awake()
    {
        Instance = this;
        PhotonNetwork.AddCallbackTarget(this);
    }

    private void OnDestroy()
    {
        PhotonNetwork.RemoveCallbackTarget(this);
        if (Instance == this)
        {
            Instance = null;
        }
    }

    private void Update()
    {
        TrackSession();
        if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient)
        {
            return;
        }
        // The master plays by its own settings, the ones it publishes.
        HostConfig.Apply(null);
        // Players already in the room when it opened (or when the host took over) get no join
        // callback; they are picked up here.
        if (TeamState.AssignTeams())
        {
            BroadcastTally();
        }
        if (Time.time >= nextTallyCheck)
        {
            nextTallyCheck = Time.time + TallyCheckSeconds;
            BuildTally(out string signature);
            if (signature != lastTallySignature)
            {
                BroadcastTally();
            }
        }
    }

    public void OnPlayerEnteredRoom(Player newPlayer)
    {
        TrackSession();
        if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient)
        {
            return;
        }
        TeamState.AssignTeams();
        Plugin.Log($"Player joined: actor {newPlayer.ActorNumber} is {TeamLabel(TeamState.GetTeam(newPlayer.ActorNumber))}; sending the full state");
        BroadcastFullState();
    }

    // A new room (or none) ends the team session: teams are kept only within one room.
    private void TrackSession()
    {
        Room room = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom : null;
        if (ReferenceEquals(room, sessionRoom))
        {
            return;
        }
        sessionRoom = room;
        TeamState.ClearTeams();
        HostConfig.Apply(null);
        lastTallySignature = null;
    }

    // ---------------------------------------------------------------
    // Guest -> host
    // ---------------------------------------------------------------

    public void SendHold(int index)
    {
        // The host notes its own hold directly (TeamCheckConfirm.Poll).
        if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient)
        {
            ToHost(EventHold, new object[] { index });
        }
    }

    public void SendTruckHold(bool held)
    {
        // The host notes its own hold directly (TeamTruckHold.Poll).
        if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient)
        {
            ToHost(EventTruckHold, new object[] { held });
        }
    }

    public void RequestRevive(int targetActor)
    {
        if (!PhotonNetwork.InRoom)
        {
            return;
        }
        if (PhotonNetwork.IsMasterClient)
        {
            // The host asks itself: same rules, no round trip.
            TeamReviveTerminal.OnReviveResult(HandleRevive(targetActor, TeamState.LocalActor));
            return;
        }
        ToHost(EventRequestRevive, new object[] { targetActor });
    }

    public void RequestRoundClose()
    {
        if (!PhotonNetwork.InRoom)
        {
            return;
        }
        if (PhotonNetwork.IsMasterClient)
        {
            HandleRoundClose(TeamState.LocalActor);
            return;
        }
        ToHost(EventRequestRoundClose, new object[0]);
    }

    // ---------------------------------------------------------------
    // Host -> guests
    // ---------------------------------------------------------------

    public void BroadcastClaims(int[] snapshot)
    {
        ToGuests(EventClaims, new object[] { snapshot ?? new int[0] });
    }

    public void BroadcastHistory(int[] history)
    {
        ToGuests(EventHistory, new object[] { history ?? new int[0] });
    }

    public void BroadcastClaimDeny(int viewId, int code)
    {
        ToGuests(EventClaimDeny, new object[] { viewId, code });
    }

    public void SendConfirm(int index, bool confirmed, bool red, bool blue, int soloTeam, int soloSecs)
    {
        ToGuests(EventConfirm, new object[] { index, confirmed, red, blue, soloTeam, soloSecs });
    }

    public void SendHoldSync(int[] payload)
    {
        ToGuests(EventHoldSync, new object[] { payload ?? new int[0] });
    }

    public void SendTruckConfirm(bool red, bool blue, int soloTeam, int soloSecs)
    {
        ToGuests(EventTruckConfirm, new object[] { red, blue, soloTeam, soloSecs });
    }

    /// <param name="pairs">[viewId, team, viewId, team, ...]</param>
    /// <param name="reason">1 shop stock, 2 neutralised, 3 purchase (or any other owner).</param>
    public void BroadcastOwnership(int[] pairs, int reason)
    {
        if (pairs == null || pairs.Length < 2)
        {
            return;
        }
        ToGuests(EventOwnership, new object[] { pairs, reason });
    }

    public void BroadcastRoundClosed(int winner, int roundsRed, int roundsBlue, int seriesWinner)
    {
        ToGuests(EventRoundClosed, new object[] { winner, roundsRed, roundsBlue, seriesWinner });
    }

    public void BroadcastTally()
    {
        if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient)
        {
            return;
        }
        object[] tally = BuildTally(out string signature);
        lastTallySignature = signature;
        ToGuests(EventTally, tally);
    }

    /// <summary>
    /// Host: everything a guest mirrors, for a player who just joined or a round that just armed.
    /// </summary>
    public void BroadcastFullState()
    {
        if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient)
        {
            return;
        }
        ToGuests(EventConfig, new object[] { HostConfig.Snapshot() });
        BroadcastTally();
        BroadcastClaims(TeamExclusiveClaims.Snapshot());
        BroadcastHistory(TeamExclusiveClaims.HistorySnapshot());
        TeamCheckConfirm.BroadcastAll();
        TeamTruckHold.BroadcastNow();

        // Ownership: shop stock goes with its own reason so guests mark it tradable; purchases go
        // in their own table; the rest (carts, bags, claimed items, neutralised ones) as owners.
        int[] purchases = TeamOwnership.PurchaseSnapshot();
        var purchaseIds = new HashSet<int>();
        for (int i = 0; i + 1 < purchases.Length; i += 2)
        {
            purchaseIds.Add(purchases[i]);
        }
        var stock = new List<int>();
        var owned = new List<int>();
        int[] all = TeamOwnership.Snapshot();
        for (int i = 0; i + 1 < all.Length; i += 2)
        {
            if (TeamOwnership.IsShopStockView(all[i]))
            {
                stock.Add(all[i]);
                stock.Add(all[i + 1]);
            }
            else if (!purchaseIds.Contains(all[i]))
            {
                owned.Add(all[i]);
                owned.Add(all[i + 1]);
            }
        }
        BroadcastOwnership(stock.ToArray(), OwnershipShopStock);
        BroadcastOwnership(owned.ToArray(), OwnershipPurchase);
        BroadcastOwnership(purchases, OwnershipPurchase);
    }

    // ---------------------------------------------------------------
    // Receiving
    // ---------------------------------------------------------------

    public void OnEvent(EventData photonEvent)
    {
        if (photonEvent.Code < EventHold || photonEvent.Code > EventRoundClosed)
        {
            return;
        }
        TrackSession();
        object[] data = photonEvent.CustomData as object[];
        int sender = photonEvent.Sender;
        switch (photonEvent.Code)
        {
            case EventHold:
            case EventTruckHold:
            case EventRequestRevive:
            case EventRequestRoundClose:
                // Guest inputs count only on the host; the actor is the one Photon reports, never
                // one named in the payload.
                if (!PhotonNetwork.InRoom || !IsMasterSession)
                {
                    return;
                }
                ReceiveFromGuest(photonEvent.Code, data, sender);
                break;
            default:
                // Published state is taken only from the master client.
                if (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient || !IsMasterActor(sender))
                {
                    Plugin.LogVerbose($"Network: event {photonEvent.Code} from actor {sender} ignored (not from the host)");
                    return;
                }
                ReceiveFromHost(photonEvent.Code, data);
                break;
        }
    }

    private void ReceiveFromGuest(byte code, object[] data, int sender)
    {
        switch (code)
        {
            case EventHold:
                if (TryGet(data, 0, out int index))
                {
                    TeamCheckConfirm.NoteHold(sender, index);
                }
                break;
            case EventTruckHold:
                if (TryGet(data, 0, out bool held))
                {
                    TeamTruckHold.NoteHold(sender, held);
                }
                break;
            case EventRequestRevive:
                if (TryGet(data, 0, out int target))
                {
                    bool ok = HandleRevive(target, sender);
                    PhotonNetwork.RaiseEvent(EventReviveResult, new object[] { ok },
                        new RaiseEventOptions { TargetActors = new[] { sender } }, SendOptions.SendReliable);
                }
                break;
            case EventRequestRoundClose:
                HandleRoundClose(sender);
                break;
        }
    }

    private void ReceiveFromHost(byte code, object[] data)
    {
        switch (code)
        {
            case EventReviveResult:
                if (TryGet(data, 0, out bool ok))
                {
                    TeamReviveTerminal.OnReviveResult(ok);
                }
                break;
            case EventConfig:
                if (TryGet(data, 0, out float[] config))
                {
                    HostConfig.Apply(config);
                }
                break;
            case EventTally:
                ApplyTally(data);
                break;
            case EventClaims:
                if (TryGet(data, 0, out int[] claims))
                {
                    TeamExclusiveClaims.Apply(claims);
                }
                break;
            case EventHistory:
                if (TryGet(data, 0, out int[] history))
                {
                    TeamExclusiveClaims.ApplyHistory(history);
                }
                break;
            case EventClaimDeny:
                if (TryGet(data, 0, out int denyView) && TryGet(data, 1, out int denyCode))
                {
                    TeamExclusiveClaims.NoteDeny(denyView, denyCode);
                }
                break;
            case EventConfirm:
                if (TryGet(data, 0, out int button) && TryGet(data, 1, out bool confirmed)
                    && TryGet(data, 2, out bool red) && TryGet(data, 3, out bool blue)
                    && TryGet(data, 4, out int soloTeam) && TryGet(data, 5, out int soloSecs))
                {
                    TeamCheckConfirm.ApplyConfirm(button, confirmed, red, blue, soloTeam, soloSecs);
                }
                break;
            case EventHoldSync:
                if (TryGet(data, 0, out int[] holds))
                {
                    TeamCheckConfirm.ApplyHoldSync(holds);
                }
                break;
            case EventTruckConfirm:
                if (TryGet(data, 0, out bool truckRed) && TryGet(data, 1, out bool truckBlue)
                    && TryGet(data, 2, out int truckTeam) && TryGet(data, 3, out int truckSecs))
                {
                    TeamTruckHold.ApplyConfirm(truckRed, truckBlue, truckTeam, truckSecs);
                }
                break;
            case EventOwnership:
                if (TryGet(data, 0, out int[] pairs) && TryGet(data, 1, out int reason))
                {
                    ApplyOwnership(pairs, reason);
                }
                break;
            case EventRoundClosed:
                if (TryGet(data, 0, out int winner) && TryGet(data, 1, out int roundsRed)
                    && TryGet(data, 2, out int roundsBlue) && TryGet(data, 3, out int series))
                {
                    ApplyRoundClosed(winner, roundsRed, roundsBlue, series);
                }
                break;
        }
    }

    // Host: a revive bought by a living teammate in the truck; the rules are TeamRevive's.
    private static bool HandleRevive(int targetActor, int requesterActor)
    {
        bool ok = TeamRevive.ApplyRequest(targetActor, requesterActor);
        Plugin.Log($"Revive request from actor {requesterActor} for actor {targetActor}: {(ok ? "done" : "refused")}");
        return ok;
    }

    // Host: the screen was grabbed on some client; the close still has to hold here.
    private static void HandleRoundClose(int requesterActor)
    {
        if (!TeamRound.CanClose(out string reason) || !TeamTruckHold.Confirmed(out reason))
        {
            Plugin.Log($"Round close requested by actor {requesterActor} refused: {reason}");
            return;
        }
        Plugin.Log($"Round close requested by actor {requesterActor}");
        TeamRound.Close();
    }

    private static void ApplyOwnership(int[] pairs, int reason)
    {
        for (int i = 0; i + 1 < pairs.Length; i += 2)
        {
            int viewId = pairs[i];
            int team = pairs[i + 1];
            TeamOwnership.Set(viewId, team);
            if (reason == OwnershipShopStock)
            {
                TeamOwnership.MarkShopStock(viewId);
            }
            // A neutral owner (the grace poll's -1) only loses its paint, whatever the reason.
            if (reason == OwnershipNeutralised || (team != TeamState.Red && team != TeamState.Blue))
            {
                TeamOwnership.RestoreShopTint(viewId);
                continue;
            }
            PhotonView view = PhotonView.Find(viewId);
            GameObject target = view != null ? view.gameObject : null;
            if (target == null)
            {
                continue;
            }
            if (reason == OwnershipShopStock)
            {
                TeamOwnership.TintShop(target, viewId, team);
            }
            else
            {
                TeamOwnership.Tint(target, team);
            }
        }
    }

    // Guest: the same state TeamRound.Close leaves on the host.
    private static void ApplyRoundClosed(int winner, int roundsRed, int roundsBlue, int series)
    {
        TeamState.RoundClosed = true;
        TeamState.LastWinner = winner;
        TeamState.RoundsWon[TeamState.Red] = roundsRed;
        TeamState.RoundsWon[TeamState.Blue] = roundsBlue;
        TeamState.SeriesWinner = series;
        if (winner == TeamState.Red || winner == TeamState.Blue)
        {
            TeamState.OverlayUntil = Time.time + 4f;
        }
        Plugin.Log($"Round closed by the host: {TeamLabel(winner)} (rondas Rojo {roundsRed} - Azul {roundsBlue})");
    }

    // ---------------------------------------------------------------
    // Tally: the team table and the accounts
    // ---------------------------------------------------------------
    //
    // [0] int[]  team table [actor, team, ...]
    // [1] int[]  Earned r/b, Spent r/b, Points r/b, Goal r/b, Haul r/b, RoundsWon r/b,
    //            StartPlayers r/b, ReviveUses, SeriesWinner, LevelTotal, RoundStartTotal
    // [2] float[] Charge r/b, seconds until the round may close
    // [3] bool   a round clock is armed (CloseDeadline set)
    // [4] int[]  bought counts r/b for each of the first N names below
    // [5] int[]  purchase order [name index, team, ...]
    // [6..] string item names: the N bought names, then names only the order still holds

    private static object[] BuildTally(out string signature)
    {
        int[] accounts =
        {
            TeamState.Earned[0], TeamState.Earned[1], TeamState.Spent[0], TeamState.Spent[1],
            TeamState.Points[0], TeamState.Points[1], TeamState.Goal[0], TeamState.Goal[1],
            TeamState.Haul[0], TeamState.Haul[1], TeamState.RoundsWon[0], TeamState.RoundsWon[1],
            TeamState.StartPlayers[0], TeamState.StartPlayers[1], TeamState.ReviveUses,
            TeamState.SeriesWinner, TeamState.LevelTotal, TeamState.RoundStartTotal,
        };
        // The deadline travels as time left: the clocks of two machines do not agree.
        bool armed = TeamState.CloseDeadline > 0f;
        float left = armed ? TeamState.CloseDeadline - Time.time : 0f;
        float[] floats = { TeamState.Charge[0], TeamState.Charge[1], left };

        var names = new List<string>();
        var index = new Dictionary<string, int>();
        var counts = new List<int>();
        foreach (KeyValuePair<string, int[]> entry in TeamState.PurchasedByName)
        {
            index[entry.Key] = names.Count;
            names.Add(entry.Key);
            counts.Add(entry.Value[0]);
            counts.Add(entry.Value[1]);
        }
        var order = new List<int>();
        foreach ((string name, int team) in TeamState.PurchaseOrder)
        {
            if (!index.TryGetValue(name, out int at))
            {
                at = names.Count;
                index[name] = at;
                names.Add(name);
            }
            order.Add(at);
            order.Add(team);
        }

        var tally = new object[6 + names.Count];
        tally[0] = TeamState.TeamTable();
        tally[1] = accounts;
        tally[2] = floats;
        tally[3] = armed;
        tally[4] = counts.ToArray();
        tally[5] = order.ToArray();
        for (int i = 0; i < names.Count; i++)
        {
            tally[6 + i] = names[i];
        }

        // What changed, for the host's poll: the deadline itself rather than the ticking time
        // left, and the charge to a tenth so a draining pot does not resend every check.
        var sig = new StringBuilder();
        sig.Append(string.Join(",", (int[])tally[0])).Append('|');
        sig.Append(string.Join(",", accounts)).Append('|');
        sig.Append(Mathf.RoundToInt(TeamState.Charge[0] * 10f)).Append(',');
        sig.Append(Mathf.RoundToInt(TeamState.Charge[1] * 10f)).Append(',');
        sig.Append(TeamState.CloseDeadline).Append('|');
        sig.Append(string.Join(",", (int[])tally[4])).Append('|');
        sig.Append(string.Join(",", (int[])tally[5])).Append('|');
        sig.Append(string.Join("\u0001", names));
        signature = sig.ToString();
        return tally;
    }

    private static void ApplyTally(object[] data)
    {
        if (!TryGet(data, 0, out int[] table) || !TryGet(data, 1, out int[] accounts) || accounts.Length < 18
            || !TryGet(data, 2, out float[] floats) || floats.Length < 3 || !TryGet(data, 3, out bool armed)
            || !TryGet(data, 4, out int[] counts) || !TryGet(data, 5, out int[] order))
        {
            Plugin.Log("Network: malformed tally ignored");
            return;
        }
        TeamState.ApplyTeamTable(table);
        TeamState.Earned[0] = accounts[0];
        TeamState.Earned[1] = accounts[1];
        TeamState.Spent[0] = accounts[2];
        TeamState.Spent[1] = accounts[3];
        TeamState.Points[0] = accounts[4];
        TeamState.Points[1] = accounts[5];
        TeamState.Goal[0] = accounts[6];
        TeamState.Goal[1] = accounts[7];
        TeamState.Haul[0] = accounts[8];
        TeamState.Haul[1] = accounts[9];
        TeamState.RoundsWon[0] = accounts[10];
        TeamState.RoundsWon[1] = accounts[11];
        TeamState.StartPlayers[0] = accounts[12];
        TeamState.StartPlayers[1] = accounts[13];
        TeamState.ReviveUses = accounts[14];
        TeamState.SeriesWinner = accounts[15];
        TeamState.LevelTotal = accounts[16];
        TeamState.RoundStartTotal = accounts[17];
        TeamState.Charge[0] = floats[0];
        TeamState.Charge[1] = floats[1];
        TeamState.CloseDeadline = armed ? Time.time + floats[2] : 0f;

        var names = new List<string>();
        for (int i = 6; data != null && i < data.Length; i++)
        {
            names.Add(data[i] as string);
        }
        TeamState.PurchasedByName.Clear();
        for (int i = 0; i * 2 + 1 < counts.Length && i < names.Count; i++)
        {
            if (!string.IsNullOrEmpty(names[i]))
            {
                TeamState.PurchasedByName[names[i]] = new[] { counts[i * 2], counts[i * 2 + 1] };
            }
        }
        TeamState.PurchaseOrder.Clear();
        for (int i = 0; i + 1 < order.Length; i += 2)
        {
            int at = order[i];
            if (at >= 0 && at < names.Count && !string.IsNullOrEmpty(names[at]))
            {
                TeamState.PurchaseOrder.Add((names[at], order[i + 1]));
            }
        }
    }

    // ---------------------------------------------------------------
    // Plumbing
    // ---------------------------------------------------------------

    private static void ToHost(byte code, object[] content)
    {
        PhotonNetwork.RaiseEvent(code, content,
            new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }, SendOptions.SendReliable);
    }

    // Only the host publishes; with no room there is nobody to tell.
    private static void ToGuests(byte code, object[] content)
    {
        if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient)
        {
            return;
        }
        PhotonNetwork.RaiseEvent(code, content,
            new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
    }

    private static bool IsMasterActor(int actor)
    {
        foreach (Player player in PhotonNetwork.PlayerList)
        {
            if (player.ActorNumber == actor)
            {
                return player.IsMasterClient;
            }
        }
        return false;
    }

    // A missing or mistyped slot drops the message instead of applying a default.
    private static bool TryGet<T>(object[] data, int index, out T value)
    {
        if (data != null && index < data.Length && data[index] is T typed)
        {
            value = typed;
            return true;
        }
        value = default;
        return false;
    }

    private static string TeamLabel(int team)
    {
        return team == TeamState.Red ? "Rojo" : team == TeamState.Blue ? "Azul" : "sin equipo";
    }
}
