/*
 * Builds, for each target character, a 32 by 32 grid of unit directions that lead from nearby
 * ground towards the target while preferring cheap cells. GetOrUpdateForTarget keeps one reusable
 * field per target in a static dictionary and calls Rebuild when the field is stale or the target
 * has moved. Rebuild first prices each cell from the navigation grid and from crowding, then
 * spreads path costs out from the target's cell, then turns the cost slopes into directions.
 * TrySampleFlow reads one direction for a world position, and DrawDebugTelemetry draws them for
 * the local player.
 */
using System.Collections.Generic;
using UnityEngine;
using VikingAI.Navigation;
using VikingAI.Core;

namespace VikingAI.FlowField
{
    public sealed class TacticalFlowField
    {
        public const int GridSize = 32;
        public const float CellSize = 2f;
        /// <summary>
        /// Half the grid's width in metres. Thirty-two cells of 2 m span 64 m, so the field reaches
        /// 32 m either side of the snapped target position.
        /// </summary>
        public const float HalfSpan = GridSize * CellSize * 0.5f;
        private const float RebuildInterval = 0.2f;

        public Vector3 OriginWorld { get; private set; }
        public Vector3 AnchorWorld { get; private set; }

        /// <summary>
        /// Starts far in the past, so the first GetOrUpdateForTarget call for a new field always
        /// rebuilds.
        /// </summary>
        private float _lastUpdateTime = -999f;
        /// <summary>
        /// The per-cell arrays are row-major: cell (x, z) is at z * GridSize + x. Integration cost
        /// is the summed path cost to the target cell, and float.MaxValue marks a cell not reached.
        /// </summary>
        private readonly float[] _integrationCost = new float[GridSize * GridSize];
        private readonly float[] _cellTraversalCost = new float[GridSize * GridSize];
        private readonly Vector3[] _flowVectors = new Vector3[GridSize * GridSize];
        private readonly Queue<int> _openQueue = new Queue<int>(256);
        private readonly List<Character> _crowdTemp = new List<Character>(32);

        private static readonly Dictionary<long, TacticalFlowField> _playerFields = new Dictionary<long, TacticalFlowField>(4);

        public static TacticalFlowField GetOrUpdateForTarget(Character target)
        {
            long playerId = target is Player p ? p.GetPlayerID() : target.GetInstanceID();
            if (!_playerFields.TryGetValue(playerId, out TacticalFlowField field))
            {
                field = new TacticalFlowField();
                _playerFields[playerId] = field;
            }

            float now = Time.time;
            // Rebuilds at most every 0.2 s. A target more than 3 m (squared distance 9) from the
            // last rebuild's position forces a rebuild at once, so the grid re-centres soon after
            // a fast move.
            if (now - field._lastUpdateTime >= RebuildInterval || (target.transform.position - field.AnchorWorld).sqrMagnitude > 9f)
            {
                field._lastUpdateTime = now;
                field.Rebuild(target.transform.position, target);
            }
            return field;
        }

        /// <summary>
        /// Finds the cell from x and z only, so height does not matter. Returns false off the grid,
        /// and also for the near-zero vectors that Rebuild leaves on unreached cells.
        /// </summary>
        public bool TrySampleFlow(Vector3 worldPos, out Vector3 flowDir)
        {
            int localX = Mathf.FloorToInt((worldPos.x - OriginWorld.x) / CellSize);
            int localZ = Mathf.FloorToInt((worldPos.z - OriginWorld.z) / CellSize);

            if (localX < 0 || localX >= GridSize || localZ < 0 || localZ >= GridSize)
            {
                flowDir = Vector3.zero;
                return false;
            }
            flowDir = _flowVectors[localZ * GridSize + localX];
            return flowDir.sqrMagnitude > 0.01f;
        }

        /// <summary>
        /// Neighbour offsets: the first four are orthogonal steps and the last four are diagonals.
        /// _stepCost gives a step length of 2 m for the orthogonal steps and about 2.828 m (2 times
        /// the square root of 2) for the diagonals.
        /// </summary>
        private static readonly int[] _dx = { 1, -1, 0, 0, 1, 1, -1, -1 };
        private static readonly int[] _dz = { 0, 0, 1, -1, 1, -1, 1, -1 };
        private static readonly float[] _stepCost = { 2f, 2f, 2f, 2f, 2.828f, 2.828f, 2.828f, 2.828f };

        private void Rebuild(Vector3 center, Character target)
        {
            AnchorWorld = center;
            // Snaps to the 2 m lattice and then backs off by HalfSpan. Example: center.x = 10.7
            // gives Floor(5.35) * 2 = 10, so OriginWorld.x = -22 and the grid spans -22 to 42 m.
            OriginWorld = new Vector3(Mathf.Floor(center.x / CellSize) * CellSize - HalfSpan, center.y, Mathf.Floor(center.z / CellSize) * CellSize - HalfSpan);

            for (int z = 0; z < GridSize; z++)
            {
                float wz = OriginWorld.z + (z + 0.5f) * CellSize;
                for (int x = 0; x < GridSize; x++)
                {
                    float wx = OriginWorld.x + (x + 0.5f) * CellSize;
                    int idx = z * GridSize + x;

                    NavGraphManager.WorldToGlobalCell(new Vector3(wx, center.y, wz), out int gx, out int gz);
                    // Cells without nav data cost 1. Blocked cells cost 250, which is above the
                    // cut-off of 200 used during integration, so they are never entered.
                    float baseCost = 1f;
                    if (NavGraphManager.TryGetCell(gx, gz, 0, out NavCell cell))
                    {
                        if (!cell.IsWalkable || (cell.IsDestructible && !cell.IsDoorway))
                            baseCost = 250f;
                        else if ((cell.Flags & NavSurfaceFlags.Hazard) != 0)
                            baseCost = 15f;
                        else if (cell.IsWater)
                            baseCost = 3.5f;
                    }
                    _cellTraversalCost[idx] = baseCost;
                    _integrationCost[idx] = float.MaxValue;
                }
            }

            // Every other character within HalfSpan adds 2.5 to its cell, and these add up: two
            // characters in one plain cell make it cost 6. The query is a circle, so characters in
            // the grid's corners are not counted.
            _crowdTemp.Clear();
            SpatialCharacterGrid.QueryRadius(center, HalfSpan, _crowdTemp, target);
            for (int i = 0; i < _crowdTemp.Count; i++)
            {
                Vector3 cp = _crowdTemp[i].transform.position;
                int cx = Mathf.FloorToInt((cp.x - OriginWorld.x) / CellSize);
                int cz = Mathf.FloorToInt((cp.z - OriginWorld.z) / CellSize);
                if (cx >= 0 && cx < GridSize && cz >= 0 && cz < GridSize)
                    _cellTraversalCost[cz * GridSize + cx] += 2.5f;
            }

            // With the snapped origin, the start works out to column 16 and row 16. The clamp only
            // guards the array bounds.
            int centerLocalX = Mathf.Clamp(Mathf.FloorToInt((center.x - OriginWorld.x) / CellSize), 0, GridSize - 1);
            int centerLocalZ = Mathf.Clamp(Mathf.FloorToInt((center.z - OriginWorld.z) / CellSize), 0, GridSize - 1);
            int startIdx = centerLocalZ * GridSize + centerLocalX;

            _openQueue.Clear();
            _integrationCost[startIdx] = 0f;
            _openQueue.Enqueue(startIdx);

            // Costs spread through a plain FIFO queue. A cell is queued again whenever a cheaper
            // route to it appears, and the loop ends once no cost improves.
            while (_openQueue.Count > 0)
            {
                int currIdx = _openQueue.Dequeue();
                int cx = currIdx % GridSize;
                int cz = currIdx / GridSize;
                float currentCost = _integrationCost[currIdx];

                for (int i = 0; i < 8; i++)
                {
                    int nx = cx + _dx[i];
                    int nz = cz + _dz[i];
                    if (nx < 0 || nx >= GridSize || nz < 0 || nz >= GridSize) continue;

                    int nbIdx = nz * GridSize + nx;
                    float tCost = _cellTraversalCost[nbIdx];
                    if (tCost >= 200f) continue;

                    // Entering a neighbour costs the step length times that neighbour's traversal
                    // cost. Example: from a cell at 10, an orthogonal step onto water adds 2 * 3.5
                    // = 7, which gives 17.
                    float nextCost = currentCost + (_stepCost[i] * tCost);
                    if (nextCost < _integrationCost[nbIdx])
                    {
                        _integrationCost[nbIdx] = nextCost;
                        _openQueue.Enqueue(nbIdx);
                    }
                }
            }

            for (int z = 0; z < GridSize; z++)
            {
                for (int x = 0; x < GridSize; x++)
                {
                    int idx = z * GridSize + x;
                    float currentCost = _integrationCost[idx];
                    if (currentCost >= float.MaxValue / 2f)
                    {
                        _flowVectors[idx] = Vector3.zero;
                        continue;
                    }

                    // Finds the cheapest neighbour to use as a fallback direction. While the loop
                    // runs, currentCost is lowered to that neighbour's cost.
                    Vector3 normalDir = Vector3.zero;
                    for (int i = 0; i < 8; i++)
                    {
                        int nx = x + _dx[i];
                        int nz = z + _dz[i];
                        if (nx >= 0 && nx < GridSize && nz >= 0 && nz < GridSize)
                        {
                            float nc = _integrationCost[nz * GridSize + nx];
                            if (nc < currentCost)
                            {
                                currentCost = nc;
                                normalDir = new Vector3(_dx[i], 0f, _dz[i]).normalized;
                            }
                        }
                    }

                    // Takes central differences over the four orthogonal neighbours. A neighbour
                    // that is off the grid or unreached takes the cell's own cost instead.
                    float cL = x > 0 && _integrationCost[idx - 1] < float.MaxValue / 2f ? _integrationCost[idx - 1] : _integrationCost[idx];
                    float cR = x < GridSize - 1 && _integrationCost[idx + 1] < float.MaxValue / 2f ? _integrationCost[idx + 1] : _integrationCost[idx];
                    float cB = z > 0 && _integrationCost[idx - GridSize] < float.MaxValue / 2f ? _integrationCost[idx - GridSize] : _integrationCost[idx];
                    float cF = z < GridSize - 1 && _integrationCost[idx + GridSize] < float.MaxValue / 2f ? _integrationCost[idx + GridSize] : _integrationCost[idx];

                    // The gradient points towards cheaper cells, that is, towards the target.
                    // Example: cL = 10, cR = 6 and cB = cF = 8 give (4, 0, 0), which normalises to
                    // (1, 0, 0).
                    float gx = cL - cR;
                    float gz = cB - cF;
                    Vector3 gradVec = new Vector3(gx, 0f, gz);

                    if (gradVec.sqrMagnitude > 0.001f)
                        _flowVectors[idx] = gradVec.normalized;
                    else
                        _flowVectors[idx] = normalDir;
                }
            }
        }

        /// <summary>
        /// Only while the flow overlay mode is active, draws every second cell in each axis as a
        /// yellow line of 1.3 m just above the player's height. Calling it also rebuilds the local
        /// player's field if that field is stale.
        /// </summary>
        public static void DrawDebugTelemetry()
        {
            if (!Telemetry.NavDebugOverlay.IsModeActive(Telemetry.DebugDrawMode.Flow))
                return;

            Player player = Player.m_localPlayer;
            if (player == null) return;

            TacticalFlowField field = GetOrUpdateForTarget(player);
            for (int z = 0; z < GridSize; z += 2)
            {
                for (int x = 0; x < GridSize; x += 2)
                {
                    int idx = z * GridSize + x;
                    Vector3 vec = field._flowVectors[idx];
                    if (vec.sqrMagnitude < 0.01f) continue;

                    float wx = field.OriginWorld.x + (x + 0.5f) * CellSize;
                    float wz = field.OriginWorld.z + (z + 0.5f) * CellSize;
                    Vector3 start = new Vector3(wx, player.transform.position.y + 0.35f, wz);
                    Telemetry.NavDebugOverlay.AddLine(start, start + (vec * 1.3f), Color.yellow);
                }
            }
        }
    }
}
