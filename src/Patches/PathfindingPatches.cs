/*
 * Tunes the game's navigation and adds a fallback path solver. The tile link cost is set at
 * startup and again before each edge connection, and extra tile builds are started on each update.
 * When GetPath fails or returns a partial result, NavGraphManager tries again. FindPath and
 * HavePath publish the character being pathed for the length of the call, and placing or removing
 * pieces invalidates the graph around them.
 */
using HarmonyLib;
using VikingAI.Configuration;
using VikingAI.Navigation;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace VikingAI.Patches
{
    [HarmonyPatch]
    public static class PathfindingPatches
    {
        private static readonly AccessTools.FieldRef<BaseAI, Character> _aiCharacter = AccessTools.FieldRefAccess<BaseAI, Character>("m_character");
        private static readonly AccessTools.FieldRef<Pathfinding, NavMeshPath> _pfPath = AccessTools.FieldRefAccess<Pathfinding, NavMeshPath>("m_path");
        private static readonly AccessTools.FieldRef<Pathfinding, AsyncOperation> _pfBuildOp = AccessTools.FieldRefAccess<Pathfinding, AsyncOperation>("m_buildOperation");
        /// <summary>
        /// Delegate to the private tile build method. When it is null, the update postfix does
        /// nothing.
        /// </summary>
        private static readonly System.Action<Pathfinding> _buildTiles = AccessTools.MethodDelegate<System.Action<Pathfinding>>(AccessTools.Method(typeof(Pathfinding), "Buildtiles"));

        [HarmonyPatch(typeof(Pathfinding), "Awake")]
        [HarmonyPostfix]
        static void Pathfinding_Awake_Postfix(Pathfinding __instance)
        {
            if (ModConfig.ModEnabled.Value && ModConfig.EnableTileSeamCostFix.Value)
            {
                __instance.m_linkCost = ModConfig.TileSeamCostModifier.Value;
            }
        }

        [HarmonyPatch(typeof(Pathfinding), "ConnectAlongEdge")]
        [HarmonyPrefix]
        static void Pathfinding_ConnectAlongEdge_Prefix(Pathfinding __instance)
        {
            if (!ModConfig.ModEnabled.Value) return;
            // Applied again before every edge connection, so config changes take effect. With the
            // fix turned off, the cost is set to 10.
            __instance.m_linkCost = ModConfig.EnableTileSeamCostFix.Value ? ModConfig.TileSeamCostModifier.Value : 10f;
        }

        [HarmonyPatch(typeof(Pathfinding), "UpdatePathfinding")]
        [HarmonyPostfix]
        static void Pathfinding_UpdatePathfinding_Postfix(Pathfinding __instance)
        {
            if (!ModConfig.ModEnabled.Value || _buildTiles == null) return;

            // The setting counts total builds per update. For example, a value of 3 gives 2 extra
            // calls here, and a value of 1 or less gives none.
            int extraBuilds = ModConfig.MaxAsyncTileBuildsPerTick.Value - 1;
            for (int i = 0; i < extraBuilds; i++)
            {
                AsyncOperation op = _pfBuildOp(__instance);
                // Stops at the first build operation that has not finished, so extra builds start
                // only while none is pending.
                if (op != null && !op.isDone) break;
                _buildTiles(__instance);
            }
        }

        [HarmonyPatch(typeof(BaseAI), "FindPath")]
        [HarmonyPrefix]
        static void BaseAI_FindPath_Prefix(BaseAI __instance)
        {
            // Tells NavGraphManager which character the path is being computed for. The finalizer
            // below clears it again.
            NavGraphManager.CurrentPathingCharacter = _aiCharacter(__instance);
        }

        [HarmonyPatch(typeof(BaseAI), "FindPath")]
        [HarmonyFinalizer]
        static void BaseAI_FindPath_Finalizer()
        {
            // A Harmony finalizer runs even when FindPath throws, so the published character is
            // always cleared.
            NavGraphManager.CurrentPathingCharacter = null;
        }

        [HarmonyPatch(typeof(BaseAI), "HavePath")]
        [HarmonyPrefix]
        static void BaseAI_HavePath_Prefix(BaseAI __instance)
        {
            // Same pairing as FindPath, for HavePath checks.
            NavGraphManager.CurrentPathingCharacter = _aiCharacter(__instance);
        }

        [HarmonyPatch(typeof(BaseAI), "HavePath")]
        [HarmonyFinalizer]
        static void BaseAI_HavePath_Finalizer()
        {
            NavGraphManager.CurrentPathingCharacter = null;
        }

        [HarmonyPatch(typeof(Pathfinding), nameof(Pathfinding.GetPath))]
        [HarmonyPostfix]
        static void Pathfinding_GetPath_Postfix(
            Pathfinding __instance,
            Vector3 from,
            Vector3 to,
            List<Vector3> path,
            Pathfinding.AgentType agentType,
            ref bool __result)
        {
            if (!ModConfig.ModEnabled.Value || !ModConfig.EnableHierarchicalNavGraph.Value) return;

            var nativeNavPath = _pfPath(__instance);

            // Falls back when the game found no path or its nav mesh path is not complete. The
            // solver fills the same list. Success turns the result true, and a failed fallback
            // leaves the original result as it was.
            if (!__result || (nativeNavPath != null && nativeNavPath.status != NavMeshPathStatus.PathComplete))
            {
                if (NavGraphManager.TrySolvePath(from, to, agentType, path))
                {
                    __result = true;
                }
            }
        }

        [HarmonyPatch(typeof(Piece), nameof(Piece.SetCreator))]
        [HarmonyPostfix]
        static void Piece_SetCreator_Postfix(Piece __instance)
        {
            if (__instance != null)
            {
                // A piece that receives a creator invalidates the navigation graph at its
                // position.
                NavGraphManager.InvalidatePosition(__instance.transform.position);
            }
        }

        [HarmonyPatch(typeof(WearNTear), "OnDestroy")]
        [HarmonyPostfix]
        static void WearNTear_OnDestroy_Postfix(WearNTear __instance)
        {
            if (__instance != null)
            {
                // A destroyed structure invalidates the graph at its position in the same way as
                // placement does.
                NavGraphManager.InvalidatePosition(__instance.transform.position);
            }
        }
    }
}
