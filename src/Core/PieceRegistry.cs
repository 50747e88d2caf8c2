/*
 * Keeps sets of built objects such as doors, containers, fireplaces, plants, pickables, beds and
 * chairs, so AI code can find them without searching the scene. Harmony postfixes add entries: on
 * Piece.Awake and Piece.OnPlaced, and on the Awake of several component types. Piece.OnDestroy
 * removes entries. Objects on the layer named ghost are skipped. Destroyed objects compare equal
 * to null under Unity's rules, and the getters and QuerySetInRadius prune them lazily.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using VikingAI.Navigation;

namespace VikingAI.Core
{
    [HarmonyPatch]
    public static class PieceRegistry
    {
        private static readonly HashSet<Door> _doors = new HashSet<Door>();
        private static readonly HashSet<WearNTear> _wearNTears = new HashSet<WearNTear>();
        private static readonly HashSet<Smelter> _smelters = new HashSet<Smelter>();
        private static readonly HashSet<Container> _containers = new HashSet<Container>();
        private static readonly HashSet<Fireplace> _fireplaces = new HashSet<Fireplace>();
        private static readonly HashSet<Plant> _plants = new HashSet<Plant>();
        private static readonly HashSet<Pickable> _pickables = new HashSet<Pickable>();
        private static readonly HashSet<Bed> _beds = new HashSet<Bed>();
        private static readonly HashSet<Chair> _chairs = new HashSet<Chair>();

        /// <summary>
        /// Gives access to Piece's static list of all pieces, found by field name. It is null when
        /// that field does not exist, and then EnsurePiecesRegistered does nothing.
        /// </summary>
        private static readonly AccessTools.FieldRef<List<Piece>> _allPieces = AccessTools.Field(typeof(Piece), "s_allPieces") != null ? AccessTools.StaticFieldRefAccess<List<Piece>>(AccessTools.Field(typeof(Piece), "s_allPieces")) : null;
        /// <summary>
        /// Layer index, resolved on first use; -1 means it has not been resolved.
        /// </summary>
        private static int _ghostLayer = -1;

        public static IReadOnlyCollection<Door> Doors => _doors;
        public static IReadOnlyCollection<WearNTear> WearNTears => _wearNTears;
        public static IReadOnlyCollection<Smelter> Smelters => _smelters;
        public static IReadOnlyCollection<Plant> Plants => _plants;
        public static IReadOnlyCollection<Pickable> Pickables => _pickables;
        /// <summary>
        /// Prunes destroyed containers first, then rescans all pieces while the set is empty. If
        /// the world has no containers, every access repeats that scan. Fireplaces, Beds and Chairs
        /// work the same way, while the other getters neither prune nor rescan.
        /// </summary>
        public static IReadOnlyCollection<Container> Containers
        {
            get
            {
                _containers.RemoveWhere(x => x == null);
                if (_containers.Count == 0) EnsurePiecesRegistered();
                return _containers;
            }
        }
        public static IReadOnlyCollection<Fireplace> Fireplaces
        {
            get
            {
                _fireplaces.RemoveWhere(x => x == null);
                if (_fireplaces.Count == 0) EnsurePiecesRegistered();
                return _fireplaces;
            }
        }
        public static IReadOnlyCollection<Bed> Beds
        {
            get
            {
                _beds.RemoveWhere(x => x == null);
                if (_beds.Count == 0) EnsurePiecesRegistered();
                return _beds;
            }
        }
        public static IReadOnlyCollection<Chair> Chairs
        {
            get
            {
                _chairs.RemoveWhere(x => x == null);
                if (_chairs.Count == 0) EnsurePiecesRegistered();
                return _chairs;
            }
        }

        private static readonly AccessTools.FieldRef<Door, ZNetView> _doorNView = AccessTools.FieldRefAccess<Door, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Pickable, ZNetView> _pickableNView = AccessTools.FieldRefAccess<Pickable, ZNetView>("m_nview");

        public static void QueryDoorsInRadius(Vector3 center, float radius, List<Door> results) => QuerySetInRadius(_doors, center, radius, results);
        public static void QueryWearNTearInRadius(Vector3 center, float radius, List<WearNTear> results) => QuerySetInRadius(_wearNTears, center, radius, results);
        public static void QueryFireplacesInRadius(Vector3 center, float radius, List<Fireplace> results) => QuerySetInRadius(_fireplaces, center, radius, results);
        public static void QueryContainersInRadius(Vector3 center, float radius, List<Container> results) => QuerySetInRadius(_containers, center, radius, results);
        public static void QuerySmeltersInRadius(Vector3 center, float radius, List<Smelter> results) => QuerySetInRadius(_smelters, center, radius, results);
        public static void QueryBedsInRadius(Vector3 center, float radius, List<Bed> results) => QuerySetInRadius(_beds, center, radius, results);
        public static void QueryChairsInRadius(Vector3 center, float radius, List<Chair> results) => QuerySetInRadius(_chairs, center, radius, results);
        public static void QueryPlantsInRadius(Vector3 center, float radius, List<Plant> results) => QuerySetInRadius(_plants, center, radius, results);
        public static void QueryPickablesInRadius(Vector3 center, float radius, List<Pickable> results) => QuerySetInRadius(_pickables, center, radius, results);

        /// <summary>
        /// Appends every live item whose 3D distance from center is at most radius, and does not
        /// clear results first. Destroyed items are only flagged during the loop and removed
        /// afterwards, because changing a HashSet while enumerating it throws.
        /// </summary>
        public static void QuerySetInRadius<T>(HashSet<T> set, Vector3 center, float radius, List<T> results) where T : Component
        {
            float rSq = radius * radius;
            bool needsCleanup = false;
            foreach (T item in set)
            {
                if (item == null) { needsCleanup = true; continue; }
                if ((item.transform.position - center).sqrMagnitude <= rSq) results.Add(item);
            }
            if (needsCleanup) set.RemoveWhere(x => x == null);
        }

        /// <summary>
        /// If no layer has that name, NameToLayer returns -1 and the cache stays unresolved. A
        /// GameObject's layer is never -1, so no object then counts as a ghost.
        /// </summary>
        private static bool IsGhost(GameObject go)
        {
            if (_ghostLayer < 0) _ghostLayer = LayerMask.NameToLayer("ghost");
            return go.layer == _ghostLayer;
        }

        /// <summary>
        /// Registers every non-ghost piece in the game's list. Running it again adds no duplicates,
        /// because every target is a set.
        /// </summary>
        public static void EnsurePiecesRegistered()
        {
            if (_allPieces == null) return;
            List<Piece> pieces = _allPieces();
            if (pieces == null) return;
            for (int i = 0; i < pieces.Count; i++)
            {
                Piece p = pieces[i];
                if (p != null && !IsGhost(p.gameObject)) RegisterPieceComponents(p);
            }
        }

        /// <summary>
        /// One piece can land in several sets, for example a door that also carries a WearNTear.
        /// Chairs are also searched among child objects; the other types are looked for only on the
        /// piece's own object.
        /// </summary>
        private static void RegisterPieceComponents(Piece piece)
        {
            if (piece == null || IsGhost(piece.gameObject)) return;
            GameObject go = piece.gameObject;

            if (go.TryGetComponent<Door>(out var d)) _doors.Add(d);
            if (go.TryGetComponent<WearNTear>(out var w)) _wearNTears.Add(w);
            if (go.TryGetComponent<Smelter>(out var s)) _smelters.Add(s);
            if (go.TryGetComponent<Container>(out var c) && c.GetComponentInParent<Character>() == null && c.GetComponent<Incinerator>() == null) _containers.Add(c);
            if (go.TryGetComponent<Fireplace>(out var f)) _fireplaces.Add(f);
            if (go.TryGetComponent<Plant>(out var pl)) _plants.Add(pl);
            if (go.TryGetComponent<Bed>(out var b)) _beds.Add(b);

            Chair ch = go.GetComponentInChildren<Chair>();
            if (ch != null) _chairs.Add(ch);
        }

        /// <summary>
        /// Mirrors RegisterPieceComponents but skips the ghost test. Pickables are not touched
        /// here; they leave their set only through pruning in QuerySetInRadius.
        /// </summary>
        private static void UnregisterPieceComponents(Piece piece)
        {
            if (piece == null) return;
            GameObject go = piece.gameObject;

            if (go.TryGetComponent<Door>(out var d)) _doors.Remove(d);
            if (go.TryGetComponent<WearNTear>(out var w)) _wearNTears.Remove(w);
            if (go.TryGetComponent<Smelter>(out var s)) _smelters.Remove(s);
            if (go.TryGetComponent<Container>(out var c)) _containers.Remove(c);
            if (go.TryGetComponent<Fireplace>(out var f)) _fireplaces.Remove(f);
            if (go.TryGetComponent<Plant>(out var pl)) _plants.Remove(pl);
            if (go.TryGetComponent<Bed>(out var b)) _beds.Remove(b);

            Chair ch = go.GetComponentInChildren<Chair>();
            if (ch != null) _chairs.Remove(ch);
        }

        /// <summary>
        /// Both Awake and OnPlaced register the piece, and the sets absorb the second add.
        /// </summary>
        [HarmonyPatch(typeof(Piece), "Awake")]
        [HarmonyPostfix]
        private static void Piece_Awake_Postfix(Piece __instance)
        {
            if (__instance == null || IsGhost(__instance.gameObject)) return;
            RegisterPieceComponents(__instance);
        }

        [HarmonyPatch(typeof(Piece), "OnPlaced")]
        [HarmonyPostfix]
        private static void Piece_OnPlaced_Postfix(Piece __instance)
        {
            if (__instance == null || IsGhost(__instance.gameObject)) return;
            RegisterPieceComponents(__instance);
        }

        [HarmonyPatch(typeof(Piece), "OnDestroy")]
        [HarmonyPostfix]
        private static void Piece_OnDestroy_Postfix(Piece __instance)
        {
            UnregisterPieceComponents(__instance);
        }

        /// <summary>
        /// These per-type Awake postfixes add the component itself. A HashSet ignores one that was
        /// already added through its Piece.
        /// </summary>
        [HarmonyPatch(typeof(Bed), "Awake")]
        [HarmonyPostfix]
        private static void Bed_Awake_Postfix(Bed __instance)
        {
            if (__instance == null || IsGhost(__instance.gameObject)) return;
            _beds.Add(__instance);
        }

        [HarmonyPatch(typeof(Container), "Awake")]
        [HarmonyPostfix]
        private static void Container_Awake_Postfix(Container __instance)
        {
            if (__instance == null || IsGhost(__instance.gameObject)) return;
            // Keeps only containers that sit under a Piece. It leaves out containers inside a
            // Character and containers with an Incinerator on the same object.
            if (__instance.GetComponentInParent<Piece>() == null || __instance.GetComponentInParent<Character>() != null || __instance.GetComponent<Incinerator>() != null) return;
            _containers.Add(__instance);
        }

        [HarmonyPatch(typeof(Fireplace), "Awake")]
        [HarmonyPostfix]
        private static void Fireplace_Awake_Postfix(Fireplace __instance)
        {
            if (__instance == null || IsGhost(__instance.gameObject)) return;
            _fireplaces.Add(__instance);
        }

        [HarmonyPatch(typeof(Door), "Awake")]
        [HarmonyPostfix]
        private static void Door_Awake_Postfix(Door __instance)
        {
            if (__instance == null || IsGhost(__instance.gameObject)) return;
            _doors.Add(__instance);
        }

        /// <summary>
        /// Pickables are registered only here, not through the piece path.
        /// </summary>
        [HarmonyPatch(typeof(Pickable), "Awake")]
        [HarmonyPostfix]
        private static void Pickable_Awake_Postfix(Pickable __instance)
        {
            if (__instance == null || IsGhost(__instance.gameObject)) return;
            _pickables.Add(__instance);
        }
    }
}
