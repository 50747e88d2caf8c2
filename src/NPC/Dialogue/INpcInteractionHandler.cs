/*
 * Contract for a pluggable NPC interaction: gated by CanInteract, it adds hover text and handles
 * use presses and item handoffs; OnUseItem defaults to unhandled.
 */
using UnityEngine;
using VikingAI.Profiles;

namespace VikingAI.NPC.Dialogue;

public interface INpcInteractionHandler
{
    string Id { get; }
    bool CanInteract(Character npc, AgentBehaviorProfile profile, Player player);
    string GetHoverSuffix(Character npc, AgentBehaviorProfile profile, Player player);
    bool OnInteract(Character npc, AgentBehaviorProfile profile, Player player, bool hold, bool alt);
    bool OnUseItem(Character npc, AgentBehaviorProfile profile, Player player, ItemDrop.ItemData item) => false;
}
