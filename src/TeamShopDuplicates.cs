/*
 * Gives each team its own copy of shop items that the host spawns into a volume while duplication
 * is enabled. Capture runs before a spawn: it picks the item definition for the volume and
 * snapshots the instance ids of all existing item attributes, keeping them in static fields.
 * Duplicate runs after the spawn and finds the item missing from that snapshot. It pushes that
 * item to one side and spawns a twin on the other, then marks the pair as red and blue shop stock.
 * The spawningTwin flag stops both calls from acting while the twin itself is being spawned.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace TeamWars
{
    internal static class TeamShopDuplicates
    {
        /// <summary>
        /// Smallest distance each copy moves from the original spot, so two small items end up at
        /// least 0.7 apart, centre to centre.
        /// </summary>
        private const float TwinGap = 0.35f;
        /// <summary>
        /// Fixed distance used for anything with cart in its name, and also the upper limit for the
        /// size-based distance in GapFor.
        /// </summary>
        private const float CartTwinGap = 1.95f;

        /// <summary>
        /// Set only while Duplicate spawns a twin. Capture and Duplicate both return early while it
        /// is set, so the twin is not duplicated in turn.
        /// </summary>
        private static bool spawningTwin;
        /// <summary>
        /// Hand-off from Capture to Duplicate. pendingValid is true only when Capture reached its
        /// end, and Duplicate clears all three fields whatever happens.
        /// </summary>
        private static Item pendingDef;
        private static HashSet<int> pendingIds;
        private static bool pendingValid;

        /// <summary>
        /// Reflection handles, looked up once and then reused. Both read a field named itemVolume.
        /// </summary>
        private static FieldInfo itemVolumeField;
        private static FieldInfo volumeKindField;

        /// <summary>
        /// Side axis of the volume, recorded by Capture. The two copies are placed on either side
        /// of the spawn point along it.
        /// </summary>
        private static Vector3 pendingRight = Vector3.right;

        public static void Capture(ItemVolume volume, List<Item> potentials)
        {
            // Cleared first, so any early return leaves nothing for Duplicate to act on.
            pendingValid = false;
            pendingDef = null;
            pendingIds = null;

            if (!TeamNetworking.IsMasterSession) return;
            if (!HostConfig.DuplicateForTeams) return;
            if (spawningTwin) return;
            if (volume == null || potentials == null || potentials.Count == 0) return;

            Item def = LastMatch(volume, potentials);
            if (def == null) return;

            Vector3 right = volume.transform != null ? volume.transform.right : Vector3.right;
            // A missing or near-zero axis (length under 0.1) falls back to world right, so the
            // offset still has a direction.
            if (right.sqrMagnitude < 0.01f) right = Vector3.right;
            pendingRight = right;

            pendingDef = def;
            // Snapshot of every item present before the spawn. Duplicate treats anything not in it
            // as the newly spawned item.
            HashSet<int> ids = new HashSet<int>();
            foreach (ItemAttributes attrs in UnityEngine.Object.FindObjectsOfType<ItemAttributes>())
            {
                if (attrs != null) ids.Add(attrs.GetInstanceID());
            }
            pendingIds = ids;
            pendingValid = true;
        }

        public static void Duplicate(bool spawned)
        {
            // Pending state is copied and cleared before any check, so one capture serves at most
            // one Duplicate call.
            Item def = pendingDef;
            Vector3 right = pendingRight;
            HashSet<int> before = pendingIds;
            bool captured = pendingValid;
            pendingValid = false;
            pendingDef = null;
            pendingIds = null;

            if (!captured) return;
            if (!spawned || def == null || before == null) return;
            if (!TeamNetworking.IsMasterSession || spawningTwin) return;

            ItemAttributes original = null;
            // The first item not in the snapshot is taken as the new one. If several are new, the
            // choice follows the order FindObjectsOfType returns.
            foreach (ItemAttributes attrs in UnityEngine.Object.FindObjectsOfType<ItemAttributes>())
            {
                if (attrs == null) continue;
                if (before.Contains(attrs.GetInstanceID())) continue;
                original = attrs;
                break;
            }
            if (original == null)
            {
                Plugin.Log("Shop stock: vanilla spawn not found, twin skipped");
                return;
            }

            // pos is read before the shift, so the two copies land symmetrically. With gap 0.5,
            // the original moves to pos - 0.5·right and the twin spawns at pos + 0.5·right.
            Vector3 pos = original.transform.position;
            Quaternion rot = original.transform.rotation;
            float gap = GapFor(original, right);
            original.transform.position = pos - right * gap;
            ZeroVel(original.transform);

            // Raised before spawning so the twin's own spawn is ignored. The finally block lowers
            // it on every return path.
            spawningTwin = true;
            try
            {
                // Without multiplayer the twin is a plain local instance. No ownership ids are
                // set, only tints.
                if (!SemiFunc.IsMultiplayer())
                {
                    GameObject prefab = GameInternals.ItemPrefab(def);
                    if (prefab == null)
                    {
                        Plugin.Log("Shop stock: " + GameInternals.ItemName(original) + " has no prefab, twin skipped");
                        return;
                    }
                    GameObject copy = UnityEngine.Object.Instantiate(prefab, pos + right * gap, rot);
                    PhysGrabObject po = original.GetComponentInParent<PhysGrabObject>();
                    if (po != null) TeamOwnership.Tint(po.gameObject, TeamState.Red);
                    TeamOwnership.Tint(copy, TeamState.Blue);
                    return;
                }

                // In multiplayer the twin is a Photon room object, which is created from the
                // item's resource path rather than from a prefab reference.
                string path = GameInternals.ItemResourcePath(def);
                if (string.IsNullOrEmpty(path))
                {
                    Plugin.Log("Shop stock: " + GameInternals.ItemName(original) + " has no resource path, twin skipped");
                    return;
                }
                GameObject twin = PhotonNetwork.InstantiateRoomObject(path, pos + right * gap, rot);
                if (twin == null)
                {
                    Plugin.Log("Shop stock: twin spawn failed");
                    return;
                }
                ZeroVel(twin.transform);

                PhysGrabObject originalGrab = original.GetComponentInParent<PhysGrabObject>();
                PhysGrabObject twinGrab = twin.GetComponent<PhysGrabObject>() ?? twin.GetComponentInChildren<PhysGrabObject>();
                int originalView = TeamOwnership.ViewIdOf(originalGrab);
                int twinView = TeamOwnership.ViewIdOf(twinGrab);

                // A view id of 0 skips the team, permanent and shop-stock marks and the broadcast
                // for that copy.
                if (originalView != 0)
                {
                    TeamOwnership.Set(originalView, TeamState.Red);
                    TeamOwnership.MarkPermanent(originalView);
                    TeamOwnership.MarkShopStock(originalView);
                    if (originalGrab != null) TeamOwnership.Tint(originalGrab.gameObject, TeamState.Red);
                    // Each copy's id and team go out to the other players as a pair, e.g.
                    // {originalView, 0} for the first team.
                    TeamNetworking.Instance?.BroadcastOwnership(new int[]{ originalView, TeamState.Red }, TeamNetworking.OwnershipShopStock);
                }
                if (twinView != 0)
                {
                    TeamOwnership.Set(twinView, TeamState.Blue);
                    TeamOwnership.MarkPermanent(twinView);
                    TeamOwnership.MarkShopStock(twinView);
                    if (twinGrab != null) TeamOwnership.Tint(twinGrab.gameObject, TeamState.Blue);
                    TeamNetworking.Instance?.BroadcastOwnership(new int[]{ twinView, TeamState.Blue }, TeamNetworking.OwnershipShopStock);
                }
                Plugin.LogVerbose(string.Format("Shop stock: {0} duplicated Rojo {1} / Azul {2}", GameInternals.ItemName(original), originalView, twinView));
            }
            finally
            {
                spawningTwin = false;
            }
        }

        /// <summary>
        /// Walks the candidate list from the end and returns the last definition whose itemVolume
        /// value equals the volume's own itemVolume, compared with Equals. A missing field, a
        /// reflection exception or a null kind yields null, and Capture then gives up.
        /// </summary>
        private static Item LastMatch(ItemVolume volume, List<Item> potentials)
        {
            if (itemVolumeField == null) itemVolumeField = AccessTools.Field(typeof(Item), "itemVolume");
            if (volumeKindField == null) volumeKindField = AccessTools.Field(typeof(ItemVolume), "itemVolume");
            if (itemVolumeField == null || volumeKindField == null) return null;

            object want;
            try { want = volumeKindField.GetValue(volume); }
            catch (Exception) { return null; }
            if (want == null) return null;

            for (int i = potentials.Count - 1; i >= 0; i--)
            {
                Item def = potentials[i];
                if (def == null) continue;
                object got;
                try { got = itemVolumeField.GetValue(def); }
                catch (Exception) { continue; }
                if (want.Equals(got)) return def;
            }
            return null;
        }

        private static float GapFor(ItemAttributes original, Vector3 right)
        {
            string name = GameInternals.ItemName(original) ?? "";
            // Any name containing cart, in any letter case, skips the bounds measurement and uses
            // the widest spacing.
            if (!string.IsNullOrEmpty(name) && name.ToLowerInvariant().Contains("cart"))
            {
                return CartTwinGap;
            }

            try
            {
                PhysGrabObject root = original != null ? original.GetComponentInParent<PhysGrabObject>() : null;
                Transform anchor = root != null ? root.transform : original.transform;

                Vector3 side = right;
                // Only the horizontal part of the axis counts. A nearly vertical axis returns the
                // minimum gap.
                side.y = 0f;
                if (side.sqrMagnitude < 0.01f) return TwinGap;
                side.Normalize();

                Collider[] cols = anchor.GetComponentsInChildren<Collider>();
                bool any = false;
                // The starting box is replaced by the first collider's bounds, so the anchor point
                // is not forced into the union.
                Bounds b = new Bounds(anchor.position, Vector3.zero);
                foreach (Collider c in cols)
                {
                    if (c == null) continue;
                    if (!any) { b = c.bounds; any = true; }
                    else b.Encapsulate(c.bounds);
                }
                if (!any) return TwinGap;

                Vector3 e = b.extents;
                // Half-width of the box along the axis, plus a 0.30 margin, then clamped. On axis
                // (1,0,0): extents.x 0.2 gives 0.5; 0.02 gives 0.32, which is raised to 0.35; 2
                // gives 2.3, which is capped at 1.95.
                float along = e.x * Mathf.Abs(side.x) + e.z * Mathf.Abs(side.z);
                return Mathf.Clamp(along + 0.30f, TwinGap, CartTwinGap);
            }
            catch (Exception)
            {
                return TwinGap;
            }
        }

        /// <summary>
        /// Stops every rigidbody under the root. It also stops those under the enclosing
        /// PhysGrabObject when that is a different transform. This way an object moved by setting
        /// its position keeps no velocity it had.
        /// </summary>
        private static void ZeroVel(Transform root)
        {
            if (root == null) return;
            foreach (Rigidbody rb in root.GetComponentsInChildren<Rigidbody>())
            {
                if (rb == null) continue;
                rb.velocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
            }
            PhysGrabObject po = root.GetComponentInParent<PhysGrabObject>();
            if (po == null || po.transform == root) return;
            foreach (Rigidbody rb in po.GetComponentsInChildren<Rigidbody>())
            {
                if (rb == null) continue;
                rb.velocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
            }
        }
    }
}
