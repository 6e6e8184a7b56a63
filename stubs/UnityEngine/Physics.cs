// Stand-in for the Unity engine's physics: box colliders on layers, rays and sphere overlaps
// answered against them, and the physics settings as plain values.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum SimulationMode { FixedUpdate, Update, Script }

    public class Collider : Component
    {
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);
    }

    /// <summary>An axis-aligned box around the object's position.</summary>
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds => new Bounds(transform.position + center, size);
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
    }

    public struct RaycastHit
    {
        public Vector3 normal;
        public float distance;
    }

    public static class Physics
    {
        public static bool autoSyncTransforms { get; set; }
        public static SimulationMode simulationMode { get; set; } = SimulationMode.FixedUpdate;
        public static bool reuseCollisionCallbacks { get; set; } = true;
        public static int defaultSolverIterations { get; set; } = 6;
        public static int defaultSolverVelocityIterations { get; set; } = 1;
        public static bool queriesHitTriggers { get; set; } = true;
        public static bool queriesHitBackfaces { get; set; }

        private static IEnumerable<BoxCollider> Boxes(int layerMask) =>
            Object.FindObjectsOfType<BoxCollider>().Where(b => (layerMask & (1 << b.gameObject.layer)) != 0);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        /// <summary>The nearest box the ray enters within maxDistance; a ray that starts inside a box does not hit it.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask,
                                   QueryTriggerInteraction queryTriggerInteraction)
        {
            // queryTriggerInteraction is ignored here, and only box colliders are tested, unlike
            // Unity, which honours that argument and tests every collider shape.
            hitInfo = default;
            var dir = direction.normalized;
            if (dir.sqrMagnitude == 0f) return false;
            bool found = false;
            foreach (var box in Boxes(layerMask))
            {
                var b = box.bounds;
                float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
                int axis = -1;
                for (int i = 0; i < 3; i++)
                {
                    if (dir[i] == 0f)
                    {
                        if (origin[i] < b.min[i] || origin[i] > b.max[i]) { exit = -1f; break; }
                        continue;
                    }
                    float t1 = (b.min[i] - origin[i]) / dir[i], t2 = (b.max[i] - origin[i]) / dir[i];
                    if (t1 > t2) (t1, t2) = (t2, t1);
                    if (t1 > enter) { enter = t1; axis = i; }
                    if (t2 < exit) exit = t2;
                }
                if (axis < 0 || enter > exit || enter < 0f || enter > maxDistance || (found && enter >= hitInfo.distance)) continue;
                var normal = new Vector3(axis == 0 ? -System.Math.Sign(dir.x) : 0, axis == 1 ? -System.Math.Sign(dir.y) : 0, axis == 2 ? -System.Math.Sign(dir.z) : 0);
                hitInfo = new RaycastHit { normal = normal, distance = enter };
                found = true;
            }
            return found;
        }

        /// <summary>
        /// Only BoxColliders are tested, unlike Unity, which overlaps every collider type.
        /// </summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask) =>
            Boxes(layerMask).Where(b => (b.ClosestPoint(position) - position).sqrMagnitude <= radius * radius).ToArray<Collider>();

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask)
        {
            var hits = OverlapSphere(position, radius, layerMask);
            int n = System.Math.Min(hits.Length, results.Length);
            System.Array.Copy(hits, results, n);
            return n;
        }
    }
}
