// Stand-in for the game's ChargingStation. Not the game: a station with an energy pool that charges
// the batteries lying in its charge area, draining the pool as it does.

using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// The truck's charging station. chargeTotal is the pool (100 = a full station) and chargeFloat the
/// same as a fraction (chargeTotal / 100). Every chargeInterval seconds the batteries in the charge
/// area are listed (itemsCharging) and ChargeAreaCheck charges that list: each percent a battery
/// gains costs chargeCostPerPercent of the pool. Power crystals brought into the area refill it.
/// </summary>
public class ChargingStation : MonoBehaviour
{
    public static ChargingStation instance;

    public int chargeTotal = 100;
    public float chargeFloat = 1f;
    /// <summary>Pool energy one delivered power crystal is worth.</summary>
    public int energyPerCrystal = 10;
    public List<ItemBattery> itemsCharging = new List<ItemBattery>();
    public float chargeAreaRadius = 1.5f;
    public float chargeInterval = 0.5f;
    /// <summary>Battery percent gained per battery per ChargeAreaCheck.</summary>
    public float chargeRate = 10f;
    public float chargeCostPerPercent = 0.1f;

    private float lastCheck;

    private void Awake()
    {
        instance = this;
    }

    /// <summary>The pool comes from the run's saved station charge.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        if (StatsManager.instance != null && StatsManager.instance.runStats.TryGetValue("chargingStationCharge", out int saved))
        {
            chargeTotal = saved;
        }
        chargeFloat = chargeTotal / 100f;
    }

    private void Update()
    {
        if (Time.time - lastCheck < chargeInterval)
        {
            return;
        }
        lastCheck = Time.time;
        ChargeCrystals();
        itemsCharging.Clear();
        foreach (ItemBattery battery in FindObjectsOfType<ItemBattery>())
        {
            if (battery != null && Vector3.Distance(battery.transform.position, transform.position) <= chargeAreaRadius)
            {
                itemsCharging.Add(battery);
            }
        }
        ChargeAreaCheck();
    }

    /// <summary>
    /// Power crystals brought into the charge area are used up: each adds energyPerCrystal to the
    /// pool (up to a full station) and leaves the run's items (StatsManager.ItemRemove).
    /// </summary>
    public void ChargeCrystals()
    {
        foreach (ItemAttributes item in FindObjectsOfType<ItemAttributes>())
        {
            if (item == null || item.item == null || item.item.itemType != itemType.power_crystal || item.shopItem)
            {
                continue;
            }
            if (Vector3.Distance(item.transform.position, transform.position) > chargeAreaRadius)
            {
                continue;
            }
            chargeTotal = Mathf.Min(100, chargeTotal + energyPerCrystal);
            chargeFloat = chargeTotal / 100f;
            if (StatsManager.instance != null)
            {
                StatsManager.instance.runStats["chargingStationCharge"] = chargeTotal;
                if (!string.IsNullOrEmpty(item.instanceName))
                {
                    StatsManager.instance.ItemRemove(item.instanceName);
                }
            }
            Destroy(item.gameObject);
        }
    }

    /// <summary>Charges the listed batteries from the pool (the list is used as it stands).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ChargeAreaCheck()
    {
        foreach (ItemBattery battery in itemsCharging)
        {
            if (battery == null || battery.batteryLife >= 100f || chargeFloat <= 0f)
            {
                continue;
            }
            float gain = Mathf.Min(chargeRate, 100f - battery.batteryLife);
            float cost = gain * chargeCostPerPercent / 100f;
            if (cost > chargeFloat)
            {
                gain *= chargeFloat / cost;
                cost = chargeFloat;
            }
            battery.batteryLife += gain;
            chargeFloat = Mathf.Max(0f, chargeFloat - cost);
        }
        chargeTotal = Mathf.RoundToInt(chargeFloat * 100f);
        if (StatsManager.instance != null)
        {
            StatsManager.instance.runStats["chargingStationCharge"] = chargeTotal;
        }
    }
}
