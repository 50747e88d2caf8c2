/*
 * Gathers goal interest and obstacle danger on 16 flat compass rays and turns them into one
 * steering direction. Callers clear the map, then add interest and danger, and each add keeps the
 * strongest value per ray rather than a sum. ResolveBestVector then picks the ray with the largest
 * interest minus danger and blends in its two neighbors. When every ray is blocked, it falls back
 * to a ray with low danger.
 */
using System;
using UnityEngine;
using VikingAI.Configuration;
using VikingAI.Core;

namespace VikingAI.Locomotion
{
    /// <summary>
    /// 16-way directional interest and danger map.
    /// Stores continuous directional weights to compute smooth, collision-aware tangential slides.
    /// </summary>
    public sealed class ContextSteeringMap
    {
        public const int RayCount = 16;

        /// <summary>Static pre-computed 16-way directions (22.5° increments) to eliminate CPU trigonometry overhead.</summary>
        public static readonly Vector3[] Directions = new Vector3[RayCount];

        static ContextSteeringMap()
        {
            for (int i = 0; i < RayCount; i++)
            {
                // Ray 0 points along +Z and ray 4 along +X, so indices turn clockwise when seen
                // from above.
                float angle = i * 22.5f * Mathf.Deg2Rad;
                Directions[i] = new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle));
            }
        }

        /// <summary>
        /// Interest and Danger are indexed the same way as Directions.
        /// </summary>
        public readonly float[] Interest = new float[RayCount];
        public readonly float[] Danger = new float[RayCount];

        /// <summary>
        /// Needed between updates, because the add methods only ever raise values.
        /// </summary>
        public void Clear()
        {
            for (int i = 0; i < RayCount; i++)
            {
                Interest[i] = 0f;
                Danger[i] = 0f;
            }
        }

        /// <summary>
        /// Biases directional interest towards the goal target using dot product falloff.
        /// </summary>
        public void AddDirectionalInterest(Vector3 desiredDir, float weight, float falloffDot = 0f)
        {
            desiredDir.y = 0f;
            // A near-zero or purely vertical direction adds nothing.
            if (desiredDir.sqrMagnitude < 0.0001f) return;
            desiredDir.Normalize();

            for (int i = 0; i < RayCount; i++)
            {
                float dot = Vector3.Dot(Directions[i], desiredDir);
                // Contribute only if pointing towards goal (or within falloffDot cone)
                if (dot > falloffDot)
                {
                    // Dot values from falloffDot up to 1 map linearly onto 0 up to weight. With
                    // falloffDot 0 and weight 1, a ray 45 degrees off gets about 0.71 and a ray 90
                    // degrees off gets nothing.
                    float val = ((dot - falloffDot) / (1.0f - falloffDot)) * weight;
                    if (val > Interest[i]) Interest[i] = val;
                }
            }
        }

        /// <summary>
        /// Projects continuous obstacle threat vectors onto the 16-way danger array.
        /// </summary>
        public void AddDirectionalDanger(Vector3 hazardDir, float dangerStrength, float spreadCos = 0.35f)
        {
            hazardDir.y = 0f;
            if (hazardDir.sqrMagnitude < 0.0001f) return;
            hazardDir.Normalize();

            for (int i = 0; i < RayCount; i++)
            {
                float dot = Vector3.Dot(Directions[i], hazardDir);
                // Broad danger footprint to fan agents out of narrow gaps
                if (dot > spreadCos)
                {
                    // The default spread of 0.35 reaches rays within about 70 degrees. With
                    // strength 1, the ray on the hazard gets 1 and a ray 45 degrees off gets about
                    // 0.55.
                    float val = ((dot - spreadCos) / (1.0f - spreadCos)) * dangerStrength;
                    if (val > Danger[i]) Danger[i] = val;
                }
            }
        }

        /// <summary>
        /// Blends weighted vectors to evaluate the smoothest global steering vector.
        /// </summary>
        public Vector3 ResolveBestVector(Vector3 fallbackDir)
        {
            // Subtract danger from interest to yield our adaptive goal vector
            int bestIdx = -1;
            // A ray must beat 0.001 to count, and ties keep the lowest index.
            float bestAdapted = 0.001f;
            // A new array is allocated on every call.
            float[] adapted = new float[RayCount];

            for (int i = 0; i < RayCount; i++)
            {
                float score = Mathf.Max(0f, Interest[i] - Danger[i]);
                adapted[i] = score;
                if (score > bestAdapted)
                {
                    bestAdapted = score;
                    bestIdx = i;
                }
            }

            if (bestIdx < 0)
            {
                // Entire 16-way cone is blocked. Find the least-dangerous direction.
                int leastIdx = -1;
                float minD = float.MaxValue;
                float bestAlignment = -1f;

                for (int i = 0; i < RayCount; i++)
                {
                    float danger = Danger[i];
                    // Only consider directions whose total danger is manageable
                    if (danger < 0.4f)
                    {
                        // Among rays with danger under 0.4, the one best aligned with fallbackDir
                        // wins.
                        float alignment = Vector3.Dot(Directions[i], fallbackDir);
                        if (alignment > bestAlignment)
                        {
                            bestAlignment = alignment;
                            leastIdx = i;
                        }
                    }
                    if (danger < minD) minD = danger;
                }

                if (leastIdx >= 0)
                {
                    Vector3 safest = Directions[leastIdx];
                    // The returned ray takes fallbackDir's Y and is not renormalized.
                    safest.y = fallbackDir.y;
                    return safest;
                }
                
                // Fallback on the direction with absolute lowest danger
                for (int i = 0; i < RayCount; i++)
                {
                    // Failing that, the first ray at the lowest danger is used.
                    if (Mathf.Abs(Danger[i] - minD) < 0.001f)
                    {
                        Vector3 safest = Directions[i];
                        safest.y = fallbackDir.y;
                        return safest;
                    }
                }
                return fallbackDir;
            }

            // Smooth 3-ray weighted vector blend
            int left = (bestIdx - 1 + RayCount) % RayCount;
            int right = (bestIdx + 1) % RayCount;

            float leftScore = adapted[left];
            float rightScore = adapted[right];

            // Neighbors count at 35% of their own score. For example, a best score of 1 with
            // neighbors at 0.5 and 0 tilts the result slightly toward the 0.5 side.
            Vector3 finalDir = Directions[bestIdx] * bestAdapted
                             + Directions[left] * (leftScore * 0.35f)
                             + Directions[right] * (rightScore * 0.35f);

            finalDir.y = fallbackDir.y; // Restore physics-managed Y slope
            // The negated comparison also returns fallbackDir when the length is NaN, and the
            // normalization includes the restored Y.
            if (!(finalDir.sqrMagnitude > 0.001f)) return fallbackDir;

            return finalDir.normalized;
        }
    }
}
