// Stand-in for the Unity engine's physics queries: sphere, capsule and box colliders (world shape from the transform's
// position, rotation and lossy scale) and Physics.Raycast/CheckCapsule/CapsuleCast/OverlapSphere filtered by layer mask.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public partial struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
    }

    public abstract partial class Collider : Component
    {
        public bool enabled { get; set; } = true;
        /// <summary>
        /// The box is computed from the shape even when the collider is disabled or its object is
        /// inactive, whereas Unity gives an empty box in those cases.
        /// </summary>
        public Bounds bounds => WorldBounds();
        internal abstract Bounds WorldBounds();
        /// The point of the solid nearest to p (p itself when inside).
        internal abstract Vector3 Closest(Vector3 p);
        /// Entry distance of the ray into the solid (not hit when it starts inside).
        internal abstract bool Intersect(Ray ray, out float distance, out Vector3 normal);
        internal static float Axis(Vector3 v, int i) => i == 0 ? v.x : i == 1 ? v.y : v.z;
        internal static Vector3 Unit(int i) => i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward;
        internal float MaxScale(int skip = -1)
        {
            Vector3 s = transform.lossyScale;
            float m = 0f;
            for (int i = 0; i < 3; i++) if (i != skip) m = Math.Max(m, Math.Abs(Axis(s, i)));
            return m;
        }
        internal static bool RaySphere(Ray ray, Vector3 center, float radius, out float t)
        {
            Vector3 oc = ray.origin - center;
            float b = Vector3.Dot(oc, ray.direction), h = b * b - (oc.sqrMagnitude - radius * radius);
            t = h >= 0f ? -b - (float)Math.Sqrt(h) : -1f;
            return t >= 0f;
        }
        internal static Vector3 OnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float l = ab.sqrMagnitude;
            return l < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
        }
        internal static Vector3 Pull(Vector3 p, Vector3 center, float radius) => (p - center).sqrMagnitude <= radius * radius ? p : center + (p - center).normalized * radius;
    }

    public partial class SphereCollider : Collider
    {
        /// <summary>
        /// This property has no setter, so the centre is always the zero vector in this stub,
        /// whereas Unity lets a sphere collider's centre be set.
        /// </summary>
        public Vector3 center { get; }
        public float radius { get; set; } = 0.5f;
        Vector3 C => transform.TransformPoint(center);
        float R => radius * MaxScale();
        internal override Bounds WorldBounds() => new Bounds(C, Vector3.one * 2f * R);
        internal override Vector3 Closest(Vector3 p) => Pull(p, C, R);
        internal override bool Intersect(Ray ray, out float distance, out Vector3 normal)
        {
            bool hit = RaySphere(ray, C, R, out distance);
            normal = hit ? (ray.GetPoint(distance) - C).normalized : Vector3.zero;
            return hit;
        }
    }

    public partial class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>
        /// The direction is fixed to 1, the Y axis, in this stub, whereas Unity lets it be set to
        /// 0, 1 or 2 for the X, Y or Z axis.
        /// </summary>
        public int direction { get; } = 1;
        /// World end points of the inner segment and the world radius.
        void Shape(out Vector3 a, out Vector3 b, out float r)
        {
            r = radius * MaxScale(direction);
            float half = Math.Max(0f, height * Math.Abs(Axis(transform.lossyScale, direction)) * 0.5f - r);
            Vector3 c = transform.TransformPoint(center), axis = transform.rotation * Unit(direction) * half;
            a = c - axis; b = c + axis;
        }
        internal override Bounds WorldBounds()
        {
            Shape(out var a, out var b, out var r);
            var box = new Bounds(a, Vector3.one * 2f * r);
            box.Encapsulate(new Bounds(b, Vector3.one * 2f * r));
            return box;
        }
        internal override Vector3 Closest(Vector3 p) { Shape(out var a, out var b, out var r); return Pull(p, OnSegment(a, b, p), r); }
        internal override bool Intersect(Ray ray, out float distance, out Vector3 normal)
        {
            Shape(out var a, out var b, out var r);
            distance = float.PositiveInfinity;
            if (RaySphere(ray, a, r, out float t)) distance = t;
            if (RaySphere(ray, b, r, out t)) distance = Math.Min(distance, t);
            // Side of the cylinder between the end spheres.
            float len = (b - a).magnitude;
            if (len > 1e-6f)
            {
                Vector3 u = (b - a) / len, oa = ray.origin - a, d = ray.direction - u * Vector3.Dot(ray.direction, u), o = oa - u * Vector3.Dot(oa, u);
                float A = d.sqrMagnitude, B = Vector3.Dot(d, o), h = B * B - A * (o.sqrMagnitude - r * r);
                if (A > 1e-12f && h >= 0f)
                {
                    t = (-B - (float)Math.Sqrt(h)) / A;
                    float y = Vector3.Dot(oa + ray.direction * t, u);
                    if (t >= 0f && y >= 0f && y <= len) distance = Math.Min(distance, t);
                }
            }
            bool hit = !float.IsInfinity(distance);
            Vector3 p = ray.GetPoint(hit ? distance : 0f);
            normal = hit ? (p - OnSegment(a, b, p)).normalized : Vector3.zero;
            return hit;
        }
    }

    public partial class BoxCollider : Collider
    {
        /// <summary>
        /// This property has no setter, so the box centre is always the zero vector in this stub,
        /// whereas Unity lets it be set.
        /// </summary>
        public Vector3 center { get; }
        public Vector3 size { get; set; } = Vector3.one;
        /// World centre, unit axes and half extents of the oriented box.
        Vector3 Shape(Vector3[] axes, float[] half)
        {
            Vector3 s = transform.lossyScale;
            for (int i = 0; i < 3; i++) { axes[i] = transform.rotation * Unit(i); half[i] = Math.Abs(Axis(s, i) * Axis(size, i)) * 0.5f; }
            return transform.TransformPoint(center);
        }
        internal override Bounds WorldBounds()
        {
            var axes = new Vector3[3]; var half = new float[3]; Vector3 c = Shape(axes, half);
            Vector3 e = Vector3.zero;
            for (int i = 0; i < 3; i++) e += new Vector3(Math.Abs(axes[i].x), Math.Abs(axes[i].y), Math.Abs(axes[i].z)) * half[i];
            return new Bounds(c, e * 2f);
        }
        internal override Vector3 Closest(Vector3 p)
        {
            var axes = new Vector3[3]; var half = new float[3]; Vector3 c = Shape(axes, half), q = c;
            for (int i = 0; i < 3; i++) q += axes[i] * Mathf.Clamp(Vector3.Dot(p - c, axes[i]), -half[i], half[i]);
            return q;
        }
        internal override bool Intersect(Ray ray, out float distance, out Vector3 normal)
        {
            var axes = new Vector3[3]; var half = new float[3]; Vector3 c = Shape(axes, half);
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            normal = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                float o = Vector3.Dot(ray.origin - c, axes[i]), d = Vector3.Dot(ray.direction, axes[i]);
                if (Math.Abs(d) < 1e-9f) { if (Math.Abs(o) > half[i]) { distance = 0f; return false; } continue; }
                float t1 = (-half[i] - o) / d, t2 = (half[i] - o) / d;
                if (t1 > t2) { float s = t1; t1 = t2; t2 = s; }
                if (t1 > near) { near = t1; normal = d > 0f ? -axes[i] : axes[i]; }
                far = Math.Min(far, t2);
            }
            distance = near;
            return near <= far && near >= 0f;
        }
    }

    public static partial class Physics
    {
        public const int DefaultRaycastLayers = -5, AllLayers = -1;

        /// Enabled colliders on active objects whose layer is in the mask (there are no triggers).
        static IEnumerable<Collider> Candidates(int layerMask) =>
            Object.FindObjectsOfType<Collider>().Where(c => c && c.enabled && c.gameObject.activeInHierarchy && (layerMask & (1 << c.gameObject.layer)) != 0);

        /// <summary>
        /// queryTriggerInteraction is ignored in this and every other query of this stub, since no
        /// collider here is a trigger; in Unity it decides whether trigger colliders are hit.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(new Ray(origin, direction), out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        /// Nearest hit along the ray; colliders the ray starts inside are not hit, as in Unity.
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            float best = maxDistance;
            bool any = false;
            foreach (var c in Candidates(layerMask))
            {
                if ((c.Closest(ray.origin) - ray.origin).sqrMagnitude < 1e-12f) continue;
                if (c.Intersect(ray, out float d, out Vector3 n) && d <= best)
                {
                    best = d; any = true;
                    hitInfo = new RaycastHit { point = ray.GetPoint(d), normal = n, distance = d, collider = c };
                }
            }
            return any;
        }

        /// Smallest distance from the segment a-b to the collider (convex along the segment: golden-section search).
        static float Distance(Collider c, Vector3 a, Vector3 b, out Vector3 onSegment, out Vector3 onCollider)
        {
            float lo = 0f, hi = 1f;
            if ((b - a).sqrMagnitude > 1e-12f)
            {
                const float g = 0.618034f;
                float m1 = hi - g, m2 = g, f1 = Gap(c, a, b, m1), f2 = Gap(c, a, b, m2);
                for (int i = 0; i < 40; i++)
                {
                    if (f1 <= f2) { hi = m2; m2 = m1; f2 = f1; m1 = hi - g * (hi - lo); f1 = Gap(c, a, b, m1); }
                    else { lo = m1; m1 = m2; f1 = f2; m2 = lo + g * (hi - lo); f2 = Gap(c, a, b, m2); }
                }
            }
            onSegment = Vector3.LerpUnclamped(a, b, (lo + hi) * 0.5f);
            onCollider = c.Closest(onSegment);
            return (onCollider - onSegment).magnitude;
        }

        static float Gap(Collider c, Vector3 a, Vector3 b, float t) { Vector3 p = Vector3.LerpUnclamped(a, b, t); return (c.Closest(p) - p).sqrMagnitude; }

        static bool Overlaps(Collider c, Vector3 a, Vector3 b, float radius) => Distance(c, a, b, out _, out _) <= radius;

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Candidates(layerMask).Any(c => Overlaps(c, start, end, radius));

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Candidates(layerMask).Where(c => Overlaps(c, position, position, radius)).ToArray();

        /// Swept capsule: advances by the free gap (at least 0.02 per step), then bisects to the first touching distance.
        /// Colliders the capsule already overlaps at the start are not hit, as in Unity.
        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            Vector3 dir = direction.normalized, mid = (point1 + point2) * 0.5f;
            float best = maxDistance;
            bool any = false;
            foreach (var c in Candidates(layerMask))
            {
                if (Overlaps(c, point1, point2, radius)) continue;
                Bounds box = c.bounds;
                // Past this distance the capsule cannot reach the collider any more.
                float reach = Math.Min(best, (box.center - mid).magnitude + box.extents.magnitude + (point2 - point1).magnitude * 0.5f + radius);
                float free = 0f, touch = 0f;
                while (true)
                {
                    float gap = Distance(c, point1 + dir * touch, point2 + dir * touch, out _, out _) - radius;
                    if (gap <= 0f) break;
                    free = touch;
                    if (touch >= reach) { touch = -1f; break; }
                    touch = Math.Min(reach, touch + Math.Max(gap, 0.02f));
                }
                if (touch < 0f) continue;
                for (int k = 0; k < 30; k++)
                {
                    float m = (free + touch) * 0.5f;
                    if (Overlaps(c, point1 + dir * m, point2 + dir * m, radius)) touch = m; else free = m;
                }
                if (touch > best) continue;
                Distance(c, point1 + dir * touch, point2 + dir * touch, out Vector3 s, out Vector3 p);
                Vector3 n = (s - p).normalized;
                hitInfo = new RaycastHit { point = p, normal = n == Vector3.zero ? -dir : n, distance = touch, collider = c };
                best = touch; any = true;
            }
            return any;
        }
    }
}
