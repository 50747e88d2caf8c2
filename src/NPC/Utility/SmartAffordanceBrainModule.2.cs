using HarmonyLib;
using UnityEngine;
using VikingAI.NPC.Affordances;
using VikingAI.Profiles;
using VikingAI.Tactics;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace VikingAI.NPC.Utility
{
    /// <summary>
    /// Brain module that lets an idle agent select, reserve and perform nearby affordance work.
    /// </summary>
    public sealed class SmartAffordanceBrainModule : IAIBrainModule
    {
        public string Id => "VikingAI.SmartAffordanceWork";

        private sealed class AgentWorkState
        {
            public AffordanceCandidate CurrentCandidate;
            public bool HasActiveTask;
            public float WorkProgressSeconds;
            public float NextScanTime;
        }

        /// <summary>
        /// Per-agent work cache keyed by the Character instance with automatic GC tracking via ConditionalWeakTable.
        /// </summary>
        private static readonly ConditionalWeakTable<Character, AgentWorkState> _workStates
            = new ConditionalWeakTable<Character, AgentWorkState>();

        // Cached MethodInfo references for BaseAI movement helpers
        private static readonly MethodInfo _moveToMethod = AccessTools.Method(typeof(BaseAI), "MoveTo");
        private static readonly MethodInfo _lookAtMethod = AccessTools.Method(typeof(BaseAI), "LookAt");

        public float EvaluateUtility(BaseAI ai, Character character, AgentBehaviorProfile profile)
        {
            // Gate 0: Mod Profile & Role gates
            if (profile.Roles == AgentRoles.None)
                return 0f;

            // Alerted agents score zero so combat modules win; an active task is not cancelled
            // here, only outscored.
            if (ai.IsAlerted())
                return 0f;

            // If the character is Humanoid-based NPC running classic Monster AI, check monster specific constraints
            if (ai is MonsterAI monsterAI)
            {
                if (monsterAI.GetTargetCreature() != null)
                    return 0f;

                GameObject followTarget = monsterAI.GetFollowTarget();
                // A follower farther than 6.5 m from its leader scores zero so it catches up
                // before taking work.
                if (followTarget != null && Vector3.Distance(followTarget.transform.position, character.transform.position) > 6.5f)
                    return 0f;
            }

            // Look up or construct per-agent work state instance from the conditional table
            AgentWorkState state;
            // ConditionalWeakTable has no indexer-set, and Add throws on a duplicate key, so the
            // lookup must come first; the entry is dropped once the Character is collected.
            if (!_workStates.TryGetValue(character, out state))
            {
                state = new AgentWorkState();
                _workStates.Add(character, state);
            }

            float now = Time.time;

            // PRIORITY 1: If already working on an active target, lock utility score high (35f)
            if (state.HasActiveTask)
            {
                // A destroyed Unity component compares equal to null here, so a despawned target
                // ends the task before it scores again.
                if (state.CurrentCandidate.TargetComponent == null ||
                    AffordanceRegistry.IsReservedByOther(state.CurrentCandidate.TargetComponent, character))
                {
                    // Lost the reservation or target was destroyed; yield
                    state.HasActiveTask = false;
                }
                else
                {
                    // Returning the same 35 as a fresh pick keeps the module selected for the
                    // whole task instead of being re-scored each evaluation.
                    return 35.0f;
                }
            }

            // PRIORITY 2: Throttle target selection scan (calculate at most once every 2.5 seconds)
            if (now < state.NextScanTime)
                return 0f;

            // The next scan time is pushed back even when no task is found, so a failed scan costs
            // one search per 2.5 s per agent.
            state.NextScanTime = now + 2.5f;

            if (AffordanceRegistry.TrySelectBestTask(character, profile, 28f, out AffordanceCandidate bestCandidate))
            {
                // The 15 s claim covers the walk to the target; Tick renews it for 10 s on every
                // call while the task lasts.
                if (AffordanceRegistry.TryReserve(bestCandidate.TargetComponent, character, 15f))
                {
                    state.CurrentCandidate = bestCandidate;
                    state.HasActiveTask = true;
                    state.WorkProgressSeconds = 0f;
                    return 35.0f;
                }
            }

            return 0f;
        }

        public bool Tick(BaseAI ai, Character character, AgentBehaviorProfile profile, float dt)
        {
            // False means this module has no task to run, either because the agent was never
            // scored or because its task ended.
            if (!_workStates.TryGetValue(character, out AgentWorkState state) || !state.HasActiveTask)
                return false;

            AffordanceCandidate cand = state.CurrentCandidate;
            if (cand.TargetComponent == null)
            {
                state.HasActiveTask = false;
                return false;
            }

            // Keep the reservation alive while working
            AffordanceRegistry.TryReserve(cand.TargetComponent, character, 10.0f);

            // Phase A: If not within 2.1m of interaction point, continue navigating via MoveTo
            if (Utils.DistanceXZ(character.transform.position, cand.InteractionPoint) > 2.1f)
            {
                // MoveTo(float dt, Vector3 point, float dist, bool run)
                _moveToMethod?.Invoke(ai, new object[] { dt, cand.InteractionPoint, 1.5f, false });
                // Returning true while walking keeps the module in control; work progress only
                // accrues once within 2.1 m.
                return true;
            }

            // Phase B: Face target and perform smooth working loop
            ai.StopMoving();
            // LookAt and MoveTo are called by reflection; if either lookup failed the call is
            // skipped and only facing or movement is lost.
            _lookAtMethod?.Invoke(ai, new object[] { cand.InteractionPoint });

            state.WorkProgressSeconds += dt;
            // Progress counts only time spent within range, so a WorkDurationSeconds of 0
            // completes on the first tick in range.
            if (state.WorkProgressSeconds >= cand.WorkDurationSeconds)
            {
                // Resolve and execute the specific provider work output
                IAffordanceProvider provider = AffordanceRegistry.GetProvider(cand.ProviderId);
                // An unknown ProviderId does no work, but the reservation is still released and
                // the task still ends.
                provider?.CompleteInteraction(character, profile, in cand);

                // Release and conclude working loop
                AffordanceRegistry.ReleaseReservation(cand.TargetComponent, character);
                state.HasActiveTask = false;
                // This 2 s cooldown overwrites the 2.5 s scan throttle, so the next search can
                // come sooner after finishing than after a failed scan.
                state.NextScanTime = Time.time + 2.0f; // Cooldown for scanner evaluation
            }

            return true;
        }
    }
}
