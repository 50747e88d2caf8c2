using VikingAI.Profiles;

namespace VikingAI.Tactics
{
    /// <summary>
    /// Adds its score for a candidate target; the coordinator sums every registered scorer.
    /// </summary>
    public interface ITargetScorer
    {
        string Id { get; }
        float ScoreTarget(BaseAI ai, Character agent, AgentBehaviorProfile profile, Character candidateTarget);
    }
}
