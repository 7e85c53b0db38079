// Stand-in for the Unity engine (UnityEngine): box colliders with world bounds, rigidbodies, and the
// physics queries (ray, capsule overlap, capsule sweep) computed from those boxes.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public struct RaycastHit
    {
        public float distance;
        public Vector3 point;
        public Vector3 normal;
        public Collider collider;
    }

    public class Collider : Component
    {
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        /// <summary>The rigidbody on this object or its nearest parent that has one.</summary>
        public Rigidbody attachedRigidbody
        {
            get
            {
                for (Transform t = transform; t is not null; t = t.parent)
                {
                    Rigidbody body = t.gameObject.GetComponent<Rigidbody>();
                    if (body is not null) return body;
                }
                return null;
            }
        }
    }

    /// <summary>An axis-aligned box: rotation is not applied to its bounds.</summary>
    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds
        {
            get
            {
                Vector3 s = Vector3.Scale(size, transform.lossyScale);
                return new Bounds(transform.TransformPoint(center), new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)));
            }
        }
    }

    public sealed class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
    }

    public static class Physics
    {
        // The stand-in's colliders are all solid, so the trigger option filters nothing.
        private static IEnumerable<Collider> Colliders(QueryTriggerInteraction triggers) => Engine.Live<Collider>();

        /// <summary>Bounds are read from the transforms at query time, so they are always in sync.</summary>
        public static void SyncTransforms() { }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Vector3 dir = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (Collider collider in Colliders(queryTriggerInteraction))
            {
                // As in Unity, a ray that starts inside a collider does not hit it.
                Bounds b = collider.bounds;
                if (b.Contains(origin) || !RayBox(origin, dir, b, out float t, out Vector3 normal) || t > maxDistance) continue;
                hits.Add(new RaycastHit { distance = t, point = origin + dir * t, normal = normal, collider = collider });
            }
            return hits.ToArray();
        }

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Colliders(queryTriggerInteraction).Where(c => SegmentBoxDistance(point0, point1, c.bounds) <= radius).ToArray();

        public static RaycastHit[] CapsuleCastAll(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Vector3 dir = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (Collider collider in Colliders(queryTriggerInteraction))
            {
                Bounds b = collider.bounds;
                // The gap between the swept segment and the box is convex in the travelled distance,
                // so the first touch lies before its minimum and is found by bisection.
                float Gap(float d) => SegmentBoxDistance(point1 + dir * d, point2 + dir * d, b) - radius;
                if (Gap(0f) <= 0f)
                {
                    hits.Add(new RaycastHit { distance = 0f, point = Vector3.zero, normal = -dir, collider = collider });
                    continue;
                }
                float closest = ArgMin(Gap, 0f, maxDistance);
                if (Gap(closest) > 0f) continue;
                float lo = 0f, hi = closest;
                for (int i = 0; i < 40; i++)
                {
                    float mid = (lo + hi) * 0.5f;
                    if (Gap(mid) <= 0f) hi = mid; else lo = mid;
                }
                Vector3 onSegment = ClosestOnSegment(point1 + dir * hi, point2 + dir * hi, b);
                Vector3 onBox = b.ClosestPoint(onSegment);
                hits.Add(new RaycastHit { distance = hi, point = onBox, normal = (onSegment - onBox).normalized, collider = collider });
            }
            return hits.ToArray();
        }

        private static bool RayBox(Vector3 origin, Vector3 dir, Bounds b, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity;
            float[] o = { origin.x, origin.y, origin.z }, d = { dir.x, dir.y, dir.z };
            float[] lo = { b.min.x, b.min.y, b.min.z }, hi = { b.max.x, b.max.y, b.max.z };
            int axis = 0;
            float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-9f)
                {
                    if (o[i] < lo[i] || o[i] > hi[i]) return false;
                    continue;
                }
                float t1 = (lo[i] - o[i]) / d[i], t2 = (hi[i] - o[i]) / d[i];
                float near = Math.Min(t1, t2), far = Math.Max(t1, t2);
                if (near > tMin) { tMin = near; axis = i; sign = d[i] > 0f ? -1f : 1f; }
                tMax = Math.Min(tMax, far);
            }
            if (tMin > tMax || tMin < 0f) return false;
            distance = tMin;
            normal = axis == 0 ? new Vector3(sign, 0f, 0f) : axis == 1 ? new Vector3(0f, sign, 0f) : new Vector3(0f, 0f, sign);
            return true;
        }

        /// <summary>Where a function convex on [lo, hi] is least, by ternary search.</summary>
        private static float ArgMin(Func<float, float> f, float lo, float hi)
        {
            for (int i = 0; i < 40; i++)
            {
                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                if (f(m1) <= f(m2)) hi = m2; else lo = m1;
            }
            return (lo + hi) * 0.5f;
        }

        /// <summary>The point of the segment nearest the box (the distance to a box is convex along it).</summary>
        private static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Bounds box) =>
            Vector3.Lerp(a, b, ArgMin(t => { Vector3 p = Vector3.Lerp(a, b, t); return (box.ClosestPoint(p) - p).sqrMagnitude; }, 0f, 1f));

        private static float SegmentBoxDistance(Vector3 a, Vector3 b, Bounds box)
        {
            Vector3 p = ClosestOnSegment(a, b, box);
            return (box.ClosestPoint(p) - p).magnitude;
        }
    }
}
