/*
 * Keeps floating text labels above extraction points during a level, saying which team is still
 * missing there or how full each team's intake is. Poll is meant to run every frame: on each call
 * it turns the existing labels away from the viewer and drops entries whose point or label is
 * gone, and at most every 0.25 seconds it rebuilds the texts. The three dictionaries are keyed by
 * point and kept in step: labels holds the text object, lastTexts holds the last string assigned,
 * and lastMissingSig holds a signature of the computed state, so a label is rewritten only when
 * something changes. Clear destroys every label and empties all three maps; Poll calls it whenever
 * the run is not in a level.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace TeamWars
{
    internal static class TeamCheckNotice
    {
        /// <summary>
        /// One label per point, created lazily by Ensure; hiding a label keeps its entry, and only
        /// Clear or the dead-entry pruning in Poll removes it.
        /// </summary>
        private static readonly Dictionary<ExtractionPoint, TextMeshPro> labels =
            new Dictionary<ExtractionPoint, TextMeshPro>();

        /// <summary>
        /// Last string written to each label, so the text is reassigned only when it actually
        /// differs.
        /// </summary>
        private static readonly Dictionary<ExtractionPoint, string> lastTexts =
            new Dictionary<ExtractionPoint, string>();

        // Seguimiento de "faltan los dos heists" por point: el texto se recompone
        // SOLO cuando cambia el SET que le falta (p. ej. {ROJO,AZUL} -> {AZUL}
        // cuando sale el rojo).
        private static readonly Dictionary<ExtractionPoint, int> lastMissingSig =
            new Dictionary<ExtractionPoint, int>();

        /// <summary>
        /// Reused across calls to avoid allocations; Poll clears it before each of its two pruning
        /// passes.
        /// </summary>
        private static readonly List<ExtractionPoint> deadScratch = new List<ExtractionPoint>();
        private static readonly HashSet<ExtractionPoint> seenScratch = new HashSet<ExtractionPoint>();
        private static float nextRefresh;

        public static void Poll()
        {
            // Facing toward the player's eye every frame on the existing labels.
            Vector3? eyes = TeamReviveTerminal.LocalEyes();
            Camera main = eyes != null ? null : GameInternals.MainCamera();
            deadScratch.Clear();
            foreach (KeyValuePair<ExtractionPoint, TextMeshPro> entry in labels)
            {
                if (entry.Key == null || entry.Value == null)
                {
                    // Dead keys are collected and removed after the loop because a Dictionary
                    // cannot be modified while it is being enumerated; destroyed Unity objects
                    // compare equal to null here.
                    deadScratch.Add(entry.Key);
                    continue;
                }

                FaceAway(entry.Value, eyes, main);
            }

            foreach (ExtractionPoint dead in deadScratch)
            {
                labels.Remove(dead);
                lastTexts.Remove(dead);
                lastMissingSig.Remove(dead);
            }

            // Facing runs on every call, but everything below this check runs at most four times
            // per second.
            if (Time.time < nextRefresh)
            {
                return;
            }

            nextRefresh = Time.time + 0.25f;

            // Fuera de un nivel (lobby, menú) no se pinta ningún cartel.
            if (!SemiFunc.RunIsLevel())
            {
                Clear();
                return;
            }

            // Wiped flags are refreshed before WipedFilter is applied further down, so a team that
            // was just wiped is not still asked for its cart.
            TeamRound.RefreshWipedFlags();
            TeamHaul.Track();
            TeamHaul.RetryVetoed();
            HashSet<ExtractionPoint> seen = seenScratch;
            seen.Clear();
            bool dualGrab = HostConfig.Gate == GateMode.DualGrab;
            int rojoCap = TeamRound.CheckIntakeCap(TeamState.Red);
            int azulCap = TeamRound.CheckIntakeCap(TeamState.Blue);
            foreach (ExtractionPoint point in TeamRound.CheckPoints())
            {
                if (point == null)
                {
                    continue;
                }

                seen.Add(point);
                string denyText;
                // A deny text takes priority over everything else, and the point skips the missing
                // and fill logic entirely; the string is compared as well as its hash, so a hash
                // collision cannot keep a stale text on the label.
                if (TeamExclusiveClaims.DenyText(point, out denyText) && !string.IsNullOrEmpty(denyText))
                {
                    int sig = denyText.GetHashCode();
                    string prevDeny;
                    if (!lastMissingSig.TryGetValue(point, out int prevSig) || prevSig != sig
                        || !lastTexts.TryGetValue(point, out prevDeny) || prevDeny != denyText)
                    {
                        lastMissingSig[point] = sig;
                        lastTexts[point] = denyText;
                        TextMeshPro denyLabel = Ensure(point);
                        denyLabel.transform.position = point.transform.position + Vector3.up * 3.2f;
                        denyLabel.text = denyText;
                        if (!denyLabel.gameObject.activeSelf)
                        {
                            denyLabel.gameObject.SetActive(true);
                        }
                    }

                    continue;
                }

                List<int> missing = dualGrab ? DualMissing(point) : TeamCarts.CartsMissingAt(point);
                // El punto ya cobró un equipo entero: ese equipo ya
                // no juega la ronda, así que no corresponde pedirle su carro.
                missing.RemoveAll(TeamRound.WipedFilter);

                // Intake only counts while the point is in a live extraction state; otherwise
                // checkTotal is 0, every pending and excess value is 0, and both top lines are
                // null.
                int checkTotal = GameInternals.IsLiveExtractionState(point)
                    ? GameInternals.CheckHaul(point) : 0;
                int rojoPend = checkTotal > 0 ? TeamHaul.PendingForTeamInCheck(TeamState.Red, point) : 0;
                int azulPend = checkTotal > 0 ? TeamHaul.PendingForTeamInCheck(TeamState.Blue, point) : 0;
                // A cap of 0 or less means the team has no cap, so it can never be full.
                bool rojoFull = rojoCap > 0 && rojoPend >= rojoCap;
                bool azulFull = azulCap > 0 && azulPend >= azulCap;
                // Excedente por encima del tope, por equipo y por punto.
                int rojoUnc = checkTotal > 0 && rojoCap > 0
                    ? TeamHaul.UncountedForTeamInCheck(TeamState.Red, point) : 0;
                int azulUnc = checkTotal > 0 && azulCap > 0
                    ? TeamHaul.UncountedForTeamInCheck(TeamState.Blue, point) : 0;
                bool checkFull = checkTotal > 0 && (rojoFull || azulFull);
                string rojoTop = checkTotal > 0
                    ? TopLine(TeamState.Red, rojoFull, rojoPend, rojoCap, rojoUnc) : null;
                string azulTop = checkTotal > 0
                    ? TopLine(TeamState.Blue, azulFull, azulPend, azulCap, azulUnc) : null;
                // Both fill lines are joined with a newline; if only one exists it is used alone,
                // and if neither exists the result is null.
                string noticeText = rojoTop != null && azulTop != null
                    ? rojoTop + "\n" + azulTop
                    : rojoTop ?? azulTop;
                // Firma del estado que se pinta.
                int missingSig;
                if (noticeText != null)
                {
                    // Fill states use fixed negative codes, while 0 always means there is nothing
                    // to show.
                    missingSig = rojoFull && azulFull ? -1
                        : rojoFull ? -2
                        : azulFull ? -3
                        : -4;
                }
                else if (checkTotal > 0)
                {
                    // Missing teams are only reported while the point holds a haul; with
                    // checkTotal at 0 the signature is 0 and the label is hidden.
                    missingSig = MissingSig(missing);
                }
                else
                {
                    missingSig = 0;
                }

                float? grabSeconds = null;
                // Contador visible del tiempo que le queda al carro que se sostiene solo.
                if (dualGrab && missingSig != 0 && !checkFull && missing.Count == 1)
                {
                    grabSeconds = TeamCheckConfirm.SoloRemainingSeconds(point);
                }
                if (missingSig == 0)
                {
                    if (lastMissingSig.TryGetValue(point, out int prevActive) && prevActive != 0)
                    {
                        // Setting the signature to 0 makes the next nonzero state fail the
                        // comparison below and rebuild the label; lastTexts is left alone, so
                        // showing the same string again skips the reassignment.
                        lastMissingSig[point] = 0;
                    }
                    Hide(point);
                    continue;
                }

                // Comparamos la SIGNATURA de lo calculado, no el string pintado: el
                // texto acaba añadiendo el contador hasta la asignación y habría que
                // recomponerlo igual aunque lo calculado al frente fuera el mismo.
                if (!lastMissingSig.TryGetValue(point, out int prevMissingSig) || prevMissingSig != missingSig
                    || grabSeconds != null || noticeText != null)
                {
                    lastMissingSig[point] = missingSig;
                    // For example, missing [Red, Blue] becomes "ROJO Y AZUL"; any id that is not
                    // Red is shown as AZUL.
                    string teamNames = string.Join(" Y ", missing.ConvertAll(delegate(int team)
                    {
                        return team == TeamState.Red ? "ROJO" : "AZUL";
                    }).ToArray());
                    // In dual-grab mode a single missing team reads "FALTA ROJO"; in cart mode two
                    // missing teams read "FALTAN CARROS ROJO Y AZUL".
                    string text = noticeText
                        ?? (dualGrab
                            ? (missing.Count > 1 ? "FALTAN " + teamNames : "FALTA " + teamNames)
                            : (missing.Count > 1 ? "FALTAN CARROS " + teamNames : "FALTA CARRO " + teamNames));
                    if (grabSeconds != null)
                    {
                        // Rounding up means 0.2 seconds left still shows 0:01; for example, 75.3
                        // becomes 76 and appends " 1:16".
                        int seconds = Mathf.CeilToInt(grabSeconds.Value);
                        text += string.Format(" {0}:{1:D2}", seconds / 60, seconds % 60);
                    }

                    TextMeshPro label = Ensure(point);
                    // The position is set again on every rebuild, 3.2 units above the point, so
                    // the label follows the point if it moves.
                    label.transform.position = point.transform.position + Vector3.up * 3.2f;
                    string previous;
                    if (!lastTexts.TryGetValue(point, out previous) || previous != text)
                    {
                        lastTexts[point] = text;
                        label.text = text;
                    }

                    if (!label.gameObject.activeSelf)
                    {
                        label.gameObject.SetActive(true);
                    }
                }
            }

            deadScratch.Clear();
            // Points that CheckPoints no longer returned are hidden and lose their signature, so
            // the label is rebuilt if the point returns.
            foreach (KeyValuePair<ExtractionPoint, TextMeshPro> entry in labels)
            {
                if (!seen.Contains(entry.Key))
                {
                    deadScratch.Add(entry.Key);
                }
            }

            foreach (ExtractionPoint dead in deadScratch)
            {
                Hide(dead);
                lastMissingSig.Remove(dead);
            }

            deadScratch.Clear();
        }

        // El "faltan los dos heists"/"falta un heist", leído de los
        // flags por equipo de HolderFlags.
        private static List<int> DualMissing(ExtractionPoint point)
        {
            bool rojoHolding;
            bool azulHolding;
            // A team counts as missing when it is not holding at this point; with exclusive claims
            // enabled, KeepOwner receives the list and may change it.
            TeamCheckConfirm.HolderFlags(point, out rojoHolding, out azulHolding);
            List<int> missing = new List<int>();
            if (!rojoHolding)
            {
                missing.Add(TeamState.Red);
            }
            if (!azulHolding)
            {
                missing.Add(TeamState.Blue);
            }

            if (TeamExclusiveClaims.Enabled)
            {
                TeamExclusiveClaims.KeepOwner(point, missing);
            }

            return missing;
        }

        private static int MissingSig(List<int> missing)
        {
            if (missing.Count == 0)
            {
                return 0;
            }

            // Order matters: with a single team id t the result is 31 + t, and [Red, Blue] hashes
            // differently from [Blue, Red]; an empty list returns 0, which is the same as the
            // nothing-to-show code.
            int hash = missing.Count;
            foreach (int team in missing)
            {
                hash = hash * 31 + team;
            }

            return hash;
        }

        public static void Clear()
        {
            foreach (KeyValuePair<ExtractionPoint, TextMeshPro> entry in labels)
            {
                if (entry.Value != null)
                {
                    // Unity destroys objects at the end of the frame, but the maps are emptied
                    // right away, so Ensure builds fresh labels afterwards.
                    Object.Destroy(entry.Value.gameObject);
                }
            }

            labels.Clear();
            lastTexts.Clear();
            lastMissingSig.Clear();
        }

        private static string FormatK(int value)
        {
            // Values from -999 to 999 are printed as they are; larger values are divided by 1000
            // with truncation toward zero, so 1999 gives "1k" and -2500 gives "-2k".
            if (value > -1000 && value < 1000)
            {
                return value.ToString();
            }

            return (value / 1000) + "k";
        }

        // Fill line for one team; null when there is no cap or nothing to report.
        private static string TopLine(int team, bool full, int pending, int cap, int excess)
        {
            // For example, Red, full, pending 1200, cap 1000, excess 200 gives "LLENO ROJO 1k/1k
            // +200"; a team that is not full with no excess gives null.
            if (cap <= 0 || (!full && excess <= 0))
            {
                return null;
            }

            string status = full
                ? (team == TeamState.Red ? "LLENO ROJO" : "LLENO AZUL")
                : (team == TeamState.Red ? "ROJO" : "AZUL");

            string overflow = excess > 0 ? " +" + FormatK(excess) : "";
            return status + " " + FormatK(pending) + "/" + FormatK(cap) + overflow;
        }

        private static void Hide(ExtractionPoint point)
        {
            TextMeshPro label;
            if (labels.TryGetValue(point, out label) && label != null && label.gameObject.activeSelf)
            {
                // The label is only deactivated; its object and all its map entries stay in place.
                label.gameObject.SetActive(false);
            }
        }

        private static TextMeshPro Ensure(ExtractionPoint point)
        {
            TextMeshPro label;
            if (labels.TryGetValue(point, out label) && label != null)
            {
                return label;
            }

            // A new label starts inactive, and callers activate it only after setting its position
            // and text, so an empty label never flashes at the origin.
            GameObject holder = new GameObject("TeamWarsCheckNotice");
            TextMeshPro text = holder.AddComponent<TextMeshPro>();
            text.alignment = TextAlignmentOptions.Center;
            text.enableWordWrapping = false;
            text.fontSize = 48f;
            text.color = new Color(1f, 0.85f, 0.2f);
            holder.transform.localScale = Vector3.one * 0.04f;
            holder.SetActive(false);
            labels[point] = text;
            return text;
        }

        // Turn the label around its own position so its front points away from
        // the viewer, which keeps the text readable from any side. Prefers the
        // player's eye position and only falls back to the camera.
        private static void FaceAway(TextMeshPro label, Vector3? eyes, Camera camera)
        {
            // Inactive labels are skipped; once a label is shown, the next Poll turns it to face
            // away from the viewer.
            if (!label.gameObject.activeSelf)
            {
                return;
            }

            if (eyes != null)
            {
                Vector3 away = label.transform.position - eyes.Value;
                // Near-zero vectors are skipped because LookRotation has no defined direction for
                // a zero vector.
                if (away.sqrMagnitude > 0.001f)
                {
                    label.transform.rotation = Quaternion.LookRotation(away);
                }

                return;
            }

            if (camera != null)
            {
                Vector3 away = label.transform.position - camera.transform.position;
                if (away.sqrMagnitude > 0.001f)
                {
                    label.transform.rotation = Quaternion.LookRotation(away);
                }
            }
        }
    }
}
