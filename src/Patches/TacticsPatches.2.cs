/*
 * Takes over sensing and the per-tick update of AI characters. Sight, hearing and combined sensing
 * queries are answered by SensoryMemoryController when it accepts the agent, and damage and nearby
 * projectile hits become memory notifications. The MonsterAI update prefix advances memory, then
 * lets BrainPipeline modules claim the tick in place of the game's update. The sensing prefixes
 * pass through to the original when the sensory engine is not used, and every prefix keeps the
 * original skipped when an earlier prefix already skipped it.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using VikingAI.Configuration;
using VikingAI.Profiles;
using VikingAI.Tactics;

namespace VikingAI.Patches
{
    /// <summary>
    /// Harmony interceptors for <see cref="BaseAI"/> tactical behavior.
    /// Routes senses through the sensory engine and runs the brain pipeline ahead of the default AI update.
    /// </summary>
    [HarmonyPatch]
    public static class TacticsPatches
    {
        /// <summary>
        /// Cached accessors for private BaseAI fields, shared by the prefixes below.
        /// </summary>
        private static readonly AccessTools.FieldRef<BaseAI, Character> _aiCharacter = AccessTools.FieldRefAccess<BaseAI, Character>("m_character");
        private static readonly AccessTools.FieldRef<BaseAI, ZNetView> _aiNView = AccessTools.FieldRefAccess<BaseAI, ZNetView>("m_nview");
        
        private static readonly MethodInfo _updateSleepMethod = AccessTools.Method(typeof(MonsterAI), "UpdateSleep");
        /// <summary>
        /// Resolved by name; UpdateAI calls it only when the lookup succeeded.
        /// </summary>
        private static readonly MethodInfo _updateTargetMethod = AccessTools.Method(typeof(MonsterAI), "UpdateTarget");

        [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.CanSeeTarget), new Type[] { typeof(Character) })]
        [HarmonyPrefix]
        private static bool BaseAI_CanSeeTarget_Prefix(BaseAI __instance, Character target, ref bool __result, bool __runOriginal)
        {
            if (!__runOriginal) return false;

            // The helper decides for each agent whether the engine applies and supplies the
            // character and profile used below. A null character falls back to the original check.
            if (SensoryMemoryController.ShouldUseSensoryEngine(__instance, out Character ch, out AgentBehaviorProfile profile))
            {
                if (ch != null)
                {
                    __result = SensoryMemoryController.EvaluateVisualStimulus(__instance, ch, profile, target);
                    return false;
                }
            }
            return true;
        }

        [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.CanHearTarget), new Type[] { typeof(Character) })]
        [HarmonyPrefix]
        private static bool BaseAI_CanHearTarget_Prefix(BaseAI __instance, Character target, ref bool __result, bool __runOriginal)
        {
            if (!__runOriginal) return false;

            if (SensoryMemoryController.ShouldUseSensoryEngine(__instance, out Character ch, out AgentBehaviorProfile profile))
            {
                if (ch != null)
                {
                    __result = SensoryMemoryController.EvaluateAuditoryStimulus(__instance, ch, profile, target);
                    return false;
                }
            }
            return true;
        }

        [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.CanSenseTarget), new Type[] { typeof(Character), typeof(bool) })]
        [HarmonyPrefix]
        private static bool BaseAI_CanSenseTarget_Prefix(BaseAI __instance, Character target, bool passiveAggresive, ref bool __result, bool __runOriginal)
        {
            if (!__runOriginal) return false;

            if (SensoryMemoryController.ShouldUseSensoryEngine(__instance, out Character ch, out AgentBehaviorProfile profile))
            {
                if (ch != null)
                {
                    // In a passive-mobs world a query that is not passive-aggressive fails unless
                    // the sensing agent is tamed and the target has an AI that is alerted. Only
                    // tamed agents can sense there, and only targets that are already alerted.
                    if (!passiveAggresive && ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.PassiveMobs))
                    {
                        BaseAI targetAi = target.GetBaseAI();
                        if (!ch.IsTamed() || targetAi == null || !targetAi.IsAlerted())
                        {
                            __result = false;
                            return false;
                        }
                    }

                    // Both stimuli are evaluated before they are combined, so each evaluation runs
                    // even when the other already succeeds.
                    bool hear = SensoryMemoryController.EvaluateAuditoryStimulus(__instance, ch, profile, target);
                    bool see = SensoryMemoryController.EvaluateVisualStimulus(__instance, ch, profile, target);
                    __result = (hear || see);
                    return false;
                }
            }
            return true;
        }

        [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.OnDamaged))]
        [HarmonyPostfix]
        private static void MonsterAI_OnDamaged_Postfix(MonsterAI __instance, Character attacker)
        {
            if (!ModConfig.ModEnabled.Value) return;
            // Runs after the game's own damage handling whenever the mod is enabled; the sensory
            // engine check is not applied here.
            SensoryMemoryController.NotifyDamaged(__instance, attacker);
        }

        [HarmonyPatch(typeof(MonsterAI), "RPC_OnNearProjectileHit")]
        [HarmonyPrefix]
        private static bool MonsterAI_RPC_OnNearProjectileHit_Prefix(MonsterAI __instance, Vector3 center, ZDOID attackerID, bool __runOriginal)
        {
            if (!__runOriginal) return false;

            if (SensoryMemoryController.ShouldUseSensoryEngine(__instance, out Character ch, out AgentBehaviorProfile profile))
            {
                if (ch != null)
                {
                    ZNetView nv = _aiNView(__instance);
                    // Only the owner processes the impulse. On other peers, and in passive-mobs
                    // worlds, the original handler is skipped as well, so this hit produces no
                    // reaction.
                    if (nv == null || !nv.IsOwner()) return false;
                    if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.PassiveMobs)) return false;

                    Character attacker = null;
                    if (ZNetScene.instance != null)
                    {
                        // The attacker is looked up by its network id and stays null if no object
                        // is found or it has no Character; the impulse is still sent with the hit
                        // center.
                        GameObject go = ZNetScene.instance.FindInstance(attackerID);
                        if (go != null) attacker = go.GetComponent<Character>();
                    }
                    SensoryMemoryController.NotifySoundImpulse(__instance, attacker, center, 0.55f);
                    return false;
                }
            }
            return true;
        }

        [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateAI))]
        [HarmonyPrefix]
        private static bool MonsterAI_UpdateAI_Prefix(MonsterAI __instance, float dt, ref bool __result, bool __runOriginal)
        {
            if (!__runOriginal) return false;
            if (!ModConfig.ModEnabled.Value) return true;

            ZNetView nv = _aiNView(__instance);
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return true;

            // Pending door auto-closes are processed on every owned update, before the dead and
            // sleep checks, so doors keep closing even when this agent is dead or asleep.
            Locomotion.DoorTraversalController.UpdatePendingAutoCloses();

            Character ch = _aiCharacter(__instance);
            if (ch == null || ch.IsDead()) return true;

            AgentBehaviorProfile profile = AgentProfileRegistry.GetProfile(ch);

            // Memory is ticked before the sleep check, so it keeps updating while the original
            // update handles a sleeping agent.
            SensoryMemoryController.TickAgentMemory(__instance, ch, profile, dt);

            if (__instance.IsSleeping())
            {
                return true;
            }

            // When a brain module claims the tick, the original UpdateAI is skipped and __result
            // reports true.
            bool handled = BrainPipeline.TryExecuteModules(__instance, ch, dt);
            if (handled)
            {
                if (_updateTargetMethod != null)
                {
                    // Target selection still runs through the reflected UpdateTarget. The array
                    // must match its parameter order, and the first argument is null for
                    // characters that are not Humanoid.
                    object[] targetArgs = new object[] { ch as Humanoid, dt, false, false };
                    _updateTargetMethod.Invoke(__instance, targetArgs);
                }

                __result = true;
                return false;
            }

            return true;
        }
    }
}
