using System.Collections.Generic;
using UnityEngine;

namespace TeamWars
{
    // Per-team charger energy. Crystals delivered to a charger credit the delivering team instead
    // of filling the shared meter, and charging drains each team only for that team's own batteries.
    // The host owns the pot; the shared station meter is a mirror of Rojo+Azul re-synced every frame.
    internal static class TeamCharge
    {
        public const string CrystalItemName = "Energy Crystal";

        // Host pool for crystals already credited while the station's energy per crystal is still
        // unknown; settled as soon as the value becomes available.
        private static readonly int[] pendingCrystals = new int[TeamState.TeamSlots];

        // Last known station energy per crystal, kept host-side so credits stay instant even when the
        // station instance is momentarily absent.
        private static int lastEnergyPerCrystal;

        // Last-drain deltas + blocked-charge dedupe
        private static readonly int[] drawShare = new int[TeamState.TeamSlots];
        private static readonly HashSet<int> blockedWarned = new HashSet<int>();
        private static bool runSplit;

        public static void ClearRun()
        {
            TeamState.Charge[0] = 0f;
            TeamState.Charge[1] = 0f;
            pendingCrystals[0] = 0;
            pendingCrystals[1] = 0;
            blockedWarned.Clear();
            // Clearing this lets the next station to start split its base pool again.
            runSplit = false;
        }

        // Run save/restore: a continued level resumes the charge bars as left instead of
        // resetting to the charger's base pool split.

        public static void SaveValues(out int red, out int blue, out int pendRed, out int pendBlue)
        {
            red = Mathf.RoundToInt(TeamState.Charge[0]);
            blue = Mathf.RoundToInt(TeamState.Charge[1]);
            pendRed = pendingCrystals[0];
            pendBlue = pendingCrystals[1];
        }

        // Called instead of the station split on a continued level, so the normal charger can't
        // reset the team bars from a base pool.
        public static void RestoreValues(int red, int blue, int pendRed, int pendBlue)
        {
            // Negative saved values are clamped to zero so a pot or queue never starts below
            // empty.
            TeamState.Charge[0] = Mathf.Max(0, red);
            TeamState.Charge[1] = Mathf.Max(0, blue);
            pendingCrystals[0] = Mathf.Max(0, pendRed);
            pendingCrystals[1] = Mathf.Max(0, pendBlue);
            // split already decided by the restore: a station arming later
            // must not overwrite the restored bars
            runSplit = true;
        }

        // Called for every crystal delivered to a team charger.
        public static void CreditCrystals(int team, int count)
        {
            if (team != TeamApi.TeamRed && team != TeamApi.TeamBlue || count <= 0) return;

            // Falls back to the cached value when no station instance exists, so a credit is not
            // queued just because the station is briefly missing.
            var value = lastEnergyPerCrystal;
            var st = ChargingStation.instance;
            if (st != null)
            {
                value = GameInternals.StationEnergyPerCrystal(st);
                lastEnergyPerCrystal = value;
            }

            // A value of zero or less means the energy per crystal is unknown, and before the run's
            // split the base pool is still to be set. Crystals are then kept as a count and turned
            // into energy later by FlushPending.
            if (value <= 0 || !runSplit)
            {
                // station value or split not known yet — settle once the station has both
                pendingCrystals[team] += count;
                Plugin.Log($"Charger credit: {count} crystal(s) -> {TeamLabel(team)} queued (station not ready yet)");
                return;
            }
            // Queued crystals are settled before the new credit, so no queued crystal is left
            // waiting once a value is known.
            FlushPending(value);

            var add = count * value;
            TeamState.Charge[team] += add;
            Plugin.Log($"Charger credit: {count} crystal(s) (+{add}) -> {TeamLabel(team)} (now {TeamState.Charge[team]:F0})");
        }

        private static void FlushPending(int energy)
        {
            for (var team = 0; team < TeamState.TeamSlots; team++)
            {
                if (pendingCrystals[team] <= 0) continue;
                TeamState.Charge[team] += pendingCrystals[team] * energy;
                Plugin.Log($"Charger credit: {pendingCrystals[team]} queued crystal(s) (+{pendingCrystals[team] * energy}) -> {TeamLabel(team)}");
                pendingCrystals[team] = 0;
            }
        }

        // Host: a station just started. Split its base pool per team exactly once per run
        // (subsequent stations add nothing), then mirror.
        public static void OnStationStart(ChargingStation station)
        {
            if (!TeamNetworking.IsMasterSession || station == null) return;

            // The warnings are cleared here so a new station can report blocked batteries again.
            blockedWarned.Clear();

            // Only the first station of a run sets the bars. Later stations, or a restored run,
            // keep the current pots.
            if (!runSplit)
            {
                runSplit = true;
                var total = Mathf.Max(0, GameInternals.StationTotal(station));
                // Integer halving gives any odd remainder to Azul. Example: total 101 gives Rojo
                // 50 and Azul 51.
                var red = total / 2;
                TeamState.Charge[0] = red;
                TeamState.Charge[1] = total - red;
                Plugin.Log($"Charger split: base pool {total} -> Rojo {red}, Azul {total - red}");
            }
            // Queued crystals are settled after the split, so the split can't overwrite them.
            var value = GameInternals.StationEnergyPerCrystal(station);
            if (value > 0)
            {
                lastEnergyPerCrystal = value;
                FlushPending(value);
            }
            Mirror(station);
        }

        // Host, every level frame: settle queued credits once the station's value is known, then
        // mirror the team pots onto the shared meter.
        public static void Poll()
        {
            if (!TeamNetworking.IsMasterSession || !SemiFunc.RunIsLevel()) return;
            var st = ChargingStation.instance;
            if (st == null) return;

            // The station is asked only while the value is unknown. After that the cached value
            // stays in use for the run.
            if (lastEnergyPerCrystal <= 0)
            {
                var value = GameInternals.StationEnergyPerCrystal(st);
                if (value > 0)
                {
                    lastEnergyPerCrystal = value;
                    FlushPending(value);
                }
            }

            Mirror(st);
        }

        private static void Mirror(ChargingStation station)
        {
            // The negative clamp keeps the meter from going below zero. The fraction passed with
            // it is the same sum divided by 100.
            var sum = Mathf.RoundToInt(Mathf.Max(0f, TeamState.Charge[0] + TeamState.Charge[1]));
            GameInternals.SetStationTotal(station, sum, sum / 100f);
        }

        // ---------------------------------------------------------------- draining
        // We count, per team, the batteries about to be charged, diff the shared meter, and give
        // each team its share of the delta. A battery no team can be proven to belong to, or
        // whose team is out of energy, must not be charged — it would eat both pots.

        // The live list is mutated in place: skipped entries are removed before the vanilla loop
        // runs. Must be called immediately before the tick that processes its own batch.
        public static void BeginDrain(ChargingStation station)
        {
            // The shares are reset before the host check, so on a non-host EndDrain never sees
            // counts left over from an earlier batch.
            drawShare[0] = 0;
            drawShare[1] = 0;
            if (!TeamNetworking.IsMasterSession || station == null) return;

            var live = GameInternals.StationItems(station);
            if (live == null) return;

            // Walks backwards so RemoveAt does not shift entries that have not been visited yet.
            for (var i = live.Count - 1; i >= 0; i--)
            {
                var battery = live[i];
                // A battery that is already full is not counted in the shares and is left in the
                // list.
                if (battery == null || !GameInternals.BatteryNeedsCharge(battery)) continue;

                var team = GameInternals.BatteryTeam(battery);
                if (team == TeamApi.TeamNone) team = SingleTeamFallback();

                if (team != TeamApi.TeamRed && team != TeamApi.TeamBlue)
                {
                    WarnBlocked(battery, "has no team attached yet (grab it to attribute)");
                    live.RemoveAt(i);
                    continue;
                }
                // A pot with any positive amount still charges, so one batch can draw it below
                // zero; EndDrain clamps it back to 0.
                if (TeamState.Charge[team] <= 0f)
                {
                    WarnBlocked(battery, $"{TeamLabel(team)} is out of charger energy");
                    live.RemoveAt(i);
                    continue;
                }
                drawShare[team]++;
            }
        }

        public static void EndDrain(ChargingStation station, float beforeFloat)
        {
            if (!TeamNetworking.IsMasterSession || station == null) return;

            // The station float is the meter as a fraction of 100, so the drop is scaled by 100 to
            // get pot units. A drop below the threshold is treated as no draw.
            var totalPct = beforeFloat - GameInternals.StationFloat(station);
            if (totalPct > 0.0001f)
            {
                var n = drawShare[0] + drawShare[1];
                if (n > 0)
                {
                    for (var team = 0; team < TeamState.TeamSlots; team++)
                    {
                        if (drawShare[team] <= 0) continue;
                        // Each team pays the drop in proportion to its batteries in the batch.
                        // Example: meter falls 0.06, Rojo has 2 and Azul 1, so Rojo pays 6*2/3 = 4
                        // and Azul pays 2.
                        var pay = totalPct * 100f * drawShare[team] / n;
                        TeamState.Charge[team] = Mathf.Max(0f, TeamState.Charge[team] - pay);
                    }
                }
            }

            // Vanilla drew its batch from the mirrored meter; rewrite it from the team pots.
            Mirror(station);
        }

        // A battery we could not prove either way, but exactly one team exists in the session.
        private static int SingleTeamFallback()
        {
            var seen = TeamApi.TeamNone;
            foreach (var actor in TeamState.AllActors())
            {
                var team = TeamState.GetTeam(actor);
                // One player with no team makes any guess unprovable. Two different teams give no
                // single answer either.
                if (team == TeamApi.TeamNone) return TeamApi.TeamNone;     // a teamless participant — can't prove
                if (seen == TeamApi.TeamNone) seen = team;
                else if (seen != team) return TeamApi.TeamNone;
            }
            // Returns TeamNone when there are no actors at all.
            return seen;
        }

        private static void WarnBlocked(ItemBattery battery, string reason)
        {
            // Warns once per battery instance until the set is cleared on station start or run
            // clear, so a blocked battery doesn't log every frame.
            if (battery == null || !blockedWarned.Add(battery.GetInstanceID())) return;
            Plugin.Log($"Charger blocked: {battery.name} ({reason})");
        }

        private static string TeamLabel(int team) => team == TeamApi.TeamRed ? "Rojo" : "Azul";
    }
}
