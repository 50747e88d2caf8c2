// Stand-in for the game's Door: its ZDO state (1 or -1 open to a side, 0 closed), toggled by the UseDoor RPC; an open door lets through.
using UnityEngine;

public class Door : MonoBehaviour
{
    public ItemDrop m_keyItem;
    public bool m_canNotBeClosed;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<bool>("UseDoor", RPC_UseDoor);
        UpdateState();
    }

    private void Update() => UpdateState();

    private void RPC_UseDoor(long uid, bool forward)
    {
        if (!m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        int state = zdo.GetInt(ZDOVars.s_state);
        if (state == 0) zdo.Set(ZDOVars.s_state, forward ? 1 : -1);
        else if (!m_canNotBeClosed) zdo.Set(ZDOVars.s_state, 0);
        UpdateState();
    }

    // The leaf swings out of the doorway when open: its colliders only block while the door is closed.
    private void UpdateState()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        bool closed = m_nview.GetZDO().GetInt(ZDOVars.s_state) == 0;
        foreach (Collider c in GetComponentsInChildren<Collider>(true)) c.enabled = closed;
    }
}
