// Stand-in for the game's StatsManager. Not the game: the run's statistics and the save
// dictionaries, written to and read from a plain text file whose path the host sets.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Run statistics and the save. Every Dictionary&lt;string, int&gt; registered in
/// dictionaryOfDictionaries is written by SaveGame and read back by LoadGame.
/// </summary>
public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;

    /// <summary>Where SaveGame writes and LoadGame reads (host-settable; default under the temp folder).</summary>
    public static string saveFilePath = Path.Combine(Path.GetTempPath(), "teamwars-standin-save.txt");

    /// <summary>Every save dictionary by name.</summary>
    public Dictionary<string, Dictionary<string, int>> dictionaryOfDictionaries = new Dictionary<string, Dictionary<string, int>>();
    /// <summary>Run counters: "currency" (thousands), "totalHaul", "chargingStationCharge".</summary>
    public Dictionary<string, int> runStats = new Dictionary<string, int>();
    /// <summary>How many of each item (by name) the run owns.</summary>
    public Dictionary<string, int> itemsPurchased = new Dictionary<string, int>();
    /// <summary>Item instances the run owns: instance name -> item name.</summary>
    public Dictionary<string, string> item = new Dictionary<string, string>();
    /// <summary>Every item definition by name.</summary>
    public Dictionary<string, Item> itemDictionary = new Dictionary<string, Item>();

    private int instanceCounter;

    private void Awake()
    {
        instance = this;
        RegisterDictionaries();
        RunStartStats();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        // The save dictionaries are (re)registered once every manager has woken.
        RegisterDictionaries();
    }

    private void RegisterDictionaries()
    {
        dictionaryOfDictionaries["runStats"] = runStats;
        dictionaryOfDictionaries["itemsPurchased"] = itemsPurchased;
    }

    public int RunStat(string key)
    {
        return runStats.TryGetValue(key, out int value) ? value : 0;
    }

    public void RunStatAdd(string key, int amount)
    {
        runStats[key] = RunStat(key) + amount;
    }

    /// <summary>Adds to an entry of a registered save dictionary (created when missing).</summary>
    public void DictionaryAdd(string dictionary, string key, int amount)
    {
        if (!dictionaryOfDictionaries.TryGetValue(dictionary, out Dictionary<string, int> target))
        {
            target = new Dictionary<string, int>();
            dictionaryOfDictionaries[dictionary] = target;
        }
        target[key] = (target.TryGetValue(key, out int value) ? value : 0) + amount;
    }

    /// <summary>A purchase: the run owns one more of this item.</summary>
    public void ItemPurchase(string itemName)
    {
        if (string.IsNullOrEmpty(itemName))
        {
            return;
        }
        itemsPurchased[itemName] = (itemsPurchased.TryGetValue(itemName, out int owned) ? owned : 0) + 1;
    }

    /// <summary>Registers a new owned instance of an item; returns its instance name.</summary>
    public string ItemAdd(string itemName)
    {
        string instanceName;
        do
        {
            instanceCounter++;
            instanceName = itemName + "/" + instanceCounter.ToString(CultureInfo.InvariantCulture);
        }
        while (item.ContainsKey(instanceName));
        item[instanceName] = itemName;
        return instanceName;
    }

    /// <summary>An owned item instance is used up: it leaves the run's items.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ItemRemove(string instanceName)
    {
        ForgetItem(instanceName);
    }

    /// <summary>The item instance leaves the run's items (used by ItemRemove and by an applied upgrade).</summary>
    internal void ForgetItem(string instanceName)
    {
        if (string.IsNullOrEmpty(instanceName) || !item.TryGetValue(instanceName, out string itemName))
        {
            return;
        }
        item.Remove(instanceName);
        if (itemsPurchased.TryGetValue(itemName, out int owned))
        {
            if (owned <= 1)
            {
                itemsPurchased.Remove(itemName);
            }
            else
            {
                itemsPurchased[itemName] = owned - 1;
            }
        }
    }

    /// <summary>A new run: run counters back to their start, owned items forgotten.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RunStartStats()
    {
        runStats.Clear();
        runStats["currency"] = 0;
        runStats["totalHaul"] = 0;
        runStats["chargingStationCharge"] = 100;
        itemsPurchased.Clear();
        item.Clear();
    }

    /// <summary>Everything back to a fresh game: every save dictionary emptied, then a new run.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetAllStats()
    {
        foreach (Dictionary<string, int> dictionary in dictionaryOfDictionaries.Values)
        {
            dictionary.Clear();
        }
        RunStartStats();
    }

    /// <summary>
    /// Writes every registered dictionary and the item instances to saveFilePath: a "[name]" line
    /// per dictionary, then "key=value" lines.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveGame()
    {
        List<string> lines = new List<string>();
        foreach (KeyValuePair<string, Dictionary<string, int>> dictionary in dictionaryOfDictionaries)
        {
            lines.Add("[" + dictionary.Key + "]");
            foreach (KeyValuePair<string, int> entry in dictionary.Value)
            {
                lines.Add(Escape(entry.Key) + "=" + entry.Value.ToString(CultureInfo.InvariantCulture));
            }
        }
        lines.Add("{item}");
        foreach (KeyValuePair<string, string> entry in item)
        {
            lines.Add(Escape(entry.Key) + "=" + Escape(entry.Value));
        }
        string folder = Path.GetDirectoryName(saveFilePath);
        if (!string.IsNullOrEmpty(folder))
        {
            Directory.CreateDirectory(folder);
        }
        File.WriteAllLines(saveFilePath, lines);
    }

    /// <summary>
    /// Reads saveFilePath back: a dictionary already registered under a saved name is refilled in
    /// place, a saved name not registered yet is added as a new dictionary.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadGame()
    {
        if (!File.Exists(saveFilePath))
        {
            return;
        }
        Dictionary<string, int> current = null;
        bool items = false;
        foreach (string line in File.ReadAllLines(saveFilePath))
        {
            if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
            {
                string name = line.Substring(1, line.Length - 2);
                if (!dictionaryOfDictionaries.TryGetValue(name, out current))
                {
                    current = new Dictionary<string, int>();
                    dictionaryOfDictionaries[name] = current;
                }
                current.Clear();
                items = false;
                continue;
            }
            if (line == "{item}")
            {
                item.Clear();
                current = null;
                items = true;
                continue;
            }
            int split = line.LastIndexOf('=');
            if (split <= 0)
            {
                continue;
            }
            string key = Unescape(line.Substring(0, split));
            string text = line.Substring(split + 1);
            if (items)
            {
                item[key] = Unescape(text);
            }
            else if (current != null && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
            {
                current[key] = value;
            }
        }
    }

    private static string Escape(string text)
    {
        return (text ?? string.Empty).Replace("%", "%25").Replace("=", "%3D").Replace("\n", "%0A");
    }

    private static string Unescape(string text)
    {
        return text.Replace("%0A", "\n").Replace("%3D", "=").Replace("%25", "%");
    }
}
