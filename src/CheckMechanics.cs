/*
 * Round intake is trimmed to its caps when an extraction point enters Extracting and just before
 * either haul-destroy routine runs. On the master with exclusive claims, a prefix on
 * HurtCollider.EnemyHurt works out which team caused each enemy hit and records it with TeamSouls.
 * Both routines do nothing while TeamGate.Disabled is set.
 */
using HarmonyLib;
using Photon.Pun;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

#nullable enable

namespace TeamWars;

[HarmonyPatch(typeof(ExtractionPoint), nameof(ExtractionPoint.StateSet))]
internal static class CheckTrimStatePatch
{
    private static void Postfix(ExtractionPoint __instance, ExtractionPoint.State newState)
    {
        if (TeamGate.Disabled)
        {
            return;
        }
        // The state is compared by name against Extracting.
        if (newState.ToString() != nameof(ExtractionPoint.State.Extracting))
        {
            return;
        }
        TeamRound.TrimIntakeToCaps();
    }
}

[HarmonyPatch(typeof(ExtractionPoint), "DestroyTheFirstPhysObjectsInHaulList")]
internal static class CheckTrimFirstPatch
{
    private static void Prefix()
    {
        if (TeamGate.Disabled)
        {
            return;
        }
        TeamRound.TrimIntakeToCaps();
    }
}

[HarmonyPatch(typeof(ExtractionPoint), "DestroyAllPhysObjectsInHaulList")]
internal static class CheckTrimAllPatch
{
    private static void Prefix()
    {
        if (TeamGate.Disabled)
        {
            return;
        }
        TeamRound.TrimIntakeToCaps();
    }
}

[HarmonyPatch(typeof(HurtCollider), "EnemyHurt")]
internal static class EnemyHurtSoulPatch
{
    /// <summary>
    /// Private HurtCollider fields are looked up through reflection on first use and cached.
    /// </summary>
    private static FieldInfo? causingField;
    private static FieldInfo? causingOverrideField;
    private static FieldInfo? parentObjectField;

    private static void Prefix(HurtCollider __instance, Enemy _enemy)
    {
        if (TeamGate.Disabled || !TeamExclusiveClaims.Enabled || !TeamNetworking.IsMasterSession)
        {
            return;
        }
        if (__instance == null || _enemy == null)
        {
            return;
        }
        // Any exception is swallowed, and the prefix returns void, so the game's own EnemyHurt
        // still runs.
        try
        {
            int team = AttackerTeam(__instance);
            // Only Red or Blue hits are recorded, keyed by the enemy's Unity instance id.
            if (team == TeamState.Red || team == TeamState.Blue)
            {
                TeamSouls.NoteHit(_enemy.GetInstanceID(), team);
            }
        }
        catch (System.Exception)
        {
        }
    }

    // The hurting player comes from the override field, then the regular one, and falls back
    // to whoever delivered the parent physics object.
    private static int AttackerTeam(HurtCollider collider)
    {
        // A null causingField marks the first call, and all three fields are resolved together.
        if (causingField == null)
        {
            causingField = AccessTools.Field(typeof(HurtCollider), "playerCausingHurt");
            causingOverrideField = AccessTools.Field(typeof(HurtCollider), "playerCausingHurtOverride");
            parentObjectField = AccessTools.Field(typeof(HurtCollider), "parentPhysGrabObject");
        }
        PlayerAvatar? causing = causingOverrideField?.GetValue(collider) as PlayerAvatar
            ?? causingField?.GetValue(collider) as PlayerAvatar;
        int team = AvatarTeam(causing);
        if (team == TeamState.Red || team == TeamState.Blue)
        {
            return team;
        }
        // With no team from either causing field, the team comes from whoever delivered the hurt
        // collider's parent physics object.
        return AvatarTeam(GameInternals.Deliverer(parentObjectField?.GetValue(collider) as PhysGrabObject));
    }

    private static int AvatarTeam(PlayerAvatar? avatar)
    {
        if (avatar == null || avatar.photonView == null)
        {
            return TeamApi.TeamNone;
        }
        // The team is looked up by the avatar's Photon owner actor number. A missing avatar or
        // view gives TeamNone.
        return TeamState.GetTeam(avatar.photonView.OwnerActorNr);
    }
}
