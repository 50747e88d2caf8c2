// Stand-in for the game's WearNTear: a piece's health on its ZDO, damage and repair through RPCs.
using System.Collections.Generic;
using UnityEngine;

public class WearNTear : MonoBehaviour
{
    private static readonly List<WearNTear> s_allInstances = new List<WearNTear>();

    public float m_health = 100f;

    private ZNetView m_nview;

    static WearNTear() { StandInEngine.WorldReset += () => s_allInstances.Clear(); }

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_allInstances.Add(this);
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<HitData>("WNTDamage", RPC_Damage);
        m_nview.Register("WNTRepair", RPC_Repair);
    }

    private void OnDestroy() => s_allInstances.Remove(this);

    private float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;

    public float GetHealthPercentage() => m_health > 0f ? Mathf.Clamp01(GetHealth() / m_health) : 0f;

    public bool Repair()
    {
        if (m_nview == null || !m_nview.IsValid() || GetHealth() >= m_health) return false;
        m_nview.InvokeRPC("WNTRepair");
        return true;
    }

    private void RPC_Repair(long sender)
    {
        if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_health, m_health);
    }

    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("WNTDamage", hit);
    }

    private void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner()) return;
        // Damage comes straight off health here. The game's WearNTear first applies the piece's
        // damage modifiers, and when the piece breaks it plays destroy effects before removing it.
        float health = GetHealth() - hit.GetTotalDamage();
        m_nview.GetZDO().Set(ZDOVars.s_health, Mathf.Max(0f, health));
        if (health <= 0f) Destroy(gameObject); // its ZNetView takes the ZDO along
    }
}
