/*
 * Buckets living characters into square cells of 8 m, so a radius search looks only at nearby
 * buckets. QueryRadius triggers the rebuild from Character.GetAllCharacters, at most once every
 * 0.05 s. Each rebuild clears the bucket lists and recycles them through a pool instead of
 * allocating new ones.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VikingAI.Core
{
    public static class SpatialCharacterGrid
    {
        public const float CellSize = 8f;
        private const float InvCellSize = 1f / CellSize;
        private const float RebuildInterval = 0.05f;

        private static readonly Dictionary<long, List<Character>> _cells = new Dictionary<long, List<Character>>(128);
        private static readonly Stack<List<Character>> _listPool = new Stack<List<Character>>(128);
        private static float _lastRebuildTime = -999f;

        public static void EnsureUpToDate()
        {
            float now = Time.time;
            // Skips the rebuild if less than 0.05 s has passed. It rebuilds at once if the stored
            // time is ahead of Time.time, as happens when the game clock goes back.
            if (now - _lastRebuildTime < RebuildInterval && _lastRebuildTime <= now) return;
            _lastRebuildTime = now;
            Rebuild();
        }

        public static void Rebuild()
        {
            foreach (KeyValuePair<long, List<Character>> kvp in _cells)
            {
                kvp.Value.Clear();
                _listPool.Push(kvp.Value);
            }
            _cells.Clear();

            List<Character> chars = Character.GetAllCharacters();
            for (int i = 0; i < chars.Count; i++)
            {
                Character ch = chars[i];
                if (ch == null || ch.IsDead()) continue;
                Vector3 p = ch.transform.position;
                long key = GetCellKey(p.x, p.z);
                if (!_cells.TryGetValue(key, out List<Character> list))
                {
                    list = _listPool.Count > 0 ? _listPool.Pop() : new List<Character>(8);
                    _cells[key] = list;
                }
                list.Add(ch);
            }
        }

        public static void QueryRadius(Vector3 center, float radius, List<Character> results, Character exclude = null)
        {
            EnsureUpToDate();
            // Scans the square of buckets that covers the circle, then keeps characters whose
            // current 3D distance is within radius. Example: center.x = 10 with radius = 5 covers
            // bucket columns Floor(5/8) = 0 to Floor(15/8) = 1.
            int minGX = Mathf.FloorToInt((center.x - radius) * InvCellSize);
            int maxGX = Mathf.FloorToInt((center.x + radius) * InvCellSize);
            int minGZ = Mathf.FloorToInt((center.z - radius) * InvCellSize);
            int maxGZ = Mathf.FloorToInt((center.z + radius) * InvCellSize);

            float rSq = radius * radius;
            for (int gx = minGX; gx <= maxGX; gx++)
            {
                for (int gz = minGZ; gz <= maxGZ; gz++)
                {
                    long key = PackCoords(gx, gz);
                    if (_cells.TryGetValue(key, out List<Character> list))
                    {
                        for (int i = 0; i < list.Count; i++)
                        {
                            Character ch = list[i];
                            if (ch == null || ch == exclude || ch.IsDead()) continue;
                            if ((ch.transform.position - center).sqrMagnitude <= rSq) results.Add(ch);
                        }
                    }
                }
            }
        }

        private static long GetCellKey(float worldX, float worldZ)
        {
            int gx = Mathf.FloorToInt(worldX * InvCellSize);
            int gz = Mathf.FloorToInt(worldZ * InvCellSize);
            return PackCoords(gx, gz);
        }

        /// <summary>
        /// Puts gx in the high 32 bits and gz in the low 32 bits. Casting gz to uint stops a
        /// negative gz from sign-extending over gx. Example: gx = 1, gz = -1 packs to
        /// 0x00000001FFFFFFFF.
        /// </summary>
        private static long PackCoords(int gx, int gz) => ((long)gx << 32) | (uint)gz;
    }
}
