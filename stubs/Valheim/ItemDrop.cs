// Stand-in for the game's ItemDrop: an item lying in the world, with its item data and the shared data of its kind.
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Legs, Hands, Trophy,
            TwoHandedWeapon, Torch, Misc, Shoulder,
        }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Misc;
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public float m_aiAttackRange = 2f;
            public float m_aiAttackInterval = 2f;
            public HitData.DamageTypes m_damages;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public bool m_equipped;
        public GameObject m_dropPrefab;

        // The copy shares the kind's shared data, as every item of one kind does.
        public ItemData Clone() => (ItemData)MemberwiseClone();

        public float GetWeight(int stackOverride = -1) => m_shared.m_weight * (stackOverride >= 0 ? stackOverride : m_stack);
    }
}
