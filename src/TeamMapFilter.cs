/*
 * Hides the map markers of the rival team's carts and valuables on the local client, on a timer.
 * Poll is the per-frame entry point: every 0.4 seconds it hides the rival's known carts and cached
 * valuable dots, and every 5 seconds it first rescans the scene to refresh those caches. The
 * marker component type and its Hide method are looked up by name in the assembly that defines
 * SemiFunc, and then invoked through reflection. ScanChecks resets all caches and timers, and
 * Discover logs the members of two game types once.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Photon.Pun;
using UnityEngine;

namespace TeamWars
{
    /// <summary>
    /// Hides the rival team's carts and valuables from the local map by
    /// resolving MapCustom through reflection over Assembly-CSharp and
    /// calling its Hide() method locally.
    /// </summary>
    internal static class TeamMapFilter
    {
        /// <summary>
        /// Runs at most once per process, because the flag is never reset; it logs the declared
        /// methods and fields of the Map and ExtractionPoint types.
        /// </summary>
        public static void Discover()
        {
            if (discovered)
            {
                return;
            }
            discovered = true;
            DumpType(typeof(SemiFunc).Assembly.GetType("Map"), "Map");
            DumpType(typeof(SemiFunc).Assembly.GetType("ExtractionPoint"), "ExtractionPoint");
        }

        /// <summary>
        /// Clears the log-once keys, both caches and both timers, so the next Poll call runs at
        /// once and rescans. It then logs the static grab objects under each extraction point; a
        /// failure there is only logged.
        /// </summary>
        public static void ScanChecks()
        {
            hiddenLogged.Clear();
            rivalDotCache.Clear();
            cartDotCache.Clear();
            nextPoll = 0;
            nextRescan = 0;
            try
            {
                ExtractionPoint[] extractions = UnityEngine.Object.FindObjectsOfType<ExtractionPoint>();
                foreach (ExtractionPoint extraction in extractions)
                {
                    if (extraction == null)
                    {
                        continue;
                    }
                    List<string> grabs = new List<string>();
                    foreach (StaticGrabObject grab in extraction.GetComponentsInChildren<StaticGrabObject>())
                    {
                        if (grab != null)
                        {
                            grabs.Add(grab.name);
                        }
                    }
                    Plugin.LogVerbose("Map filter: check " + extraction.name + " static grabs: "
                        + (grabs.Count > 0 ? string.Join(", ", grabs.ToArray()) : "(none)"));
                }
            }
            catch (Exception exception)
            {
                Plugin.LogVerbose("Map filter check scan failed: " + exception.Message);
            }
        }

        /// <summary>
        /// With Time.time at 10.0, nextPoll becomes 10.4, and the first pass sets nextRescan to 15.
        /// Rescan therefore runs on the 0.4-second tick that first reaches 15 or later.
        /// </summary>
        public static void Poll()
        {
            if (Time.time < nextPoll)
            {
                return;
            }
            nextPoll = Time.time + PollSeconds;
            int local = TeamState.LocalTeam;
            // Any local team other than Red or Blue means there is no rival, so nothing is hidden.
            if (local != TeamState.Red && local != TeamState.Blue)
            {
                return;
            }
            int rival = local == TeamState.Red ? TeamState.Blue : TeamState.Red;
            if (Time.time >= nextRescan)
            {
                nextRescan = Time.time + RescanSeconds;
                Rescan(rival);
            }
            HideKnownCarts(rival);
            HideCachedDots(rival);
        }

        /// <summary>
        /// Hides every rival-owned cart found in the scene, then rebuilds the valuable-dot cache
        /// from scratch. Dots are only collected here; HideCachedDots, called right after by Poll,
        /// is what actually hides them.
        /// </summary>
        private static void Rescan(int rival)
        {
            PhysGrabCart[] carts = UnityEngine.Object.FindObjectsOfType<PhysGrabCart>();
            foreach (PhysGrabCart cart in carts)
            {
                if (cart == null)
                {
                    continue;
                }
                PhysGrabObject grab = cart.GetComponent<PhysGrabObject>();
                if (grab == null || TeamOwnership.TeamOf(grab) != rival)
                {
                    continue;
                }
                HideCartCached(cart.gameObject, rival);
            }
            rivalDotCache.Clear();
            EnsureMapCustom();
            // The cache stays empty when the marker type or its Hide method can't be resolved, so
            // HideCachedDots does nothing until a later rescan succeeds.
            if (mapCustomType == null || mapCustomHide == null)
            {
                return;
            }
            try
            {
                UnityEngine.Object[] markers = UnityEngine.Object.FindObjectsOfType(mapCustomType);
                foreach (UnityEngine.Object marker in markers)
                {
                    Component component = marker as Component;
                    if (component == null)
                    {
                        continue;
                    }
                    ValuableObject valuable = component.GetComponentInParent<ValuableObject>();
                    if (valuable == null)
                    {
                        continue;
                    }
                    PhysGrabObject grab = valuable.GetComponentInParent<PhysGrabObject>();
                    if (grab == null || TeamOwnership.TeamOf(grab) != rival)
                    {
                        continue;
                    }
                    rivalDotCache.Add(component);
                    // Combines the valuable's and the marker's instance ids into one key, so each
                    // pair is logged once until ScanChecks clears the set. For example, ids 10 and
                    // 5 give 315.
                    if (hiddenLogged.Add(valuable.gameObject.GetInstanceID() * 31 + component.GetInstanceID()))
                    {
                        Plugin.LogVerbose("Map filter: rival " + (rival == TeamState.Red ? "Rojo" : "Azul") + " valuable dot hidden (" + valuable.name + ")");
                    }
                }
            }
            catch (Exception exception)
            {
                Plugin.LogVerbose("Map filter valuable hide failed: " + exception.Message);
            }
        }

        /// <summary>
        /// Calls Hide again on every cached dot each poll, because hiding once may not last.
        /// </summary>
        private static void HideCachedDots(int rival)
        {
            if (mapCustomHide == null || rivalDotCache.Count == 0)
            {
                return;
            }
            try
            {
                // The loop runs backwards so that RemoveAt on a destroyed component doesn't shift
                // entries the loop has not reached yet.
                for (int index = rivalDotCache.Count - 1; index >= 0; index--)
                {
                    Component component = rivalDotCache[index];
                    if (component == null)
                    {
                        rivalDotCache.RemoveAt(index);
                        continue;
                    }
                    ValuableObject valuable = component.GetComponentInParent<ValuableObject>();
                    PhysGrabObject grab = valuable != null ? valuable.GetComponentInParent<PhysGrabObject>() : null;
                    // Ownership is read again on every call, so a dot whose valuable no longer
                    // belongs to the rival is skipped but stays cached until the next rescan.
                    if (grab == null || TeamOwnership.TeamOf(grab) != rival)
                    {
                        continue;
                    }
                    mapCustomHide.Invoke(component, null);
                }
            }
            catch (Exception exception)
            {
                Plugin.LogVerbose("Map filter valuable hide failed: " + exception.Message);
            }
        }

        /// <summary>
        /// Hides the rival's main cart first, then every other cart registered to that team by
        /// Photon view id.
        /// </summary>
        private static void HideKnownCarts(int rival)
        {
            bool any = false;
            GameObject mainCart = TeamCarts.MainCartObject(rival);
            if (mainCart != null)
            {
                any |= HideCartCached(mainCart, rival);
            }
            foreach (int viewID in TeamCarts.ViewIdsForTeam(rival))
            {
                PhotonView view = PhotonView.Find(viewID);
                if (view == null)
                {
                    continue;
                }
                // Skips the main cart here so that it is not hidden and logged twice in one pass.
                if (mainCart != null && view.gameObject == mainCart)
                {
                    continue;
                }
                any |= HideCartCached(view.gameObject, rival);
            }
            // The key is derived from the team, so a team value of 2 gives -1002. The "nothing
            // hidden" message is therefore logged once per team until ScanChecks clears the set.
            if (!any && hiddenLogged.Add(-rival - 1000))
            {
                Plugin.LogVerbose("Map filter: no rival " + (rival == TeamState.Red ? "Rojo" : "Azul") + " cart resolved yet, nothing hidden");
            }
        }

        /// <summary>
        /// Delegates to HideKnownCarts.
        /// </summary>
        private static void HideRivalCartDot(int rival)
        {
            HideKnownCarts(rival);
        }

        // The cart's MapCustom is cached by instance id and re-resolved
        // when the cached component has been destroyed.
        private static bool HideCartCached(GameObject cart, int rival)
        {
            if (cart == null)
            {
                return false;
            }
            try
            {
                int cartId = cart.GetInstanceID();
                Component dot;
                // A cached component that Unity has destroyed compares equal to null, which forces
                // a fresh lookup.
                if (!cartDotCache.TryGetValue(cartId, out dot) || dot == null)
                {
                    dot = FindMapCustom(cart);
                    if (dot == null)
                    {
                        return false;
                    }
                    cartDotCache[cartId] = dot;
                }
                EnsureMapCustom();
                MethodInfo hide = mapCustomHide;
                // FindMapCustom matches by short type name only, so the found component may not be
                // the resolved type. In that case Hide is looked up on the component's own type.
                if (hide == null || dot.GetType() != mapCustomType)
                {
                    hide = dot.GetType().GetMethod("Hide", Any);
                    if (hide == null)
                    {
                        Plugin.LogVerbose("Map filter: MapCustom has no Hide method, nothing to hide");
                        // The cache entry is dropped so the next call resolves the marker again.
                        // Returning false means nothing was hidden on this cart.
                        cartDotCache.Remove(cartId);
                        return false;
                    }
                }
                hide.Invoke(dot, null);
                if (hiddenLogged.Add(cartId))
                {
                    Plugin.LogVerbose("Map filter: rival " + (rival == TeamState.Red ? "Rojo" : "Azul") + " cart dot hidden");
                }
                return true;
            }
            catch (Exception exception)
            {
                Plugin.LogVerbose("Map filter hide failed: " + exception.Message);
                return false;
            }
        }

        /// <summary>
        /// Searches the cart and all its children, including inactive ones, and returns the first
        /// component whose type name is MapCustom, whatever its namespace. A cart with no such
        /// component logs on every call.
        /// </summary>
        private static Component FindMapCustom(GameObject cart)
        {
            try
            {
                Component[] components = cart.GetComponentsInChildren<Component>(true);
                for (int index = 0; index < components.Length; index++)
                {
                    Component component = components[index];
                    if (component == null)
                    {
                        continue;
                    }
                    if (component.GetType().Name == "MapCustom")
                    {
                        return component;
                    }
                }
                Plugin.LogVerbose("Map filter: no MapCustom on the rival cart, nothing to hide");
            }
            catch (Exception exception)
            {
                Plugin.LogVerbose("Map filter hide failed: " + exception.Message);
            }
            return null;
        }

        /// <summary>
        /// Delegates to HideCartCached.
        /// </summary>
        private static bool HideDotOn(GameObject cart, int rival)
        {
            return HideCartCached(cart, rival);
        }

        /// <summary>
        /// Resolves the marker type and its Hide method lazily. The lookup is retried only while
        /// the type is still unresolved, so if the type exists but has no Hide method,
        /// mapCustomHide stays null.
        /// </summary>
        private static void EnsureMapCustom()
        {
            if (mapCustomType == null)
            {
                mapCustomType = typeof(SemiFunc).Assembly.GetType("MapCustom");
                mapCustomHide = mapCustomType == null ? null
                    : mapCustomType.GetMethod("Hide", Any);
            }
        }

        /// <summary>
        /// Delegates to HideCachedDots.
        /// </summary>
        private static void HideRivalValuableDots(int rival) 
        {
            HideCachedDots(rival);
        }

        private static void DumpType(Type type, string label)
        {
            try
            {
                if (type == null)
                {
                    Plugin.LogVerbose("Map filter: no " + label + " type in Assembly-CSharp");
                    return;
                }
                List<string> methods = new List<string>();
                // DeclaredOnly leaves out inherited members, so only the type's own methods and
                // fields are listed.
                MethodInfo[] found = type.GetMethods(BindingFlags.DeclaredOnly | Any);
                foreach (MethodInfo method in found)
                {
                    // Skips compiler-named members such as property and event accessors and
                    // operators.
                    if (method.IsSpecialName)
                    {
                        continue;
                    }
                    List<string> parameters = new List<string>();
                    foreach (ParameterInfo parameter in method.GetParameters())
                    {
                        parameters.Add(parameter.ParameterType.Name);
                    }
                    methods.Add(method.Name + "(" + string.Join(", ", parameters.ToArray()) + ")");
                }
                Plugin.LogVerbose("Map filter: " + label + " methods: " + string.Join("; ", methods.ToArray()));
                List<string> fields = new List<string>();
                foreach (FieldInfo field in type.GetFields(BindingFlags.DeclaredOnly | Any))
                {
                    fields.Add(field.FieldType.Name + " " + field.Name);
                }
                Plugin.LogVerbose("Map filter: " + label + " fields: " + string.Join("; ", fields.ToArray()));
            }
            catch (Exception exception)
            {
                Plugin.LogVerbose("Map filter discovery failed (" + label + "): " + exception.Message);
            }
        }

        /// <summary>
        /// Covers instance and static members of any visibility, for lookups of non-public methods.
        /// </summary>
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic
            | BindingFlags.Public | BindingFlags.Static;
        private const float PollSeconds = 0.4f;
        private const float RescanSeconds = 5f;
        /// <summary>
        /// Set by Discover and never cleared.
        /// </summary>
        private static bool discovered;
        private static float nextPoll;
        private static float nextRescan;
        private static Type mapCustomType;
        private static MethodInfo mapCustomHide;
        /// <summary>
        /// Shares log-once keys for cart instance ids, combined valuable-and-dot keys and per-team
        /// sentinel keys. Only ScanChecks clears it.
        /// </summary>
        private static readonly HashSet<int> hiddenLogged = new HashSet<int>();
        /// <summary>
        /// Rebuilt on each rescan and pruned of destroyed components in HideCachedDots.
        /// </summary>
        private static readonly List<Component> rivalDotCache = new List<Component>();
        /// <summary>
        /// Maps a cart's instance id to its marker component so the child search runs only on the
        /// first hide or after the marker is destroyed.
        /// </summary>
        private static readonly Dictionary<int, Component> cartDotCache = new Dictionary<int, Component>();
    }
}
