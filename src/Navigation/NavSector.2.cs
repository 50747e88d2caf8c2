/*
 * One 32 by 32 block of one-metre cells, with a ground layer and an optional upper layer whose
 * presence is flagged per cell in HasLayer1; all three arrays are indexed row-major by GetIndex.
 */
using UnityEngine;

namespace VikingAI.Navigation
{
    public sealed class NavSector
    {
        public const int Resolution = 32;
        public const float CellSize = 1.0f;

        public readonly Vector2Int SectorCoord;
        public readonly Vector3 OriginWorld;
        public float LastBuildTime;
        public float LastAccessTime;

        public readonly NavCell[] Layer0 = new NavCell[Resolution * Resolution];
        public readonly NavCell[] Layer1 = new NavCell[Resolution * Resolution];
        public readonly bool[] HasLayer1 = new bool[Resolution * Resolution];

        public bool IsDirty = true;

        /// <summary>
        /// Sector (1, 0) gets its origin at x = 16, z = -16, so sector centres fall on multiples of
        /// 32 m.
        /// </summary>
        public NavSector(Vector2Int coord)
        {
            SectorCoord = coord;
            OriginWorld = new Vector3(
                (coord.x - 0.5f) * Resolution * CellSize,
                0f,
                (coord.y - 0.5f) * Resolution * CellSize
            );
        }

        public static int GetIndex(int lx, int lz)
        {
            return lz * Resolution + lx;
        }

        public Vector3 GetCellWorldPosition(int lx, int lz, int layer)
        {
            int idx = GetIndex(lx, lz);
            // Asking for layer 1 where none exists falls back to the ground floor height; x and z
            // are the cell centre.
            float y = (layer == 1 && HasLayer1[idx]) ? Layer1[idx].FloorY : Layer0[idx].FloorY;
            return new Vector3(
                OriginWorld.x + (lx + 0.5f) * CellSize,
                y,
                OriginWorld.z + (lz + 0.5f) * CellSize
            );
        }
    }
}
