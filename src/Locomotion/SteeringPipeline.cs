/*
 * Blends several steering influences into one move direction for an agent. Each
 * ISteeringContributor writes interest and danger weights into one shared ContextSteeringMap;
 * SteeringPipeline.Evaluate clears the map, runs the contributors in ascending Priority order and
 * asks the map for the best vector. The map and all query buffers are static, so only one
 * evaluation may run at a time. SteeringPipeline also computes formation slots behind a leader and
 * a sidestep for moving out of an approaching player's way. The debug overlay can draw the map's
 * per-direction weights and the result.
 */
using System.Collections.Generic;
using UnityEngine;
using VikingAI.Configuration;
using VikingAI.Core;
using VikingAI.Profiles;
using VikingAI.FlowField;
using VikingAI.Telemetry;

namespace VikingAI.Locomotion
{
    public sealed class PathAndFlowSteeringContributor : ISteeringContributor
    {
        public string Id => "VikingAI.PathAndFlow";
        public int Priority => 10;

        /// <summary>
        /// Always adds interest along the desired direction. Profiles using pack-attack tokens
        /// whose MonsterAI has a target creature also get a weaker pull along that target's flow
        /// field, sampled at the agent's position; no pull is added when sampling fails.
        /// </summary>
        public void Evaluate(Character agent, AgentBehaviorProfile profile, Vector3 desiredMoveDir, ContextSteeringMap map)
        {
            map.AddDirectionalInterest(desiredMoveDir, 1.0f, -0.2f);

            if (profile.UsePackAttackTokens && agent.GetBaseAI() is MonsterAI monsterAI)
            {
                Character target = monsterAI.GetTargetCreature();
                if (target != null)
                {
                    TacticalFlowField flow = TacticalFlowField.GetOrUpdateForTarget(target);
                    if (flow.TrySampleFlow(agent.transform.position, out Vector3 flowDir))
                    {
                        map.AddDirectionalInterest(flowDir, 0.45f, 0.0f);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Pushes agents apart by adding danger toward each non-player neighbour that is closer than
    /// the sum of both radii plus a 0.35 m gap. Players are ignored here.
    /// </summary>
    public sealed class NeighborSeparationContributor : ISteeringContributor
    {
        private static readonly List<Character> _neighbors = new List<Character>(16);
        public string Id => "VikingAI.NeighborSeparation";
        public int Priority => 20;

        public void Evaluate(Character agent, AgentBehaviorProfile profile, Vector3 desiredMoveDir, ContextSteeringMap map)
        {
            if (!ModConfig.EnableCrowdSeparation.Value) return;

            // Each radius is floored at 0.45 m, and neighbours are gathered within 3.2 times the
            // agent's radius, excluding the agent itself.
            float radius = Mathf.Max(0.45f, agent.GetRadius());
            float separationRadius = radius * 3.2f;
            Vector3 pos = agent.transform.position;

            _neighbors.Clear();
            SpatialCharacterGrid.QueryRadius(pos, separationRadius, _neighbors, agent);

            for (int i = 0; i < _neighbors.Count; i++)
            {
                Character neighbor = _neighbors[i];
                if (neighbor == null || neighbor is Player) continue;

                // This vector points toward the neighbour, so the danger
                // discourages moving that way.
                Vector3 toNeighbor = neighbor.transform.position - pos;
                toNeighbor.y = 0f;
                float dist = toNeighbor.magnitude;
                float minDist = radius + Mathf.Max(0.45f, neighbor.GetRadius()) + 0.35f;

                // Agents less than 0.01 m apart add nothing, which avoids a division by zero.
                if (dist > 0.01f && dist < minDist)
                {
                    // Danger falls linearly to zero at minDist and is capped at 0.85. For example,
                    // with both radii 0.5, minDist is 1.35, and at 0.675 m the scale is 0.5 × 0.85
                    // = 0.425.
                    float scale = Mathf.Clamp01(1f - (dist / minDist)) * 0.85f;
                    map.AddDirectionalDanger(toNeighbor / dist, scale, 0.25f);
                }
            }
        }
    }

    public sealed class ObstacleWhiskerContributor : ISteeringContributor
    {
        /// <summary>
        /// Computed once on first use; 0 marks it as not yet set.
        /// </summary>
        private static int _obstacleMask = 0;

        public string Id => "VikingAI.ObstacleWhisker";
        public int Priority => 30;

        /// <summary>
        /// Fans seven sphere casts symmetrically around the flattened desired direction, at 0 and
        /// ±22.5, ±45 and ±70 degrees, each shorter and thinner toward the sides. The agent's
        /// facing is used when the desired direction is near zero. The length is at least 2 m; for
        /// example, a radius of 0.6 gives 2.28 m, and a radius of 0.5 gives 2.0 m.
        /// </summary>
        public void Evaluate(Character agent, AgentBehaviorProfile profile, Vector3 desiredMoveDir, ContextSteeringMap map)
        {
            if (_obstacleMask == 0)
                _obstacleMask = LayerMask.GetMask("piece", "Default", "static_solid", "Default_small", "terrain");

            float radius = Mathf.Max(0.35f, agent.GetRadius());
            Vector3 origin = agent.transform.position + Vector3.up * 0.85f;
            Vector3 forward = desiredMoveDir;
            forward.y = 0f;
            if (forward.sqrMagnitude < 0.01f) forward = agent.transform.forward;
            forward.Normalize();

            float length = Mathf.Max(2.0f, radius * 3.8f);

            // Three primary intervals
            ProbeSphereWhisker(agent, origin, forward, length, radius * 0.55f, _obstacleMask, profile, map);
            ProbeSphereWhisker(agent, origin, Quaternion.Euler(0f, -22.5f, 0f) * forward, length * 0.9f, radius * 0.50f, _obstacleMask, profile, map);
            ProbeSphereWhisker(agent, origin, Quaternion.Euler(0f, 22.5f, 0f) * forward, length * 0.9f, radius * 0.50f, _obstacleMask, profile, map);

            // Extended peripheral feelers
            ProbeSphereWhisker(agent, origin, Quaternion.Euler(0f, -45f, 0f) * forward, length * 0.75f, radius * 0.45f, _obstacleMask, profile, map);
            ProbeSphereWhisker(agent, origin, Quaternion.Euler(0f, 45f, 0f) * forward, length * 0.75f, radius * 0.45f, _obstacleMask, profile, map);
            ProbeSphereWhisker(agent, origin, Quaternion.Euler(0f, -70f, 0f) * forward, length * 0.6f, radius * 0.40f, _obstacleMask, profile, map);
            ProbeSphereWhisker(agent, origin, Quaternion.Euler(0f, 70f, 0f) * forward, length * 0.6f, radius * 0.40f, _obstacleMask, profile, map);
        }

        /// <summary>
        /// Adds danger along the probed direction, weighted by how near the hit is: a hit at half
        /// the length gives 0.5 × 0.95 = 0.475. The agent's own colliders are ignored.
        /// </summary>
        private static void ProbeSphereWhisker(Character agent, Vector3 origin, Vector3 dir, float length, float radius, int mask, AgentBehaviorProfile profile, ContextSteeringMap map)
        {
            if (Physics.SphereCast(origin, radius, dir, out RaycastHit hit, length, mask))
            {
                if (hit.collider == null || hit.collider.transform.IsChildOf(agent.transform))
                    return;

                // Door hits are skipped only for agents that can open doors; other agents steer
                // around doors like any obstacle.
                if (profile.CanOpenDoors && hit.collider.GetComponentInParent<Door>() != null)
                    return; // Doors handled by DoorTraversalController; stay fluid, do not force physics avoidance

                // A normal with y above 0.65 is tilted less than about 49.5 degrees from
                // horizontal. Together with a hit point well below the probe origin, this marks
                // the ground rather than an obstacle.
                if (hit.point.y < origin.y - 0.55f && hit.normal.y > 0.65f)
                    return; // Terrain/floor surface

                float weight = Mathf.Clamp01(1f - (hit.distance / length));
                map.AddDirectionalDanger(dir, weight * 0.95f, 0.35f);
            }
        }
    }

    /// <summary>
    /// Adds danger toward each burning fireplace within 3 m on the flat, falling linearly to zero
    /// at 3 m and capped at 0.95. For example, a fire at 1.5 m gives 0.475.
    /// </summary>
    public sealed class HazardAvoidanceContributor : ISteeringContributor
    {
        private static readonly List<Fireplace> _nearbyFireplaces = new List<Fireplace>(8);
        public string Id => "VikingAI.HazardAvoidance";
        public int Priority => 40;

        public void Evaluate(Character agent, AgentBehaviorProfile profile, Vector3 desiredMoveDir, ContextSteeringMap map)
        {
            Vector3 pos = agent.transform.position;
            _nearbyFireplaces.Clear();
            PieceRegistry.QueryFireplacesInRadius(pos, 3.5f, _nearbyFireplaces);
            
            for (int i = 0; i < _nearbyFireplaces.Count; i++)
            {
                Fireplace fire = _nearbyFireplaces[i];
                if (fire == null || !fire.IsBurning()) continue;

                Vector3 toFire = fire.transform.position - pos;
                toFire.y = 0f;
                float distSqr = toFire.sqrMagnitude;
                // The 3.5 m query is coarse; 9 is the square of the real 3 m cutoff, and
                // near-coincident fires are skipped to avoid dividing by zero.
                if (distSqr < 9f && distSqr > 0.01f)
                {
                    float dist = Mathf.Sqrt(distSqr);
                    float scale = Mathf.Clamp01(1f - (dist / 3.0f)) * 0.95f;
                    map.AddDirectionalDanger(toFire / dist, scale, 0.20f);
                }
            }
        }
    }

    /// <summary>
    /// Adds a fixed 0.9 danger toward the closest player within 2.6 m on the flat, when both the
    /// config option and the profile allow yielding.
    /// </summary>
    public sealed class PlayerYieldContributor : ISteeringContributor
    {
        public string Id => "VikingAI.PlayerYield";
        public int Priority => 50;

        public void Evaluate(Character agent, AgentBehaviorProfile profile, Vector3 desiredMoveDir, ContextSteeringMap map)
        {
            if (!ModConfig.EnablePlayerYieldOnApproach.Value || !profile.YieldToPlayers) return;

            Player closest = Player.GetClosestPlayer(agent.transform.position, 2.8f);
            if (closest == null) return;

            Vector3 toPlayer = closest.transform.position - agent.transform.position;
            toPlayer.y = 0f;
            float dist = toPlayer.magnitude;
            if (dist < 0.05f || dist > 2.6f) return;

            map.AddDirectionalDanger(toPlayer / dist, 0.9f, 0.25f);
        }
    }

    public static class SteeringPipeline
    {
        /// <summary>
        /// The defaults are listed in ascending Priority order, which RegisterContributor keeps by
        /// re-sorting.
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
        /// Replaces any contributor with the same Id, then sorts by Priority. List.Sort is not
        /// stable, so contributors with equal priorities may run in either order.
        /// </summary>
        public static void RegisterContributor(ISteeringContributor contributor)
        {
            if (contributor == null) return;
            _contributors.RemoveAll(c => c.Id == contributor.Id);
            _contributors.Add(contributor);
            _contributors.Sort((a, b) => a.Priority.CompareTo(b.Priority));
        }

        public static Vector3 Evaluate(Character agent, AgentBehaviorProfile profile, Vector3 desiredDir)
        {
            // When the mod or context steering is disabled, the desired direction passes through
            // unchanged.
            if (!ModConfig.ModEnabled.Value || !ModConfig.EnableContextSteering.Value)
                return desiredDir;

            _sharedMap.Clear();

            for (int i = 0; i < _contributors.Count; i++)
            {
                _contributors[i].Evaluate(agent, profile, desiredDir, _sharedMap);
            }

            Vector3 result = _sharedMap.ResolveBestVector(desiredDir);

            // Draws one line per map direction, red for danger above 0.05 (danger wins over
            // interest), otherwise green for interest, and cyan for the resolved vector.
            if (NavDebugOverlay.IsModeActive(DebugDrawMode.Steering))
            {
                Vector3 agentPos = agent.transform.position + Vector3.up * 1.1f;
                for (int i = 0; i < ContextSteeringMap.RayCount; i++)
                {
                    Vector3 dir = ContextSteeringMap.Directions[i];
                    float interest = _sharedMap.Interest[i];
                    float danger = _sharedMap.Danger[i];

                    if (danger > 0.05f)
                    {
                        NavDebugOverlay.AddLine(agentPos, agentPos + dir * (danger * 1.4f), Color.red);
                    }
                    else if (interest > 0.05f)
                    {
                        NavDebugOverlay.AddLine(agentPos, agentPos + dir * (interest * 1.2f), Color.green);
                    }
                }
                NavDebugOverlay.AddLine(agentPos, agentPos + (result * 1.8f), Color.cyan);
            }

            return result;
        }

        /// <summary>
        /// Gives each follower a distinct index without shared state: the number of other
        /// characters within 24 m of the leader that follow the same leader and have a smaller
        /// instance ID. Followers beyond 24 m are not counted, so indices can shift as they move.
        /// </summary>
        public static Vector3 ComputeFollowerSlotPosition(Character follower, GameObject leaderObj)
        {
            Transform tr = leaderObj.transform;
            Vector3 leaderPos = tr.position;
            Vector3 forward = tr.forward;
            forward.y = 0f;
            // Falls back to world +Z when the leader's flattened forward is near zero.
            if (forward.sqrMagnitude < 0.01f) forward = Vector3.forward; else forward.Normalize();

            _formationPeers.Clear();
            SpatialCharacterGrid.QueryRadius(leaderPos, 24f, _formationPeers, null);

            int peerIndex = 0;
            int followerInstanceId = follower.GetInstanceID();

            for (int i = 0; i < _formationPeers.Count; i++)
            {
                Character peer = _formationPeers[i];
                if (peer == null || peer == follower) continue;
                if (peer.GetBaseAI() is MonsterAI peerAi && peerAi.GetFollowTarget() == leaderObj)
                {
                    if (peer.GetInstanceID() < followerInstanceId)
                        peerIndex++;
                }
            }

            // Two followers share each rank, with even indices on one side and odd indices on the
            // other. For example, index 0 gives rank 1 at an angle of 180 − 46 = 134 degrees and a
            // distance of 2.6 m, and index 3 gives rank 2 at 180 + 60 = 240 degrees and 4.2 m.
            // From rank 4 on, the angle offset is capped at 75.
            int rank = peerIndex / 2 + 1;
            int side = (peerIndex % 2 == 0) ? -1 : 1;

            float angleOffset = 180f + side * Mathf.Min(75f, 32f + rank * 14f);
            // Followers with a radius above 0.5 m are pushed back by the excess.
            float backDistance = 2.6f + (rank - 1) * 1.6f + Mathf.Max(0f, follower.GetRadius() - 0.5f);

            Vector3 offset = (Quaternion.Euler(0f, angleOffset, 0f) * forward) * backDistance;
            return leaderPos + offset;
        }

        /// <summary>
        /// Returns a sidestep when the closest player is within 2.2 m on the flat. If the player is
        /// moving faster than 0.5 m/s and heading within about 69.5 degrees of the agent, the
        /// approach counts as intentional; otherwise the agent only yields inside 1.35 m.
        /// </summary>
        public static bool TryGetPlayerYieldStep(Character agent, AgentBehaviorProfile profile, out Vector3 yieldDir)
        {
            yieldDir = Vector3.zero;
            if (!ModConfig.ModEnabled.Value || !ModConfig.EnablePlayerYieldOnApproach.Value || !profile.YieldToPlayers)
                return false;

            Player closest = Player.GetClosestPlayer(agent.transform.position, 2.4f);
            if (closest == null) return false;

            Vector3 toAgent = agent.transform.position - closest.transform.position;
            toAgent.y = 0f;
            float dist = toAgent.magnitude;
            if (dist < 0.05f || dist > 2.2f) return false;

            Vector3 playerVel = closest.GetVelocity();
            playerVel.y = 0f;
            bool intentional = playerVel.sqrMagnitude > 0.25f && Vector3.Dot(playerVel.normalized, toAgent / dist) > 0.35f;

            if (!intentional && dist > 1.35f)
                return false;

            Vector3 awayDir = toAgent / dist;
            // The strafe direction is flipped so the agent steps against the player's sideways
            // motion. For example, with away = +Z, strafe is +X; if the player moves along +X,
            // strafe becomes −X, and the result normalizes to about (−0.84, 0, 0.54).
            Vector3 strafe = Vector3.Cross(Vector3.up, awayDir);
            if (playerVel.sqrMagnitude > 0.1f && Vector3.Dot(strafe, playerVel) > 0f)
                strafe = -strafe;

            yieldDir = (awayDir * 0.55f + strafe * 0.85f).normalized;
            return true;
        }
    }
}
