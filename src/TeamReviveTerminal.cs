/*
 * Builds one glowing pylon beside the truck healer during a level, and turns the local player's
 * aim, grab hold and interact press into a revive request for a downed teammate. Ensure can be
 * called again and again: it returns early until a TruckHealer exists, then stores the single
 * terminal in a static field, and Build creates the pylon, halo orb and world-space label. Each
 * Update works out whether the pylon is aimed at and held, animates the glow, refreshes the label,
 * turns the label toward the local eyes, and polls the interact key. Reflection lookups are cached
 * in static fields that all the helpers share, and OnReviveResult plays the outcome sound.
 */
using System;
using System.Reflection;
using Photon.Pun;
using TMPro;
using UnityEngine;

namespace TeamWars
{
    using Object = UnityEngine.Object;

    // Revive terminal: stand beside the truck healer, look at the gold pylon,
    // hold it and press interact to ask for a downed teammate to be revived.
    // The pylon carries PhotonView + StaticGrabObject so it can be grabbed the
    // vanilla way; an aimed hold of the grab key counts as a fallback.
    public class TeamReviveTerminal : MonoBehaviour
    {
        /// <summary>
        /// The one live terminal, set in Ensure and read by OnReviveResult. Unity's overloaded ==
        /// makes a destroyed terminal compare equal to null, so Ensure builds a new one after the
        /// old object is gone.
        /// </summary>
        static TeamReviveTerminal instance;

        TextMeshPro label;
        Renderer pylonRenderer;
        Renderer haloRenderer;
        Material pylonMaterial;
        Collider pylonCollider;
        StaticGrabObject grabHandle;
        /// <summary>
        /// Set by Update before VanillaHold runs, because AimedGrabFallback and PollInteract both
        /// read it in the same frame.
        /// </summary>
        bool aimed;
        bool held;
        /// <summary>
        /// Written only by Refresh, so Flare's pulse can lag a change in dead count or funds by up
        /// to 0.25 s.
        /// </summary>
        bool currentUsable;
        Sound soundSuccess;
        Sound soundError;
        float nextRefresh;
        /// <summary>
        /// Lets Refresh skip reassigning label.text when the string is unchanged.
        /// </summary>
        string lastText;
        /// <summary>
        /// Static, so the "no healer" message is logged once for each run of failed calls; it is
        /// reset once a healer is found.
        /// </summary>
        static bool noHealerLogged;
        /// <summary>
        /// Starts at a value that no read produces, including the -99 used for a missing field.
        /// </summary>
        int lastDbgState = int.MinValue;

        public static void Ensure()
        {
            if (TeamGate.Disabled)
                return;
            if (instance != null)
                return;
            // The terminal is only built while a level is running.
            if (!SemiFunc.RunIsLevel())
                return;
            // A scene search. When it finds nothing, Ensure returns without building, and a later
            // call tries again.
            var healer = Object.FindObjectOfType<TruckHealer>();
            if (healer == null)
            {
                if (!noHealerLogged)
                {
                    noHealerLogged = true;
                    Plugin.Log("Revive terminal: no truck healer yet, retrying");
                }
                return;
            }
            noHealerLogged = false;

            var go = new GameObject("TeamWarsReviveTerminal");
            // Parenting to the healer keeps the terminal with it. The offset below is added in
            // world axes after parenting, so the healer's rotation does not turn it.
            go.transform.SetParent(healer.transform, false);
            // Just off the healer model.
            go.transform.position = healer.transform.position
                + new Vector3(1.55f, -3.42f, 1.53f);
            // The instance is assigned before Build, so a second Ensure call during Build already
            // sees a terminal.
            instance = go.AddComponent<TeamReviveTerminal>();
            instance.Build();
            Plugin.Log("Revive terminal built beside the truck healer");
        }

        static Material LitMaterial(Color color, Color emission)
        {
            // Shader.Find returns null for a missing shader, so the ?? falls back to Standard when
            // URP Lit is absent.
            var shader = Shader.Find("Universal Render Pipeline/Lit")
                         ?? Shader.Find("Standard");
            var mat = new Material(shader) { color = color };
            if (mat.HasProperty("_EmissionColor"))
            {
                // The _EMISSION keyword must be on for the emission colour to show. Shaders
                // without the property get only the base colour.
                mat.EnableKeyword("_EMISSION");
                mat.SetColor("_EmissionColor", emission);
            }
            return mat;
        }

        void Build()
        {
            // Gold totem pylon, vanilla-grabbable.
            var pylon = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            pylon.name = "Pylon";
            pylon.transform.SetParent(transform, false);
            pylon.transform.localPosition = Vector3.zero;
            // A Unity cylinder primitive is 2 units tall, so a Y scale of 0.8 makes it 1.6 tall
            // with its top at local 0.8. The halo at 0.7 with radius 0.225 therefore sits on and
            // above the top.
            pylon.transform.localScale = new Vector3(0.5f, 0.8f, 0.5f);
            pylon.tag = "Phys Grab Object";
            // Keeps the pylon on a layer that the unmasked raycast in AimedAtTotem can hit.
            pylon.layer = LayerMask.NameToLayer("Default");

            // The primitive's own collider, kept for the hit comparison in AimedAtTotem.
            pylonCollider = pylon.GetComponent<Collider>();
            // If either AddComponent throws, grabHandle can stay null. VanillaHold then goes
            // straight to the aimed fallback.
            try
            {
                // Network view first, then the static grab handle.
                pylon.AddComponent<PhotonView>();
                grabHandle = pylon.AddComponent<StaticGrabObject>();
                grabHandle.colliderTransform = pylon.transform;
            }
            catch (Exception e)
            {
                // Custom hold (look at it + hold grab) is the fallback.
                Plugin.Log(
                    "Revive terminal: vanilla grab setup failed, custom hold only: "
                    + e.Message);
            }
            // A dark base with gold emission. Flare later rescales this emission every frame.
            pylonMaterial = LitMaterial(new Color(0.10f, 0.10f, 0.10f),
                                        new Color(1f, 0.8f, 0.1f));
            pylonRenderer = pylon.GetComponent<Renderer>();
            pylonRenderer.material = pylonMaterial;

            // Glowing orb floating above it.
            var halo = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            halo.name = "Halo";
            halo.transform.SetParent(transform, false);
            halo.transform.localPosition = new Vector3(0f, 0.7f, 0f);
            halo.transform.localScale = new Vector3(0.45f, 0.45f, 0.45f);
            // Without this, the sphere's collider would sit on top of the pylon and could be the
            // first raycast hit, so AimedAtTotem would not see the pylon.
            Destroy(halo.GetComponent<Collider>());
            haloRenderer = halo.GetComponent<Renderer>();
            // The halo shares the pylon's material instance, so one emission change lights both.
            haloRenderer.material = pylonMaterial;

            var labelGo = new GameObject("Label");
            labelGo.transform.SetParent(transform, false);
            labelGo.transform.localPosition = new Vector3(0f, 1.35f, 0f);
            label = labelGo.AddComponent<TextMeshPro>();
            label.alignment = TextAlignmentOptions.Center;
            label.fontSize = 36f;
            // 3D world-space text: much smaller scale than the GUI prompts.
            labelGo.transform.localScale = Vector3.one * 0.03f;
            label.raycastTarget = false;

            // Vanilla sounds, borrowed from an extraction point.
            var point = Object.FindObjectOfType<ExtractionPoint>();
            if (point != null)
            {
                var flags = BindingFlags.Instance | BindingFlags.NonPublic
                            | BindingFlags.Public;
                // The fields are looked up by name through reflection. A missing field gives a
                // null FieldInfo, ?. turns that into null, and the log reports MISSING.
                soundSuccess = typeof(ExtractionPoint).GetField("soundSuccess", flags)
                    ?.GetValue(point) as Sound;
                soundError = typeof(ExtractionPoint).GetField("soundCancel", flags)
                    ?.GetValue(point) as Sound;
                Plugin.LogVerbose("Revive terminal sounds: success="
                                 + (soundSuccess != null ? "ok" : "MISSING")
                                 + " error="
                                 + (soundError != null ? "ok" : "MISSING"));
            }
        }

        // Success sound when the revive went through, error sound otherwise.
        public static void OnReviveResult(bool ok)
        {
            // Results that arrive when no terminal exists are dropped.
            if (instance == null)
                return;
            var snd = ok ? instance.soundSuccess : instance.soundError;
            snd?.Play(instance.transform.position, 1f, 1f, 1f, 1f);
        }

        void PlayErrorBuzz()
        {
            soundError?.Play(transform.position, 1f, 1f, 1f, 1f);
        }

        /// <summary>
        /// Order matters. aimed is computed before VanillaHold, which reads it. wasHeld lets a hold
        /// change refresh the label at once instead of waiting up to 0.25 s. PollInteract runs last
        /// so it sees this frame's aimed and held. The label null check covers a terminal whose
        /// Build has not finished.
        /// </summary>
        void Update()
        {
            if (TeamGate.Disabled)
                return;
            if (label == null)
                return;
            aimed = AimedAtTotem();
            bool wasHeld = held;
            held = VanillaHold();
            DbgTraceGrab();
            Flare();
            if (held != wasHeld)
                Refresh();
            if (Time.time >= nextEyes)
            {
                // The eye position is looked up at most every 0.1 s, but the label is turned every
                // frame using the cached value.
                nextEyes = Time.time + 0.1f;
                eyesCache = LocalEyes();
            }
            FaceReader(eyesCache);
            if (Time.time >= nextRefresh)
            {
                nextRefresh = Time.time + 0.25f;
                Refresh();
            }
            PollInteract();
        }

        /// <summary>
        /// The last values logged by DbgTraceGrab; a new line is logged only when one of them
        /// changes.
        /// </summary>
        bool lastDbgHeld;
        bool lastDbgOurs;
        bool dbgInit;

        // Verbose trace of the grabber state and grabbedStaticGrabObject
        // whenever our pylon is (un)held.
        void DbgTraceGrab()
        {
            // Does nothing unless the verbose config entry exists and is on.
            if (ConfigSettings.VerboseLogs == null
                || !ConfigSettings.VerboseLogs.Value)
                return;
            try
            {
                var avatar = PlayerAvatar.instance;
                if (avatar == null)
                    return;
                var flags = BindingFlags.Instance | BindingFlags.NonPublic
                            | BindingFlags.Public;
                if (avatarGrabberField == null)
                    avatarGrabberField = typeof(PlayerAvatar)
                        .GetField("physGrabber", flags);
                var grabber = avatarGrabberField?.GetValue(avatar);
                if (grabber == null)
                    return;
                if (grabStateField == null)
                    grabStateField = grabber.GetType().GetField("grabState", flags);
                if (grabberStaticField == null)
                    grabberStaticField = grabber.GetType()
                        .GetField("grabbedStaticGrabObject", flags);
                // Gives -99 when the grabState field is missing or its value is not an int.
                int state = grabStateField?.GetValue(grabber) is int stateValue
                                ? stateValue : -99;
                var grabbed = grabberStaticField?.GetValue(grabber);
                bool ours = grabbed == grabHandle;
                // dbgInit forces a log line on the first call. After that, a line is logged only
                // when held, the grab state or ownership changes.
                if (!dbgInit || held != lastDbgHeld
                    || state != lastDbgState || ours != lastDbgOurs)
                {
                    dbgInit = true;
                    lastDbgHeld = held;
                    lastDbgState = state;
                    lastDbgOurs = ours;
                    string grabbedName = grabbed != null ? grabbed.GetType().Name
                                                         : "null";
                    string handleState = "no-handle";
                    if (grabHandle != null)
                    {
                        if (staticDeadField == null)
                            staticDeadField = typeof(StaticGrabObject)
                                .GetField("dead", flags);
                        if (staticPhotonField == null)
                            staticPhotonField = typeof(StaticGrabObject)
                                .GetField("photonView", flags);
                        var dead = staticDeadField?.GetValue(grabHandle);
                        int? viewId = (staticPhotonField?.GetValue(grabHandle)
                                           as PhotonView)?.ViewID;
                        handleState = string.Format("en={0} active={1} dead={2} view={3}",
                            grabHandle.enabled, grabHandle.isActiveAndEnabled,
                            dead, viewId);
                    }
                    Plugin.Log(string.Format(
                        "totem grab: held={0} ours={1}({2}) state={3} handle[{4}]",
                        held, ours, grabbedName, state, handleState));
                }
            }
            catch { }
        }

        // Vanilla grabbed-object state plus an aimed-at fallback so the
        // hold still counts if that field turns out to be hidden.
        bool VanillaHold()
        {
            // The handle check matters. With a null handle, a grabber holding no static object
            // would also read null, the comparison would match, and that would count as held.
            if (grabHandle != null && VanillaHoldsTotem())
                return true;
            return AimedGrabFallback();
        }

        /// <summary>
        /// True only when the local avatar's physGrabber reports our StaticGrabObject as its
        /// grabbed static object. Any reflection failure gives false.
        /// </summary>
        bool VanillaHoldsTotem()
        {
            try
            {
                var avatar = PlayerAvatar.instance;
                if (avatar == null)
                    return false;
                var flags = BindingFlags.Instance | BindingFlags.NonPublic
                            | BindingFlags.Public;
                if (avatarGrabberField == null)
                    avatarGrabberField = typeof(PlayerAvatar)
                        .GetField("physGrabber", flags);
                var grabber = avatarGrabberField?.GetValue(avatar);
                if (grabber == null)
                    return false;
                if (grabberStaticField == null)
                    grabberStaticField = grabber.GetType()
                        .GetField("grabbedStaticGrabObject", flags);
                // Both sides are typed as object, so this is a reference comparison.
                return grabberStaticField?.GetValue(grabber) == grabHandle;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reflection handles cached across frames and shared by every helper. Each grabber field
        /// is resolved from the runtime type of the first grabber seen.
        /// </summary>
        static FieldInfo avatarGrabberField;
        static FieldInfo grabberStaticField;
        static FieldInfo grabStateField;
        static FieldInfo staticDeadField;
        static FieldInfo staticPhotonField;
        static FieldInfo grabberPhysField;

        // A player with no hands (disabled) holds nothing.
        bool AimedGrabFallback()
        {
            try
            {
                // Only an aimed-at pylon can be held through the fallback.
                if (!aimed)
                    return false;
                var avatar = PlayerAvatar.instance;
                if (avatar == null || GameInternals.IsPlayerDisabled(avatar))
                    return false;
                var flags = BindingFlags.Instance | BindingFlags.NonPublic
                            | BindingFlags.Public;
                if (avatarGrabberField == null)
                    avatarGrabberField = typeof(PlayerAvatar)
                        .GetField("physGrabber", flags);
                var grabber = avatarGrabberField?.GetValue(avatar);
                if (grabber == null)
                    return false;
                if (grabberPhysField == null)
                    grabberPhysField = grabber.GetType()
                        .GetField("grabbedPhysGrabObject", flags);
                // Holding anything physical means the hands are taken.
                if (grabberPhysField?.GetValue(grabber) != null)
                    return false;
                // True for every frame the grab key stays down, not only on the frame it is
                // pressed.
                return SemiFunc.InputHold(InputKey.Grab);
            }
            catch
            {
                return false;
            }
        }

        // Raycast along the aim ray; walls in the way block it.
        bool AimedAtTotem()
        {
            if (pylonCollider == null)
                return false;
            if (!AimRay(out Ray ray))
                return false;
            // The ray reaches at most 4 units, and the first thing it hits must be the pylon's
            // collider, so any nearer collider blocks it.
            return Physics.Raycast(ray, out RaycastHit hit, 4f)
                   && hit.collider == pylonCollider;
        }

        // Uses the camera's override transform so the aim follows what the
        // player is looking at; falls back to the main camera.
        static FieldInfo localCameraField;
        static MethodInfo overrideTransformMethod;

        /// <summary>
        /// Tries the avatar's local camera override transform first. A null avatar makes GetValue
        /// throw on the instance field, and a missing camera or transform throws on purpose. In
        /// every failure case the catch builds the ray from Camera.main, and false is returned only
        /// when there is no main camera either.
        /// </summary>
        static bool AimRay(out Ray ray)
        {
            // Assigns the out parameter so that every return path, including the catch, has one.
            ray = default;
            try
            {
                var avatar = PlayerAvatar.instance;
                var flags = BindingFlags.Instance | BindingFlags.NonPublic
                            | BindingFlags.Public;
                if (localCameraField == null)
                    localCameraField = typeof(PlayerAvatar)
                        .GetField("localCamera", flags);
                var cam = localCameraField?.GetValue(avatar);
                if (cam == null)
                    throw new Exception("no localCamera");
                if (overrideTransformMethod == null)
                    overrideTransformMethod = cam.GetType()
                        .GetMethod("GetOverrideTransform", flags);
                var t = overrideTransformMethod?.Invoke(cam, null) as Transform;
                if (t == null)
                    throw new Exception("no override transform");
                ray = new Ray(t.position, t.forward);
                return true;
            }
            catch
            {
                var cam = Camera.main;
                if (cam == null)
                    return false;
                ray = new Ray(cam.transform.position, cam.transform.forward);
                return true;
            }
        }

        // Turn the world-space text toward the local player's eyes; the eye
        // position is cached and refreshed sparsely, with the main camera as
        // fallback when there is none.
        Vector3? eyesCache;
        float nextEyes;

        /// <summary>
        /// LookRotation points the label's forward from the eyes toward the label, the orientation
        /// in which world-space TextMeshPro reads unmirrored. The 1e-3 squared-length guard, about
        /// 3 cm, skips a near-zero direction that would give a degenerate rotation.
        /// </summary>
        void FaceReader(Vector3? eyes)
        {
            if (eyes != null)
            {
                var to = label.transform.position - eyes.Value;
                if (to.sqrMagnitude > 1e-3f)
                    label.transform.rotation =
                        Quaternion.LookRotation(to);
                return;
            }
            // Used only when LocalEyes found no player at all.
            var cam = GameInternals.MainCamera();
            if (cam != null)
            {
                var to = label.transform.position - cam.transform.position;
                if (to.sqrMagnitude > 1e-3f)
                    label.transform.rotation =
                        Quaternion.LookRotation(to);
            }
        }

        // The local player's head only: remote players standing at the
        // terminal must never drive the text facing.
        internal static Vector3? LocalEyes()
        {
            // Returns the first listed player whose PhotonView is owned locally, then falls back
            // to PlayerAvatar.instance. The result is a point 1.6 units above that player's
            // transform.
            var list = SemiFunc.PlayerGetList();
            if (list != null)
                foreach (var p in list)
                    if (p != null && p.photonView != null && p.photonView.IsMine)
                        return p.transform.position + Vector3.up * 1.6f;
            var avatar = PlayerAvatar.instance;
            if (avatar != null)
                return avatar.transform.position + Vector3.up * 1.6f;
            return null;
        }

        // Full flare while held, pulse when usable, dim otherwise.
        void Flare()
        {
            // sin ranges from -1 to 1, so a usable but unheld pylon swings between 0.5 and 1.0
            // every 2π/4 ≈ 1.57 s. At glow 1 the emission is (1, 0.8, 0.1), and at 0.25 it is
            // (0.25, 0.2, 0.025).
            float glow = held ? 1f
                : currentUsable
                    ? 0.75f + 0.25f * Mathf.Sin(Time.time * 4f) : 0.25f;
            if (pylonMaterial != null && pylonMaterial.HasProperty("_EmissionColor"))
                pylonMaterial.SetColor("_EmissionColor",
                    new Color(1f * glow, 0.8f * glow, 0.1f * glow));
            // Held, the halo grows to 0.45 × 1.35 ≈ 0.61. Usable, it breathes between about 0.423
            // and 0.477 in step with the glow.
            float pulse = held ? 1.35f
                : currentUsable ? 1f + 0.06f * Mathf.Sin(Time.time * 4f) : 1f;
            if (haloRenderer != null)
                haloRenderer.transform.localScale =
                    new Vector3(0.45f, 0.45f, 0.45f) * pulse;
        }

        /// <summary>
        /// Usable needs at least one downed teammate and team funds of at least the cost. For
        /// example, with cost 500 and funds 400 the pylon stays grey whatever the dead count. With
        /// 2 downed, the label reads "REVIVIR (2)", plus "  [E]" when held and usable, then the
        /// cost label on a second line.
        /// </summary>
        void Refresh()
        {
            int team = TeamState.LocalTeam;
            int dead = TeamRevive.DeadCount(team);
            int cost = TeamRevive.Cost();
            bool hasFunds = TeamState.ReviveFunds(team) >= cost;
            currentUsable = dead > 0 && hasFunds;

            string text = dead == 0
                ? "REVIVIR"
                : $"REVIVIR ({dead})";
            if (held && currentUsable)
                text += "  [E]";
            text += "\n($" + TeamRevive.CostLabel(cost) + ")";

            if (text != lastText)
            {
                lastText = text;
                label.text = text;
            }
            label.color = currentUsable
                ? new Color(1f, 0.85f, 0.2f)
                : new Color(0.45f, 0.45f, 0.45f);
            // Holding overrides the colour with bright yellow and a black outline, even when the
            // pylon is not usable.
            if (held)
            {
                label.color = new Color(1f, 1f, 0.1f);
                label.outlineWidth = 0.12f;
                label.outlineColor = Color.black;
            }
            else if (label.outlineWidth != 0f)
            {
                label.outlineWidth = 0f;
            }
        }

        /// <summary>
        /// The checks run in order: level running, live local avatar, inside the truck, within 3.5
        /// units of the terminal root, and on Red or Blue. Only after these is the interact key
        /// read.
        /// </summary>
        void PollInteract()
        {
            if (!SemiFunc.RunIsLevel())
                return;
            var avatar = PlayerAvatar.instance;
            if (avatar == null || GameInternals.IsPlayerDisabled(avatar))
                return;
            if (!GameInternals.IsInTruck(avatar.RoomVolumeCheck))
                return;
            if (Vector3.Distance(avatar.transform.position, transform.position) > 3.5f)
                return;
            int team = TeamState.LocalTeam;
            if (team != TeamState.Red && team != TeamState.Blue)
                return;

            // True only on the frame the key goes down, so holding E sends a single request.
            bool pressed = SemiFunc.InputDown(InputKey.Interact);
            if (pressed)
                Plugin.LogVerbose(
                    $"totem E: aimed={aimed} held={held} dist={Vector3.Distance(avatar.transform.position, transform.position):F2}");
            // A downed teammate with a PhotonView is needed, because the request is addressed by
            // its owner's actor number. With none, an aimed press buzzes and an unaimed press
            // stays silent.
            if (!TeamRevive.TryFirstDead(team, out var downed) || downed.photonView == null)
            {
                if (pressed && aimed)
                    PlayErrorBuzz();
                return;
            }
            if (!aimed)
                return;
            // Aimed but not held: a press buzzes instead of sending a request.
            if (!held)
            {
                if (pressed)
                    PlayErrorBuzz();
                return;
            }
            if (!pressed)
                return;
            Plugin.Log($"Revive requested from totem: target actor {downed.photonView.OwnerActorNr}");
            // With no TeamNetworking instance nothing is sent. The outcome sound comes later
            // through OnReviveResult.
            TeamNetworking.Instance?.RequestRevive(downed.photonView.OwnerActorNr);
        }
    }
}
