using System.Collections.Generic;
using UnityEngine;
namespace TeamWars {
	// Soul orbs: remembers which team last hit each enemy, and pins the orb it drops to the killer's team. The pin only
	// counts while that team is done with its own objective; otherwise the orb stays a normal orb.
	internal static class TeamSouls {
		private const float HitMemorySeconds = 60f;

		public static void Forget() { hits.Clear(); owners.Clear(); }

		public static void NoteHit(int enemyId, int team) {
			if (enemyId == 0 || (team != TeamState.Red && team != TeamState.Blue)) { return; }
			// The dictionary is pruned only once it grows past 512. If more than 512 entries are
			// still fresh, it is cleared outright and those enemies lose their last hitter.
			if (hits.Count > 512) { PruneHits(); }
			// A later hit overwrites the record, so the last team to hit an enemy counts as its
			// killer.
			hits[enemyId] = new HitRec { Team = team, Time = Time.time };
		}

		public static int KillerOf(int enemyId) {
			HitRec rec;
			if (enemyId == 0 || !hits.TryGetValue(enemyId, out rec)) { return TeamApi.TeamNone; }
			// Stale entries are removed when they are read, as well as in PruneHits.
			if (Time.time - rec.Time > HitMemorySeconds) { hits.Remove(enemyId); return TeamApi.TeamNone; }
			return rec.Team;
		}

		private static void PruneHits() {
			float now = Time.time;
			List<int> old = new List<int>();
			foreach (KeyValuePair<int, HitRec> pair in hits) { if (now - pair.Value.Time > HitMemorySeconds) { old.Add(pair.Key); } }
			foreach (int id in old) { hits.Remove(id); }
			if (hits.Count > 512) { hits.Clear(); }
		}

		// True when this GameObject is a soul orb, recognised by its name starting with "Enemy Valuable".
		public static bool IsSoulOrb(GameObject target) {
			if (target == null) { return false; }
			return target.name.StartsWith("Enemy Valuable");
		}

		// Records the killer's team as the orb's owner. If that team is already done, the orb is claimed for it at once.
		public static void PinSoul(GameObject soul, int killerTeam) {
			if (soul == null || !IsSoulOrb(soul)) { return; }
			if (killerTeam != TeamState.Red && killerTeam != TeamState.Blue) { return; }
			// Instance ids belong to this process, so each client keeps its own owners map.
			owners[soul.GetInstanceID()] = killerTeam;
			// An orb pinned while its team is not done stays in owners. OwnerOf reports it once
			// that team becomes done, but Claim is not called for it then.
			if (TeamExclusiveClaims.TeamDone(killerTeam)) {
				TeamHaul.Claim(soul, killerTeam, true);
				Plugin.Log("Soul orb: " + soul.name + " owned by " + (killerTeam == TeamState.Red ? "Rojo" : "Azul") + " (killer's team done, counts anywhere)");
			} else {
				Plugin.LogVerbose("Soul orb: " + soul.name + " killed by " + (killerTeam == TeamState.Red ? "Rojo" : "Azul") + " (team not done yet, normal credit)");
			}
		}

		// The team that owns this orb, or -1: only with exclusive claims enabled, and only while the owning team is done.
		public static int OwnerOf(GameObject target) {
			if (target == null || !TeamExclusiveClaims.Enabled || !IsSoulOrb(target)) { return TeamApi.TeamNone; }
			int owner;
			if (!owners.TryGetValue(target.GetInstanceID(), out owner)) { return TeamApi.TeamNone; }
			// A recorded owner is reported only while that team is done. If the team stops being
			// done, the orb becomes unowned again and its entry is kept.
			if ((owner == TeamState.Red || owner == TeamState.Blue) && TeamExclusiveClaims.TeamDone(owner)) { return owner; }
			return TeamApi.TeamNone;
		}

		public static void Drop(GameObject target) {
			if (target == null) { return; }
			owners.Remove(target.GetInstanceID());
		}

		// True when an owner is recorded for this orb. Local state, so it answers on every client.
		public static bool IsPinned(GameObject target) {
			return target != null && owners.ContainsKey(target.GetInstanceID());
		}

		private sealed class HitRec { public int Team; public float Time; }
		private static readonly Dictionary<int, HitRec> hits = new Dictionary<int, HitRec>();
		private static readonly Dictionary<int, int> owners = new Dictionary<int, int>();
	}
}
