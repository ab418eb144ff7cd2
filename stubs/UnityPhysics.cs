// Stand-in for the Unity engine's physics (UnityEngine): layers, colliders, rigid bodies and
// Physics.Raycast, which intersects the ray with every active collider on the masked layers and
// returns the nearest hit. No simulation runs; a push only changes a body's velocity.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Every collider ever built is listed in Collider.all, and Raycast keeps the nearest hit by
    /// shrinking maxDistance as it goes. Box colliders are tested slab by slab and mesh colliders
    /// triangle by triangle.
    /// </summary>
    public enum QueryTriggerInteraction { Ignore }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
    }

    public static class LayerMask
    {
        /// <summary>
        /// The layer names and their numbers are fixed here, whereas Unity reads them from the
        /// project's layer settings and has up to 32 layers.
        /// </summary>
        private static readonly string[] Layers = { "Default", "static_solid", "Default_small", "piece", "terrain", "character" };

        public static int NameToLayer(string layerName) => Array.IndexOf(Layers, layerName);

        public static int GetMask(params string[] layerNames) =>
            layerNames.Select(NameToLayer).Where(layer => layer >= 0).Aggregate(0, (mask, layer) => mask | 1 << layer);
    }

    public abstract class Collider : Component
    {
        internal static readonly List<Collider> all = new();

        protected Collider() => all.Add(this);

        // The distance along the unit direction, up to maxDistance, where the ray enters.
        internal abstract bool Intersect(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit);
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override bool Intersect(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            // The box is tested in its transform's space, where it is axis-aligned.
            Vector3 start = transform.InverseTransformPoint(origin);
            Vector3 step = transform.InverseTransformPoint(origin + direction * maxDistance) - start;
            Vector3 min = center - size * .5f, max = center + size * .5f;
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            int axis = -1;
            for (var index = 0; index < 3; index++)
            {
                float from = Get(start, index), delta = Get(step, index), low = Get(min, index), high = Get(max, index);
                if (Mathf.Abs(delta) < 1E-9f)
                {
                    if (from < low || from > high) return false;
                    continue;
                }
                float near = (low - from) / delta, far = (high - from) / delta;
                if (near > far) (near, far) = (far, near);
                if (near > enter) (enter, axis) = (near, index);
                exit = Mathf.Min(exit, far);
            }
            // A ray that starts inside the box does not hit it, as in the engine.
            if (axis < 0 || enter < 0f || enter > 1f || enter > exit) return false;
            var local = new Vector3();
            local = Set(local, axis, Get(step, axis) > 0f ? -1f : 1f);
            var scale = transform.lossyScale;
            var point = transform.TransformPoint(start + step * enter);
            hit = new RaycastHit
            {
                collider = this,
                point = point,
                normal = (transform.rotation * new Vector3(local.x / scale.x, local.y / scale.y, local.z / scale.z)).normalized,
                distance = Vector3.Distance(origin, point)
            };
            return true;
        }

        private static float Get(Vector3 v, int axis) => axis == 0 ? v.x : axis == 1 ? v.y : v.z;

        private static Vector3 Set(Vector3 v, int axis, float value)
        {
            if (axis == 0) v.x = value;
            else if (axis == 1) v.y = value;
            else v.z = value;
            return v;
        }
    }

    public sealed class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }

        internal override bool Intersect(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            if (!sharedMesh) return false;
            // The triangles are tested in world space, from either side.
            var world = sharedMesh.vertices.Select(transform.TransformPoint).ToArray();
            float best = maxDistance;
            for (var submesh = 0; submesh < sharedMesh.subMeshCount; submesh++)
            {
                var triangles = sharedMesh.GetTriangles(submesh);
                for (var index = 0; index + 2 < triangles.Length; index += 3)
                {
                    Vector3 a = world[triangles[index]], b = world[triangles[index + 1]], c = world[triangles[index + 2]];
                    Vector3 edge1 = b - a, edge2 = c - a, p = Vector3.Cross(direction, edge2);
                    float determinant = Vector3.Dot(edge1, p);
                    if (Mathf.Abs(determinant) < 1E-9f) continue;
                    Vector3 s = origin - a, q = Vector3.Cross(s, edge1);
                    float u = Vector3.Dot(s, p) / determinant, v = Vector3.Dot(direction, q) / determinant;
                    float distance = Vector3.Dot(edge2, q) / determinant;
                    if (u < 0f || v < 0f || u + v > 1f || distance < 0f || distance > best) continue;
                    best = distance;
                    var normal = Vector3.Cross(edge1, edge2).normalized;
                    hit = new RaycastHit
                    {
                        collider = this,
                        point = origin + direction * distance,
                        normal = Vector3.Dot(normal, direction) > 0f ? -normal : normal,
                        distance = distance
                    };
                }
            }
            return hit.collider != null;
        }
    }

    public sealed class Rigidbody : Component
    {
        public float mass { get; set; } = 1f;
        public Vector3 velocity { get; set; }
    }

    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            var found = false;
            var unit = direction.normalized;
            foreach (var collider in Collider.all.ToArray())
            {
                if (!collider || !collider.gameObject.activeInHierarchy || (layerMask & 1 << collider.gameObject.layer) == 0) continue;
                if (!collider.Intersect(origin, unit, maxDistance, out var hit)) continue;
                maxDistance = hit.distance;
                hitInfo = hit;
                found = true;
            }
            return found;
        }
    }
}
