/*
 * Holds one square of navigation cells as flat row-major arrays: a ground layer, plus an upper
 * layer that counts only where HasLayer1 is set. The builder fills the arrays and lookups index
 * them through GetIndex.
 */
using UnityEngine;

namespace VikingAI.Navigation
{
    /// <summary>
    /// 32x32 locomotion grid sector representing 32m x 32m of world terrain,
    /// storing a ground layer and an optional upper layer of navigation cells.
    /// </summary>
    public sealed class NavSector
    {
        public const int Resolution = 32;
        public const float CellSize = 1.0f;         // 1 meter grid resolution

        public readonly Vector2Int SectorCoord;
        public readonly Vector3 OriginWorld; // Bottom-left corner in world space
        public float LastBuildTime;
        public float LastAccessTime;

        /// <summary>Pre-allocated 1,024 cell arrays for zero-allocation path queries.</summary>
        public readonly NavCell[] Layer0 = new NavCell[Resolution * Resolution];
        public readonly NavCell[] Layer1 = new NavCell[Resolution * Resolution]; // Bridge / Rooftop layer
        public readonly bool[] HasLayer1 = new bool[Resolution * Resolution];

        /// <summary>
        /// Starts dirty, so the first GetOrBuildSector call builds the cells.
        /// </summary>
        public bool IsDirty = true;

        public NavSector(Vector2Int coord)
        {
            SectorCoord = coord;
            // Sector (0,0) starts at (-16, 0, -16), so sectors are centered on multiples of 32 m.
            // Y is always 0.
            OriginWorld = new Vector3(
                (coord.x - 0.5f) * Resolution * CellSize,
                0f,
                (coord.y - 0.5f) * Resolution * CellSize);
        }

        /// <summary>
        /// Row-major with no bounds check. Local (3, 2) is 2 × 32 + 3 = 67, and both arguments must
        /// lie in 0..31.
        /// </summary>
        public static int GetIndex(int lx, int lz) => lz * Resolution + lx;

        public Vector3 GetCellWorldPosition(int lx, int lz, int layer)
        {
            int idx = GetIndex(lx, lz);
            // When a cell has no upper layer, a layer 1 request falls back to the ground floor
            // height.
            float floorY = (layer == 1 && HasLayer1[idx]) ? Layer1[idx].FloorY : Layer0[idx].FloorY;
            return new Vector3(
                OriginWorld.x + (lx + 0.5f) * CellSize,
                floorY,
                OriginWorld.z + (lz + 0.5f) * CellSize);
        }
    }
}
