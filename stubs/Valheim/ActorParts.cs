// Stand-in for the game's small character parts: animation sync and events, player-only components, NPC talk.
using System.Collections.Generic;
using UnityEngine;

// Keeps the animator parameters the character sets (the game syncs them over the network).
public class ZSyncAnimation : MonoBehaviour
{
    private readonly Dictionary<string, bool> m_bools = new Dictionary<string, bool>();

    public void SetBool(string name, bool value) => m_bools[name] = value;
    public bool GetBool(string name) => m_bools.TryGetValue(name, out bool v) && v;
}

// Relays animation events to the character it belongs to.
public class CharacterAnimEvent : MonoBehaviour
{
    [SerializeField] internal Character m_character;

    private void Awake()
    {
        if (m_character == null) m_character = GetComponentInParent<Character>();
    }
}

// The player's input controller; the stand-in world has no input device, the host steers the Player directly.
public class PlayerController : MonoBehaviour
{
}

// The player's voice (shouts and pings).
public class Talker : MonoBehaviour
{
}

// The player's skill levels.
public class Skills : MonoBehaviour
{
}

// An NPC's idle chatter.
public class NpcTalk : MonoBehaviour
{
}
