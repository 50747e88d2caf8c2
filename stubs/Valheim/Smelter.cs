// Stand-in for the game's Smelter: fuel, an ore queue and finished output on the ZDO, worked through its RPCs.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Smelter : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    private static readonly int s_spawnOre = "SpawnOre".GetStableHashCode();

    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10;
    public int m_maxOre = 10;
    public int m_fuelPerProduct = 1;
    public float m_secPerProduct = 30f;
    public Switch m_addWoodSwitch;
    public Transform m_outputPoint;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        m_nview.Register<string>("RPC_AddOre", RPC_AddOre);
        m_nview.Register("RPC_EmptyProcessed", RPC_EmptyProcessed);
    }

    private static int QueueKey(int index) => ("item" + index).GetStableHashCode();

    private void RPC_AddFuel(long sender)
    {
        if (!m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        float fuel = zdo.GetFloat(ZDOVars.s_fuel);
        if (fuel < m_maxFuel) zdo.Set(ZDOVars.s_fuel, Mathf.Min(fuel + 1f, m_maxFuel));
    }

    private void RPC_AddOre(long sender, string name)
    {
        if (!m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        int queued = zdo.GetInt(ZDOVars.s_queued);
        if (queued >= m_maxOre || m_conversion.Find(c => c.m_from != null && c.m_from.gameObject.name == name) == null) return;
        zdo.Set(QueueKey(queued), name);
        zdo.Set(ZDOVars.s_queued, queued + 1);
    }

    // Spawns the finished products at the output point and clears the output count.
    private void RPC_EmptyProcessed(long sender)
    {
        if (!m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        int amount = zdo.GetInt(ZDOVars.s_spawnAmount);
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(zdo.GetString(s_spawnOre)) : null;
        Transform point = m_outputPoint != null ? m_outputPoint : transform;
        for (int i = 0; prefab != null && i < amount; i++) ZNetScene.Spawn(prefab, point.position + Vector3.up * 0.5f, point.rotation);
        zdo.Set(ZDOVars.s_spawnAmount, 0);
    }

    // Owner: while ore is queued and fuel lasts, one ore becomes one product every m_secPerProduct seconds.
    private void Update()
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        int queued = zdo.GetInt(ZDOVars.s_queued);
        if (queued <= 0 || zdo.GetFloat(ZDOVars.s_fuel) < m_fuelPerProduct) return;
        // This counts only frame time seen by the owner. The game's Smelter measures elapsed world
        // time stored on the ZDO, so it also catches up on time that passed while the smelter was
        // unloaded.
        float acc = zdo.GetFloat(ZDOVars.s_accTime) + Time.deltaTime;
        if (acc >= m_secPerProduct)
        {
            acc -= m_secPerProduct;
            string ore = zdo.GetString(QueueKey(0));
            for (int i = 1; i < queued; i++) zdo.Set(QueueKey(i - 1), zdo.GetString(QueueKey(i)));
            zdo.Set(QueueKey(queued - 1), "");
            zdo.Set(ZDOVars.s_queued, queued - 1);
            zdo.Set(ZDOVars.s_fuel, zdo.GetFloat(ZDOVars.s_fuel) - m_fuelPerProduct);
            ItemConversion conversion = m_conversion.Find(c => c.m_from != null && c.m_from.gameObject.name == ore);
            if (conversion != null && conversion.m_to != null) zdo.Set(s_spawnOre, conversion.m_to.gameObject.name);
            // Output always piles up here until it is emptied, and an ore of another kind just
            // overwrites the stored name. The game's Smelter spawns the old pile first when the
            // kind changes.
            zdo.Set(ZDOVars.s_spawnAmount, zdo.GetInt(ZDOVars.s_spawnAmount) + 1);
        }
        zdo.Set(ZDOVars.s_accTime, acc);
    }
}

// Stand-in for the game's Switch: a point on a station where an item is put in.
public class Switch : MonoBehaviour
{
}
