// Stand-in for the game's Character: every creature and player (health, faction, level, senses' inputs, movement).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour, Hoverable
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned }

    private static readonly List<Character> s_characters = new List<Character>();
    private static readonly int s_maxHealthKey = "max_health".GetStableHashCode();
    private static readonly int s_solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
    private static readonly RaycastHit[] s_hits = new RaycastHit[32];
    private const float StepHeight = 0.5f, Gravity = 20f;

    static Character() => StandInEngine.WorldReset += () => s_characters.Clear();

    public string m_name = "";
    public string m_group = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public bool m_flying;
    public Transform m_eye;
    public float m_health = 10f;
    public float m_walkSpeed = 1.6f;
    public float m_speed = 4f;
    public float m_runSpeed = 7f;
    public float m_crouchSpeed = 2f;
    public float m_turnSpeed = 300f;
    public float m_jumpForce = 8f;
    public System.Action<float, Character> m_onDamaged;

    protected ZNetView m_nview;
    private BaseAI m_baseAI;
    private CapsuleCollider m_collider;
    [SerializeField] private int m_level = 1;
    private Vector3 m_moveDir, m_lookDir, m_currentVel;
    private bool m_run, m_walk, m_crouch, m_dead, m_groundContact = true;
    private float m_verticalVel, m_noiseRange, m_interiorFloor = float.NaN;

    public static List<Character> GetAllCharacters() => s_characters;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_collider = GetComponent<CapsuleCollider>();
        m_lookDir = transform.forward;
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
        ZDO zdo = m_nview.GetZDO();
        m_level = zdo.GetInt(ZDOVars.s_level, m_level);
        if (m_nview.IsOwner()) zdo.Set(ZDOVars.s_level, m_level);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void Start()
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        SetupMaxHealth();
        ZDO zdo = m_nview.GetZDO();
        if (zdo.GetFloat(ZDOVars.s_health, -1f) < 0f) zdo.Set(ZDOVars.s_health, GetMaxHealth());
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    // Level on the ZDO; non-players get m_health per level.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLevel(int level)
    {
        if (level < 1) return;
        m_level = level;
        if (m_nview != null && m_nview.IsOwner())
        {
            m_nview.GetZDO().Set(ZDOVars.s_level, level);
            SetupMaxHealth();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetLevel()
    {
        if (m_nview != null && m_nview.IsValid()) m_level = m_nview.GetZDO().GetInt(ZDOVars.s_level, m_level);
        return m_level;
    }

    private void SetupMaxHealth()
    {
        float max = IsPlayer() ? m_health : m_health * GetLevel();
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(s_maxHealthKey, max);
        if (zdo.GetFloat(ZDOVars.s_health, max) > max) zdo.Set(ZDOVars.s_health, max);
    }

    public float GetMaxHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(s_maxHealthKey, m_health) : m_health;
    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, GetMaxHealth()) : 0f;
    public float GetHealthPercentage() => GetHealth() / Mathf.Max(0.0001f, GetMaxHealth());

    public void SetHealth(float health)
    {
        if (m_nview != null && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_health, Mathf.Clamp(health, 0f, GetMaxHealth()));
    }

    /// <summary>
    /// showText is ignored in this stub, and the heal is written straight to the ZDO; the game's
    /// Heal sends the amount through an RPC and shows a heal number when showText is true.
    /// </summary>
    public void Heal(float hp, bool showText = true)
    {
        if (hp > 0f && !IsDead()) SetHealth(GetHealth() + hp);
    }

    public bool IsDead() => m_dead || (m_nview != null && m_nview.IsValid() && GetHealth() <= 0f);

    // Damage travels through the RPC like the game's hits.
    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit);
    }

    /// <summary>
    /// This stub subtracts the hit's total damage as it comes and plays no effects; the game's
    /// damage handling also applies the character's resistances and stagger before taking health.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (hit == null || !m_nview.IsOwner() || IsDead()) return;
        float damage = hit.GetTotalDamage();
        Character attacker = hit.GetAttacker();
        SetHealth(GetHealth() - damage);
        AddNoise(10f);
        if (damage > 0f) m_onDamaged?.Invoke(damage, attacker);
        if (GetHealth() <= 0f) OnDeath();
    }

    /// <summary>
    /// In this stub death only marks the character dead and destroys its object; the game's OnDeath
    /// also plays the death effects and raises the character's death callbacks.
    /// </summary>
    protected virtual void OnDeath()
    {
        if (m_dead) return;
        m_dead = true;
        m_moveDir = Vector3.zero;
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }

    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public BaseAI GetBaseAI() => m_baseAI != null ? m_baseAI : (m_baseAI = GetComponent<BaseAI>());
    public Faction GetFaction() => m_faction;
    public string GetGroup() => m_group;
    public virtual bool IsPlayer() => false;
    public bool IsFlying() => m_flying;

    public bool IsTamed() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_tamed);
    public void SetTamed(bool tamed)
    {
        if (m_nview != null && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_tamed, tamed);
    }

    // The game's base: only a player sitting or sleeping is attached (the plug-in adds its own attachments).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool IsAttached() => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanMove() => !IsDead() && !IsAttached();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        Tameable tameable = GetComponent<Tameable>();
        return tameable != null ? tameable.GetHoverText() : "";
    }

    public string GetHoverName()
    {
        Tameable tameable = GetComponent<Tameable>();
        if (tameable != null) return tameable.GetHoverName();
        return Localization.instance != null ? Localization.instance.Localize(m_name) : m_name;
    }

    public bool InInterior() => InInterior(transform);
    public static bool InInterior(Transform me) => me.position.y > 3000f;

    // Controls, as the player controller or the AI set them.
    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;
    public Vector3 GetMoveDir() => m_moveDir;
    public void SetLookDir(Vector3 dir) { if (dir.sqrMagnitude > 1e-6f) m_lookDir = dir.normalized; }
    public Vector3 GetLookDir() => m_lookDir;
    public void SetRun(bool run) => m_run = run;
    public void SetWalk(bool walk) => m_walk = walk;
    public bool GetWalk() => m_walk;
    public void SetCrouch(bool crouch) => m_crouch = crouch;
    public virtual bool IsCrouching() => m_crouch;
    private bool IsMoving() => new Vector3(m_moveDir.x, 0f, m_moveDir.z).sqrMagnitude > 0.01f;
    public bool IsRunning() => m_run && !m_walk && !m_crouch && IsMoving();
    public bool IsWalking() => m_walk && IsMoving();
    public virtual bool InAttack() => false;
    public Vector3 GetVelocity() => m_currentVel;
    public bool IsOnGround() => m_groundContact;
    public float GetNoiseRange() => m_noiseRange;
    public void AddNoise(float range) => m_noiseRange = Mathf.Max(m_noiseRange, range);
    public virtual float GetStealthFactor() => 1f;

    public float GetRadius() => m_collider != null ? m_collider.radius : 0.5f;
    public float GetHeight() => m_collider != null ? m_collider.height : 1.8f;
    public Vector3 GetCenterPoint() => transform.position + Vector3.up * (GetHeight() * 0.5f);
    public Vector3 GetTopPoint() => transform.position + Vector3.up * GetHeight();

    public void Jump(bool force = false)
    {
        if (!force && (!m_groundContact || !CanMove() || m_jumpForce <= 0f)) return;
        m_verticalVel = m_jumpForce;
        m_groundContact = false;
        AddNoise(8f);
    }

    private float CurrentSpeed() => m_crouch ? m_crouchSpeed : m_walk ? m_walkSpeed : m_run ? m_runSpeed : m_speed;

    /// <summary>
    /// The game moves characters through a Rigidbody and the physics engine; this stub moves the
    /// transform itself. It uses a fixed gravity of 20, snaps to the floor found by FloorHeight
    /// within a 0.5 m step, and uses raycast wall checks in TryMove.
    /// </summary>
    protected virtual void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        float dt = Time.fixedDeltaTime;
        if (dt <= 0f) return;
        if (!m_dead && GetHealth() <= 0f) { OnDeath(); return; }
        m_noiseRange = Mathf.Max(0f, m_noiseRange - dt * 8f);
        if (IsAttached()) { m_currentVel = Vector3.zero; m_verticalVel = 0f; return; }

        Vector3 start = transform.position;
        Vector3 look = new Vector3(m_lookDir.x, 0f, m_lookDir.z);
        if (look.sqrMagnitude > 1e-6f)
            transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(look.normalized), m_turnSpeed * dt);

        Vector3 pos = start;
        Vector3 move = new Vector3(m_moveDir.x, 0f, m_moveDir.z);
        if (CanMove() && move.sqrMagnitude > 1e-4f)
        {
            move = Vector3.ClampMagnitude(move, 1f) * CurrentSpeed() * dt;
            pos = TryMove(pos, move);
            if (IsMoving() && m_groundContact) AddNoise(m_crouch ? 3f : IsRunning() ? 25f : m_walk ? 8f : 15f);
        }

        if (m_flying) { pos.y += m_moveDir.y * CurrentSpeed() * dt; m_groundContact = false; }
        else
        {
            float floor = FloorHeight(pos);
            m_verticalVel -= Gravity * dt;
            float y = pos.y + m_verticalVel * dt;
            // Grounded characters follow small drops and steps; airborne ones fall under gravity.
            if (y <= floor || (m_groundContact && m_verticalVel <= 0f && pos.y - floor < StepHeight))
            {
                y = floor;
                m_verticalVel = 0f;
                m_groundContact = true;
            }
            else m_groundContact = false;
            pos.y = y;
        }
        transform.position = pos;
        m_currentVel = (pos - start) / dt;
    }

    // Highest walkable surface under the feet: a solid collider within a step up, else the terrain (or the
    // dungeon floor the character stood on, above y 3000, where there is no terrain).
    private float FloorHeight(Vector3 pos)
    {
        float floor;
        if (pos.y > 3000f)
        {
            if (float.IsNaN(m_interiorFloor) || Mathf.Abs(pos.y - m_interiorFloor) > 10f) m_interiorFloor = pos.y;
            floor = m_interiorFloor;
        }
        else
        {
            m_interiorFloor = float.NaN;
            floor = ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(pos, out float h) ? h : pos.y;
        }
        Vector3 origin = pos + Vector3.up * StepHeight;
        int n = Physics.RaycastNonAlloc(origin, Vector3.down, s_hits, StepHeight + 200f, s_solidMask);
        for (int i = 0; i < n; i++)
        {
            if (!Blocks(s_hits[i].collider)) continue;
            if (s_hits[i].point.y > floor) floor = s_hits[i].point.y;
            break;
        }
        if (pos.y > 3000f && m_groundContact) m_interiorFloor = floor;
        return floor;
    }

    private bool Blocks(Collider c) =>
        c != null && !c.isTrigger && !c.transform.IsChildOf(transform) && (m_collider == null || !Physics.IsIgnored(m_collider, c));

    // Moves by delta unless a solid collider is in the way; against a wall it slides along the free axis.
    private Vector3 TryMove(Vector3 pos, Vector3 delta)
    {
        if (!Blocked(pos, delta)) return pos + delta;
        Vector3 x = new Vector3(delta.x, 0f, 0f), z = new Vector3(0f, 0f, delta.z);
        if (Mathf.Abs(delta.x) > 1e-4f && !Blocked(pos, x)) return pos + x;
        if (Mathf.Abs(delta.z) > 1e-4f && !Blocked(pos, z)) return pos + z;
        return pos;
    }

    private bool Blocked(Vector3 pos, Vector3 delta)
    {
        float dist = delta.magnitude;
        if (dist < 1e-6f) return false;
        Vector3 dir = delta / dist;
        Vector3 side = Vector3.Cross(Vector3.up, dir) * (GetRadius() * 0.9f);
        float height = GetHeight();
        float[] heights = { StepHeight + 0.05f, height * 0.5f, height - 0.1f };
        foreach (float h in heights)
        {
            for (int s = -1; s <= 1; s++)
            {
                Vector3 origin = pos + Vector3.up * h + side * s;
                int n = Physics.RaycastNonAlloc(origin, dir, s_hits, dist + GetRadius(), s_solidMask);
                for (int i = 0; i < n; i++)
                    if (Blocks(s_hits[i].collider)) return true;
            }
        }
        return false;
    }
}
