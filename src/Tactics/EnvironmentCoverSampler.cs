/*
 * Estimates how visible and how audible a target is, caching one result per character and
 * refreshing it at most every 0.25 seconds. Illumination starts from time of day, is dimmed when a
 * raycast toward the sun is blocked, and is raised by nearby burning fireplaces. Foliage
 * concealment comes from nearby colliders whose names mark them as bushes and the like. The
 * acoustic radius comes from the target's action and speed, scaled by the weight of its equipped
 * items.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace VikingAI.Tactics
{
    /// <summary>
    /// Target environmental cover state (foliage density, firelight/time of day, stealth).
    /// </summary>
    public sealed class TargetCoverState
    {
        public float FoliageConcealment;
        /// <summary>
        /// The field defaults are the values a caller sees before the first sample fills them in.
        /// </summary>
        public float IlluminationFactor = 1f;
        public float AcousticRadius = 5f;
        /// <summary>
        /// -999 makes the first GetOrSample call sample immediately.
        /// </summary>
        public float LastSampleTime = -999f;
    }

    /// <summary>
    /// Samples active target environmental cover and acoustic signature.
    /// </summary>
    public static class EnvironmentCoverSampler
    {
        /// <summary>
        /// A weak table, so cover state disappears with its character.
        /// </summary>
        private static readonly ConditionalWeakTable<Character, TargetCoverState> _states = new ConditionalWeakTable<Character, TargetCoverState>();
        /// <summary>
        /// Zero means not resolved yet. The mask is built on first use.
        /// </summary>
        private static int _shadowLayerMask;
        /// <summary>
        /// The overlap buffer is shared by all callers. Hits beyond 48 are dropped.
        /// </summary>
        private static readonly Collider[] _overlapBuffer = new Collider[48];

        public static TargetCoverState GetOrSample(Character target)
        {
            if (!_states.TryGetValue(target, out var state))
            {
                state = new TargetCoverState();
                _states.Add(target, state);
            }

            float now = Time.time;
            // Calls within 0.25 seconds return the cached state unchanged.
            if (now - state.LastSampleTime >= 0.25f)
            {
                state.LastSampleTime = now;
                UpdateTargetCover(target, state);
            }

            return state;
        }

        private static void UpdateTargetCover(Character target, TargetCoverState state)
        {
            if (_shadowLayerMask == 0)
            {
                _shadowLayerMask = LayerMask.GetMask("terrain", "Default", "static_solid", "piece", "piece_nonsolid");
            }

            Vector3 tPos = target.GetCenterPoint();

            // 1. Global Illumination Factor (Time of Day + Nearby Fire Sources)
            float illum = 1f;
            if (EnvMan.instance != null)
            {
                // Night gives 0.42, afternoon 0.82, and any other time keeps 1. Without an EnvMan
                // the factor stays 1.
                if (EnvMan.IsNight()) illum = 0.42f;
                else if (EnvMan.IsAfternoon()) illum = 0.82f;
            }

            // 2. Sun/Moon shadow occlusion raycast
            var sun = RenderSettings.sun;
            if (sun != null)
            {
                Vector3 toSun = -sun.transform.forward;
                // The sun check only runs when the sun is above the horizon by a small margin.
                // Otherwise the raycast would point into the ground.
                if (toSun.y > 0.05f)
                {
                    // Any hit within 80 m counts as shade. Example: 0.42 at night × 0.65 gives
                    // 0.273.
                    if (Physics.Raycast(tPos, toSun, out _, 80f, _shadowLayerMask))
                    {
                        illum *= 0.65f;
                    }
                }
            }

            // 3. Nearby high-priority Fireplaces (within 9m light radius bonus)
            foreach (var fire in Core.PieceRegistry.Fireplaces)
            {
                if (fire == null || !fire.IsBurning()) continue;
                float d2 = (fire.transform.position - tPos).sqrMagnitude;
                if (d2 < 81f)
                {
                    // The bonus falls off linearly. A fire at 4.5 m adds (1 − 0.5) × 0.55 = 0.275.
                    // Several fires add up, capped at 1.25.
                    float proximityBonus = (1f - Mathf.Sqrt(d2) / 9f) * 0.55f;
                    illum = Mathf.Min(1.25f, illum + proximityBonus);
                }
            }
            // The final value is kept between 0.2 and 1.25.
            state.IlluminationFactor = Mathf.Clamp(illum, 0.2f, 1.25f);

            // 4. Foliage Concealment (OverlapSphere for bush/shrub interactions)
            float foliage = 0f;
            // This reuses the shadow layer mask, so foliage on any other layer is not found.
            int fHits = Physics.OverlapSphereNonAlloc(tPos, 1.85f, _overlapBuffer, _shadowLayerMask);
            // Only the first 12 hits are checked, in whatever order the physics query returns
            // them.
            int fCount = Mathf.Min(fHits, 12);
            for (int f = 0; f < fCount; f++)
            {
                var col = _overlapBuffer[f];
                if (col == null) continue;
                if (IsFoliageColliderName(col.gameObject.name))
                {
                    // The first foliage match decides the value: 0.48 when crouching and 0.22
                    // otherwise. More bushes do not add to it.
                    foliage = target.IsCrouching() ? 0.48f : 0.22f;
                    break;
                }
            }
            state.FoliageConcealment = foliage;

            // 5. Target Stealth Kinematics & Acoustics
            float equippedWeightSum = 0f;
            if (target is Humanoid humanoid)
            {
                var inv = humanoid.GetInventory();
                if (inv != null)
                {
                    var items = inv.GetAllItems();
                    for (int i = 0; i < items.Count; i++)
                    {
                        var it = items[i];
                        if (it != null && it.m_equipped && it.m_shared != null)
                            equippedWeightSum += it.GetWeight(-1);
                    }
                }
            }
            // Equipped weight up to 8 adds nothing, and 44 or more gives the full 1.45. Example:
            // 26 gives (18 / 36) × 0.45 + 1 = 1.225.
            float loadFactor = 1f + Mathf.Clamp01((equippedWeightSum - 8f) / 36f) * 0.45f;

            Vector3 velocity = target.GetVelocity();
            velocity.y = 0f;
            float speed = velocity.magnitude;

            // Cases are checked in order. Attacking wins even when standing still, and standing
            // still wins over crouching.
            float acRadius;
            if (target.InAttack())
            {
                acRadius = 18f;
            }
            else if (speed < 0.25f)
            {
                acRadius = 0.5f;
            }
            else if (target.IsCrouching())
            {
                acRadius = 2.2f * loadFactor;
            }
            else if (target.IsRunning() || speed > 5f)
            {
                // Example: a runner carrying 26 weight gets 14 × 1.225 = 17.15.
                acRadius = 14f * loadFactor;
            }
            else
            {
                acRadius = 6.5f * loadFactor;
            }
            // The game's own noise range sets a floor, so a loud target is never reported quieter
            // than 35% of that range.
            state.AcousticRadius = Mathf.Max(acRadius, target.GetNoiseRange() * 0.35f);
        }

        /// <summary>
        /// Case-insensitive substring match, so a name such as "bush_small" also counts.
        /// </summary>
        private static bool IsFoliageColliderName(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            return name.IndexOf("Bush", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("Shrub", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("Fern", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("Raspberry", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("Blueberry", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("Cloudberry", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("Sapling", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("Thistle", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
