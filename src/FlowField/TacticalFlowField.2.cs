/*
 * Builds a 32 by 32 grid of 2-unit cells centred on a target and stores, for each cell, a unit
 * direction toward the neighbour with the lowest integrated travel cost, so agents sampling the
 * grid flow toward the target. GetOrUpdateForTarget fetches or creates the grid for a target and
 * rebuilds it every 0.2 s, or sooner once the target is more than 3 units from its last anchor;
 * callers then read directions with TrySampleFlow. A rebuild sets cell costs from layer-0 nav
 * cells and nearby characters, floods cumulative cost outward from the target's cell, and then
 * derives each cell's direction from its cheapest neighbour.
 */
using System.Collections.Generic;
using UnityEngine;
using VikingAI.Navigation;
using VikingAI.Core;
using VikingAI.Telemetry;

namespace VikingAI.FlowField
{
    /// <summary>
    /// Integrated cost field and direction flow matrix mapping local traversal costs to attack targets.
    /// </summary>
    public sealed class TacticalFlowField
    {
        /// <summary>
        /// One field per target, created on first request; nothing here removes entries.
        /// </summary>
        private static readonly Dictionary<long, TacticalFlowField> _playerFields = new Dictionary<long, TacticalFlowField>(4);

        public const int GridSize = 32;
        public const float CellSize = 2f;
        /// <summary>
        /// Half the grid's width: 32 cells times 2 units times 0.5 gives 32 units.
        /// </summary>
        public const float HalfSpan = GridSize * CellSize * 0.5f;
        private const float RebuildInterval = 0.20f;

        private float _lastUpdateTime = -999f;

        public Vector3 OriginWorld { get; private set; }
        public Vector3 AnchorWorld { get; private set; }

        /// <summary>
        /// All grids are row-major, with index z * GridSize + x.
        /// </summary>
        private readonly float[] _integrationCost = new float[GridSize * GridSize];
        private readonly float[] _cellTraversalCost = new float[GridSize * GridSize];
        private readonly Vector3[] _flowVectors = new Vector3[GridSize * GridSize];
        private readonly Queue<int> _openQueue = new Queue<int>(256);
        private readonly List<Character> _crowdTemp = new List<Character>(32);

        /// <summary>
        /// The first four offsets are orthogonal and the last four diagonal; the step costs match,
        /// being CellSize 2 and roughly 2 times the square root of 2.
        /// </summary>
        private static readonly int[] _dx = { 1, -1, 0, 0, 1, 1, -1, -1 };
        private static readonly int[] _dz = { 0, 0, 1, -1, 1, -1, 1, -1 };
        private static readonly float[] _stepCost = { 2f, 2f, 2f, 2f, 2.828f, 2.828f, 2.828f, 2.828f };

        public static TacticalFlowField GetOrUpdateForTarget(Character target)
        {
            // Players are keyed by player ID, so a player keeps the same field; other characters
            // use the Unity instance ID.
            long key = target is Player p ? p.GetPlayerID() : target.GetInstanceID();
            if (!_playerFields.TryGetValue(key, out TacticalFlowField field))
            {
                field = new TacticalFlowField();
                _playerFields[key] = field;
            }

            float now = Time.time;
            // 9 is 3 squared, so moving more than 3 units from the anchor forces a rebuild before
            // the interval has elapsed.
            if (now - field._lastUpdateTime >= RebuildInterval || (target.transform.position - field.AnchorWorld).sqrMagnitude > 9f)
            {
                field._lastUpdateTime = now;
                field.Rebuild(target.transform.position, target);
            }
            return field;
        }

        /// <summary>
        /// Samples flow direction matrix with zero blocking loops or world query overhang.
        /// </summary>
        public bool TrySampleFlow(Vector3 worldPos, out Vector3 flowDir)
        {
            // Converts the world position to a cell index relative to OriginWorld; positions
            // outside the 64-unit square report no flow.
            int gx = Mathf.FloorToInt((worldPos.x - OriginWorld.x) / CellSize);
            int gz = Mathf.FloorToInt((worldPos.z - OriginWorld.z) / CellSize);
            if (gx < 0 || gx >= GridSize || gz < 0 || gz >= GridSize)
            {
                flowDir = Vector3.zero;
                return false;
            }

            int idx = gz * GridSize + gx;
            flowDir = _flowVectors[idx];
            // Unreachable cells and the target cell hold zero vectors, so the check returns false
            // for them and true for any unit direction.
            return flowDir.sqrMagnitude > 0.01f;
        }

        private void Rebuild(Vector3 center, Character target)
        {
            AnchorWorld = center;
            // The origin is snapped to a 2-unit multiple and shifted back by HalfSpan, so the
            // target falls near cell 16: center x 5.3 gives floor(2.65)*2 - 32 = -28, and (5.3 +
            // 28) / 2 = 16.65 puts the target in column 16.
            OriginWorld = new Vector3(
                Mathf.Floor(center.x / CellSize) * CellSize - HalfSpan,
                center.y,
                Mathf.Floor(center.z / CellSize) * CellSize - HalfSpan
            );

            // 1. Build traversal and building costs using NavCellGraph
            for (int z = 0; z < GridSize; z++)
            {
                float worldZ = OriginWorld.z + (z + 0.5f) * CellSize;

                for (int x = 0; x < GridSize; x++)
                {
                    float worldX = OriginWorld.x + (x + 0.5f) * CellSize;
                    int idx = z * GridSize + x;

                    // Each cell is sampled at its center and at the target's height.
                    NavGraphManager.WorldToGlobalCell(new Vector3(worldX, center.y, worldZ), out int gx, out int gz);

                    // Cells with no nav cell keep the base cost of 1.
                    float cost = 1f;
                    if (NavGraphManager.TryGetCell(gx, gz, 0, out NavCell navCell))
                    {
                        if (!navCell.IsWalkable || (navCell.IsDestructible && !navCell.IsDoorway))
                        {
                            // 250 exceeds the 200 cutoff in the flood, so non-walkable cells, and
                            // destructible cells that are not doorways, are never entered.
                            cost = 250f;
                        }
                        else if ((navCell.Flags & NavSurfaceFlags.Hazard) != 0)
                        {
                            cost = 15f;
                        }
                        else if (navCell.IsWater)
                        {
                            cost = 3.5f;
                        }
                    }

                    _cellTraversalCost[idx] = cost;
                    _integrationCost[idx] = float.MaxValue;
                }
            }

            // 2. Apply crowd traffic cost penalties
            _crowdTemp.Clear();
            // Excludes the target itself, and each other character adds 2.5 to its cell, so two
            // characters raise a plain cell from 1 to 6; a blocked cell stays over the cutoff.
            SpatialCharacterGrid.QueryRadius(center, HalfSpan, _crowdTemp, target);
            for (int i = 0; i < _crowdTemp.Count; i++)
            {
                Character c = _crowdTemp[i];
                Vector3 cPos = c.transform.position;
                int gx = Mathf.FloorToInt((cPos.x - OriginWorld.x) / CellSize);
                int gz = Mathf.FloorToInt((cPos.z - OriginWorld.z) / CellSize);
                if (gx >= 0 && gx < GridSize && gz >= 0 && gz < GridSize)
                {
                    int cIdx = gz * GridSize + gx;
                    _cellTraversalCost[cIdx] += 2.5f; // Crowd penalty to break clustering
                }
            }

            // 3. Integration Dijkstra flood fill from target
            int cx = Mathf.Clamp(Mathf.FloorToInt((center.x - OriginWorld.x) / CellSize), 0, GridSize - 1);
            int cz = Mathf.Clamp(Mathf.FloorToInt((center.z - OriginWorld.z) / CellSize), 0, GridSize - 1);
            int centerIdx = cz * GridSize + cx;

            _openQueue.Clear();
            _integrationCost[centerIdx] = 0f;
            _openQueue.Enqueue(centerIdx);

            // A FIFO flood that re-queues a cell whenever a cheaper cost reaches it, so it ends
            // with the lowest cost for every reachable cell even though cells may be processed
            // more than once. Entering a cell costs step times that cell's traversal cost: an
            // orthogonal step into water adds 2 * 3.5 = 7, a diagonal step into plain ground adds
            // 2.828.
            while (_openQueue.Count > 0)
            {
                int currIdx = _openQueue.Dequeue();
                int currX = currIdx % GridSize;
                int currZ = currIdx / GridSize;
                float currCost = _integrationCost[currIdx];

                for (int i = 0; i < 8; i++)
                {
                    int nx = currX + _dx[i];
                    int nz = currZ + _dz[i];
                    if (nx < 0 || nx >= GridSize || nz < 0 || nz >= GridSize) continue;

                    int nIdx = nz * GridSize + nx;
                    float traverseCost = _cellTraversalCost[nIdx];
                    // Blocked neighbours are skipped and keep float.MaxValue, which later gives
                    // them a zero direction.
                    if (traverseCost >= 200f) continue;

                    float newCost = currCost + (_stepCost[i] * traverseCost);
                    if (newCost < _integrationCost[nIdx])
                    {
                        _integrationCost[nIdx] = newCost;
                        _openQueue.Enqueue(nIdx);
                    }
                }
            }

            // 4. Calculate steering field direction vectors (-gradient)
            for (int z = 0; z < GridSize; z++)
            {
                for (int x = 0; x < GridSize; x++)
                {
                    int idx = z * GridSize + x;
                    float baseCost = _integrationCost[idx];
                    // Half of float.MaxValue marks cells the flood never reached.
                    if (baseCost >= float.MaxValue * 0.5f)
                    {
                        _flowVectors[idx] = Vector3.zero;
                        continue;
                    }

                    Vector3 bestDir = Vector3.zero;
                    for (int i = 0; i < 8; i++)
                    {
                        int nx = x + _dx[i];
                        int nz = z + _dz[i];
                        if (nx < 0 || nx >= GridSize || nz < 0 || nz >= GridSize) continue;

                        int nIdx = nz * GridSize + nx;
                        float nCost = _integrationCost[nIdx];
                        // Only a strictly lower cost replaces the current best, so on ties the
                        // earlier entry in the offset table wins, and a cell with no cheaper
                        // neighbour (such as the target cell) keeps a zero direction. Diagonal
                        // results are normalized to length 1.
                        if (nCost < baseCost)
                        {
                            baseCost = nCost;
                            bestDir = new Vector3(_dx[i], 0f, _dz[i]).normalized;
                        }
                    }
                    _flowVectors[idx] = bestDir;
                }
            }
        }

        /// <summary>
        /// Draws every second cell of the local player's field; because it goes through
        /// GetOrUpdateForTarget, drawing can itself trigger a rebuild.
        /// </summary>
        public static void DrawDebugTelemetry()
        {
            if (!NavDebugOverlay.IsModeActive(DebugDrawMode.Flow)) return;
            Player localPlayer = Player.m_localPlayer;
            if (localPlayer == null) return;

            TacticalFlowField field = GetOrUpdateForTarget(localPlayer);
            for (int z = 0; z < GridSize; z += 2)
            {
                for (int x = 0; x < GridSize; x += 2)
                {
                    int idx = z * GridSize + x;
                    Vector3 dir = field._flowVectors[idx];
                    if (dir.sqrMagnitude < 0.01f) continue;

                    float wx = field.OriginWorld.x + (x + 0.5f) * CellSize;
                    float wz = field.OriginWorld.z + (z + 0.5f) * CellSize;
                    // Lines are drawn slightly above the player's height, not at each cell's
                    // ground height.
                    Vector3 origin = new Vector3(wx, localPlayer.transform.position.y + 0.35f, wz);
                    NavDebugOverlay.AddLine(origin, origin + dir * 1.3f, Color.yellow);
                }
            }
        }
    }
}
