using UnityEngine;
using VikingAI.Profiles;

namespace VikingAI.NPC.Affordances
{
    /// <summary>
    /// Finds work of one kind near an agent and completes it once the agent has worked there.
    /// </summary>
    public interface IAffordanceProvider
    {
        string Id { get; }
        /// <summary>
        /// Roles that may take this work; None lets every role take it.
        /// </summary>
        NpcRoleFlags RequiredRole { get; }
        bool TryFindBestCandidate(Character agent, AgentBehaviorProfile profile, float searchRadius, out AffordanceCandidate candidate);
        void CompleteInteraction(Character agent, AgentBehaviorProfile profile, in AffordanceCandidate candidate);
    }

    /// <summary>
    /// One piece of work offered by a provider.
    /// </summary>
    public struct AffordanceCandidate
    {
        public string ProviderId;
        public Component TargetComponent;
        public Vector3 InteractionPoint;
        public float UtilityScore;
        public string AnimationTrigger;
        public float WorkDurationSeconds;
    }
}
