/*
 * Harmony patches on Tameable send hover text and interaction to a list of pluggable handlers. For
 * hover text, every handler whose CanInteract passes may append a localized line, so several
 * handlers can contribute at once. For interaction, handlers are tried in registration order, and
 * the first whose OnInteract returns true consumes it, skipping the remaining handlers and the
 * original Tameable.Interact. Both patches leave vanilla behaviour untouched when the mod is
 * disabled, no handlers are registered, or the tameable has no Character.
 */
using HarmonyLib;
using UnityEngine;
using VikingAI.Configuration;
using VikingAI.Profiles;
using System.Collections.Generic;

namespace VikingAI.NPC.Dialogue
{
    /// <summary>
    /// Centralized interaction hub routing interaction and hover text to registered handlers.
    /// </summary>
    [HarmonyPatch]
    public static class NpcInteractionRegistry
    {
        /// <summary>Active registered systems.</summary>
        private static readonly List<INpcInteractionHandler> _handlers = new List<INpcInteractionHandler>(4);

        public static void RegisterHandler(INpcInteractionHandler handler)
        {
            if (handler == null) return;
            // Same replace-by-Id rule as the affordance providers: a re-registered handler moves
            // to the end of the order.
            _handlers.RemoveAll(h => h.Id == handler.Id);
            _handlers.Add(handler);
        }

        [HarmonyPatch(typeof(Tameable), "GetHoverText")]
        [HarmonyPostfix]
        private static void Tameable_GetHoverText_Postfix(Tameable __instance, ref string __result)
        {
            // Hover text is built for the local player, because this postfix receives no user
            // argument.
            if (!ModConfig.ModEnabled.Value || _handlers.Count == 0 || __instance == null)
                return;

            var player = Player.m_localPlayer;
            if (player == null)
                return;

            var character = __instance.GetComponent<Character>();
            if (character == null)
                return;

            var profile = AgentProfileRegistry.GetProfile(character);

            for (int i = 0; i < _handlers.Count; i++)
            {
                var handler = _handlers[i];
                if (handler.CanInteract(character, profile, player))
                {
                    string suffix = handler.GetHoverSuffix(character, profile, player);
                    if (!string.IsNullOrEmpty(suffix))
                    {
                        // Each non-empty suffix is added on its own line, in handler order.
                        __result += "\n" + Localization.instance.Localize(suffix);
                    }
                }
            }
        }

        [HarmonyPatch(typeof(Tameable), "Interact")]
        [HarmonyPrefix]
        private static bool Tameable_Interact_Prefix(Tameable __instance, Humanoid user, bool hold, bool alt, ref bool __result, bool __runOriginal)
        {
            // Cooperative prefix safety: skip if an earlier prefix already blocked original execution
            if (!__runOriginal)
                return false;

            if (!ModConfig.ModEnabled.Value || _handlers.Count == 0 || __instance == null)
                return true;

            // Users that are not Player instances fall through to the original Interact.
            Player player = user as Player;
            if (player == null)
                return true;

            var character = __instance.GetComponent<Character>();
            if (character == null)
                return true;

            var profile = AgentProfileRegistry.GetProfile(character);

            for (int i = 0; i < _handlers.Count; i++)
            {
                var handler = _handlers[i];
                if (handler.CanInteract(character, profile, player))
                {
                    if (handler.OnInteract(character, profile, player, hold, alt))
                    {
                        // Returning false skips the original method, so __result must be set here
                        // to report the interaction as handled.
                        __result = true;
                        return false; // Intercepted
                    }
                }
            }

            // No handler claimed the interaction, so the vanilla Interact runs.
            return true;
        }
    }
}
