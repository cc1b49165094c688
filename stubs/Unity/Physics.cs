// Stand-in for Unity's physics: there is no simulation. Colliders are plain shapes that a test or
// the start places (box, sphere, capsule; a mesh collider by its mesh's bounds), and the queries
// answer from the live, enabled ones, obeying layer masks, triggers and ignored pairs.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public partial class Collider
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public PhysicsMaterial sharedMaterial { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public Bounds bounds
        {
            get
            {
                var b = new Bounds(ClosestPoint(transform.position), Vector3.zero);
                foreach (Vector3 p in Hull()) b.Encapsulate(p);
                return b;
            }
        }
        // The point of the shape nearest to `position`; the position itself when it is inside.
        public virtual Vector3 ClosestPoint(Vector3 position) => position;
        // Points whose box holds the whole shape, for bounds.
        internal virtual IEnumerable<Vector3> Hull() => Enumerable.Empty<Vector3>();
        internal float Gap(Vector3 p) => (p - ClosestPoint(p)).magnitude;
        internal bool Live => this && enabled && gameObject.activeInHierarchy;
    }

    public partial class BoxCollider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 local = transform.InverseTransformPoint(position) - center, half = size * 0.5f;
            local = new Vector3(Mathf.Clamp(local.x, -half.x, half.x), Mathf.Clamp(local.y, -half.y, half.y), Mathf.Clamp(local.z, -half.z, half.z));
            return transform.TransformPoint(local + center);
        }
        internal override IEnumerable<Vector3> Hull() => new Bounds(center, size).Corners().Select(transform.TransformPoint);
    }

    public partial class SphereCollider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        private float WorldRadius { get { Vector3 s = transform.lossyScale; return radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z)); } }
        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 c = transform.TransformPoint(center), d = position - c;
            return d.magnitude <= WorldRadius ? position : c + d.normalized * WorldRadius;
        }
        internal override IEnumerable<Vector3> Hull()
        {
            Vector3 c = transform.TransformPoint(center);
            return new[] { c - Vector3.one * WorldRadius, c + Vector3.one * WorldRadius };
        }
    }

    public partial class CapsuleCollider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        // The axis the capsule runs along: 0 is x, 1 is y, 2 is z.
        public int direction { get; set; } = 1;
        // The two ends of the capsule's core segment and its radius, in the world.
        private (Vector3 A, Vector3 B, float R) Core()
        {
            Vector3 s = transform.lossyScale, axis = Vector3.zero;
            axis[direction] = 1f;
            float along = Mathf.Abs(s[direction]), across = Mathf.Max(Mathf.Abs(s[(direction + 1) % 3]), Mathf.Abs(s[(direction + 2) % 3]));
            float r = radius * across, half = Mathf.Max(height * along * 0.5f - r, 0f);
            Vector3 c = transform.TransformPoint(center), dir = transform.rotation * axis;
            return (c - dir * half, c + dir * half, r);
        }
        public override Vector3 ClosestPoint(Vector3 position)
        {
            var (a, b, r) = Core();
            Vector3 ab = b - a;
            float t = ab.sqrMagnitude > 0f ? Mathf.Clamp01(Vector3.Dot(position - a, ab) / ab.sqrMagnitude) : 0f;
            Vector3 core = a + ab * t, d = position - core;
            return d.magnitude <= r ? position : core + d.normalized * r;
        }
        internal override IEnumerable<Vector3> Hull()
        {
            var (a, b, r) = Core();
            return new[] { a - Vector3.one * r, a + Vector3.one * r, b - Vector3.one * r, b + Vector3.one * r };
        }
    }

    public partial class MeshCollider
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// convex is stored but never read here: convex or not, every mesh collider is treated as
        /// its bounds box.
        /// </summary>
        public bool convex { get; set; }
        // The mesh is taken by its bounds, as a box.
        public override Vector3 ClosestPoint(Vector3 position)
        {
            if (sharedMesh == null) return position;
            Bounds b = sharedMesh.bounds;
            Vector3 local = transform.InverseTransformPoint(position);
            return transform.TransformPoint(Vector3.Max(b.min, Vector3.Min(b.max, local)));
        }
        internal override IEnumerable<Vector3> Hull() =>
            sharedMesh == null ? Enumerable.Empty<Vector3>() : sharedMesh.bounds.Corners().Select(transform.TransformPoint);
    }

    public partial class PhysicsMaterial : Object { }

    public partial class Rigidbody
    {
        /// <summary>
        /// Setting position writes the transform at once here, while in Unity the transform is
        /// updated only after the next physics step.
        /// </summary>
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Vector3 linearVelocity { get; set; }
        public bool isKinematic { get; set; }
    }

    public partial struct RaycastHit
    {
        public Collider collider { get; set; }
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
    }

    public partial struct Ray
    {
        private Vector3 m_direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; m_direction = direction.normalized; }
        public Vector3 origin { get; set; }
        public Vector3 direction { get => m_direction; set => m_direction = value.normalized; }
        public Vector3 GetPoint(float distance) => origin + m_direction * distance;
    }

    public partial class Collision
    {
        // Stand-in helper: the contact the engine would report with `collider`.
        public Collision(Collider collider) => this.collider = collider;
        public Collider collider { get; }
    }

    public partial struct LayerMask
    {
        // The layers by number: Unity's own first, then the game's.
        private static readonly string[] s_names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
            "effect", "character", "piece", "terrain", "item", "ghost", "character_trigger", "static_solid",
            "piece_nonsolid", "character_ghost", "hitbox", "skybox", "Default_small", "WaterVolume", "weapon", "blocker",
            "pathblocker", "viewblock", "character_net", "character_noenv", "vehicle", "", "", "smoke",
        };
        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(s_names, layerName);
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string name in layerNames)
            {
                int layer = NameToLayer(name);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }

    public static partial class Physics
    {
        // Every layer but Ignore Raycast.
        public const int DefaultRaycastLayers = -5;
        public static bool queriesHitTriggers { get; set; } = true;
        private static readonly HashSet<(Collider, Collider)> s_ignored = new HashSet<(Collider, Collider)>();
        private const float Touch = 1E-04f;

        public static void IgnoreCollision(Collider collider1, Collider collider2) => IgnoreCollision(collider1, collider2, true);
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore)
        {
            if (ignore) { s_ignored.Add((collider1, collider2)); s_ignored.Add((collider2, collider1)); }
            else { s_ignored.Remove((collider1, collider2)); s_ignored.Remove((collider2, collider1)); }
        }
        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) => s_ignored.Contains((collider1, collider2));

        // The colliders a query sees.
        private static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction triggers)
        {
            bool hitTriggers = triggers == QueryTriggerInteraction.Collide || triggers == QueryTriggerInteraction.UseGlobal && queriesHitTriggers;
            return GameObject.s_all.ToList().SelectMany(g => g.m_components.OfType<Collider>())
                .Where(c => c.Live && (layerMask & (1 << c.gameObject.layer)) != 0 && (hitTriggers || !c.isTrigger));
        }

        // Sweeps a sphere of `radius` (0 for a ray) along the direction and finds where it first
        // touches the collider. A ray starting inside misses; a sphere starting in contact hits at
        // distance 0 with point zero, as Unity reports such overlaps.
        private static bool Sweep(Collider collider, Vector3 origin, Vector3 direction, float radius, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            direction = direction.normalized;
            if (direction == Vector3.zero) return false;
            float start = collider.Gap(origin);
            if (start <= radius)
            {
                if (radius <= 0f) return false;
                hit = new RaycastHit { collider = collider, distance = 0f, point = Vector3.zero, normal = -direction };
                return true;
            }
            float t = 0f;
            for (int i = 0; i < 1000 && t <= maxDistance; i++)
            {
                Vector3 p = origin + direction * t;
                float gap = collider.Gap(p) - radius;
                if (gap < Touch)
                {
                    Vector3 back = p - direction * 0.001f;
                    hit = new RaycastHit { collider = collider, distance = t, point = collider.ClosestPoint(p), normal = (back - collider.ClosestPoint(back)).normalized };
                    return true;
                }
                t += gap;
            }
            return false;
        }

        private static List<RaycastHit> SweepAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            var hits = new List<RaycastHit>();
            foreach (Collider collider in Candidates(layerMask, triggers))
                if (Sweep(collider, origin, direction, radius, maxDistance, out RaycastHit hit)) hits.Add(hit);
            return hits;
        }

        private static bool Nearest(List<RaycastHit> hits, out RaycastHit hitInfo)
        {
            hitInfo = hits.OrderBy(h => h.distance).FirstOrDefault();
            return hits.Count > 0;
        }

        private static int Fill<T>(IEnumerable<T> found, T[] results)
        {
            int count = 0;
            foreach (T item in found)
            {
                if (count == results.Length) break;
                results[count++] = item;
            }
            return count;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) =>
            Raycast(origin, direction, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Nearest(SweepAll(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) =>
            SweepAll(origin, 0f, direction, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal).ToArray();

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Fill(SweepAll(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction), results);
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance, int layerMask) =>
            RaycastNonAlloc(ray.origin, ray.direction, results, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Raycast(start, end - start, out _, (end - start).magnitude, layerMask, queryTriggerInteraction);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Nearest(SweepAll(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask) =>
            SweepAll(origin, radius, direction, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal).ToArray();

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask) =>
            OverlapSphere(position, radius, layerMask, QueryTriggerInteraction.UseGlobal);
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Candidates(layerMask, queryTriggerInteraction).Where(c => c.Gap(position) <= radius).ToArray();
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Fill(OverlapSphere(position, radius, layerMask, queryTriggerInteraction), results);
        public static bool CheckSphere(Vector3 position, float radius, int layerMask) =>
            CheckSphere(position, radius, layerMask, QueryTriggerInteraction.UseGlobal);
        public static bool CheckSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            OverlapSphere(position, radius, layerMask, queryTriggerInteraction).Length > 0;
    }
}
