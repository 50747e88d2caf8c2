// Stand-in for the game's BaseAI: the plain AI loop (senses, paths, moving, following, wandering).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    private static int m_viewBlockMask;
    private static readonly List<BaseAI> s_instances = new List<BaseAI>();
    private static readonly int s_alertKey = "alert".GetStableHashCode();
    private static readonly int s_aggravatedKey = "aggravated".GetStableHashCode();
    private static readonly int s_spawnPointKey = "spawnpoint".GetStableHashCode();

    static BaseAI() => StandInEngine.WorldReset += () => { m_viewBlockMask = 0; s_instances.Clear(); };

    public float m_viewRange = 50f;
    public float m_viewAngle = 90f;
    public float m_hearRange = 9999f;
    public bool m_mistVision;
    public Pathfinding.AgentType m_pathAgentType = Pathfinding.AgentType.Humanoid;
    public bool m_serpentMovement;
    public bool m_smoothMovement = true;
    public bool m_avoidFire;
    public bool m_avoidWater = true;
    public bool m_aggravatable;
    public float m_jumpInterval;
    public float m_randomMoveInterval = 5f;
    public float m_randomMoveRange = 4f;
    public string m_spawnMessage = "";
    public string m_deathMessage = "";
    public string m_alertedMessage = "";

    protected Character m_character;
    protected ZNetView m_nview;
    protected Vector3 m_spawnPoint;
    protected float m_lastAlertTime;
    private List<Vector3> m_path = new List<Vector3>();
    private readonly List<Vector3> m_havePathTemp = new List<Vector3>();
    private float m_jumpTimer;
    private float m_lastFindPathTime = -999f;
    private Vector3 m_lastFindPathTarget;
    private bool m_lastFindPathResult;
    private float m_randomMoveUpdateTimer;
    private Vector3 m_randomMoveTarget;
    private bool m_haveRandomMoveTarget;
    private System.Random m_rng;

    protected virtual void Awake()
    {
        if (m_viewBlockMask == 0)
            m_viewBlockMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "viewblock");
        s_instances.Add(this);
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        // Wander points come from a System.Random seeded with the instance ID, so the same object
        // repeats the same wandering; the game draws them from Unity's shared Random instead.
        m_rng = new System.Random(GetInstanceID());
        m_path = new List<Vector3>(); // its own list, whatever a prefab copy carried over
        m_spawnPoint = transform.position;
        if (m_character != null) m_character.m_onDamaged += OnDamaged;
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        m_spawnPoint = zdo.GetVec3(s_spawnPointKey, m_spawnPoint);
        if (m_nview.IsOwner()) zdo.Set(s_spawnPointKey, m_spawnPoint);
    }

    protected virtual void OnDestroy() => s_instances.Remove(this);

    protected virtual void Update()
    {
        if (m_nview == null || !m_nview.IsOwner() || m_character == null) return;
        UpdateAI(Time.deltaTime);
    }

    protected virtual bool UpdateAI(float dt)
    {
        if (!m_nview.IsOwner()) return false;
        m_jumpTimer += dt;
        return true;
    }

    // A projectile landing near creatures: each AI within range hears it through its RPC.
    public static void DoProjectileHitNoise(Vector3 center, float range, Character attacker)
    {
        foreach (BaseAI ai in s_instances.ToArray())
            if (ai != null && ai.m_nview != null && ai.m_nview.IsValid() && Vector3.Distance(ai.transform.position, center) <= range)
                ai.m_nview.InvokeRPC("RPC_OnNearProjectileHit", center, range, attacker != null ? attacker.GetZDOID() : ZDOID.None);
    }

    protected virtual void OnDamaged(float damage, Character attacker)
    {
        SetAlerted(true);
        if (m_aggravatable && attacker != null && attacker.IsPlayer()) SetAggravated(true);
    }

    public bool IsAlerted() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(s_alertKey);

    public void SetAlerted(bool alert)
    {
        if (alert) m_lastAlertTime = Time.time;
        if (m_nview != null && m_nview.IsOwner()) m_nview.GetZDO().Set(s_alertKey, alert);
    }

    public bool IsAggravated() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(s_aggravatedKey);

    public void SetAggravated(bool aggravated)
    {
        if (m_aggravatable && m_nview != null && m_nview.IsOwner()) m_nview.GetZDO().Set(s_aggravatedKey, aggravated);
    }

    // The game's hostility table by faction, after group, taming and aggravation.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        if (a.GetGroup().Length > 0 && a.GetGroup() == b.GetGroup()) return false;
        Character.Faction fa = a.GetFaction(), fb = b.GetFaction();
        bool ta = a.IsTamed(), tb = b.IsTamed();
        if (ta || tb)
            return !((ta && tb) || (ta && fb == Character.Faction.Players) || (tb && fa == Character.Faction.Players));
        BaseAI aiA = a.GetBaseAI(), aiB = b.GetBaseAI();
        if ((aiA != null && aiA.IsAggravated() && fb == Character.Faction.Players) ||
            (aiB != null && aiB.IsAggravated() && fa == Character.Faction.Players)) return true;
        if (fa == fb) return false;
        switch (fa)
        {
            case Character.Faction.AnimalsVeg:
            case Character.Faction.PlayerSpawned:
                return true;
            case Character.Faction.Players:
                return fb != Character.Faction.Dverger;
            case Character.Faction.Boss:
                return fb == Character.Faction.Players;
            case Character.Faction.Dverger:
                return fb != Character.Faction.Players && fb != Character.Faction.AnimalsVeg;
            default:
                return fb != Character.Faction.Boss;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanSenseTarget(Character target, bool passiveAggresive)
    {
        if (target == null) return false;
        if (!passiveAggresive && ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoMonsters) &&
            !(m_character.IsTamed() && target.GetBaseAI() != null && target.GetBaseAI().IsAlerted())) return false;
        return CanHearTarget(target) || CanSeeTarget(target);
    }

    // Vanilla hearing: within the hear range (12 m indoors) and within the target's noise.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanHearTarget(Character target)
    {
        if (target == null || (target is Player p && p.InGhostMode())) return false;
        float range = Character.InInterior(transform) ? Mathf.Min(12f, m_hearRange) : m_hearRange;
        float dist = Vector3.Distance(target.transform.position, transform.position);
        return dist <= range && dist <= target.GetNoiseRange();
    }

    // Vanilla sight: range scaled by the target's stealth, view cone (all round when alerted), line of sight, mist.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanSeeTarget(Character target)
    {
        if (target == null || (target is Player p && p.InGhostMode())) return false;
        Vector3 eye = m_character.m_eye != null ? m_character.m_eye.position : m_character.GetCenterPoint();
        Vector3 point = target.GetCenterPoint();
        Vector3 delta = point - eye;
        float dist = delta.magnitude;
        if (dist > m_viewRange * target.GetStealthFactor()) return false;
        if (!IsAlerted() && Vector3.Angle(new Vector3(delta.x, 0f, delta.z), transform.forward) > m_viewAngle) return false;
        if (dist > 0.01f && Physics.Raycast(eye, delta / dist, dist, m_viewBlockMask)) return false;
        return m_mistVision || !ParticleMist.IsMistBlocked(eye, point);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool FindPath(Vector3 target)
    {
        float now = Time.time;
        // A path is asked for at most once a second per target, unless the last one has been walked or dropped.
        if (now - m_lastFindPathTime < 1f && Vector3.Distance(target, m_lastFindPathTarget) < 1f && (m_path.Count > 0 || !m_lastFindPathResult))
            return m_lastFindPathResult;
        m_lastFindPathTime = now;
        m_lastFindPathTarget = target;
        m_lastFindPathResult = Pathfinding.instance != null && Pathfinding.instance.GetPath(transform.position, target, m_path, m_pathAgentType);
        return m_lastFindPathResult;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HavePath(Vector3 target)
    {
        if (m_character.IsFlying()) return true;
        return Pathfinding.instance != null && Pathfinding.instance.GetPath(transform.position, target, m_havePathTemp, m_pathAgentType);
    }

    // Walks the path toward point; true once within dist (or when no path leads there).
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        Vector3 pos = transform.position;
        if (DistanceXZ(point, pos) < Mathf.Max(dist, 0.2f)) { StopMoving(); return true; }
        if (m_character.IsFlying())
        {
            MoveTowards(point - pos, run);
            return false;
        }
        if (!FindPath(point)) { StopMoving(); return true; }
        while (m_path.Count > 0 && DistanceXZ(m_path[0], pos) < 0.5f) m_path.RemoveAt(0);
        if (m_path.Count == 0) { StopMoving(); return true; }
        Vector3 dir = m_path[0] - pos;
        dir.y = 0f;
        MoveTowards(dir.normalized, run);
        return false;
    }

    private static float DistanceXZ(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveTowards(Vector3 dir, bool run)
    {
        dir = dir.normalized;
        LookTowards(dir);
        if (m_smoothMovement)
        {
            Vector3 flat = new Vector3(dir.x, 0f, dir.z).normalized;
            Vector3 forward = transform.forward;
            forward.y = 0f;
            Vector3 move = forward.normalized * Mathf.Clamp01(Vector3.Dot(flat, forward.normalized));
            move.y = dir.y;
            m_character.SetMoveDir(move);
        }
        else m_character.SetMoveDir(dir);
        m_character.SetRun(run);
        if (m_jumpInterval > 0f && m_jumpTimer >= m_jumpInterval)
        {
            m_jumpTimer = 0f;
            m_character.Jump();
        }
    }

    protected void LookAt(Vector3 point) => LookTowards(point - transform.position);

    public void LookTowards(Vector3 dir)
    {
        dir.y = 0f;
        m_character.SetLookDir(dir);
    }

    protected bool IsLookingAt(Vector3 point, float maxAngle)
    {
        Vector3 d = point - transform.position;
        d.y = 0f;
        return d.sqrMagnitude < 0.01f || Vector3.Angle(d, transform.forward) <= maxAngle;
    }

    public void StopMoving() => m_character.SetMoveDir(Vector3.zero);

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void Follow(GameObject go, float dt)
    {
        float dist = Vector3.Distance(go.transform.position, transform.position);
        if (dist < 3f) StopMoving();
        else MoveTo(dt, go.transform.position, 0f, dist > 10f);
    }

    // Wanders to random points round the centre, a new one every m_randomMoveInterval seconds.
    protected void RandomMovement(float dt, Vector3 centerPoint, bool snapToGround)
    {
        m_randomMoveUpdateTimer -= dt;
        if (m_randomMoveUpdateTimer <= 0f)
        {
            m_randomMoveUpdateTimer = m_randomMoveInterval * (1f + (float)m_rng.NextDouble() * 0.5f);
            float angle = (float)m_rng.NextDouble() * Mathf.PI * 2f;
            float radius = (float)m_rng.NextDouble() * m_randomMoveRange;
            m_randomMoveTarget = centerPoint + new Vector3(Mathf.Sin(angle) * radius, 0f, Mathf.Cos(angle) * radius);
            if (snapToGround && ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(m_randomMoveTarget, out float h))
                m_randomMoveTarget.y = h;
            m_haveRandomMoveTarget = m_randomMoveRange > 0.1f;
        }
        if (!m_haveRandomMoveTarget) { StopMoving(); return; }
        if (MoveTo(dt, m_randomMoveTarget, 0.5f, IsAlerted())) m_haveRandomMoveTarget = false;
    }
}
