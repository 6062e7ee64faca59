// Stand-in for the Unity engine: UnityEngine.Physics; rays test each collider's box as it lies, other queries the axis-aligned bounds of the colliders placed in the scene; nothing is simulated.
// A ray does not meet a collider that holds its origin, as in Unity.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Physics
    {
        public const int DefaultRaycastLayers = ~4;
        public const int AllLayers = ~0;
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        /// <summary>
        /// Pairs stored here are never read by anything in this stub, while in Unity they stop the
        /// two colliders from colliding.
        /// </summary>
        static readonly HashSet<(int, int)> ignored = new HashSet<(int, int)>();

        static IEnumerable<Collider> Colliders(int mask, QueryTriggerInteraction q)
        {
            foreach (var c in Object.FindObjectsByType<Collider>(FindObjectsSortMode.InstanceID))
            {
                if (!c.enabled || (mask & (1 << c.gameObject.layer)) == 0) continue;
                // Only Ignore drops triggers, so UseGlobal acts as Collide, which matches Unity
                // only while its queriesHitTriggers setting is true.
                if (c.isTrigger && q == QueryTriggerInteraction.Ignore) continue;
                yield return c;
            }
        }
        static bool Touches(Collider c, Vector3 p, float r) => c.bounds.SqrDistance(p) <= r * r;
        static bool CapsuleTouches(Collider c, Vector3 a, Vector3 b, float r)
        {
            // A capsule is tested as nine spheres spaced along its segment, so a thin collider can
            // fall between two samples when the segment is long compared with the radius, while
            // Unity tests the exact capsule.
            for (int i = 0; i <= 8; i++) if (Touches(c, Vector3.Lerp(a, b, i / 8f), r)) return true;
            return false;
        }
        static bool BoxTouches(Collider c, Vector3 center, Vector3 half, Quaternion rot)
        {
            var ext = new Vector3(0, 0, 0);
            foreach (var axis in new[] { Vector3.right * half.x, Vector3.up * half.y, Vector3.forward * half.z })
            { var w = rot * axis; ext += new Vector3(Math.Abs(w.x), Math.Abs(w.y), Math.Abs(w.z)); }
            return c.bounds.Intersects(new Bounds(center, ext * 2f));
        }
        static int Fill<T>(IEnumerable<T> found, T[] results) { int n = 0; foreach (var f in found) { if (n >= results.Length) break; results[n++] = f; } return n; }

        internal static bool RayBox(Bounds b, Vector3 o, Vector3 d, float radius, out float dist, out Vector3 normal)
        {
            // Growing the box by the radius turns a sphere sweep into a ray against a bigger box,
            // so passing near a corner counts as a hit where Unity's rounded sweep misses, and the
            // radius acts in the collider's local units, so scale changes it.
            b.Expand(radius * 2f);
            var mn = b.min; var mx = b.max; float tmin = 0f, tmax = float.MaxValue; dist = 0f; normal = -d;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-8f) { if (o[i] < mn[i] || o[i] > mx[i]) return false; continue; }
                float t1 = (mn[i] - o[i]) / d[i], t2 = (mx[i] - o[i]) / d[i];
                float sign = -1f;
                if (t1 > t2) { (t1, t2) = (t2, t1); sign = 1f; }
                if (t1 > tmin) { tmin = t1; normal = Vector3.zero; var n = normal; n[i] = sign; normal = n; }
                tmax = Math.Min(tmax, t2);
                if (tmin > tmax) return false;
            }
            dist = tmin; return true;
        }
        static IEnumerable<RaycastHit> Cast(Vector3 o, Vector3 dir, float radius, float max, int mask, QueryTriggerInteraction q)
        {
            var d = dir.normalized; var hits = new List<RaycastHit>();
            if (d == Vector3.zero) return hits;
            // A ray meets a collider's box as it lies, turned with its object (a sloped roof plank).
            foreach (var c in Colliders(mask, q))
            {
                var lo = c.transform.InverseTransformPoint(o);
                // With a radius, an origin already inside the box still hits at distance 0 because
                // tmin starts at 0, while Unity's sphere cast skips colliders that the sphere
                // overlaps at its start.
                if ((radius > 0f || !c.LocalBox.Contains(lo)) && RayBox(c.LocalBox, lo, c.transform.InverseTransformPoint(o + d) - lo, radius, out var t, out var n) && t <= max)
                    hits.Add(new RaycastHit { collider = c, distance = t, point = o + d * t, normal = c.transform.TransformDirection(n) });
            }
            // Hits are sorted nearest first, so RaycastAll and the NonAlloc forms come back in
            // order here, while Unity gives no order for them.
            return hits.OrderBy(h => h.distance);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Cast(origin, direction, 0f, maxDistance, layerMask, q).Any();
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        { hitInfo = Cast(origin, direction, 0f, maxDistance, layerMask, q).FirstOrDefault(); return hitInfo.collider != null; }
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, q);
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Fill(Cast(origin, direction, 0f, maxDistance, layerMask, q), results);
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => RaycastNonAlloc(ray.origin, ray.direction, results, maxDistance, layerMask, q);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Cast(origin, direction, 0f, maxDistance, layerMask, q).ToArray();
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Raycast(start, end - start, Vector3.Distance(start, end), layerMask, q);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Raycast(start, end - start, out hitInfo, Vector3.Distance(start, end), layerMask, q);
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Fill(Cast(origin, direction, radius, maxDistance, layerMask, q), results);
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        { hitInfo = Cast(origin, direction, radius, maxDistance, layerMask, q).FirstOrDefault(); return hitInfo.collider != null; }
        public static int CapsuleCastNonAlloc(Vector3 point1, Vector3 point2, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var found = new Dictionary<Collider, RaycastHit>();
            // The capsule is swept as five sphere casts from points along its segment, and the
            // nearest hit is kept for each collider, instead of one exact capsule sweep.
            for (int i = 0; i <= 4; i++)
                foreach (var h in Cast(Vector3.Lerp(point1, point2, i / 4f), direction, radius, maxDistance, layerMask, q))
                    if (!found.TryGetValue(h.collider, out var old) || h.distance < old.distance) found[h.collider] = h;
            return Fill(found.Values.OrderBy(h => h.distance), results);
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Colliders(layerMask, q).Where(c => Touches(c, position, radius)).ToArray();
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Fill(Colliders(layerMask, q).Where(c => Touches(c, position, radius)), results);
        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Fill(Colliders(layerMask, q).Where(c => CapsuleTouches(c, point0, point1, radius)), results);
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Fill(Colliders(mask, q).Where(c => BoxTouches(c, center, halfExtents, orientation)), results);
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results) => OverlapBoxNonAlloc(center, halfExtents, results, Quaternion.identity);
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Colliders(layerMask, q).Any(c => Touches(c, position, radius));
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Colliders(layerMask, q).Any(c => CapsuleTouches(c, start, end, radius));
        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layermask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Colliders(layermask, q).Any(c => BoxTouches(c, center, halfExtents, orientation));
        public static bool CheckBox(Vector3 center, Vector3 halfExtents) => CheckBox(center, halfExtents, Quaternion.identity);

        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            // rotationA and rotationB are ignored, and each collider counts as its world
            // axis-aligned bounds moved to the given position, so results can differ from Unity's
            // exact shapes.
            var a = new Bounds(positionA + (colliderA.bounds.center - colliderA.transform.position), colliderA.bounds.size);
            var b = new Bounds(positionB + (colliderB.bounds.center - colliderB.transform.position), colliderB.bounds.size);
            direction = Vector3.zero; distance = 0f;
            if (!a.Intersects(b)) return false;
            float best = float.MaxValue;
            for (int i = 0; i < 3; i++)
            {
                float push1 = b.max[i] - a.min[i], push2 = a.max[i] - b.min[i];
                if (push1 < best) { best = push1; var d = Vector3.zero; d[i] = 1f; direction = d; }
                if (push2 < best) { best = push2; var d = Vector3.zero; d[i] = -1f; direction = d; }
            }
            distance = best; return true;
        }
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            var key = (Math.Min(collider1.GetInstanceID(), collider2.GetInstanceID()), Math.Max(collider1.GetInstanceID(), collider2.GetInstanceID()));
            if (ignore) ignored.Add(key); else ignored.Remove(key);
        }
        /// <summary>
        /// This always returns false here, while Unity returns the entry from the project's layer
        /// collision matrix.
        /// </summary>
        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => false;
        /// <summary>
        /// The body is empty here, while Unity pushes pending Transform changes into its physics
        /// scene.
        /// </summary>
        public static void SyncTransforms() { }
    }
}
