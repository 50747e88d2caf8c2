/*
 * Traversal rules that each accept one kind of grid edge and set its cost multiplier; the solver
 * takes the cheapest rule that accepts. Plain steps of up to 0.65 in floor height belong to
 * GroundWalkRule and larger walkable ones to LedgeJumpRule. Water, doors and breakable cells have
 * their own rules.
 */
using PathAgentType = Pathfinding.AgentType;
using UnityEngine;
using VikingAI.Profiles;

namespace VikingAI.Navigation
{
    public sealed class GroundWalkRule : INavTraversalRule
    {
        public string Id => "VikingAI.GroundWalk";

        public bool TryEvaluateEdge(Character agent, AgentBehaviorProfile profile, in NavCell from, in NavCell to, float horizontalDistance, out float costMultiplier)
        {
            costMultiplier = 1.0f;
            // Doorways, destructible and water cells belong to their own rules and are rejected here.
            if (!to.IsWalkable || to.IsDoorway || to.IsDestructible || to.IsWater) return false;
            if (Mathf.Abs(to.FloorY - from.FloorY) > 0.65f) return false; // Disallow steep vertical steps via ground walk
            if ((to.Flags & NavSurfaceFlags.Hazard) != 0) costMultiplier = 8.0f; // Heavy penalty over lava/fire
            else if ((to.Flags & NavSurfaceFlags.SteepSlope) != 0) costMultiplier = 1.6f;
            // The multiplier stays 1 on ordinary walkable ground.
            return true;
        }
    }

    public sealed class WaterSwimRule : INavTraversalRule
    {
        public string Id => "VikingAI.WaterSwim";

        public bool TryEvaluateEdge(Character agent, AgentBehaviorProfile profile, in NavCell from, in NavCell to, float horizontalDistance, out float costMultiplier)
        {
            costMultiplier = 3.5f; // Water traversal is significantly slower and riskier
            if (!to.IsWater) return false;
            if (agent != null)
            {
                BaseAI ai = agent.GetBaseAI();
                // Agents whose path type is either no-swim humanoid type are refused; agents
                // without a BaseAI may swim.
                if (ai != null && (ai.m_pathAgentType == PathAgentType.HumanoidNoSwim || ai.m_pathAgentType == PathAgentType.HumanoidBigNoSwim))
                {
                    return false; // Non-swimming agents cannot use water edges
                }
            }
            return true;
        }
    }

    public sealed class DoorTraversalRule : INavTraversalRule
    {
        public string Id => "VikingAI.DoorTraversal";

        public bool TryEvaluateEdge(Character agent, AgentBehaviorProfile profile, in NavCell from, in NavCell to, float horizontalDistance, out float costMultiplier)
        {
            costMultiplier = 1.25f;
            if (!to.IsDoorway) return false;
            if (Mathf.Abs(to.FloorY - from.FloorY) > 1.2f) return false; // Door frames are short vertical transitions
            // Accepted only when the profile allows opening doors, and then at the 1.25
            // multiplier.
            return profile.CanOpenDoors;
        }
    }

    public sealed class LedgeJumpRule : INavTraversalRule
    {
        public string Id => "VikingAI.LedgeJump";

        public bool TryEvaluateEdge(Character agent, AgentBehaviorProfile profile, in NavCell from, in NavCell to, float horizontalDistance, out float costMultiplier)
        {
            costMultiplier = 2.0f;
            if (!to.IsWalkable) return false;
            float heightDelta = to.FloorY - from.FloorY;
            // Rises above 0.65 up to the profile's jump height cost 2.2, and drops past 0.65 down
            // to its drop limit cost 1.5. With MaxJumpUpHeight 1.5, a rise of 1.0 passes and a
            // rise of 2.0 fails.
            if (heightDelta > 0.65f && heightDelta <= profile.MaxJumpUpHeight)
            {
                costMultiplier = 2.2f;
                return true;
            }
            if (heightDelta < -0.65f && -heightDelta <= profile.MaxDropDownHeight)
            {
                costMultiplier = 1.5f;
                return true;
            }
            return false;
        }
    }

    public sealed class SiegeBreachRule : INavTraversalRule
    {
        public string Id => "VikingAI.SiegeBreach";

        public bool TryEvaluateEdge(Character agent, AgentBehaviorProfile profile, in NavCell from, in NavCell to, float horizontalDistance, out float costMultiplier)
        {
            costMultiplier = 1.0f;
            if (!profile.AllowSiegeBreachPathing) return false;
            // The step out of a breakable cell onto walkable ground beyond it: the way through once the wall is broken.
            if (!to.IsDestructible) return from.IsDestructible && to.IsWalkable && !to.IsDoorway && !to.IsWater;
            // The damage rate is floored at 5 per second, so a zero or negative estimate can't
            // produce an infinite or negative time.
            float dps = Mathf.Max(5f, profile.StructuralDpsEstimate);
            float timeToBreachSeconds = to.StructuralHp / dps;
            // Cost is 2.5 plus the breach time: 100 HP at an estimate of 2, floored to 5, takes 20
            // s and gives a multiplier of 22.5.
            costMultiplier = 2.5f + timeToBreachSeconds;
            return true;
        }
    }
}
