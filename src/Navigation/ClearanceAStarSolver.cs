/*
 * Grid A* search over the layered navigation cells of NavGraphManager that turns a start and goal
 * world position into world waypoints. TryFindPath maps both points to global cells and layers and
 * expands up to eight neighbour columns on layers 0 and 1. It filters them by ceiling height and
 * clearance and asks the supplied traversal rules for a cost multiplier through EvaluateRules. The
 * g-scores, parent links, closed set and open list are static and cleared at the start of each
 * call, so the solver holds one search at a time. On success ReconstructPath follows the parent
 * links back, pins the last point to the exact goal and removes near-collinear points.
 */
using System.Collections.Generic;
using UnityEngine;
using VikingAI.Profiles;

namespace VikingAI.Navigation
{
    public static class ClearanceAStarSolver
    {
        /// <summary>
        /// Neighbour offsets: the first four entries are axis moves and the last four are
        /// diagonals, matched by index with _stepDist.
        /// </summary>
        private static readonly int[] _dx = new[] { 1, -1, 0, 0, 1, 1, -1, -1 };
        private static readonly int[] _dz = new[] { 0, 0, 1, -1, 1, -1, 1, -1 };
        /// <summary>
        /// Step lengths in cell units, with diagonals approximated by the square root of two.
        /// </summary>
        private static readonly float[] _stepDist = new[] { 1f, 1f, 1f, 1f, 1.4142f, 1.4142f, 1.4142f, 1.4142f };

        private static readonly Dictionary<NodeKey, float> _gScore = new Dictionary<NodeKey, float>(512);
        private static readonly Dictionary<NodeKey, NodeKey> _cameFrom = new Dictionary<NodeKey, NodeKey>(512);
        private static readonly HashSet<NodeKey> _closed = new HashSet<NodeKey>();
        /// <summary>
        /// Open entries with their F-scores, searched linearly. A node may appear more than once;
        /// stale copies are dropped when popped because the closed set already holds them.
        /// </summary>
        private static readonly List<(NodeKey Key, float F)> _openList = new List<(NodeKey, float)>(256);

        /// <summary>
        /// Identifies one cell by global grid coordinates and vertical layer.
        /// </summary>
        private struct NodeKey : System.IEquatable<NodeKey>
        {
            public readonly int WorldGridX;
            public readonly int WorldGridZ;
            public readonly int Layer;

            public NodeKey(int x, int z, int layer)
            {
                WorldGridX = x;
                WorldGridZ = z;
                Layer = layer;
            }

            public bool Equals(NodeKey other) => WorldGridX == other.WorldGridX && WorldGridZ == other.WorldGridZ && Layer == other.Layer;
            public override bool Equals(object obj) => obj is NodeKey nk && Equals(nk);
            /// <summary>
            /// Multiplies each field by its own large constant and XORs the results.
            /// </summary>
            public override int GetHashCode() => (WorldGridX * 73856093) ^ (WorldGridZ * 19349663) ^ (Layer * 83492791);
        }

        public static bool TryFindPath(
            Vector3 startWorld,
            Vector3 goalWorld,
            Character agent,
            AgentBehaviorProfile profile,
            float requiredRadius,
            float requiredHeight,
            IReadOnlyList<INavTraversalRule> rules,
            List<Vector3> outWaypoints,
            int maxIterations = 512)
        {
            Vector3 delta = goalWorld - startWorld;
            delta.y = 0f;
            // Goals more than 96 world units away horizontally are refused before any search; the
            // height difference doesn't count.
            if (delta.sqrMagnitude > 96f * 96f) return false;

            NavGraphManager.WorldToGlobalCell(startWorld, out int sx, out int sz);
            NavGraphManager.WorldToGlobalCell(goalWorld, out int gx, out int gz);
            // The layer is chosen per cell from the world height, so start and goal may sit on
            // different levels of the same column.
            int startLayer = NavGraphManager.ResolveBestLayer(sx, sz, startWorld.y);
            int goalLayer = NavGraphManager.ResolveBestLayer(gx, gz, goalWorld.y);

            var startKey = new NodeKey(sx, sz, startLayer);
            var goalKey = new NodeKey(gx, gz, goalLayer);

            // The shared buffers still hold the previous search and are reset here.
            _gScore.Clear();
            _cameFrom.Clear();
            _closed.Clear();
            _openList.Clear();

            _gScore[startKey] = 0f;
            _openList.Add((startKey, Heuristic(startKey, goalKey)));

            // Tracks the node closest to the goal by heuristic, for use when the goal itself is
            // never reached.
            NodeKey bestReachable = startKey;
            float bestReachableH = Heuristic(startKey, goalKey);
            int iterations = 0;

            // maxIterations counts popped entries, stale duplicates included, so a crowded open
            // list ends the search sooner.
            while (_openList.Count > 0 && iterations++ < maxIterations)
            {
                // Find minimal F-score node in open list
                int bestIdx = 0;
                float bestF = _openList[0].F;
                for (int i = 1; i < _openList.Count; i++)
                {
                    if (_openList[i].F < bestF)
                    {
                        bestF = _openList[i].F;
                        bestIdx = i;
                    }
                }

                NodeKey current = _openList[bestIdx].Key;
                int last = _openList.Count - 1;
                // Swapping with the last entry makes removal constant time; order doesn't matter
                // because each pop scans all entries.
                _openList[bestIdx] = _openList[last];
                _openList.RemoveAt(last);

                // The goal is tested when popped, before the closed check, so the first time it
                // has the lowest F it ends the search.
                if (current.Equals(goalKey))
                {
                    ReconstructPath(startKey, current, goalWorld, outWaypoints);
                    return true;
                }

                // Add returns false for a node already expanded, which discards duplicate open
                // entries.
                if (!_closed.Add(current)) continue;
                // A node whose cell is missing from the graph is closed but not expanded.
                if (!NavGraphManager.TryGetCell(current.WorldGridX, current.WorldGridZ, current.Layer, out NavCell currentCell)) continue;
                float gCurrent = _gScore[current];

                for (int d = 0; d < 8; d++)
                {
                    int nx = current.WorldGridX + _dx[d];
                    int nz = current.WorldGridZ + _dz[d];
                    float stepLen = _stepDist[d];

                    // Only layers 0 and 1 are tried in each neighbour column, so a move can change
                    // level between those two.
                    for (int layer = 0; layer <= 1; layer++)
                    {
                        var neighborKey = new NodeKey(nx, nz, layer);
                        if (_closed.Contains(neighborKey)) continue;
                        if (!NavGraphManager.TryGetCell(nx, nz, layer, out NavCell nextCell)) continue;

                        // Quick physical bounds pre-check
                        if (nextCell.CeilingClearance < requiredHeight) continue;
                        // Open cells must offer at least 60% of the required radius, such as 0.6
                        // for radius 1; doorway and destructible cells skip this test and are left
                        // to the rules.
                        if (!nextCell.IsDoorway && !nextCell.IsDestructible && nextCell.TrueClearanceRadius < requiredRadius * 0.6f) continue; // Open ground fits at least tight spot

                        if (!EvaluateRules(agent, profile, in currentCell, in nextCell, stepLen, rules, out float passageCost)) continue;

                        // Edge cost is step length times the cheapest accepted multiplier; a
                        // diagonal onto a hazard cell under the ground rule costs 1.4142 × 8 ≈
                        // 11.3.
                        float tentativeG = gCurrent + (stepLen * passageCost);
                        float neighborG = _gScore.TryGetValue(neighborKey, out float storedG) ? storedG : float.MaxValue;

                        if (tentativeG < neighborG)
                        {
                            _gScore[neighborKey] = tentativeG;
                            _cameFrom[neighborKey] = current;
                            // F adds the straight-line cell distance to the goal, such as 5 for an
                            // offset of 3 by 4 cells; the layer plays no part.
                            float fScore = tentativeG + Heuristic(neighborKey, goalKey);
                            _openList.Add((neighborKey, fScore));

                            float neighborH = Heuristic(neighborKey, goalKey);
                            // Only nodes whose g-score just improved are considered, and the
                            // closest by heuristic wins however long its path.
                            if (neighborH < bestReachableH)
                            {
                                bestReachableH = neighborH;
                                bestReachable = neighborKey;
                            }
                        }
                    }
                }
            }

            // Path failed to reach goal node exactly; fall back to the closest reachable grid node if within 2 cells
            if (bestReachableH <= 2.2f && !bestReachable.Equals(startKey))
            {
                // The fallback path also ends at goalWorld, because ReconstructPath replaces the
                // last point with it.
                ReconstructPath(startKey, bestReachable, goalWorld, outWaypoints);
                return true;
            }

            // Reached when the open list empties or iterations run out with no node within 2.2
            // cells of the goal; outWaypoints is left untouched.
            return false;
        }

        /// <summary>
        /// Rules are alternatives: an edge is allowed if any rule accepts it, and its cost is the
        /// lowest multiplier offered. An empty rule list blocks every edge.
        /// </summary>
        private static bool EvaluateRules(
            Character agent,
            AgentBehaviorProfile profile,
            in NavCell from,
            in NavCell to,
            float stepLen,
            IReadOnlyList<INavTraversalRule> rules,
            out float bestCost)
        {
            bestCost = float.MaxValue;
            bool hasValid = false;

            for (int i = 0; i < rules.Count; i++)
            {
                if (rules[i].TryEvaluateEdge(agent, profile, in from, in to, stepLen, out float cost))
                {
                    if (cost < bestCost) bestCost = cost;
                    hasValid = true;
                }
            }
            return hasValid;
        }

        /// <summary>
        /// Euclidean distance in cells, ignoring layer and height.
        /// </summary>
        private static float Heuristic(NodeKey a, NodeKey b)
        {
            float dx = a.WorldGridX - b.WorldGridX;
            float dz = a.WorldGridZ - b.WorldGridZ;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// Builds the list from end back to start through _cameFrom, so it must run before the next
        /// search clears that map. A null outWaypoints gets nothing.
        /// </summary>
        private static void ReconstructPath(NodeKey start, NodeKey end, Vector3 exactGoal, List<Vector3> outWaypoints)
        {
            if (outWaypoints == null) return;
            outWaypoints.Clear();

            var curr = end;
            int steps = 0;
            // The 512-step cap bounds the walk, which also stops if a node has no recorded parent.
            while (!curr.Equals(start) && steps++ < 512)
            {
                Vector3 worldPos = NavGraphManager.GlobalCellToWorld(curr.WorldGridX, curr.WorldGridZ, curr.Layer);
                outWaypoints.Add(worldPos);
                if (!_cameFrom.TryGetValue(curr, out curr)) break;
            }
            // The start cell is added separately because the loop stops on reaching it.
            outWaypoints.Add(NavGraphManager.GlobalCellToWorld(start.WorldGridX, start.WorldGridZ, start.Layer));
            outWaypoints.Reverse();

            // Replace final grid cell center with exact entity coordinates
            if (outWaypoints.Count > 0)
            {
                // When end is the start cell the list holds one point, which becomes the goal
                // position.
                outWaypoints[outWaypoints.Count - 1] = exactGoal;
            }

            // Eliminate collinear points
            SimplifyCollinearWaypoints(outWaypoints);
        }

        /// <summary>
        /// Walks back from the second-to-last point and drops a middle point when both segments
        /// point the same way within about 10 degrees (dot above 0.985) and its neighbours differ
        /// in height by under 0.45. The first and last points always stay.
        /// </summary>
        private static void SimplifyCollinearWaypoints(List<Vector3> path)
        {
            if (path.Count <= 2) return;
            for (int i = path.Count - 2; i >= 1; i--)
            {
                Vector3 a = (path[i] - path[i - 1]).normalized;
                Vector3 b = (path[i + 1] - path[i]).normalized;
                if (Vector3.Dot(a, b) > 0.985f && Mathf.Abs(path[i + 1].y - path[i - 1].y) < 0.45f)
                {
                    path.RemoveAt(i);
                }
            }
        }
    }
}
