/*
 * Keeps static sets of loaded doors, structural pieces, smelters, containers, fireplaces, plants,
 * pickables, beds and chairs so other code can read them without searching the scene. Harmony
 * postfixes on Piece, Door and Pickable Awake add components whose network view is valid at that
 * moment, and the Piece OnDestroy postfix removes what the piece carried. The sets hold Unity
 * objects that can be destroyed while still listed, so QuerySetInRadius skips such entries and
 * purges them after scanning.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace VikingAI.Core
{
    /// <summary>
    /// Caches loaded structural interfaces and dynamic furniture/resource pieces to enable zero-allocation spatial queries.
    /// </summary>
    [HarmonyPatch]
    public static class PieceRegistry
    {
        /// <summary>
        /// HashSets make double registration harmless: a door on a piece is added by both the Piece
        /// and the Door Awake postfix, and the second Add is a no-op.
        /// </summary>
        private static readonly HashSet<Door> _doors = new HashSet<Door>();
        private static readonly HashSet<WearNTear> _wearNTears = new HashSet<WearNTear>();
        private static readonly HashSet<Smelter> _smelters = new HashSet<Smelter>();
        private static readonly HashSet<Container> _containers = new HashSet<Container>();
        private static readonly HashSet<Fireplace> _fireplaces = new HashSet<Fireplace>();
        private static readonly HashSet<Plant> _plants = new HashSet<Plant>();
        /// <summary>
        /// Pickables only gets entries from the Pickable Awake postfix, and nothing in this class
        /// removes them, so readers must skip destroyed entries that compare equal to null.
        /// </summary>
        private static readonly HashSet<Pickable> _pickables = new HashSet<Pickable>();
        private static readonly HashSet<Bed> _beds = new HashSet<Bed>();
        private static readonly HashSet<Chair> _chairs = new HashSet<Chair>();

        /// <summary>
        /// FieldRefAccess builds typed delegates once for the private m_nview fields, so each Awake
        /// postfix reads the field without a reflection lookup per call.
        /// </summary>
        private static readonly AccessTools.FieldRef<Piece, ZNetView> _pieceNView = AccessTools.FieldRefAccess<Piece, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Door, ZNetView> _doorNView = AccessTools.FieldRefAccess<Door, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Pickable, ZNetView> _pickableNView = AccessTools.FieldRefAccess<Pickable, ZNetView>("m_nview");

        /// <summary>
        /// These expose the live sets, not copies; an entry may already be destroyed, so callers
        /// should null-check each item.
        /// </summary>
        public static IReadOnlyCollection<Door> Doors => _doors;
        public static IReadOnlyCollection<WearNTear> WearNTears => _wearNTears;
        public static IReadOnlyCollection<Smelter> Smelters => _smelters;
        public static IReadOnlyCollection<Container> Containers => _containers;
        public static IReadOnlyCollection<Fireplace> Fireplaces => _fireplaces;
        public static IReadOnlyCollection<Plant> Plants => _plants;
        public static IReadOnlyCollection<Pickable> Pickables => _pickables;
        public static IReadOnlyCollection<Bed> Beds => _beds;
        public static IReadOnlyCollection<Chair> Chairs => _chairs;

        public static void QueryDoorsInRadius(Vector3 center, float radius, List<Door> results)
        {
            QuerySetInRadius(_doors, center, radius, results);
        }

        public static void QueryWearNTearInRadius(Vector3 center, float radius, List<WearNTear> results)
        {
            QuerySetInRadius(_wearNTears, center, radius, results);
        }

        /// <summary>
        /// Appends matches to results without clearing it first. The distance test uses full 3D
        /// squared distance, so height counts: with radius 3, r2 is 9 and an item offset (2, 0, 2)
        /// has sqrMagnitude 8 and is included, while (2, 2, 2) at 12 is not.
        /// </summary>
        public static void QuerySetInRadius<T>(HashSet<T> set, Vector3 center, float radius, List<T> results) where T : Component
        {
            float r2 = radius * radius;
            bool foundNulls = false;

            foreach (T item in set)
            {
                // Unity's overloaded == reports destroyed components as null, so stale entries are
                // caught here.
                if (item == null)
                {
                    foundNulls = true;
                    continue;
                }
                if ((item.transform.position - center).sqrMagnitude <= r2)
                {
                    results.Add(item);
                }
            }
            // Purging happens after the foreach because removing from a HashSet while enumerating
            // it would invalidate the enumerator.
            if (foundNulls)
            {
                set.RemoveWhere(x => x == null);
            }
        }

        /// <summary>
        /// One piece can land in several sets at once. Only Chair is looked up in children as well,
        /// because it may sit on a child object; the other components must be on the piece's root
        /// object.
        /// </summary>
        private static void RegisterPieceComponents(Piece piece)
        {
            if (piece == null) return;
            GameObject go = piece.gameObject;

            if (go.TryGetComponent<Door>(out Door door)) _doors.Add(door);
            if (go.TryGetComponent<WearNTear>(out WearNTear wnt)) _wearNTears.Add(wnt);
            if (go.TryGetComponent<Smelter>(out Smelter smelter)) _smelters.Add(smelter);
            if (go.TryGetComponent<Container>(out Container container)) _containers.Add(container);
            if (go.TryGetComponent<Fireplace>(out Fireplace fire)) _fireplaces.Add(fire);
            if (go.TryGetComponent<Plant>(out Plant plant)) _plants.Add(plant);
            if (go.TryGetComponent<Bed>(out Bed bed)) _beds.Add(bed);
            Chair chair = go.GetComponentInChildren<Chair>();
            if (chair != null) _chairs.Add(chair);
        }

        /// <summary>
        /// Mirrors the register lookups so the same components found at Awake are removed; Remove
        /// on a component that was never added is a no-op.
        /// </summary>
        private static void UnregisterPieceComponents(Piece piece)
        {
            if (piece == null) return;
            GameObject go = piece.gameObject;

            if (go.TryGetComponent<Door>(out Door door)) _doors.Remove(door);
            if (go.TryGetComponent<WearNTear>(out WearNTear wnt)) _wearNTears.Remove(wnt);
            if (go.TryGetComponent<Smelter>(out Smelter smelter)) _smelters.Remove(smelter);
            if (go.TryGetComponent<Container>(out Container container)) _containers.Remove(container);
            if (go.TryGetComponent<Fireplace>(out Fireplace fire)) _fireplaces.Remove(fire);
            if (go.TryGetComponent<Plant>(out Plant plant)) _plants.Remove(plant);
            if (go.TryGetComponent<Bed>(out Bed bed)) _beds.Remove(bed);
            Chair chair = go.GetComponentInChildren<Chair>();
            if (chair != null) _chairs.Remove(chair);
        }

        /// <summary>
        /// Pieces whose network view is missing or not valid at Awake are never registered.
        /// </summary>
        [HarmonyPatch(typeof(Piece), "Awake")]
        [HarmonyPostfix]
        private static void Piece_Awake_Postfix(Piece __instance)
        {
            ZNetView nview = _pieceNView(__instance);
            if (nview != null && nview.IsValid())
            {
                RegisterPieceComponents(__instance);
            }
        }

        [HarmonyPatch(typeof(Piece), "OnDestroy")]
        [HarmonyPostfix]
        private static void Piece_OnDestroy_Postfix(Piece __instance)
        {
            // Runs without the network-view check, so unregistered pieces simply remove nothing.
            UnregisterPieceComponents(__instance);
        }

        [HarmonyPatch(typeof(Door), "Awake")]
        [HarmonyPostfix]
        private static void Door_Awake_Postfix(Door __instance)
        {
            // Registers doors independently of the Piece postfix; the set absorbs the duplicate
            // when both fire.
            if (__instance == null) return;
            ZNetView nview = _doorNView(__instance);
            if (nview != null && nview.IsValid()) _doors.Add(__instance);
        }

        [HarmonyPatch(typeof(Pickable), "Awake")]
        [HarmonyPostfix]
        private static void Pickable_Awake_Postfix(Pickable __instance)
        {
            if (__instance == null) return;
            ZNetView nview = _pickableNView(__instance);
            if (nview != null && nview.IsValid()) _pickables.Add(__instance);
        }
    }
}
