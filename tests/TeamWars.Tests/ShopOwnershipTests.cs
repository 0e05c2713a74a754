using System.Linq;
using UnityEngine;
using Xunit;

namespace TeamWars.Tests;

// Jobs 12-15: team charger, ownership, team shop, revive terminal.
public class ShopOwnershipTests : HostTest
{
    private static readonly Vector3 StationAt = new Vector3(0f, 0f, -20f);

    // Job 12: the base pool is split once, a crystal credits its deliverer's team, a battery drains its own team.
    [Fact]
    public void ChargerKeepsOnePotPerTeam()
    {
        LoadPlugin();
        OpenRoom(1, 2);
        var level = EnterLevel(2, 4000f);
        StatsManager.instance.runStats["chargingStationCharge"] = 61;
        var station = GameHost.AddChargingStation(StationAt);
        GameHost.Frames(1);
        Assert.Equal(new[] { 30f, 31f }, TeamState.Charge);

        var crystalItem = GameHost.DefineItem(TeamCharge.CrystalItemName, itemType.power_crystal, itemVolume.power_crystal, 1);
        var crystal = Carried(level.Players[2], crystalItem);
        var battery = Carried(level.Players[1], GameHost.DefineItem("Drone", itemType.drone, itemVolume.small, 2)).GetComponent<ItemBattery>();
        battery.batteryLife = 50f;
        GameHost.Frames(6);

        Assert.True(crystal == null);
        Assert.Equal(41f, TeamState.Charge[1]);
        Assert.True(battery.batteryLife > 50f);
        Assert.Equal(30f - (battery.batteryLife - 50f) / 10f, TeamState.Charge[0], 3);
        Assert.Equal(Mathf.RoundToInt(TeamState.Charge[0] + TeamState.Charge[1]), station.chargeTotal);

        // A new run: a crystal credited before the run's first station starts stays on top of that station's split.
        StatsManager.instance.RunStartStats();
        Carried(level.Players[2], crystalItem);
        GameHost.Frames(6);
        GameHost.LoadLevel();
        StatsManager.instance.runStats["chargingStationCharge"] = 61;
        GameHost.AddChargingStation(StationAt);
        GameHost.Frames(1);
        Assert.Equal(new[] { 30f, 41f }, TeamState.Charge);
    }

    // Job 12 rules: batteries of no team or of an empty team are not charged, and a second station does not split again.
    [Fact]
    public void ChargerRefusesTeamlessAndEmptyTeamBatteries()
    {
        LoadPlugin();
        OpenRoom(1, 2);
        var level = EnterLevel(2, 4000f);
        GameHost.AddChargingStation(StationAt);
        GameHost.Frames(1);
        TeamState.Charge[1] = 0f;
        var drone = GameHost.DefineItem("Drone", itemType.drone, itemVolume.small, 2);
        var stray = GameHost.AddItem(drone, StationAt, false).GetComponent<ItemBattery>();
        var blue = Carried(level.Players[2], drone).GetComponent<ItemBattery>();
        stray.batteryLife = 50f;
        blue.batteryLife = 50f;
        GameHost.Frames(6);

        Assert.Equal(50f, stray.batteryLife);
        Assert.Equal(50f, blue.batteryLife);
        Assert.Contains("(has no team attached yet", Log.ToString());
        Assert.Contains("(Azul is out of charger energy)", Log.ToString());
        GameHost.AddChargingStation(StationAt + Vector3.right * 5f);
        GameHost.Frames(1);
        Assert.Equal(0f, TeamState.Charge[1]);
    }

    // Job 13: loot in a team cart is that team's; the rival can't grab or break it, strays go neutral, rival dots leave the map.
    [Fact]
    public void TeamCartLootIsOffLimitsToTheRival()
    {
        LoadPlugin("[Ownership]\nOwnershipGraceSeconds = 1\n");
        OpenRoom(1, 2);
        var level = EnterLevel(2, 4000f, 3000f, 2000f);
        PlayerAvatar red = level.Players[1], blue = level.Players[2];
        var redCart = GameHost.AddCart(new Vector3(10f, 0f, 10f));
        var blueCart = GameHost.AddCart(new Vector3(-10f, 0f, 10f));
        PhysGrabObject loot = level.Valuables[0].physGrabObject, rivalLoot = level.Valuables[1].physGrabObject, stray = level.Valuables[2].physGrabObject;
        GameHost.Frames(12);
        Assert.True(GameHost.Grab(blue, loot));
        GameHost.Release(blue);
        GameHost.Place(loot, redCart.transform.position);
        GameHost.Place(stray, redCart.transform.position + Vector3.up * 0.3f);
        GameHost.Place(rivalLoot, blueCart.transform.position);
        GameHost.Frames(2);
        GameHost.Place(stray, new Vector3(20f, 0f, 20f));
        GameHost.Frames(60);

        Assert.Equal(new[] { 0, 1, 0, 1 }, new[] { redCart.physGrabObject, blueCart.physGrabObject, loot, rivalLoot }.Select(TeamOwnership.TeamOf));
        Assert.False(GameHost.Grab(blue, loot));
        Assert.False(GameHost.Grab(blue, redCart.physGrabObject));
        loot.impactDetector.Break(500f);
        Assert.Equal(4000f, level.Valuables[0].dollarValueCurrent);
        Assert.Equal(-1, TeamOwnership.TeamOf(stray));
        Assert.Contains("Ownership grace expired: Valuable 2000", Log.ToString());
        Assert.True(GameHost.Grab(blue, stray));
        Assert.Equal(new[] { false, true, false, true }, new Component[] { redCart, blueCart, loot, rivalLoot }.Select(thing => thing.GetComponentInChildren<MapCustom>().hidden));
    }

    // Job 13 rules: a neutral item held by the rival is refused unless AllowGrabHeldByRival; BlockRivalTouch off opens owned loot.
    [Fact]
    public void RivalTouchFollowsTheSettings()
    {
        LoadPlugin();
        OpenRoom(1, 2);
        var level = EnterLevel(2, 4000f, 3000f);
        PlayerAvatar red = level.Players[1], blue = level.Players[2];
        var cart = GameHost.AddCart(new Vector3(10f, 0f, 10f));
        PhysGrabObject loot = level.Valuables[0].physGrabObject, held = level.Valuables[1].physGrabObject;
        GameHost.Frames(12);
        GameHost.Place(loot, cart.transform.position);
        GameHost.Frames(2);
        GameHost.AimAt(red, held.transform.position);
        Assert.True(GameHost.Grab(red, held));

        Assert.False(GameHost.Grab(blue, held));
        ConfigSettings.AllowGrabHeldByRival.Value = true;
        Assert.True(GameHost.Grab(blue, held));
        Assert.False(GameHost.Grab(blue, loot));
        ConfigSettings.BlockRivalTouch.Value = false;
        Assert.True(GameHost.Grab(blue, loot));
        loot.impactDetector.Break(500f);
        Assert.Equal(3500f, level.Valuables[0].dollarValueCurrent);
    }

    // Job 14: each team gets its copy of the stock; the tube charges Rojo for its copy and refuses Azul's, short of funds.
    [Fact]
    public void ShopChargesTheBuyingTeam()
    {
        var (red, _) = OpenShop(null, GameHost.DefineItem("Item Drone", itemType.drone, itemVolume.small, 3));
        var copies = Object.FindObjectsOfType<ItemAttributes>();
        Assert.Equal(new[] { 0, 1 }, copies.Select(copy => TeamOwnership.TeamOf(copy.GetComponent<PhysGrabObject>())).OrderBy(team => team));
        TeamState.Earned[0] = 5000;
        TeamState.Earned[1] = 1000;
        foreach (var copy in copies)
        {
            GameHost.Place(copy, Vector3.zero);
        }
        GameHost.Frames(1);
        GameHost.PressButton(ShopManager.ShopCheckPoint(), red);
        GameHost.Frames(20);

        Assert.Equal(new[] { 3000, 0 }, TeamState.Spent);
        Assert.Equal(new[] { 1, 0 }, TeamState.PurchasedByName["Item Drone"]);
        Assert.Contains("Shop purchase refused: Azul funds 1000 < 3000 for Item Drone", Log.ToString());
        Assert.Single(Object.FindObjectsOfType<ItemAttributes>());
    }

    // Job 14 rules: with DuplicateForTeams off, stock left on the shelf after a purchase stays free to both teams.
    [Fact]
    public void StockLeftAfterAPurchaseStaysFree()
    {
        var drone = GameHost.DefineItem("Item Drone", itemType.drone, itemVolume.small, 3);
        var (red, blue) = OpenShop("[Shop]\nDuplicateForTeams = false\n", drone, drone);
        TeamState.Earned[0] = 5000;
        var bought = Object.FindObjectsOfType<ItemAttributes>()[0];
        GameHost.Grab(red, bought.physGrabObject);
        GameHost.Release(red);
        GameHost.Place(bought, Vector3.zero);
        GameHost.Frames(1);
        GameHost.PressButton(ShopManager.ShopCheckPoint(), red);
        GameHost.Frames(20);

        Assert.Equal(new[] { 1, 0 }, TeamState.PurchasedByName["Item Drone"]);
        var left = Object.FindObjectOfType<ItemAttributes>().physGrabObject;
        Assert.Equal(-1, TeamOwnership.TeamOf(left));
        Assert.True(GameHost.Grab(blue, left));
    }

    // Job 14 rules: the cost screen splits the bill per team, each team's first walkie is free in the bulk buy, a reroll is the presser's.
    [Fact]
    public void CostScreenSplitsTheBillAndWalkiesAreFree()
    {
        var walkie = GameHost.DefineItem("Item Walkie", itemType.tracker, itemVolume.small, 1);
        var (red, blue) = OpenShop("[Shop]\nFreeWalkies = 1\n", walkie, walkie, GameHost.DefineItem("Item Drone", itemType.drone, itemVolume.medium, 3));
        TeamState.Earned[0] = TeamState.Earned[1] = 9000;
        foreach (var copy in Object.FindObjectsOfType<ItemAttributes>())
        {
            bool azulDrone = copy.itemName == "Item Drone" && TeamOwnership.TeamOf(copy.GetComponent<PhysGrabObject>()) == 1;
            GameHost.Place(copy, azulDrone ? new Vector3(0f, 0f, 5f) : Vector3.zero);
        }
        GameHost.Frames(1);
        Assert.Equal("<color=red>Rojo -$4K</color> | <color=#4d9bff>Azul -$1K</color>", Object.FindObjectOfType<ShopCostUI>().textMeshPro.text);

        var check = ShopManager.ShopCheckPoint();
        check.extractingSeconds = 0f;
        GameHost.PressButton(check, red);
        GameHost.Frames(5);
        Assert.Equal(new[] { 4000, 1000 }, TeamState.Spent);
        Assert.Equal(new[] { 2, 2 }, TeamState.PurchasedByName["Item Walkie"]);
        Assert.Contains("Shop purchase: Item Walkie for Azul, free walkie", Log.ToString());
        GameHost.AddUpgradeStand(new Vector3(-8f, 0f, 0f)).Press(blue);
        GameHost.Frames(10);
        Assert.Equal(new[] { 4000, 2000 }, TeamState.Spent);
    }

    // Job 14 rules: each team owns up to the cap, laid out on its side of the truck, a shortfall spawned; used items leave.
    [Fact]
    public void BoughtItemsWaitOnTheBuyersSideOfTheTruck()
    {
        LoadPlugin();
        OpenRoom(1, 2);
        GameHost.DefineItem("Item Drone", itemType.drone, itemVolume.small, 3, 2);
        foreach (int team in new[] { 0, 1, 1 })
        {
            StatsManager.instance.ItemPurchase("Item Drone");
            TeamState.AddPurchased("Item Drone", team, 1);
        }
        GameHost.LoadLevel();
        var floor = GameObject.CreatePrimitive(PrimitiveType.Cube);
        floor.transform.position = Vector3.down * 0.5f;
        floor.transform.localScale = new Vector3(20f, 1f, 20f);
        GameHost.AddTruck(Vector3.zero);
        Assert.Equal(3, ItemManager.instance.purchasedItems.Count);
        GameHost.Frames(30);

        var drones = Object.FindObjectsOfType<ItemAttributes>().Select(item => item.GetComponent<PhysGrabObject>()).ToList();
        Assert.Equal(3, drones.Count);
        Assert.Contains("Shop layout: spawned +1 Item Drone for Azul", Log.ToString());
        Assert.All(drones, drone => Assert.Equal(TeamOwnership.TeamOf(drone) == 0 ? 1.5f : -1.5f, drone.transform.position.x, 3));
        Assert.Equal(new[] { 0, 1, 1 }, drones.Select(TeamOwnership.TeamOf).OrderBy(team => team));
        foreach (var drone in drones.Where(drone => TeamOwnership.TeamOf(drone) == 1))
        {
            StatsManager.instance.ItemRemove(drone.GetComponent<ItemAttributes>().instanceName);
        }
        Assert.Equal(new[] { 1, 1 }, TeamState.PurchasedByName["Item Drone"]);
    }

    // Job 15: a living Rojo in the truck holds the totem and presses interact; the host revives the dead Rojo for Rojo's funds.
    [Fact]
    public void ReviveTerminalBuysBackADeadTeammate()
    {
        LoadPlugin("[Revive]\nReviveCostFlat = 2000\nReviveCostPercent = 0\n");
        OpenRoom(1, 2, 3);
        var level = EnterLevel(2, 4000f);
        var fallen = level.Players[3];
        TeamState.Earned[0] = 5000;
        GameHost.Kill(fallen);
        UseTotem(level.Players[1]);

        Assert.False(fallen.isDisabled);
        Assert.Equal(new[] { 2000, 0 }, TeamState.Spent);
        Assert.Equal(1, level.Checks.Sum(check => check.soundSuccess.PlayCount));
    }

    // Job 15 rules: each revive makes the next dearer (escalation); one the team can't pay is refused with the error sound.
    [Fact]
    public void ReviveCostEscalatesUntilFundsFallShort()
    {
        LoadPlugin("[Revive]\nReviveCostFlat = 2000\nReviveCostPercent = 0\nReviveEscalationPercent = 50\n");
        OpenRoom(1, 2, 3);
        var level = EnterLevel(2, 4000f);
        var fallen = level.Players[3];
        TeamState.Earned[0] = 4500;
        GameHost.Kill(fallen);
        UseTotem(level.Players[1]);
        GameHost.Kill(fallen);
        UseTotem(level.Players[1]);

        Assert.True(fallen.isDisabled);
        Assert.Equal(2000, TeamState.Spent[0]);
        Assert.Contains("Revive refused: Rojo funds 2500 < 3000", Log.ToString());
        Assert.Equal(1, level.Checks.Sum(check => check.soundCancel.PlayCount));
    }

    // The player steps up to the revive totem, holds it and presses interact.
    private static void UseTotem(PlayerAvatar player)
    {
        Vector3 totem = Object.FindObjectOfType<TeamReviveTerminal>().transform.position;
        GameHost.Place(player, totem - new Vector3(1f, 0f, 1f));
        GameHost.AimAt(player, totem);
        GameHost.Hold(InputKey.Grab, true);
        GameHost.Frames(2);
        GameHost.Press(InputKey.Interact);
        GameHost.Frames(2);
        GameHost.Hold(InputKey.Grab, false);
        GameHost.Frames(1);
    }

    // The shop with these items stocked on its shelves, Rojo (actor 1, host) and Azul (actor 2) in it.
    private static (PlayerAvatar, PlayerAvatar) OpenShop(string config, params Item[] stock)
    {
        LoadPlugin(config);
        OpenRoom(1, 2);
        GameHost.LoadShop(Vector3.zero);
        var red = GameHost.AddPlayer(1, new Vector3(0f, 0f, -6f));
        var blue = GameHost.AddPlayer(2, new Vector3(1f, 0f, -6f));
        StatsManager.instance.runStats["currency"] = 100;
        for (int i = 0; i < stock.Length; i++)
        {
            GameHost.AddItemVolume(new Vector3(8f, 0f, 4f * i), stock[i].itemVolume, false);
        }
        GameHost.Frames(1);
        GameHost.StockShop(stock);
        GameHost.Frames(1);
        return (red, blue);
    }

    // An owned item of this kind that the player carried to the station and let go.
    private static ItemAttributes Carried(PlayerAvatar player, Item def)
    {
        var item = GameHost.AddItem(def, StationAt, false);
        GameHost.AimAt(player, StationAt);
        GameHost.Grab(player, item.GetComponent<PhysGrabObject>());
        GameHost.Release(player);
        return item;
    }
}
