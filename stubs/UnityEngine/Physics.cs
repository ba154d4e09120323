// Stand-in for Unity (UnityEngine): colliders, Rigidbody (data) and Physics raycasts against the active colliders.
using System;
using System.Collections.Generic;
using StandIn;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }
    public enum CollisionDetectionMode { ContinuousDynamic = 2 }

    public struct RaycastHit
    {
        internal Vector3 m_Point, m_Normal; internal float m_Distance; internal Collider m_Collider;
        public Vector3 point { get => m_Point; set => m_Point = value; }
        public Vector3 normal { get => m_Normal; set => m_Normal = value; }
        public float distance { get => m_Distance; set => m_Distance = value; }
        public Collider collider => m_Collider;
    }

    /// <summary>Base collider. Casts work in world space through the transform (scale taken roughly).</summary>
    public abstract class Collider : Component
    {
        [SerializeField] private bool m_Enabled = true;
        [SerializeField] private bool m_IsTrigger;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool isTrigger { get => m_IsTrigger; set => m_IsTrigger = value; }
        /// <summary>Entry distance of a ray (unit direction) into the collider; false when missed or starting inside.</summary>
        internal abstract bool Cast(Vector3 origin, Vector3 dir, out float distance, out Vector3 normal);
        /// <summary>World-space axis-aligned box around the collider.</summary>
        public Bounds bounds
        {
            get
            {
                LocalBox(out Vector3 c, out Vector3 size);
                Vector3 e = size * 0.5f; var b = new Bounds(transform.TransformPoint(c - e), Vector3.zero);
                for (int i = 1; i < 8; i++) b.Encapsulate(transform.TransformPoint(c + Vector3.Scale(e, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return b;
            }
        }
        internal abstract void LocalBox(out Vector3 center, out Vector3 size);
        internal float MaxScale { get { Vector3 s = transform.lossyScale; return Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z))); } }

        internal static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t, out Vector3 n)
        {
            t = 0; n = Vector3.zero;
            Vector3 m = o - c; float b = Vector3.Dot(m, d), cc = Vector3.Dot(m, m) - r * r;
            if (cc <= 0f) return false; // starts inside
            float disc = b * b - cc;
            if (b > 0f || disc < 0f) return false;
            t = -b - (float)Math.Sqrt(disc);
            n = (o + d * t - c).normalized;
            return true;
        }
    }

    /// <summary>
    /// The collider centre is fixed at the transform's position here, while Unity's SphereCollider
    /// has a center offset.
    /// </summary>
    public sealed class SphereCollider : Collider
    {
        [SerializeField] private float m_Radius = 0.5f;
        public float radius { get => m_Radius; set => m_Radius = value; }
        internal override void LocalBox(out Vector3 c, out Vector3 size) { c = Vector3.zero; size = Vector3.one * (2f * m_Radius); }
        internal override bool Cast(Vector3 o, Vector3 d, out float t, out Vector3 n) =>
            RaySphere(o, d, transform.position, m_Radius * MaxScale, out t, out n);
    }

    /// <summary>
    /// The capsule is always centred on the transform and runs along local Y, while Unity's
    /// CapsuleCollider has center and direction settings.
    /// </summary>
    public sealed class CapsuleCollider : Collider
    {
        [SerializeField] private float m_Radius = 0.5f, m_Height = 2f;
        public float radius { get => m_Radius; set => m_Radius = value; }
        public float height { get => m_Height; set => m_Height = value; }
        /// <summary>Along the local Y axis, centred on the transform.</summary>
        internal override void LocalBox(out Vector3 c, out Vector3 size)
        {
            c = Vector3.zero; size = Vector3.one * (2f * m_Radius);
            size.y = Math.Max(m_Height, 2f * m_Radius);
        }
        internal override bool Cast(Vector3 o, Vector3 d, out float t, out Vector3 n)
        {
            t = 0; n = Vector3.zero;
            float s = MaxScale, r = m_Radius * s;
            Vector3 axis = transform.TransformDirection(Vector3.up);
            Vector3 c = transform.position;
            float half = Math.Max(0f, m_Height * s * 0.5f - m_Radius * s);
            Vector3 a = c - axis * half, b = c + axis * half;
            if (DistanceToSegment(o, a, b) <= r) return false; // starts inside
            float best = float.PositiveInfinity; Vector3 bestN = Vector3.zero;
            // Cylinder side: solve |(o + d t - a) x axis| = r restricted to the segment.
            Vector3 ao = o - a;
            Vector3 dp = d - axis * Vector3.Dot(d, axis), op = ao - axis * Vector3.Dot(ao, axis);
            float qa = Vector3.Dot(dp, dp), qb = 2f * Vector3.Dot(dp, op), qc = Vector3.Dot(op, op) - r * r;
            if (qa > 1e-9f)
            {
                float disc = qb * qb - 4f * qa * qc;
                if (disc >= 0f)
                {
                    float tt = (-qb - (float)Math.Sqrt(disc)) / (2f * qa);
                    float along = Vector3.Dot(ao + d * tt, axis);
                    if (tt >= 0f && along >= 0f && along <= half * 2f) { best = tt; Vector3 p = o + d * tt; bestN = (p - (a + axis * along)).normalized; }
                }
            }
            foreach (Vector3 cap in new[] { a, b })
                if (RaySphere(o, d, cap, r, out float ts, out Vector3 ns) && ts < best) { best = ts; bestN = ns; }
            if (float.IsPositiveInfinity(best)) return false;
            t = best; n = bestN;
            return true;
        }
        private static float DistanceToSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a; float len = ab.sqrMagnitude;
            float k = len < 1e-12f ? 0f : Mathf.Clamp01(Vector3.Dot(p - a, ab) / len);
            return (p - (a + ab * k)).magnitude;
        }
    }

    /// <summary>
    /// The box is always centred on the transform here, while Unity's BoxCollider also has a center
    /// offset.
    /// </summary>
    public sealed class BoxCollider : Collider
    {
        [SerializeField] private Vector3 m_Size = Vector3.one;
        public Vector3 size { get => m_Size; set => m_Size = value; }
        internal override void LocalBox(out Vector3 c, out Vector3 size) { c = Vector3.zero; size = m_Size; }
        internal override bool Cast(Vector3 o, Vector3 d, out float t, out Vector3 n)
        {
            t = 0; n = Vector3.zero;
            // Slab test in the box's local space (the ray parameter is shared by both spaces).
            Vector3 lo = transform.InverseTransformPoint(o), ld = transform.InverseTransformVector(d);
            float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity; int axis = -1; float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                float h = Math.Abs(m_Size[i]) * 0.5f;
                if (Math.Abs(ld[i]) < 1e-12f) { if (lo[i] < -h || lo[i] > h) return false; continue; }
                float t1 = (-h - lo[i]) / ld[i], t2 = (h - lo[i]) / ld[i];
                float near = Math.Min(t1, t2), far = Math.Max(t1, t2);
                if (near > tMin) { tMin = near; axis = i; sign = ld[i] > 0f ? -1f : 1f; }
                tMax = Math.Min(tMax, far);
                if (tMin > tMax) return false;
            }
            if (axis < 0 || tMin < 0f) return false; // parallel inside, or starts inside
            var ln = Vector3.zero; ln[axis] = sign;
            t = tMin; n = transform.TransformDirection(ln).normalized;
            return true;
        }
    }

    /// <summary>Rigidbody as data; the game moves its bodies itself.</summary>
    public sealed class Rigidbody : Component
    {
        [SerializeField] private bool m_UseGravity = true;
        /// <summary>
        /// The field starts at 0, which has no name here because the enum lacks Unity's Discrete =
        /// 0 member.
        /// </summary>
        [SerializeField] private CollisionDetectionMode m_CollisionDetection;
        public bool useGravity { get => m_UseGravity; set => m_UseGravity = value; }
        public CollisionDetectionMode collisionDetectionMode { get => m_CollisionDetection; set => m_CollisionDetection = value; }
    }

    /// <summary>Queries against the enabled colliders of active GameObjects on the layers in the mask.</summary>
    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2, DefaultRaycastLayers = ~IgnoreRaycastLayer;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Nearest(Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        private static bool Nearest(List<RaycastHit> hits, out RaycastHit hit)
        {
            hit = default; bool any = false;
            foreach (RaycastHit h in hits) if (!any || h.m_Distance < hit.m_Distance) { hit = h; any = true; }
            return any;
        }

        private static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            Vector3 d = direction.normalized;
            if (d == Vector3.zero) return hits;
            // UseGlobal is treated here as always hitting triggers, while Unity follows the
            // Physics.queriesHitTriggers setting.
            bool triggers = q == QueryTriggerInteraction.Collide || q == QueryTriggerInteraction.UseGlobal;
            foreach (Collider c in Engine.colliders.ToArray())
            {
                if (c.destroyed || !c.enabled || (c.isTrigger && !triggers) || (layerMask & (1 << c.gameObject.layer)) == 0 || !c.gameObject.activeInHierarchy) continue;
                if (!c.Cast(origin, d, out float t, out Vector3 n) || t > maxDistance) continue;
                hits.Add(new RaycastHit { m_Point = origin + d * t, m_Normal = n, m_Distance = t, m_Collider = c });
            }
            return hits;
        }
    }
}
