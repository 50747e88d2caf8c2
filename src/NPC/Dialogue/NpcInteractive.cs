/*
 * Makes a Character hoverable and interactable by players. It forwards hover requests to the
 * Character itself, and forwards interact and item-use presses, with the NPC's profile, to
 * NpcInteractionRegistry.
 */
using UnityEngine;
using VikingAI.Profiles;

namespace VikingAI.NPC.Dialogue;

public class NpcInteractive : MonoBehaviour, Interactable, Hoverable
{
    private Character? _character;

    private void Awake()
    {
        _character = GetComponent<Character>();
    }

    public string GetHoverText()
    {
        if (_character == null) return "";
        return _character.GetHoverText();
    }

    public string GetHoverName()
    {
        if (_character == null) return "";
        return _character.GetHoverName();
    }

    public float GetHoverOffset()
    {
        return 0f;
    }

    /// <summary>
    /// Non-player users and dead NPCs are refused before any handler is asked. A component on an
    /// object without a Character is refused too.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (user is not Player player || _character == null || _character.IsDead())
        {
            return false;
        }

        AgentBehaviorProfile profile = AgentProfileRegistry.GetProfile(_character);
        return NpcInteractionRegistry.HandleInteract(_character, profile, player, hold, alt);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (user is not Player player || _character == null || _character.IsDead() || item == null)
        {
            return false;
        }

        AgentBehaviorProfile profile = AgentProfileRegistry.GetProfile(_character);
        return NpcInteractionRegistry.HandleUseItem(_character, profile, player, item);
    }
}
