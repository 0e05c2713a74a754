using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace TeamWars
{
    public enum GateMode
    {
        DualGrab,
        Carts,
        Off
    }

    // Host-controlled "both teams confirm at the truck screen" rule.
    internal static class TeamTruckHold
    {
        // Master's holds table: actor -> last confirmation time. A holder who
        // stops reporting stops counting after HoldExpirySeconds.
        private static readonly Dictionary<int, float> holds = new Dictionary<int, float>();
        /// <summary>
        /// This must stay well above the one-second heartbeat in Poll, or live holders will flicker
        /// out of the table between reports.
        /// </summary>
        private const float HoldExpirySeconds = 3.5f;
        // Team holding the truck screen alone. -1 = nobody holding alone.
        private static int soloTeam = TeamApi.TeamNone;
        private static float soloSince;
        // Set once the solo hold has lasted long enough to be released.
        private static bool soloBypass;
        // Last broadcast, to avoid resending identical state every tick.
        private static bool sentRed;
        private static bool sentBlue;
        /// <summary>
        /// The MinValue sentinels can never equal a real team or seconds value, so the first Poll
        /// after a reset always broadcasts.
        /// </summary>
        private static int sentSoloTeam = int.MinValue;
        private static int sentSoloSecs = int.MinValue;

        // Master's published state — mirrored by clients for the HUD.
        private static bool effRed;
        private static bool effBlue;
        private static int syncedSoloTeam = TeamApi.TeamNone;
        private static int syncedSoloSecs = -1;

        // Local holder change tracking.
        private static int lastSentHeld = -2;
        private static float lastHeartbeat;

        // Cached reflection + collider refs for the truck screen.
        private static FieldInfo screenField;
        private static GameObject screenObject;
        private static Collider screenCollider;
        private static FieldInfo localGrabberField;
        private static FieldInfo grabbedStaticField;
        private static FieldInfo aimPhysField;
        private static FieldInfo aimRangeField;
        private static FieldInfo aimCameraField;
        /// <summary>
        /// Cached member handles start null and are looked up once on first use; a lookup that
        /// finds nothing stays null and is retried on later calls.
        /// </summary>
        private static MethodInfo aimOverrideMethod;
        private static FieldInfo screenStateField;
        private static FieldInfo screenLockField;
        private static FieldInfo restartingField;
        private static PropertyInfo restartingProp;

        public static bool GateActive()
        {
            // The in-lobby "Disable mod" toggle suspends the whole rule:
            // nobody is required to stand at the truck screen.
            if (TeamGate.Disabled) return false;
            if (RunManager.instance == null || !SemiFunc.RunIsLevel()) return false;
            // If reading the host config throws, the gate defaults to on.
            try { return HostConfig.Gate != GateMode.Off; } catch { return true; }
        }

        // Run-end cleanup.
        public static void Forget()
        {
            holds.Clear();
            effRed = false;
            effBlue = false;
            soloTeam = TeamApi.TeamNone;
            soloSince = 0;
            soloBypass = false;
            syncedSoloTeam = TeamApi.TeamNone;
            syncedSoloSecs = -1;
            sentRed = false;
            sentBlue = false;
            sentSoloTeam = int.MinValue;
            sentSoloSecs = int.MinValue;
            lastSentHeld = -2;
        }

        // Per-frame local tick: report own held state to master (heartbeat
        // while held) and, on the master session, publish the effective
        // confirmation whenever it changes.
        public static void Poll()
        {
            if (RunManager.instance == null || !SemiFunc.RunIsLevel() || TeamGate.Disabled) return;
            CheckAndHeal();
            if (!GateActive()) return;
            int held = LocalHeld() ? 1 : 0;
            // A change is sent at once. While the screen is held, the send repeats at least once a
            // second so the host's 3.5 s expiry never drops a live holder.
            if (held != lastSentHeld || (held == 1 && Time.time - lastHeartbeat > 1f))
            {
                lastSentHeld = held;
                lastHeartbeat = Time.time;
                TeamNetworking.Instance?.SendTruckHold(held == 1);
                // The host feeds its own hold straight into the table.
                if (TeamNetworking.IsMasterSession)
                    NoteHold(PhotonNetwork.LocalPlayer != null
                        ? PhotonNetwork.LocalPlayer.ActorNumber : TeamState.LocalActor,
                        held == 1);
            }
            if (TeamNetworking.IsMasterSession)
            {
                Expire();
                Refresh();
                SoloLive(out int team, out int secs);
                // The host broadcasts only when a published value changes. The countdown moves in
                // whole seconds, so a running solo hold sends about one message per second.
                if (effRed != sentRed || effBlue != sentBlue || team != sentSoloTeam || secs != sentSoloSecs)
                {
                    sentRed = effRed;
                    sentBlue = effBlue;
                    sentSoloTeam = team;
                    sentSoloSecs = secs;
                    TeamNetworking.Instance?.SendTruckConfirm(effRed, effBlue, team, secs);
                }
            }
        }

        // Host-only: record an actor's screen hold/release.
        public static void NoteHold(int actor, bool held)
        {
            if (!TeamNetworking.IsMasterSession) return;
            if (held) holds[actor] = Time.time;
            else holds.Remove(actor);
        }

        // Adopt the host's published confirmation.
        public static void ApplyConfirm(bool red, bool blue, int team, int secs)
        {
            effRed = red;
            effBlue = blue;
            syncedSoloTeam = team;
            syncedSoloSecs = secs;
        }

        // Host: push the current confirmation state now, bypassing the per-tick
        // diff cache.
        public static void BroadcastNow()
        {
            // The diff cache is updated here as well, so the next Poll does not resend the same
            // state.
            if (!TeamNetworking.IsMasterSession || !GateActive()) return;
            Expire();
            Refresh();
            SoloLive(out int team, out int secs);
            sentRed = effRed;
            sentBlue = effBlue;
            sentSoloTeam = team;
            sentSoloSecs = secs;
            TeamNetworking.Instance?.SendTruckConfirm(effRed, effBlue, team, secs);
        }

        // Both teams confirmed (live or wiped), or gate off.
        // On "no" the reason names only the missing side(s).
        public static bool Confirmed(out string reason)
        {
            reason = null;
            if (!GateActive()) return true;
            TeamRound.RefreshWipedFlags();
            var missing = new List<string>();
            // A wiped team counts as confirmed, so a team with nobody left cannot block the end of
            // the level.
            if (!effRed && !TeamRound.WipedFilter(TeamState.Red)) missing.Add("ROJO");
            if (!effBlue && !TeamRound.WipedFilter(TeamState.Blue)) missing.Add("AZUL");
            if (missing.Count == 0) return true;
            reason = "falta " + string.Join(" y ", missing.ToArray()) + " en la pantalla";
            return false;
        }

        // HUD line: the missing confirmation once all checks are done and
        // someone is in the truck. Null otherwise.
        public static string HudLine()
        {
            if (!GateActive()) return null;
            int total = TeamRound.CheckTotal();
            // The line is hidden until every check is complete. A total of zero or less also hides
            // it.
            if (total <= 0 || GameInternals.CompletedCheckCount() < total) return null;
            if (!SomeoneInTruck()) return null;
            string reason;
            if (Confirmed(out reason)) return null;
            return reason;
        }

        private static bool SomeoneInTruck()
        {
            var players = SemiFunc.PlayerGetList();
            if (players == null) return false;
            foreach (PlayerAvatar p in players)
            {
                if (p == null) continue;
                if (GameInternals.IsPlayerDisabled(p)) continue;
                // Disabled players are skipped, so a dead avatar left in the truck does not count
                // as someone being there.
                if (GameInternals.IsInTruck(p.RoomVolumeCheck)) return true;
            }
            return false;
        }

        // The active solo hold, for the HUD: the team holding the screen alone and
        // the whole seconds left until it releases. False when nobody is holding
        // alone (hold disabled, both/no holders, or already released).
        public static bool TryGetSolo(out int team, out int secs)
        {
            team = TeamApi.TeamNone;
            secs = -1;
            if (!GateActive()) return false;
            // Only the host has the live timer. Clients show the last state the host published.
            if (TeamNetworking.IsMasterSession) SoloLive(out team, out secs);
            else { team = syncedSoloTeam; secs = syncedSoloSecs; }
            return team != TeamApi.TeamNone && secs >= 0;
        }

        private static void Expire()
        {
            var stale = new List<int>();
            foreach (var kv in holds)
                if (Time.time - kv.Value > HoldExpirySeconds) stale.Add(kv.Key);
            foreach (int a in stale) holds.Remove(a);
        }

        // Is a current (non-expired) holder from this team?
        private static bool Holds(int team)
        {
            foreach (var kv in holds)
                if (TeamState.GetTeam(kv.Key) == team
                    && Time.time - kv.Value <= HoldExpirySeconds) return true;
            return false;
        }

        // Recompute effective confirmation from the live hold state: a team's
        // own hold confirms it; once a solo hold is released, the other team
        // counts as confirmed too.
        private static void Refresh()
        {
            if (!TeamNetworking.IsMasterSession) return;
            bool redHold = Holds(TeamState.Red), blueHold = Holds(TeamState.Blue);
            UpdateSolo(redHold, blueHold);
            // Once a solo hold is released, the idle team is confirmed in its place. A Blue solo
            // hold (soloTeam 1) makes effRed true even though Red is not holding.
            effRed = redHold || (soloBypass && soloTeam == TeamState.Blue);
            effBlue = blueHold || (soloBypass && soloTeam == TeamState.Red);
        }

        // Single solo-hold delay in minutes, or 0 when disabled: the quicker of
        // the SOLO HOLD and BOTH GOALS SOLO settings that are on.
        private static float SoloMinutes()
        {
            try
            {
                float m = float.MaxValue;
                if (HostConfig.SoloHoldMinutes > 0f) m = Mathf.Min(m, HostConfig.SoloHoldMinutes);
                if (HostConfig.BothGoalsSoloMinutes > 0f) m = Mathf.Min(m, HostConfig.BothGoalsSoloMinutes);
                // When neither setting is above zero, m stays at MaxValue and 0 is returned, which
                // turns the solo hold off. Any exception reading the settings also gives 0.
                return m == float.MaxValue ? 0f : m;
            }
            catch { return 0f; }
        }

        // Track who is holding the screen alone and for how long. A hold by both
        // teams, or a release ends the hold; a hold while the other team has
        // nobody alive is not treated as solo.
        private static void UpdateSolo(bool redHold, bool blueHold)
        {
            float mins = SoloMinutes();
            if (mins <= 0f) { soloTeam = TeamApi.TeamNone; soloSince = 0; soloBypass = false; return; }
            // With both teams or neither team holding there is no solo hold, so the timer and any
            // earlier release are cleared; the next solo hold starts counting from zero.
            if (redHold == blueHold) { soloTeam = TeamApi.TeamNone; soloSince = 0; soloBypass = false; return; } // both or neither holding
            int t = redHold ? TeamState.Red : TeamState.Blue;
            TeamState.LivingCounts(out int aliveRed, out int aliveBlue);
            // A team holding while the other side has nobody alive is not a solo hold. This also
            // drops a release that was already granted.
            if ((redHold ? aliveBlue : aliveRed) == 0) { soloTeam = TeamApi.TeamNone; soloSince = 0; soloBypass = false; return; }
            // The timer restarts when the holding team changes or when no start time has been
            // recorded yet. A soloSince of zero marks "not started", so that value is never
            // treated as a real start time.
            if (soloTeam != t || soloSince == 0)
            {
                soloTeam = t;
                soloSince = Time.time;
                soloBypass = false;
                Plugin.Log("Truck screen: solo hold by "
                           + (t == TeamState.Red ? "Rojo" : "Azul")
                           + " (" + mins.ToString("F1") + " min to release)");
                return;
            }
            // The release happens only after a full tick at or past the delay. With 2 minutes the
            // threshold is 120 seconds of continuous solo hold.
            if (!soloBypass && Time.time - soloSince >= mins * 60f)
            {
                soloBypass = true;
                Plugin.Log("Truck screen: RELEASED (solo "
                           + (t == TeamState.Red ? "Rojo" : "Azul") + " hold " + mins.ToString("F1") + " min)");
            }
        }

        // Whole seconds remaining on the solo hold; nothing once it is released.
        private static void SoloLive(out int team, out int secs)
        {
            team = TeamApi.TeamNone;
            secs = -1;
            float mins = SoloMinutes();
            // After the release, or when the timer has not started, no countdown is published.
            // Clients then see team -1 and secs -1, and TryGetSolo returns false.
            if (mins <= 0f || soloBypass || soloTeam == TeamApi.TeamNone || soloSince == 0) return;
            team = soloTeam;
            // Seconds are rounded up and never go below zero. With a 1.5-minute delay and 30.2 s
            // elapsed, this gives ceil(59.8) = 60.
            secs = Mathf.CeilToInt(Mathf.Max(0f, mins * 60f - (Time.time - soloSince)));
        }

        private static Collider ScreenCollider()
        {
            TruckScreenText screen = TruckScreenText.instance;
            if (screen == null) return null;
            if (screenField == null)
                screenField = typeof(TruckScreenText).GetField("staticGrabCollider",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            GameObject go = screenField?.GetValue(screen) as GameObject;
            if (go == null) return null;
            // The collider is fetched again only when the grab object instance changes, such as
            // after a level reload. Otherwise the cached collider is reused.
            if (go != screenObject)
            {
                screenObject = go;
                screenCollider = go.GetComponent<Collider>()
                                 ?? go.GetComponentInChildren<Collider>();
            }
            return screenCollider;
        }

        private static bool LocalHeld()
        {
            try
            {
                PlayerAvatar a = PlayerAvatar.instance;
                if (a == null) return false;
                if (localGrabberField == null)
                    localGrabberField = typeof(PlayerAvatar).GetField("physGrabber",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                object grabber = localGrabberField?.GetValue(a);
                if (grabber == null) return false;

                // Holding the screen's static grab object.
                if (grabbedStaticField == null)
                    grabbedStaticField = grabber.GetType().GetField("grabbedStaticGrabObject",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                // A direct grab of the screen's static object counts even when the avatar is
                // disabled or dead, because those checks come after this return.
                StaticGrabObject held = grabbedStaticField?.GetValue(grabber) as StaticGrabObject;
                if (held != null && GameInternals.IsTruckScreen(held.gameObject)) return true;

                // Otherwise: a disabled or dead avatar, or one holding a physics
                // object, does not count; only the grab key held while aiming at
                // the screen does.
                if (a.GetType().GetField(
                        "isDisabled", BindingFlags.Public | BindingFlags.NonPublic
                                      | BindingFlags.Instance)?.GetValue(a) is bool disabled && disabled) return false;
                if (a.GetType().GetField(
                        "deadSet", BindingFlags.Public | BindingFlags.NonPublic
                                   | BindingFlags.Instance)?.GetValue(a) is bool dead && dead) return false;
                if (aimPhysField == null)
                    aimPhysField = grabber.GetType().GetField("grabbedPhysGrabObject",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                // Holding a physics object rules out a screen hold, even while aiming at the
                // screen.
                if (aimPhysField?.GetValue(grabber) != null) return false;
                if (!SemiFunc.InputHold(InputKey.SecondaryAim)) return false;
                return AimingAtScreen(grabber as PhysGrabber);
            }
            catch { return false; }
        }

        // What the avatar's own camera looks at, nearest hit first, is the truck
        // screen. The range is the grabber's grabRange (3 when unreadable).
        internal static bool AimingAtScreen(PhysGrabber grabber)
        {
            try
            {
                if (grabber == null) return false;
                if (aimRangeField == null)
                    aimRangeField = grabber.GetType().GetField("grabRange",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                float range = aimRangeField?.GetValue(grabber) is float r ? r : 3f;
                Collider screen = ScreenCollider();
                if (screen == null || !screen.enabled) return false;
                if (!AimRay(out Ray ray)) return false;

                RaycastHit[] hits = Physics.RaycastAll(ray, range);
                // RaycastAll does not return hits in distance order, so they are sorted here. That
                // lets the first solid hit block the screen behind it.
                Array.Sort(hits, (left, right) => left.distance.CompareTo(right.distance));
                foreach (RaycastHit h in hits)
                {
                    // The screen counts only if it is reached before any solid
                    // (non-trigger) hit.
                    if (h.collider == screen) return true;
                    // Trigger colliders are passed through, so trigger volumes in front of the
                    // screen do not block the aim.
                    if (h.collider != null && !h.collider.isTrigger) return false;
                }
                return false;
            }
            catch { return false; }
        }

        internal static void RepairScreen()
        {
            try
            {
                TruckScreenText screen = TruckScreenText.instance;
                if (screen == null || !SemiFunc.RunIsLevel()) return;
                // Reset the chat-box state to its first member.
                if (screenStateField == null)
                    screenStateField = typeof(TruckScreenText).GetField("playerChatBoxState",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                Type stateType = screenStateField?.FieldType;
                if (screenStateField != null && stateType != null && stateType.IsEnum)
                {
                    // This relies on the enum's value 0 being its idle state. DepartureInProgress
                    // instead compares the state to the name "Idle".
                    object idle = Enum.ToObject(stateType, 0); // first member == Idle
                    if (!Equals(screenStateField.GetValue(screen), idle))
                        screenStateField.SetValue(screen, idle);
                }
                // Re-enable grab if a lock disabled it.
                if (screenObject != null && !screenObject.activeSelf)
                {
                    screenObject.SetActive(true);
                    Plugin.Log("Truck screen: lock reverted, grab re-enabled");
                }
                // Clear the locked chat visuals via the lock component.
                if (screenLockField == null)
                    screenLockField = typeof(TruckScreenText).GetField("truckScreenLocked",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                TuckScreenLocked tsl = screenLockField?.GetValue(screen) as TuckScreenLocked;
                if (tsl != null) tsl.LockChatToggle(false, string.Empty, Color.clear, Color.clear);
            }
            catch (Exception e)
            {
                Plugin.Log("Truck screen repair failed: " + e.Message);
            }
        }

        // Repair the screen when its grab object is disabled, unless the
        // screen is busy or the level is restarting.
        private static void CheckAndHeal()
        {
            try
            {
                // The cheap checks run first, so a healthy screen costs one activeSelf test per
                // frame.
                if (TruckScreenText.instance == null) return;
                if (screenObject != null && screenObject.activeSelf) return;
                if (DepartureInProgress()) return;
                // Calling ScreenCollider refreshes screenObject to the current grab object, so the
                // activeSelf check is repeated against it.
                if (ScreenCollider() == null) return;
                if (screenObject != null && screenObject.activeSelf) return;
                // Repair is skipped during a restart, so the screen is not changed while the level
                // is being torn down.
                if (IsRestarting()) return;
                RepairScreen();
            }
            catch { }
        }

        // The screen's chat-box state is anything but Idle.
        private static bool DepartureInProgress()
        {
            try
            {
                TruckScreenText screen = TruckScreenText.instance;
                if (screen == null) return false;
                if (screenStateField == null)
                    screenStateField = typeof(TruckScreenText).GetField("playerChatBoxState",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                object state = screenStateField?.GetValue(screen);
                return state != null && state.GetType().IsEnum && state.ToString() != "Idle";
            }
            catch { return false; }
        }

        // RunManager's "restarting" flag, read as a field or a property.
        private static bool IsRestarting()
        {
            try
            {
                RunManager rm = RunManager.instance;
                if (rm == null) return false;
                if (restartingField == null && restartingProp == null)
                {
                    restartingField = typeof(RunManager).GetField("restarting",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (restartingField == null)
                        restartingProp = typeof(RunManager).GetProperty("restarting",
                            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                }
                if (restartingField != null)
                    return restartingField.GetValue(rm) is bool a && a;
                if (restartingProp != null)
                    return restartingProp.GetValue(rm, null) is bool b && b;
            }
            catch { }
            return false;
        }

        // Aim ray from the avatar's camera override transform, falling back to
        // Camera.main.
        private static bool AimRay(out Ray ray)
        {
            ray = default;
            try
            {
                PlayerAvatar a = PlayerAvatar.instance;
                if (aimCameraField == null)
                    aimCameraField = typeof(PlayerAvatar).GetField("localCamera",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                object cam = aimCameraField?.GetValue(a);
                // Throwing here sends the aim ray to the Camera.main fallback below. Any failure
                // in the reflection path ends up there too.
                if (cam == null) throw new Exception("no localCamera");
                if (aimOverrideMethod == null)
                    aimOverrideMethod = cam.GetType().GetMethod("GetOverrideTransform",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                Transform t = aimOverrideMethod?.Invoke(cam, null) as Transform;
                if (t == null) throw new Exception("no override transform");
                ray = new Ray(t.position, t.forward);
                return true;
            }
            catch
            {
                Camera cam = Camera.main;
                if (cam == null) return false;
                ray = new Ray(cam.transform.position, cam.transform.forward);
                return true;
            }
        }
    }
}
