// A plain stand-in for the Unity engine: colliders, and ray casts against the world bounds of the
// enabled colliders, nearest first.
using System;
using System.Collections.Generic;
using System.Linq;
namespace UnityEngine
{
    public enum QueryTriggerInteraction { Ignore, Collide }

    public partial struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider;
        public Transform transform => collider ? collider.transform : null;
    }

    public partial class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        // The world bounds of the local box (center, size) through the transform.
        protected Bounds World(Vector3 center, Vector3 size) => new Bounds(center, size).Through(transform.localToWorldMatrix);
        public virtual Bounds bounds => World(Vector3.zero, Vector3.zero);
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        public override Bounds bounds => World(center, size);
    }

    public partial class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f, height = 1f;
        public override Bounds bounds => World(center, new Vector3(radius * 2f, Math.Max(height, radius * 2f), radius * 2f));
    }

    // With no level geometry to stand on, the controller keeps the height it was put at: Move takes
    // its transform along the motion but never below where it is, and it is always grounded.
    public partial class CharacterController : Collider
    {
        public Vector3 center;
        public float radius = 0.5f, height = 2f, stepOffset = 0.3f, skinWidth = 0.08f;
        public bool isGrounded => true;
        public override Bounds bounds => World(center, new Vector3(radius * 2f, Math.Max(height, radius * 2f), radius * 2f));
        public void Move(Vector3 motion) { motion.y = Math.Max(0f, motion.y); transform.position += motion; }
    }

    public static partial class Physics
    {
        /// <summary>
        /// Each collider is tested by its world axis-aligned bounds rather than by its real shape
        /// as in Unity, so a ray can hit a rotated box's empty corner or the space around a
        /// capsule's rounded ends. A sphere cast widens that box instead of sweeping a sphere.
        /// </summary>
        static List<RaycastHit> Cast(Ray ray, float radius, float max, int mask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            foreach (var c in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
            {
                if (!c.enabled || (mask & (1 << c.gameObject.layer)) == 0 || c.isTrigger && q == QueryTriggerInteraction.Ignore) continue;
                var b = c.bounds;
                b.Expand(radius * 2f);
                if (b.IntersectRay(ray, out float d) && d <= max)
                    hits.Add(new RaycastHit { point = ray.GetPoint(d), distance = d, collider = c });
            }
            return hits.OrderBy(h => h.distance).ToList();
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var hits = Cast(new Ray(origin, direction), 0f, maxDistance, layerMask, q);
            hit = hits.FirstOrDefault();
            return hits.Count > 0;
        }
        /// <summary>
        /// These hits come sorted nearest first, while Unity returns the results of RaycastAll in
        /// no set order.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q) =>
            Cast(new Ray(origin, direction), 0f, maxDistance, layerMask, q).ToArray();
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction q) =>
            Fill(Cast(ray, 0f, maxDistance, layerMask, q), results);
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction q) =>
            RaycastNonAlloc(new Ray(origin, direction), results, maxDistance, layerMask, q);
        public static int SphereCastNonAlloc(Ray ray, float radius, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction q) =>
            Fill(Cast(ray, radius, maxDistance, layerMask, q), results);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction q) =>
            Cast(new Ray(start, end - start), 0f, Vector3.Distance(start, end), layerMask, q).Count > 0;
        static int Fill(List<RaycastHit> hits, RaycastHit[] results)
        {
            int n = Math.Min(hits.Count, results.Length);
            hits.CopyTo(0, results, 0, n);
            return n;
        }
    }
}
