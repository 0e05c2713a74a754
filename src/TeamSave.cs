using System;
using System.Collections.Generic;

namespace TeamWars
{
    // -----------------------------------------------------------------
    // Persists the team ledgers across game sessions.
    //
    // Registers as its own "teamWars" dictionary inside the game's
    // save dictionaries AFTER the game loads them.
    // -----------------------------------------------------------------
    internal static class TeamSave
    {
        public const string DictName = "teamWars";

        public static void Register()
        {
            var saves = GameInternals.SaveDictionaries(StatsManager.instance);
            if (saves == null)
                return;
            if (saves.TryGetValue(DictName, out var held))
            {
                // The game already holds our instance, so writes to Live reach the save directly.
                if (ReferenceEquals(held, Live))
                    return;                      // already ours, nothing to heal
                // A dictionary was already registered under our name by an
                // early load: adopt what it holds into our own reference.
                Live.Clear();
                foreach (var entry in held)
                    Live[entry.Key] = entry.Value;
                // Replacing the entry with Live keeps later Push calls writing to the dictionary
                // the game serialises.
                saves[DictName] = Live;
                Plugin.Log($"Accounts registry adopted {Live.Count} entries left by an early load");
                return;
            }
            saves.Add(DictName, Live);
        }

        public static void Unregister()
        {
            var saves = GameInternals.SaveDictionaries(StatsManager.instance);
            if (saves == null)
                return;
            saves.Remove(DictName);
        }

        // A save path may load more than once, so the dictionary is cleared before
        // the loader refills it.
        public static void ClearBeforeLoad()
        {
            Live.Clear();
        }

        public static void Push()
        {
            // Register runs first so the values land in the dictionary the game will serialise,
            // even if it was swapped out since load.
            Register();
            // Fold this level's contributions into the earned totals at save time.
            int[] contributions = TeamHaul.LevelContributions();
            // Earned in the save includes this level's contributions, but TeamState.Earned itself
            // is not changed here. Repeated saves in one level therefore add the same
            // contributions to the same base and do not double-count.
            int red = TeamState.Earned[0] + contributions[0];
            int blue = TeamState.Earned[1] + contributions[1];
            Live["earnedRed"] = red;
            Live["earnedBlue"] = blue;
            Live["spentRed"] = TeamState.Spent[0];
            Live["spentBlue"] = TeamState.Spent[1];
            Live["roundsRed"] = TeamState.RoundsWon[0];
            Live["roundsBlue"] = TeamState.RoundsWon[1];
            Live["reviveUses"] = TeamState.ReviveUses;
            Live["seriesWinner"] = TeamState.SeriesWinner;
            TeamCharge.SaveValues(out int chargeRed, out int chargeBlue,
                                  out int pendingRed, out int pendingBlue);
            Live["chargeRed"] = chargeRed;
            Live["chargeBlue"] = chargeBlue;
            Live["chargePendRed"] = pendingRed;
            Live["chargePendBlue"] = pendingBlue;
            foreach (var entry in TeamState.PurchasedByName)
            {
                // The key has the form purch|name|team. Restore accepts only keys with exactly
                // three segments, so names containing '|' are written but never read back as
                // purchases.
                Live["purch|" + entry.Key + "|0"] = entry.Value[0];
                Live["purch|" + entry.Key + "|1"] = entry.Value[1];
            }
            // orderCount is written for completeness, but RebuildOrder relies on the ord| keys it
            // finds.
            Live["orderCount"] = TeamState.PurchaseOrder.Count;
            for (int index = 0; index < TeamState.PurchaseOrder.Count; index++)
            {
                var bought = TeamState.PurchaseOrder[index];
                // Sequence before the name: the name itself may hold pipes,
                // so it must be the LAST segment.
                Live["ord|" + index + "|" + bought.Item2 + "|" + bought.Item1] = 1;
            }
            Plugin.Log($"Accounts saved: Rojo {red}/{TeamState.Spent[0]} (rondas {TeamState.RoundsWon[0]})  Azul {blue}/{TeamState.Spent[1]} (rondas {TeamState.RoundsWon[1]})");
        }

        public static void Restore()
        {
            // Only the master restores, and an empty dictionary leaves the current state
            // untouched.
            if (!TeamNetworking.IsMasterSession || Live.Count == 0)
                return;
            TeamState.Earned[0] = Value("earnedRed");
            TeamState.Earned[1] = Value("earnedBlue");
            TeamState.Spent[0] = Value("spentRed");
            TeamState.Spent[1] = Value("spentBlue");
            TeamState.RoundsWon[0] = Value("roundsRed");
            TeamState.RoundsWon[1] = Value("roundsBlue");
            TeamState.ReviveUses = Value("reviveUses");
            // A missing entry means no champion (-1), not 0, which would crown Red.
            TeamState.SeriesWinner = Live.TryGetValue("seriesWinner", out int restoredSeriesWinner)
                ? restoredSeriesWinner : TeamApi.TeamNone;
            TeamCharge.RestoreValues(Value("chargeRed"), Value("chargeBlue"),
                                     Value("chargePendRed"), Value("chargePendBlue"));
            TeamState.PurchasedByName.Clear();
            TeamState.PurchaseOrder.Clear();
            foreach (var entry in Live)
            {
                string[] parts = entry.Key.Split('|');
                if (parts.Length != 3 || parts[0] != "purch" || parts[2] != "0" && parts[2] != "1")
                    continue;
                if (entry.Value > 0)
                    TeamState.AddPurchased(parts[1], parts[2] == "0" ? TeamState.Red : TeamState.Blue, entry.Value);
            }
            // Replay in the original chronological order when the save carries
            // one, so "last bought" stays last.
            RebuildOrder();
            Plugin.Log($"Accounts restored: Rojo {TeamState.Earned[0]}/{TeamState.Spent[0]} (rondas {TeamState.RoundsWon[0]})  Azul {TeamState.Earned[1]}/{TeamState.Spent[1]} (rondas {TeamState.RoundsWon[1]})");
            // Publish the restored tally.
            TeamNetworking.Instance?.BroadcastTally();
        }

        // Rebuild the chronological purchase list from its per-order entries.
        // Only applied when the save carried an order.
        private static void RebuildOrder()
        {
            var order = new List<(int index, string name, int team)>();
            foreach (var entry in Live)
            {
                string[] parts = entry.Key.Split('|');
                if (parts.Length < 4 || parts[0] != "ord"
                    || !int.TryParse(parts[1], out int index) || index < 0)
                    continue;
                if (parts[2] != "0" && parts[2] != "1")
                    continue;
                // Segments from the fourth one onward are rejoined, restoring names that contained
                // '|'.
                string name = string.Join("|", parts, 3, parts.Length - 3);
                if (!string.IsNullOrEmpty(name))
                    order.Add((index, name, parts[2] == "0" ? TeamState.Red : TeamState.Blue));
            }
            // With no ord| entries, the PurchaseOrder cleared by Restore stays empty.
            if (order.Count == 0)
                return;
            // Sorting by the stored index restores purchase order, because dictionary enumeration
            // order is not guaranteed.
            order.Sort((left, right) => left.index.CompareTo(right.index));
            TeamState.PurchaseOrder.Clear();
            foreach (var entry in order)
                TeamState.PurchaseOrder.Add((entry.name, entry.team));
            Plugin.Log($"Accounts restored: {order.Count} purchase(s) in chronological order");
        }

        // A new run (not a continue) forgets the saved ledgers entirely.
        public static void ClearRun()
        {
            Live.Clear();
            TeamState.Earned[0] = 0; TeamState.Earned[1] = 0;
            TeamState.Spent[0] = 0; TeamState.Spent[1] = 0;
            TeamState.RoundsWon[0] = 0; TeamState.RoundsWon[1] = 0;
            TeamState.SeriesWinner = TeamApi.TeamNone;
            TeamState.ReviveUses = 0;
            TeamState.PurchasedByName.Clear();
            TeamState.PurchaseOrder.Clear();
        }

        private static int Value(string key)
            => Live.TryGetValue(key, out int value) ? value : 0;

        private static readonly Dictionary<string, int> Live = new();
    }
}
