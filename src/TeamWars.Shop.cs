using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace TeamWars
{
    // Tops the purchasable list up per team after vanilla has built it.
    [HarmonyPatch(typeof(ItemManager), nameof(ItemManager.GetPurchasedItems))]
    internal static class PurchasedCapPatch
    {
        private static void Postfix(ItemManager __instance)
        {
            if (TeamGate.Disabled) { return; }
            // Runs after vanilla builds the list, so the per-team top-up works on the finished
            // vanilla result.
            TeamShopLayout.TopUpPerTeam(__instance);
        }
    }

    // Every shop prop spawn goes through SpawnShopItem; the duplicate
    // bookkeeping captures the volume and list before it and duplicates after.
    [HarmonyPatch(typeof(PunManager), nameof(PunManager.SpawnShopItem))]
    internal static class ShopDuplicatePatch
    {
        private static void Prefix(ItemVolume itemVolume, List<Item> itemList)
        {
            if (TeamGate.Disabled) { return; }
            // Capture and Duplicate are a pair around a single call; the Postfix receives only the
            // result, so the volume and list have to be stored here.
            TeamShopDuplicates.Capture(itemVolume, itemList);
        }

        private static void Postfix(bool __result)
        {
            if (TeamGate.Disabled) { return; }
            // The result of the spawn is passed on, so Duplicate sees whether vanilla actually
            // spawned the item.
            TeamShopDuplicates.Duplicate(__result);
        }
    }

    // Once the item volumes are populated, note it and arrange the layout.
    [HarmonyPatch(typeof(PunManager), nameof(PunManager.TruckPopulateItemVolumes))]
    internal static class ShopLayoutPatch
    {
        private static void Postfix()
        {
            if (TeamGate.Disabled) { return; }
            // Notes the populate before arranging, so the layout works from the volumes that have
            // just been filled.
            TeamShopLayout.NotePopulate();
            TeamShopLayout.Arrange();
        }
    }

    // Tags the items in the shopping list after each shop check.
    [HarmonyPatch(typeof(ShopManager), nameof(ShopManager.ShopCheck))]
    internal static class ShopCheckPatch
    {
        private static void Postfix(ShopManager __instance)
        {
            if (TeamGate.Disabled) { return; }
            ShopPurchases.TagItemsInCheck(__instance);
        }
    }

    // Red and blue buy from the same purchase tube; a purchase the team may
    // not make is refused before any vanilla state changes.
    [HarmonyPatch(typeof(ExtractionPoint), "DestroyTheFirstPhysObjectsInShopList")]
    internal static class ShopTubePurchasePatch
    {
        /// <summary>
        /// Remembers the last refusal reason, so a purchase retried every frame is logged once per
        /// reason and not on every attempt.
        /// </summary>
        private static string lastRefusal;

        private static bool Prefix()
        {
            if (TeamGate.Disabled) { return true; }
            if (!SemiFunc.RunIsShop()) { return true; }
            if (!ShopPurchases.AllowTubePurchase(out string why))
            {
                if (why != lastRefusal) { lastRefusal = why; Plugin.Log($"Shop purchase refused: {why}"); }
                // Returning false skips vanilla entirely, so nothing is destroyed or charged for a
                // refused purchase.
                return false;
            }
            // Cleared after an allowed purchase, so the same refusal is logged again if it happens
            // later.
            lastRefusal = null;
            return true;
        }

        private static void Postfix()
        {
            if (TeamGate.Disabled) { return; }
            // The Postfix also runs when the Prefix refused, so RecordTubePurchase has to cope
            // with a purchase that did not happen.
            ShopPurchases.RecordTubePurchase();
        }
    }

    // Bulk buy of the whole shopping list in the shop.
    [HarmonyPatch(typeof(ExtractionPoint), nameof(ExtractionPoint.DestroyAllPhysObjectsInShoppingList))]
    internal static class ShopBulkPurchasePatch
    {
        private static bool Prefix()
        {
            if (TeamGate.Disabled) { return true; }
            if (!SemiFunc.RunIsShop()) { return true; }
            // The result is not used and the bulk buy is never blocked; the call only prepares for
            // RecordBulkPurchase.
            ShopPurchases.AllowBulkPurchase();
            return true;
        }

        private static void Postfix()
        {
            if (TeamGate.Disabled) { return; }
            if (!SemiFunc.RunIsShop()) { return; }
            ShopPurchases.RecordBulkPurchase();
        }
    }

    // Replaces the cost label with a per-team split of the cart's cost; what
    // belongs to neither team is shown as a third part.
    [HarmonyPatch(typeof(ShopCostUI), "Update")]
    internal static class ShopCostUIPatch
    {
        private static void Postfix(ShopCostUI __instance)
        {
            if (TeamGate.Disabled) { return; }
            if (!SemiFunc.RunIsShop() || __instance == null) { return; }
            TMPro.TextMeshProUGUI text = GameInternals.ShopCostText(__instance);
            if (text == null) { return; }

            int total = SemiFunc.ShopGetTotalCost();
            if (total <= 0) { return; }

            // Walkie value is removed before the split, so it shows neither in a team part nor in
            // the neutral part.
            total -= ShopPurchases.WalkieValueInCheck();
            if (total <= 0) { return; }

            ShopPurchases.DisplaySplit(out int red, out int blue);
            if (red <= 0 && blue <= 0) { return; }

            string split =
                $"<color=red>Rojo -${SemiFunc.DollarGetString(red)}K</color> | "
              + $"<color=#4d9bff>Azul -${SemiFunc.DollarGetString(blue)}K</color>";
            // Neutral is what is left of the cart total; for example total 10, red 4 and blue 3
            // gives a neutral part of 3.
            int neutral = total - red - blue;
            // A neutral part that is zero or negative is not shown, so only two parts appear when
            // the teams cover the whole total.
            if (neutral > 0) { split += $" | ? -${SemiFunc.DollarGetString(neutral)}K"; }
            text.text = split;
        }
    }
}
