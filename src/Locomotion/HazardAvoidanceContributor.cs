/*
 * For each registered fireplace that is burning and within 3 units horizontally, adds danger in
 * its direction to the shared steering map, stronger the closer the agent is. Every registered
 * fireplace is checked on every call.
 */
using UnityEngine;
using VikingAI.Core;
using VikingAI.Profiles;

namespace VikingAI.Locomotion
{
    /// <summary>
    /// Pushes steering away from burning fireplaces.
    /// </summary>
    public sealed class HazardAvoidanceContributor : ISteeringContributor
    {
        public string Id => "VikingAI.HazardAvoidance";
        public int Priority => 40;

        public void Evaluate(Character agent, AgentBehaviorProfile profile, Vector3 desiredMoveDir, ContextSteeringMap map)
        {
            var agentPos = agent.transform.position;

            // Burning fireplaces
            foreach (Fireplace fire in PieceRegistry.Fireplaces)
            {
                if (fire == null || !fire.IsBurning()) continue;
                Vector3 delta = fire.transform.position - agentPos;
                delta.y = 0f;
                float d2 = delta.sqrMagnitude;
                // The lower bound skips fires under the agent, avoiding division by a near-zero
                // distance.
                if (d2 < 9f && d2 > 0.01f)
                {
                    float dist = Mathf.Sqrt(d2);
                    // Threat falls linearly with distance: at 1.5 units it is (1 - 0.5) * 0.95 =
                    // 0.475, and it nears 0.95 right next to the fire.
                    float threat = Mathf.Clamp01(1f - (dist / 3f)) * 0.95f;
                    map.AddDirectionalDanger(delta / dist, threat, 0.2f);
                }
            }
        }
    }
}
