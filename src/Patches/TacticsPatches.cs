/*
 * Routes the game's creature perception and AI updates through the mod's sensory memory and brain
 * pipeline, using Harmony prefixes and postfixes. Each perception prefix first asks
 * SensoryMemoryController whether the agent uses the sensory engine. If it does not, vanilla runs
 * unchanged; if it does, the controller's visual and auditory evaluations replace the vanilla
 * answer. Damage and nearby projectile hits go to the controller as stimuli, and the UpdateAI
 * prefix ticks agent memory every update before letting BrainPipeline take over the frame. A
 * postfix on IsEnemy clears hostility between custom player-faction NPCs and the AnimalsVeg
 * faction.
 */
using HarmonyLib;
using System;
using UnityEngine;
using VikingAI.Tactics;
using VikingAI.Profiles;


namespace VikingAI.Patches
{
    /// <summary>
    /// The class-level attribute makes Harmony treat each annotated method below as its own patch
    /// on the target named in its attribute.
    /// </summary>
    [HarmonyPatch]
    public static class TacticsPatches
    {
        // FieldRefs to read protected fields from BaseAI safely
        private static readonly AccessTools.FieldRef<BaseAI, Character> _aiCharacter =
            AccessTools.FieldRefAccess<BaseAI, Character>("m_character");
        /// <summary>
        /// The hooks below read this to check network ownership, so only the peer that owns a
        /// creature changes its AI or memory.
        /// </summary>
        private static readonly AccessTools.FieldRef<BaseAI, ZNetView> _aiNView =
            AccessTools.FieldRefAccess<BaseAI, ZNetView>("m_nview");

        // World key that keeps creatures from engaging on their own
        private const GlobalKeys NoMonstersKey = (GlobalKeys)30;

        // Vanilla private method: void UpdateTarget(Humanoid humanoid, float dt, out bool canHearTarget, out bool canSeeTarget)
        private delegate void UpdateTargetFn(MonsterAI ai, Humanoid humanoid, float dt, out bool canHearTarget, out bool canSeeTarget);
        /// <summary>
        /// This is an open-instance delegate: the MonsterAI is passed as the first argument, and
        /// the two out flags are matched through by-ref bool types so the exact private overload is
        /// bound.
        /// </summary>
        private static readonly UpdateTargetFn _updateTarget =
            AccessTools.MethodDelegate<UpdateTargetFn>(
                AccessTools.Method(typeof(MonsterAI), "UpdateTarget",
                    new Type[] { typeof(Humanoid), typeof(float), typeof(bool).MakeByRefType(), typeof(bool).MakeByRefType() }),
                null, true);

        // ================================================================
        // Sensory Perception Pipeline (BaseAI)
        // ================================================================

        [HarmonyPatch(typeof(BaseAI), "CanSeeTarget", new Type[] { typeof(Character) })]
        [HarmonyPrefix]
        private static bool BaseAI_CanSeeTarget_Prefix(BaseAI __instance, Character target, ref bool __result, bool __runOriginal)
        {
            // Harmony passes __runOriginal as false when an earlier prefix has already skipped the
            // original. Returning false keeps it skipped and leaves that prefix's __result as it
            // was.
            if (!__runOriginal) return false;
            
            // Vanilla sight runs when the engine is off for this agent or no character is bound to
            // it. Otherwise the controller's verdict replaces the original entirely.
            if (!SensoryMemoryController.ShouldUseSensoryEngine(__instance, out Character character, out AgentBehaviorProfile profile) || character == null)
                return true;

            __result = SensoryMemoryController.EvaluateVisualStimulus(__instance, character, profile, target);
            return false;
        }

        [HarmonyPatch(typeof(BaseAI), "CanHearTarget", new Type[] { typeof(Character) })]
        [HarmonyPrefix]
        private static bool BaseAI_CanHearTarget_Prefix(BaseAI __instance, Character target, ref bool __result, bool __runOriginal)
        {
            if (!__runOriginal) return false;
            
            if (!SensoryMemoryController.ShouldUseSensoryEngine(__instance, out Character character, out AgentBehaviorProfile profile) || character == null)
                return true;

            __result = SensoryMemoryController.EvaluateAuditoryStimulus(__instance, character, profile, target);
            return false;
        }

        [HarmonyPatch(typeof(BaseAI), "CanSenseTarget", new Type[] { typeof(Character), typeof(bool) })]
        [HarmonyPrefix]
        private static bool BaseAI_CanSenseTarget_Prefix(BaseAI __instance, Character target, bool passiveAggresive, ref bool __result, bool __runOriginal)
        {
            if (!__runOriginal) return false;
            
            if (!SensoryMemoryController.ShouldUseSensoryEngine(__instance, out Character character, out AgentBehaviorProfile profile) || character == null)
                return true;

            // While the world key is set, a non-passive sense check fails unless this creature is
            // tamed and the target's AI is already alerted. For example, a wild creature always
            // gets false here, while a tamed one still senses an alerted target.
            if (!passiveAggresive && ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(NoMonstersKey))
            {
                if (!character.IsTamed() || !target.GetBaseAI().IsAlerted())
                {
                    __result = false;
                    return false;
                }
            }

            // Both senses are evaluated into locals before they are combined, so the visual
            // evaluation still runs even when hearing has already succeeded.
            bool hasAuditoryLock = SensoryMemoryController.EvaluateAuditoryStimulus(__instance, character, profile, target);
            bool hasVisualLock = SensoryMemoryController.EvaluateVisualStimulus(__instance, character, profile, target);

            __result = hasAuditoryLock || hasVisualLock;
            return false;
        }

        // ================================================================
        // Stealth Gameplay: Projectile & Damage Hooks (MonsterAI)
        // ================================================================

        [HarmonyPatch(typeof(MonsterAI), "OnDamaged")]
        [HarmonyPostfix]
        private static void MonsterAI_OnDamaged_Postfix(MonsterAI __instance, Character attacker)
        {
            // This postfix runs after vanilla damage handling and checks only the global toggle,
            // so damage is reported even for agents that the perception prefixes leave to vanilla.
            if (!Configuration.ModConfig.ModEnabled.Value) return;
            SensoryMemoryController.NotifyDamaged(__instance, attacker);
        }

        [HarmonyPatch(typeof(MonsterAI), "RPC_OnNearProjectileHit")]
        [HarmonyPrefix]
        private static bool MonsterAI_RPC_OnNearProjectileHit_Prefix(MonsterAI __instance, Vector3 center, ZDOID attackerID, bool __runOriginal)
        {
            if (!__runOriginal) return false;

            if (!SensoryMemoryController.ShouldUseSensoryEngine(__instance, out Character character, out AgentBehaviorProfile profile) || character == null)
                return true;

            // Non-owners return false, which also skips vanilla's reaction, so only the owning
            // peer records the sound impulse.
            var nview = _aiNView(__instance);
            if (nview == null || !nview.IsOwner())
                return false;

            // While the world key is set, the hit is swallowed entirely: neither vanilla nor the
            // sensory engine reacts to it.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(NoMonstersKey))
                return false;

            // The attacker stays null when the ZDOID has no loaded instance or the object has no
            // Character component. The impulse is still sent with just the hit centre.
            Character attacker = null;
            if (ZNetScene.instance != null)
            {
                GameObject go = ZNetScene.instance.FindInstance(attackerID);
                if (go != null)
                    attacker = go.GetComponent<Character>();
            }

            // Vanilla's projectile reaction is replaced by a sound impulse at the hit centre,
            // always with the fixed value 0.55.
            SensoryMemoryController.NotifySoundImpulse(__instance, attacker, center, 0.55f);
            return false;
        }

        // ================================================================
        // Central Autonomous Brain Hook (MonsterAI)
        // ================================================================

        [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
        [HarmonyPrefix]
        private static bool MonsterAI_UpdateAI_Prefix(MonsterAI __instance, float dt, ref bool __result, bool __runOriginal)
        {
            if (!__runOriginal) return false;

            // Unlike the perception hooks, this gate does not consult ShouldUseSensoryEngine, so
            // every owned, valid, living creature gets its memory ticked.
            if (!Configuration.ModConfig.ModEnabled.Value)
                return true;

            var nview = _aiNView(__instance);
            if (nview == null || !nview.IsValid() || !nview.IsOwner())
                return true;

            // This runs on every owned creature's update before the per-character checks, so
            // pending door closes advance even when this creature is dead or asleep.
            Locomotion.DoorTraversalController.UpdatePendingAutoCloses();

            var character = _aiCharacter(__instance);
            if (character == null || character.IsDead())
                return true;

            AgentBehaviorProfile profile = AgentProfileRegistry.GetProfile(character);
            // Memory ticks before the sleep check, so a sleeping creature's memory still advances
            // on every update while vanilla handles the rest.
            SensoryMemoryController.TickAgentMemory(__instance, character, profile, dt);

            if (__instance.IsSleeping())
                return true;

            // --- Modular AI Brain Pipeline ---
            if (BrainPipeline.TryExecuteModules(__instance, character, dt))
            {
                // When a brain module handles the frame, vanilla UpdateAI is skipped, so
                // UpdateTarget is called directly to keep target selection current. Its hearing
                // and sight flags are discarded.
                if (_updateTarget != null)
                {
                    _updateTarget(__instance, character as Humanoid, dt, out _, out _);
                }
                // Setting __result to true and returning false reports the update as handled and
                // stops the original from running.
                __result = true;
                return false;
            }

            return true;
        }

        // ================================================================
        // NPC vs Animal Hostility Override
        // ================================================================

        [HarmonyPatch(typeof(BaseAI), "IsEnemy", new Type[] { typeof(Character), typeof(Character) })]
        [HarmonyPostfix]
        private static void BaseAI_IsEnemy_Postfix(Character a, Character b, ref bool __result)
        {
            // This postfix only ever turns true into false; pairs that are not hostile, and null
            // arguments, pass through unchanged.
            if (!__result || a == null || b == null)
                return;

            // Both argument orders are checked, so the result is cleared whether the custom NPC is
            // passed first or second against an AnimalsVeg character.
            if (IsPlayerCustomNpc(a) && b.GetFaction() == Character.Faction.AnimalsVeg)
            {
                __result = false;
                return;
            }

            if (IsPlayerCustomNpc(b) && a.GetFaction() == Character.Faction.AnimalsVeg)
            {
                __result = false;
                return;
            }
        }

        /// <summary>
        /// A custom NPC is a Players-faction character whose registry profile has IsCustomNpc set.
        /// The faction test runs first, so the registry is never queried for other factions.
        /// </summary>
        private static bool IsPlayerCustomNpc(Character c)
        {
            if (c.GetFaction() != Character.Faction.Players)
                return false;

            return AgentProfileRegistry.GetProfile(c).IsCustomNpc;
        }
    }
}
