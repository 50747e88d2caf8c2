using UnityEngine;
using VikingAI.Profiles;

namespace VikingAI.Tactics
{
    /// <summary>
    /// Default target scorer favouring close, currently engaged and wounded targets.
    /// </summary>
    public sealed class ProximityThreatScorer : ITargetScorer
    {
        public string Id => "VikingAI.ProximityThreat";

        public float ScoreTarget(BaseAI ai, Character agent, AgentBehaviorProfile profile, Character candidateTarget)
        {
            // A large negative score keeps dead or missing targets below any live one, even after
            // other scorers add to it.
            if (candidateTarget == null || candidateTarget.IsDead()) return -1000f;

            float distance = Vector3.Distance(agent.transform.position, candidateTarget.transform.position);
            // Falls off linearly and reaches zero at 60 m; for example a target 20 m away scores
            // 40 before bonuses.
            float score = Mathf.Max(0f, 60f - distance);

            // Stick with the current target
            if (ai is MonsterAI monsterAI && monsterAI.GetTargetCreature() == candidateTarget)
                score += 12f;

            // Finish off wounded targets
            if (candidateTarget.GetHealthPercentage() < 0.25f)
                score += 8f;

            return score;
        }
    }
}
