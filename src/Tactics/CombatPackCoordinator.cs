/*
 * Limits how many attackers engage one target at once and places the rest on a ring around it.
 * Attack tokens are kept per target with a weight and an expiry. Each request prunes dead or
 * expired holders, renews the caller's own token, grants a token within the configured weight
 * budget, or takes over an older token held by someone much farther away. Agents without a token
 * get a ring position instead, from GetFlankingRingPosition. Target scorers are summed separately
 * to rank candidate targets.
 */
using System.Collections.Generic;
using UnityEngine;
using VikingAI.Profiles;
using VikingAI.Configuration;

namespace VikingAI.Tactics
{
    /// <summary>
    /// Modular coordinator managing cooperative pack attack token flow and world-space flanking rings.
    /// </summary>
    public static class CombatPackCoordinator
    {
        /// <summary>
        /// GrantedAtTime guards against being taken over too soon. ExpiresAtTime is pushed 2.8
        /// seconds ahead on each renewal, so a holder that stops asking loses its token within 2.8
        /// seconds.
        /// </summary>
        private sealed class TokenAllocation { public Character Holder; public float Weight; public float GrantedAtTime; public float ExpiresAtTime; }
        /// <summary>
        /// The proximity scorer is present from the start. Registering a scorer with the same Id
        /// replaces it.
        /// </summary>
        private static readonly List<ITargetScorer> _scorers = new List<ITargetScorer> { new ProximityThreatScorer() };
        private static readonly Dictionary<Character, List<TokenAllocation>> _tokensByTarget = new Dictionary<Character, List<TokenAllocation>>(8);
        private static readonly List<Character> _nearbyPackTemp = new List<Character>(16);

        public static void RegisterTargetScorer(ITargetScorer scorer)
        {
            if (scorer == null) return;
            _scorers.RemoveAll(s => s.Id == scorer.Id);
            _scorers.Add(scorer);
        }

        public static float EvaluateTotalTargetScore(BaseAI ai, Character agent, AgentBehaviorProfile profile, Character candidate)
        {
            float total = 0f;
            for (int i = 0; i < _scorers.Count; i++)
            {
                total += _scorers[i].ScoreTarget(ai, agent, profile, candidate);
            }
            return total;
        }

        /// <summary>
        /// Returns true when the attacker may engage now. Agents whose profile does not use pack
        /// tokens always get true without taking a token.
        /// </summary>
        public static bool RequestOrHoldAttackToken(Character attacker, AgentBehaviorProfile profile, Character target)
        {
            if (!profile.UsePackAttackTokens) return true;

            float now = Time.time;
            if (!_tokensByTarget.TryGetValue(target, out var tokens))
            {
                tokens = new List<TokenAllocation>(6);
                _tokensByTarget[target] = tokens;
            }

            float totalActiveWeight = 0f;
            TokenAllocation attackerSlot = null;
            // The loop runs backwards so RemoveAt does not skip the next entry. The attacker's own
            // weight is left out of the total, so renewing never counts against itself.
            for (int i = tokens.Count - 1; i >= 0; i--)
            {
                var t = tokens[i];
                if (t.Holder == null || t.Holder.IsDead() || now > t.ExpiresAtTime)
                {
                    tokens.RemoveAt(i);
                    continue;
                }
                if (t.Holder == attacker) attackerSlot = t;
                else totalActiveWeight += t.Weight;
            }

            if (attackerSlot != null)
            {
                attackerSlot.ExpiresAtTime = now + 2.8f;
                return true;
            }

            float limit = ModConfig.MaxSimultaneousAttackTokens.Value;
            float myWeight = Mathf.Max(0.5f, profile.AttackTokenWeight);
            // Example with the default limit of 3: two holders of weight 1 plus a new attacker of
            // weight 1 gives 3, which is within 3.01, so the token is granted. A new attacker of
            // weight 1.5 would bring the total to 3.5 and be refused. The 0.01 slack absorbs float
            // error, and an empty list always grants.
            if (totalActiveWeight + myWeight <= limit + 0.01f || tokens.Count == 0)
            {
                tokens.Add(new TokenAllocation { Holder = attacker, Weight = myWeight, GrantedAtTime = now, ExpiresAtTime = now + 2.8f });
                return true;
            }

            // Preemption check for much closer agents
            float distMe = (attacker.transform.position - target.transform.position).sqrMagnitude;
            for (int i = 0; i < tokens.Count; i++)
            {
                var t = tokens[i];
                // Tokens younger than 1.8 seconds cannot be taken over, which stops two agents
                // swapping a token every frame.
                if (now - t.GrantedAtTime < 1.8f) continue;
                float distTok = (t.Holder.transform.position - target.transform.position).sqrMagnitude;
                // Both values are squared distances, so the margin of 9 is in square metres.
                // Example: a newcomer at 2 m (4) against a holder at 4 m (16) gives 13 < 16, so
                // the newcomer takes over. The displaced holder's next request finds no slot and
                // falls back to the weight check.
                if (distMe + 9f < distTok)
                {
                    tokens[i] = new TokenAllocation { Holder = attacker, Weight = myWeight, GrantedAtTime = now, ExpiresAtTime = now + 2.8f };
                    return true;
                }
            }

            return false;
        }

        public static Vector3 GetFlankingRingPosition(Character attacker, Character target)
        {
            Vector3 targetPos = target.transform.position;
            _nearbyPackTemp.Clear();
            // The 18 m query around the target collects every nearby character, not only
            // attackers.
            Core.SpatialCharacterGrid.QueryRadius(targetPos, 18f, _nearbyPackTemp, target);

            // Rank is the number of nearby characters with a lower instance ID. This gives each
            // agent a stable slot without storing any assignment.
            int packRank = 0;
            int myId = attacker.GetInstanceID();
            for (int i = 0; i < _nearbyPackTemp.Count; i++)
            {
                var ch = _nearbyPackTemp[i];
                if (ch != null && ch != attacker && ch.GetInstanceID() < myId)
                    packRank++;
            }

            // 45-degree angular spacing between multiple attackers
            float baseAngle = (packRank % 8) * 45f;
            // A sway of up to ±22 degrees. Each rank has a different phase, so neighbours do not
            // move in step.
            float oscillation = Mathf.Sin((Time.time * 0.65f) + (packRank * 1.3f)) * 22f;
            float finalDeg = (baseAngle + oscillation) * Mathf.Deg2Rad;

            // Integer division: ranks 0 to 7 share the innermost ring, and rank 9 gets 4.4 + 1 ×
            // 1.5 plus the target's radius.
            float radius = 4.4f + (packRank / 8) * 1.5f + target.GetRadius();
            // Sin drives X and Cos drives Z, so 0 degrees points along world +Z from the target.
            return targetPos + new Vector3(Mathf.Sin(finalDeg) * radius, 0f, Mathf.Cos(finalDeg) * radius);
        }
    }
}
