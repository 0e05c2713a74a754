using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using TMPro;
using UnityEngine;

namespace TeamWars;

/// <summary>
/// The one place that reads and drives the game's own state (round, extraction points, grabs,
/// players, items, charger, save). Everything else in the plug-in goes through these accessors, so
/// a change in the game's fields is mended here only.
/// </summary>
internal static class GameInternals
{
    // ---------------------------------------------------------------- round

    public static int RoundCurrentHaul()
    {
        RoundDirector director = RoundDirector.instance;
        return director != null ? director.currentHaul : 0;
    }

    public static int RoundHaulGoal()
    {
        RoundDirector director = RoundDirector.instance;
        return director != null ? director.haulGoal : 0;
    }

    /// <summary>The goal of the running check, the figure the vanilla haul HUD shows.</summary>
    public static int ExtractionHaulGoal()
    {
        RoundDirector director = RoundDirector.instance;
        return director != null ? director.extractionHaulGoal : 0;
    }

    /// <summary>What a successful check took above its goal, still waiting to be paid out.</summary>
    public static int ExtractionSurplus()
    {
        RoundDirector director = RoundDirector.instance;
        return director != null ? director.extractionPointSurplus : 0;
    }

    /// <summary>Zeroes the pending surplus once it was paid as team bags, so vanilla pays nothing twice.</summary>
    public static void ClearExtractionSurplus()
    {
        SetExtractionSurplus(0);
    }

    /// <summary>Puts back the pending surplus of the check that is extracting (a held check wrote its own over it).</summary>
    public static void SetExtractionSurplus(int value)
    {
        RoundDirector director = RoundDirector.instance;
        if (director != null)
        {
            director.extractionPointSurplus = value;
        }
    }

    /// <summary>The game's own count of checks in the level (0 before it has listed them).</summary>
    public static int ExtractionPointTotal()
    {
        RoundDirector director = RoundDirector.instance;
        return director != null ? director.extractionPoints : 0;
    }

    public static int CompletedCheckCount()
    {
        RoundDirector director = RoundDirector.instance;
        return director != null ? director.extractionPointsCompleted : 0;
    }

    /// <summary>True once every check of the level has been completed.</summary>
    public static bool CheckComplete()
    {
        RoundDirector director = RoundDirector.instance;
        return director != null && director.allExtractionPointsCompleted;
    }

    /// <summary>
    /// Drops vanilla's one-check-at-a-time flag, so an activation the claims accepted is not
    /// refused by the game because another check is already running.
    /// </summary>
    public static void ClearSingleActiveFlag()
    {
        RoundDirector director = RoundDirector.instance;
        if (director != null)
        {
            director.extractionPointActive = false;
        }
    }

    /// <summary>The live box haul list (callers park and restore boxes in it).</summary>
    public static List<ItemValuableBox> BoxHaulList()
    {
        RoundDirector director = RoundDirector.instance;
        return director != null ? director.dollarHaulListBoxes : null;
    }

    /// <summary>Modules of the loaded level; the round clock grows with them.</summary>
    public static int ModuleCount()
    {
        RunManager run = RunManager.instance;
        return run != null ? Mathf.Max(0, run.levelModuleCount) : 0;
    }

    // ---------------------------------------------------------------- extraction points

    /// <summary>The check's state by name, so callers can compare states the enum may not carry.</summary>
    public static string ExtractionStateName(ExtractionPoint point)
    {
        return point != null ? point.currentState.ToString() : null;
    }

    /// <summary>The check's state as the game's enum value (boxed), false when there is no check.</summary>
    public static bool TryExtractionState(ExtractionPoint point, out object state)
    {
        if (point == null)
        {
            state = null;
            return false;
        }
        state = point.currentState;
        return true;
    }

    /// <summary>
    /// Drives the check to the named state through the game's StateSet, so the plug-in's own
    /// StateSet patches (the gate among them) judge the edge as they would a vanilla one.
    /// </summary>
    public static void DriveExtraction(ExtractionPoint point, string stateName)
    {
        if (point == null)
        {
            return;
        }
        if (!Enum.TryParse(stateName, out ExtractionPoint.State state))
        {
            Plugin.Log($"Extraction drive: {point.name} has no state named {stateName}");
            return;
        }
        point.StateSet(state);
    }

    /// <summary>Opened and waiting for its haul: the only state a fresh claim may take over.</summary>
    public static bool IsActiveExtractionState(ExtractionPoint point)
    {
        return point != null && point.currentState == ExtractionPoint.State.Active;
    }

    /// <summary>
    /// The check is open and running: from Active through the countdown and the extraction to the
    /// tax return. Idle, Complete and the shop's own state are not live.
    /// </summary>
    public static bool IsLiveExtractionState(ExtractionPoint point)
    {
        if (point == null)
        {
            return false;
        }
        switch (point.currentState)
        {
            case ExtractionPoint.State.Active:
            case ExtractionPoint.State.Surplus:
            case ExtractionPoint.State.Warning:
            case ExtractionPoint.State.Success:
            case ExtractionPoint.State.Cancel:
            case ExtractionPoint.State.Extracting:
            case ExtractionPoint.State.TaxReturn:
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// The check is in its extraction sequence (surplus count-up, countdown, tube, extraction, tax
    /// return); the game keeps no separate animation flag, so the states stand for it.
    /// </summary>
    public static bool IsExtractionAnim(ExtractionPoint point)
    {
        if (point == null)
        {
            return false;
        }
        switch (point.currentState)
        {
            case ExtractionPoint.State.Surplus:
            case ExtractionPoint.State.Warning:
            case ExtractionPoint.State.Success:
            case ExtractionPoint.State.Extracting:
            case ExtractionPoint.State.TaxReturn:
                return true;
            default:
                return false;
        }
    }

    /// <summary>The tube is still down although the check is back in Active (a lost reset).</summary>
    public static bool IsBellStuckShut(ExtractionPoint point)
    {
        return point != null && point.currentState == ExtractionPoint.State.Active && point.tubeSlammed;
    }

    public static void ResetTubeSlam(ExtractionPoint point)
    {
        if (point != null)
        {
            point.tubeSlammed = false;
        }
    }

    /// <summary>No tax-return bag for this extraction: its surplus is paid as currency on Complete.</summary>
    public static void ClearTaxReturn(ExtractionPoint point)
    {
        if (point != null)
        {
            point.taxReturn = false;
        }
    }

    public static bool IsShopCheck(ExtractionPoint point)
    {
        return point != null && point.isShop;
    }

    public static int CheckHaul(ExtractionPoint point)
    {
        return point != null ? point.haulCurrent : 0;
    }

    public static void SetCheckHaul(ExtractionPoint point, int haul)
    {
        if (point != null)
        {
            point.haulCurrent = haul;
        }
    }

    public static int CheckGoal(ExtractionPoint point)
    {
        return point != null ? point.haulGoal : 0;
    }

    /// <summary>Sets the goal through the game's HaulGoalSet, which also updates the check's screen.</summary>
    public static void SetCheckGoal(ExtractionPoint point, int goal)
    {
        if (point != null)
        {
            point.HaulGoalSet(goal);
        }
    }

    /// <summary>Only this client's copy of the goal; nothing is sent or redrawn.</summary>
    public static void SetCheckGoalLocal(ExtractionPoint point, int goal)
    {
        if (point != null)
        {
            point.haulGoal = goal;
        }
    }

    /// <summary>
    /// The value in the check's own tray: haul-list valuables and boxes that sit in this check,
    /// plus what is parked while another check extracts (it still lies here and counts here).
    /// </summary>
    public static int CheckTrayValue(ExtractionPoint point)
    {
        if (point == null)
        {
            return 0;
        }
        int total = 0;
        RoundDirector director = RoundDirector.instance;
        if (director != null && director.dollarHaulList != null)
        {
            foreach (GameObject body in director.dollarHaulList)
            {
                if (body == null)
                {
                    continue;
                }
                ValuableObject valuable = body.GetComponent<ValuableObject>();
                if (valuable != null && IsInCheck(point, valuable))
                {
                    // Clamped like the parked values, so a broken valuable never lowers the tray.
                    total += Mathf.Max(0, (int)ValuableCurrentValue(valuable));
                }
            }
        }
        List<ItemValuableBox> boxes = BoxHaulList();
        if (boxes != null)
        {
            foreach (ItemValuableBox box in boxes)
            {
                if (box != null && IsBoxInCheck(point, box))
                {
                    total += BoxCurrentValue(box);
                }
            }
        }
        HaulIsolation.AddParkedValue(point, ref total);
        HaulIsolation.AddParkedBoxValue(point, ref total);
        return total;
    }

    /// <summary>Team of the player who pressed the check's button last (-1 when unknown).</summary>
    public static int CheckPresserTeam(ExtractionPoint point)
    {
        if (point == null)
        {
            return TeamApi.TeamNone;
        }
        return AvatarTeam(point.buttonPresser);
    }

    /// <summary>The check's button model, cloned for the confirm buttons.</summary>
    public static MeshRenderer CheckButtonMesh(ExtractionPoint point)
    {
        return point != null ? point.button as MeshRenderer : null;
    }

    /// <summary>Turns the check's spotlights on in its own colour, as the vanilla surplus payout does.</summary>
    public static void SurplusLights(ExtractionPoint point)
    {
        if (point == null)
        {
            return;
        }
        if (point.spotlight1 != null)
        {
            point.spotlight1.color = point.spotLightColor;
        }
        if (point.spotlight2 != null)
        {
            point.spotlight2.color = point.spotLightColor;
        }
    }

    /// <summary>
    /// The vanilla tax-return bag prefab for a surplus of this size. The method has no check to
    /// ask, so the running check answers first, then any check that carries the prefabs.
    /// </summary>
    public static GameObject SurplusPrefab(int value)
    {
        RoundDirector director = RoundDirector.instance;
        ExtractionPoint current = director != null ? director.extractionPointCurrent : null;
        GameObject prefab = current != null ? current.SurplusPrefabFor(value) : null;
        if (prefab != null)
        {
            return prefab;
        }
        foreach (ExtractionPoint point in UnityEngine.Object.FindObjectsOfType<ExtractionPoint>())
        {
            prefab = point != null ? point.SurplusPrefabFor(value) : null;
            if (prefab != null)
            {
                return prefab;
            }
        }
        return null;
    }

    // ---------------------------------------------------------------- valuables and boxes

    public static float ValuableCurrentValue(ValuableObject valuable)
    {
        return valuable != null ? valuable.dollarValueCurrent : 0f;
    }

    /// <summary>
    /// Gives a freshly spawned bag its value: the override covers a bag whose Start is still to
    /// run, the direct set one that already started.
    /// </summary>
    public static void SetValuableOverride(ValuableObject valuable, int value)
    {
        if (valuable == null)
        {
            return;
        }
        valuable.dollarValueOverride = value;
        valuable.DollarValueSetLogic(value);
    }

    public static int BoxCurrentValue(ItemValuableBox box)
    {
        return box != null ? box.dollarValueCurrent : 0;
    }

    /// <summary>The valuable lies within this check's extraction area.</summary>
    public static bool IsInCheck(ExtractionPoint point, ValuableObject valuable)
    {
        return point != null && valuable != null && point.InArea(valuable.transform.position);
    }

    public static bool IsBoxInCheck(ExtractionPoint point, ItemValuableBox box)
    {
        return point != null && box != null && point.InArea(box.transform.position);
    }

    /// <summary>The valuable lies in any extraction point, as its own room check reports.</summary>
    public static bool IsInExtraction(ValuableObject valuable)
    {
        return valuable != null && IsInExtractionPoint(valuable.roomVolumeCheck);
    }

    public static bool IsBoxInExtraction(ItemValuableBox box)
    {
        return box != null && IsInExtractionPoint(box.roomVolumeCheck);
    }

    public static bool IsInExtractionPoint(RoomVolumeCheck check)
    {
        return check != null && check.inExtractionPoint;
    }

    public static bool IsInTruck(RoomVolumeCheck check)
    {
        return check != null && check.inTruck;
    }

    /// <summary>The cart the valuable currently rides in, or null.</summary>
    public static PhysGrabCart CurrentCart(ValuableObject valuable)
    {
        if (valuable == null)
        {
            return null;
        }
        PhysGrabObject body = valuable.physGrabObject != null ? valuable.physGrabObject : valuable.GetComponent<PhysGrabObject>();
        PhysGrabObjectImpactDetector detector = body != null ? body.impactDetector : null;
        return detector != null ? detector.currentCart : null;
    }

    /// <summary>
    /// Whether the haul latch of AddToDollarHaulList can be reached. Looked up by name (not read
    /// directly) because a veto is only safe when the latch can be cleared again afterwards.
    /// </summary>
    public static bool CheckLatchAvailable()
    {
        return Latch() != null;
    }

    /// <summary>Clears the haul latch, so the game offers the valuable to the haul list again later.</summary>
    public static void ClearCheckLatch(ValuableObject valuable)
    {
        AccessTools.FieldRef<ValuableObject, bool> latch = Latch();
        if (valuable == null || latch == null)
        {
            return;
        }
        latch(valuable) = false;
    }

    private static AccessTools.FieldRef<ValuableObject, bool> latchField;
    private static bool latchLookedUp;

    private static AccessTools.FieldRef<ValuableObject, bool> Latch()
    {
        // Looked up once; a missing or differently typed field leaves the latch unavailable for
        // the session rather than retrying every item.
        if (latchLookedUp)
        {
            return latchField;
        }
        latchLookedUp = true;
        FieldInfo field = AccessTools.Field(typeof(ValuableObject), "addedToDollarHaulList");
        if (field != null && field.FieldType == typeof(bool))
        {
            latchField = AccessTools.FieldRefAccess<ValuableObject, bool>(field);
        }
        else
        {
            Plugin.Log("Check intake: the haul latch of ValuableObject was not found, vetoes are off");
        }
        return latchField;
    }

    // ---------------------------------------------------------------- grabs

    /// <summary>The players holding the object right now (empty when nobody or no object).</summary>
    public static List<PlayerAvatar> CurrentHolders(PhysGrabObject grabObject)
    {
        List<PlayerAvatar> holders = new List<PlayerAvatar>();
        if (grabObject == null || grabObject.playerGrabbing == null)
        {
            return holders;
        }
        foreach (PhysGrabber grabber in grabObject.playerGrabbing)
        {
            if (grabber != null && grabber.playerAvatar != null && !holders.Contains(grabber.playerAvatar))
            {
                holders.Add(grabber.playerAvatar);
            }
        }
        return holders;
    }

    /// <summary>The player who held the object last; the game keeps it after the release.</summary>
    public static PlayerAvatar Deliverer(PhysGrabObject grabObject)
    {
        return grabObject != null ? grabObject.lastPlayerGrabbing : null;
    }

    /// <summary>Team of the last holder, -1 when nobody held it or the holder has no team.</summary>
    public static int DelivererTeam(PhysGrabObject grabObject)
    {
        return AvatarTeam(Deliverer(grabObject));
    }

    public static void SetSpawnTorque(PhysGrabObject grabObject, Vector3 torque)
    {
        if (grabObject != null)
        {
            grabObject.spawnTorque = torque;
        }
    }

    public static PhysGrabObject LookingAt(PhysGrabber grabber)
    {
        return grabber != null ? grabber.currentlyLookingAtPhysGrabObject : null;
    }

    public static StaticGrabObject LookingAtStatic(PhysGrabber grabber)
    {
        return grabber != null ? grabber.currentlyLookingAtStaticGrabObject : null;
    }

    /// <summary>Forgets what the grabber aims at, so the game cannot start a refused grab.</summary>
    public static void ClearLookingAt(PhysGrabber grabber)
    {
        if (grabber == null)
        {
            return;
        }
        grabber.currentlyLookingAtPhysGrabObject = null;
        grabber.currentlyLookingAtStaticGrabObject = null;
    }

    public static bool IsLocalGrabber(PhysGrabber grabber)
    {
        return grabber != null && grabber.isLocal;
    }

    public static PhotonView StaticGrabView(StaticGrabObject grab)
    {
        if (grab == null)
        {
            return null;
        }
        return grab.photonView != null ? grab.photonView : grab.GetComponent<PhotonView>();
    }

    // ---------------------------------------------------------------- players

    public static bool IsPlayerDisabled(PlayerAvatar avatar)
    {
        return avatar != null && avatar.isDisabled;
    }

    public static bool IsLocalAvatar(PlayerAvatar avatar)
    {
        return avatar != null && avatar.isLocal;
    }

    /// <summary>The head a dead player left behind; revives need it.</summary>
    public static PlayerDeathHead DeathHead(PlayerAvatar avatar)
    {
        return avatar != null ? avatar.playerDeathHead : null;
    }

    public static string PlayerName(PlayerAvatar avatar)
    {
        return avatar != null ? avatar.playerName : null;
    }

    public static Camera MainCamera()
    {
        return Camera.main;
    }

    /// <summary>The object is the truck screen (its grab collider or a part of the screen).</summary>
    public static bool IsTruckScreen(GameObject target)
    {
        TruckScreenText screen = TruckScreenText.instance;
        if (target == null || screen == null)
        {
            return false;
        }
        if (target == screen.staticGrabCollider)
        {
            return true;
        }
        if (screen.staticGrabObject != null && target == screen.staticGrabObject.gameObject)
        {
            return true;
        }
        TruckScreenText owner = target.GetComponentInParent<TruckScreenText>();
        return owner != null && owner == screen;
    }

    private static int AvatarTeam(PlayerAvatar avatar)
    {
        if (avatar == null || avatar.photonView == null)
        {
            return TeamApi.TeamNone;
        }
        return TeamState.GetTeam(avatar.photonView.OwnerActorNr);
    }

    // ---------------------------------------------------------------- items and shop

    /// <summary>The item's name as purchases are recorded; null for no item.</summary>
    public static string ItemName(ItemAttributes item)
    {
        if (item == null)
        {
            return null;
        }
        // The attributes copy the definition's name on Start; before that the definition answers.
        if (!string.IsNullOrEmpty(item.itemName))
        {
            return item.itemName;
        }
        return item.item != null ? item.item.itemName : null;
    }

    /// <summary>The item's instance name in the save (empty for shop stock).</summary>
    public static string InstanceName(ItemAttributes item)
    {
        return item != null ? item.instanceName : null;
    }

    public static GameObject ItemPrefab(Item def)
    {
        return def != null ? def.prefab : null;
    }

    /// <summary>Path the room-object spawn takes for this item.</summary>
    public static string ItemResourcePath(Item def)
    {
        return def != null ? def.resourcePath : null;
    }

    /// <summary>The item sits in a player's inventory slot.</summary>
    public static bool IsEquippedItem(ItemAttributes item)
    {
        ItemEquippable equippable = Equippable(item);
        return equippable != null && equippable.isEquipped;
    }

    /// <summary>Team of the player who has the item equipped, -1 when nobody has.</summary>
    public static int EquippedOwnerTeam(ItemAttributes item)
    {
        ItemEquippable equippable = Equippable(item);
        if (equippable == null || !equippable.isEquipped)
        {
            return TeamApi.TeamNone;
        }
        return AvatarTeam(equippable.ownerPlayer);
    }

    private static ItemEquippable Equippable(ItemAttributes item)
    {
        return item != null ? item.GetComponentInParent<ItemEquippable>() : null;
    }

    public static TextMeshProUGUI ShopCostText(ShopCostUI ui)
    {
        return ui != null ? ui.textMeshPro : null;
    }

    /// <summary>
    /// True only in the first frame of the stand's succeeded press: the game calls the state
    /// method every frame, and a reroll is one press.
    /// </summary>
    public static bool RerollPressStarted(UpgradeStand stand)
    {
        return stand != null && stand.stateStart;
    }

    /// <summary>The game's save dictionaries by name (what SaveGame writes and LoadGame fills).</summary>
    public static Dictionary<string, Dictionary<string, int>> SaveDictionaries(StatsManager stats)
    {
        return stats != null ? stats.dictionaryOfDictionaries : null;
    }

    // ---------------------------------------------------------------- charging station

    public static int StationEnergyPerCrystal(ChargingStation station)
    {
        return station != null ? station.energyPerCrystal : 0;
    }

    /// <summary>The station's pool (100 is a full station).</summary>
    public static int StationTotal(ChargingStation station)
    {
        return station != null ? station.chargeTotal : 0;
    }

    /// <summary>The pool as a fraction (pool / 100); vanilla charging drains this one.</summary>
    public static float StationFloat(ChargingStation station)
    {
        return station != null ? station.chargeFloat : 0f;
    }

    public static void SetStationTotal(ChargingStation station, int total, float fraction)
    {
        if (station == null)
        {
            return;
        }
        station.chargeTotal = total;
        station.chargeFloat = fraction;
    }

    /// <summary>The live list of batteries the next charge tick will charge.</summary>
    public static List<ItemBattery> StationItems(ChargingStation station)
    {
        return station != null ? station.itemsCharging : null;
    }

    public static bool BatteryNeedsCharge(ItemBattery battery)
    {
        return battery != null && battery.batteryLife < 100f;
    }

    /// <summary>
    /// The team a battery charges for: the team that owns its item, else the team of whoever held
    /// it last; -1 when neither is known.
    /// </summary>
    public static int BatteryTeam(ItemBattery battery)
    {
        if (battery == null)
        {
            return TeamApi.TeamNone;
        }
        PhysGrabObject body = battery.GetComponentInParent<PhysGrabObject>();
        int owner = TeamOwnership.TeamOf(body);
        if (owner == TeamApi.TeamRed || owner == TeamApi.TeamBlue)
        {
            return owner;
        }
        return DelivererTeam(body);
    }
}
