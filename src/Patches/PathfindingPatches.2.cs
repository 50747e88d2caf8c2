/*
 * Adjusts the game's navmesh pathfinding. It sets the link cost applied where tiles meet, runs
 * extra tile builds each update, and falls back to the mod's nav graph when a native path is
 * missing or incomplete. FindPath and HavePath are bracketed by a prefix and a finalizer, so
 * NavGraphManager knows which character is pathing during those calls. Giving a piece a creator or
 * destroying a structure invalidates cached graph data at that position.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using VikingAI.Configuration;
using VikingAI.Navigation;

namespace VikingAI.Patches
{
    /// <summary>
    /// Harmony interceptors for <see cref="Pathfinding"/> queue lifecycle and path solving.
    /// Handles tile seam costs, extra tile builds per tick, and fallback path solving.
    /// </summary>
    [HarmonyPatch]
    public static class PathfindingPatches
    {
        private static readonly AccessTools.FieldRef<BaseAI, Character> _aiCharacter = AccessTools.FieldRefAccess<BaseAI, Character>("m_character");
        private static readonly AccessTools.FieldRef<Pathfinding, NavMeshPath> _pfPath = AccessTools.FieldRefAccess<Pathfinding, NavMeshPath>("m_path");
        private static readonly AccessTools.FieldRef<Pathfinding, AsyncOperation> _pfBuildOp = AccessTools.FieldRefAccess<Pathfinding, AsyncOperation>("m_buildOperation");
        /// <summary>
        /// Resolved by name and may be null, in which case the extra tile builds are skipped
        /// entirely.
        /// </summary>
        private static readonly MethodInfo _buildTilesMethod = AccessTools.Method(typeof(Pathfinding), "Buildtiles");

        /// <summary>Apply the configured zone-seam cost on startup.</summary>
        [HarmonyPatch(typeof(Pathfinding), nameof(Pathfinding.Awake))]
        [HarmonyPostfix]
        private static void Pathfinding_Awake_Postfix(Pathfinding __instance)
        {
            if (!ModConfig.ModEnabled.Value) return;
            if (ModConfig.EnableTileSeamCostFix.Value)
            {
                // Applied once here; the ConnectAlongEdge prefix writes the cost again before
                // every edge connection.
                __instance.m_linkCost = ModConfig.TileSeamCostModifier.Value;
            }
        }

        [HarmonyPatch(typeof(Pathfinding), "ConnectAlongEdge")]
        [HarmonyPrefix]
        private static void Pathfinding_ConnectAlongEdge_Prefix(Pathfinding __instance)
        {
            // While the mod is disabled the cost is left as it is. Otherwise each connection
            // writes the configured value, or 10 when the fix is off, so switching the setting off
            // at runtime also replaces the cost written by Awake.
            if (!ModConfig.ModEnabled.Value) return;
            // Re-assert the seam value every time tile edges are connected.
            __instance.m_linkCost = ModConfig.EnableTileSeamCostFix.Value
                ? ModConfig.TileSeamCostModifier.Value
                : 10f;
        }

        /// <summary>
        /// Runs additional tile builds per tick, up to the configured count, while no build operation is in progress.
        /// </summary>
        [HarmonyPatch(typeof(Pathfinding), nameof(Pathfinding.UpdatePathfinding))]
        [HarmonyPostfix]
        private static void Pathfinding_UpdatePathfinding_Postfix(Pathfinding __instance)
        {
            if (!ModConfig.ModEnabled.Value || _buildTilesMethod == null) return;

            int max = ModConfig.MaxAsyncTileBuildsPerTick.Value;
            // Runs max - 1 additional build calls: a setting of 3 allows up to 2 extra calls, and
            // any value of 1 or less adds none.
            for (int i = 0; i < max - 1; i++)
            {
                AsyncOperation op = _pfBuildOp(__instance);
                // Stops as soon as a started asynchronous build has not finished, so no further
                // call is made while one is pending.
                if (op != null && !op.isDone)
                {
                    break;
                }
                _buildTilesMethod.Invoke(__instance, null);
            }
        }

        // -------------------------------------------------------------------------
        // CurrentPathingCharacter: scoped bracket around FindPath and HavePath.
        // -------------------------------------------------------------------------

        [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.FindPath))]
        [HarmonyPrefix]
        private static void BaseAI_FindPath_Prefix(BaseAI __instance)
        {
            // Sets the shared static to the pathing agent's character; the matching finalizer
            // clears it.
            NavGraphManager.CurrentPathingCharacter = _aiCharacter(__instance);
        }

        [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.FindPath))]
        [HarmonyFinalizer]
        private static void BaseAI_FindPath_Finalizer()
        {
            // A finalizer also runs when FindPath throws, so the static does not keep pointing at
            // this character after the call.
            NavGraphManager.CurrentPathingCharacter = null;
        }

        [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.HavePath))]
        [HarmonyPrefix]
        private static void BaseAI_HavePath_Prefix(BaseAI __instance)
        {
            // Uses the same shared static as FindPath, so whichever finalizer runs first clears
            // the value.
            NavGraphManager.CurrentPathingCharacter = _aiCharacter(__instance);
        }

        [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.HavePath))]
        [HarmonyFinalizer]
        private static void BaseAI_HavePath_Finalizer()
        {
            NavGraphManager.CurrentPathingCharacter = null;
        }

        /// <summary>
        /// Substitute VikingAI's nav graph path when the native path is missing or incomplete.
        /// </summary>
        [HarmonyPatch(typeof(Pathfinding), nameof(Pathfinding.GetPath))]
        [HarmonyPostfix]
        private static void Pathfinding_GetPath_Postfix(
            Pathfinding __instance,
            Vector3 from,
            Vector3 to,
            System.Collections.Generic.List<Vector3> path,
            Pathfinding.AgentType agentType,
            ref bool __result)
        {
            if (!ModConfig.ModEnabled.Value || !ModConfig.EnableUnifiedNavGraph.Value) return;

            NavMeshPath nativeNavPath = _pfPath(__instance);
            // The native result counts as good only if GetPath returned true and the NavMeshPath
            // is absent or complete. A partial path reported as true still goes to the fallback.
            bool nativeOk = __result && (nativeNavPath == null || nativeNavPath.status == NavMeshPathStatus.PathComplete);
            if (nativeOk) return;

            // If the nav graph also fails, __result keeps the value the original returned.
            if (NavGraphManager.TrySolvePath(from, to, agentType, path))
            {
                __result = true;
            }
        }

        /// <summary>Invalidate cached links on structural mutations to prevent phantom paths.</summary>
        [HarmonyPatch(typeof(Piece), nameof(Piece.SetCreator))]
        [HarmonyPostfix]
        private static void Piece_SetCreator_Postfix(Piece __instance)
        {
            // Invalidates cached graph data around the piece when it is given a creator, so later
            // paths stop using links recorded before the change.
            if (__instance != null) NavGraphManager.InvalidatePosition(__instance.transform.position);
        }

        [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.OnDestroy))]
        [HarmonyPostfix]
        private static void WearNTear_OnDestroy_Postfix(WearNTear __instance)
        {
            // The same invalidation runs when a structure's WearNTear is destroyed.
            if (__instance != null) NavGraphManager.InvalidatePosition(__instance.transform.position);
        }
    }
}
