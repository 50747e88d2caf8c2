// Stand-in for the game's VisEquipment: keeps the visible equipment, body model, colours, hair and beard it is set to.
using UnityEngine;

public class VisEquipment : MonoBehaviour
{
    public bool m_isPlayer;
    public Player m_playerComponent;

    // What is shown: item prefab name hashes (0 none) with variant and quality where given.
    public int m_leftItem, m_leftItemVariant, m_rightItem;
    public int m_leftBackItem, m_leftBackItemVariant, m_leftBackItemQuality, m_rightBackItem, m_rightBackItemQuality;
    public int m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_shoulderItemVariant;
    public int m_hairItem, m_beardItem, m_modelIndex;
    public Vector3 m_skinColor = Vector3.one, m_hairColor = Vector3.one;

    /// <summary>
    /// Setters here only store the value. The game's VisEquipment takes item names, writes their
    /// hashes to the ZDO and attaches the matching models on a later update.
    /// </summary>
    public void SetLeftItem(int hash, int variant)
    {
        m_leftItem = hash;
        m_leftItemVariant = variant;
    }

    public void SetRightItem(int hash) => m_rightItem = hash;

    public void SetLeftBackItem(int hash, int variant, int quality)
    {
        m_leftBackItem = hash;
        m_leftBackItemVariant = variant;
        m_leftBackItemQuality = quality;
    }

    public void SetRightBackItem(int hash, int quality)
    {
        m_rightBackItem = hash;
        m_rightBackItemQuality = quality;
    }

    public void SetChestItem(int hash) => m_chestItem = hash;
    public void SetLegItem(int hash) => m_legItem = hash;
    public void SetHelmetItem(int hash) => m_helmetItem = hash;

    public void SetShoulderItem(int hash, int variant)
    {
        m_shoulderItem = hash;
        m_shoulderItemVariant = variant;
    }

    public void SetHairItem(int hash) => m_hairItem = hash;
    public void SetBeardItem(int hash) => m_beardItem = hash;
    public void SetModel(int index) => m_modelIndex = index;
    public void SetSkinColor(Vector3 color) => m_skinColor = color;
    public void SetHairColor(Vector3 color) => m_hairColor = color;
}
