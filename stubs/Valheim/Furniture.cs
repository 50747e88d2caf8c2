// Stand-in for the game's Bed, Chair, Container and Incinerator pieces.
using UnityEngine;

public class Bed : MonoBehaviour
{
    public Transform m_spawnPoint;

    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();
}

public class Chair : MonoBehaviour
{
    public Transform m_attachPoint;
    public string m_attachAnimation = "attach_chair";
    public Vector3 m_detachOffset = new Vector3(0f, 0.5f, 0f);

    // In use while an attached character sits on the attach point.
    public bool IsInUse()
    {
        Vector3 seat = m_attachPoint != null ? m_attachPoint.position : transform.position;
        foreach (Character c in Character.GetAllCharacters())
            if (c != null && c.IsAttached() && (c.transform.position - seat).sqrMagnitude < 0.25f) return true;
        return false;
    }
}

public class Container : MonoBehaviour
{
    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;

    private Inventory m_inventory;

    private void Awake() => m_inventory = new Inventory(m_name, null, m_width, m_height);
}

// Marks a container that destroys what is put in it.
public class Incinerator : MonoBehaviour
{
}
