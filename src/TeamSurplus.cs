namespace TeamWars;

using HarmonyLib;
using UnityEngine;
using Photon.Pun;

/// <summary>
/// Pays out an extraction point's surplus as team-owned bags. On a point
/// claimed by one team, that team gets a single bag of the whole surplus.
/// Otherwise the surplus is split between the two teams in proportion to
/// their contributions this level, one bag per team beside the spawn point.
/// </summary>
internal static class TeamSurplus
{
    /// <summary>
    /// Returns false when the surplus was spawned here, true to leave it to
    /// the vanilla spawn.
    /// </summary>
    public static bool Spawn(ExtractionPoint point)
    {
        // Only the master session spawns surplus bags; other clients leave it to the vanilla path.
        if (!TeamNetworking.IsMasterSession) return true;
        int surplus = GameInternals.ExtractionSurplus();
        if (surplus <= 0 || point == null) return true;
        Transform anchor = point.surplusSpawnTransform;
        if (anchor == null) return true;
        Vector3 pos = anchor.position;

        // A claimed point: the whole surplus goes to its owner as one bag.
        int owner = TeamExclusiveClaims.Enabled
            ? TeamExclusiveClaims.OwnerOf(point) : TeamApi.TeamNone;
        // OwnerOf may return -1 or another value for an unclaimed point, and the proportional
        // split then handles it.
        if (owner == TeamState.Red || owner == TeamState.Blue)
        {
            GameInternals.SurplusLights(point);
            var ownedBag = SpawnBag(GameInternals.SurplusPrefab(surplus),
                                    pos, owner);
            if (ownedBag == null)
            {
                Plugin.Log("Surplus: owned-check bag failed, falling back to the vanilla bag");
                // The surplus has not been cleared yet, so returning true lets the vanilla spawn
                // still pay it out.
                return true;
            }
            GameInternals.SetValuableOverride(
                ownedBag.GetComponent<ValuableObject>(), surplus);
            GameInternals.SetSpawnTorque(
                ownedBag.GetComponent<PhysGrabObject>(),
                UnityEngine.Random.insideUnitSphere * 0.05f);
            TeamHaul.Claim(ownedBag, owner, takeOwnership: false);
            var ownedView = ownedBag.GetComponent<PhotonView>();
            if (ownedView != null)
                TeamOwnership.MarkPermanent(ownedView.ViewID);
            Plugin.Log($"Surplus: {TeamLabel(owner)} owns the claimed check, " +
                       $"one bag of {surplus}");
            GameInternals.ClearExtractionSurplus();
            return false;
        }

        var contribs = TeamHaul.LevelContributions();
        int total = contribs[0] + contribs[1];
        // With no contributions from either team there is no ratio to split by, so the vanilla bag
        // takes the whole surplus.
        if (total <= 0) return true;

        GameInternals.SurplusLights(point);
        var shares = new int[TeamState.TeamSlots];
        for (int t = 0; t < TeamState.TeamSlots; t++)
            shares[t] = (int)((long)surplus * contribs[t] / total);
        int lost = surplus - shares[0] - shares[1];
        if (lost > 0)
            Plugin.Log($"Surplus split: {lost} of {surplus} lost to truncation");

        Vector3 side = anchor.right;
        // A near-zero right vector would normalize poorly, so world right stands in; y is then
        // flattened to keep the bags level.
        if (side.sqrMagnitude < 0.01f) side = Vector3.right;
        side.y = 0f;
        side = side.normalized;

        int unpaid = 0;
        for (int team = 0; team < TeamState.TeamSlots; team++)
        {
            int share = shares[team];
            // A team whose share truncates to zero gets no bag.
            if (share <= 0) continue;
            // The bags sit 0.6 units to either side of the anchor so the two teams' bags do not
            // spawn inside each other.
            Vector3 at = pos + side * (team == TeamState.Red ? -0.6f : 0.6f);
            var bag = SpawnBag(GameInternals.SurplusPrefab(share), at, team);
            if (bag == null)
            {
                Plugin.Log($"Surplus split: no bag spawned for {TeamLabel(team)} " +
                           $"(share {share})");
                unpaid += share;
                continue;
            }
            GameInternals.SetValuableOverride(bag.GetComponent<ValuableObject>(), share);
            GameInternals.SetSpawnTorque(
                bag.GetComponent<PhysGrabObject>(),
                UnityEngine.Random.insideUnitSphere * 0.05f);
            TeamHaul.Claim(bag, team, takeOwnership: false);
            var view = bag.GetComponent<PhotonView>();
            if (view != null) TeamOwnership.MarkPermanent(view.ViewID);
            Plugin.Log($"Surplus split: {TeamLabel(team)} gets {share} of {surplus}");
        }
        // Set only after the split spawns, so the vanilla spawn cannot pay the surplus out a
        // second time; a share whose bag failed is left to the vanilla bag, as on a claimed check.
        GameInternals.SetExtractionSurplus(unpaid);
        return unpaid > 0;
    }

    /// <summary>
    /// Spawns a surplus bag from the given prefab: in multiplayer as a room
    /// object through "Valuables/<name>", in singleplayer as a plain instance.
    /// </summary>
    private static GameObject SpawnBag(GameObject prefab, Vector3 position, int team)
    {
        if (prefab == null)
        {
            Plugin.Log("Surplus split: the vanilla surplus prefab is missing");
            return null;
        }
        // Room objects stay in the room even if the spawning client leaves.
        if (SemiFunc.IsMultiplayer())
            return PhotonNetwork.InstantiateRoomObject(
                "Valuables/" + prefab.name, position, Quaternion.identity, 0);
        return UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
    }

    private static string TeamLabel(int team) => team == TeamState.Red ? "Rojo" : "Azul";
}
