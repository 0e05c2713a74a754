/*
 * Hides loot from an extraction while it runs, then gives it back. On the master session in a
 * level with exclusive claims on, Park takes every valuable and box that is outside the given
 * point's check off the game's dollar and box haul lists. It stores them per point and tells
 * TeamHaul each instance id is parked. Restore returns one point's set, and AddParkedValue and
 * AddParkedBoxValue let value totals still count parked loot that sits in a given check. Poll
 * restores sets whose point is gone or is past the backstop and no longer extracting. Clear drops
 * every set without returning anything.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TeamWars;

internal static class HaulIsolation
{
    /// <summary>Parked trays outliving their extraction get given back.</summary>
    private const float BackstopSeconds = 5f;

    /// <summary>
    /// One entry taken off a haul list. Box is set only for entries from the box haul list, which
    /// is how Restore and AddParkedBoxValue tell the two kinds apart. Id is captured at park time
    /// so TeamHaul.Unpark can still run after the object is destroyed.
    /// </summary>
    private sealed class ParkedItem
    {
        public GameObject Object;
        public int Id;
        public ItemValuableBox Box;
    }

    private sealed class ParkedSet
    {
        /// <summary>
        /// Time.time when the set was parked; Poll compares it against BackstopSeconds.
        /// </summary>
        public float Since;
        public readonly List<ParkedItem> Items = new List<ParkedItem>();
    }

    /// <summary>
    /// Holds at most one set per point, because Park restores the point first and then assigns by
    /// key.
    /// </summary>
    private static readonly Dictionary<ExtractionPoint, ParkedSet> parked = new Dictionary<ExtractionPoint, ParkedSet>();

    /// <summary>
    /// Reused buffer for Poll, which cannot call Restore (it removes keys) while enumerating the
    /// dictionary.
    /// </summary>
    private static readonly List<ExtractionPoint> staleScratch = new List<ExtractionPoint>();

    /// <summary>Take the loot outside the point's check off the haul lists while it extracts.</summary>
    public static void Park(ExtractionPoint point)
    {
        if (!TeamExclusiveClaims.Enabled || point == null || !SemiFunc.RunIsLevel() ||
            !TeamNetworking.IsMasterSession)
        {
            return;
        }

        Restore(point);

        RoundDirector director = RoundDirector.instance;
        List<GameObject> haul = director != null ? director.dollarHaulList : null;
        if (haul == null)
        {
            return;
        }

        // Counts loot that stays on the lists; it is used only by the log line.
        int extracting = 0;
        List<GameObject> parkObjects = new List<GameObject>();
        foreach (GameObject gameObject in haul)
        {
            if (gameObject == null)
            {
                continue;
            }
            // A haul entry with no ValuableObject component cannot be tested against the check, so
            // it is parked.
            ValuableObject valuable = gameObject.GetComponent<ValuableObject>();
            if (valuable != null && GameInternals.IsInCheck(point, valuable))
            {
                extracting++;
            }
            else
            {
                parkObjects.Add(gameObject);
            }
        }

        List<ItemValuableBox> boxHaul = GameInternals.BoxHaulList();
        List<ItemValuableBox> parkBoxes = new List<ItemValuableBox>();
        if (boxHaul != null)
        {
            foreach (ItemValuableBox box in boxHaul)
            {
                if (box == null)
                {
                    continue;
                }
                if (GameInternals.IsBoxInCheck(point, box))
                {
                    extracting++;
                }
                else
                {
                    parkBoxes.Add(box);
                }
            }
        }
        // With nothing to park, no set is stored and the point has no dictionary entry.
        if (parkObjects.Count == 0 && parkBoxes.Count == 0)
        {
            return;
        }

        ParkedSet set = new ParkedSet { Since = Time.time };
        // Removal happens only after both scans, since removing from a list during its own foreach
        // would throw.
        foreach (GameObject gameObject in parkObjects)
        {
            haul.Remove(gameObject);
            int id = gameObject.GetInstanceID();
            set.Items.Add(new ParkedItem { Object = gameObject, Id = id });
            TeamHaul.Park(id);
        }
        if (parkBoxes.Count > 0 && boxHaul != null)
        {
            foreach (ItemValuableBox box in parkBoxes)
            {
                boxHaul.Remove(box);
                int id = box.gameObject.GetInstanceID();
                set.Items.Add(new ParkedItem { Object = box.gameObject, Id = id, Box = box });
                TeamHaul.Park(id);
            }
        }
        parked[point] = set;
        Plugin.Log($"Check isolation: {point.name} extracts {extracting} item(s), keeps {parkObjects.Count} parked for the other check(s)");
    }

    /// <summary>Give the point's parked stash back to the haul lists.</summary>
    public static void Restore(ExtractionPoint point)
    {
        if (!parked.TryGetValue(point, out ParkedSet set))
        {
            return;
        }
        // The entry is removed before anything is given back, so a repeat call returns at once.
        parked.Remove(point);
        // The point may already be destroyed when Poll restores it.
        string pointName = point != null ? point.name : "(gone)";

        RoundDirector director = RoundDirector.instance;
        List<GameObject> haul = director != null ? director.dollarHaulList : null;
        int back = 0;
        foreach (ParkedItem item in set.Items)
        {
            // Unpark runs for every item, including ones that are not put back below.
            TeamHaul.Unpark(item.Id);
            if (item.Box != null)
            {
                List<ItemValuableBox> boxHaul = GameInternals.BoxHaulList();
                // A box goes back only if it still exists, is not already listed, and is still in
                // an extraction. A box moved out of every extraction stays off the list.
                if (item.Object != null && boxHaul != null && !boxHaul.Contains(item.Box) &&
                    GameInternals.IsBoxInExtraction(item.Box))
                {
                    boxHaul.Add(item.Box);
                    back++;
                }
                continue;
            }
            GameObject gameObject = item.Object;
            if (gameObject == null || haul == null || haul.Contains(gameObject))
            {
                continue;
            }
            ValuableObject valuable = gameObject.GetComponent<ValuableObject>();
            // The same rule applies to valuables: a destroyed object, a duplicate, or one no
            // longer in an extraction is skipped.
            if (valuable != null && GameInternals.IsInExtraction(valuable))
            {
                haul.Add(gameObject);
                back++;
            }
        }
        Plugin.Log($"Check isolation: {pointName} gave {back} parked item(s) back to the haul list");
    }

    /// <summary>Adds the worth of parked valuables that sit in the point's check.</summary>
    public static void AddParkedValue(ExtractionPoint point, ref int total)
    {
        if (parked.Count == 0)
        {
            return;
        }
        // Every set is scanned, not only this point's, because loot parked by one point may sit in
        // another point's check. Example: point A parked a 300 valuable inside B's check, so
        // AddParkedValue(B, ref total) raises 1000 to 1300.
        foreach (ParkedSet set in parked.Values)
        {
            foreach (ParkedItem item in set.Items)
            {
                GameObject gameObject = item.Object;
                if (gameObject == null)
                {
                    continue;
                }
                ValuableObject valuable = gameObject.GetComponent<ValuableObject>();
                if (valuable != null && GameInternals.IsInExtraction(valuable) &&
                    GameInternals.IsInCheck(point, valuable))
                {
                    // A negative current value is clamped to 0 so it cannot lower the total.
                    total += Mathf.Max(0, (int)GameInternals.ValuableCurrentValue(valuable));
                }
            }
        }
    }

    /// <summary>Adds the worth of parked boxes that sit in the point's check.</summary>
    public static void AddParkedBoxValue(ExtractionPoint point, ref int total)
    {
        if (parked.Count == 0)
        {
            return;
        }
        foreach (ParkedSet set in parked.Values)
        {
            foreach (ParkedItem item in set.Items)
            {
                ItemValuableBox box = item.Box;
                if (box != null && GameInternals.IsBoxInExtraction(box) && GameInternals.IsBoxInCheck(point, box))
                {
                    total += GameInternals.BoxCurrentValue(box);
                }
            }
        }
    }

    /// <summary>Backstop: a parked tray that outlives its extraction becomes true loot again.</summary>
    public static void Poll()
    {
        if (parked.Count == 0 || !TeamNetworking.IsMasterSession)
        {
            return;
        }
        staleScratch.Clear();
        foreach (KeyValuePair<ExtractionPoint, ParkedSet> entry in parked)
        {
            // A destroyed point compares equal to null under Unity's operator, so its set is
            // restored at once whatever its age.
            if (entry.Key == null)
            {
                staleScratch.Add(entry.Key);
                continue;
            }
            // Example: a set parked at 10.0 s is skipped at 14.9 s and checked from 15.0 s on.
            if (Time.time - entry.Value.Since < BackstopSeconds)
            {
                continue;
            }
            if (GameInternals.ExtractionStateName(entry.Key) != "Extracting")
            {
                staleScratch.Add(entry.Key);
            }
        }
        // Restore runs only after the dictionary loop ends, because it removes keys.
        foreach (ExtractionPoint stale in staleScratch)
        {
            Plugin.Log("Check isolation: parked tray outlived its extraction, restoring");
            Restore(stale);
        }
        staleScratch.Clear();
    }

    /// <summary>Forgets every parked set without giving anything back.</summary>
    public static void Clear()
    {
        // TeamHaul.Unpark is not called here, so TeamHaul keeps its own parked marks.
        parked.Clear();
        staleScratch.Clear();
    }
}
