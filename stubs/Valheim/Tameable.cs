// Stand-in for the game's Tameable: hover text, the follow/stay command of a tamed creature, and taming by feeding.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Tameable : MonoBehaviour, Interactable, Hoverable
{
    public bool m_commandable = true;

    // Looked up on use: the host may add the character and its AI after this component.
    private Character m_character => GetComponent<Character>();
    private MonsterAI m_monsterAI => GetComponent<MonsterAI>();
    private ZNetView m_nview => GetComponent<ZNetView>();

    private static string Localize(string text) => Localization.instance != null ? Localization.instance.Localize(text) : text;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        if (m_nview == null || !m_nview.IsValid() || m_character == null) return "";
        string text = m_character.m_name;
        if (!m_character.IsTamed()) return Localize(text + " ( $hud_wild )");
        text += " ( $hud_tame )";
        if (m_commandable && m_monsterAI != null)
            text += "\n[<color=yellow><b>$KEY_Use</b></color>] " + (m_monsterAI.GetFollowTarget() != null ? "$hud_stay" : "$hud_follow");
        return Localize(text);
    }

    public string GetHoverName() => m_character != null ? Localize(m_character.m_name) : "";

    // A tamed, commandable creature toggles between following the user and staying.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || user == null || m_nview == null || !m_nview.IsValid() || m_character == null || !m_character.IsTamed()) return false;
        if (!m_commandable || m_monsterAI == null) return false;
        m_monsterAI.SetFollowTarget(m_monsterAI.GetFollowTarget() == user.gameObject ? null : user.gameObject);
        return true;
    }

    // Feeding a wild creature an item it eats tames it; the item leaves the user's inventory.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (user == null || item == null || m_character == null || m_character.IsTamed() || m_monsterAI == null || !m_monsterAI.CanConsume(item)) return false;
        user.GetInventory().RemoveItem(item.m_shared.m_name, 1, -1, true);
        Tame();
        return true;
    }

    public void Tame()
    {
        if (m_nview != null && m_nview.IsOwner() && m_monsterAI != null && !m_character.IsTamed()) m_monsterAI.MakeTame();
    }
}
