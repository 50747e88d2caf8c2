/*
 * When both the config switch and the profile allow yielding, adds a fixed danger of 0.9 toward
 * the closest player within horizontal reach, so the combined steering turns away from that
 * player.
 */
using UnityEngine;
using VikingAI.Configuration;
using VikingAI.Core;
using VikingAI.Profiles;

namespace VikingAI.Locomotion
{
    /// <summary>
    /// Pushes steering sideways when a player intersects the agent's path to gracefully yield space.
    /// </summary>
    public sealed class PlayerYieldContributor : ISteeringContributor
    {
        public string Id => "VikingAI.PlayerYield";
        public int Priority => 50;

        public void Evaluate(Character agent, AgentBehaviorProfile profile, Vector3 desiredMoveDir, ContextSteeringMap map)
        {
            if (!ModConfig.EnablePlayerYieldOnApproach.Value || !profile.YieldToPlayers)
            {
                return;
            }

            Player nearest = Player.GetClosestPlayer(agent.transform.position, 2.8f);
            if (nearest == null)
            {
                return;
            }

            Vector3 toPlayer = nearest.transform.position - agent.transform.position;
            toPlayer.y = 0f;
            float toPlayerMag = toPlayer.magnitude;
            // Uses horizontal distance only; nearly coincident players are skipped to avoid
            // dividing by almost zero, and anything past 2.6 units is ignored.
            if (toPlayerMag < 0.05f || toPlayerMag > 2.6f)
            {
                return;
            }

            map.AddDirectionalDanger(toPlayer / toPlayerMag, 0.9f, 0.25f);
        }
    }
}
