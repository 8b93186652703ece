// Stand-in for the host (Unity engine): not the real library. Written from the mod's calls.
// Physics on a flat world: the ground plane y = 0 (layer 11) plus every enabled collider on a live
// object, swept with exact sphere/capsule maths and oriented boxes; rigidbodies fall onto the plane.

using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }
    public enum CollisionDetectionMode { Discrete = 0, Continuous = 1, ContinuousDynamic = 2, ContinuousSpeculative = 3 }
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }

    public partial struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
        public Transform transform => collider ? collider.transform : null;
        public Rigidbody rigidbody => collider ? collider.HostRigidbody : null;
    }

    public static partial class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;
        public const int HostGroundLayer = 11;

        /// <summary>
        /// Unity's default gravity is (0, -9.81, 0); this stub starts at (0, -30, 0), so fall times
        /// and force tuning differ from Unity unless a caller sets gravity.
        /// </summary>
        public static Vector3 gravity { get; set; } = new Vector3(0f, -30f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;

        static GameObject ground;

        // The ground plane's collider (made on first use; survives HostLoop.Reset).
        public static Collider HostGround
        {
            get
            {
                if (!ground)
                {
                    // Every query also sees this generated ground on layer 11, which a Unity scene
                    // has only if it builds such a floor. A layer mask without bit 11 skips it.
                    ground = new GameObject("HostGround") { layer = HostGroundLayer };
                    ground.hostDontDestroy = true;
                    ground.AddComponent<HostPlaneCollider>();
                }
                return ground.GetComponent<Collider>();
            }
        }

        // ---- rays ----

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, out _);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, out hitInfo);

        public static bool Raycast(Ray ray, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(ray.origin, 0f, ray.direction, maxDistance, layerMask, queryTriggerInteraction, out _);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(ray.origin, 0f, ray.direction, maxDistance, layerMask, queryTriggerInteraction, out hitInfo);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            CastAll(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction);

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            CastAll(ray.origin, 0f, ray.direction, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(start, 0f, end - start, (end - start).magnitude, layerMask, queryTriggerInteraction, out _);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(start, 0f, end - start, (end - start).magnitude, layerMask, queryTriggerInteraction, out hitInfo);

        // ---- sphere sweeps ----

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, out hitInfo);

        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(ray.origin, radius, ray.direction, maxDistance, layerMask, queryTriggerInteraction, out hitInfo);

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction,
            float maxDistance = float.PositiveInfinity, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            CastAll(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction);

        // ---- overlaps ----

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var list = new List<Collider>();
            foreach (var c in Candidates(layerMask, queryTriggerInteraction))
                if (c.HostDistanceTo(position) <= radius) list.Add(c);
            return list.ToArray();
        }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            foreach (var c in Candidates(layerMask, queryTriggerInteraction))
                if (c.HostDistanceTo(position) <= radius) return true;
            return false;
        }

        // ---- core ----

        static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            _ = HostGround;
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            foreach (var c in HostLoop.colliders.ToArray())
            {
                if (c.hostDestroyed || !c.enabled || c.hostGameObject == null || !c.hostGameObject.HostIsLive) continue;
                if ((layerMask & (1 << c.hostGameObject.layer)) == 0) continue;
                if (c.isTrigger && !triggers) continue;
                yield return c;
            }
        }

        static bool Cast(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction q, out RaycastHit hit)
        {
            hit = default;
            Vector3 d = direction.normalized;
            if (d == Vector3.zero) return false;
            bool found = false;
            foreach (var c in Candidates(layerMask, q))
            {
                if (!c.HostSweep(origin, d, radius, out float t, out Vector3 n)) continue;
                if (t > maxDistance || (found && t >= hit.distance)) continue;
                found = true;
                hit = new RaycastHit { distance = t, normal = n, point = origin + d * t - n * radius, collider = c };
            }
            return found;
        }

        static RaycastHit[] CastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            Vector3 d = direction.normalized;
            if (d == Vector3.zero) return hits.ToArray();
            foreach (var c in Candidates(layerMask, q))
            {
                if (!c.HostSweep(origin, d, radius, out float t, out Vector3 n) || t > maxDistance) continue;
                hits.Add(new RaycastHit { distance = t, normal = n, point = origin + d * t - n * radius, collider = c });
            }
            // Unity's RaycastAll and SphereCastAll promise no order for their hits, but this stub
            // sorts them nearest first. Code that relies on that order works here and may not in
            // Unity.
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits.ToArray();
        }

        // Rigidbodies: gravity and velocity, stopping on the ground plane.
        internal static void HostStep(float dt)
        {
            // Unlike Unity, bodies here collide only with the ground plane and pass through every
            // other collider and each other. A body that lands loses all its velocity and spin at
            // once, with no bounce or friction.
            foreach (var rb in HostLoop.rigidbodies.ToArray())
            {
                if (rb.hostDestroyed || rb.isKinematic || rb.hostGameObject == null || !rb.hostGameObject.HostIsLive) continue;
                Vector3 v = rb.velocity;
                if (rb.useGravity) v += gravity * dt;
                Transform t = rb.transform;
                Vector3 p = t.position + v * dt;
                Vector3 w = rb.angularVelocity;
                if (w.sqrMagnitude > 0f)
                    t.rotation = Quaternion.AngleAxis(w.magnitude * dt * Mathf.Rad2Deg, w) * t.rotation;
                t.position = p;
                float bottom = float.PositiveInfinity;
                foreach (var c in rb.hostGameObject.GetComponentsInChildren<Collider>())
                    if (c.enabled && !c.isTrigger) bottom = Math.Min(bottom, c.HostLowestY());
                if (float.IsInfinity(bottom)) bottom = p.y;
                if (bottom < 0f)
                {
                    t.position = new Vector3(p.x, p.y - bottom, p.z);
                    if (v.y < 0f) { v = Vector3.zero; rb.angularVelocity = Vector3.zero; }
                }
                rb.velocity = v;
            }
        }

        // Closest point on segment a-b to p.
        internal static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float len2 = ab.sqrMagnitude;
            if (len2 < 1e-12f) return a;
            float s = Mathf.Clamp01(Vector3.Dot(p - a, ab) / len2);
            return a + ab * s;
        }

        // Smallest t >= 0 where the ray o + t d (d unit) meets the sphere; false when starting inside.
        internal static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t)
        {
            t = 0f;
            Vector3 m = o - c;
            float cc = m.sqrMagnitude - r * r;
            if (cc < 0f) return false;
            float b = Vector3.Dot(m, d);
            if (b > 0f) return false;
            float disc = b * b - cc;
            if (disc < 0f) return false;
            t = Math.Max(0f, -b - (float)Math.Sqrt(disc));
            return true;
        }
    }

    public partial class Collider : Component
    {
        public bool isTrigger { get; set; }
        public bool enabled { get; set; } = true;

        internal Rigidbody HostRigidbody => hostGameObject ? hostGameObject.GetComponentInParent<Rigidbody>(true) : null;

        // Sweep of a sphere of radius r along the unit ray o + t d: distance to contact and the surface normal.
        internal virtual bool HostSweep(Vector3 o, Vector3 d, float r, out float t, out Vector3 normal)
        {
            // A collider type without an override of this method is never hit by a cast. Because
            // HostDistanceTo then returns infinity, it is never found by an overlap either. In
            // Unity, a MeshCollider, for example, is tested against its own shape.
            t = 0f; normal = Vector3.up;
            return false;
        }

        internal virtual float HostDistanceTo(Vector3 p) => float.PositiveInfinity;
        internal virtual float HostLowestY() => transform.position.y;

        internal float HostMaxScale
        {
            get { Vector3 s = transform.lossyScale; return Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z))); }
        }
    }

    // The ground: the stage's floor, y = 0 over a square 2 km wide, met from above. Past its
    // edge there is nothing below.
    internal sealed class HostPlaneCollider : Collider
    {
        internal const float HalfSize = 1000f;

        static bool Over(Vector3 p) => Math.Abs(p.x) <= HalfSize && Math.Abs(p.z) <= HalfSize;

        internal override bool HostSweep(Vector3 o, Vector3 d, float r, out float t, out Vector3 normal)
        {
            normal = Vector3.up;
            t = 0f;
            if (o.y < r || d.y >= 0f) return false;
            t = (o.y - r) / -d.y;
            return Over(o + d * t);
        }

        internal override float HostDistanceTo(Vector3 p) => Over(p) ? Math.Max(0f, p.y) : float.PositiveInfinity;
        internal override float HostLowestY() => float.NegativeInfinity;
    }

    public partial class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        internal override bool HostSweep(Vector3 o, Vector3 d, float r, out float t, out Vector3 normal)
        {
            Vector3 c = transform.TransformPoint(center);
            normal = Vector3.up;
            if (!Physics.RaySphere(o, d, c, radius * HostMaxScale + r, out t)) return false;
            normal = (o + d * t - c).normalized;
            return true;
        }

        internal override float HostDistanceTo(Vector3 p) =>
            Math.Max(0f, Vector3.Distance(p, transform.TransformPoint(center)) - radius * HostMaxScale);

        internal override float HostLowestY() => transform.TransformPoint(center).y - radius * HostMaxScale;
    }

    public partial class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 axis = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
            Vector3 s = transform.lossyScale;
            float axisScale = Math.Abs(s[direction == 0 ? 0 : direction == 2 ? 2 : 1]);
            float crossScale = direction == 0 ? Math.Max(Math.Abs(s.y), Math.Abs(s.z))
                : direction == 2 ? Math.Max(Math.Abs(s.x), Math.Abs(s.y)) : Math.Max(Math.Abs(s.x), Math.Abs(s.z));
            r = radius * crossScale;
            float half = Math.Max(0f, height * axisScale * 0.5f - r);
            Vector3 c = transform.TransformPoint(center);
            Vector3 wAxis = transform.rotation * axis;
            a = c - wAxis * half;
            b = c + wAxis * half;
        }

        internal override bool HostSweep(Vector3 o, Vector3 d, float r, out float t, out Vector3 normal)
        {
            Segment(out Vector3 a, out Vector3 b, out float cr);
            float R = cr + r;
            t = 0f; normal = Vector3.up;
            if ((o - Physics.ClosestOnSegment(a, b, o)).sqrMagnitude < R * R) return false;
            float best = float.PositiveInfinity;
            if (Physics.RaySphere(o, d, a, R, out float ta)) best = ta;
            if (Physics.RaySphere(o, d, b, R, out float tb) && tb < best) best = tb;
            Vector3 ab = b - a;
            float len = ab.magnitude;
            if (len > 1e-6f)
            {
                Vector3 u = ab / len, w = o - a;
                Vector3 dp = d - u * Vector3.Dot(d, u), wp = w - u * Vector3.Dot(w, u);
                float qa = dp.sqrMagnitude, qb = 2f * Vector3.Dot(wp, dp), qc = wp.sqrMagnitude - R * R;
                float disc = qb * qb - 4f * qa * qc;
                if (qa > 1e-12f && disc >= 0f)
                {
                    float tc = (-qb - (float)Math.Sqrt(disc)) / (2f * qa);
                    float along = Vector3.Dot(w + d * tc, u);
                    if (tc >= 0f && along >= 0f && along <= len && tc < best) best = tc;
                }
            }
            if (float.IsInfinity(best)) return false;
            t = best;
            Vector3 hitCenter = o + d * t;
            normal = (hitCenter - Physics.ClosestOnSegment(a, b, hitCenter)).normalized;
            return true;
        }

        internal override float HostDistanceTo(Vector3 p)
        {
            Segment(out Vector3 a, out Vector3 b, out float cr);
            return Math.Max(0f, Vector3.Distance(p, Physics.ClosestOnSegment(a, b, p)) - cr);
        }

        internal override float HostLowestY()
        {
            Segment(out Vector3 a, out Vector3 b, out float cr);
            return Math.Min(a.y, b.y) - cr;
        }
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override bool HostSweep(Vector3 o, Vector3 d, float r, out float t, out Vector3 normal)
        {
            t = 0f; normal = Vector3.up;
            Matrix4x4 toLocal = transform.worldToLocalMatrix;
            Vector3 s = transform.lossyScale;
            Vector3 lo = toLocal.MultiplyPoint3x4(o), ld = toLocal.MultiplyVector(d);
            Vector3 half = size * 0.5f;
            Vector3 grow = new Vector3(r / Math.Max(1e-6f, Math.Abs(s.x)), r / Math.Max(1e-6f, Math.Abs(s.y)), r / Math.Max(1e-6f, Math.Abs(s.z)));
            Vector3 min = center - half - grow, max = center + half + grow;
            float tmin = 0f, tmax = float.PositiveInfinity;
            int axis = -1;
            float sign = 0f;
            bool inside = true;
            for (int i = 0; i < 3; i++)
            {
                if (lo[i] < min[i] || lo[i] > max[i]) inside = false;
                if (Math.Abs(ld[i]) < 1e-12f)
                {
                    if (lo[i] < min[i] || lo[i] > max[i]) return false;
                    continue;
                }
                float t1 = (min[i] - lo[i]) / ld[i], t2 = (max[i] - lo[i]) / ld[i];
                float sg = -1f;
                if (t1 > t2) { float tmp = t1; t1 = t2; t2 = tmp; sg = 1f; }
                if (t1 > tmin) { tmin = t1; axis = i; sign = sg; }
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return false;
            }
            if (inside || axis < 0) return false;
            t = tmin;
            Vector3 ln = Vector3.zero;
            ln[axis] = sign;
            normal = (transform.rotation * ln).normalized;
            return true;
        }

        internal override float HostDistanceTo(Vector3 p)
        {
            Vector3 lp = transform.InverseTransformPoint(p), half = size * 0.5f;
            Vector3 min = center - half, max = center + half;
            var q = new Vector3(Mathf.Clamp(lp.x, min.x, max.x), Mathf.Clamp(lp.y, min.y, max.y), Mathf.Clamp(lp.z, min.z, max.z));
            return Vector3.Distance(p, transform.TransformPoint(q));
        }

        internal override float HostLowestY()
        {
            Vector3 half = size * 0.5f;
            float low = float.PositiveInfinity;
            for (int i = 0; i < 8; i++)
            {
                var corner = center + new Vector3((i & 1) == 0 ? -half.x : half.x, (i & 2) == 0 ? -half.y : half.y, (i & 4) == 0 ? -half.z : half.z);
                low = Math.Min(low, transform.TransformPoint(corner).y);
            }
            return low;
        }
    }

    public partial class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public float mass { get; set; } = 1f;
        /// <summary>
        /// This value is stored only. HostStep moves every body the same way whatever mode is set.
        /// </summary>
        public CollisionDetectionMode collisionDetectionMode { get; set; }

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        /// <summary>
        /// In Unity, MovePosition and MoveRotation take effect during the next physics step, and
        /// kinematic bodies are interpolated. This stub sets the transform at once.
        /// </summary>
        public void MovePosition(Vector3 p) => transform.position = p;
        public void MoveRotation(Quaternion q) => transform.rotation = q;

        public void AddForce(Vector3 force) => AddForce(force, ForceMode.Force);

        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (isKinematic) return;
            float m = mass > 0f ? mass : 1f;
            switch (mode)
            {
                case ForceMode.Force: velocity += force / m * Time.fixedDeltaTime; break;
                case ForceMode.Acceleration: velocity += force * Time.fixedDeltaTime; break;
                case ForceMode.Impulse: velocity += force / m; break;
                case ForceMode.VelocityChange: velocity += force; break;
            }
        }
    }
}
