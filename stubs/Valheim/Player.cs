// Stand-in for the game's Player: the local player, player lookups, ghost/fly modes, stealth and teleporting.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    private static readonly int s_playerIdKey = "playerID".GetStableHashCode();

    static Player() => StandInEngine.WorldReset += () => { s_players.Clear(); m_localPlayer = null; };

    private bool m_debugFly, m_ghostMode;
    private bool m_teleporting, m_distantTeleport;
    private float m_teleportTimer, m_teleportCooldown = 10f;
    private Vector3 m_teleportTargetPos;
    private Quaternion m_teleportTargetRot;

    // The first player that wakes up owned by this peer is the local one.
    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        if (zdo.GetLong(s_playerIdKey) == 0L) zdo.Set(s_playerIdKey, (long)zdo.m_uid.ID + 1L);
        if (m_localPlayer == null && m_nview.IsOwner()) m_localPlayer = this;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public override bool IsPlayer() => true;
    public long GetPlayerID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(s_playerIdKey) : 0L;

    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        Player closest = null;
        float best = maxRange;
        foreach (Player p in s_players)
        {
            if (p == null) continue;
            float d = Vector3.Distance(p.transform.position, point);
            if (d < best) { best = d; closest = p; }
        }
        return closest;
    }

    public bool InDebugFlyMode() => m_debugFly;
    public bool InGhostMode() => m_ghostMode;
    public void SetGhostMode(bool ghostmode) => m_ghostMode = ghostmode;

    // Crouching halves how far the player can be seen.
    public override float GetStealthFactor() => IsCrouching() ? 0.5f : 1f;

    // A player's death leaves the body in the world (the game respawns it); only the dead flag changes.
    protected override void OnDeath() => SetMoveDir(Vector3.zero);

    // Starts a teleport as the game does: the player arrives on a later frame (2 s for a distant one).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting() || m_teleportCooldown < 2f) return false;
        m_teleporting = true;
        m_distantTeleport = distantTeleport;
        m_teleportTimer = 0f;
        m_teleportCooldown = 0f;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        return true;
    }

    public bool IsTeleporting() => m_teleporting;

    private void Update()
    {
        if (!m_teleporting)
        {
            m_teleportCooldown += Time.deltaTime;
            return;
        }
        m_teleportTimer += Time.deltaTime;
        if (m_teleportTimer <= (m_distantTeleport ? 2f : 0f)) return;
        transform.position = m_teleportTargetPos;
        transform.rotation = m_teleportTargetRot;
        SetLookDir(m_teleportTargetRot * Vector3.forward);
        if (m_nview != null && m_nview.IsOwner())
        {
            m_nview.GetZDO().SetPosition(m_teleportTargetPos);
            m_nview.GetZDO().SetRotation(m_teleportTargetRot);
        }
        m_teleporting = false;
    }
}
