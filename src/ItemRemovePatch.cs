/*
 * On the host, outside the arena, this reports each removed shop item to ShopPurchases together
 * with the teams tied to it. The prefix runs before StatsManager.ItemRemove, while the item can
 * still be found, and stores its key, owner team and user team in static fields. The postfix takes
 * and resets those fields, then calls ShopPurchases.OnConsumed.
 */
using System;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TeamWars
{
    #region Patches

    [HarmonyPatch(typeof(StatsManager), "ItemRemove")]
    internal static class ItemRemovePatch
    {
        private static string pendingKey;
        private static int pendingOwner = TeamApi.TeamNone;
        private static int pendingUser = TeamApi.TeamNone;

        private static void Prefix(string instanceName)
        {
            pendingKey = null;
            pendingOwner = TeamApi.TeamNone;
            pendingUser = TeamApi.TeamNone;
            if (TeamGate.Disabled || !TeamNetworking.IsMasterSession || string.IsNullOrEmpty(instanceName)) return;

            try
            {
                if (SemiFunc.RunIsArena()) return;
            }
            catch (Exception)
            {
                return;
            }

            // The key is the text before the first slash, so "Crate/2" gives "Crate"; a name with
            // no slash is kept whole.
            pendingKey = instanceName.Split('/')[0];
            try
            {
                foreach (ItemAttributes item in UnityEngine.Object.FindObjectsOfType<ItemAttributes>())
                {
                    if (item == null || GameInternals.InstanceName(item) != instanceName) continue;
                    PhysGrabObject body = item.GetComponentInParent<PhysGrabObject>();
                    pendingOwner = TeamOwnership.TeamOf(body);
                    // The user is the team that delivered the object, otherwise the team of
                    // whoever has it equipped; if no item matches, both teams stay TeamNone but
                    // the key still reaches OnConsumed.
                    pendingUser = GameInternals.DelivererTeam(body);
                    if (pendingUser == TeamApi.TeamNone) pendingUser = GameInternals.EquippedOwnerTeam(item);
                    break;
                }
            }
            catch (Exception)
            {
            }
        }

        private static void Postfix()
        {
            // The fields are reset before the call so an exception in OnConsumed cannot leave
            // stale values for the next removal.
            string key = pendingKey;
            int owner = pendingOwner;
            int user = pendingUser;
            pendingKey = null;
            pendingOwner = TeamApi.TeamNone;
            pendingUser = TeamApi.TeamNone;
            if (string.IsNullOrEmpty(key) || TeamGate.Disabled || !TeamNetworking.IsMasterSession) return;

            ShopPurchases.OnConsumed(key, owner, user);
        }
    }
    #endregion
}
