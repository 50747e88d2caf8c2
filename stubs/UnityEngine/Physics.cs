// Stand-in for the Unity engine: colliders, rigidbodies, layers and physics queries (colliders as axis-aligned boxes).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct LayerMask
    {
        // The game's layers (fixed table; use the names, never the numbers).
        private static readonly string[] s_names = new string[32];
        static LayerMask()
        {
            string[] table =
            {
                "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null,
                "effect", "character", "piece", "terrain", "static_solid", "ghost", "hitbox", "skybox",
                "Default_small", "piece_nonsolid", "character_net", "character_ghost", "item", "vehicle", "character_noenv", "viewblock",
                "pathblocker", "blocker", "smoke", "WaterVolume", "weapon", null, null, null,
            };
            Array.Copy(table, s_names, 32);
        }

        private int m_Mask;
        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? s_names[layer] ?? "" : "";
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

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        internal Collider m_Collider;
        public Collider collider => m_Collider;
        public Transform transform => m_Collider != null ? m_Collider.transform : null;
        public Rigidbody rigidbody => m_Collider != null ? m_Collider.attachedRigidbody : null;
    }

    public class Collider : Component
    {
        private bool m_enabled = true;
        public bool isTrigger;

        public Collider() { Physics.s_colliders.Add(this); }

        public bool enabled { get => m_enabled; set => m_enabled = value; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public Bounds bounds
        {
            get
            {
                LocalBox(out Vector3 c, out Vector3 half);
                var b = new Bounds(transform.TransformPoint(c), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(c + new Vector3((i & 1) == 0 ? -half.x : half.x, (i & 2) == 0 ? -half.y : half.y, (i & 4) == 0 ? -half.z : half.z)));
                return b;
            }
        }
        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);

        // The collider's box in its transform's local space (centre and half size).
        internal virtual void LocalBox(out Vector3 center, out Vector3 half) { center = Vector3.zero; half = Vector3.one * 0.5f; }
        internal bool Queryable(int layerMask, QueryTriggerInteraction q) =>
            !m_destroyed && m_enabled && gameObject.activeInHierarchy && (layerMask & (1 << gameObject.layer)) != 0 &&
            !(isTrigger && q == QueryTriggerInteraction.Ignore);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        internal override void LocalBox(out Vector3 c, out Vector3 half) { c = center; half = size * 0.5f; }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        internal override void LocalBox(out Vector3 c, out Vector3 half) { c = center; half = Vector3.one * radius; }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;
        public int direction = 1;
        internal override void LocalBox(out Vector3 c, out Vector3 half)
        {
            c = center;
            half = Vector3.one * radius;
            half[direction] = Math.Max(height * 0.5f, radius);
        }
    }

    public class MeshCollider : Collider
    {
        public bool convex;
    }

    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    public enum RigidbodyConstraints { None = 0, FreezeRotation = 112, FreezeAll = 126 }

    // Holds its values; the stand-in runs no rigid-body simulation (characters move themselves).
    public class Rigidbody : Component
    {
        public Vector3 velocity;
        public Vector3 angularVelocity;
        public bool useGravity = true;
        public bool isKinematic;
        public float mass = 1f;
        public RigidbodyConstraints constraints;
        public Vector3 linearVelocity { get => velocity; set => velocity = value; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public void MovePosition(Vector3 position) => transform.position = position;
        public void MoveRotation(Quaternion rot) => transform.rotation = rot;
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            float dt = Time.fixedDeltaTime;
            velocity += mode switch
            {
                ForceMode.Force => force * (dt / mass),
                ForceMode.Acceleration => force * dt,
                ForceMode.Impulse => force / mass,
                _ => force,
            };
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        public const int AllLayers = -1;
        internal static readonly List<Collider> s_colliders = new List<Collider>();
        internal static readonly HashSet<(int, int)> s_ignored = new HashSet<(int, int)>();
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            var key = Key(collider1, collider2);
            if (ignore) s_ignored.Add(key); else s_ignored.Remove(key);
        }
        // Stand-in only: whether IgnoreCollision holds for the pair.
        public static bool IsIgnored(Collider collider1, Collider collider2) => s_ignored.Contains(Key(collider1, collider2));
        private static (int, int) Key(Collider a, Collider b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? (x, y) : (y, x);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction) => Raycast(origin, direction, out _, float.PositiveInfinity);
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, out hitInfo);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) =>
            Cast(ray.origin, ray.direction, 0f, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal, out hitInfo);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers) => Linecast(start, end, out _, layerMask);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers) =>
            Cast(start, end - start, 0f, (end - start).magnitude, layerMask, QueryTriggerInteraction.UseGlobal, out hitInfo);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction, out hitInfo);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) =>
            CastAll(origin, direction, 0f, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal).ToArray();
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = CastAll(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction);
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlap(position, radius, layerMask, queryTriggerInteraction).ToArray();
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<Collider> found = Overlap(position, radius, layerMask, queryTriggerInteraction);
            int n = Math.Min(found.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = found[i];
            return n;
        }
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlap(position, radius, layerMask, queryTriggerInteraction).Count > 0;

        private static List<Collider> Overlap(Vector3 position, float radius, int layerMask, QueryTriggerInteraction q)
        {
            var result = new List<Collider>();
            foreach (Collider c in s_colliders.ToArray())
                if (c.Queryable(layerMask, q) && c.bounds.SqrDistance(position) <= radius * radius) result.Add(c);
            return result;
        }

        private static bool Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask, QueryTriggerInteraction q, out RaycastHit hitInfo)
        {
            List<RaycastHit> hits = CastAll(origin, direction, radius, maxDistance, layerMask, q);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        // Every collider the ray (or the sphere swept along it, as the box grown by the radius) enters within
        // maxDistance, nearest first. Colliders that already contain the start are not hit, like Unity.
        private static List<RaycastHit> CastAll(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            if (dir.sqrMagnitude == 0f) return hits;
            foreach (Collider c in s_colliders.ToArray())
            {
                if (!c.Queryable(layerMask, q)) continue;
                Bounds b = c.bounds;
                Bounds grown = b;
                grown.extents += Vector3.one * radius;
                if (!RayBox(origin, dir, grown.min, grown.max, out float t, out Vector3 normal) || t > maxDistance) continue;
                Vector3 at = origin + dir * t;
                hits.Add(new RaycastHit { point = radius > 0f ? b.ClosestPoint(at) : at, normal = normal, distance = t, m_Collider = c });
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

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

    public struct Ray
    {
        public Vector3 origin;
        private Vector3 m_direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; m_direction = direction.normalized; }
        public Vector3 direction { get => m_direction; set => m_direction = value.normalized; }
        public Vector3 GetPoint(float distance) => origin + m_direction * distance;
    }
}
