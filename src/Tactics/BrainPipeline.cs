/*
 * Picks, for each AI tick, the single registered behaviour module with the highest utility and
 * runs it. Modules are registered once, then TryExecuteModules scores every one against the
 * agent's profile. It records the winner per AI so GetActiveModule can report it, and returns the
 * winner's Tick result. A false return tells the caller that no module took the tick.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using VikingAI.Profiles;
using VikingAI.Configuration;

namespace VikingAI.Tactics
{
    /// <summary>
    /// Central multiplexer evaluating modular behavioral utility AIs.
    /// </summary>
    public static class BrainPipeline
    {
        /// <summary>
        /// List order decides ties: the strict greater-than comparison in TryExecuteModules keeps
        /// the earlier module when utilities are equal.
        /// </summary>
        private static readonly List<IAIBrainModule> _modules = new List<IAIBrainModule>(8);
        /// <summary>
        /// A weak table, so a destroyed AI's entry does not keep that AI alive.
        /// </summary>
        private static readonly ConditionalWeakTable<BaseAI, IAIBrainModule> _activeModuleByAi = new ConditionalWeakTable<BaseAI, IAIBrainModule>();

        public static void RegisterModule(IAIBrainModule module)
        {
            if (module == null) return;
            // Registering a module with an existing Id replaces the old one and moves it to the
            // end of the list, which changes tie order.
            _modules.RemoveAll(m => m.Id == module.Id);
            _modules.Add(module);
        }

        public static IAIBrainModule GetActiveModule(BaseAI ai)
        {
            return ai != null && _activeModuleByAi.TryGetValue(ai, out var mod) ? mod : null;
        }

        public static bool TryExecuteModules(BaseAI ai, Character character, float dt)
        {
            if (!ModConfig.ModEnabled.Value || _modules.Count == 0) return false;

            var profile = AgentProfileRegistry.GetProfile(character);
            IAIBrainModule bestModule = null;
            // Starting at zero means a module must score above zero to be chosen. If all modules
            // score zero or less, no module runs.
            float topUtility = 0f;

            for (int i = 0; i < _modules.Count; i++)
            {
                var mod = _modules[i];
                float u = mod.EvaluateUtility(ai, character, profile);
                if (u > topUtility)
                {
                    topUtility = u;
                    bestModule = mod;
                }
            }

            // The old entry is removed first because ConditionalWeakTable.Add throws when the key
            // already exists. Removing it also clears a stale winner when nothing is chosen.
            _activeModuleByAi.Remove(ai);
            if (bestModule == null) return false;

            _activeModuleByAi.Add(ai, bestModule);
            return bestModule.Tick(ai, character, profile, dt);
        }
    }
}
