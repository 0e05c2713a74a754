using System;
using System.Collections.Generic;
using UnityEngine;

namespace TeamWars;

/// <summary>
/// Per-team shop accounting. The game still runs its own purchase (shared money, destroying the
/// bought props); this class only decides which team pays for each item, refuses a tube purchase
/// the paying team cannot afford, and books what was bought into TeamState.
/// </summary>
internal static class ShopPurchases
{
    // Shop prices (and the cost screen) are in thousands; team funds are in dollars like the haul.
    private const int DollarsPerPriceUnit = 1000;

    /// <summary>One item of the shopping list with the team that pays for it.</summary>
    private sealed class Entry
    {
        public ItemAttributes Item;
        public string Name;
        public int Team;
        // Price in thousands, as the shopping list holds it.
        public int Value;
        public bool Walkie;
    }

    // Items in the shop check at the last ShopCheck, in shopping-list order.
    private static readonly List<Entry> inCheck = new();
    // The tube purchase the prefix allowed; the postfix books it only if the item really left.
    private static Entry pendingTube;
    // The whole list as it stood before a bulk purchase.
    private static readonly List<Entry> pendingBulk = new();

    public static void TagItemsInCheck(ShopManager shop)
    {
        inCheck.Clear();
        foreach (ItemAttributes item in ShopList(shop))
        {
            Entry entry = Describe(item);
            if (entry != null) { inCheck.Add(entry); }
        }
    }

    /// <summary>
    /// Funds are TeamState.ReviveFunds (earned + this level's contributions - spent): the same
    /// figure the revive terminal spends from, so a team cannot spend one coin twice. In the shop
    /// the level part is zero, so it is earned - spent there.
    /// </summary>
    public static bool AllowTubePurchase(out string why)
    {
        why = null;
        pendingTube = null;
        // Guests mirror the host's accounts; the host alone decides and books.
        if (!TeamNetworking.IsMasterSession) { return true; }
        // The tube takes the first item of the list, the one the game is about to buy.
        List<ItemAttributes> list = ShopList(ShopManager.instance);
        if (list.Count == 0) { return true; }
        Entry entry = Tagged(list[0]) ?? Describe(list[0]);
        if (entry == null) { return true; }
        int cost = CostFor(entry, FreeWalkiesLeft(entry.Team)) * DollarsPerPriceUnit;
        if (IsTeam(entry.Team) && cost > 0)
        {
            int funds = TeamState.ReviveFunds(entry.Team);
            if (funds < cost)
            {
                why = $"{TeamLabel(entry.Team)} funds {funds} < {cost} for {entry.Name}";
                return false;
            }
        }
        pendingTube = entry;
        return true;
    }

    public static void RecordTubePurchase()
    {
        // Taken and cleared first: the postfix also runs after a refusal, and each allowed
        // purchase is booked at most once.
        Entry entry = pendingTube;
        pendingTube = null;
        if (entry == null || !TeamNetworking.IsMasterSession) { return; }
        if (!Bought(entry, ShopList(ShopManager.instance))) { return; }
        if (Charge(entry)) { TeamNetworking.Instance?.BroadcastTally(); }
    }

    /// <summary>
    /// The bulk buy is never refused (the caller ignores any answer); this only snapshots the list
    /// so RecordBulkPurchase knows what was there before the game emptied it.
    /// </summary>
    public static void AllowBulkPurchase()
    {
        pendingBulk.Clear();
        if (!TeamNetworking.IsMasterSession) { return; }
        foreach (ItemAttributes item in ShopList(ShopManager.instance))
        {
            Entry entry = Tagged(item) ?? Describe(item);
            if (entry != null) { pendingBulk.Add(entry); }
        }
    }

    public static void RecordBulkPurchase()
    {
        if (pendingBulk.Count == 0 || !TeamNetworking.IsMasterSession) { pendingBulk.Clear(); return; }
        List<ItemAttributes> left = ShopList(ShopManager.instance);
        bool[] charged = new bool[2];
        // In list order, so free walkies go to the first ones as in the cost split.
        foreach (Entry entry in pendingBulk)
        {
            if (Bought(entry, left) && Charge(entry)) { charged[entry.Team] = true; }
        }
        pendingBulk.Clear();
        if (!charged[0] && !charged[1]) { return; }
        for (int team = 0; team < TeamState.TeamSlots; team++)
        {
            // Never blocked, so a paying team can end below zero; said once per bulk buy.
            int funds = TeamState.ReviveFunds(team);
            if (charged[team] && funds < 0) { Plugin.Log($"Shop bulk purchase left {TeamLabel(team)} in debt: funds {funds}"); }
        }
        TeamNetworking.Instance?.BroadcastTally();
    }

    /// <summary>Value of the team walkies in the check that cost nothing.</summary>
    public static int WalkieValueInCheck()
    {
        Split(out _, out _, out int free);
        return free;
    }

    /// <summary>What each team pays for the items in the check, free walkies left out.</summary>
    public static void DisplaySplit(out int red, out int blue)
    {
        Split(out red, out blue, out _);
    }

    /// <summary>The reroll price goes to the team of the player who pressed the stand.</summary>
    public static void RecordReroll(UpgradeStand stand)
    {
        if (stand == null || !TeamNetworking.IsMasterSession) { return; }
        // The postfix runs after the stand has already raised its price for the next reroll, so
        // the one just paid is the current price less that step.
        int cost = Mathf.Max(0, stand.rerollCost - stand.rerollCostIncrease) * DollarsPerPriceUnit;
        PlayerAvatar presser = stand.pressPlayer;
        int team = presser != null && presser.photonView != null ? TeamState.GetTeam(presser.photonView.OwnerActorNr) : -1;
        if (!IsTeam(team))
        {
            Plugin.Log($"Shop reroll: presser has no team, {cost} not charged");
            return;
        }
        if (cost <= 0) { return; }
        TeamState.Spent[team] += cost;
        Plugin.Log($"Shop reroll: {TeamLabel(team)} pays {cost} (funds now {TeamState.ReviveFunds(team)})");
        TeamNetworking.Instance?.BroadcastTally();
    }

    /// <summary>
    /// A bought item used up or removed leaves its team's purchases, so the truck layout stops
    /// spawning a copy for it. The owner's team counts first, else the user's.
    /// </summary>
    public static void OnConsumed(string itemName, int ownerTeam, int userTeam)
    {
        if (string.IsNullOrEmpty(itemName)) { return; }
        bool changed = false;
        if (itemName == TeamCharge.CrystalItemName)
        {
            // A crystal goes into the charger of whoever used it; the owner only stands in for a
            // user that could not be told.
            int credit = IsTeam(userTeam) ? userTeam : ownerTeam;
            if (IsTeam(credit))
            {
                TeamCharge.CreditCrystals(credit, 1);
                changed = true;
            }
        }
        if (TeamState.PurchasedByName.TryGetValue(itemName, out int[] counts))
        {
            // A bought item's owner is the team whose buy it was paired to (PairPurchases), so
            // that count drops; a report with neither team falls back to the latest buyer.
            int team = IsTeam(ownerTeam) ? ownerTeam : IsTeam(userTeam) ? userTeam : LastBuyer(itemName);
            if (IsTeam(team) && counts[team] > 0)
            {
                counts[team]--;
                RemoveFromOrder(itemName, team);
                if (counts[0] <= 0 && counts[1] <= 0) { TeamState.PurchasedByName.Remove(itemName); }
                Plugin.Log($"Shop purchase consumed: {itemName} leaves {TeamLabel(team)} (Rojo {counts[0]}, Azul {counts[1]})");
                changed = true;
            }
        }
        if (changed) { TeamNetworking.Instance?.BroadcastTally(); }
    }

    // ---- helpers ----

    private static bool IsTeam(int team) => team == TeamState.Red || team == TeamState.Blue;

    private static string TeamLabel(int team) => team == TeamState.Red ? "Rojo" : team == TeamState.Blue ? "Azul" : "sin equipo";

    private static List<ItemAttributes> ShopList(ShopManager shop)
    {
        var list = new List<ItemAttributes>();
        if (shop == null || shop.shoppingList == null) { return list; }
        foreach (ItemAttributes item in shop.shoppingList)
        {
            if (item != null) { list.Add(item); }
        }
        return list;
    }

    private static Entry Describe(ItemAttributes item)
    {
        if (item == null) { return null; }
        string name = GameInternals.ItemName(item);
        if (string.IsNullOrEmpty(name)) { return null; }
        return new Entry
        {
            Item = item,
            Name = name,
            Team = PayerOf(item),
            Value = Mathf.Max(0, item.value),
            Walkie = IsWalkie(name),
        };
    }

    // The tag from the last ShopCheck wins: who carried an item in is known then, and a later
    // grab by the other team does not move the bill.
    private static Entry Tagged(ItemAttributes item)
    {
        foreach (Entry entry in inCheck)
        {
            if (entry.Item == item) { return entry; }
        }
        return null;
    }

    // Shop stock belongs to the team whose copy it is; anything else is paid by the team of the
    // player who brought it into the check. -1: nobody pays (the neutral part on the cost screen).
    private static int PayerOf(ItemAttributes item)
    {
        PhysGrabObject body = item.GetComponentInParent<PhysGrabObject>();
        if (TeamOwnership.IsShopStock(body))
        {
            int owner = TeamOwnership.TeamOf(body);
            if (IsTeam(owner)) { return owner; }
        }
        int team = GameInternals.DelivererTeam(body);
        return IsTeam(team) ? team : -1;
    }

    private static bool IsWalkie(string name)
    {
        return name.IndexOf("walkie", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    // HostConfig.FreeWalkies is per team: walkies a team holds in its purchases use it up, so the
    // first N a team buys are free and further ones are paid.
    private static int FreeWalkiesLeft(int team)
    {
        if (!IsTeam(team)) { return 0; }
        int held = 0;
        foreach (KeyValuePair<string, int[]> entry in TeamState.PurchasedByName)
        {
            if (IsWalkie(entry.Key)) { held += entry.Value[team]; }
        }
        return Mathf.Max(0, HostConfig.FreeWalkies - held);
    }

    private static int CostFor(Entry entry, int freeLeft)
    {
        return entry.Walkie && IsTeam(entry.Team) && freeLeft > 0 ? 0 : entry.Value;
    }

    // Red, blue and free-walkie value of the check, walkies taken as free in list order.
    private static void Split(out int red, out int blue, out int free)
    {
        red = 0; blue = 0; free = 0;
        int[] freeLeft = { FreeWalkiesLeft(0), FreeWalkiesLeft(1) };
        foreach (Entry entry in inCheck)
        {
            // An item bought or gone since the last ShopCheck no longer sits in the check.
            if (entry.Item == null || !IsTeam(entry.Team)) { continue; }
            if (entry.Walkie && freeLeft[entry.Team] > 0)
            {
                freeLeft[entry.Team]--;
                free += entry.Value;
            }
            else if (entry.Team == TeamState.Red) { red += entry.Value; }
            else { blue += entry.Value; }
        }
    }

    // The game bought an item when it destroyed it or took it off the list; a purchase the game
    // itself declined leaves it in place and is not booked.
    private static bool Bought(Entry entry, List<ItemAttributes> listAfter)
    {
        return entry.Item == null || !listAfter.Contains(entry.Item);
    }

    // Books one bought item: its cost on the team's spent, the item in the team's purchases.
    // Neutral items (nobody brought them) are the game's alone.
    private static bool Charge(Entry entry)
    {
        inCheck.Remove(entry);
        if (!IsTeam(entry.Team))
        {
            Plugin.Log($"Shop purchase: {entry.Name} bought by no team, not booked");
            return false;
        }
        int cost = CostFor(entry, FreeWalkiesLeft(entry.Team)) * DollarsPerPriceUnit;
        TeamState.Spent[entry.Team] += cost;
        TeamState.AddPurchased(entry.Name, entry.Team, 1);
        Plugin.Log($"Shop purchase: {entry.Name} for {TeamLabel(entry.Team)}, {(cost == 0 && entry.Walkie ? "free walkie" : "cost " + cost)} (funds now {TeamState.ReviveFunds(entry.Team)})");
        return true;
    }

    // Team of the latest purchase of this name, for a removal whose owner and user are unknown.
    private static int LastBuyer(string itemName)
    {
        for (int index = TeamState.PurchaseOrder.Count - 1; index >= 0; index--)
        {
            if (TeamState.PurchaseOrder[index].Item1 == itemName) { return TeamState.PurchaseOrder[index].Item2; }
        }
        return TeamApi.TeamNone;
    }

    // Keeps the chronological list in step with the counts (the save writes both).
    private static void RemoveFromOrder(string itemName, int team)
    {
        for (int index = TeamState.PurchaseOrder.Count - 1; index >= 0; index--)
        {
            if (TeamState.PurchaseOrder[index].Item1 == itemName && TeamState.PurchaseOrder[index].Item2 == team)
            {
                TeamState.PurchaseOrder.RemoveAt(index);
                return;
            }
        }
    }
}
