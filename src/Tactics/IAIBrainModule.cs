using VikingAI.Profiles;

namespace VikingAI.Tactics
{
    /// <summary>
    /// One behaviour module of the brain pipeline; the one with the highest positive utility runs.
    /// </summary>
    public interface IAIBrainModule
    {
        string Id { get; }
        float EvaluateUtility(BaseAI ai, Character character, AgentBehaviorProfile profile);
        /// <summary>
        /// Returns true when the game's own AI update is to be skipped this frame.
        /// </summary>
        bool Tick(BaseAI ai, Character character, AgentBehaviorProfile profile, float dt);
    }
}
