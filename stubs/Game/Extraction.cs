// Stand-in for the game's extraction points and room volumes (ExtractionPoint, RoomVolume,
// RoomVolumeCheck). Not the game: a plain state machine with the members, field names and IL
// shapes the plug-in reaches (its transpilers read StateSuccess and CancelExtraction), driven by
// the host's frame loop.

using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using TMPro;
using UnityEngine;

/// <summary>
/// An extraction point ("check"): Idle -> (button, RoundDirector activation) Active -> haul reaches the
/// goal -> Surplus (shown on the screen) or Warning -> Success (haul against the goal) -> Extracting
/// (haul destroyed and paid) -> TaxReturn (surplus bag) or Complete; a short haul goes to Cancel, then
/// Active again. The shop's check (isShop) buys its shopping list: the tube item by item, the rest
/// after extractingSeconds, a refused item ends in Cancel; then Complete and Idle.
/// </summary>
public class ExtractionPoint : MonoBehaviour
{
    public enum State
    {
        Idle,
        Active,
        Success,
        Warning,
        Cancel,
        Extracting,
        Complete,
        Surplus,
        TaxReturn,
    }

    public State currentState = State.Idle;
    /// <summary>Time.time when the current state was entered.</summary>
    public float stateStartTime;

    public int haulGoal;
    /// <summary>Value of the haul inside this check (HaulInternalStatsUpdate).</summary>
    public int haulCurrent;
    public int haulSurplus;
    public int haulSurplusAnimated;
    public bool haulSurplusAnimatedDone;
    public bool isShop;
    /// <summary>Locked while another check runs; a press is refused.</summary>
    public bool isLocked;
    /// <summary>This extraction ends with a tax-return bag for its surplus.</summary>
    public bool taxReturn;
    /// <summary>The tube came down (Extracting); reset on the next activation.</summary>
    public bool tubeSlammed;
    /// <summary>The player who pressed the button last.</summary>
    public PlayerAvatar buttonPresser;

    /// <summary>Half size of the extraction area around the point (a box, world axes).</summary>
    public Vector3 areaExtents = new Vector3(2f, 2f, 2f);

    public float surplusShowSeconds = 1f;
    public float warningSeconds = 2f;
    public float extractingSeconds = 2f;
    public float cancelSeconds = 1f;
    public float destroyStepSeconds = 0.3f;

    public Renderer button;
    public StaticGrabObject buttonGrab;
    public Light spotlight1;
    public Light spotlight2;
    public Color spotLightColor = new Color(1f, 0.8f, 0.3f);
    public DirtFinderMapFloor[] mapActive = new DirtFinderMapFloor[0];
    public DirtFinderMapFloor[] mapUsed = new DirtFinderMapFloor[0];
    public Sound soundSuccess = new Sound();
    public Sound soundCancel = new Sound();
    public Transform surplusSpawnTransform;
    public TextMeshPro haulGoalScreen;
    /// <summary>Prefabs of the tax-return bag by size (SpawnTaxReturn picks by the surplus).</summary>
    public GameObject surplusValuableSmall;
    public GameObject surplusValuableMedium;
    public GameObject surplusValuableBig;

    public PhotonView photonView;

    private float lastDestroyStep;
    private bool buttonHeldLastFrame;
    /// <summary>Warning was asked for since the haul was last short: it is asked once per arrival.</summary>
    private bool warningAsked;

    private void Awake()
    {
        photonView = GetComponent<PhotonView>();
    }

    /// <summary>Whether a world position lies in this check's extraction area.</summary>
    public bool InArea(Vector3 position)
    {
        Vector3 d = position - transform.position;
        return Mathf.Abs(d.x) <= areaExtents.x && Mathf.Abs(d.y) <= areaExtents.y && Mathf.Abs(d.z) <= areaExtents.z;
    }

    private void Update()
    {
        // A grab on the button is a press, on its first frame.
        bool held = buttonGrab != null && buttonGrab.playerGrabbing.Count > 0;
        if (held && !buttonHeldLastFrame)
        {
            PhysGrabber grabber = buttonGrab.playerGrabbing[0];
            buttonPresser = grabber != null ? grabber.playerAvatar : null;
            ButtonPress();
        }
        buttonHeldLastFrame = held;

        if (currentState != State.Idle && currentState != State.Complete)
        {
            HaulInternalStatsUpdate();
        }
        if (!SemiFunc.IsMasterClientOrSingleplayer())
        {
            return;
        }
        if (isShop)
        {
            ShopUpdate();
            return;
        }
        if (haulCurrent < haulGoal)
        {
            warningAsked = false;
        }
        switch (currentState)
        {
            case State.Active:
                StateActive();
                break;
            case State.Surplus:
                StateSurplus();
                break;
            case State.Warning:
                StateWarning();
                break;
            case State.Success:
                StateSuccess();
                break;
            case State.Extracting:
                StateExtracting();
                break;
            case State.TaxReturn:
                StateSet(State.Complete);
                break;
            case State.Cancel:
                if (Time.time - stateStartTime >= cancelSeconds)
                {
                    StateSet(State.Active);
                }
                break;
        }
    }

    /// <summary>The button: asks the round to activate this check (the shop's check starts buying).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ButtonPress()
    {
        if (isLocked || currentState != State.Idle)
        {
            return;
        }
        if (isShop)
        {
            StateSet(State.Active);
            return;
        }
        if (RoundDirector.instance != null && photonView != null)
        {
            // In the game the request travels to the master client; here it is run in place.
            RoundDirector.instance.RequestExtractionPointActivationRPC(photonView.ViewID);
        }
    }

    /// <summary>Asks for a state change (sent to every client in the game).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StateSet(State newState)
    {
        StateSetRPC(newState);
    }

    /// <summary>Applies a state change and runs the state's entry work.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StateSetRPC(State state)
    {
        currentState = state;
        stateStartTime = Time.time;
        switch (state)
        {
            case State.Active:
                tubeSlammed = false;
                isLocked = false;
                SetLights(true);
                ShowMap(mapActive, true);
                ScreenText("$" + SemiFunc.DollarGetString(haulGoal));
                break;
            case State.Surplus:
                haulSurplus = Mathf.Max(0, haulCurrent - haulGoal);
                haulSurplusAnimated = 0;
                haulSurplusAnimatedDone = false;
                break;
            case State.Extracting:
                tubeSlammed = true;
                lastDestroyStep = Time.time;
                break;
            case State.TaxReturn:
                SpawnTaxReturn();
                break;
            case State.Cancel:
                soundCancel.Play(transform.position);
                break;
            case State.Complete:
                Completed();
                break;
        }
    }

    /// <summary>Sets this check's goal and shows it on the screen; for the current check it is also the
    /// round's goal, which StateSuccess judges the haul against.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HaulGoalSet(int value)
    {
        haulGoal = value;
        if (RoundDirector.instance != null && RoundDirector.instance.extractionPointCurrent == this)
        {
            RoundDirector.instance.extractionHaulGoal = value;
            RoundDirector.instance.haulGoal = value;
        }
        ScreenText("$" + SemiFunc.DollarGetString(value));
    }

    /// <summary>The haul of this extraction: the value of everything in the round's haul lists.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HaulInternalStatsUpdate()
    {
        RoundDirector director = RoundDirector.instance;
        if (director == null)
        {
            return;
        }
        int total = 0;
        foreach (GameObject body in director.dollarHaulList)
        {
            ValuableObject valuable = body != null ? body.GetComponent<ValuableObject>() : null;
            if (valuable != null)
            {
                total += (int)valuable.dollarValueCurrent;
            }
        }
        foreach (ItemValuableBox box in director.dollarHaulListBoxes)
        {
            if (box != null)
            {
                total += box.dollarValueCurrent;
            }
        }
        haulCurrent = total;
        director.currentHaul = total;
    }

    private void StateActive()
    {
        if (haulGoal <= 0 || haulCurrent < haulGoal || warningAsked)
        {
            return;
        }
        // Surplus asks for Warning itself once it has counted up.
        warningAsked = haulCurrent == haulGoal;
        StateSet(haulCurrent > haulGoal ? State.Surplus : State.Warning);
    }

    /// <summary>Counts the surplus up on the screen, then moves on to Warning.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void StateSurplus()
    {
        if (haulCurrent < haulGoal)
        {
            StateSet(State.Active);
            return;
        }
        haulSurplus = Mathf.Max(0, haulCurrent - haulGoal);
        if (!haulSurplusAnimatedDone)
        {
            int step = Mathf.Max(1, haulSurplus / 4);
            haulSurplusAnimated = Mathf.Min(haulSurplus, haulSurplusAnimated + step);
            haulSurplusAnimatedDone = haulSurplusAnimated >= haulSurplus;
            ScreenText("+$" + SemiFunc.DollarGetString(haulSurplusAnimated));
            if (haulSurplusAnimatedDone)
            {
                stateStartTime = Time.time;
            }
            return;
        }
        if (Time.time - stateStartTime >= surplusShowSeconds && !warningAsked)
        {
            warningAsked = true;
            StateSet(State.Warning);
        }
    }

    private void StateWarning()
    {
        if (haulCurrent < haulGoal)
        {
            CancelExtraction();
            return;
        }
        if (Time.time - stateStartTime >= warningSeconds)
        {
            StateSet(State.Success);
        }
    }

    /// <summary>
    /// The tube comes down: the round's haul against the goal decides between extracting and
    /// cancelling; the part above the goal is set aside as the surplus.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void StateSuccess()
    {
        if (RoundDirector.instance == null)
        {
            return;
        }
        if (RoundDirector.instance.currentHaul < RoundDirector.instance.haulGoal)
        {
            CancelExtraction();
            return;
        }
        int surplus = RoundDirector.instance.currentHaul - RoundDirector.instance.haulGoal;
        RoundDirector.instance.extractionPointSurplus = surplus;
        taxReturn = surplus > 0;
        soundSuccess.Play(transform.position);
        StateSet(State.Extracting);
    }

    /// <summary>The haul fell short: the screen shows what was counted and the check pauses in Cancel.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CancelExtraction()
    {
        int counted = RoundDirector.instance != null
            ? RoundDirector.instance.currentHaul + RoundDirector.instance.extractionPointSurplus
            : haulCurrent;
        ScreenText("$" + SemiFunc.DollarGetString(counted) + " / $" + SemiFunc.DollarGetString(haulGoal));
        if (RoundDirector.instance != null)
        {
            RoundDirector.instance.extractionPointSurplus = 0;
        }
        taxReturn = false;
        StateSet(State.Cancel);
    }

    private void StateExtracting()
    {
        if (Time.time - lastDestroyStep >= destroyStepSeconds)
        {
            lastDestroyStep = Time.time;
            DestroyTheFirstPhysObjectsInHaulList();
        }
        if (Time.time - stateStartTime < extractingSeconds)
        {
            return;
        }
        DestroyAllPhysObjectsInHaulList();
        StateSet(taxReturn ? State.TaxReturn : State.Complete);
    }

    /// <summary>Extracts the first valuable of the round's haul list.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyTheFirstPhysObjectsInHaulList()
    {
        RoundDirector director = RoundDirector.instance;
        if (director == null)
        {
            return;
        }
        director.dollarHaulList.RemoveAll(body => body == null);
        if (director.dollarHaulList.Count > 0)
        {
            ExtractObject(director.dollarHaulList[0]);
        }
    }

    /// <summary>Extracts everything in the round's haul lists (valuables and boxes).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyAllPhysObjectsInHaulList()
    {
        RoundDirector director = RoundDirector.instance;
        if (director == null)
        {
            return;
        }
        foreach (GameObject body in new List<GameObject>(director.dollarHaulList))
        {
            if (body != null)
            {
                ExtractObject(body);
            }
        }
        director.dollarHaulList.Clear();
        foreach (ItemValuableBox box in new List<ItemValuableBox>(director.dollarHaulListBoxes))
        {
            if (box != null)
            {
                Pay(box.dollarValueCurrent);
                Destroy(box.gameObject);
            }
        }
        director.dollarHaulListBoxes.Clear();
    }

    private void ExtractObject(GameObject body)
    {
        ValuableObject valuable = body.GetComponent<ValuableObject>();
        if (valuable != null)
        {
            Pay((int)valuable.dollarValueCurrent);
        }
        RoundDirector.instance.dollarHaulList.Remove(body);
        Destroy(body);
    }

    // The extracted value goes into the run: total haul in dollars, currency in thousands.
    private static void Pay(int value)
    {
        StatsManager stats = StatsManager.instance;
        if (stats == null || value <= 0)
        {
            return;
        }
        stats.RunStatAdd("totalHaul", value);
        stats.RunStatAdd("currency", value / 1000);
    }

    /// <summary>Spawns the surplus as one valuable bag at surplusSpawnTransform and clears it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnTaxReturn()
    {
        RoundDirector director = RoundDirector.instance;
        if (director == null || director.extractionPointSurplus <= 0)
        {
            return;
        }
        int surplus = director.extractionPointSurplus;
        GameObject prefab = SurplusPrefabFor(surplus);
        Vector3 at = surplusSpawnTransform != null ? surplusSpawnTransform.position : transform.position;
        GameObject bag = null;
        if (prefab != null)
        {
            bag = SemiFunc.IsMultiplayer()
                ? PhotonNetwork.InstantiateRoomObject("Valuables/" + prefab.name, at, Quaternion.identity, 0, null)
                : Instantiate(prefab, at, Quaternion.identity);
        }
        ValuableObject valuable = bag != null ? bag.GetComponent<ValuableObject>() : null;
        if (valuable != null)
        {
            valuable.DollarValueSetLogic(surplus);
        }
        director.extractionPointSurplus = 0;
    }

    /// <summary>The bag prefab for a surplus: small below 10,000, medium below 50,000, else big.</summary>
    public GameObject SurplusPrefabFor(int value)
    {
        if (value < 10000 && surplusValuableSmall != null)
        {
            return surplusValuableSmall;
        }
        if (value < 50000 && surplusValuableMedium != null)
        {
            return surplusValuableMedium;
        }
        return surplusValuableBig ?? surplusValuableMedium ?? surplusValuableSmall;
    }

    private void Completed()
    {
        RoundDirector director = RoundDirector.instance;
        // A surplus no bag paid out goes into the run's currency.
        if (director != null && director.extractionPointSurplus > 0 && !isShop)
        {
            Pay(director.extractionPointSurplus);
            director.extractionPointSurplus = 0;
        }
        taxReturn = false;
        SetLights(false);
        ShowMap(mapActive, false);
        ShowMap(mapUsed, true);
        ScreenText(string.Empty);
        if (director != null)
        {
            director.ExtractionCompleted(this);
        }
    }

    // ---- shop check: the items in the shopping list are bought (tube one by one, then the rest)

    private void ShopUpdate()
    {
        if (currentState == State.Active)
        {
            ShopManager shop = ShopManager.instance;
            if (shop != null && shop.shoppingList.Count > 0 && shop.totalCost <= SemiFunc.StatGetRunCurrency())
            {
                StateSet(State.Extracting);
            }
            else if (shop != null && shop.shoppingList.Count > 0)
            {
                StateSet(State.Cancel);
            }
        }
        else if (currentState == State.Extracting)
        {
            ShopManager shop = ShopManager.instance;
            if (shop == null || shop.shoppingList.Count == 0)
            {
                StateSet(State.Complete);
                return;
            }
            if (Time.time - stateStartTime >= extractingSeconds)
            {
                // What the tube has not taken by now goes at once.
                DestroyAllPhysObjectsInShoppingList();
                StateSet(State.Complete);
                return;
            }
            if (Time.time - lastDestroyStep >= destroyStepSeconds)
            {
                lastDestroyStep = Time.time;
                int before = shop.shoppingList.Count;
                DestroyTheFirstPhysObjectsInShopList();
                if (shop.shoppingList.Count == before)
                {
                    // The tube refused the item: the purchase stops with what is left.
                    StateSet(State.Cancel);
                }
            }
        }
        else if (currentState == State.Cancel || currentState == State.Complete)
        {
            if (Time.time - stateStartTime >= cancelSeconds)
            {
                StateSet(State.Idle);
            }
        }
    }

    /// <summary>Buys the first item of the shopping list (the purchase tube).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyTheFirstPhysObjectsInShopList()
    {
        ShopManager shop = ShopManager.instance;
        if (shop == null)
        {
            return;
        }
        shop.shoppingList.RemoveAll(item => item == null);
        if (shop.shoppingList.Count == 0)
        {
            return;
        }
        Buy(shop, shop.shoppingList[0]);
    }

    /// <summary>Buys everything left in the shopping list.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyAllPhysObjectsInShoppingList()
    {
        ShopManager shop = ShopManager.instance;
        if (shop == null)
        {
            return;
        }
        foreach (ItemAttributes item in new List<ItemAttributes>(shop.shoppingList))
        {
            if (item != null)
            {
                Buy(shop, item);
            }
        }
        shop.shoppingList.Clear();
    }

    private static void Buy(ShopManager shop, ItemAttributes item)
    {
        StatsManager stats = StatsManager.instance;
        if (stats != null)
        {
            stats.RunStatAdd("currency", -item.value);
            stats.ItemPurchase(item.itemName);
        }
        shop.shoppingList.Remove(item);
        shop.totalCost = Mathf.Max(0, shop.totalCost - item.value);
        Destroy(item.gameObject);
    }

    // ---- looks

    private void SetLights(bool on)
    {
        Color color = on ? spotLightColor : Color.black;
        if (spotlight1 != null)
        {
            spotlight1.color = color;
        }
        if (spotlight2 != null)
        {
            spotlight2.color = color;
        }
    }

    private static void ShowMap(DirtFinderMapFloor[] floors, bool on)
    {
        if (floors == null)
        {
            return;
        }
        foreach (DirtFinderMapFloor floor in floors)
        {
            if (floor != null && floor.MapObject != null)
            {
                floor.MapObject.gameObject.SetActive(on);
            }
        }
    }

    private void ScreenText(string text)
    {
        if (haulGoalScreen != null)
        {
            haulGoalScreen.text = text;
        }
    }
}

/// <summary>A room volume: a box area (here only the truck's).</summary>
public class RoomVolume : MonoBehaviour
{
    public bool Truck;
    /// <summary>Half size of the box (world axes, around the transform).</summary>
    public Vector3 extents = new Vector3(2f, 2f, 2f);

    public bool Contains(Vector3 position)
    {
        Vector3 d = position - transform.position;
        return Mathf.Abs(d.x) <= extents.x && Mathf.Abs(d.y) <= extents.y && Mathf.Abs(d.z) <= extents.z;
    }
}

/// <summary>Tells in which room volumes its object stands (truck, extraction point).</summary>
public class RoomVolumeCheck : MonoBehaviour
{
    public bool inTruck;
    public bool inExtractionPoint;

    private void Update()
    {
        CheckSet();
    }

    /// <summary>Recomputes inTruck and inExtractionPoint from the object's position (a check's area counts).</summary>
    public void CheckSet()
    {
        inTruck = false;
        inExtractionPoint = false;
        Vector3 position = transform.position;
        foreach (RoomVolume room in FindObjectsOfType<RoomVolume>())
        {
            if (room == null || !room.Contains(position))
            {
                continue;
            }
            inTruck |= room.Truck;
        }
        foreach (ExtractionPoint point in FindObjectsOfType<ExtractionPoint>())
        {
            if (point != null && point.InArea(position))
            {
                inExtractionPoint = true;
            }
        }
    }
}
