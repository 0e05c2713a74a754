/*
 * On the master, the Prefix notes the name, owning team and using team of a shop-bought upgrade
 * before vanilla PlayerUpgrade runs. The Postfix reports the consumption through
 * ShopPurchases.OnConsumed only if upgradeDone is true after the call. Because the Prefix returns
 * early when upgradeDone was already true, only the call that moves it from false to true is
 * reported. Static pending fields carry the values from Prefix to Postfix, and both clear them. A
 * separate postfix records an upgrade-stand reroll.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace TeamWars
{
    // On the master, an upgrade bought in the shop is reported as consumed,
    // with the team that owns it and the team that used it.
    [HarmonyPatch(typeof(ItemUpgrade), "PlayerUpgrade")]
    internal static class UpgradeConsumePatch
    {
        /// <summary>
        /// Reflection handles are filled on the first master call, and itemAttributesField being
        /// null marks that they have not been looked up yet.
        /// </summary>
        private static FieldInfo itemAttributesField;
        private static FieldInfo physGrabField;
        private static FieldInfo avatarTargetField;
        private static FieldInfo toggleField;
        private static FieldInfo togglePhotonField;
        private static FieldInfo upgradeDoneField;
        /// <summary>
        /// One static set of pending values serves all upgrades, so each Postfix relies on the
        /// Prefix that ran just before it.
        /// </summary>
        private static string pendingName;
        private static int pendingOwner = TeamApi.TeamNone;
        private static int pendingUser = TeamApi.TeamNone;

        private static void Prefix(ItemUpgrade __instance)
        {
            // Clearing first means an early return below leaves nothing for the Postfix to report.
            pendingName = null;
            pendingOwner = TeamApi.TeamNone;
            pendingUser = TeamApi.TeamNone;
            if (TeamGate.Disabled || !TeamNetworking.IsMasterSession || __instance == null) { return; }
            if (itemAttributesField == null)
            {
                itemAttributesField = AccessTools.Field(typeof(ItemUpgrade), "itemAttributes");
                physGrabField = AccessTools.Field(typeof(ItemUpgrade), "physGrabObject");
                avatarTargetField = AccessTools.Field(typeof(ItemUpgrade), "playerAvatarTarget");
                toggleField = AccessTools.Field(typeof(ItemUpgrade), "itemToggle");
                togglePhotonField = AccessTools.Field(typeof(ItemToggle), "playerTogglePhotonID");
                upgradeDoneField = AccessTools.Field(typeof(ItemUpgrade), "upgradeDone");
            }
            try
            {
                if (upgradeDoneField?.GetValue(__instance) is bool done && done) { return; }
                string name = GameInternals.ItemName(itemAttributesField?.GetValue(__instance) as ItemAttributes);
                // Only names present in PurchasedByName are tracked; any other upgrade is not
                // reported.
                if (string.IsNullOrEmpty(name) || !TeamState.PurchasedByName.ContainsKey(name)) { return; }
                pendingName = name;
                PhysGrabObject grab = physGrabField?.GetValue(__instance) as PhysGrabObject;
                // The owner is the team of the upgrade's grab object, or none when there is no
                // grab object.
                pendingOwner = grab != null ? TeamOwnership.TeamOf(grab) : TeamApi.TeamNone;
                pendingUser = ConsumerTeam(__instance);
            }
            catch (Exception)
            {
                // Clearing the name is enough to stop the report, because the Postfix returns when
                // the name is empty.
                pendingName = null;
            }
        }

        private static void Postfix(ItemUpgrade __instance)
        {
            // Values are copied to locals and cleared before any check, so no path leaves them set
            // for a later call.
            string name = pendingName;
            int owner = pendingOwner;
            int user = pendingUser;
            pendingName = null;
            pendingOwner = TeamApi.TeamNone;
            pendingUser = TeamApi.TeamNone;
            if (string.IsNullOrEmpty(name) || TeamGate.Disabled || !TeamNetworking.IsMasterSession || __instance == null) { return; }
            try
            {
                // A read failure is treated as not done, so the upgrade is not reported.
                if (!(upgradeDoneField?.GetValue(__instance) is bool done && done)) { return; }
            }
            catch (Exception)
            {
                return;
            }
            ShopPurchases.OnConsumed(name, owner, user);
        }

        /// <summary>
        /// The avatar target is tried first; failing that, the toggle's player photon id is used,
        /// where 0 means no player. The team is looked up by the avatar view's owner actor number,
        /// and any failure gives TeamNone.
        /// </summary>
        private static int ConsumerTeam(ItemUpgrade upgrade)
        {
            try
            {
                PlayerAvatar avatar = avatarTargetField?.GetValue(upgrade) as PlayerAvatar;
                if (avatar == null)
                {
                    object toggle = toggleField?.GetValue(upgrade);
                    int photonId = toggle != null && togglePhotonField != null ? (int)togglePhotonField.GetValue(toggle) : 0;
                    if (photonId != 0) { avatar = SemiFunc.PlayerAvatarGetFromPhotonID(photonId); }
                }
                if (avatar == null || avatar.photonView == null) { return TeamApi.TeamNone; }
                return TeamState.GetTeam(avatar.photonView.OwnerActorNr);
            }
            catch (Exception)
            {
                return TeamApi.TeamNone;
            }
        }
    }

    // Records a reroll when the upgrade stand's press succeeded.
    [HarmonyPatch(typeof(UpgradeStand), "StatePressSucceed")]
    internal static class UpgradeStandPatch
    {
        /// <summary>
        /// A reroll is recorded only when the press counts as started according to
        /// RerollPressStarted.
        /// </summary>
        private static void Postfix(UpgradeStand __instance)
        {
            if (TeamGate.Disabled) { return; }
            if (!GameInternals.RerollPressStarted(__instance)) { return; }
            ShopPurchases.RecordReroll(__instance);
        }
    }
}
