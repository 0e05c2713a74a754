/*
 * Builds one grabbable confirm button beside every extraction point in a level and tracks which
 * team's players hold it, so that a check releases when both teams hold it or when one team has
 * held it alone for long enough. Ensure and Poll are called repeatedly from outside. Ensure builds
 * or re-anchors the buttons. Poll detects the local player's hold, reports it, and on the master
 * expires old holds, works out the flags and broadcasts them. The master keeps the per-actor holds
 * table and derives each button's Red and Blue flags and solo timers in RefreshLocal, then sends
 * changes through SendConfirm; other peers take them in through ApplyConfirm. A separate hold-sync
 * payload lets every peer pose remote players' grabbers onto the button they hold.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using Photon.Pun;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TeamWars
{
    internal static class TeamCheckConfirm
    {
        /// <summary>
        /// State for one extraction point: the spawned objects, the current team flags, the values
        /// last sent so MasterSync can skip unchanged sends, and the two solo-release streaks.
        /// </summary>
        private sealed class Button
        {
            public ExtractionPoint Point;
            public Vector3 BuildPos;
            public GameObject Root;
            public StaticGrabObject Handle;
            public Collider Aim;
            public Renderer Visual;
            public Material Material;
            public Light Glow;
            public Sound Success;
            public Sound Cancel;
            /// <summary>
            /// On the master these are true when that team holds the button or when the other
            /// team's granted release counts for it. On other peers they are the last values
            /// received through ApplyConfirm.
            /// </summary>
            public bool Red;
            public bool Blue;
            /// <summary>
            /// Sent, SentRed and SentBlue are the values last broadcast, and MasterSync compares
            /// against them to decide whether to send.
            /// </summary>
            public bool Sent;
            public bool SentRed;
            public bool SentBlue;
            public float SoloSince;    // when the held-alone streak began; 0 = no streak
            public bool SoloBypass;    // release granted for this check (lasts until hold-less)
            /// <summary>
            /// The second streak, kept by UpdateGoalSolo. GoalSoloGapSince marks when both holds
            /// dropped during a running streak (0 means no gap), and GoalSoloDenied keeps the
            /// unmet-goals log line to one per denial.
            /// </summary>
            public float GoalSoloSince;
            public bool GoalSoloBypass;
            public float GoalSoloGapSince;
            public bool GoalSoloDenied;
            public int SoloTeam = TeamApi.TeamNone;  // team holding solo, -1 none
            public int GoalSoloTeam = TeamApi.TeamNone;
            /// <summary>
            /// The countdown shown to players. SoloLive computes it on the master, and other peers
            /// copy it from the network; -1 seconds means no countdown is running.
            /// </summary>
            public int SoloSyncedTeam = TeamApi.TeamNone;
            public int SoloSyncedSecs = -1;
            /// <summary>
            /// These start at int.MinValue, which SoloLive never returns, so the first MasterSync
            /// comparison always differs and sends.
            /// </summary>
            public int SentSoloTeam = int.MinValue;
            public int SentSoloSecs = int.MinValue;
        }

        /// <summary>
        /// One reported hold: the button index and the Time.time of the last report. Holds ignores
        /// records older than HoldExpirySeconds.
        /// </summary>
        private sealed class HoldRec
        {
            public int Button;
            public float Time;
        }

        /// <summary>
        /// A button's position in this list is its index on the wire. Indices agree across peers
        /// because every peer builds its buttons from the same points sorted the same way.
        /// </summary>
        private static readonly List<Button> buttons = new List<Button>();
        /// <summary>
        /// Filled only on the master, through NoteHold. It maps an actor number to the one button
        /// that actor holds.
        /// </summary>
        private static readonly Dictionary<int, HoldRec> holds = new Dictionary<int, HoldRec>();
        /// <summary>
        /// -2 never equals a LocalHeldIndex result, which is -1 or a valid index, so the first Poll
        /// always sends.
        /// </summary>
        private static int lastSentHeld = -2;
        private static float lastHeartbeat;
        private static float lastFullSync;
        /// <summary>
        /// Once buttons exist, Ensure rescans no more often than every 2 seconds.
        /// </summary>
        private static float nextRescan;
        private static bool noPointLogged;
        private static float lastHoldSyncTime;
        /// <summary>
        /// While holding, Poll re-sends every second, so a record survives about two missed
        /// heartbeats before it stops counting.
        /// </summary>
        private const float HoldExpirySeconds = 3.5f;
        /// <summary>
        /// The actors whose grabber this peer has posed onto a button, mapped to that button's
        /// index.
        /// </summary>
        private static readonly Dictionary<int, int> remotePoses = new Dictionary<int, int>();
        /// <summary>
        /// HoldSetHash of an empty set is 0, so this starting value makes the first hold sync
        /// differ.
        /// </summary>
        private static int lastHoldSyncHash = int.MinValue;

        public static void Ensure()
        {
            // Buttons only exist inside a level run.
            if (!SemiFunc.RunIsLevel())
            {
                return;
            }

            // While no buttons exist, every call scans; after that, scans are throttled.
            if (buttons.Count > 0 && Time.time < nextRescan)
            {
                return;
            }

            nextRescan = Time.time + 2f;
            var points = FreshCheckPoints();
            if (points.Count == 0)
            {
                return;
            }

            // If the points are the same, in the same order, the existing buttons are kept
            // together with their streak state, and only drifted buttons are moved.
            if (SameSet(points))
            {
                RecheckDrift(); // never fights a grab; defers while held
                return;
            }

            // Any change in the set rebuilds every button, which also resets all solo streaks.
            // Clear releases remote poses before the old buttons go away.
            Clear();
            for (int i = 0; i < points.Count; i++)
            {
                Build(points[i]);
            }
            if (TeamNetworking.IsMasterSession)
            {
                // Pushes the fresh state at once so peers do not wait for the periodic full sync.
                BroadcastAll(); // joiners get the state once (also re-sent every 10s)
            }
            Plugin.Log($"Confirm buttons: {buttons.Count} built (dual-grab release)");
        }

        public static void Forget()
        {
            // Also resets lastSentHeld, so the next Poll reports the local hold again.
            Clear(); // buttons are tied to the level's check points
            holds.Clear();
            lastSentHeld = -2;
        }

        private static void Clear()
        {
            // This must run before the list is cleared, because ReleasePose reads
            // buttons[index].Handle to decide whether to drop the grab flag.
            ReleaseAllPoses();
            foreach (Button button in buttons)
            {
                if (button.Root != null)
                {
                    Object.Destroy(button.Root);
                }
            }
            buttons.Clear();
        }

        private static List<ExtractionPoint> FreshCheckPoints()
        {
            // Unity objects that have been destroyed compare equal to null, so the RemoveAll below
            // drops them.
            var points = new List<ExtractionPoint>(Object.FindObjectsOfType<ExtractionPoint>());
            points.RemoveAll(delegate(ExtractionPoint point)
            {
                return point == null;
            });
            points.Sort(delegate(ExtractionPoint left, ExtractionPoint right)
            {
                // The order is by x, then by z. For example, (5, 0, 2) and (5, 0, -1) share x, so
                // the point with z = -1 comes first.
                return left.transform.position.x.CompareTo(right.transform.position.x) == 0
                    ? left.transform.position.z.CompareTo(right.transform.position.z)
                    : left.transform.position.x.CompareTo(right.transform.position.x);
            });
            return points;
        }

        private static bool SameSet(List<ExtractionPoint> points)
        {
            // The comparison is by reference and by position. A reordered list therefore counts as
            // a different set and triggers a rebuild.
            if (buttons.Count != points.Count)
            {
                return false;
            }
            for (int i = 0; i < points.Count; i++)
            {
                if (buttons[i].Point != points[i])
                {
                    return false;
                }
            }
            return true;
        }

        private static void RecheckDrift()
        {
            for (int i = 0; i < buttons.Count; i++)
            {
                Button button = buttons[i];
                if (button.Point == null || button.Root == null)
                {
                    continue;
                }
                // follows the check point's transform
                Vector3 anchor = button.Point.transform.TransformPoint(ButtonLocalOffset);
                // Drift of up to 0.25 m is tolerated, so small shifts of the point do not move the
                // button.
                if (Vector3.Distance(button.Root.transform.position, anchor) <= 0.25f)
                {
                    continue;
                }
                // Grabbed reflects the local game state, so this check works on every peer.
                if (button.Handle != null && button.Handle.grabbed)
                {
                    continue; // never move under a hand
                }
                // The holds table is filled only on the master. On other peers this loop finds
                // nothing, and only the grab check above prevents a move.
                bool isHeld = false;
                foreach (KeyValuePair<int, HoldRec> entry in holds)
                {
                    if (entry.Value.Button == i)
                    {
                        isHeld = true;
                        break;
                    }
                }
                if (isHeld)
                {
                    continue;
                }
                // Only the yaw of the point is copied, so the button stays upright even if the
                // point is tilted.
                button.Root.transform.rotation = Quaternion.Euler(0f, button.Point.transform.eulerAngles.y, 0f);
                button.Root.transform.position = anchor;
                Plugin.Log("Confirm button re-anchored to its check-relative spot");
            }
        }

        private static void Build(ExtractionPoint point)
        {
            // Build places a root at the point's offset with the point's yaw, then adds a knob
            // that copies the check button's renderers, an aim box, the grab components, a pole, a
            // light and two sounds. Finally it registers and paints the button.
            var button = new Button { Point = point };
            MeshRenderer mesh = GameInternals.CheckButtonMesh(point);

            var root = new GameObject("TeamWarsConfirmButton");
            root.transform.rotation = Quaternion.Euler(0f, point.transform.eulerAngles.y, 0f);
            root.transform.position = point.transform.TransformPoint(ButtonLocalOffset);
            button.Root = root;

            var knob = new GameObject("Knob");
            knob.transform.SetParent(root.transform, false);
            knob.transform.localPosition = Vector3.zero;

            // Clone the check-button's renderers (meshes and materials only).
            GameObject geometry = mesh != null ? mesh.gameObject : null;
            // If GameInternals finds no mesh for this point, the sphere fallback below is used.
            if (geometry != null)
            {
                // The views are only logged. The copy below takes meshes and materials and nothing
                // else from the source.
                PhotonView[] geometryViews = geometry.GetComponentsInChildren<PhotonView>();
                if (geometryViews.Length > 0)
                {
                    // the clone takes no photon views; the source's are logged
                    var parts = new List<string>();
                    foreach (PhotonView view in geometryViews)
                    {
                        parts.Add(view.ViewID.ToString());
                    }
                    Plugin.Log($"Confirm button source carries {geometryViews.Length} photon view(s) ({string.Join(",", parts.ToArray())}); cloning mesh-only");
                }
                // The knob takes the source's local rotation and scale. Each other renderer
                // becomes a direct child of the knob with its own local transform copied over.
                knob.transform.localRotation = geometry.transform.localRotation;
                knob.transform.localScale = geometry.transform.localScale;
                foreach (Renderer part in geometry.GetComponentsInChildren<Renderer>())
                {
                    if (part == null)
                    {
                        continue;
                    }
                    // The renderer on the source object itself is copied onto the knob, so no
                    // extra holder is made for it.
                    GameObject holder = part.gameObject == geometry
                        ? knob
                        : new GameObject(part.gameObject.name);
                    if (holder != knob)
                    {
                        holder.transform.SetParent(knob.transform, false);
                        holder.transform.localPosition = part.transform.localPosition;
                        holder.transform.localRotation = part.transform.localRotation;
                        holder.transform.localScale = part.transform.localScale;
                    }
                    var filter = part.GetComponent<MeshFilter>();
                    if (filter != null && filter.sharedMesh != null)
                    {
                        MeshFilter copy = holder.GetComponent<MeshFilter>();
                        if (copy == null)
                        {
                            copy = holder.AddComponent<MeshFilter>();
                        }
                        copy.sharedMesh = filter.sharedMesh;
                    }
                    MeshRenderer renderer = holder.GetComponent<MeshRenderer>();
                    if (renderer == null)
                    {
                        renderer = holder.AddComponent<MeshRenderer>();
                    }
                    var sourceMesh = part as MeshRenderer;
                    if (sourceMesh != null)
                    {
                        renderer.sharedMaterials = sourceMesh.sharedMaterials;
                    }
                    else
                    {
                        renderer.sharedMaterials = part.sharedMaterials;
                    }
                }
                // The material is copied so that Paint recolours this button alone and not the
                // shared material of the check point.
                button.Visual = knob.GetComponentInChildren<Renderer>();
                if (button.Visual != null)
                {
                    button.Material = new Material(button.Visual.sharedMaterial);
                    button.Visual.material = button.Material;
                }
                // AIM = the clone's measured world box, converted to knob-local space.
                var box = knob.AddComponent<BoxCollider>();
                // Aim is the collider that AimHeldIndex's raycast looks for. Its size comes from
                // the copied renderers' world bounds.
                button.Aim = box;
                {
                    // Any stays true until the first renderer's bounds seed world. Every later
                    // renderer widens the box.
                    bool any = true;
                    Bounds world = default;
                    foreach (Renderer geometryRenderer in knob.GetComponentsInChildren<Renderer>())
                    {
                        MeshFilter geometryFilter = geometryRenderer.GetComponent<MeshFilter>();
                        // Renderers with no MeshFilter at all are still counted; only a filter
                        // with an empty mesh is skipped.
                        if (geometryFilter != null && geometryFilter.sharedMesh == null)
                        {
                            continue; // a filter with no mesh behind it
                        }
                        if (any)
                        {
                            world = geometryRenderer.bounds;
                            any = false;
                        }
                        else
                        {
                            world.Encapsulate(geometryRenderer.bounds);
                        }
                    }
                    if (!any)
                    {
                        // World sizes are divided by the knob's lossy scale to get local units,
                        // and an axis at zero scale is divided by 1. For example, a 0.4 m width at
                        // scale 2 gives 0.2 local, padded to 0.35, which is about 0.7 m in the
                        // world.
                        box.center = knob.transform.InverseTransformPoint(world.center);
                        Vector3 lossy = knob.transform.lossyScale;
                        Vector3 size = world.size;
                        size.x /= Mathf.Abs(lossy.x) > 0.0001f ? Mathf.Abs(lossy.x) : 1f;
                        size.y /= Mathf.Abs(lossy.y) > 0.0001f ? Mathf.Abs(lossy.y) : 1f;
                        size.z /= Mathf.Abs(lossy.z) > 0.0001f ? Mathf.Abs(lossy.z) : 1f;
                        box.size = size + Vector3.one * 0.15f; // hand-friendly, still tight
                        Plugin.Log($"Confirm button aim: world size {world.size.x:F2}x{world.size.y:F2}x{world.size.z:F2}");
                    }
                    else
                    {
                        // If no renderer gave bounds, a 0.6-unit cube around the knob is used.
                        box.center = Vector3.zero;
                        box.size = Vector3.one * 0.6f;
                    }
                }
            }
            else
            {
                // last resort: a visible ball so the button never vanishes
                GameObject disc = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                // The sphere is a sibling of the knob, and both sit at the root's origin. Its own
                // collider is destroyed so that the knob's box stays the only aim target.
                disc.transform.SetParent(root.transform, false);
                disc.transform.localPosition = Vector3.zero;
                disc.transform.localScale = Vector3.one * 0.35f;
                Object.Destroy(disc.GetComponent<Collider>());
                button.Visual = disc.GetComponent<Renderer>();
                button.Material = button.Visual.material;
                var box = knob.AddComponent<BoxCollider>();
                box.size = Vector3.one * 0.6f;
                button.Aim = box;
            }
            // grabbable tag and the default layer
            knob.tag = "Phys Grab Object";
            knob.layer = 0;
            // If this fails, Handle may stay null. VanillaHeldIndex then never matches, and
            // PoseHolder drops poses for this button, which leaves aiming as the only way to hold
            // it.
            try
            {
                knob.AddComponent<PhotonView>();
                button.Handle = knob.AddComponent<StaticGrabObject>();
                // This transform is also where PoseHolder points remote hands, and it is what
                // ReleasePose compares against.
                button.Handle.colliderTransform = knob.transform;
            }
            catch (Exception error)
            {
                Plugin.Log("Confirm button: vanilla grab setup failed: " + error.Message);
            }

            // vertical pole under the knob
            GameObject pole = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            // The pole's collider is removed so that it cannot block the aim ray. AimHeldIndex
            // stops at the first non-trigger collider it hits.
            pole.name = "Pole";
            pole.transform.SetParent(root.transform, false);
            pole.transform.localPosition = new Vector3(0f, -0.45f, 0f);
            pole.transform.localScale = new Vector3(0.12f, 0.45f, 0.12f);
            Object.Destroy(pole.GetComponent<Collider>());

            var glow = new GameObject("Glow");
            glow.transform.SetParent(root.transform, false);
            glow.transform.localPosition = Vector3.zero;
            // Paint sets the light's colour. Black leaves the light at intensity 1 but emitting
            // nothing.
            button.Glow = glow.AddComponent<Light>();
            button.Glow.range = 4f;
            button.Glow.intensity = 1f;

            // confirm / cancel sounds borrowed from the check point
            BindingFlags soundFlags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
            // These fields are read by reflection. If a field is missing, the Sound stays null and
            // ApplyConfirm skips playing it.
            button.Success = typeof(ExtractionPoint).GetField("soundSuccess", soundFlags)?.GetValue(point) as Sound;
            button.Cancel = typeof(ExtractionPoint).GetField("soundCancel", soundFlags)?.GetValue(point) as Sound;

            // Build runs in sorted order, so each button's list index matches its point's place in
            // FreshCheckPoints.
            buttons.Add(button);
            Paint(button);
        }

        private static int LocalHeldIndex()
        {
            // A real grab reported by the game's grabber wins. Otherwise aiming at the button
            // while holding the grab input counts as holding it.
            int vanilla = VanillaHeldIndex();
            return vanilla >= 0 ? vanilla : AimHeldIndex();
        }

        // The local avatar's grabber reports the static grab object it holds.
        private static int VanillaHeldIndex()
        {
            // Both lookups are done by reflection. Any exception is swallowed and reads as
            // "holding nothing" (-1).
            PlayerAvatar local = PlayerAvatar.instance;
            if (local == null)
            {
                return -1;
            }
            try
            {
                BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
                object grabber = typeof(PlayerAvatar).GetField("physGrabber", flags)?.GetValue(local);
                if (grabber == null)
                {
                    return -1;
                }
                object grabbed = grabber.GetType().GetField("grabbedStaticGrabObject", flags)?.GetValue(grabber);
                if (grabbed == null)
                {
                    return -1;
                }
                for (int i = 0; i < buttons.Count; i++)
                {
                    // The grabbed object is matched by reference against each button's Handle. A
                    // null Handle never matches a non-null grabbed object.
                    if (ReferenceEquals(grabbed, buttons[i].Handle))
                    {
                        return i;
                    }
                }
            }
            catch
            {
            }
            return -1;
        }

        // Aimed hold: the local player is active, holds no physics object, holds the
        // grab input, and the grab ray reaches one of our buttons before any
        // non-trigger collider.
        private static int AimHeldIndex()
        {
            // The FieldInfo lookups are cached in static fields on first use. The grabber fields
            // come from the runtime type of the first grabber seen.
            try
            {
                PlayerAvatar local = PlayerAvatar.instance;
                if (local == null)
                {
                    return -1;
                }
                BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
                if (aimGrabberField == null)
                {
                    aimGrabberField = typeof(PlayerAvatar).GetField("physGrabber", flags);
                }
                object grabber = aimGrabberField?.GetValue(local);
                if (grabber == null)
                {
                    return -1;
                }
                Type avatarType = local.GetType();
                if (avatarType.GetField("isDisabled", flags)?.GetValue(local) is bool isDisabled && isDisabled)
                {
                    return -1;
                }
                if (avatarType.GetField("deadSet", flags)?.GetValue(local) is bool isDown && isDown)
                {
                    return -1;
                }
                Type grabberType = grabber.GetType();
                if (aimPhysField == null)
                {
                    aimPhysField = grabberType.GetField("grabbedPhysGrabObject", flags);
                }
                // A player carrying a physics object cannot also hold a button by aim.
                if (aimPhysField?.GetValue(grabber) != null)
                {
                    return -1;
                }
                if (!SemiFunc.InputHold(InputKey.Grab))
                {
                    return -1;
                }
                if (aimRangeField == null)
                {
                    aimRangeField = grabberType.GetField("grabRange", flags);
                }
                // If the range field cannot be read, a range of 3 is used.
                float range = aimRangeField?.GetValue(grabber) is float v ? v : 3f;
                if (!AimRay(out Ray ray))
                {
                    return -1;
                }
                // RaycastAll returns hits in no set order, so they are sorted nearest first.
                RaycastHit[] hits = Physics.RaycastAll(ray, range);
                Array.Sort(hits, delegate(RaycastHit leftHit, RaycastHit rightHit)
                {
                    return leftHit.distance.CompareTo(rightHit.distance);
                });
                // Triggers in front of a button are passed through, and the first solid collider
                // ends the search. For example, a trigger at 0.5, a wall at 1.2 and the button at
                // 1.8 give -1.
                foreach (RaycastHit hit in hits)
                {
                    for (int i = 0; i < buttons.Count; i++)
                    {
                        Collider aim = buttons[i].Aim;
                        if (aim != null && aim.enabled && hit.collider == aim)
                        {
                            return i;
                        }
                    }
                    if (hit.collider != null && !hit.collider.isTrigger)
                    {
                        return -1;
                    }
                }
            }
            catch
            {
            }
            return -1;
        }

        private static bool AimRay(out Ray ray)
        {
            ray = default;
            // The local camera's override transform gives the ray; any failure falls
            // back to the main camera's ray.
            try
            {
                // The throws below are caught by this method's own catch, which then builds the
                // ray from Camera.main. If there is no main camera, the result is false.
                PlayerAvatar local = PlayerAvatar.instance;
                BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
                if (aimCameraField == null)
                {
                    aimCameraField = typeof(PlayerAvatar).GetField("localCamera", flags);
                }
                object camera = aimCameraField?.GetValue(local);
                if (camera == null)
                {
                    throw new Exception("no localCamera");
                }
                if (aimOverrideMethod == null)
                {
                    aimOverrideMethod = camera.GetType().GetMethod("GetOverrideTransform", flags);
                }
                Transform over = aimOverrideMethod?.Invoke(camera, null) as Transform;
                if (over == null)
                {
                    throw new Exception("no override transform");
                }
                ray = new Ray(over.position, over.forward);
                return true;
            }
            catch
            {
                Camera cam = Camera.main;
                if (cam == null)
                {
                    return false;
                }
                ray = new Ray(cam.transform.position, cam.transform.forward);
                return true;
            }
        }

        /// <summary>
        /// Reflection handles cached after the first lookup. The pose fields are set once in
        /// PoseHolder from the first grabber's type and reused by ReleasePose.
        /// </summary>
        private static FieldInfo aimGrabberField;
        private static FieldInfo aimStaticField;
        private static FieldInfo aimPhysField;
        private static FieldInfo aimRangeField;
        private static FieldInfo aimCameraField;
        private static MethodInfo aimOverrideMethod;
        /// <summary>
        /// Used only by UpdateGoalSolo. The plain solo streak ends on the first tick with no hold.
        /// </summary>
        private const float HoldGapGraceSeconds = 3f; // release streak tolerance for dual-hold jitter
        private static FieldInfo poseAvatarGrabberField;
        private static FieldInfo posePointField;
        private static FieldInfo poseLocalField;
        private static FieldInfo poseTransformField;
        private static FieldInfo poseGrabbedField;

        public static void Poll()
        {
            // Nothing runs outside a level or before Ensure has built buttons.
            if (!SemiFunc.RunIsLevel() || buttons.Count == 0)
            {
                return;
            }

            int held = LocalHeldIndex();
            // The hold is sent when it changes, and again every second while holding, which keeps
            // the master's record inside the 3.5-second expiry. A release (-1) is sent once, with
            // no heartbeat after it.
            if (held != lastSentHeld || (held >= 0 && Time.time - lastHeartbeat > 1f))
            {
                lastSentHeld = held;
                lastHeartbeat = Time.time;
                TeamNetworking.Instance?.SendHold(held);
                if (TeamNetworking.IsMasterSession)
                {
                    // The master writes its own hold into the table directly. If there is no
                    // Photon local player, TeamState.LocalActor is used as the actor number.
                    NoteHold(PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : TeamState.LocalActor, held);
                }
            }

            if (TeamNetworking.IsMasterSession)
            {
                // The order matters: stale holds are dropped before MasterSync derives the flags,
                // and the hold-sync mirror then reflects the pruned set.
                Expire();
                MasterSync();
                MaybeBroadcastHoldSync();
                if (Time.time - lastFullSync > 10f)
                {
                    lastFullSync = Time.time; // late joiners learn the state without asking
                    BroadcastAll();
                }
            }
            // Every peer repaints from its current Red and Blue flags: computed ones on the
            // master, received ones elsewhere.
            PaintAll();
        }

        public static void NoteHold(int actor, int index)
        {
            // Only the master keeps the holds table. Calls on other peers do nothing.
            if (!TeamNetworking.IsMasterSession)
            {
                return;
            }
            // A negative or out-of-range index, such as -1 for "holding nothing", removes the
            // actor's record. A valid index replaces any earlier record and refreshes its time.
            if (index < 0 || index >= buttons.Count)
            {
                holds.Remove(actor);
            }
            else
            {
                holds[actor] = new HoldRec { Button = index, Time = Time.time };
            }
            MaybeBroadcastHoldSync();
        }

        private static void Expire()
        {
            // Keys are collected first because a Dictionary cannot be changed while it is being
            // enumerated.
            var stale = new List<int>();
            foreach (KeyValuePair<int, HoldRec> entry in holds)
            {
                if (Time.time - entry.Value.Time > HoldExpirySeconds)
                {
                    stale.Add(entry.Key);
                }
            }
            foreach (int actor in stale)
            {
                holds.Remove(actor);
            }
        }

        private static void MasterSync()
        {
            for (int i = 0; i < buttons.Count; i++)
            {
                // Updates the flags and streaks for this button before comparing, so the send
                // carries this tick's state.
                RefreshLocal(i);
                Button button = buttons[i];
                bool confirmed = button.Red && button.Blue;
                SoloLive(i, out int soloTeam, out int soloSecs);
                // The synced fields are kept up to date on the master too, although its own
                // readers call SoloLive directly.
                button.SoloSyncedTeam = soloTeam;
                button.SoloSyncedSecs = soloSecs;
                // While a countdown runs, soloSecs changes about once a second, so a running
                // streak causes roughly one SendConfirm per second for that button.
                if (confirmed != button.Sent || button.Red != button.SentRed
                    || button.Blue != button.SentBlue || soloTeam != button.SentSoloTeam
                    || soloSecs != button.SentSoloSecs)
                {
                    button.Sent = confirmed;
                    button.SentRed = button.Red;
                    button.SentBlue = button.Blue;
                    button.SentSoloTeam = soloTeam;
                    button.SentSoloSecs = soloSecs;
                    TeamNetworking.Instance?.SendConfirm(i, confirmed, button.Red, button.Blue, soloTeam, soloSecs);
                }
            }
        }

        private static bool Holds(int index, int team)
        {
            foreach (KeyValuePair<int, HoldRec> entry in holds)
            {
                // The age is checked again here, so a record that expired since the last Expire
                // call no longer counts. The team comes from the actor number at the moment of the
                // check.
                if (entry.Value.Button == index && TeamState.GetTeam(entry.Key) == team
                    && Time.time - entry.Value.Time <= HoldExpirySeconds)
                {
                    return true;
                }
            }
            return false;
        }

        // Teams whose hold is still missing for this check; both while the check has
        // no button yet.
        public static List<int> MissingHolders(ExtractionPoint point)
        {
            // This returns the teams whose hold is still needed, after exclusive claims and any
            // granted solo releases. On a non-master peer the holds table is empty and
            // RefreshLocal does nothing, so both teams stay listed unless KeepOwner changes the
            // list.
            var missing = new List<int>();
            int index = IndexOf(point);
            if (index < 0)
            {
                if (!noPointLogged)
                {
                    noPointLogged = true;
                    Plugin.Log("Confirm buttons: a check has no button yet; gate stays closed for it");
                }
                missing.Add(TeamState.Red);
                missing.Add(TeamState.Blue);
                return missing;
            }
            // Reset so that the next check found without a button logs again.
            noPointLogged = false;
            if (!Holds(index, TeamState.Red))
            {
                missing.Add(TeamState.Red);
            }
            if (!Holds(index, TeamState.Blue))
            {
                missing.Add(TeamState.Blue);
            }
            if (TeamExclusiveClaims.Enabled)
            {
                TeamExclusiveClaims.KeepOwner(point, missing);
            }
            // Refreshes the streaks first, so a release granted on this tick already counts below.
            RefreshLocal(index);
            if (index >= 0 && index < buttons.Count)
            {
                Button solo = buttons[index];
                if (solo.SoloBypass && solo.SoloTeam != TeamApi.TeamNone)
                {
                    // A granted release removes the other team. For example, if Red has held alone
                    // past the limit, missing starts as [Blue], and removing Blue leaves it empty.
                    missing.Remove(solo.SoloTeam == TeamState.Red ? TeamState.Blue : TeamState.Red);
                }
                if (solo.GoalSoloBypass && solo.GoalSoloTeam != TeamApi.TeamNone)
                {
                    missing.Remove(solo.GoalSoloTeam == TeamState.Red ? TeamState.Blue : TeamState.Red);
                }
            }
            return missing;
        }

        public static bool Confirmed(ExtractionPoint point)
        {
            int index = IndexOf(point);
            if (index < 0 || index >= buttons.Count)
            {
                return false;
            }
            Button button = buttons[index];
            // On a claimed check, only the owning team's flag decides. With no owner, or with
            // claims turned off, both flags are needed.
            if (TeamExclusiveClaims.Enabled)
            {
                int owner = TeamExclusiveClaims.OwnerOf(point);
                if (owner == TeamState.Red)
                {
                    return button.Red;
                }
                if (owner == TeamState.Blue)
                {
                    return button.Blue;
                }
            }
            return button.Red && button.Blue;
        }

        public static void HolderFlags(ExtractionPoint point, out bool red, out bool blue)
        {
            red = false;
            blue = false;
            int index = IndexOf(point);
            if (index < 0 || index >= buttons.Count)
            {
                return;
            }
            // On non-master peers RefreshLocal returns at once, and the flags are the last ones
            // received.
            RefreshLocal(index); // flags track the holds this instant
            red = buttons[index].Red;
            blue = buttons[index].Blue;
        }

        private static int IndexOf(ExtractionPoint point)
        {
            for (int i = 0; i < buttons.Count; i++)
            {
                if (buttons[i].Point == point)
                {
                    return i;
                }
            }
            return -1;
        }

        private static void RefreshLocal(int index)
        {
            // Only the master has the holds table, so only it derives the flags.
            if (!TeamNetworking.IsMasterSession)
            {
                return;
            }
            bool red = Holds(index, TeamState.Red);
            bool blue = Holds(index, TeamState.Blue);
            Button button = buttons[index];
            // Solo streaks run only while claims are off or the check has no owner. An owned check
            // has its streaks wiped.
            bool unclaimed = !TeamExclusiveClaims.Enabled || TeamExclusiveClaims.OwnerOf(button.Point) == TeamApi.TeamNone;
            if (unclaimed)
            {
                UpdateSolo(index, red, blue);
                UpdateGoalSolo(index, red, blue);
            }
            else
            {
                ResetClaimedSolo(index);
            }
            // A team's flag is also set when the other team has a granted release. For example,
            // with Blue holding alone past the limit, both Red and Blue become true and the check
            // counts as confirmed.
            button.Red = red || (unclaimed && ((button.SoloBypass && button.SoloTeam == TeamState.Blue)
                || (button.GoalSoloBypass && button.GoalSoloTeam == TeamState.Blue)));
            button.Blue = blue || (unclaimed && ((button.SoloBypass && button.SoloTeam == TeamState.Red)
                || (button.GoalSoloBypass && button.GoalSoloTeam == TeamState.Red)));
        }

        // a claimed check carries no solo streak or release
        private static void ResetClaimedSolo(int index)
        {
            // Logs only when a streak or release was actually cleared, then resets both streaks.
            var button = buttons[index];
            if (button.SoloTeam != TeamApi.TeamNone || button.SoloBypass)
            {
                Plugin.Log($"Confirm button {index}: solo streak cleared (check claimed)");
            }
            button.SoloTeam = TeamApi.TeamNone;
            button.SoloSince = 0f;
            button.SoloBypass = false;
            if (button.GoalSoloTeam != TeamApi.TeamNone || button.GoalSoloBypass)
            {
                Plugin.Log($"Confirm button {index}: both-goals solo streak cleared (check claimed)");
            }
            button.GoalSoloTeam = TeamApi.TeamNone;
            button.GoalSoloSince = 0f;
            button.GoalSoloBypass = false;
            button.GoalSoloGapSince = 0f;
            button.GoalSoloDenied = false;
        }

        public static string GateDebug(ExtractionPoint point)
        {
            int index = IndexOf(point);
            if (index < 0 || index >= buttons.Count)
            {
                return "no button";
            }
            Button button = buttons[index];
            // The owner is read even when claims are off. Only Red and Blue get a label; any other
            // value reads "shared".
            int owner = TeamExclusiveClaims.OwnerOf(point);
            string claim = owner == TeamState.Red ? "Rojo" : owner == TeamState.Blue ? "Azul" : "shared";
            return $"btn{index} haul {GameInternals.CheckHaul(point)}/"
                + $"{GameInternals.CheckGoal(point)} {claim}"
                + $" holds R={button.Red} B={button.Blue} bypass solo={button.SoloBypass} goals={button.GoalSoloBypass}";
        }

        private static float SoloMinutes()
        {
            // A config read that throws counts as 0, which turns the solo release off.
            try { return HostConfig.SoloHoldMinutes; } catch { return 0f; } // 0 = disabled
        }

        // Solo hold: both teams holding or nobody holding clears the streak; one team
        // holding alone starts it, and after the configured minutes the release opens
        // for that team. No streak runs while the other team has nobody alive.
        private static void UpdateSolo(int index, bool redHold, bool blueHold)
        {
            // SoloSince set to 0 means no streak, so every branch that ends a streak sets it to 0
            // together with the team.
            Button button = buttons[index];
            float minutes = SoloMinutes();
            if (minutes <= 0f)
            {
                button.SoloTeam = TeamApi.TeamNone;
                button.SoloSince = 0f;   // off toggle takes effect on the next check
                button.SoloBypass = false;
                return;
            }
            // This covers both teams holding and neither team holding. A granted release is lost
            // on the first tick after the lone holder's record expires, with no grace period.
            if (redHold == blueHold)
            {
                if (button.SoloBypass)
                {
                    Plugin.Log($"Confirm button {index}: solo release lost (hold dropped)");
                }
                button.SoloTeam = TeamApi.TeamNone;
                button.SoloSince = 0f;
                button.SoloBypass = false;
                return;
            }
            int team = !redHold ? TeamState.Blue : TeamState.Red;
            TeamState.LivingCounts(out int redAlive, out int blueAlive);
            // Looks at the living count of the team that is not holding.
            if ((redHold ? blueAlive : redAlive) == 0)
            {
                button.SoloTeam = TeamApi.TeamNone; // the other team has nobody alive
                button.SoloSince = 0f;
                button.SoloBypass = false;
                return;
            }
            // A new team, or no running streak, restarts the timer. For example, with 2 minutes
            // configured and Red holding alone from t=100, the release opens at t=220 unless the
            // hold changes first.
            if (button.SoloTeam != team || button.SoloSince == 0f)
            {
                button.SoloTeam = team;
                button.SoloSince = Time.time;
                button.SoloBypass = false;
                Plugin.Log($"Confirm button {index}: solo hold by {(team == TeamState.Red ? "Rojo" : "Azul")} "
                    + $"({minutes:F1} min to release)");
            }
            else if (!button.SoloBypass && Time.time - button.SoloSince >= minutes * 60f)
            {
                button.SoloBypass = true;
                Plugin.Log($"Confirm button {index}: RELEASED (solo {(team == TeamState.Red ? "Rojo" : "Azul")} "
                    + $"hold {minutes:F1} min)");
            }
        }

        private static float GoalSoloMinutes()
        {
            try { return HostConfig.BothGoalsSoloMinutes; } catch { return 0f; } // 0 = disabled
        }

        // Both-goals solo hold: like the solo hold, but the streak only starts once both
        // teams have met their goals, and short hold gaps are tolerated.
        private static void UpdateGoalSolo(int index, bool redHold, bool blueHold)
        {
            // The goal-based solo streak also works from a timer. It ends on a dual hold or a
            // wiped opponent team, and while both holds are missing it only clears after a gap of
            // HoldGapGraceSeconds.
            Button button = buttons[index];
            float minutes = GoalSoloMinutes();
            if (minutes <= 0f)
            {
                button.GoalSoloTeam = TeamApi.TeamNone;
                button.GoalSoloSince = 0f; // off toggle takes effect on the next check
                button.GoalSoloBypass = false;
                button.GoalSoloGapSince = 0f;
                button.GoalSoloDenied = false;
                return;
            }
            if (redHold && blueHold)
            {
                if (button.GoalSoloBypass)
                {
                    Plugin.Log($"Confirm button {index}: both-goals solo release lost (dual hold)");
                }
                button.GoalSoloTeam = TeamApi.TeamNone;
                button.GoalSoloSince = 0f;
                button.GoalSoloBypass = false;
                button.GoalSoloGapSince = 0f;
                button.GoalSoloDenied = false;
                return;
            }
            if (!redHold && !blueHold)
            {
                // A running streak survives a short hold gap; a granted release ends
                // as soon as the hold drops.
                if (button.GoalSoloBypass)
                {
                    // A granted release ends at once when both holds are gone; the gap grace does
                    // not apply to it.
                    Plugin.Log($"Confirm button {index}: both-goals solo release lost (hold dropped)");
                    button.GoalSoloTeam = TeamApi.TeamNone;
                    button.GoalSoloSince = 0f;
                    button.GoalSoloBypass = false;
                    button.GoalSoloGapSince = 0f;
                    button.GoalSoloDenied = false;
                }
                else if (button.GoalSoloTeam == TeamApi.TeamNone || button.GoalSoloSince == 0f)
                {
                    // no streak running: nothing to keep
                }
                else if (button.GoalSoloGapSince == 0f)
                {
                    // The gap clock starts, but GoalSoloSince is not moved, so the streak keeps
                    // counting through the gap.
                    button.GoalSoloGapSince = Time.time;
                }
                else if (Time.time - button.GoalSoloGapSince >= HoldGapGraceSeconds)
                {
                    // A gap of 3 seconds or more ends the streak. A lone hold returning sooner
                    // clears GoalSoloGapSince just below, and the streak carries on.
                    Plugin.Log($"Confirm button {index}: both-goals solo streak reset "
                        + $"(hold gap {Time.time - button.GoalSoloGapSince:F1}s)");
                    button.GoalSoloTeam = TeamApi.TeamNone;
                    button.GoalSoloSince = 0f;
                    button.GoalSoloGapSince = 0f;
                    button.GoalSoloDenied = false;
                }
                return;
            }
            // Any single-team hold ends a gap, including one by the other team, which then
            // restarts the streak in the branch below.
            button.GoalSoloGapSince = 0f; // a single hold is the current truth
            int team = !redHold ? TeamState.Blue : TeamState.Red;
            TeamState.LivingCounts(out int redAlive, out int blueAlive);
            if ((redHold ? blueAlive : redAlive) == 0)
            {
                if (button.GoalSoloTeam != TeamApi.TeamNone)
                {
                    Plugin.Log($"Confirm button {index}: both-goals solo streak reset "
                        + $"(other team wiped: Rojo {redAlive} Azul {blueAlive} vivos)");
                }
                button.GoalSoloTeam = TeamApi.TeamNone; // nobody to hold against: nothing to guard
                button.GoalSoloSince = 0f;
                button.GoalSoloBypass = false;
                button.GoalSoloDenied = false;
                return;
            }
            // The goals are checked only when a streak starts. Once it is running, the else branch
            // no longer checks them.
            if (button.GoalSoloTeam != team || button.GoalSoloSince == 0f)
            {
                if (!TeamRound.GoalMet(TeamState.Red) || !TeamRound.GoalMet(TeamState.Blue))
                {
                    if (!button.GoalSoloDenied)
                    {
                        button.GoalSoloDenied = true; // one log per denial, not per tick
                        // Haul and Goal index 0 is logged under the Red label and index 1 under
                        // the Blue label.
                        Plugin.Log($"Confirm button {index}: solo hold by {(team == TeamState.Red ? "Rojo" : "Azul")} "
                            + $"without both goals (Rojo {TeamState.Haul[0]}/{TeamState.Goal[0]} "
                            + $"Azul {TeamState.Haul[1]}/{TeamState.Goal[1]}): streak waits for the goals");
                    }
                    button.GoalSoloTeam = TeamApi.TeamNone;
                    button.GoalSoloSince = 0f;
                    button.GoalSoloBypass = false;
                    return;
                }
                button.GoalSoloTeam = team;
                button.GoalSoloSince = Time.time;
                button.GoalSoloBypass = false;
                button.GoalSoloDenied = false;
                Plugin.Log($"Confirm button {index}: both-goals solo hold "
                    + $"by {(team == TeamState.Red ? "Rojo" : "Azul")} ({minutes:F1} min to release)");
            }
            else
            {
                button.GoalSoloDenied = false;
                if (!button.GoalSoloBypass && Time.time - button.GoalSoloSince >= minutes * 60f)
                {
                    button.GoalSoloBypass = true;
                    Plugin.Log($"Confirm button {index}: RELEASED (both-goals solo {(team == TeamState.Red ? "Rojo" : "Azul")} "
                        + $"hold {minutes:F1} min)");
                }
            }
        }

        // Live countdown: the running streak closest to release, as team and whole
        // seconds left (rounded up); -1/-1 when none runs or the check is claimed.
        private static void SoloLive(int index, out int team, out int secs)
        {
            // Only running streaks that have not been released compete, so the result goes back to
            // -1/-1 once a release is granted. For example, 120 s left on the solo streak and 45.2
            // s left on the goal streak give the goal team and 46.
            team = TeamApi.TeamNone;
            secs = -1;
            if (index < 0 || index >= buttons.Count)
            {
                return;
            }
            Button button = buttons[index];
            // With claims on, an owned check shows no countdown.
            if (TeamExclusiveClaims.Enabled && TeamExclusiveClaims.OwnerOf(button.Point) != TeamApi.TeamNone)
            {
                return;
            }
            int bestTeam = TeamApi.TeamNone;
            float bestRemaining = float.MaxValue;
            float minutes = SoloMinutes();
            if (minutes > 0f && !button.SoloBypass && button.SoloTeam != TeamApi.TeamNone && button.SoloSince != 0f)
            {
                float remaining = minutes * 60f - (Time.time - button.SoloSince);
                if (remaining < bestRemaining)
                {
                    bestRemaining = remaining;
                    bestTeam = button.SoloTeam;
                }
            }
            float goalMinutes = GoalSoloMinutes();
            if (goalMinutes > 0f && !button.GoalSoloBypass && button.GoalSoloTeam != TeamApi.TeamNone && button.GoalSoloSince != 0f)
            {
                float remaining = goalMinutes * 60f - (Time.time - button.GoalSoloSince);
                if (remaining < bestRemaining)
                {
                    bestRemaining = remaining;
                    bestTeam = button.GoalSoloTeam;
                }
            }
            if (bestTeam == TeamApi.TeamNone)
            {
                return;
            }
            team = bestTeam;
            // Rounding is up, and negative values are clamped, so an overdue streak that has not
            // yet been released shows 0.
            secs = Mathf.CeilToInt(Mathf.Max(0f, bestRemaining));
        }

        // Seconds left on this check's solo release, or null when none runs.
        public static float? SoloRemainingSeconds(ExtractionPoint point)
        {
            // The master computes the value live; other peers read the copy received through
            // ApplyConfirm.
            int index = IndexOf(point);
            if (index < 0 || index >= buttons.Count)
            {
                return default;
            }
            if (TeamNetworking.IsMasterSession)
            {
                SoloLive(index, out _, out int secs);
                return secs >= 0 ? (float?)secs : null;
            }
            int synced = buttons[index].SoloSyncedSecs; // client: synced copy only
            return synced >= 0 ? (float?)synced : null;
        }

        public static int SoloTeamFor(ExtractionPoint point)
        {
            int index = IndexOf(point);
            if (index < 0 || index >= buttons.Count)
            {
                // Returns TeamApi.TeamNone when the point has no button or no countdown is
                // running.
                return TeamApi.TeamNone;
            }
            if (TeamNetworking.IsMasterSession)
            {
                SoloLive(index, out int team, out _);
                return team;
            }
            return buttons[index].SoloSyncedTeam;
        }

        // First release countdown in play (smallest remaining) — team + seconds.
        public static bool TryGetSolo(out int team, out int secs)
        {
            // Finds the smallest countdown over all buttons. On a tie, the earlier button is kept
            // because the comparison is strict.
            team = TeamApi.TeamNone;
            secs = -1;
            for (int i = 0; i < buttons.Count; i++)
            {
                int t, s;
                if (TeamNetworking.IsMasterSession)
                {
                    SoloLive(i, out t, out s);
                }
                else
                {
                    t = buttons[i].SoloSyncedTeam;
                    s = buttons[i].SoloSyncedSecs;
                }
                if (t == TeamApi.TeamNone || s < 0)
                {
                    continue;
                }
                // secs < 0 means nothing has been picked yet, so the first valid button is always
                // taken.
                if (secs < 0 || s < secs)
                {
                    team = t;
                    secs = s;
                }
            }
            return team != TeamApi.TeamNone && secs >= 0;
        }

        public static void BroadcastAll()
        {
            // Sends every button whether it changed or not, and stores what was sent, so
            // MasterSync does not send the same state again.
            if (!TeamNetworking.IsMasterSession)
            {
                return;
            }
            for (int i = 0; i < buttons.Count; i++)
            {
                RefreshLocal(i);
                Button button = buttons[i];
                button.Sent = button.Red && button.Blue;
                button.SentRed = button.Red;
                button.SentBlue = button.Blue;
                SoloLive(i, out int soloTeam, out int soloSecs);
                button.SoloSyncedTeam = soloTeam;
                button.SoloSyncedSecs = soloSecs;
                button.SentSoloTeam = soloTeam;
                button.SentSoloSecs = soloSecs;
                TeamNetworking.Instance?.SendConfirm(i, button.Sent, button.Red, button.Blue, soloTeam, soloSecs);
            }
        }

        // Client side of the confirmation state; the release transition is played and
        // logged in both directions.
        public static void ApplyConfirm(int index, bool confirmed, bool red, bool blue, int soloTeam = TeamApi.TeamNone, int soloSecs = -1)
        {
            // Indices outside this peer's list are dropped.
            if (index < 0 || index >= buttons.Count)
            {
                return;
            }
            Button button = buttons[index];
            // The transition is judged against the previous flags, so a sound plays only when the
            // confirmed state actually flips. It plays the success sound when the check becomes
            // confirmed and the cancel sound when that is lost.
            bool wasConfirmed = button.Red && button.Blue;
            button.Red = red;
            button.Blue = blue;
            button.SoloSyncedTeam = soloTeam;
            button.SoloSyncedSecs = soloSecs;
            if (confirmed != wasConfirmed)
            {
                Sound sound = confirmed ? button.Success : button.Cancel;
                if (sound != null && button.Root != null)
                {
                    sound.Play(button.Root.transform.position, 1f, 1f, 1f, 1f);
                }
                Plugin.Log($"Confirm button {index}: {(confirmed ? "RELEASED" : "hold lost")}");
            }
        }

        // ===== remote-hand hold mirror =====

        // Every membership change (or a 1 s staleness cap while holding)
        // re-broadcasts the full set.
        private static void MaybeBroadcastHoldSync()
        {
            // Runs only on the master, which owns the holds table.
            if (!TeamNetworking.IsMasterSession)
            {
                return;
            }
            if (buttons.Count == 0)
            {
                // If there are no buttons, every remote pose is released and nothing is sent.
                ReleaseAllPoses(); // no button left to rest on: every pose ends
                return;
            }
            int signature = HoldSetHash();
            // An unchanged set is skipped. An empty set is sent once and not repeated; a non-empty
            // set is sent again at least a second apart.
            if (signature == lastHoldSyncHash && (holds.Count == 0 || Time.time - lastHoldSyncTime < 1f))
            {
                return;
            }
            lastHoldSyncHash = signature;
            lastHoldSyncTime = Time.time;
            int[] payload = HoldSyncPayload();
            TeamNetworking.Instance?.SendHoldSync(payload);
            // The master runs the same payload locally, so remote hands are posed on the master
            // exactly as on other peers.
            ApplyHoldSync(payload); // the host sees its own mirror the same way guests do
        }

        /// <summary>
        /// Actors are sorted so that dictionary order cannot change the hash, and the count seeds
        /// it. For example, {7→0} gives 1, then 1*31+7=38, then 38*31+0=1178. Overflow wraps
        /// silently in the default unchecked context.
        /// </summary>
        private static int HoldSetHash()
        {
            var actors = new List<int>(holds.Keys);
            actors.Sort();
            int hash = holds.Count;
            foreach (int actor in actors)
            {
                hash = hash * 31 + actor;
                hash = hash * 31 + holds[actor].Button;
            }
            return hash;
        }

        /// <summary>
        /// The payload is a flat list of [actor, button] pairs in ascending actor order. For
        /// example, {12→1, 7→0} gives [7, 0, 12, 1].
        /// </summary>
        private static int[] HoldSyncPayload()
        {
            var actors = new List<int>(holds.Keys);
            actors.Sort();
            var payload = new int[actors.Count * 2];
            for (int i = 0; i < actors.Count; i++)
            {
                payload[i * 2] = actors[i];
                payload[i * 2 + 1] = holds[actors[i]].Button;
            }
            return payload;
        }

        // Apply a broadcast snapshot: poses are added for actors that gained a button,
        // re-aimed when their button changed, and released for actors that dropped out.
        public static void ApplyHoldSync(int[] payload)
        {
            // The loop reads complete pairs only, so a trailing odd element is ignored.
            if (payload == null)
            {
                return;
            }
            var present = new HashSet<int>();
            for (int i = 0; i + 1 < payload.Length; i += 2)
            {
                int actor = payload[i];
                int index = payload[i + 1];
                // The local actor is marked as present before being skipped, so this peer never
                // releases a pose for itself.
                present.Add(actor);
                if (actor == TeamState.LocalActor)
                {
                    continue; // our own hand is already real: never pose a second one
                }
                // A pose is applied only for a new actor or a changed button. If PoseHolder could
                // not find the grabber, no entry was stored, so the next sync tries again.
                if (!remotePoses.TryGetValue(actor, out int current) || current != index)
                {
                    PoseHolder(actor, index);
                }
            }
            if (remotePoses.Count == 0)
            {
                return;
            }
            // Removed actors are collected first because ReleasePose removes entries from
            // remotePoses.
            var gone = new List<int>();
            foreach (int actor in remotePoses.Keys)
            {
                if (!present.Contains(actor))
                {
                    gone.Add(actor);
                }
            }
            foreach (int actor in gone)
            {
                ReleasePose(actor);
            }
        }

        /// <summary>
        /// Returns the physGrabber of the first avatar owned by the given actor. Returns null if
        /// that actor has no remote avatar yet.
        /// </summary>
        private static PhysGrabber FindGrabber(int actor)
        {
            List<PlayerAvatar> avatars = SemiFunc.PlayerGetList();
            if (avatars == null)
            {
                return null;
            }
            BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
            foreach (PlayerAvatar avatar in avatars)
            {
                if (avatar == null || avatar.photonView == null)
                {
                    continue;
                }
                // only remote avatars: the local one moves itself
                if (avatar.photonView.OwnerActorNr != actor || avatar.photonView.IsMine)
                {
                    // The grabber field is read by reflection and cached after the first avatar.
                    continue;
                }
                if (poseAvatarGrabberField == null)
                {
                    poseAvatarGrabberField = typeof(PlayerAvatar).GetField("physGrabber", flags);
                }
                return poseAvatarGrabberField?.GetValue(avatar) as PhysGrabber;
            }
            return null;
        }

        // Remote hand -> the button: points the remote grabber at the button's
        // transform and registers it as grabbing.
        private static void PoseHolder(int actor, int index)
        {
            // An invalid index or a missing handle drops the entry, so the actor is treated as not
            // posed.
            if (index < 0 || index >= buttons.Count)
            {
                remotePoses.Remove(actor);
                return;
            }
            Transform rest = buttons[index].Handle != null ? buttons[index].Handle.colliderTransform : null;
            if (rest == null)
            {
                remotePoses.Remove(actor);
                return;
            }
            PhysGrabber grabber = FindGrabber(actor);
            if (grabber == null)
            {
                // Nothing is stored here, so the next sync with this actor tries the pose again.
                return; // hand not resolvable yet: retried on the next sync
            }
            try
            {
                BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
                Type type = grabber.GetType();
                if (posePointField == null)
                {
                    posePointField = type.GetField("physGrabPoint", flags);
                    poseLocalField = type.GetField("localGrabPosition", flags);
                    poseTransformField = type.GetField("grabbedObjectTransform", flags);
                    poseGrabbedField = type.GetField("grabbed", flags);
                }
                // The grab point sits on the button's collider transform, so the local grab
                // position stored below works out to the zero vector.
                Vector3 point = rest.position; // same object = zero delta each frame
                (posePointField?.GetValue(grabber) as Transform).position = point;
                poseLocalField?.SetValue(grabber, rest.InverseTransformPoint(point));
                poseTransformField?.SetValue(grabber, rest);
                poseGrabbedField?.SetValue(grabber, true);
                StaticGrabObject handle = buttons[index].Handle;
                // The grabber is added to the handle's list of grabbing players once; it is not
                // added twice.
                if (handle != null && handle.playerGrabbing != null && !handle.playerGrabbing.Contains(grabber))
                {
                    handle.playerGrabbing.Add(grabber);
                }
                remotePoses[actor] = index;
            }
            catch (Exception error)
            {
                // A failure is logged and no entry is stored, so the next sync whose set differs
                // will try again.
                Plugin.Log("Confirm hold pose failed: " + error.Message);
            }
        }

        // let go — the grab flag is cleared only if the grabber still points at that
        // button's transform.
        private static void ReleasePose(int actor)
        {
            // The entry is removed before anything else, so a release that fails is not retried.
            int index;
            if (!remotePoses.TryGetValue(actor, out index))
            {
                return;
            }
            remotePoses.Remove(actor);
            PhysGrabber grabber = FindGrabber(actor);
            if (grabber == null)
            {
                return;
            }
            try
            {
                Transform rest = null;
                if (index >= 0 && index < buttons.Count && buttons[index].Handle != null)
                {
                    rest = buttons[index].Handle.colliderTransform;
                }
                // Reads the grabber's current target and clears the grab flag only if it still
                // points at this button's transform, leaving any other grab alone.
                Transform current = poseTransformField?.GetValue(grabber) as Transform;
                if (rest != null && current == rest)
                {
                    poseGrabbedField?.SetValue(grabber, false);
                }
                // The grabber is removed from every button's list of grabbing players, not just
                // the one it was posed on.
                foreach (Button candidate in buttons)
                {
                    candidate.Handle?.playerGrabbing?.Remove(grabber);
                }
            }
            catch (Exception error)
            {
                Plugin.Log("Confirm hold release failed: " + error.Message);
            }
        }

        private static void ReleaseAllPoses()
        {
            if (remotePoses.Count == 0)
            {
                return;
            }
            // The keys are copied because ReleasePose removes entries while the loop runs.
            foreach (int actor in new List<int>(remotePoses.Keys))
            {
                ReleasePose(actor);
            }
            remotePoses.Clear();
        }

        private static void PaintAll()
        {
            foreach (Button button in buttons)
            {
                Paint(button);
            }
        }

        private static void Paint(Button button)
        {
            // Buttons without a material of their own are skipped. The sphere fallback does get
            // one from Renderer.material.
            if (button.Material == null)
            {
                return;
            }
            Color color;
            if (button.Red && button.Blue)
            {
                color = new Color(0.2f, 1f, 0.3f); // both: released
            }
            else if (button.Red)
            {
                color = new Color(1f, 0.2f, 0.15f);
            }
            else if (button.Blue)
            {
                color = new Color(0.25f, 0.5f, 1f);
            }
            else
            {
                color = new Color(0f, 0f, 0f); // held by neither: lights off
            }
            // The light's colour is set in every case. The material's colour is set only when its
            // shader has _Color.
            if (button.Material.HasProperty("_Color"))
            {
                button.Material.color = color;
            }
            if (button.Glow != null)
            {
                button.Glow.color = color;
            }
        }

        /// <summary>
        /// The offset is in the check point's local space. Build and RecheckDrift both use it, so
        /// changing it moves new buttons and re-anchors existing ones on the next rescan.
        /// </summary>
        private static readonly Vector3 ButtonLocalOffset = new Vector3(1.84f, 0.93f, 1.68f);
    }
}
