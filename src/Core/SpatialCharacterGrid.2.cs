/*
 * Buckets every living character into 8-unit square cells on the XZ plane and answers radius
 * queries by scanning only the cells that overlap the query. Queries call EnsureUpToDate, which
 * rebuilds the whole map at most once per 0.05 seconds of game time, so positions can lag by up to
 * that interval. Cell lists return to a pool on each rebuild and are reused, so repeated rebuilds
 * allocate no new lists once enough exist.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VikingAI.Core
{
    /// <summary>
    /// Single-pass rebuilt 2D hash spatial map of character positions for follower cohesion and grid cost bias.
    /// </summary>
    public static class SpatialCharacterGrid
    {
        public const float CellSize = 8f;
        private const float InvCellSize = 1f / CellSize;
        private static readonly Dictionary<long, List<Character>> _cells = new Dictionary<long, List<Character>>(128);
        private static readonly Stack<List<Character>> _listPool = new Stack<List<Character>>(128);
        /// <summary>
        /// Starting far in the past guarantees the first EnsureUpToDate call rebuilds.
        /// </summary>
        private static float _lastRebuildTime = -999f;
        private const float RebuildInterval = 0.05f;

        public static void EnsureUpToDate()
        {
            float now = Time.time;
            // Skips only when less than 0.05 s has passed and the clock has not gone backwards;
            // with last 10.00 and now 10.03 it skips, while a now below the last time forces a
            // rebuild.
            if (now - _lastRebuildTime < RebuildInterval && _lastRebuildTime <= now) return;
            _lastRebuildTime = now;
            Rebuild();
        }

        public static void Rebuild()
        {
            // Every bucket is emptied and pooled before the dictionary is cleared, so the lists
            // stay available for reuse.
            foreach (KeyValuePair<long, List<Character>> kvp in _cells)
            {
                kvp.Value.Clear();
                _listPool.Push(kvp.Value);
            }
            _cells.Clear();

            List<Character> all = Character.GetAllCharacters();
            for (int i = 0; i < all.Count; i++)
            {
                Character c = all[i];
                // Dead characters are left out at build time; queries check again because deaths
                // can happen between rebuilds.
                if (c == null || c.IsDead()) continue;

                Vector3 pos = c.transform.position;
                long key = GetCellKey(pos.x, pos.z);
                if (!_cells.TryGetValue(key, out List<Character> bucket))
                {
                    bucket = _listPool.Count > 0 ? _listPool.Pop() : new List<Character>(8);
                    _cells[key] = bucket;
                }
                bucket.Add(c);
            }
        }

        /// <summary>
        /// Queries characters within radius without allocating temp containers.
        /// </summary>
        public static void QueryRadius(Vector3 center, float radius, List<Character> results, Character exclude = null)
        {
            EnsureUpToDate();

            // Cell range covering the query's bounding square: center x 10 with radius 5 gives
            // floor(5/8)=0 to floor(15/8)=1, so columns 0 and 1 are scanned.
            int minGx = Mathf.FloorToInt((center.x - radius) * InvCellSize);
            int maxGx = Mathf.FloorToInt((center.x + radius) * InvCellSize);
            int minGz = Mathf.FloorToInt((center.z - radius) * InvCellSize);
            int maxGz = Mathf.FloorToInt((center.z + radius) * InvCellSize);

            float r2 = radius * radius;

            for (int gx = minGx; gx <= maxGx; gx++)
            {
                for (int gz = minGz; gz <= maxGz; gz++)
                {
                    long key = PackCoords(gx, gz);
                    if (!_cells.TryGetValue(key, out List<Character> bucket)) continue;

                    for (int i = 0; i < bucket.Count; i++)
                    {
                        Character c = bucket[i];
                        // exclude is matched by reference, so passing null excludes nobody.
                        if (c == null || c == exclude || c.IsDead()) continue;
                        // Cells are 2D, but the final test uses 3D distance, so characters far
                        // above or below the center are dropped.
                        if ((c.transform.position - center).sqrMagnitude <= r2)
                        {
                            results.Add(c);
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

        private static long PackCoords(int gx, int gz)
        {
            // gx goes into the high 32 bits and gz into the low 32 bits; casting gz to uint stops
            // a negative gz from sign-extending over gx, so (0, -1) packs to 0x00000000FFFFFFFF
            // and stays distinct from (-1, -1) at 0xFFFFFFFFFFFFFFFF.
            return ((long)gx << 32) | (uint)gz;
        }
    }
}
