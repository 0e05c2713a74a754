using System;
using System.Collections.Generic;
using UnityEngine;

namespace TeamWars
{
    // -----------------------------------------------------------------
    // The ROUND clock and victory: who has won when the round closes.
    //
    //  * The clock starts when the round ARMS, so the generation
    //    animation does not count.
    //    Duration = MinTimeBaseMinutes + MinTimePerModuleMinutes x modules.
    //  * A side's goal is a percentage of the level total, scaled by
    //    its share of the living crew and capped by what is still on
    //    the map.
    //  * Each check point goes to the side that delivered the larger
    //    fraction of its own goal; the round goes to the side with more
    //    check points, and a draw awards nothing.
    // -----------------------------------------------------------------
    internal static class TeamRound
    {
        // The goal announced as the check point's requirement -- the higher of
        // the two team goals, 0 when there is no run to judge.
        public static int CheckGoal()
        {
            if (RunManager.instance == null || !SemiFunc.RunIsLevel())
                return 0;
            return Mathf.Max(TeamState.Goal[0], TeamState.Goal[1]);
        }

        // Arms the round clock for the level about to generate: the dwell
        // grows with the size of the run.
        public static void Arm()
        {
            // A reset to -1 forces the first goal of the new level to be announced, even if it
            // equals the last level's goal.
            appliedCheckGoal = -1;
            ForgetCheckPoints();
            ForgetIntakeCache();

            int reported = GameInternals.ModuleCount();
            float minutes = HostConfig.MinTimeBaseMinutes
                          + HostConfig.MinTimePerModuleMinutes * reported;
            // The deadline uses scaled game time, so a pause or a timescale change stretches it.
            TeamState.CloseDeadline = UnityEngine.Time.time + minutes * 60f;
            Plugin.Log($"Round clock: {minutes:F1} min for {reported} module(s)");
        }

        public static float SecondsUntilOpen()
        {
            return Mathf.Max(0f, TeamState.CloseDeadline - UnityEngine.Time.time);
        }

        // Whether the round may close now; reason says why not.
        public static bool CanClose(out string reason)
        {
            if (RunManager.instance == null || !SemiFunc.RunIsLevel())
            {
                reason = null;
                return true;
            }

            // Anyone still alive and not back inside the truck keeps the round
            // in the level, until the deadline plus the grace has passed.
            if (PlayersOutside() > 0 && UnityEngine.Time.time < TeamState.CloseDeadline + HostConfig.CloseGraceMinutes * 60f)
            {
                reason = "hay jugadores vivos fuera del camión";
                return false;
            }
            // A cleared check closes at once.
            if (GameInternals.CheckComplete())
            {
                reason = null;
                return true;
            }
            // Nothing to judge: no side is ahead on points.
            if (Winner() == TeamApi.TeamNone)
            {
                reason = null;
                return true;
            }
            float left = SecondsUntilOpen();
            if (left > 0f)
            {
                // Minutes and zero-padded seconds: 125.4 s left shows as 2:05.
                reason = $"faltan {Mathf.FloorToInt(left / 60f)}:{Mathf.FloorToInt(left % 60f):00}";
                return false;
            }
            reason = null;
            return true;
        }

        // Players who are alive (never count the dead or disabled) and NOT back
        // inside the truck.
        public static int PlayersOutside()
        {
            List<PlayerAvatar> all = SemiFunc.PlayerGetList();
            if (all == null)
                return 0;
            int outside = 0;
            foreach (PlayerAvatar player in all)
            {
                if (player == null || GameInternals.IsPlayerDisabled(player))
                    continue;
                if (GameInternals.IsInTruck(player.RoomVolumeCheck))
                    continue;
                outside++;
            }
            return outside;
        }

        // True when the team has no living member left.
        public static bool TeamWiped(int team)
        {
            int living = 0;
            List<PlayerAvatar> all = SemiFunc.PlayerGetList();
            // A null player list counts as wiped for every team.
            if (all == null)
                return true;
            foreach (PlayerAvatar player in all)
            {
                if (player == null || player.photonView == null)
                    continue;
                if (TeamState.GetTeam(player.photonView.OwnerActorNr) != team)
                    continue;
                if (GameInternals.IsPlayerDisabled(player))
                    continue;
                living++;
            }
            return living == 0;
        }

        public static int Winner()
        {
            // A tie, including 0-0, returns -1, so Close awards no round.
            if (TeamState.Points[0] == TeamState.Points[1])
                return TeamApi.TeamNone;
            return TeamState.Points[0] > TeamState.Points[1] ? TeamState.Red : TeamState.Blue;
        }

        // True once the team has collected its percentage of the level's value.
        public static bool GoalMet(int team)
        {
            return TeamState.Goal[team] > 0
                   && TeamState.Haul[team] >= TeamState.Goal[team];
        }

        // One round point to whichever side collected the larger FRACTION of its
        // own goal during the check. Each team's delivery is divided by its own
        // goal, so the comparison is fair even with different team sizes.
        //
        // True when a check point WAS judged; false when nothing was collected.
        // A draw is `true` with no point awarded.
        public static bool AwardCheckPoint(int deltaRed, int deltaBlue)
        {
            // Both deltas at or below zero means nothing was delivered, and the caller should not
            // count a judged check.
            if (deltaRed <= 0 && deltaBlue <= 0)
                return false;
            int goalRed = TeamState.Goal[0];
            int goalBlue = TeamState.Goal[1];
            // A side with a zero goal scores a fraction of 0. It can only win the point if the
            // other fraction is negative.
            float fracRed = goalRed > 0 ? (float)deltaRed / goalRed : 0f;
            float fracBlue = goalBlue > 0 ? (float)deltaBlue / goalBlue : 0f;
            int scorer = fracRed == fracBlue ? TeamApi.TeamNone : (fracRed > fracBlue ? TeamState.Red : TeamState.Blue);
            if (scorer == TeamState.Red || scorer == TeamState.Blue)
            {
                TeamState.Points[scorer]++;
                Plugin.Log(string.Format(
                    "Check point: {0} (Rojo {1}/{2}={3:P0}  Azul {4}/{5}={6:P0})",
                    scorer == TeamState.Red ? "Rojo" : "Azul",
                    deltaRed, goalRed, fracRed, deltaBlue, goalBlue, fracBlue));
            }
            else
            {
                Plugin.Log(string.Format(
                    "Check point: draw, no point (Rojo {0}/{1}  Azul {2}/{3})",
                    deltaRed, goalRed, deltaBlue, goalBlue));
            }
            return true;
        }

        // Number of checks in the level: the game's own count, falling back to
        // the check points found in the scene.
        internal static int CheckTotal()
        {
            int total = GameInternals.ExtractionPointTotal();
            if (total <= 0)
                total = CheckPoints().Length;
            return total;
        }

        internal static bool IsLastCheck()
        {
            int total = CheckTotal();
            // A total of 1 or less always counts as the last check. Otherwise the check is last
            // once all but one are completed.
            return total <= 1 || GameInternals.CompletedCheckCount() >= total - 1;
        }

        // Living crew count per team for the current run.
        public static int LivingCount(int team)
        {
            TeamState.LivingCounts(out int red, out int blue);
            return team == TeamState.Red ? red : team == TeamState.Blue ? blue : 0;
        }

        // Wiped flags read by the haul filter.
        public static void RefreshWipedFlags()
        {
            TeamState.LivingCounts(out int red, out int blue);
            wipedRedCache = red == 0;
            wipedBlueCache = blue == 0;
        }

        public static bool WipedFilter(int team)
            => team == TeamState.Red ? wipedRedCache : wipedBlueCache;


        // ---------------------------------------------------------------
        // The team goals. The level is split between the two teams in
        // PROPORTION TO THEIR LIVING CREW, so losing players lowers a
        // team's goal:
        //
        //     2 v 2  ->  50% / 50%        |  3 v 1  ->  75% / 25%
        //
        // The denominator is the larger of the starters and the living,
        // and never below 2.
        //
        // Each side's goal is capped by the value still on the map plus
        // its own haul, and by the per-check ceiling.
        // ---------------------------------------------------------------
        public static void RecalculateGoals()
        {
            int starters = TeamState.StartPlayers[0] + TeamState.StartPlayers[1];
            TeamState.LivingCounts(out int red, out int blue);
            // Floor of 2 keeps a lone survivor's goal from doubling. With 3 starters of whom 1 is
            // alive, the denominator stays 3, so that side gets 2 x 1/3 of the fraction and not
            // the full doubled share.
            int denominator = Mathf.Max(starters, red + blue, 2);

            // The base percentage of the level total, divided by the spawn
            // divisor, scaled by the goal multiplier and spread over the checks.
            float goalMultiplier = Mathf.Max(0f, HostConfig.TeamGoalMultiplier);
            int checkCount = Mathf.Max(1, CheckTotal());
            // Worked example: base 50%, level total 20000, divisor 1, multiplier 1, 4 checks gives
            // a fraction of 2500. In a 2 v 2 each side's goal is then 2 x 2500 x 2/4 = 2500.
            float fraction = HostConfig.TeamGoalBasePercent / 100f
                             * TeamState.LevelTotal / SpawnDivisor()
                             * goalMultiplier / checkCount;
            // Value not yet hauled by either side. Adding back a side's own haul means its goal
            // never drops below what it already holds because the other side emptied the map.
            int useful = TeamState.LevelTotal - TeamState.Haul[0] - TeamState.Haul[1];
            int ceiling = CheckCountCeiling();

            // The outer Max(0, ...) guards against a negative useful value when the hauls exceed
            // the recorded level total.
            TeamState.Goal[0] = Mathf.Max(0, Mathf.Min(Mathf.Min(
                (int)(2f * fraction * red / denominator), useful + TeamState.Haul[0]), ceiling));
            TeamState.Goal[1] = Mathf.Max(0, Mathf.Min(Mathf.Min(
                (int)(2f * fraction * blue / denominator), useful + TeamState.Haul[1]), ceiling));

            // Re-announce to the consoles in case the goal changed.
            ApplyCheckGoal(Mathf.Max(TeamState.Goal[0], TeamState.Goal[1]));
        }

        // The divisor applied to the level's value, never below 1.
        public static float SpawnDivisor()
        {
            return Mathf.Max(1f, HostConfig.ValuableMultiplier);
        }

        // Largest intake a side may hold in one check; 0 means no cap. The last
        // check stays uncapped so the final route can finish the level.
        internal static int CheckIntakeCap(int team)
        {
            if (IsLastCheck() || TeamState.LevelTotal <= 0)
                return 0;
            if (team != TeamState.Red && team != TeamState.Blue)
                return 0;
            // A side that is the last one still able to deliver under exclusive claims is not
            // capped, so it can finish the level.
            if (TeamExclusiveClaims.Enabled
                && TeamExclusiveClaims.IsLastDeliverableTeam(team))
                return 0;
            // A percentage cap of 0 deliberately turns the limit off.
            float percent = HostConfig.CheckIntakeMaxPercent;
            if (percent <= 0f)
                return 0;
            // The cap is never below the side's own goal, so a low percentage cannot make the goal
            // unreachable in one check.
            return Mathf.Max((int)(percent / 100f * TeamState.LevelTotal / SpawnDivisor()),
                             TeamState.Goal[team]);
        }

        // Pushes every side's haul in each check back to its intake cap by
        // taking the surplus off the haul list and leaving it in the tray.
        // Master-only.
        internal static void TrimIntakeToCaps()
        {
            if (!TeamNetworking.IsMasterSession)
                return;
            if (RunManager.instance == null || !SemiFunc.RunIsLevel())
                return;
            RoundDirector director = RoundDirector.instance;
            var list = director != null ? director.dollarHaulList : null;
            if (list == null)
                return;
            for (int team = 0; team < TeamState.TeamSlots; team++)
            {
                int cap = CheckIntakeCap(team);
                if (cap <= 0)
                    continue;
                foreach (ExtractionPoint point in CheckPoints())
                {
                    if (point == null || GameInternals.IsShopCheck(point))
                        continue;
                    var ids = new List<int>();
                    var values = new List<int>();
                    var objects = new List<GameObject>();
                    CollectTeamIntake(list, team, point, ids, values, objects);
                    // What the side already gave to this check's running extraction counts against its cap.
                    int given = TeamHaul.GivenForTeamInCheck(team, point);
                    int total = given;
                    foreach (int value in values)
                        total += value;
                    // With no collected entries there is nothing to park, even when the totals
                    // disagree.
                    if (total <= cap || ids.Count == 0) continue;
                    // Keep the highest-value subset that fits the cap, send the
                    // rest back to the tray.
                    var keep = BestKeepSubset(values, Mathf.Max(0, cap - given));
                    int parked = 0, kept = 0;
                    for (int i = 0; i < ids.Count; i++)
                    {
                        if (keep.Contains(i))
                            kept += values[i];
                        else
                        {
                            GameObject obj = objects[i];
                            // Only entries still in the haul list are parked, so an object removed
                            // elsewhere is neither counted nor vetoed twice.
                            if (list.Contains(obj))
                            {
                                list.Remove(obj);
                                ValuableObject valuable = obj.GetComponent<ValuableObject>();
                                // The check latch is cleared so the parked valuable can be judged
                                // again if it re-enters a check.
                                if (valuable != null)
                                    GameInternals.ClearCheckLatch(valuable);
                                TeamHaul.ForgetPending(ids[i]);
                                TeamHaul.NoteVetoed(obj, team);
                                parked += values[i];
                            }
                        }
                    }
                    if (parked > 0)
                        Plugin.Log($"Check trim: {(team == TeamState.Red ? "Rojo" : "Azul")} over {total}/{cap} in {((UnityEngine.Object)point).name}, kept {kept}, left {parked} in the tray");
                }
            }
        }

        // Whether a newcomer of the given value still fits the team's intake cap
        // at this check alongside what is already there.
        internal static bool AdmitsNewcomer(int team, ExtractionPoint point,
                                            int newcomerId, int entering)
        {
            if (team != TeamState.Red && team != TeamState.Blue)
                return true;
            int cap = CheckIntakeCap(team);
            if (cap <= 0) return true;
            // What the side already gave to this check's running extraction counts against its
            // cap: a newcomer that does not fit beside it is refused.
            int given = TeamHaul.GivenForTeamInCheck(team, point);
            if (given > 0 && given + entering > cap) return false;
            cap -= given;
            RoundDirector director = RoundDirector.instance;
            var list = director != null ? director.dollarHaulList : null;
            if (list == null) return true;
            var ids = new List<int>();
            var values = new List<int>();
            var objects = new List<GameObject>();
            CollectTeamIntake(list, team, point, ids, values, objects);
            // Cache the judgement on the inputs that produced it (cap and the
            // competing queue): admission runs per item, and the subset search
            // is not cheap.
            int digest = cap;
            // The digest folds the cap and every competing (id, value) pair with factor 31.
            // Integer overflow simply wraps, since the project does not compile as checked. Any
            // change to the queue or the cap produces a fresh judgement.
            digest = digest * 31 + ids.Count;
            for (int i = 0; i < ids.Count; i++)
            {
                digest = digest * 31 + ids[i];
                digest = digest * 31 + values[i];
            }
            // Instance id 0 stands for a null check, so every null-point query shares one cache
            // slot per team and newcomer.
            int checkId = point != null ? ((UnityEngine.Object)point).GetInstanceID() : 0;
            var cacheKey = (team, checkId, newcomerId);
            if (intakeCache.TryGetValue(cacheKey, out var cached)
                && cached.Item1 == digest && cached.Item2 == entering)
                return cached.Item3;
            // The newcomer goes last, so it is admitted only if index Count-1 survives in the best
            // subset.
            ids.Add(newcomerId);
            values.Add(entering);
            var keep = BestKeepSubset(values, cap);
            bool admitted = keep.Contains(ids.Count - 1);
            // The cache is wiped wholesale past 256 entries rather than evicted, which bounds
            // memory during long levels.
            if (intakeCache.Count > 256)
                intakeCache.Clear();
            intakeCache[cacheKey] = (digest, entering, admitted);
            return admitted;
        }

        internal static void ForgetIntakeCache()
        {
            intakeCache.Clear();
        }

        // A team's side of ONE check's haul: every valuable in the haul list
        // inside the check whose owner is not stamped and whose previewed team
        // is this one, plus the item-valuable boxes inside the check previewed
        // for this team. ids/values/objects are caller-supplied outputs.
        private static void CollectTeamIntake(
            System.Collections.Generic.List<UnityEngine.GameObject> list, int team,
            ExtractionPoint point,
            System.Collections.Generic.List<int> ids,
            System.Collections.Generic.List<int> values,
            System.Collections.Generic.List<UnityEngine.GameObject> objects)
        {
            foreach (UnityEngine.GameObject entry in list)
            {
                if (entry == null) continue;
                ValuableObject valuable = entry.GetComponent<ValuableObject>();
                if (valuable == null
                    || !GameInternals.IsInExtraction(valuable)
                    || !GameInternals.IsInCheck(point, valuable))
                    continue;
                // Items stamped with a team owner (0 or 1) are skipped here and are not counted
                // against either side's cap.
                int owner = TeamSouls.OwnerOf(entry);
                if (owner == TeamState.Red || owner == TeamState.Blue)
                    continue;
                if (TeamHaul.PreviewTeam(entry) != team)
                    continue;
                // Negative current values are clamped to 0, and BestKeepSubset always keeps
                // entries worth 0.
                int value = Mathf.Max(0, (int)GameInternals.ValuableCurrentValue(valuable));
                ids.Add(entry.GetInstanceID());
                values.Add(value);
                objects.Add(entry);
            }
            // Item-valuable boxes stage haul through their own list.
            System.Collections.Generic.List<ItemValuableBox> boxes =
                GameInternals.BoxHaulList();
            if (boxes == null)
                return;
            foreach (ItemValuableBox box in boxes)
            {
                if (box == null
                    || !GameInternals.IsBoxInExtraction(box)
                    || !GameInternals.IsBoxInCheck(point, box))
                    continue;
                UnityEngine.GameObject obj = box.gameObject;
                if (TeamHaul.PreviewTeam(obj) != team)
                    continue;
                ids.Add(obj.GetInstanceID());
                values.Add(GameInternals.BoxCurrentValue(box));
                objects.Add(obj);
            }
        }

        // The indices to keep: every packet worth nothing, plus the subset of the
        // rest with the largest total that fits the cap. When nothing fits, the
        // single smallest packet is kept.
        private static System.Collections.Generic.HashSet<int> BestKeepSubset(
            System.Collections.Generic.List<int> values, int cap)
        {
            var keep = new System.Collections.Generic.HashSet<int>();
            var candidates = new System.Collections.Generic.List<int>();
            for (int i = 0; i < values.Count; i++)
            {
                if (values[i] <= 0)
                    keep.Add(i);
                else
                    candidates.Add(i);
            }
            if (candidates.Count == 0)
                return keep;
            // Subset sum over the totals up to the cap: the packet that first
            // reached each total and the total before it.
            var reachable = new bool[cap + 1];
            var lastPacket = new int[cap + 1];
            var previous = new int[cap + 1];
            for (int total = 0; total <= cap; total++)
                lastPacket[total] = -1;
            reachable[0] = true;
            foreach (int index in candidates)
            {
                int value = values[index];
                // Walking totals downward means each packet is used at most once (0/1 knapsack on
                // reachability).
                for (int total = cap - value; total >= 0; total--)
                {
                    // The first packet that reaches a total keeps it. previous[] then records a
                    // chain back to 0 that uses distinct packets.
                    if (reachable[total] && !reachable[total + value])
                    {
                        reachable[total + value] = true;
                        lastPacket[total + value] = index;
                        previous[total + value] = total;
                    }
                }
            }
            int best = cap;
            while (best > 0 && !reachable[best])
                best--;
            // When no positive total fits, every candidate exceeds the cap alone. The smallest is
            // kept so the check still receives something.
            if (best == 0)
            {
                int smallest = candidates[0];
                foreach (int index in candidates)
                    if (values[index] < values[smallest])
                        smallest = index;
                keep.Add(smallest);
                return keep;
            }
            // Follows the chain back to 0: for example, with values {300, 500} and a cap of 700,
            // best is 500 and only the 500 packet is kept.
            for (int total = best; total > 0; total = previous[total])
                keep.Add(lastPacket[total]);
            return keep;
        }

        // One check's share of the level: the level total spread over the checks.
        private static int CheckCountCeiling()
        {
            int checks = CheckPoints().Length;
            if (checks <= 0)
                checks = GameInternals.ExtractionPointTotal();
            if (checks <= 0 || TeamState.LevelTotal <= 0)
                return int.MaxValue;
            // The subtraction of 1 keeps the ceiling strictly below an even split. For example,
            // 10000 over 3 checks gives 3333, and 9000 over 3 gives 2999 rather than 3000.
            return (TeamState.LevelTotal - 1) / checks;
        }

        // Announces the team goal to every check point once per change.
        private static void ApplyCheckGoal(int goal)
        {
            if (goal <= 0 || goal == appliedCheckGoal)
                return;
            appliedCheckGoal = goal;
            foreach (ExtractionPoint point in CheckPoints())
                GameInternals.SetCheckGoal(point, goal);
            Plugin.LogVerbose($"Check goal set to {goal} (the team goal)");
        }

        internal static ExtractionPoint[] CheckPoints()
        {
            // Five-second cache: the whole-scene search is expensive on the
            // per-item intake path.
            if (checkPointsCache == null || UnityEngine.Time.time >= nextCheckPoints)
            {
                nextCheckPoints = UnityEngine.Time.time + 5f;
                checkPointsCache = UnityEngine.Object.FindObjectsOfType<ExtractionPoint>();
            }
            return checkPointsCache;
        }
        private static ExtractionPoint[] checkPointsCache;
        private static float nextCheckPoints;

        // The check point the valuable sits in, or null.
        internal static ExtractionPoint CheckContaining(ValuableObject valuable)
        {
            if (valuable == null)
                return null;
            foreach (ExtractionPoint point in CheckPoints())
            {
                if (point != null && GameInternals.IsInCheck(point, valuable))
                    return point;
            }
            return null;
        }

        internal static void ForgetCheckPoints()
        {
            checkPointsCache = null;
        }

        public static void Close()
        {
            // The RoundClosed latch makes Close run at most once per round, and only the master
            // decides the winner.
            if (!TeamNetworking.IsMasterSession || TeamState.RoundClosed)
                return;
            TeamState.RoundClosed = true;

            int winner = Winner();
            TeamState.LastWinner = winner;
            if (winner != TeamApi.TeamNone)
            {
                TeamState.RoundsWon[winner]++;
                // The overlay shows for 4 seconds of game time only when a side actually won.
                TeamState.OverlayUntil = UnityEngine.Time.time + 4f;
                CheckSeriesWinner();
            }

            string label = winner == TeamApi.TeamNone ? "sin ganador"
                          : winner == TeamState.Red ? "Rojo" : "Azul";
            Plugin.Log($"Round closed: {label} (puntos Rojo {TeamState.Points[0]} - Azul {TeamState.Points[1]}, "
                       + $"haul Rojo {TeamState.Haul[0]}/{TeamState.Goal[0]}, Azul {TeamState.Haul[1]}/{TeamState.Goal[1]})");
            TeamNetworking.Instance?.BroadcastRoundClosed(winner,
                TeamState.RoundsWon[0], TeamState.RoundsWon[1], TeamState.SeriesWinner);
        }

        // The series ends once one team is ahead by the configured lead.
        private static void CheckSeriesWinner()
        {
            // Once a champion is set, round wins keep counting but never
            // retrigger the crowning.
            if (TeamState.SeriesWinner == TeamState.Red || TeamState.SeriesWinner == TeamState.Blue)
                return;
            if (!HostConfig.SeriesEnable) return;
            int lead = HostConfig.SeriesWinLead;
            if (lead <= 0) return;
            int red = TeamState.RoundsWon[0], blue = TeamState.RoundsWon[1];
            // A lead of 2 with 3-1 crowns Red. A 2-1 score waits for a later round.
            if (Math.Abs(red - blue) < lead) return;// no clear lead yet (or a tie)
            TeamState.SeriesWinner = red > blue ? TeamState.Red : TeamState.Blue;
            Plugin.Log(
                $"Series champion: {(TeamState.SeriesWinner == TeamState.Red ? "Rojo" : "Azul")} ({red}-{blue}, lead {lead})");
        }

        private static int appliedCheckGoal = -1;
        private static bool wipedRedCache = true;
        private static bool wipedBlueCache = true;
        private static readonly Dictionary<(int, int, int), (int, int, bool)> intakeCache =
            new Dictionary<(int, int, int), (int, int, bool)>();
    }
}
