using UnityEngine;
using VikingAI.Profiles;

namespace VikingAI.Locomotion
{
    /// <summary>
    /// Writes interest and danger weights into the shared steering map; lower Priority runs first.
    /// </summary>
    public interface ISteeringContributor
    {
        string Id { get; }
        int Priority { get; }
        void Evaluate(Character agent, AgentBehaviorProfile profile, Vector3 desiredMoveDir, ContextSteeringMap map);
    }
}
