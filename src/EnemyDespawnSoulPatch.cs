/*
 * On the host, while exclusive claims are enabled, this pins soul orbs dropped by a killed enemy
 * to the team credited with the kill. The prefix runs before EnemyParent.Despawn and uses
 * reflection to check that the enemy's health is at or below zero. It then records the instance
 * IDs of every valuable and every soul orb present at that moment, and sets armed only when that
 * snapshot completes. The postfix consumes armed, asks TeamSouls for the killer team, and pins
 * orbs that appeared during the despawn or that lie near the kill. Prefix and postfix share the
 * static snapshot sets, so each postfix reads the snapshot taken by the prefix just before it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TeamWars
{
    #region Patches

    [HarmonyPatch(typeof(EnemyParent), "Despawn")]
    internal static class EnemyDespawnSoulPatch
    {
        /// <summary>
        /// Set only by a completed prefix snapshot and cleared on entry to both prefix and postfix,
        /// so a postfix without a fresh snapshot does nothing.
        /// </summary>
        private static bool armed;
        /// <summary>
        /// Reflection handles filled together on the first EnemyOf call; IsDead reads healthField
        /// and healthCurrentField, so it must run after EnemyOf.
        /// </summary>
        private static FieldInfo enemyField;
        private static FieldInfo healthField;
        private static FieldInfo healthCurrentField;
        /// <summary>
        /// Instance IDs captured before Despawn, soul orbs and all valuables; both sets are cleared
        /// at the start of each snapshot.
        /// </summary>
        private static readonly HashSet<int> preSouls = new HashSet<int>();
        private static readonly HashSet<int> preValuables = new HashSet<int>();

        private static void Prefix(EnemyParent __instance)
        {
            // Disarm first so any early return leaves the postfix inert.
            armed = false;
            if (TeamGate.Disabled || !TeamExclusiveClaims.Enabled || !TeamNetworking.IsMasterSession || __instance == null) return;

            try
            {
                // Despawning an enemy that is still alive takes no snapshot, so its postfix skips
                // pinning.
                if (!IsDead(EnemyOf(__instance))) return;
                preSouls.Clear();
                preValuables.Clear();
                foreach (ValuableObject valuable in UnityEngine.Object.FindObjectsOfType<ValuableObject>())
                {
                    if (valuable == null) continue;
                    int id = valuable.gameObject.GetInstanceID();
                    preValuables.Add(id);
                    if (TeamSouls.IsSoulOrb(valuable.gameObject)) preSouls.Add(id);
                }
                armed = true;
            }
            catch (Exception)
            {
                armed = false;
            }
        }

        private static void Postfix(EnemyParent __instance)
        {
            if (!armed) return;
            armed = false;
            if (TeamGate.Disabled || !TeamExclusiveClaims.Enabled || !TeamNetworking.IsMasterSession || __instance == null) return;

            try
            {
                Enemy enemy = EnemyOf(__instance);
                if (enemy == null) return;
                // Only a Red or Blue credit leads to pinning; no recorded killer or any other
                // value ends here.
                int killer = TeamSouls.KillerOf(enemy.GetInstanceID());
                if (killer != TeamState.Red && killer != TeamState.Blue) return;

                // Distance is measured from the enemy's center transform when it has one,
                // otherwise from the parent's transform.
                Vector3 origin = enemy.CenterTransform != null ? enemy.CenterTransform.position : __instance.transform.position;
                int pinned = 0;
                foreach (ValuableObject valuable in UnityEngine.Object.FindObjectsOfType<ValuableObject>())
                {
                    if (valuable == null) continue;
                    GameObject body = valuable.gameObject;
                    // Valuables absent from the snapshot were spawned during Despawn; they are
                    // logged as candidates whether or not they are orbs.
                    if (!preValuables.Contains(body.GetInstanceID()))
                    {
                        Plugin.LogVerbose(string.Format("Soul spawn candidate: {0} (soul={1})", body.name, TeamSouls.IsSoulOrb(body)));
                    }
                    if (!TeamSouls.IsSoulOrb(body) || TeamSouls.IsPinned(body)) continue;

                    // New orbs are pinned outright; orbs that already existed only when they lie near the kill.
                    if (!preSouls.Contains(body.GetInstanceID()) || (body.transform.position - origin).sqrMagnitude < 9f)
                    {
                        // The near test compares squared distance with 9, meaning within 3 units:
                        // an old orb offset by (2, 0, 2) has 8 and is pinned, while one at (3, 0,
                        // 1) has 10 and is not.
                        TeamSouls.PinSoul(body, killer);
                        pinned++;
                    }
                }

                if (pinned == 0)
                {
                    Plugin.Log("Soul orb: kill by " + (killer == TeamState.Red ? "Rojo" : "Azul") + " dropped no pinnable orb (unknown prefab name or no spawn)");
                }
            }
            catch (Exception)
            {
            }
        }

        private static Enemy EnemyOf(EnemyParent parent)
        {
            if (parent == null) return null;
            if (enemyField == null)
            {
                enemyField = AccessTools.Field(typeof(EnemyParent), "Enemy");
                healthField = AccessTools.Field(typeof(Enemy), "Health");
                healthCurrentField = AccessTools.Field(typeof(EnemyHealth), "healthCurrent");
            }
            return enemyField?.GetValue(parent) as Enemy;
        }

        private static bool IsDead(Enemy enemy)
        {
            if (enemy == null) return false;
            EnemyHealth health = healthField?.GetValue(enemy) as EnemyHealth;
            if (health == null || healthCurrentField == null) return false;
            // Unboxes the health value as int; an exception here reaches the prefix's catch, which
            // disarms.
            return (int)healthCurrentField.GetValue(health) <= 0;
        }
    }
    #endregion
}
