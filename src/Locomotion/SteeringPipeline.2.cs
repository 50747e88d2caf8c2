/*
 * Runs every registered steering contributor in list order against one shared ContextSteeringMap,
 * then resolves the map into a single direction; if the mod or context steering is disabled, the
 * desired direction is returned unchanged. It also places followers in a fan behind their leader
 * using the character grid, and computes an emergency sideways step away from a close or
 * approaching player. The map and the peer list are static and reused, so each call overwrites the
 * previous call's data.
 */
using System.Collections.Generic;
using UnityEngine;
using VikingAI.Configuration;
using VikingAI.Core;
using VikingAI.FlowField;
using VikingAI.Profiles;
using VikingAI.Telemetry;

namespace VikingAI.Locomotion
{
    /// <summary>
    /// Stateless evaluator that runs ordered steering layers and outputs the final combined movement vector.
    /// </summary>
    public static class SteeringPipeline
    {
        /// <summary>
        /// The initial list runs in the order written here and is only sorted by Priority once
        /// RegisterContributor is called.
        /// </summary>
        private static readonly List<ISteeringContributor> _contributors = new List<ISteeringContributor>
        {
            new PathAndFlowSteeringContributor(),
            new NeighborSeparationContributor(),
            new ObstacleWhiskerContributor(),
            new HazardAvoidanceContributor(),
            new PlayerYieldContributor()
        };

        private static readonly ContextSteeringMap _sharedMap = new ContextSteeringMap();
        private static readonly List<Character> _formationPeers = new List<Character>(16);

        /// <summary>
        /// Replaces any contributor with the same Id, then re-sorts so lower Priority values run
        /// first; List.Sort is not stable, so contributors with equal priorities may swap places.
        /// </summary>
        public static void RegisterContributor(ISteeringContributor contributor)
        {
            if (contributor == null) return;
            _contributors.RemoveAll(c => c.Id == contributor.Id);
            _contributors.Add(contributor);
            _contributors.Sort((a, b) => a.Priority.CompareTo(b.Priority));
        }

        /// <summary>
        /// Combines all steering layers over a desired direction to calculate the final movement vector.
        /// </summary>
        public static Vector3 Evaluate(Character agent, AgentBehaviorProfile profile, Vector3 desiredDir)
        {
            if (!ModConfig.ModEnabled.Value || !ModConfig.EnableContextSteering.Value) return desiredDir;

            // The map is shared across agents, so it must be emptied before each evaluation.
            _sharedMap.Clear();

            for (int i = 0; i < _contributors.Count; i++)
            {
                _contributors[i].Evaluate(agent, profile, desiredDir, _sharedMap);
            }

            Vector3 resolvedDir = _sharedMap.ResolveBestVector(desiredDir);

            if (NavDebugOverlay.IsModeActive(DebugDrawMode.Steering))
            {
                Vector3 origin = agent.transform.position + Vector3.up * 1.1f;
                for (int d = 0; d < ContextSteeringMap.RayCount; d++)
                {
                    Vector3 dir = ContextSteeringMap.Directions[d];
                    float interest = _sharedMap.Interest[d];
                    float danger = _sharedMap.Danger[d];

                    // For each ray, danger takes precedence over interest in the debug draw, and
                    // the cyan line shows the resolved direction.
                    if (danger > 0.05f)
                    {
                        NavDebugOverlay.AddLine(origin, origin + dir * (danger * 1.4f), Color.red);
                    }
                    else if (interest > 0.05f)
                    {
                        NavDebugOverlay.AddLine(origin, origin + dir * (interest * 1.2f), Color.green);
                    }
                }
                NavDebugOverlay.AddLine(origin, origin + resolvedDir * 1.8f, Color.cyan);
            }

            return resolvedDir;
        }

        /// <summary>
        /// Calculates a coordinated follower slot in a fan behind the leader's facing direction.
        /// </summary>
        public static Vector3 ComputeFollowerSlotPosition(Character follower, GameObject leaderObj)
        {
            Transform leaderTransform = leaderObj.transform;
            Vector3 leaderPos = leaderTransform.position;
            Vector3 leaderForward = leaderTransform.forward;
            leaderForward.y = 0f;
            if (leaderForward.sqrMagnitude < 0.01f) leaderForward = Vector3.forward;
            leaderForward.Normalize();

            _formationPeers.Clear();
            // Only characters within 24 units of the leader can count toward the slot rank.
            SpatialCharacterGrid.QueryRadius(leaderPos, 24f, _formationPeers, null);

            int slotIndex = 0;
            int followerId = follower.GetInstanceID();
            // The slot index is the number of other followers of the same leader with a lower
            // instance ID, so each follower gets a distinct, stable rank without sharing any
            // state.
            for (int i = 0; i < _formationPeers.Count; i++)
            {
                Character peer = _formationPeers[i];
                if (peer == null || peer == follower) continue;

                if (peer.GetBaseAI() is MonsterAI peerAI && peerAI.GetFollowTarget() == leaderObj)
                {
                    if (peer.GetInstanceID() < followerId)
                    {
                        slotIndex++;
                    }
                }
            }

            // Slots alternate sides and move outward in pairs: slot 0 is tier 1 on the left at 180
            // - 46 = 134 degrees; slot 1 is at 226; slot 2 is tier 2 at 180 - 60 = 120 with radius
            // 4.2. From tier 4 the side angle caps at 75 degrees.
            int bearingTier = (slotIndex / 2) + 1;
            int sideSign = (slotIndex % 2 == 0) ? -1 : 1;
            float angleOffset = 180f + (sideSign * Mathf.Min(75f, 32f + bearingTier * 14f));
            // Followers with a radius above 0.5 are pushed out by the excess, so larger bodies
            // keep their clearance.
            float slotRadius = 2.6f + (bearingTier - 1) * 1.6f + Mathf.Max(0f, follower.GetRadius() - 0.5f);

            Quaternion offsetRot = Quaternion.Euler(0f, angleOffset, 0f);
            // The yaw is applied to the leader's flattened forward, so 180 degrees lies directly
            // behind the leader.
            Vector3 offsetVector = (offsetRot * leaderForward) * slotRadius;

            return leaderPos + offsetVector;
        }

        /// <summary>
        /// Fallback emergency step when fully blocked. Evaluates opposite lateral directions relative to player movement.
        /// </summary>
        public static bool TryGetPlayerYieldStep(Character agent, AgentBehaviorProfile profile, out Vector3 yieldDir)
        {
            yieldDir = Vector3.zero;
            if (!ModConfig.ModEnabled.Value || !ModConfig.EnablePlayerYieldOnApproach.Value || !profile.YieldToPlayers) return false;

            Player nearest = Player.GetClosestPlayer(agent.transform.position, 2.4f);
            if (nearest == null) return false;

            Vector3 fromPlayer = agent.transform.position - nearest.transform.position;
            fromPlayer.y = 0f;
            float fromPlayerMag = fromPlayer.magnitude;
            if (fromPlayerMag < 0.05f || fromPlayerMag > 2.2f) return false;

            Vector3 playerVel = nearest.GetVelocity();
            playerVel.y = 0f;
            // Counts as approaching when the player's speed is above 0.5 and their heading is
            // within about 69 degrees (cosine 0.35) of the line to the agent.
            bool playerMovingTowards = playerVel.sqrMagnitude > 0.25f && Vector3.Dot(playerVel.normalized, fromPlayer / fromPlayerMag) > 0.35f;

            // A player who is standing or passing by only triggers a step when closer than 1.35
            // units.
            if (!playerMovingTowards && fromPlayerMag > 1.35f) return false;

            Vector3 dir = fromPlayer / fromPlayerMag;
            // up × dir gives a horizontal perpendicular; it is flipped when the player is moving
            // that way, so the agent steps opposite to the player's sideways motion.
            Vector3 right = Vector3.Cross(Vector3.up, dir);
            if (playerVel.sqrMagnitude > 0.1f && Vector3.Dot(right, playerVel) > 0f) right = -right;

            // Weights 0.55 away and 0.85 sideways give a step about 57 degrees off the direct away
            // line.
            yieldDir = (dir * 0.55f + right * 0.85f).normalized;
            return true;
        }
    }
}
