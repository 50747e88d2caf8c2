/*
 * Runs affordance work for NPCs that have roles, as one brain module. EvaluateUtility picks and
 * reserves a task and reports its priority; Tick walks the agent to the task, works for the task's
 * duration and completes it through its provider. Both methods share a per-character
 * AgentWorkState, so Tick does nothing until EvaluateUtility has created and activated a task.
 * Reservations in AffordanceRegistry are taken at selection, renewed on every Tick and released on
 * completion, and registry scans are throttled by a per-agent timer.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
using VikingAI.NPC.Affordances;
using VikingAI.Profiles;
using VikingAI.Tactics;
using VikingAI.Core;

namespace VikingAI.NPC.Utility
{
    /// <summary>
    /// Generic, extensible smart affordance work processor.
    /// Queries all active providers for contextual works matching NPC profile roles,
    /// reserves target components to prevent concurrent bottlenecks, and drives
    /// locomotion to the optimal interaction point.
    /// </summary>
    public sealed class SmartAffordanceBrainModule : IAIBrainModule
    {
        public string Id => "VikingAI.SmartAffordanceWork";

        /// <summary>
        /// Holds one agent's task progress. HasActiveTask gates both methods, and NextScanTime
        /// throttles registry scans in Time.time seconds.
        /// </summary>
        private sealed class AgentWorkState
        {
            public AffordanceCandidate CurrentCandidate;
            public bool HasActiveTask;
            public float WorkProgressSeconds;
            public float NextScanTime;
        }

        /// <summary>
        /// Keyed weakly by Character, so an agent's state disappears together with the Character
        /// and needs no explicit cleanup.
        /// </summary>
        private static readonly ConditionalWeakTable<Character, AgentWorkState> _workStates =
            new ConditionalWeakTable<Character, AgentWorkState>();

        public float EvaluateUtility(BaseAI ai, Character character, AgentBehaviorProfile profile)
        {
            // No specialized roles -> no affordance behavior
            if (profile.Roles == NpcRoleFlags.None) return 0f;

            // High alert safety: if NPC is combat-alerted, yield immediately
            if (ai.IsAlerted()) return 0f;

            // If NPC is actively fighting a hostile target, yield
            if (ai is MonsterAI monster)
            {
                // Any current target creature blocks work, even when the agent is not alerted.
                if (monster.GetTargetCreature() != null)
                    return 0f;

                // If following someone, stay close: only seek works within 6.5m of the follow target
                var followTarget = monster.GetFollowTarget();
                // This compares the NPC's own distance to its follow target: at 7 m it returns 0,
                // and at 5 m it continues to the task checks.
                if (followTarget != null && Vector3.Distance(followTarget.transform.position, character.transform.position) > 6.5f)
                    return 0f;
            }

            // State is created lazily, on the first evaluation that passes the gates above.
            if (!_workStates.TryGetValue(character, out var state))
            {
                state = new AgentWorkState();
                _workStates.Add(character, state);
            }

            float now = Time.time;

            // If already executing a task, evaluate whether we should continue
            if (state.HasActiveTask)
            {
                // Check if the target node is still available/reserved by us
                if (state.CurrentCandidate.TargetComponent == null ||
                    AffordanceRegistry.IsReservedByOther(state.CurrentCandidate.TargetComponent, character))
                {
                    // A destroyed target, or a reservation held by another agent, drops the task.
                    // The method then falls through to a fresh scan if the throttle allows one.
                    state.HasActiveTask = false;
                }
                else
                {
                    // We are locked in work: high utility to maintain continuity
                    return 35f;
                }
            }

            // Throttle scanning intervals to minimize performance impact
            if (now < state.NextScanTime) return 0f;
            // The timer is set before scanning, so a failed scan also waits. A fruitless scan at
            // 10.0 s blocks the next one until 12.5 s.
            state.NextScanTime = now + 2.5f;

            // Scan for suitable affordance within 28m
            if (AffordanceRegistry.TrySelectBestTask(character, profile, 28f, out var newCandidate))
            {
                // The 15 s reservation covers the walk until Tick starts renewing it. A selected
                // task whose target cannot be reserved is ignored, and utility stays 0.
                if (AffordanceRegistry.TryReserve(newCandidate.TargetComponent, character, 15f))
                {
                    state.CurrentCandidate = newCandidate;
                    state.HasActiveTask = true;
                    state.WorkProgressSeconds = 0f;
                    return 35f; // Moderate priority (below immediate survival/combat but above idle/wandering)
                }
            }

            return 0f;
        }

        public bool Tick(BaseAI ai, Character character, AgentBehaviorProfile profile, float dt)
        {
            // Returning false lets the pipeline fall through to other behaviour when this agent
            // has no active task.
            if (!_workStates.TryGetValue(character, out var state) || !state.HasActiveTask)
                return false;

            var candidate = state.CurrentCandidate;
            if (candidate.TargetComponent == null)
            {
                state.HasActiveTask = false;
                return false;
            }

            // Refresh reservation lock
            AffordanceRegistry.TryReserve(candidate.TargetComponent, character, 10f);

            // The reservation line above renews it for 10 s on every tick. Distance is measured on
            // the XZ plane only, so height differences at the interaction point don't keep the
            // agent walking.
            float dist = Utils.DistanceXZ(character.transform.position, candidate.InteractionPoint);

            // Head to interaction point
            if (dist > 2.1f)
            {
                // Walk to position dynamically with 1.5m stopping distance
                AIMethodDelegates.MoveTo?.Invoke(ai, dt, candidate.InteractionPoint, 1.5f, false);
                // The 1.5 m stopping distance lies inside the 2.1 m arrival radius, so an agent
                // that halts at about 1.5 m enters the work phase on the next tick. Returning true
                // while walking keeps this module in control.
                return true;
            }

            // Arrived: Stop moving and look at target
            ai.StopMoving();
            // Work time accumulates only while the agent is in range. A 4 s task at dt 0.02
            // completes after 200 ticks; drifting out of range pauses the count but keeps it.
            AIMethodDelegates.LookAt?.Invoke(ai, candidate.InteractionPoint);

            // Accumulate work progress
            state.WorkProgressSeconds += dt;

            // Work complete!
            if (state.WorkProgressSeconds >= candidate.WorkDurationSeconds)
            {
                // The provider lookup may return null. In that case completion is skipped, but the
                // reservation is still released.
                var provider = AffordanceRegistry.GetProvider(candidate.ProviderId);
                provider?.CompleteInteraction(character, profile, candidate);

                AffordanceRegistry.ReleaseReservation(candidate.TargetComponent, character);

                // Clearing HasActiveTask makes the next EvaluateUtility scan again, once the 2 s
                // cooldown set below has passed.
                state.HasActiveTask = false;
                state.NextScanTime = Time.time + 2.0f; // Brief cooldown before looking for next work
            }

            return true;
        }
    }
}
