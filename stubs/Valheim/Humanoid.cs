// Stand-in for the game's Humanoid: a Character with inventory, equipment slots, hair and beard, and weapon attacks.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Gear handling and combat are simplified here: a swing deals its damage at once with no attack
/// animation or hit check, unlike the game.
/// </summary>
public class Humanoid : Character
{
    [Serializable]
    public class ItemSet
    {
        public GameObject[] m_items = new GameObject[0];
    }

    [Serializable]
    public class RandomItem
    {
        public GameObject m_prefab;
        public float m_chance = 0.5f;
    }

    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public GameObject[] m_randomArmor = new GameObject[0];
    public GameObject[] m_randomShield = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];
    public RandomItem[] m_randomItems = new RandomItem[0];

    protected Inventory m_inventory;
    protected VisEquipment m_visEquipment;
    protected ItemDrop.ItemData m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem;
    protected ItemDrop.ItemData m_hiddenLeftItem, m_hiddenRightItem;
    protected string m_hairItem = "";
    protected string m_beardItem = "";
    private ItemDrop.ItemData m_unarmed;
    private float m_attackTimer, m_attackCooldown;
    private System.Random m_rng;

    protected override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
        m_inventory = new Inventory("Inventory", null, 8, 4);
        m_rng = new System.Random(GetInstanceID());
        // Bare hands are built with fixed values (5 blunt, reach 2) rather than taken from the
        // game's unarmed weapon prefab.
        m_unarmed = new ItemDrop.ItemData();
        m_unarmed.m_shared.m_name = "Unarmed";
        m_unarmed.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
        m_unarmed.m_shared.m_aiAttackRange = 2f;
        m_unarmed.m_shared.m_damages.m_blunt = 5f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Start()
    {
        base.Start();
        if (!IsPlayer() && m_nview != null && m_nview.IsOwner()) GiveDefaultItems();
        SetupEquipment();
    }

    private void GiveDefaultItems()
    {
        foreach (GameObject prefab in m_defaultItems) GiveDefaultItem(prefab);
        if (m_randomWeapon.Length > 0) GiveDefaultItem(m_randomWeapon[m_rng.Next(m_randomWeapon.Length)]);
        if (m_randomArmor.Length > 0) GiveDefaultItem(m_randomArmor[m_rng.Next(m_randomArmor.Length)]);
        if (m_randomShield.Length > 0) GiveDefaultItem(m_randomShield[m_rng.Next(m_randomShield.Length)]);
        if (m_randomSets.Length > 0)
            foreach (GameObject prefab in m_randomSets[m_rng.Next(m_randomSets.Length)].m_items) GiveDefaultItem(prefab);
        foreach (RandomItem random in m_randomItems)
            if (m_rng.NextDouble() < random.m_chance) GiveDefaultItem(random.m_prefab);
    }

    private void GiveDefaultItem(GameObject prefab)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        if (m_inventory.AddItem(item)) EquipItem(item, false);
    }

    public Inventory GetInventory() => m_inventory;

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || item.m_shared == null) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                if (m_leftItem != null && m_leftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow) UnequipItem(m_leftItem, false);
                UnequipItem(m_rightItem, false);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                UnequipItem(m_rightItem, false);
                UnequipItem(m_leftItem, false);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Bow:
                UnequipItem(m_rightItem, false);
                UnequipItem(m_leftItem, false);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                if (m_rightItem != null && m_rightItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon) UnequipItem(m_rightItem, false);
                UnequipItem(m_leftItem, false);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Helmet: UnequipItem(m_helmetItem, false); m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Chest: UnequipItem(m_chestItem, false); m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: UnequipItem(m_legItem, false); m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: UnequipItem(m_shoulderItem, false); m_shoulderItem = item; break;
            // Torches, ammo, hand items and other types are not equipped here, though the game
            // equips them; triggerEquipEffects is ignored.
            default: return false;
        }
        item.m_equipped = true;
        SetupEquipment();
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        item.m_equipped = false;
        SetupEquipment();
    }

    // Puts the hand items away (on the back); ShowHandItems takes them out again.
    public void HideHandItems(bool onlyRightHand = false, bool animation = true)
    {
        if (m_rightItem == null && (onlyRightHand || m_leftItem == null)) return;
        ItemDrop.ItemData right = m_rightItem, left = m_leftItem;
        UnequipItem(right, false);
        m_hiddenRightItem = right;
        if (!onlyRightHand)
        {
            UnequipItem(left, false);
            m_hiddenLeftItem = left;
        }
        SetupEquipment();
    }

    private void ShowHandItems(bool onlyRightHand, bool animation)
    {
        ItemDrop.ItemData right = m_hiddenRightItem, left = onlyRightHand ? null : m_hiddenLeftItem;
        m_hiddenRightItem = null;
        if (!onlyRightHand) m_hiddenLeftItem = null;
        if (left != null) EquipItem(left, false);
        if (right != null) EquipItem(right, false);
        SetupEquipment();
    }

    public void SetHair(string hair)
    {
        m_hairItem = hair ?? "";
        SetupEquipment();
    }

    public void SetBeard(string beard)
    {
        m_beardItem = beard ?? "";
        SetupEquipment();
    }

    public void SetupEquipment()
    {
        if (m_visEquipment != null) SetupVisEquipment(m_visEquipment, false);
    }

    private static int Hash(ItemDrop.ItemData item) => item != null && item.m_dropPrefab != null ? item.m_dropPrefab.name.GetStableHashCode() : 0;

    // Hands and armour for everyone; the back slots and hair/beard only for players, as the game does.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void SetupVisEquipment(VisEquipment visEq, bool isRagdoll)
    {
        if (!isRagdoll)
        {
            visEq.SetLeftItem(Hash(m_leftItem), m_leftItem != null ? m_leftItem.m_variant : 0);
            visEq.SetRightItem(Hash(m_rightItem));
            if (IsPlayer())
            {
                visEq.SetLeftBackItem(Hash(m_hiddenLeftItem), m_hiddenLeftItem != null ? m_hiddenLeftItem.m_variant : 0, m_hiddenLeftItem != null ? m_hiddenLeftItem.m_quality : 0);
                visEq.SetRightBackItem(Hash(m_hiddenRightItem), m_hiddenRightItem != null ? m_hiddenRightItem.m_quality : 0);
            }
        }
        visEq.SetChestItem(Hash(m_chestItem));
        visEq.SetLegItem(Hash(m_legItem));
        visEq.SetHelmetItem(Hash(m_helmetItem));
        visEq.SetShoulderItem(Hash(m_shoulderItem), m_shoulderItem != null ? m_shoulderItem.m_variant : 0);
        if (IsPlayer())
        {
            visEq.SetBeardItem(m_beardItem.Length > 0 ? m_beardItem.GetStableHashCode() : 0);
            visEq.SetHairItem(m_hairItem.Length > 0 ? m_hairItem.GetStableHashCode() : 0);
        }
    }

    // The right-hand weapon, else a bow in the left hand, else bare hands.
    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && (m_rightItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon ||
                                    m_rightItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon)) return m_rightItem;
        if (m_leftItem != null && m_leftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow) return m_leftItem;
        return m_unarmed;
    }

    public override bool InAttack() => m_attackTimer > 0f;

    // One swing with the current weapon: a hit on the target if it is within the weapon's reach.
    public bool StartAttack(Character target)
    {
        if (InAttack() || m_attackCooldown > 0f || IsDead() || !CanMove()) return false;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        m_attackTimer = 0.6f;
        m_attackCooldown = Mathf.Max(1f, weapon.m_shared.m_aiAttackInterval);
        AddNoise(15f);
        // The hit lands in the same call if the target's edge is within the weapon's AI range plus
        // 0.5, whereas the game hits later through its attack's own detection.
        if (target != null && Vector3.Distance(target.transform.position, transform.position) - target.GetRadius() <= weapon.m_shared.m_aiAttackRange + 0.5f)
        {
            var hit = new HitData { m_damage = weapon.m_shared.m_damages, m_point = target.GetCenterPoint(), m_dir = (target.transform.position - transform.position).normalized };
            hit.SetAttacker(this);
            target.Damage(hit);
        }
        return true;
    }

    protected override void FixedUpdate()
    {
        base.FixedUpdate();
        m_attackTimer -= Time.fixedDeltaTime;
        m_attackCooldown -= Time.fixedDeltaTime;
    }
}
