/*
 * Brain module for melee pack creatures. It takes over when the target is out of reach above them,
 * or when they were refused an attack token. EvaluateUtility filters out agents that are not
 * hunting, ranged attackers and profiles without tokens; it also requests the token itself. Tick
 * moves the agent toward its slot on the flanking ring while keeping it turned toward the target.
 * The game's MoveTo and HavePath are called through reflection.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using VikingAI.Profiles;
using VikingAI.Telemetry;

namespace VikingAI.Tactics
{
    /// <summary>
    /// Modular packaged behavioral tick executing anti-perch pathing and flanking ring movement.
    /// </summary>
    public sealed class PackFlankBrainModule : IAIBrainModule
    {
        public string Id => "VikingAI.PackFlankAndAntiPerch";
        /// <summary>
        /// Harmony looks these up once. If either is not found, the related step is skipped: Tick
        /// returns false without MoveTo, and the elevated-target check is bypassed without
        /// HavePath.
        /// </summary>
        private static readonly MethodInfo _moveToMethod = AccessTools.Method(typeof(BaseAI), "MoveTo");
        private static readonly MethodInfo _havePathMethod = AccessTools.Method(typeof(BaseAI), "HavePath");

        public float EvaluateUtility(BaseAI ai, Character character, AgentBehaviorProfile profile)
        {
            if (ai is not MonsterAI mai) return 0f;
            var target = mai.GetTargetCreature();
            if (target == null || target.IsDead() || !ai.IsAlerted()) return 0f;

            // Leave Bows / Ranged threats alone
            if (character is Humanoid h)
            {
                var wep = h.GetCurrentWeapon();
                // Weapons with an AI attack range above 5 are treated as ranged, and the module
                // scores 0 for them.
                if (wep != null && wep.m_shared != null && wep.m_shared.m_aiAttackRange > 5f) return 0f;
            }

            // Force pathing up for elevated targets
            if (target.transform.position.y - character.transform.position.y > 2.2f)
            {
                // 75 outranks the 70 given for having no token. If the target is more than 2.2 m
                // above and no path reaches it, this module wins even for agents that do not use
                // tokens.
                if (_havePathMethod != null && !(bool)_havePathMethod.Invoke(ai, new object[] { target.transform.position })) return 75f;
            }

            if (!profile.UsePackAttackTokens) return 0f;

            // Evaluating utility claims or renews the token as a side effect, so a holder stays a
            // holder as long as this runs each tick.
            bool hasToken = CombatPackCoordinator.RequestOrHoldAttackToken(character, profile, target);
            if (NavDebugOverlay.IsModeActive(DebugDrawMode.Tokens))
                NavDebugOverlay.AddLabel(character.GetTopPoint() + Vector3.up * 0.25f, hasToken ? "[TOKEN: ENGAGE]" : "[FLANKING RING]", hasToken ? Color.green : Color.cyan);

            // A token holder scores 0 so other behaviour handles the actual attack. Only agents
            // refused a token are sent to the ring.
            return hasToken ? 0f : 70f;
        }

        public bool Tick(BaseAI ai, Character character, AgentBehaviorProfile profile, float dt)
        {
            if (ai is not MonsterAI mai || _moveToMethod == null) return false;
            var target = mai.GetTargetCreature();
            if (target == null) return false;

            Vector3 toTarget = target.transform.position - character.transform.position;
            toTarget.y = 0f;
            Vector3 lookDir = toTarget.sqrMagnitude > 0.01f ? toTarget.normalized : character.transform.forward;
            // The locomotion patches read this override while MoveTo runs. The finally block
            // clears it even if a reflected call throws, so it cannot leak into other agents'
            // moves.
            Patches.LocomotionPatches.ActiveLookDirOverride = lookDir;
            try
            {
                Vector3 flankPos = CombatPackCoordinator.GetFlankingRingPosition(character, target);
                // 1.1 m arrival tolerance: inside it the agent stops and turns toward the target
                // instead of moving.
                if (Utils.DistanceXZ(character.transform.position, flankPos) > 1.1f)
                {
                    _moveToMethod.Invoke(ai, new object[] { dt, flankPos, 0.5f, false });
                }
                else
                {
                    ai.StopMoving();
                    ai.LookTowards(lookDir);
                }
            }
            finally
            {
                Patches.LocomotionPatches.ActiveLookDirOverride = null;
            }
            // Returns true on both branches, so the pipeline treats the tick as handled.
            return true;
        }
    }
}
