/*
 * Keeps a small team-colored crown on the head of each player whose team is red or blue, and
 * refreshes it about once per second. Poll drives everything. It rate-limits itself and strips all
 * crowns when the feature is off. Otherwise it walks the avatar list, calls EnsureMarker for each
 * eligible avatar, then sweeps away crowns whose avatar was not eligible this pass. The markers
 * dictionary is the shared state that RemoveMarker, EnsureMarker and StripAll keep in step with
 * the scene objects they build or destroy, and one lazily built material per team is shared by
 * every crown.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace TeamWars
{
    // Draws a red "king" crown over the head of every player on the red team and a blue
    // crown over every player on the blue team, so a team is readable at a glance.
    internal static class TeamCrowns
    {
        /// <summary>
        /// Used for the crown root's name and again by RemoveMarker's Transform.Find, so renaming
        /// it stops untracked crowns from being found and destroyed.
        /// </summary>
        private const string MarkerName = "TeamWars_TeamCrown";
        private const float PollSeconds = 1f;
        // Height above the head attach point.
        private const float CrownHeight = 0.364f;

        /// <summary>
        /// Avatar to crown root; either side can be destroyed by Unity underneath it, which the
        /// Unity null checks in Poll and EnsureMarker catch.
        /// </summary>
        private static readonly Dictionary<PlayerAvatar, GameObject> markers =
            new Dictionary<PlayerAvatar, GameObject>();

        /// <summary>
        /// Time.time from which Poll does work again; 0 lets the next call run immediately.
        /// </summary>
        private static float nextPoll;
        private static Material redMaterial;
        private static Material blueMaterial;

        public static void Poll()
        {
            if (Time.time < nextPoll)
                return;
            // For example, a run at t=10.2 sets 11.2, and every call before that returns at once.
            nextPoll = Time.time + PollSeconds;

            // A missing config entry counts as off; StripAll resets nextPoll to 0, so while off
            // this branch runs on every call.
            if (TeamGate.Disabled || ConfigSettings.TeamCrowns == null || !ConfigSettings.TeamCrowns.Value)
            {
                StripAll();
                return;
            }

            List<PlayerAvatar> avatars;
            try
            {
                // If the list cannot be read, existing crowns are left as they are and, since
                // nextPoll is already advanced, the next try comes a second later.
                avatars = SemiFunc.PlayerGetList();
            }
            catch (Exception)
            {
                return;
            }

            // Avatars that should keep a crown this pass; the sweep below removes every tracked
            // crown not in this set.
            HashSet<PlayerAvatar> marked = new HashSet<PlayerAvatar>();
            if (avatars != null)
            {
                foreach (PlayerAvatar avatar in avatars)
                {
                    // A failure on one avatar is swallowed so the rest are still handled; that
                    // avatar stays unmarked, so the sweep removes its crown.
                    try
                    {
                        if (avatar == null || avatar.transform == null)
                            continue;

                        PhotonView view = avatar.photonView;
                        // With no PhotonView the team is looked up for actor -1.
                        int team = TeamState.GetTeam(view != null ? view.OwnerActorNr : -1);
                        if (team != TeamState.Red && team != TeamState.Blue)
                        {
                            RemoveMarker(avatar);
                            continue;
                        }

                        if (GameInternals.IsPlayerDisabled(avatar))
                        {
                            RemoveMarker(avatar);
                            continue;
                        }

                        marked.Add(avatar);
                        EnsureMarker(avatar, team);
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            // Keys are gathered first because removing entries while enumerating the dictionary
            // throws.
            List<PlayerAvatar> stale = new List<PlayerAvatar>();
            foreach (KeyValuePair<PlayerAvatar, GameObject> item in markers)
            {
                // Unity's overloaded == makes destroyed avatars and crowns compare equal to null,
                // so they are swept too.
                if (item.Key == null || item.Value == null || !marked.Contains(item.Key))
                    stale.Add(item.Key);
            }
            foreach (PlayerAvatar avatar in stale)
                RemoveMarker(avatar);
        }

        public static void StripAll()
        {
            foreach (KeyValuePair<PlayerAvatar, GameObject> item in markers)
            {
                if (item.Value != null)
                    UnityEngine.Object.Destroy(item.Value);
            }
            markers.Clear();
            nextPoll = 0f;
        }

        private static void EnsureMarker(PlayerAvatar avatar, int team)
        {
            GameObject marker;
            // Also true when the stored crown was destroyed elsewhere, since it then compares
            // equal to null.
            if (!markers.TryGetValue(avatar, out marker) || marker == null)
            {
                RemoveMarker(avatar);
                marker = BuildMarker(avatar, team);
                if (marker == null)
                    return;
                markers[avatar] = marker;
            }
            else if (marker.transform.parent == null)
            {
                // A crown that exists but has lost its parent no longer follows the avatar, so it
                // is replaced.
                RemoveMarker(avatar);
                marker = BuildMarker(avatar, team);
                if (marker == null)
                    return;
                markers[avatar] = marker;
            }

            // Repainting on every pass lets a team change recolor an existing crown without
            // rebuilding it.
            Paint(marker, TeamMaterial(team));
        }

        private static void RemoveMarker(PlayerAvatar avatar)
        {
            GameObject marker;
            if (markers.TryGetValue(avatar, out marker))
            {
                markers.Remove(avatar);
                if (marker != null)
                    UnityEngine.Object.Destroy(marker);
                return;
            }

            if (avatar == null)
                return;

            // Untracked case: looks for a leftover crown as a direct child of the same transform
            // BuildMarker would have used, and destroys only the first match.
            PlayerAvatarVisuals visuals = avatar.playerAvatarVisuals;
            Transform head = visuals != null ? visuals.attachPointTopHeadMiddle : null;
            Transform root = head != null ? head : avatar.transform;
            if (root != null)
            {
                Transform existing = root.Find(MarkerName);
                if (existing != null)
                {
                    UnityEngine.Object.Destroy(existing.gameObject);
                }
            }
        }

        private static GameObject BuildMarker(PlayerAvatar avatar, int team)
        {
            PlayerAvatarVisuals visuals = avatar.playerAvatarVisuals;
            Transform parent = visuals != null ? visuals.attachPointTopHeadMiddle : null;
            if (parent == null)
            {
                parent = avatar.transform;
            }

            if (parent == null)
                return null;

            Material material = TeamMaterial(team);
            // Without a material no crown is made; EnsureMarker then stores nothing, so the next
            // poll tries again.
            if (material == null)
                return null;

            GameObject marker = new GameObject(MarkerName);
            marker.transform.SetParent(parent, false);
            // SetParent with false keeps these values local, so the crown sits 0.364 units above
            // the parent's origin along its up axis.
            marker.transform.localPosition = Vector3.up * CrownHeight;
            marker.transform.localRotation = Quaternion.identity;
            marker.transform.localScale = Vector3.one;

            // Unity's cylinder is 2 units tall and 1 wide, so this band is 0.18 wide and 0.12
            // tall, spanning y from -0.06 to 0.06.
            AddPart(marker.transform, PrimitiveType.Cylinder, new Vector3(0.18f, 0.06f, 0.18f), Vector3.zero,
                material);

            // Four 0.1-tall spikes centred at y 0.075 span 0.025 to 0.125, rising out of the band
            // top at its four diagonal corners.
            Vector3 spikeScale = new Vector3(0.045f, 0.10f, 0.045f);
            float spike = 0.07f;
            float spikeY = 0.075f;
            AddPart(marker.transform, PrimitiveType.Cube, spikeScale, new Vector3(spike, spikeY, spike),
                material);
            AddPart(marker.transform, PrimitiveType.Cube, spikeScale, new Vector3(-spike, spikeY, spike),
                material);
            AddPart(marker.transform, PrimitiveType.Cube, spikeScale, new Vector3(spike, spikeY,
                -spike), material);
            AddPart(marker.transform, PrimitiveType.Cube, spikeScale, new Vector3(-spike, spikeY,
                -spike),
                material);

            // Only the local player's crown is moved, and only when a layer with that name exists.
            if (GameInternals.IsLocalAvatar(avatar))
            {
                int layer = LayerMask.NameToLayer("PlayerVisuals");
                if (layer >= 0)
                    SetLayerRecursive(marker.transform, layer);
            }

            return marker;
        }

        private static void AddPart(Transform root, PrimitiveType type, Vector3 localScale,
            Vector3 localPosition, Material material)
        {
            GameObject part = GameObject.CreatePrimitive(type);
            part.name = "TeamWars_Part";
            part.tag = "Untagged";

            // The primitive's collider is removed so the crown has no physics presence on the
            // avatar.
            Collider collider = part.GetComponent<Collider>();
            if (collider != null)
                UnityEngine.Object.Destroy(collider);

            part.transform.SetParent(root, false);
            part.transform.localPosition = localPosition;
            part.transform.localRotation = Quaternion.identity;
            part.transform.localScale = localScale;

            MeshRenderer renderer = part.GetComponent<MeshRenderer>();
            if (renderer != null)
            {
                // sharedMaterial assigns the cached material itself rather than a per-renderer
                // copy.
                renderer.sharedMaterial = material;
            }
        }

        private static void Paint(GameObject marker, Material material)
        {
            if (marker == null || material == null)
                return;

            MeshRenderer[] renderers = marker.GetComponentsInChildren<MeshRenderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                // Assignment happens only when the material differs, so repeated polls change
                // nothing on an already painted crown.
                if (renderers[i] != null && renderers[i].sharedMaterial != material)
                    renderers[i].sharedMaterial = material;
            }
        }

        private static void SetLayerRecursive(Transform root, int layer)
        {
            root.gameObject.layer = layer;
            foreach (Transform child in root)
                SetLayerRecursive(child, layer);
        }

        private static Material TeamMaterial(int team)
        {
            if (team == TeamState.Red)
            {
                if (redMaterial == null)
                    redMaterial = BuildMaterial(new Color(0.85f, 0.12f, 0.12f));
                return redMaterial;
            }

            // Any team other than Red gets blue; Poll passes only Red or Blue here.
            if (blueMaterial == null)
                blueMaterial = BuildMaterial(new Color(0.15f, 0.40f, 0.95f));
            return blueMaterial;
        }

        private static Material BuildMaterial(Color color)
        {
            // If this returns null, the cache stays null and later calls try again, with no crowns
            // built meanwhile.
            Shader standard = Shader.Find("Standard");
            if (standard == null)
                return null;

            Material material = new Material(standard);
            // Hidden from the hierarchy and never saved with a scene.
            material.hideFlags = HideFlags.HideAndDontSave;
            material.color = color;
            if (material.HasProperty("_EmissionColor"))
            {
                // Emission is 60% of the base color, for example red becomes (0.51, 0.072, 0.072),
                // so crowns stay visible in dim light.
                material.SetColor("_EmissionColor", color * 0.6f);
                material.EnableKeyword("_EMISSION");
            }
            return material;
        }
    }
}
