// Stand-in for the game's item types (Item, ItemAttributes, ItemManager, ItemVolume, ItemToggle,
// ItemUpgrade, ItemBattery, ItemEquippable, ItemReviveItem). Not the game: plain item definitions
// and item behaviours with the fields the plug-in reads by name.

using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Size class of an item; shop and truck item volumes hold one size each.</summary>
public enum itemVolume
{
    small,
    medium,
    large,
    power_crystal,
}

/// <summary>Kind of item (the plug-in compares the raw codes 2 and 5).</summary>
public enum itemType
{
    drone = 0,
    cart = 2,
    player_upgrade = 4,
    pocket_cart = 5,
    power_crystal = 6,
    melee = 8,
    gun = 11,
    tracker = 12,
}

/// <summary>An item definition (a data asset in the game).</summary>
public class Item
{
    public string itemName = "Item";
    public itemType itemType;
    public itemVolume itemVolume;
    /// <summary>How many of it a run may own.</summary>
    public int maxAmount = 1;
    public bool disabled;
    /// <summary>Price in thousands.</summary>
    public int value = 1;
    /// <summary>Template object spawned for this item (inactive).</summary>
    public GameObject prefab;
    /// <summary>Path of the prefab for PhotonNetwork.InstantiateRoomObject ("Items/" + name).</summary>
    public string resourcePath;
}

/// <summary>The item on an object: its definition, its instance name in the save and its price.</summary>
public class ItemAttributes : MonoBehaviour
{
    public Item item;
    public string itemName;
    /// <summary>Name of this instance in StatsManager.item (empty for shop stock).</summary>
    public string instanceName;
    /// <summary>Price in thousands.</summary>
    public int value;
    public bool shopItem;
    public PhysGrabObject physGrabObject;

    private void Awake()
    {
        physGrabObject = GetComponent<PhysGrabObject>();
    }

    private void Start()
    {
        // An item nobody owns yet (no instance name) standing in the shop is stock, however it was spawned.
        if (SemiFunc.RunIsShop() && string.IsNullOrEmpty(instanceName))
        {
            shopItem = true;
        }
        if (item != null)
        {
            if (string.IsNullOrEmpty(itemName))
            {
                itemName = item.itemName;
            }
            if (value <= 0)
            {
                value = item.value;
            }
        }
    }
}

/// <summary>Items the run owns: the purchased list the truck is filled from.</summary>
public class ItemManager : MonoBehaviour
{
    public static ItemManager instance;

    public List<Item> purchasedItems = new List<Item>();

    private void Awake()
    {
        instance = this;
    }

    /// <summary>Rebuilds purchasedItems from StatsManager.itemsPurchased, each capped at the item's maxAmount.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetPurchasedItems()
    {
        purchasedItems.Clear();
        StatsManager stats = StatsManager.instance;
        if (stats == null)
        {
            return;
        }
        foreach (KeyValuePair<string, int> entry in stats.itemsPurchased)
        {
            if (!stats.itemDictionary.TryGetValue(entry.Key, out Item def) || def == null || def.disabled)
            {
                continue;
            }
            int count = Mathf.Min(entry.Value, def.maxAmount);
            for (int i = 0; i < count; i++)
            {
                purchasedItems.Add(def);
            }
        }
    }
}

/// <summary>A slot in the shop or the truck that holds one item of a size.</summary>
public class ItemVolume : MonoBehaviour
{
    public itemVolume itemVolume;
    /// <summary>A truck slot (purchased items) rather than a shop shelf.</summary>
    public bool truck;
}

/// <summary>An item's on/off switch; remembers who toggled it.</summary>
public class ItemToggle : MonoBehaviour
{
    /// <summary>PhotonView id of the player avatar that toggled it last (0 nobody).</summary>
    public int playerTogglePhotonID;
}

/// <summary>A player-upgrade item: PlayerUpgrade upgrades the player and the item is consumed.</summary>
public class ItemUpgrade : MonoBehaviour
{
    public ItemAttributes itemAttributes;
    public PhysGrabObject physGrabObject;
    public PlayerAvatar playerAvatarTarget;
    public ItemToggle itemToggle;
    public bool upgradeDone;
    /// <summary>The StatsManager dictionary the upgrade counts in.</summary>
    public string upgradeStat = "playerUpgradeHealth";

    private void Awake()
    {
        itemAttributes = GetComponent<ItemAttributes>();
        physGrabObject = GetComponent<PhysGrabObject>();
        itemToggle = GetComponent<ItemToggle>();
    }

    private void Update()
    {
        if (upgradeDone)
        {
            // Used up: the item goes at the frame after the upgrade, so PlayerUpgrade's callers
            // still see it.
            Destroy(gameObject);
        }
    }

    /// <summary>Applies the upgrade to the target (or to whoever toggled it) and removes the item from the run's
    /// items directly (not through StatsManager.ItemRemove); the item is destroyed on its next Update.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerUpgrade()
    {
        if (upgradeDone)
        {
            return;
        }
        PlayerAvatar target = playerAvatarTarget;
        if (target == null && itemToggle != null && itemToggle.playerTogglePhotonID != 0)
        {
            target = SemiFunc.PlayerAvatarGetFromPhotonID(itemToggle.playerTogglePhotonID);
        }
        if (target == null)
        {
            return;
        }
        StatsManager stats = StatsManager.instance;
        if (stats != null)
        {
            stats.DictionaryAdd(upgradeStat, target.playerName, 1);
            if (itemAttributes != null && !string.IsNullOrEmpty(itemAttributes.instanceName))
            {
                stats.ForgetItem(itemAttributes.instanceName);
            }
        }
        upgradeDone = true;
    }
}

/// <summary>A battery: its charge in percent; charging stations fill it.</summary>
public class ItemBattery : MonoBehaviour
{
    public float batteryLife = 100f;
    public ItemAttributes itemAttributes;

    private void Awake()
    {
        itemAttributes = GetComponent<ItemAttributes>();
    }
}

/// <summary>An item that can sit in a player's inventory slot (nothing here equips one).</summary>
public class ItemEquippable : MonoBehaviour
{
    public bool isEquipped;
    public PlayerAvatar ownerPlayer;
}

/// <summary>
/// The revive device: it targets the dead player whose head lies nearest the round's current
/// check and revives that player once the device is carried into the check.
/// </summary>
public class ItemReviveItem : MonoBehaviour
{
    public PlayerAvatar playerTarget;
    public float reviveRadius = 3f;
    public bool used;

    // Exactly three `RoundDirector.instance.extractionPointCurrent` loads (the plug-in's transpiler
    // replaces them).
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (used || RoundDirector.instance == null)
        {
            return;
        }
        foreach (PlayerAvatar player in SemiFunc.PlayerGetList())
        {
            UpdatePlayerTarget(player);
        }
        if (playerTarget == null || !playerTarget.deadSet || RoundDirector.instance.extractionPointCurrent == null)
        {
            return;
        }
        Vector3 checkPosition = RoundDirector.instance.extractionPointCurrent.transform.position;
        if (Vector3.Distance(transform.position, checkPosition) > reviveRadius)
        {
            return;
        }
        if (RoundDirector.instance.extractionPointCurrent.currentState == ExtractionPoint.State.Complete)
        {
            return;
        }
        used = true;
        playerTarget.Revive(false);
        Destroy(gameObject);
    }

    // Exactly three `RoundDirector.instance.extractionPointCurrent` loads, argument 1 a PlayerAvatar.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePlayerTarget(PlayerAvatar _player)
    {
        if (_player == null || !_player.deadSet || _player.playerDeathHead == null || RoundDirector.instance.extractionPointCurrent == null)
        {
            return;
        }
        float distance = Vector3.Distance(_player.playerDeathHead.transform.position, RoundDirector.instance.extractionPointCurrent.transform.position);
        bool keep = playerTarget != null && playerTarget.deadSet && playerTarget.playerDeathHead != null;
        if (keep && Vector3.Distance(playerTarget.playerDeathHead.transform.position, RoundDirector.instance.extractionPointCurrent.transform.position) <= distance)
        {
            return;
        }
        playerTarget = _player;
    }
}
