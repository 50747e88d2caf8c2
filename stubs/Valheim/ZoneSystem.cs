// Stand-in for the game's ZoneSystem: ground height queries and the world's global keys.
using System.Collections.Generic;
using UnityEngine;

// The world's global keys (only the ones read here; src/ reads NoMonsters as (GlobalKeys)30).
public enum GlobalKeys
{
    NoMonsters = 30,
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    private readonly HashSet<string> m_globalKeys = new HashSet<string>();

    static ZoneSystem() { StandInEngine.WorldReset += () => instance = null; }

    private void Awake()
    {
        instance = this;
        if (WorldGenerator.instance == null) new WorldGenerator();
    }

    public float GetGroundHeight(Vector3 p) => WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(p.x, p.z) : WorldGenerator.GroundHeight;

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = GetGroundHeight(p);
        return true;
    }

    public void SetGlobalKey(GlobalKeys key) => SetGlobalKey(key.ToString());
    public void SetGlobalKey(string name) => m_globalKeys.Add(name.ToLowerInvariant());
    public bool GetGlobalKey(GlobalKeys key) => GetGlobalKey(key.ToString());
    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name.ToLowerInvariant());
}
