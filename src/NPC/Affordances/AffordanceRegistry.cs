/*
 * Chooses work targets for agents that have roles, and keeps short-lived reservations so two
 * agents don't go for the same target. Each provider scans for its own best candidate, and
 * TrySelectBestTask keeps the highest-scoring one whose target isn't reserved by someone else.
 * Selection doesn't reserve anything: the caller claims the target with TryReserve and frees it
 * with ReleaseReservation. A reservation also lapses when it expires or when its holder dies or is
 * destroyed.
 */
using System.Collections.Generic;
using UnityEngine;
using VikingAI.Profiles;

namespace VikingAI.NPC.Affordances;

public static class AffordanceRegistry
{
    private static readonly List<IAffordanceProvider> _providers = new List<IAffordanceProvider>(8);
    /// <summary>
    /// Keyed by the target component, with one holder per target. Stale entries are removed lazily
    /// by IsReservedByOther, not by a timer.
    /// </summary>
    private static readonly Dictionary<Component, Reservation> _reservations = new Dictionary<Component, Reservation>(32);

    private struct Reservation
    {
        public Character? Holder;
        public float ExpiresAtTime;
    }

    static AffordanceRegistry()
    {
        RegisterProvider(new SmelterAffordanceProvider());
        RegisterProvider(new FireplaceAffordanceProvider());
        RegisterProvider(new RepairPieceAffordanceProvider());
        RegisterProvider(new HarvestPickableAffordanceProvider());
        RegisterProvider(new LeisureChairAffordanceProvider());
    }

    public static void RegisterProvider(IAffordanceProvider provider)
    {
        if (provider == null)
        {
            return;
        }

        _providers.RemoveAll(p => p.Id == provider.Id);
        _providers.Add(provider);
    }

    public static IAffordanceProvider? GetProvider(string id)
    {
        for (int i = 0; i < _providers.Count; i++)
        {
            if (_providers[i].Id == id)
            {
                return _providers[i];
            }
        }
        return null;
    }

    public static bool IsReservedByOther(Component? target, Character? requester)
    {
        if (target == null)
        {
            // A null target counts as unavailable, so it is never selected or reserved.
            return true;
        }

        if (!_reservations.TryGetValue(target, out Reservation r))
        {
            return false;
        }

        // Auto-cleanup expired or dead holders
        if (r.Holder == null || r.Holder.IsDead() || Time.time > r.ExpiresAtTime)
        {
            _reservations.Remove(target);
            return false;
        }

        // The holder itself is not blocked, which lets an agent renew its own claim.
        return r.Holder != requester;
    }

    public static bool TryReserve(Component? target, Character? holder, float durationSeconds = 12.0f)
    {
        if (target == null || IsReservedByOther(target, holder))
        {
            return false;
        }

        // Overwrites an expired entry or the caller's own and restarts the timer. Reserving at
        // Time.time 100 with the default 12 s gives an expiry of 112, after which the next check
        // removes the entry.
        _reservations[target] = new Reservation
        {
            Holder = holder,
            ExpiresAtTime = Time.time + durationSeconds
        };
        return true;
    }

    public static void ReleaseReservation(Component? target, Character? holder)
    {
        if (target == null)
        {
            return;
        }

        if (_reservations.TryGetValue(target, out Reservation r))
        {
            // Only the holder can release; a call from another character leaves the reservation in
            // place.
            if (r.Holder == holder)
            {
                _reservations.Remove(target);
            }
        }
    }

    public static bool TrySelectBestTask(Character agent, AgentBehaviorProfile profile, float searchRadius, out AffordanceCandidate bestCandidate)
    {
        bestCandidate = default;

        if (profile.Roles == NpcRoleFlags.None)
        {
            return false;
        }

        // Candidates must score strictly above 0.01, and because the comparison is strict, ties
        // keep the earlier provider.
        float maxUtility = 0.01f;
        bool found = false;

        for (int i = 0; i < _providers.Count; i++)
        {
            IAffordanceProvider provider = _providers[i];

            // Filter by role
            if (provider.RequiredRole != NpcRoleFlags.None && (profile.Roles & provider.RequiredRole) == 0)
            {
                continue;
            }

            // Run scan
            if (provider.TryFindBestCandidate(agent, profile, searchRadius, out AffordanceCandidate candidate))
            {
                if (candidate.UtilityScore > maxUtility)
                {
                    // The reservation check runs only for a candidate that would become the new
                    // best. A reserved candidate is dropped, and that provider offers no
                    // alternative.
                    if (IsReservedByOther(candidate.TargetComponent, agent))
                    {
                        continue;
                    }

                    maxUtility = candidate.UtilityScore;
                    bestCandidate = candidate;
                    found = true;
                }
            }
        }

        return found;
    }

    public static void DrawDebugTelemetry()
    {
        if (!Telemetry.NavDebugOverlay.IsModeActive(Telemetry.DebugDrawMode.Affordances))
        {
            return;
        }

        float now = Time.time;
        foreach (var kvp in _reservations)
        {
            Component? targetComp = kvp.Key;
            Reservation res = kvp.Value;

            // Expired entries are skipped rather than removed, because the dictionary cannot be
            // changed while it is being enumerated.
            if (targetComp == null || res.Holder == null || now > res.ExpiresAtTime)
            {
                continue;
            }

            Vector3 pos = targetComp.transform.position + Vector3.up * 1.25f;
            Telemetry.NavDebugOverlay.AddLabel(pos, $"[Reserved: {res.Holder.m_name}]", Color.magenta);
            Telemetry.NavDebugOverlay.AddLine(res.Holder.GetCenterPoint(), pos, Color.magenta);
        }
    }
}
