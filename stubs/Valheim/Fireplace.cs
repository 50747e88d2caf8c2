// Stand-in for the game's Fireplace: fuel on the ZDO that burns down over time and is added through RPC_AddFuel.
using UnityEngine;

/// <summary>
/// Fuel burns by frame time only while the owner's Update runs, and adding fuel plays no effects,
/// unlike the game's fireplace.
/// </summary>
public class Fireplace : MonoBehaviour
{
    public float m_startFuel = 3f;
    public float m_maxFuel = 10f;
    public float m_secPerFuel = 300f;
    public bool m_infiniteFuel;
    public bool m_canRefill = true;
    public ItemDrop m_fuelItem;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_nview.IsOwner() && m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, -1f) < 0f) m_nview.GetZDO().Set(ZDOVars.s_fuel, m_startFuel);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
    }

    private void Update()
    {
        if (m_infiniteFuel || m_nview == null || !m_nview.IsOwner() || m_secPerFuel <= 0f) return;
        float fuel = m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);
        if (fuel > 0f) m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Max(0f, fuel - Time.deltaTime / m_secPerFuel));
    }

    private void RPC_AddFuel(long sender)
    {
        if (!m_nview.IsOwner()) return;
        float fuel = m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);
        if (fuel < m_maxFuel) m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Min(fuel + 1f, m_maxFuel));
    }

    public bool IsBurning() =>
        m_infiniteFuel || (m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetFloat(ZDOVars.s_fuel) > 0f);
}
