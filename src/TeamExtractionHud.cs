/*
 * Replaces the haul counter on HaulUI with per-check figures while exclusive claims are on in a
 * level. The transpiler redirects the UI's reads of RoundDirector.currentHaul and
 * extractionHaulGoal to HaulHud.Haul and HaulHud.Goal. These answer for the local team's own or
 * shared check, looked up once per frame. The postfix then overwrites the text with one line per
 * check from TeamExclusiveClaims.HudChecks, each optionally followed by an overflow line, or hides
 * the UI when there is nothing to show. Overflow compares the value counted toward a team in the
 * haul lists with a zone scan of all valuables, which is refreshed at most once a second.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace TeamWars
{
    internal static class HaulHud
    {
        /// <summary>
        /// The frame number cachedCheck was computed for; -1 forces the first lookup.
        /// </summary>
        private static int cachedFrame = -1;
        /// <summary>
        /// Value per team inside each check zone, keyed by the point's instance ID and rebuilt by
        /// ScanZones.
        /// </summary>
        private static readonly Dictionary<int, int> zoneRedCache = new Dictionary<int, int>();
        private static readonly Dictionary<int, int> zoneBlueCache = new Dictionary<int, int>();

        /// <summary>
        /// Takes the RoundDirector because it replaces a field read whose instance is already on
        /// the stack; the argument is not otherwise used. Without a local check it returns the
        /// round's committed haul, with negatives shown as 0.
        /// </summary>
        public static int Haul(RoundDirector director)
        {
            ExtractionPoint check = LocalCheck();
            if (check != null) return GameInternals.CheckTrayValue(check);
            int committed = GameInternals.RoundCurrentHaul();
            return committed >= 0 ? committed : 0;
        }

        public static int Goal(RoundDirector director)
        {
            ExtractionPoint check = LocalCheck();
            // Goal of the local check, or the round's haul goal when there is none.
            return check != null ? GameInternals.CheckGoal(check) : GameInternals.ExtractionHaulGoal();
        }

        private static ExtractionPoint LocalCheck()
        {
            // Haul and Goal run in the same frame and share this single lookup.
            if (cachedFrame == Time.frameCount) return cachedCheck;
            cachedFrame = Time.frameCount;
            cachedCheck = null;
            if (TeamExclusiveClaims.Enabled && SemiFunc.RunIsLevel())
            {
                // The team's own claim comes first, then a shared claim; both include extracting
                // states so the counter stays on a point while it extracts.
                cachedCheck = TeamExclusiveClaims.OwnPoint(TeamState.LocalTeam, true)
                    ?? TeamExclusiveClaims.SharedPoint(true);
            }
            return cachedCheck;
        }

        private static ExtractionPoint cachedCheck;
        private static FieldInfo textField;

        internal static bool HideLocal()
        {
            // Hides only when claims are on in a level and no check line exists; otherwise the
            // vanilla counter stays.
            return TeamExclusiveClaims.Enabled && SemiFunc.RunIsLevel() && BuildText() == null;
        }

        internal static string BuildText()
        {
            if (!TeamExclusiveClaims.Enabled || !SemiFunc.RunIsLevel()) return null;
            List<string> lines = new List<string>(6);
            bool dimNext = false;
            foreach ((ExtractionPoint point, int owner) in TeamExclusiveClaims.HudChecks())
            {
                // Red, blue, or no color tag for shared and unclaimed checks.
                string color = owner == TeamState.Red ? "red" : owner == TeamState.Blue ? "#4d9bff" : null;
                lines.Add(FormatLine(point, color, owner, dimNext));
                string detail = DetailLine(point, owner);
                // After a detail line, the next check line is raised by a 10px vertical offset.
                if (!string.IsNullOrEmpty(detail)) { lines.Add(detail); dimNext = true; }
                else dimNext = false;
            }
            // Null when no check is listed, which lets the postfix fall back.
            return lines.Count > 0 ? string.Join("\n", lines.ToArray()) : null;
        }

        private static string FormatLine(ExtractionPoint point, string color, int owner, bool lift)
        {
            string core =
                "<color=#558B2F>$</color>" + FormatK(GameInternals.CheckTrayValue(point)) +
                "<color=#616161> <size=30>/</size> </color><color=#558B2F>$</color><u>" + FormatK(GameInternals.CheckGoal(point)) + "</u>" +
                MaxPart(owner);
            string body = lift ? "<size=30><voffset=10px>" + core + "</voffset></size>" : "<size=30>" + core + "</size>";
            return string.IsNullOrEmpty(color) ? body : "<color=" + color + ">" + body + "</color>";
        }

        /// <summary>
        /// Dual-cap overflow only: per-team counted value on shared checks, and value above the
        /// counted part where an intake cap is set.
        /// </summary>
        private static string DetailLine(ExtractionPoint point, int owner)
        {
            if (point == null) return null;
            int redCap = TeamRound.CheckIntakeCap(TeamState.Red);
            int blueCap = TeamRound.CheckIntakeCap(TeamState.Blue);
            GetFigures(point, out int countedRed, out int countedBlue, out int overRed, out int overBlue);
            List<string> segments = new List<string>(2);
            // Shared or unclaimed: each team's counted value is shown, plus its overflow when that
            // team has an intake cap. Owned: only the owner's overflow, and only when that team is
            // capped.
            if (owner != TeamState.Red && owner != TeamState.Blue)
            {
                List<string> red = new List<string>(2);
                if (countedRed > 0) red.Add("<color=red>R$" + SemiFunc.DollarGetString(countedRed) + "</color>");
                if (redCap > 0 && overRed > 0) red.Add("<color=#FFD54F>R+$" + SemiFunc.DollarGetString(overRed) + "</color>");
                List<string> blue = new List<string>(2);
                if (countedBlue > 0) blue.Add("<color=#4d9bff>A$" + SemiFunc.DollarGetString(countedBlue) + "</color>");
                if (blueCap > 0 && overBlue > 0) blue.Add("<color=#FFD54F>A+$" + SemiFunc.DollarGetString(overBlue) + "</color>");
                if (red.Count > 0) segments.Add("<size=12>" + string.Join(" ", red.ToArray()) + "</size>");
                if (blue.Count > 0) segments.Add("<size=12>" + string.Join(" ", blue.ToArray()) + "</size>");
            }
            else
            {
                int cap = owner == TeamState.Red ? redCap : blueCap;
                int over = owner == TeamState.Red ? overRed : overBlue;
                if (cap > 0 && over > 0)
                    segments.Add("<size=12><color=#FFD54F>+$" + SemiFunc.DollarGetString(over) + "</color></size>");
            }
            return segments.Count > 0 ? string.Join("\n", segments.ToArray()) : null;
        }

        private static string MaxPart(int owner)
        {
            int redCap = TeamRound.CheckIntakeCap(TeamState.Red);
            int blueCap = TeamRound.CheckIntakeCap(TeamState.Blue);
            // Owned point: that team's cap, or nothing when it is uncapped.
            if (owner == TeamState.Red || owner == TeamState.Blue)
            {
                int cap = owner == TeamState.Red ? redCap : blueCap;
                return cap <= 0 ? "" : "<color=#616161> <size=30>/</size> </color><color=#558B2F>$</color>" + FormatK(cap);
            }
            // Otherwise one figure is shown when both caps match, both labelled when they differ,
            // a single labelled cap when only one is set, and nothing when neither is set.
            if (redCap > 0 && blueCap > 0)
            {
                return redCap == blueCap
                    ? "<color=#616161> <size=30>/</size> </color><color=#558B2F>$</color>" + FormatK(redCap)
                    : "<color=#616161> <size=30>/</size> </color><color=red>R$" + FormatK(redCap) + "</color> <color=#4d9bff>A$" + FormatK(blueCap) + "</color>";
            }
            if (redCap > 0) return "<color=#616161> <size=30>/</size> </color><color=red>R$" + FormatK(redCap) + "</color>";
            if (blueCap > 0) return "<color=#616161> <size=30>/</size> </color><color=#4d9bff>A$" + FormatK(blueCap) + "</color>";
            return "";
        }

        private static string FormatK(int value)
        {
            // Values between -1000 and 1000 show one truncated decimal of thousands: 450 gives
            // "0.4k" and -450 gives "-0.4k". Larger values drop the remainder by integer division:
            // 25600 gives "25k" and -2500 gives "-2k".
            if (value == 0) return "0";
            if (value > -1000 && value < 1000)
            {
                string sign = value < 0 ? "-" : "";
                int abs = Mathf.Abs(value);
                return $"{sign}{abs / 1000}.{(abs % 1000) / 100}k";
            }
            return $"{value / 1000}k";
        }

        internal static void ApplyText(HaulUI ui, string text)
        {
            try
            {
                // The Text field handle is cached; failures are logged and the text is left as it
                // is.
                if (textField == null) textField = AccessTools.Field(typeof(HaulUI), "Text");
                TextMeshProUGUI component = textField != null ? textField.GetValue(ui) as TextMeshProUGUI : null;
                if (component != null) component.text = text;
            }
            catch (Exception e)
            {
                Plugin.Log("Haul HUD text failed: " + e.Message);
            }
        }

        private static void GetFigures(ExtractionPoint point, out int countedRed, out int countedBlue, out int overRed, out int overBlue)
        {
            // Counted values are recomputed on each call, while zone totals come from the cache,
            // rebuilt at most once per ZoneTtlSeconds.
            CountedSplit(point, out countedRed, out countedBlue);
            if (Time.time >= nextZoneScan)
            {
                nextZoneScan = Time.time + ZoneTtlSeconds;
                ScanZones();
            }
            int key = point.GetInstanceID();
            zoneRedCache.TryGetValue(key, out int zoneRed);
            zoneBlueCache.TryGetValue(key, out int zoneBlue);
            // Overflow is the zone value beyond the counted split, floored at 0: a zone of 5000
            // with 3000 counted gives 2000.
            overRed = Mathf.Max(0, zoneRed - countedRed);
            overBlue = Mathf.Max(0, zoneBlue - countedBlue);
        }

        private static float nextZoneScan;
        private const float ZoneTtlSeconds = 1f;

        private static void CountedSplit(ExtractionPoint point, out int red, out int blue)
        {
            red = 0;
            blue = 0;
            RoundDirector director = RoundDirector.instance;
            if (point == null || director == null) return;
            // Counts only haul-list valuables that are in extraction and inside this check, split
            // by previewed team; teamless items are ignored, and each valuable's value is floored
            // at 0.
            List<GameObject> dollarHaulList = director.dollarHaulList;
            if (dollarHaulList != null)
            {
                foreach (GameObject body in dollarHaulList)
                {
                    if (body == null) continue;
                    ValuableObject valuable = body.GetComponent<ValuableObject>();
                    if (valuable == null || !GameInternals.IsInExtraction(valuable) || !GameInternals.IsInCheck(point, valuable)) continue;
                    int owner = TeamHaul.PreviewTeam(body);
                    if (owner == TeamState.Red) red += Mathf.Max(0, (int)GameInternals.ValuableCurrentValue(valuable));
                    else if (owner == TeamState.Blue) blue += Mathf.Max(0, (int)GameInternals.ValuableCurrentValue(valuable));
                }
            }
            List<ItemValuableBox> boxes = GameInternals.BoxHaulList();
            if (boxes != null)
            {
                foreach (ItemValuableBox box in boxes)
                {
                    if (box == null || !GameInternals.IsBoxInExtraction(box) || !GameInternals.IsBoxInCheck(point, box)) continue;
                    int owner = TeamHaul.PreviewTeam(box.gameObject);
                    // Box values are added as returned, without the floor applied to valuables.
                    if (owner == TeamState.Red) red += GameInternals.BoxCurrentValue(box);
                    else if (owner == TeamState.Blue) blue += GameInternals.BoxCurrentValue(box);
                }
            }
        }

        private static void ScanZones()
        {
            zoneRedCache.Clear();
            zoneBlueCache.Clear();
            // Scans every valuable in the scene, not only the haul list, so zone value beyond the
            // counted split surfaces as overflow.
            foreach (ValuableObject valuable in UnityEngine.Object.FindObjectsOfType<ValuableObject>())
            {
                if (valuable == null || !GameInternals.IsInExtraction(valuable)) continue;
                int owner = TeamHaul.PreviewTeam(valuable.gameObject);
                if (owner != TeamState.Red && owner != TeamState.Blue) continue;
                // Valuables outside every check are skipped.
                ExtractionPoint point = TeamRound.CheckContaining(valuable);
                if (point == null) continue;
                int key = point.GetInstanceID();
                int value = Mathf.Max(0, (int)GameInternals.ValuableCurrentValue(valuable));
                if (owner == TeamState.Red) zoneRedCache[key] = zoneRedCache.TryGetValue(key, out int old) ? old + value : value;
                else zoneBlueCache[key] = zoneBlueCache.TryGetValue(key, out int old) ? old + value : value;
            }
            List<ItemValuableBox> boxes = GameInternals.BoxHaulList();
            if (boxes == null) return;
            foreach (ItemValuableBox box in boxes)
            {
                if (box == null || !GameInternals.IsBoxInExtraction(box)) continue;
                int owner = TeamHaul.PreviewTeam(box.gameObject);
                if (owner != TeamState.Red && owner != TeamState.Blue) continue;
                ExtractionPoint point = null;
                // A box belongs to the first check whose zone contains it.
                foreach (ExtractionPoint candidate in TeamRound.CheckPoints())
                {
                    if (candidate != null && GameInternals.IsBoxInCheck(candidate, box)) { point = candidate; break; }
                }
                if (point == null) continue;
                int key = point.GetInstanceID();
                int value = GameInternals.BoxCurrentValue(box);
                if (owner == TeamState.Red) zoneRedCache[key] = zoneRedCache.TryGetValue(key, out int old) ? old + value : value;
                else zoneBlueCache[key] = zoneBlueCache.TryGetValue(key, out int old) ? old + value : value;
            }
        }
    }

    [HarmonyPatch(typeof(HaulUI), "Update")]
    internal static class HaulHudPatch
    {
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        // The handles are resolved once per transpile.
        MethodInfo haul = AccessTools.Method(typeof(HaulHud), nameof(HaulHud.Haul));
        MethodInfo goal = AccessTools.Method(typeof(HaulHud), nameof(HaulHud.Goal));
        foreach (CodeInstruction instruction in instructions)
        {
            FieldInfo field = instruction.operand as FieldInfo;
            // Each matched field read becomes a static call in place; the director reference on
            // the stack turns into the call's argument, and the instruction object, with any
            // labels, is kept.
            if (instruction.opcode == System.Reflection.Emit.OpCodes.Ldfld && field != null
                    && field.DeclaringType == typeof(RoundDirector))
            {
                if (field.Name == "currentHaul")
                {
                    instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                    instruction.operand = haul;
                }
                else if (field.Name == "extractionHaulGoal")
                {
                    instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                    instruction.operand = goal;
                }
            }
            yield return instruction;
        }
    }

    /// <summary>
    /// Runs after Update so its text overrides the vanilla value every frame; hiding applies only
    /// when no text was built.
    /// </summary>
    private static void Postfix(HaulUI __instance)
    {
        string text = HaulHud.BuildText();
        if (text != null) { HaulHud.ApplyText(__instance, text); return; }
        if (HaulHud.HideLocal()) __instance.Hide();
    }
    }
}
