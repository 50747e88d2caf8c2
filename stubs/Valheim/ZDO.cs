// Stand-in for the game's ZDO: a networked object's typed key/value store, transform, prefab and owner.
using System.Collections.Generic;
using UnityEngine;

public class ZDO
{
    public ZDOID m_uid;
    public bool Persistent;
    internal bool m_valid = true;
    private long m_owner;
    private int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;

    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    private readonly Dictionary<int, Vector3> m_vec3 = new Dictionary<int, Vector3>();

    public ZDO(ZDOID id, Vector3 position, long owner)
    {
        m_uid = id;
        m_position = position;
        m_owner = owner;
    }

    public bool IsValid() => m_valid;
    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => ZDOMan.instance != null && m_owner == ZDOMan.instance.GetSessionID();

    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) => m_position = pos;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) => m_rotation = rot;

    /// <summary>
    /// Each Set here only writes the dictionary. The game's ZDO also raises its data revision when
    /// a value changes, which is how the change reaches other peers.
    /// </summary>
    public void Set(int hash, int value) => m_ints[hash] = value;
    public void Set(int hash, bool value) => m_ints[hash] = value ? 1 : 0;
    public void Set(int hash, float value) => m_floats[hash] = value;
    public void Set(int hash, long value) => m_longs[hash] = value;
    public void Set(int hash, string value) => m_strings[hash] = value;
    public void Set(int hash, Vector3 value) => m_vec3[hash] = value;

    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out var v) ? v : defaultValue;
    public bool GetBool(int hash, bool defaultValue = false) => m_ints.TryGetValue(hash, out var v) ? v != 0 : defaultValue;
    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out var v) ? v : defaultValue;
    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out var v) ? v : defaultValue;
    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out var v) ? v : defaultValue;
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => m_vec3.TryGetValue(hash, out var v) ? v : defaultValue;
}
