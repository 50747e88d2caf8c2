// Stand-in for the game's ZNetScene: prefabs by name, instances by ZDO, and loading/unloading round the local player.
using System.Collections.Generic;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public float m_loadRadius = 64f;
    public float m_unloadRadius = 80f;

    private Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    private readonly List<ZDO> m_tempZdos = new List<ZDO>();

    static ZNetScene() { StandInEngine.WorldReset += () => instance = null; }

    private void Awake()
    {
        instance = this;
        m_namedPrefabs = new Dictionary<int, GameObject>();
        m_instances = new Dictionary<ZDO, ZNetView>();
        if (ZDOMan.instance == null) new ZDOMan();
        // The prefab table starts with just these two built prefabs, unlike the game's ZNetScene,
        // which fills it in Awake from the prefab lists set on its component.
        AddPrefab(StandInPrefabs.CreatePlayerPrefab());
        AddPrefab(StandInPrefabs.CreateDvergerPrefab());
    }

    public void AddPrefab(GameObject prefab)
    {
        if (prefab != null) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash) =>
        m_namedPrefabs.TryGetValue(hash, out var prefab) && prefab != null ? prefab : null;

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(id);
        return zdo != null ? FindInstance(zdo) : null;
    }

    public GameObject FindInstance(ZDO zdo) =>
        zdo != null && m_instances.TryGetValue(zdo, out var view) && view != null ? view.gameObject : null;

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;

    internal void RemoveInstance(ZDO zdo, ZNetView view)
    {
        if (m_instances.TryGetValue(zdo, out var current) && ReferenceEquals(current, view)) m_instances.Remove(zdo);
    }

    public void Destroy(GameObject go)
    {
        var view = go.GetComponent<ZNetView>();
        if (view != null && view.IsValid()) ZDOMan.instance.DestroyZDO(view.GetZDO());
        Object.Destroy(go);
    }

    private void Update()
    {
        // Owned instances write their transform into their ZDO, as the game's transform sync does.
        foreach (var pair in m_instances)
        {
            ZNetView view = pair.Value;
            if (view != null && pair.Key.IsValid() && pair.Key.IsOwner())
            {
                pair.Key.SetPosition(view.transform.position);
                pair.Key.SetRotation(view.transform.rotation);
            }
        }
        Player player = Player.m_localPlayer;
        if (player == null || ZDOMan.instance == null) return;
        Vector3 center = player.transform.position;

        m_tempZdos.Clear();
        // Only instances the scene can make again from their prefab are unloaded.
        foreach (var pair in m_instances)
            if (pair.Value == null || (pair.Value.gameObject != player.gameObject && !pair.Key.IsValid()) ||
                (Distance(pair.Key.GetPosition(), center) > m_unloadRadius && GetPrefab(pair.Key.GetPrefab()) != null))
                m_tempZdos.Add(pair.Key);
        foreach (ZDO zdo in m_tempZdos)
        {
            ZNetView view = m_instances[zdo];
            m_instances.Remove(zdo);
            if (view == null) continue;
            view.m_unloading = true;
            Object.Destroy(view.gameObject);
        }

        m_tempZdos.Clear();
        foreach (ZDO zdo in ZDOMan.instance.GetAllZDOs())
            if (!m_instances.ContainsKey(zdo) && Distance(zdo.GetPosition(), center) <= m_loadRadius &&
                GetPrefab(zdo.GetPrefab()) != null)
                m_tempZdos.Add(zdo);
        foreach (ZDO zdo in m_tempZdos) CreateObject(zdo);
        m_tempZdos.Clear();
    }

    private void CreateObject(ZDO zdo)
    {
        ZNetView.m_initZDO = zdo;
        Spawn(GetPrefab(zdo.GetPrefab()), zdo.GetPosition(), zdo.GetRotation());
        ZNetView.m_initZDO = null;
    }

    // An instance of a prefab is live in the world even when the prefab is kept inactive.
    internal static GameObject Spawn(GameObject prefab, Vector3 pos, Quaternion rot)
    {
        GameObject go = Object.Instantiate(prefab, pos, rot);
        if (!go.activeSelf) go.SetActive(true);
        return go;
    }

    private static float Distance(Vector3 a, Vector3 b)
    {
        a.y = 0f;
        b.y = 0f;
        return Vector3.Distance(a, b);
    }
}
