/*
 * Stores a custom villager's inventory in its networked ZDO as a Base64 ZPackage, restores it, and
 * equips the gear it contains. It also patches two Humanoid methods. When a non-player Humanoid
 * starts, custom NPCs have their appearance initialized and then their saved inventory loaded,
 * which in turn equips weapons and armor. During visual setup, items hidden from the hands are
 * shown on the back, and cached hair and beard names are pushed to VisEquipment. Only the ZDO
 * owner saves, but loading needs only a valid view, so any client can rebuild the inventory it
 * sees.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using VikingAI.Profiles;

namespace VikingAI.NPC.Equipment;

[HarmonyPatch]
public static class NpcEquipmentController
{
    /// <summary>
    /// ZDO key for the serialized inventory. SaveNpcInventory and LoadNpcInventory must agree on
    /// it, and changing the string orphans inventories already stored under the old hash.
    /// </summary>
    public static readonly int ZdoKeyInventory = StringExtensionMethods.GetStableHashCode("VAI_v1_Inv");
    
    // Accessors for private fields of the vanilla Humanoid
    private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> _hiddenLeft =
        AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenLeftItem");

    private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> _hiddenRight =
        AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenRightItem");

    private static readonly AccessTools.FieldRef<Humanoid, string> _beardItem =
        AccessTools.FieldRefAccess<Humanoid, string>("m_beardItem");

    private static readonly AccessTools.FieldRef<Humanoid, string> _hairItem =
        AccessTools.FieldRefAccess<Humanoid, string>("m_hairItem");

    public static void SaveNpcInventory(Humanoid npc)
    {
        if (npc == null || npc.IsPlayer()) return;
        ZNetView nview = AgentProfileRegistry.GetNView(npc);
        // Only the ZDO owner writes the value; on any other client the call does nothing.
        if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;

        Inventory inv = npc.GetInventory();
        if (inv == null) return;

        ZPackage pkg = new ZPackage();
        inv.Save(pkg);
        nview.GetZDO().Set(ZdoKeyInventory, pkg.GetBase64());
    }

    public static bool LoadNpcInventory(Humanoid npc)
    {
        if (npc == null || npc.IsPlayer()) return false;
        ZNetView nview = AgentProfileRegistry.GetNView(npc);
        if (nview == null || !nview.IsValid()) return false;

        string data = nview.GetZDO().GetString(ZdoKeyInventory, "");
        // An empty string means nothing was ever saved, and "none" is also read as no data.
        // Returning false leaves the current inventory as it was.
        if (string.IsNullOrEmpty(data) || data == "none") return false;

        Inventory inv = npc.GetInventory();
        if (inv == null) return false;

        // A corrupt or incompatible string throws inside ZPackage or Inventory.Load. The exception
        // is logged and reported as false, so the Start postfix carries on.
        try
        {
            inv.Load(new ZPackage(data));
            EquipBestAvailableGear(npc);
            return true;
        }
        catch (Exception e)
        {
            VikingAIPlugin.Log.LogWarning($"Failed to deserialize NPC inventory for {npc.name}: {e.Message}");
            return false;
        }
    }

    /// <summary>
    /// Nothing is compared or ranked. Every unequipped weapon, shield or armor item is passed to
    /// EquipItem in inventory order, so the result for a shared slot depends on that order and on
    /// EquipItem.
    /// </summary>
    public static void EquipBestAvailableGear(Humanoid npc)
    {
        if (npc == null || npc.IsPlayer()) return;
        Inventory inv = npc.GetInventory();
        if (inv == null) return;

        List<ItemDrop.ItemData> items = inv.GetAllItems();
        for (int i = 0; i < items.Count; i++)
        {
            ItemDrop.ItemData item = items[i];
            if (item?.m_shared == null) continue;

            ItemDrop.ItemData.ItemType itemType = item.m_shared.m_itemType;
            bool isGear = itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon ||
                          itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon ||
                          itemType == ItemDrop.ItemData.ItemType.Bow ||
                          itemType == ItemDrop.ItemData.ItemType.Shield ||
                          itemType == ItemDrop.ItemData.ItemType.Helmet ||
                          itemType == ItemDrop.ItemData.ItemType.Chest ||
                          itemType == ItemDrop.ItemData.ItemType.Legs ||
                          itemType == ItemDrop.ItemData.ItemType.Shoulder;

            if (isGear && !item.m_equipped)
            {
                npc.EquipItem(item, false);
            }
        }
    }

    [HarmonyPatch(typeof(Humanoid), "Start")]
    [HarmonyPostfix]
    private static void Humanoid_Start_Postfix(Humanoid __instance)
    {
        if (!Configuration.ModConfig.ModEnabled.Value || __instance == null || __instance.IsPlayer())
        {
            return;
        }

        // Runs for custom NPCs only. Appearance is set up first, and the saved inventory, with its
        // gear, is applied after.
        AgentBehaviorProfile profile = AgentProfileRegistry.GetProfile(__instance);
        if (profile.IsCustomNpc)
        {
            Prefabs.HumanoidPrefabBuilder.EnsureAppearanceInitialized(__instance);
            LoadNpcInventory(__instance);
        }
    }

    [HarmonyPatch(typeof(Humanoid), "SetupVisEquipment")]
    [HarmonyPostfix]
    private static void Humanoid_SetupVisEquipment_Postfix(Humanoid __instance, VisEquipment visEq, bool isRagdoll)
    {
        if (!Configuration.ModConfig.ModEnabled.Value || __instance == null || __instance.IsPlayer() || visEq == null)
        {
            return;
        }

        // Skipped for ragdolls. A missing hidden item or drop prefab sends hash, variant and
        // quality 0. The right back slot takes no variant argument.
        if (!isRagdoll)
        {
            // Read hidden back items
            ItemDrop.ItemData hiddenLeft = _hiddenLeft(__instance);
            ItemDrop.ItemData hiddenRight = _hiddenRight(__instance);

            visEq.SetLeftBackItem(
                hiddenLeft != null && hiddenLeft.m_dropPrefab != null ? hiddenLeft.m_dropPrefab.name.GetStableHashCode() : 0,
                hiddenLeft != null ? hiddenLeft.m_variant : 0,
                hiddenLeft != null ? hiddenLeft.m_quality : 0);

            visEq.SetRightBackItem(
                hiddenRight != null && hiddenRight.m_dropPrefab != null ? hiddenRight.m_dropPrefab.name.GetStableHashCode() : 0,
                hiddenRight != null ? hiddenRight.m_quality : 0);
        }

        // Read cached facial hair settings
        string beard = _beardItem(__instance);
        string hair = _hairItem(__instance);

        // Empty names are skipped, which leaves whatever hair or beard VisEquipment already has
        // unchanged.
        if (!string.IsNullOrEmpty(beard))
        {
            visEq.SetBeardItem(beard.GetStableHashCode());
        }
        if (!string.IsNullOrEmpty(hair))
        {
            visEq.SetHairItem(hair.GetStableHashCode());
        }
    }
}
