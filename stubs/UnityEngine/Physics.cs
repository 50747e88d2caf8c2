// Stand-in for the Unity engine: layers, colliders, rigidbodies and physics queries (colliders as axis-aligned boxes).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct LayerMask
    {
        // The game's layers: one fixed table (use the names, never the numbers).
        private static readonly string[] s_names =
        {
            "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null,
            "effect", "character", "piece", "terrain", "static_solid", "ghost", "hitbox", "skybox",
            "Default_small", "piece_nonsolid", "character_net", "character_ghost", "item", "vehicle", "character_noenv", "viewblock",
            "pathblocker", "blocker", "smoke", "WaterVolume", "weapon", null, null, null,
        };

        private int m_Mask;
        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        public static int NameToLayer(string layerName) => layerName == null ? -1 : Array.IndexOf(s_names, layerName);
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int l = NameToLayer(n);
                if (l >= 0) mask |= 1 << l;
            }
            return mask;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        internal Collider m_Collider;
        public Collider collider => m_Collider;
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;

        public Collider() { Physics.s_colliders.Add(this); }

        // World axis-aligned bounds of the collider's box (the box's corners through its transform).
        public Bounds bounds
        {
            get
            {
                LocalBox(out Vector3 c, out Vector3 half);
                Transform t = transform;
                var b = new Bounds(t.TransformPoint(c), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(t.TransformPoint(c + new Vector3((i & 1) == 0 ? -half.x : half.x, (i & 2) == 0 ? -half.y : half.y, (i & 4) == 0 ? -half.z : half.z)));
                return b;
            }
        }
        /// <summary>
        /// Closest point on the world axis-aligned bounds. For a rotated box or a capsule, this
        /// point can lie outside the shape, whereas Unity gives the closest point on the collider
        /// itself.
        /// </summary>
        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);

        internal virtual void LocalBox(out Vector3 center, out Vector3 half) { center = Vector3.zero; half = Vector3.one * 0.5f; }
        internal bool Queryable(int layerMask) =>
            !m_destroyed && enabled && gameObject.activeInHierarchy && (layerMask & (1 << gameObject.layer)) != 0;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        internal override void LocalBox(out Vector3 c, out Vector3 half) { c = center; half = size * 0.5f; }
    }

    // Upright (Y axis), as the game's characters use it.
    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;
        /// <summary>
        /// The capsule is treated as a box of radius by half its height (at least the radius). Its
        /// rounded ends and sides therefore behave as square corners in every query, unlike a Unity
        /// capsule.
        /// </summary>
        internal override void LocalBox(out Vector3 c, out Vector3 half) { c = center; half = new Vector3(radius, Math.Max(height * 0.5f, radius), radius); }
    }

    // Holds its values; the stand-in runs no rigid-body simulation (characters move themselves).
    public class Rigidbody : Component
    {
        public Vector3 linearVelocity;
        public Vector3 angularVelocity;
        public bool useGravity = true;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        internal static readonly List<Collider> s_colliders = new List<Collider>();
        internal static readonly HashSet<(int, int)> s_ignored = new HashSet<(int, int)>();

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            var key = Key(collider1, collider2);
            if (ignore) s_ignored.Add(key); else s_ignored.Remove(key);
        }
        // Stand-in only: whether IgnoreCollision holds for the pair (queries ignore it, as in Unity).
        public static bool IsIgnored(Collider collider1, Collider collider2) => s_ignored.Contains(Key(collider1, collider2));
        private static (int, int) Key(Collider a, Collider b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? (x, y) : (y, x);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask = DefaultRaycastLayers) =>
            CastAll(origin, direction, 0f, maxDistance, layerMask).Count > 0;
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask = DefaultRaycastLayers) =>
            First(CastAll(origin, direction, 0f, maxDistance, layerMask), out hitInfo);
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask = DefaultRaycastLayers) =>
            First(CastAll(origin, direction, radius, maxDistance, layerMask), out hitInfo);

        // Fills results nearest first (Unity leaves the order open).
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask = DefaultRaycastLayers)
        {
            List<RaycastHit> hits = CastAll(origin, direction, 0f, maxDistance, layerMask);
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = -1)
        {
            int n = 0;
            foreach (Collider c in s_colliders.ToArray())
                if (n < results.Length && c.Queryable(layerMask) && c.bounds.SqrDistance(position) <= radius * radius) results[n++] = c;
            return n;
        }

        private static bool First(List<RaycastHit> hits, out RaycastHit hitInfo)
        {
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        // Every collider the ray (or the sphere swept along it, taken as the box grown by the radius) enters within
        // maxDistance, nearest first. A collider that already holds the start is not hit, as in Unity.
        private static List<RaycastHit> CastAll(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask)
        {
            var hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            if (dir.sqrMagnitude == 0f) return hits;
            foreach (Collider c in s_colliders.ToArray())
            {
                if (!c.Queryable(layerMask)) continue;
                Bounds b = c.bounds, grown = b;
                // Growing the box by the radius on each axis leaves its edges and corners square.
                // A sphere cast passing close to them counts a hit where a Unity sphere cast would
                // pass by.
                grown.extents += Vector3.one * radius;
                if (!RayBox(origin, dir, grown.min, grown.max, out float t, out Vector3 normal) || t > maxDistance) continue;
                Vector3 at = origin + dir * t;
                hits.Add(new RaycastHit { point = radius > 0f ? b.ClosestPoint(at) : at, normal = normal, distance = t, m_Collider = c });
            }
            hits.Sort((x, y) => x.distance.CompareTo(y.distance));
            return hits;
        }

        // Slab test: the entry distance and the normal of the face entered.
        private static bool RayBox(Vector3 o, Vector3 d, Vector3 min, Vector3 max, out float tEnter, out Vector3 normal)
        {
            tEnter = float.NegativeInfinity;
            float tExit = float.PositiveInfinity;
            normal = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-9f)
                {
                    if (o[i] < min[i] || o[i] > max[i]) return false;
                    continue;
                }
                float t1 = (min[i] - o[i]) / d[i], t2 = (max[i] - o[i]) / d[i];
                float sign = -1f;
                if (t1 > t2) { (t1, t2) = (t2, t1); sign = 1f; }
                if (t1 > tEnter)
                {
                    tEnter = t1;
                    normal = Vector3.zero;
                    normal[i] = sign;
                }
                tExit = Math.Min(tExit, t2);
            }
            return tEnter >= 0f && tEnter <= tExit;
        }
    }
}
