using HarmonyLib;
using UnityEngine;
using VikingAI.NPC.Prefabs;
using VikingAI.Profiles;

namespace VikingAI.NPC.Equipment
{
    /// <summary>
    /// Orchestrates synchronization of the custom NPC inventory and visual equipment to the network.
    /// Inventory serialization (Base64 string) is stored on the ZDO by the owner.
    /// </summary>
    [HarmonyPatch]
    public static class NpcEquipmentController
    {
        /// <summary>ZDO string key for NPC's serialized inventory ("VAI_v1_Inv").</summary>
        public static readonly int ZdoKeyInventory = "VAI_v1_Inv".GetStableHashCode();

        /// <summary>
        /// These accessors read private Humanoid fields; the field names must match the game's own
        /// or type initialisation fails.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> _hiddenLeft
            = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenLeftItem");

        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> _hiddenRight
            = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenRightItem");

        private static readonly AccessTools.FieldRef<Humanoid, string> _beardItem
            = AccessTools.FieldRefAccess<Humanoid, string>("m_beardItem");

        private static readonly AccessTools.FieldRef<Humanoid, string> _hairItem
            = AccessTools.FieldRefAccess<Humanoid, string>("m_hairItem");

        /// <summary>
        /// Saves the NPC's inventory serialized data onto the ZDO key.
        /// Must only be called by ZNet owner.
        /// </summary>
        public static void SaveNpcInventory(Humanoid npc)
        {
            if (npc == null || npc.IsPlayer())
                return;

            ZNetView nview = AgentProfileRegistry.GetNView(npc);
            if (nview == null || !nview.IsValid() || !nview.IsOwner())
                return;

            Inventory inventory = npc.GetInventory();
            if (inventory == null)
                return;

            ZPackage pkg = new ZPackage();
            inventory.Save(pkg);
            // The inventory is stored as a Base64 string, so it travels with the ZDO to every peer
            // and into saves.
            nview.GetZDO().Set(ZdoKeyInventory, pkg.GetBase64());
        }

        /// <summary>
        /// Loads and deserializes the inventory from the ZDO key and equips its gear.
        /// Returns false if nothing was stored or loading failed.
        /// </summary>
        public static bool LoadNpcInventory(Humanoid npc)
        {
            if (npc == null || npc.IsPlayer())
                return false;

            ZNetView nview = AgentProfileRegistry.GetNView(npc);
            if (nview == null || !nview.IsValid())
                return false;

            string base64 = nview.GetZDO().GetString(ZdoKeyInventory);
            // Empty or "none" means no saved inventory, and the Humanoid keeps the gear it already
            // had.
            if (string.IsNullOrEmpty(base64) || base64 == "none")
                return false;

            Inventory inventory = npc.GetInventory();
            if (inventory == null)
                return false;

            try
            {
                // A corrupt string throws here and is logged; the catch reports failure instead of
                // breaking Start.
                ZPackage pkg = new ZPackage(base64);
                inventory.Load(pkg);

                // Gear is equipped after the load so the visuals match the restored items.
                EquipBestAvailableGear(npc);
                return true;
            }
            catch (System.Exception ex)
            {
                VikingAIPlugin.Log.LogWarning($"Failed to deserialize NPC inventory for {npc.name}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Initializes appearance and restores the saved inventory of custom NPCs on start.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), "Start")]
        [HarmonyPostfix]
        private static void Humanoid_Start_Postfix(Humanoid __instance)
        {
            if (!Configuration.ModConfig.ModEnabled.Value || __instance == null || __instance.IsPlayer())
                return;

            AgentBehaviorProfile profile = AgentProfileRegistry.GetProfile(__instance);
            if (!profile.IsCustomNpc)
                return;

            // Appearance is set before the inventory loads so hair and beard exist before gear is
            // equipped.
            HumanoidPrefabBuilder.EnsureAppearanceInitialized(__instance);

            // Load serialized inventory if serialized on ZDO
            LoadNpcInventory(__instance);
        }

        /// <summary>
        /// Pre-aligns visual equipment configurations (back items, beard, hair) immediately after visuals are set.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), "SetupVisEquipment")]
        [HarmonyPostfix]
        private static void Humanoid_SetupVisEquipment_Postfix(Humanoid __instance, VisEquipment visEq, bool isRagdoll)
        {
            if (!Configuration.ModConfig.ModEnabled.Value || __instance == null || __instance.IsPlayer() || visEq == null)
                return;

            // Back items are skipped for ragdolls, while hair and beard are still applied to them.
            if (!isRagdoll)
            {
                // Hidden back equipment
                var leftBack = _hiddenLeft(__instance);
                var rightBack = _hiddenRight(__instance);

                // Only the left back item passes a variant, matching the arguments each
                // VisEquipment setter takes.
                visEq.SetLeftBackItem(
                    leftBack != null && leftBack.m_dropPrefab != null ? leftBack.m_dropPrefab.name.GetStableHashCode() : 0,
                    leftBack != null ? leftBack.m_variant : 0,
                    leftBack != null ? leftBack.m_quality : 0);

                visEq.SetRightBackItem(
                    rightBack != null && rightBack.m_dropPrefab != null ? rightBack.m_dropPrefab.name.GetStableHashCode() : 0,
                    rightBack != null ? rightBack.m_quality : 0);
            }

            // Set beard & hair
            string beard = _beardItem(__instance);
            string hair = _hairItem(__instance);

            if (!string.IsNullOrEmpty(beard))
            {
                visEq.SetBeardItem(beard.GetStableHashCode());
            }
            if (!string.IsNullOrEmpty(hair))
            {
                visEq.SetHairItem(hair.GetStableHashCode());
            }
        }

        /// <summary>
        /// Equips every unequipped weapon, shield and armor item in the inventory.
        /// </summary>
        public static void EquipBestAvailableGear(Humanoid npc)
        {
            if (npc == null || npc.IsPlayer())
                return;

            Inventory inv = npc.GetInventory();
            if (inv == null)
                return;

            var allItems = inv.GetAllItems();
            for (int i = 0; i < allItems.Count; i++)
            {
                var item = allItems[i];
                if (item != null && item.m_shared != null)
                {
                    // Basic equip on load
                    if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon ||
                        item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon ||
                        item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow ||
                        item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield ||
                        item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Helmet ||
                        item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Chest ||
                        item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Legs ||
                        item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shoulder)
                    {
                        // A later item of the same type replaces the one equipped before it, so
                        // the last match in inventory order stays equipped.
                        if (!item.m_equipped)
                        {
                            npc.EquipItem(item, false);
                        }
                    }
                }
            }
        }
    }
}
