// Stand-in for the game's MonsterAI: targets the closest sensed enemy, chases and attacks it, else follows or wanders.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Much plainer than the game's monster AI: no eating, hunting or circling, and a swing starts as
/// soon as the target is in reach and faced.
/// </summary>
public class MonsterAI : BaseAI
{
    private static readonly int s_sleepingKey = "sleeping".GetStableHashCode();

    /// <summary>
    /// Alert range, player hunting, attacking player objects and falling asleep again by distance
    /// are not acted on in this stub.
    /// </summary>
    public float m_alertRange = 9999f;
    public float m_fleeIfLowHealth;
    public bool m_attackPlayerObjects = true;
    public bool m_enableHuntPlayer;
    public bool m_sleeping;
    public float m_wakeupRange = 5f;
    public float m_fallAsleepDistance = 75f;
    /// <summary>
    /// These items are only checked by CanConsume; the stub never seeks them out or eats them,
    /// unlike the game.
    /// </summary>
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();

    private Character m_targetCreature;
    private GameObject m_follow;
    private float m_timeSinceSensedTargetCreature;
    private float m_updateTargetTimer;

    protected override void Awake()
    {
        base.Awake();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_sleeping = m_nview.GetZDO().GetBool(s_sleepingKey, m_sleeping);
        m_nview.Register<Vector3, float, ZDOID>("RPC_OnNearProjectileHit", RPC_OnNearProjectileHit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) return false;
        if (IsSleeping())
        {
            UpdateSleep();
            return true;
        }
        Humanoid humanoid = m_character as Humanoid;
        UpdateTarget(humanoid, dt, out bool canHearTarget, out bool canSeeTarget);
        if (m_targetCreature != null)
        {
            SetAlerted(true);
            Vector3 targetPos = m_targetCreature.transform.position;
            if (m_fleeIfLowHealth > 0f && m_character.GetHealthPercentage() < m_fleeIfLowHealth)
            {
                MoveTowards(transform.position - targetPos, true);
                return true;
            }
            ItemDrop.ItemData weapon = humanoid != null ? humanoid.GetCurrentWeapon() : null;
            float range = weapon != null ? weapon.m_shared.m_aiAttackRange : 2f;
            float dist = Vector3.Distance(targetPos, transform.position) - m_targetCreature.GetRadius();
            if (dist > range)
            {
                MoveTo(dt, targetPos, range, true);
                return true;
            }
            StopMoving();
            LookAt(m_targetCreature.GetCenterPoint());
            if (humanoid != null && (canSeeTarget || canHearTarget || dist < 1f) && IsLookingAt(targetPos, 25f))
                humanoid.StartAttack(m_targetCreature);
            return true;
        }
        if (m_follow != null)
        {
            Follow(m_follow, dt);
            return true;
        }
        // Without a target the alert wears off 20 s after it was last raised.
        if (IsAlerted() && Time.time - m_lastAlertTime > 20f) SetAlerted(false);
        RandomMovement(dt, m_character.IsTamed() ? transform.position : m_spawnPoint, false);
        return true;
    }

    // Keeps the current target while it is sensed (lost after 30 s unsensed); without one, takes the closest
    // enemy it can sense.
    private void UpdateTarget(Humanoid humanoid, float dt, out bool canHearTarget, out bool canSeeTarget)
    {
        canHearTarget = canSeeTarget = false;
        if (m_targetCreature != null && (m_targetCreature.IsDead() || !IsEnemy(m_character, m_targetCreature))) m_targetCreature = null;
        m_updateTargetTimer -= dt;
        if (m_targetCreature == null || m_updateTargetTimer <= 0f)
        {
            m_updateTargetTimer = 2f;
            Character enemy = FindEnemy();
            if (enemy != null && enemy != m_targetCreature)
            {
                m_targetCreature = enemy;
                m_timeSinceSensedTargetCreature = 0f;
            }
        }
        if (m_targetCreature == null) return;
        canHearTarget = CanHearTarget(m_targetCreature);
        canSeeTarget = CanSeeTarget(m_targetCreature);
        if (canHearTarget || canSeeTarget) m_timeSinceSensedTargetCreature = 0f;
        else if ((m_timeSinceSensedTargetCreature += dt) > 30f) m_targetCreature = null;
    }

    private Character FindEnemy()
    {
        var candidates = new List<Character>();
        foreach (Character c in Character.GetAllCharacters())
            if (c != null && c != m_character && !c.IsDead() && IsEnemy(m_character, c)) candidates.Add(c);
        Vector3 pos = transform.position;
        candidates.Sort((a, b) => (a.transform.position - pos).sqrMagnitude.CompareTo((b.transform.position - pos).sqrMagnitude));
        foreach (Character c in candidates)
            if (CanSenseTarget(c, false)) return c;
        return null;
    }

    // Asleep until damaged or an enemy makes noise within the wake-up range.
    private void UpdateSleep()
    {
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || c == m_character || !IsEnemy(m_character, c)) continue;
            float dist = Vector3.Distance(c.transform.position, transform.position);
            if (dist <= m_wakeupRange && dist <= c.GetNoiseRange()) { Wakeup(); return; }
        }
    }

    public bool IsSleeping() => m_sleeping;

    public void Wakeup()
    {
        m_sleeping = false;
        if (m_nview != null && m_nview.IsOwner()) m_nview.GetZDO().Set(s_sleepingKey, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDamaged(float damage, Character attacker)
    {
        base.OnDamaged(damage, attacker);
        Wakeup();
        SetAlerted(true);
        SetTarget(attacker);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_OnNearProjectileHit(long sender, Vector3 center, float range, ZDOID attackerID)
    {
        if (!m_nview.IsOwner()) return;
        SetAlerted(true);
        LookAt(center);
        GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(attackerID) : null;
        Character attacker = go != null ? go.GetComponent<Character>() : null;
        if (attacker != null && IsEnemy(m_character, attacker)) SetTarget(attacker);
    }

    public void SetTarget(Character attacker)
    {
        if (attacker != null && attacker != m_character && m_targetCreature == null && (!attacker.IsPlayer() || !m_character.IsTamed()))
        {
            m_targetCreature = attacker;
            m_timeSinceSensedTargetCreature = 0f;
        }
    }

    public Character GetTargetCreature() => m_targetCreature;
    public GameObject GetFollowTarget() => m_follow;
    public void SetFollowTarget(GameObject go) => m_follow = go;

    public void MakeTame()
    {
        m_character.SetTamed(true);
        SetAlerted(false);
        m_targetCreature = null;
    }

    public bool CanConsume(ItemDrop.ItemData item)
    {
        foreach (ItemDrop food in m_consumeItems)
            if (food != null && item != null && food.m_itemData.m_shared.m_name == item.m_shared.m_name) return true;
        return false;
    }
}
