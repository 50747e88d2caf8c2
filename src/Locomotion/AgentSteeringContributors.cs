/*
 * Three steering contributors fill a ContextSteeringMap for one agent: path following and pack
 * flow add interest, while nearby creatures and whisker raycasts add danger. Their priorities are
 * 10, 20 and 30. Because interest and danger each keep the per-ray maximum, the order in which
 * these three run does not change the resulting map.
 */
using UnityEngine;
using System.Collections.Generic;
using VikingAI.Core;
using VikingAI.Profiles;
using VikingAI.FlowField;
using VikingAI.Configuration;

namespace VikingAI.Locomotion
{
    public sealed class PathAndFlowSteeringContributor : ISteeringContributor
    {
        public string Id => "VikingAI.PathAndFlow";
        public int Priority => 10;

        /// <summary>
        /// The path direction gets full weight with falloff -0.2, so rays up to about 100 degrees
        /// off it still get some interest. The flow field is sampled only when the profile uses
        /// pack attack tokens, the agent's AI is a MonsterAI, and that AI has a target. At weight
        /// 0.45 the flow only lifts rays whose path interest is lower.
        /// </summary>
        public void Evaluate(Character agent, AgentBehaviorProfile profile, Vector3 desiredMoveDir, ContextSteeringMap map)
        {
            // Base path target interest
            map.AddDirectionalInterest(desiredMoveDir, 1.0f, -0.2f);

            // Pack flow integration
            if (profile.UsePackAttackTokens)
            {
                var monster = agent.GetBaseAI() as MonsterAI;
                if (monster != null)
                {
                    var target = monster.GetTargetCreature();
                    if (target != null)
                    {
                        var tff = TacticalFlowField.GetOrUpdateForTarget(target);
                        if (tff.TrySampleFlow(agent.transform.position, out Vector3 flow))
                        {
                            map.AddDirectionalInterest(flow, 0.45f, 0f);
                        }
                    }
                }
            }
        }
    }

    public sealed class NeighborSeparationContributor : ISteeringContributor
    {
        public string Id => "VikingAI.NeighborSeparation";
        public int Priority => 20;

        /// <summary>
        /// Buffer reused by every call, cleared before each grid query.
        /// </summary>
        private static readonly List<Character> _neighbors = new List<Character>(16);

        /// <summary>
        /// Each non-player neighbour closer than both radii plus 0.35 m adds danger toward itself,
        /// falling linearly from 0.85 at zero distance to nothing at that gap. Radii under 0.45
        /// count as 0.45. For two agents of radius 0.5 the gap is 1.35 m, and at 0.675 m apart the
        /// strength is 0.425.
        /// </summary>
        public void Evaluate(Character agent, AgentBehaviorProfile profile, Vector3 desiredMoveDir, ContextSteeringMap map)
        {
            if (!ModConfig.EnableCrowdSeparation.Value) return;

            float radius = Mathf.Max(0.45f, agent.GetRadius());
            float separationRadius = radius * 3.2f;
            Vector3 pos = agent.transform.position;

            _neighbors.Clear();
            SpatialCharacterGrid.QueryRadius(pos, separationRadius, _neighbors, agent);

            for (int i = 0; i < _neighbors.Count; i++)
            {
                var other = _neighbors[i];
                if (other == null || other is Player) continue;

                Vector3 toNeighbor = other.transform.position - pos;
                toNeighbor.y = 0f;
                float dist = toNeighbor.magnitude;

                float combinedRadius = radius + Mathf.Max(0.45f, other.GetRadius()) + 0.35f;
                if (dist > 0.01f && dist < combinedRadius)
                {
                    float strength = Mathf.Clamp01(1f - (dist / combinedRadius)) * 0.85f;
                    // Dividing by dist normalises the direction; the 0.01 lower bound above keeps
                    // dist from being zero.
                    map.AddDirectionalDanger(toNeighbor / dist, strength, 0.25f);
                }
            }
        }
    }

    public sealed class ObstacleWhiskerContributor : ISteeringContributor
    {
        public string Id => "VikingAI.ObstacleWhisker";
        public int Priority => 30;

        /// <summary>
        /// Casts two 1.4 m rays from 0.85 m above the agent's position, 30 degrees to either side
        /// of the flattened desired direction. When that direction is near zero, the agent's facing
        /// is used instead.
        /// </summary>
        public void Evaluate(Character agent, AgentBehaviorProfile profile, Vector3 desiredMoveDir, ContextSteeringMap map)
        {
            if (Pathfinding.instance == null) return;

            int mask = Pathfinding.instance.m_layers.value;
            Vector3 origin = agent.transform.position + Vector3.up * 0.85f;
            Vector3 fwd = desiredMoveDir;
            fwd.y = 0f;

            if (fwd.sqrMagnitude < 0.01f)
                fwd = agent.transform.forward;

            fwd.Normalize();

            Vector3 leftWhisker = Quaternion.Euler(0f, -30f, 0f) * fwd;
            Vector3 rightWhisker = Quaternion.Euler(0f, 30f, 0f) * fwd;

            ProbeWhisker(origin, leftWhisker, 1.4f, mask, map);
            ProbeWhisker(origin, rightWhisker, 1.4f, mask, map);
        }

        private static void ProbeWhisker(Vector3 origin, Vector3 dir, float length, int mask, ContextSteeringMap map)
        {
            // A hit 0.7 m away gives (1 - 0.5) * 0.75 = 0.375 danger, spread with cosine 0.5 to
            // rays up to 60 degrees off the whisker. Door colliders add nothing, so a closed door
            // does not push the agent aside.
            if (Physics.Raycast(origin, dir, out var hit, length, mask))
            {
                if (hit.collider != null && hit.collider.GetComponentInParent<Door>() != null)
                    return;

                float strength = 1f - (hit.distance / length);
                map.AddDirectionalDanger(dir, strength * 0.75f, 0.5f);
            }
        }
    }
}
