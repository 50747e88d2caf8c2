// Stand-in for the game's Inventory: a grid-sized list of item stacks, saved to and loaded from a ZPackage.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Keeps a flat list with no grid positions, so width times height only caps the number of stacks.
/// </summary>
public class Inventory
{
    private const int c_version = 1;

    private readonly int m_width;
    private readonly int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    /// <summary>
    /// The name and background arguments are ignored.
    /// </summary>
    public Inventory(string name, UnityEngine.Object bkg, int w, int h)
    {
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    // Fills matching stacks first, then takes a free slot; false when the item does not fit.
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null) return false;
        int left = item.m_stack;
        foreach (var stack in m_inventory)
        {
            if (left <= 0) break;
            if (stack == item || stack.m_shared.m_name != item.m_shared.m_name || stack.m_quality != item.m_quality) continue;
            int move = Mathf.Min(left, stack.m_shared.m_maxStackSize - stack.m_stack);
            if (move <= 0) continue;
            stack.m_stack += move;
            left -= move;
        }
        if (left <= 0) return true;
        if (m_inventory.Count >= m_width * m_height)
        {
            item.m_stack = left;
            return false;
        }
        item.m_stack = left;
        m_inventory.Add(item);
        return true;
    }

    /// <summary>
    /// matchWorldLevel is ignored in this stub; any stack with the name counts.
    /// </summary>
    public bool HaveItem(string name, bool matchWorldLevel = true) => CountItems(name) > 0;

    public int CountItems(string name, int quality = -1)
    {
        int count = 0;
        foreach (var item in m_inventory)
            if (item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality)) count += item.m_stack;
        return count;
    }

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        for (int i = m_inventory.Count - 1; i >= 0 && amount > 0; i--)
        {
            var item = m_inventory[i];
            if (item.m_shared.m_name != name || (itemQuality >= 0 && item.m_quality != itemQuality)) continue;
            int take = Mathf.Min(amount, item.m_stack);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_inventory.RemoveAt(i);
        }
    }

    /// <summary>
    /// Saves only prefab name, stack, quality and variant, fewer fields than the game writes.
    /// </summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(c_version);
        pkg.Write(m_inventory.Count);
        foreach (var item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
        }
    }

    // Reads the whole package before changing anything, so a bad package leaves the inventory as it was.
    // Items whose prefab the scene does not know are skipped; loaded items start unequipped (the owner equips them).
    public void Load(ZPackage pkg)
    {
        int version = pkg.ReadInt();
        if (version != c_version) throw new InvalidOperationException("Unknown inventory version " + version);
        int count = pkg.ReadInt();
        if (count < 0 || count > m_width * m_height) throw new InvalidOperationException("Bad inventory item count " + count);
        var loaded = new List<ItemDrop.ItemData>();
        for (int i = 0; i < count; i++)
        {
            string prefabName = pkg.ReadString();
            int stack = pkg.ReadInt(), quality = pkg.ReadInt(), variant = pkg.ReadInt();
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;
            var item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = stack;
            item.m_quality = quality;
            item.m_variant = variant;
            item.m_equipped = false;
            loaded.Add(item);
        }
        m_inventory.Clear();
        m_inventory.AddRange(loaded);
    }
}
