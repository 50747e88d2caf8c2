// Stand-in for the game's Pickable and Plant: a crop picked through RPC_Pick (picked state on the ZDO), and a growing plant.
using UnityEngine;

public class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public float m_respawnTimeMinutes;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<int>("RPC_Pick", RPC_Pick);
    }

    public bool CanBePicked() => m_nview != null && m_nview.IsValid() && !m_nview.GetZDO().GetBool(ZDOVars.s_picked);

    private void RPC_Pick(long sender, int bonus)
    {
        if (!m_nview.IsOwner() || !CanBePicked()) return;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_picked, true);
        zdo.Set(ZDOVars.s_pickedTime, ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 0L);
        for (int i = 0; m_itemPrefab != null && i < m_amount + bonus; i++)
            ZNetScene.Spawn(m_itemPrefab, transform.position + Vector3.up * (0.5f + 0.2f * i), Quaternion.identity);
    }

    // Owner: a picked crop with a respawn time grows back once that much world time has passed.
    private void Update()
    {
        if (m_respawnTimeMinutes <= 0f || m_nview == null || !m_nview.IsOwner() || ZNet.instance == null) return;
        ZDO zdo = m_nview.GetZDO();
        if (!zdo.GetBool(ZDOVars.s_picked)) return;
        double since = (ZNet.instance.GetTime().Ticks - zdo.GetLong(ZDOVars.s_pickedTime)) / (double)System.TimeSpan.TicksPerSecond;
        if (since >= m_respawnTimeMinutes * 60.0) zdo.Set(ZDOVars.s_picked, false);
    }
}

public class Plant : MonoBehaviour
{
    private ZNetView m_nview;

    // A new plant stamps its planting time.
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsOwner() && m_nview.GetZDO().GetLong(ZDOVars.s_plantTime) == 0L && ZNet.instance != null)
            m_nview.GetZDO().Set(ZDOVars.s_plantTime, ZNet.instance.GetTime().Ticks);
    }
}
