/*
 * Tracks a static list of work-target providers and a map from each target component to the agent
 * holding it until a game-time deadline. The static constructor registers five built-in providers,
 * and a later registration replaces any provider with the same Id. TrySelectBestTask asks each
 * provider that matches the agent's roles for its best candidate, and keeps the highest-scoring
 * one that no other agent holds. Callers then claim that target with TryReserve, extend the claim
 * by calling TryReserve again, and free it with ReleaseReservation. Expired entries and entries
 * whose holder is dead are removed lazily inside IsReservedByOther, not on a timer.
 */
using UnityEngine;
using VikingAI.Api;
using VikingAI.Profiles;
using System.Collections.Generic;

namespace VikingAI.NPC.Affordances
{
    /// <summary>
    /// Central registry managing all affordance providers and time-limited
    /// target reservations.
    /// </summary>
    public static class AffordanceRegistry
    {
        private static readonly List<IAffordanceProvider> _providers;
        /// <summary>
        /// Keyed by component reference. An entry stays until its holder releases it, or until a
        /// lookup finds it expired or finds its holder gone.
        /// </summary>
        private static readonly Dictionary<Component, Reservation> _reservations;

        private struct Reservation
        {
            public Character Holder;
            /// <summary>
            /// An absolute Time.time value in seconds, not a duration.
            /// </summary>
            public float ExpiresAtTime;
        }

        static AffordanceRegistry()
        {
            _providers = new List<IAffordanceProvider>(8);
            _reservations = new Dictionary<Component, Reservation>(32);

            // Register standard first-party settlement role providers
            RegisterProvider(new SmelterAffordanceProvider());
            RegisterProvider(new FireplaceAffordanceProvider());
            RegisterProvider(new RepairPieceAffordanceProvider());
            RegisterProvider(new HarvestPickableAffordanceProvider());
            RegisterProvider(new LeisureChairAffordanceProvider());
        }

        public static void RegisterProvider(IAffordanceProvider provider)
        {
            if (provider == null) return;
            // Removing by Id first keeps at most one provider per Id. The replacement is added at
            // the end, so it moves to the back of the scan order.
            _providers.RemoveAll(p => p.Id == provider.Id);
            _providers.Add(provider);
        }

        public static IAffordanceProvider GetProvider(string id)
        {
            for (int i = 0; i < _providers.Count; i++)
            {
                if (_providers[i].Id == id)
                    return _providers[i];
            }
            return null;
        }

        /// <summary>
        /// Checks if a workbench, structure, or pickable resource is reserved by another VikingAI agent.
        /// </summary>
        public static bool IsReservedByOther(Component target, Character requester)
        {
            // A null target counts as reserved, so selection skips it.
            if (target == null) return true;
            if (_reservations.TryGetValue(target, out Reservation res))
            {
                // This query also deletes stale entries: a missing or dead holder, or a passed
                // deadline.
                if (res.Holder == null || res.Holder.IsDead() || Time.time > res.ExpiresAtTime)
                {
                    _reservations.Remove(target);
                    return false;
                }
                // The requester's own reservation does not block it, which lets an agent call
                // TryReserve again to extend its hold.
                return res.Holder != requester; // reserved by someone else
            }
            return false;
        }

        public static bool TryReserve(Component target, Character holder, float durationSeconds = 12f)
        {
            if (target == null || IsReservedByOther(target, holder))
                return false;

            // This overwrites unconditionally, so for the current holder it just pushes the
            // deadline out. For example, a call at Time.time 100 with the default 12 s holds the
            // target until 112.
            _reservations[target] = new Reservation
            {
                Holder = holder,
                ExpiresAtTime = Time.time + durationSeconds
            };
            return true;
        }

        public static void ReleaseReservation(Component target, Character holder)
        {
            if (target == null) return;
            if (_reservations.TryGetValue(target, out Reservation res))
            {
                // Only the holder can release. A call from any other character leaves the entry in
                // place.
                if (res.Holder == holder)
                {
                    _reservations.Remove(target);
                }
            }
        }

        /// <summary>
        /// Scans all registered providers matching the agent's roles and returns the
        /// unreserved candidate with the highest utility score.
        /// </summary>
        public static bool TrySelectBestTask(Character agent, AgentBehaviorProfile profile, float searchRadius, out AffordanceCandidate bestCandidate)
        {
            bestCandidate = default;
            if (profile.Roles == AgentRoles.None)
                return false;

            // A candidate must score strictly above 0.01, so zero-utility work never wins. The bar
            // then rises to each accepted score.
            float highestUtility = 0.01f; // Minimum threshold
            bool found = false;

            for (int i = 0; i < _providers.Count; i++)
            {
                var provider = _providers[i];
                // RequiredRole None accepts any role. Otherwise the agent's role flags must share
                // at least one bit with the provider's.
                if (provider.RequiredRole == AgentRoles.None || (profile.Roles & provider.RequiredRole) != 0)
                {
                    if (provider.TryFindBestCandidate(agent, profile, searchRadius, out AffordanceCandidate candidate))
                    {
                        // The comparison is strict, so on a tie the earlier provider's candidate
                        // is kept. The reservation lookup runs only for candidates that already
                        // beat the current best.
                        if (candidate.UtilityScore > highestUtility && !IsReservedByOther(candidate.TargetComponent, agent))
                        {
                            highestUtility = candidate.UtilityScore;
                            bestCandidate = candidate;
                            found = true;
                        }
                    }
                }
            }

            return found;
        }

        public static void DrawDebugTelemetry()
        {
            if (!Telemetry.NavDebugOverlay.IsModeActive(Telemetry.DebugDrawMode.Affordances))
                return;

            float now = Time.time;
            foreach (var kvp in _reservations)
            {
                // Invalid or expired entries are skipped here, not removed. IsReservedByOther
                // prunes them later.
                if (kvp.Key == null || kvp.Value.Holder == null || now > kvp.Value.ExpiresAtTime)
                    continue;

                Vector3 labelPos = kvp.Key.transform.position + Vector3.up * 1.25f;
                Telemetry.NavDebugOverlay.AddLabel(labelPos, $"[Reserved: {kvp.Value.Holder.m_name}]", Color.magenta);
                Telemetry.NavDebugOverlay.AddLine(kvp.Value.Holder.GetCenterPoint(), labelPos, Color.magenta);
            }
        }
    }
}
