/*
 * Keeps an ordered list of interaction handlers and routes player hover, interact and item-use
 * events on NPCs to them. Events arrive from NpcInteractive or from Harmony patches on Tameable,
 * and Character hover text is extended too. For interact and item use, the first handler whose
 * CanInteract and handler method both return true wins and ends the search. For hover text, every
 * eligible handler may append a localized line. The patches take over Tameable behavior only when
 * a handler reports the event handled.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using VikingAI.Profiles;

namespace VikingAI.NPC.Dialogue;

[HarmonyPatch]
public static class NpcInteractionRegistry
{
    /// <summary>
    /// Handlers are tried in list order, so earlier entries take precedence for interact and item
    /// use.
    /// </summary>
    private static readonly List<INpcInteractionHandler> _handlers = new List<INpcInteractionHandler>(4);


    public static void RegisterHandler(INpcInteractionHandler handler)
    {
        if (handler == null)
        {
            return;
        }
        // Registering an Id that already exists replaces the old handler and moves it to the end
        // of the list, which lowers its precedence.
        _handlers.RemoveAll(h => h.Id == handler.Id);
        _handlers.Add(handler);
    }

    /// <summary>
    /// Returns true only when a handler consumed the event. A handler whose CanInteract passes but
    /// whose OnInteract returns false lets later handlers try.
    /// </summary>
    public static bool HandleInteract(Character character, AgentBehaviorProfile profile, Player player, bool hold, bool alt)
    {
        if (!Configuration.ModConfig.ModEnabled.Value || _handlers.Count == 0 || character == null || player == null)
        {
            return false;
        }

        for (int i = 0; i < _handlers.Count; i++)
        {
            INpcInteractionHandler handler = _handlers[i];
            if (handler.CanInteract(character, profile, player) && handler.OnInteract(character, profile, player, hold, alt))
            {
                return true;
            }
        }
        return false;
    }

    public static bool HandleUseItem(Character character, AgentBehaviorProfile profile, Player player, ItemDrop.ItemData item)
    {
        if (!Configuration.ModConfig.ModEnabled.Value || _handlers.Count == 0 || character == null || player == null || item == null)
        {
            return false;
        }

        for (int i = 0; i < _handlers.Count; i++)
        {
            INpcInteractionHandler handler = _handlers[i];
            if (handler.CanInteract(character, profile, player) && handler.OnUseItem(character, profile, player, item))
            {
                return true;
            }
        }
        return false;
    }

    [HarmonyPatch(typeof(Character), "GetHoverText")]
    [HarmonyPostfix]
    private static void Character_GetHoverText_Postfix(Character __instance, ref string __result)
    {
        if (!Configuration.ModConfig.ModEnabled.Value || _handlers.Count == 0 || __instance == null)
        {
            return;
        }

        Player player = Player.m_localPlayer;
        if (player == null) return;

        AgentBehaviorProfile profile = AgentProfileRegistry.GetProfile(__instance);
        // Characters that are neither custom NPCs nor carry any role keep their unmodified hover
        // text.
        if (!profile.IsCustomNpc && profile.Roles == NpcRoleFlags.None) return;

        for (int i = 0; i < _handlers.Count; i++)
        {
            INpcInteractionHandler handler = _handlers[i];
            if (handler.CanInteract(__instance, profile, player))
            {
                string suffix = handler.GetHoverSuffix(__instance, profile, player);
                if (!string.IsNullOrEmpty(suffix))
                {
                    // An empty result is replaced by the localized hover name plus the suffix, so
                    // the line still has a header; otherwise the suffix is appended on a new line.
                    if (string.IsNullOrEmpty(__result))
                    {
                        __result = Localization.instance.Localize(__instance.GetHoverName()) + "\n" + Localization.instance.Localize(suffix);
                    }
                    else
                    {
                        __result += "\n" + Localization.instance.Localize(suffix);
                    }
                }
            }
        }
    }

    [HarmonyPatch(typeof(Tameable), "GetHoverText")]
    [HarmonyPostfix]
    private static void Tameable_GetHoverText_Postfix(Tameable __instance, ref string __result)
    {
        if (!Configuration.ModConfig.ModEnabled.Value || _handlers.Count == 0 || __instance == null)
        {
            return;
        }

        Player player = Player.m_localPlayer;
        if (player == null) return;

        Character character = __instance.GetComponent<Character>();
        if (character == null) return;

        AgentBehaviorProfile profile = AgentProfileRegistry.GetProfile(character);

        // Unlike the Character postfix, this runs for any tamed creature without checking the
        // profile, and leaves filtering to each handler's CanInteract.
        for (int i = 0; i < _handlers.Count; i++)
        {
            INpcInteractionHandler handler = _handlers[i];
            if (handler.CanInteract(character, profile, player))
            {
                string suffix = handler.GetHoverSuffix(character, profile, player);
                if (!string.IsNullOrEmpty(suffix))
                {
                    __result += "\n" + Localization.instance.Localize(suffix);
                }
            }
        }
    }

    [HarmonyPatch(typeof(Tameable), "Interact")]
    [HarmonyPrefix]
    private static bool Tameable_Interact_Prefix(Tameable __instance, Humanoid user, bool hold, bool alt, ref bool __result, bool __runOriginal)
    {
        // An earlier prefix already cancelled the original; returning false keeps it cancelled and
        // leaves __result as that prefix set it.
        if (!__runOriginal)
        {
            return false;
        }

        if (!Configuration.ModConfig.ModEnabled.Value || _handlers.Count == 0 || __instance == null)
        {
            return true;
        }

        Player player = user as Player;
        if (player == null)
        {
            return true;
        }

        Character character = __instance.GetComponent<Character>();
        if (character == null)
        {
            return true;
        }

        AgentBehaviorProfile profile = AgentProfileRegistry.GetProfile(character);
        // When a handler takes the event, __result is set to true and the original Interact is
        // skipped; otherwise it runs as normal.
        if (HandleInteract(character, profile, player, hold, alt))
        {
            __result = true;
            return false;
        }

        return true;
    }

    [HarmonyPatch(typeof(Tameable), "UseItem")]
    [HarmonyPrefix]
    private static bool Tameable_UseItem_Prefix(Tameable __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result, bool __runOriginal)
    {
        if (!__runOriginal)
        {
            return false;
        }

        if (!Configuration.ModConfig.ModEnabled.Value || _handlers.Count == 0 || __instance == null || item == null)
        {
            return true;
        }

        Player player = user as Player;
        if (player == null)
        {
            return true;
        }

        Character character = __instance.GetComponent<Character>();
        if (character == null)
        {
            return true;
        }

        AgentBehaviorProfile profile = AgentProfileRegistry.GetProfile(character);
        // Same contract as the Interact prefix: a handled item sets __result to true and skips the
        // original UseItem, and anything else falls through.
        if (HandleUseItem(character, profile, player, item))
        {
            __result = true;
            return false;
        }

        return true;
    }
}
