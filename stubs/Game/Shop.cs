// Stand-in for the game's shop types (ShopManager, ShopCostUI, UpgradeStand, PunManager). Not the
// game: the shopping list of what lies in the shop's check, its cost label, the reroll stand and
// the spawning of shop stock and of purchased items in the truck.

using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using TMPro;
using UnityEngine;

/// <summary>The shop: what lies in the shop's check is the shopping list.</summary>
public class ShopManager : MonoBehaviour
{
    public static ShopManager instance;

    public List<ItemAttributes> shoppingList = new List<ItemAttributes>();
    /// <summary>Cost of the shopping list, in thousands.</summary>
    public int totalCost;
    /// <summary>Items the shop offers (filled by the host; ShopPopulateItemVolumes spawns from it).</summary>
    public List<Item> potentialItems = new List<Item>();

    private void Awake()
    {
        instance = this;
    }

    private void Update()
    {
        if (SemiFunc.RunIsShop())
        {
            ShopCheck();
        }
    }

    /// <summary>Recomputes the shopping list (shop stock inside the shop's check) and its cost.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShopCheck()
    {
        shoppingList.Clear();
        totalCost = 0;
        ExtractionPoint check = ShopCheckPoint();
        if (check == null)
        {
            return;
        }
        foreach (ItemAttributes item in FindObjectsOfType<ItemAttributes>())
        {
            if (item == null || !item.shopItem || !check.InArea(item.transform.position))
            {
                continue;
            }
            shoppingList.Add(item);
            totalCost += item.value;
        }
    }

    /// <summary>The shop's extraction point.</summary>
    public static ExtractionPoint ShopCheckPoint()
    {
        foreach (ExtractionPoint point in FindObjectsOfType<ExtractionPoint>())
        {
            if (point != null && point.isShop)
            {
                return point;
            }
        }
        return null;
    }
}

/// <summary>The shop's cost label: "-$12K" for the shopping list.</summary>
public class ShopCostUI : MonoBehaviour
{
    public TextMeshProUGUI textMeshPro;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (textMeshPro == null)
        {
            return;
        }
        int cost = SemiFunc.ShopGetTotalCost();
        textMeshPro.text = cost > 0 ? "-$" + SemiFunc.DollarGetString(cost) + "K" : string.Empty;
    }
}

/// <summary>
/// The upgrade stand: a press buys a reroll for rerollCost (thousands); each reroll
/// makes the next one dearer. States: Idle -> Press (a player presses) -> PressSucceed or PressFail -> Idle.
/// </summary>
public class UpgradeStand : MonoBehaviour
{
    public enum State
    {
        Idle,
        Press,
        PressSucceed,
        PressFail,
    }

    public State currentState = State.Idle;
    /// <summary>True in the first frame of a state (its entry work runs then).</summary>
    public bool stateStart;
    public float stateStartTime;
    public float pressSeconds = 0.5f;
    public int rerollCost = 1;
    public int rerollCostIncrease = 1;
    public PlayerAvatar pressPlayer;

    /// <summary>A player presses the stand (the host's input).</summary>
    public void Press(PlayerAvatar player)
    {
        if (currentState != State.Idle)
        {
            return;
        }
        pressPlayer = player;
        StateSet(State.Press);
    }

    private void StateSet(State state)
    {
        currentState = state;
        stateStart = true;
        stateStartTime = Time.time;
    }

    private void Update()
    {
        switch (currentState)
        {
            case State.Press:
                if (Time.time - stateStartTime >= pressSeconds)
                {
                    StateSet(SemiFunc.StatGetRunCurrency() >= rerollCost ? State.PressSucceed : State.PressFail);
                }
                break;
            case State.PressSucceed:
                StatePressSucceed();
                StateSet(State.Idle);
                break;
            case State.PressFail:
                StateSet(State.Idle);
                break;
        }
    }

    /// <summary>On entry: pays the reroll and raises the next cost.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StatePressSucceed()
    {
        if (!stateStart)
        {
            return;
        }
        StatsManager stats = StatsManager.instance;
        if (stats != null)
        {
            stats.RunStatAdd("currency", -rerollCost);
        }
        rerollCost += rerollCostIncrease;
    }
}

/// <summary>Network helpers of the game: spawning shop stock and purchased items.</summary>
public class PunManager : MonoBehaviour
{
    public static PunManager instance;

    private void Awake()
    {
        instance = this;
    }

    /// <summary>Fills every shop shelf from the shop's potential items.</summary>
    public void ShopPopulateItemVolumes()
    {
        if (ShopManager.instance == null)
        {
            return;
        }
        List<Item> pool = new List<Item>(ShopManager.instance.potentialItems);
        foreach (ItemVolume volume in FindObjectsOfType<ItemVolume>())
        {
            if (volume != null && !volume.truck)
            {
                SpawnShopItem(volume, pool);
            }
        }
    }

    /// <summary>Spawns, at the volume, the last item of the list that fits its size (removed from the list).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SpawnShopItem(ItemVolume itemVolume, List<Item> itemList)
    {
        if (itemVolume == null || itemList == null)
        {
            return false;
        }
        for (int i = itemList.Count - 1; i >= 0; i--)
        {
            Item def = itemList[i];
            if (def == null || def.disabled || def.itemVolume != itemVolume.itemVolume)
            {
                continue;
            }
            ItemAttributes spawned = SpawnItem(def, itemVolume.transform.position, itemVolume.transform.rotation);
            if (spawned == null)
            {
                return false;
            }
            spawned.shopItem = true;
            itemList.RemoveAt(i);
            return true;
        }
        return false;
    }

    /// <summary>Spawns the run's purchased items on the truck's volumes of their size.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TruckPopulateItemVolumes()
    {
        ItemManager manager = ItemManager.instance;
        StatsManager stats = StatsManager.instance;
        if (manager == null)
        {
            return;
        }
        manager.GetPurchasedItems();
        List<ItemVolume> free = new List<ItemVolume>();
        foreach (ItemVolume volume in FindObjectsOfType<ItemVolume>())
        {
            if (volume != null && volume.truck)
            {
                free.Add(volume);
            }
        }
        // Owned instances keep their names from level to level; a purchase gets a new one.
        Dictionary<string, Queue<string>> owned = new Dictionary<string, Queue<string>>();
        if (stats != null)
        {
            foreach (KeyValuePair<string, string> entry in stats.item)
            {
                if (!owned.TryGetValue(entry.Value, out Queue<string> names))
                {
                    names = new Queue<string>();
                    owned[entry.Value] = names;
                }
                names.Enqueue(entry.Key);
            }
        }
        foreach (Item def in manager.purchasedItems)
        {
            ItemVolume slot = free.Find(volume => volume.itemVolume == def.itemVolume);
            if (slot == null)
            {
                continue;
            }
            free.Remove(slot);
            ItemAttributes spawned = SpawnItem(def, slot.transform.position, slot.transform.rotation);
            if (spawned != null && stats != null)
            {
                spawned.instanceName = owned.TryGetValue(def.itemName, out Queue<string> names) && names.Count > 0
                    ? names.Dequeue()
                    : stats.ItemAdd(def.itemName);
            }
        }
    }

    /// <summary>Spawns an item from its prefab: a room object in multiplayer, a plain copy alone.</summary>
    public static ItemAttributes SpawnItem(Item def, Vector3 position, Quaternion rotation)
    {
        GameObject body = null;
        if (SemiFunc.IsMultiplayer() && !string.IsNullOrEmpty(def.resourcePath))
        {
            body = PhotonNetwork.InstantiateRoomObject(def.resourcePath, position, rotation, 0, null);
        }
        else if (def.prefab != null)
        {
            body = Instantiate(def.prefab, position, rotation);
        }
        if (body == null)
        {
            return null;
        }
        body.SetActive(true);
        ItemAttributes attributes = body.GetComponent<ItemAttributes>();
        if (attributes != null)
        {
            attributes.item = def;
            attributes.itemName = def.itemName;
            attributes.value = def.value;
        }
        return attributes;
    }
}
