// Stand-in for the Unity engine's physics queries (Collider, BoxCollider, Rigidbody, Physics.Raycast/RaycastAll).
// Not the real Unity engine: no simulation; rays are tested against each collider's world-space bounding box.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Unity's enum also has Collide, which makes a query hit triggers whatever the global setting
    /// is; this stub has no such member.
    /// </summary>
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
    }

    public class Collider : Component
    {
        // Local box for colliders other than BoxCollider (the non-cube primitives').
        private Vector3 m_BoxCenter = Vector3.zero;
        private Vector3 m_BoxSize = Vector3.one;

        public bool enabled { get; set; } = true;

        public bool isTrigger { get; set; }

        internal void SetLocalBox(Vector3 center, Vector3 size)
        {
            m_BoxCenter = center;
            m_BoxSize = size;
        }

        internal virtual Vector3 LocalCenter => m_BoxCenter;
        internal virtual Vector3 LocalSize => m_BoxSize;

        public Rigidbody attachedRigidbody => gameObject?.GetComponentInParent<Rigidbody>(true);

        public Bounds bounds => Physics.WorldBounds(transform, LocalCenter, LocalSize);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public Vector3 size { get; set; } = Vector3.one;

        internal override Vector3 LocalCenter => center;
        internal override Vector3 LocalSize => size;
    }

    public sealed class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
    }

    public struct RaycastHit
    {
        /// <summary>
        /// Only collider, distance and point are set by this stub's raycasts; Unity's RaycastHit
        /// also gives the surface normal, the rigidbody, texture coordinates and more.
        /// </summary>
        public Collider collider { get; internal set; }
        public float distance { get; set; }
        public Vector3 point { get; set; }

        // The rigidbody's transform when the collider has one, else the collider's, as in Unity.
        public Transform transform
        {
            get
            {
                if (collider == null)
                {
                    return null;
                }
                Rigidbody body = collider.attachedRigidbody;
                return body != null ? body.transform : collider.transform;
            }
        }
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;

        // World AABB of a local box (its eight corners through the transform).
        internal static Bounds WorldBounds(Transform t, Vector3 center, Vector3 size)
        {
            if (t == null)
            {
                return new Bounds(center, size);
            }
            Vector3 e = size * 0.5f;
            Bounds b = new Bounds(t.TransformPoint(center - e), Vector3.zero);
            for (int i = 1; i < 8; i++)
            {
                var corner = new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z);
                b.Encapsulate(t.TransformPoint(center + corner));
            }
            return b;
        }

        // Slab test. A ray that starts inside a box does not hit it (as with Unity's raycasts).
        private static bool Intersect(Vector3 origin, Vector3 dir, Bounds box, float maxDistance, out float distance)
        {
            distance = 0f;
            float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity;
            Vector3 lo = box.min, hi = box.max;
            for (int axis = 0; axis < 3; axis++)
            {
                float o = axis == 0 ? origin.x : axis == 1 ? origin.y : origin.z;
                float d = axis == 0 ? dir.x : axis == 1 ? dir.y : dir.z;
                float l = axis == 0 ? lo.x : axis == 1 ? lo.y : lo.z;
                float h = axis == 0 ? hi.x : axis == 1 ? hi.y : hi.z;
                if (Math.Abs(d) < 1e-12f)
                {
                    if (o < l || o > h)
                    {
                        return false;
                    }
                    continue;
                }
                float t1 = (l - o) / d, t2 = (h - o) / d;
                tMin = Math.Max(tMin, Math.Min(t1, t2));
                tMax = Math.Min(tMax, Math.Max(t1, t2));
            }
            if (tMin > tMax || tMin < 0f || tMin > maxDistance)
            {
                return false;
            }
            distance = tMin;
            return true;
        }

        private static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            var hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            if (dir.sqrMagnitude == 0f)
            {
                return hits;
            }
            // UseGlobal: Unity's default setting, triggers are hit.
            bool triggers = query != QueryTriggerInteraction.Ignore;
            foreach (Object o in Object.Live.ToArray())
            {
                if (!(o is Collider c) || c.destroyed || !c.enabled || c.gameObject == null || !c.gameObject.activeInHierarchy)
                {
                    continue;
                }
                if ((layerMask & (1 << c.gameObject.layer)) == 0 || (c.isTrigger && !triggers))
                {
                    continue;
                }
                // The box tested is the axis-aligned box around the rotated collider, so a rotated
                // collider is hit at points outside its real shape and the hit point lies on that
                // larger box; Unity tests the collider's actual shape.
                if (Intersect(origin, dir, c.bounds, maxDistance, out float distance))
                {
                    hits.Add(new RaycastHit { collider = c, distance = distance, point = origin + dir * distance });
                }
            }
            return hits;
        }

        // In collider creation order: like Unity's, the order is not by distance.
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);

        // The nearest hit.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            bool found = false;
            foreach (RaycastHit hit in Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction))
            {
                if (!found || hit.distance < hitInfo.distance)
                {
                    hitInfo = hit;
                    found = true;
                }
            }
            return found;
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
    }
}
