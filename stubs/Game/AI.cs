// Stand-in for the game's BaseAI, MonsterAI, AnimalAI and Pathfinding: each physics step the AI runs
// UpdateAI(dt) (targets, eating, following, wandering, fleeing), written from src/'s calls.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Pathfinding : MonoBehaviour
{
    public enum AgentType { Humanoid = 1, TrollSize, HugeSize, HorseSize, HumanoidNoSwim, HumanoidAvoidWater, Fish, HumanoidBig, BigFish }

    private static Pathfinding s_instance;

    public static Pathfinding instance
    {
        get
        {
            if (s_instance == null) s_instance = new GameObject("_Pathfinding").AddComponent<Pathfinding>();
            return s_instance;
        }
    }

    /// <summary>
    /// Returns the enum's own number. The game's Pathfinding returns the navmesh agent type id from
    /// its settings for that agent type.
    /// </summary>
    public int GetAgentID(AgentType agentType) => (int)agentType;
}

public class BaseAI : MonoBehaviour
{
    private static readonly int s_spawnTimeKey = "spawntime".GetStableHashCode();
    private static readonly int s_alertKey = "alert".GetStableHashCode();
    private static readonly int s_patrolKey = "patrol".GetStableHashCode();
    private static readonly int s_patrolPointKey = "patrolPoint".GetStableHashCode();

    public EffectList m_alertedEffects = new EffectList();
    public Pathfinding.AgentType m_pathAgentType = Pathfinding.AgentType.Humanoid;
    public float m_viewRange = 12f;
    public float m_randomMoveRange = 6f;
    public float m_randomMoveInterval = 6f;
    public float m_timeToSafe = 4f;

    protected Character m_character;
    protected ZNetView m_nview;
    protected Tameable m_tamable;
    protected Vector3 m_spawnPoint;
    private Vector3 m_randomMoveTarget;
    private float m_randomMoveTimer = float.MaxValue;
    protected float m_sinceTargetSeen;

    private void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        m_tamable = GetComponent<Tameable>();
        m_spawnPoint = transform.position;
        if (m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetLong(s_spawnTimeKey, 0L) == 0L && ZNet.instance != null)
            m_nview.GetZDO().Set(s_spawnTimeKey, ZNet.instance.GetTime().Ticks);
    }

    private void FixedUpdate()
    {
        if (m_character == null || m_character.IsDead() || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        Think(Time.fixedDeltaTime);
    }

    // MonsterAI and AnimalAI run their own UpdateAI here.
    protected virtual void Think(float dt) { }

    public TimeSpan GetTimeSinceSpawned()
    {
        if (m_nview == null || !m_nview.IsValid() || ZNet.instance == null) return TimeSpan.Zero;
        long ticks = m_nview.GetZDO().GetLong(s_spawnTimeKey, 0L);
        if (ticks == 0L)
        {
            ticks = ZNet.instance.GetTime().Ticks;
            m_nview.GetZDO().Set(s_spawnTimeKey, ticks);
        }
        return ZNet.instance.GetTime() - new DateTime(ticks);
    }

    public bool IsAlerted() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(s_alertKey, false);

    public void SetAlerted(bool alert)
    {
        if (m_nview == null || !m_nview.IsValid() || IsAlerted() == alert) return;
        m_nview.GetZDO().Set(s_alertKey, alert);
        if (alert) m_alertedEffects.Create(transform.position, Quaternion.identity);
    }

    // Players and tame creatures are on one side, wild creatures on the other.
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        bool ours = a.IsPlayer() || a.IsTamed();
        bool theirs = b.IsPlayer() || b.IsTamed();
        return ours != theirs;
    }

    // The nearest enemy in view (see IsEnemy).
    protected Character FindThreat()
    {
        Character best = null;
        float bestDistance = m_viewRange;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || c.IsDead() || !IsEnemy(m_character, c)) continue;
            float d = Vector3.Distance(c.transform.position, transform.position);
            if (d < bestDistance) { bestDistance = d; best = c; }
        }
        return best;
    }

    public void LookTowards(Vector3 dir) { m_character.SetLookDir(dir); }

    /// <summary>
    /// Steers in a straight line toward the point with no path search. The game's MoveTo follows a
    /// path found by Pathfinding.
    /// </summary>
    public bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        Vector3 to = point - transform.position;
        to.y = 0f;
        if (to.magnitude <= Mathf.Max(dist, 0.3f))
        {
            StopMoving();
            return true;
        }
        MoveTowards(to.normalized, run);
        return false;
    }

    public void MoveTowards(Vector3 dir, bool run)
    {
        dir.y = 0f;
        m_character.m_walk = false;
        m_character.SetRun(run);
        m_character.SetMoveDir(dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.zero);
    }

    public void StopMoving()
    {
        m_character.SetMoveDir(Vector3.zero);
        m_character.SetRun(false);
    }

    // Wanders to a new point near centerPoint every few seconds, at a walk unless alerted.
    public void RandomMovement(float dt, Vector3 centerPoint, bool snapToGround = false)
    {
        m_randomMoveTimer += dt;
        if (m_randomMoveTimer > m_randomMoveInterval)
        {
            m_randomMoveTimer = 0f;
            Vector2 r = UnityEngine.Random.insideUnitCircle * m_randomMoveRange;
            m_randomMoveTarget = centerPoint + new Vector3(r.x, 0f, r.y);
        }
        bool alerted = IsAlerted();
        MoveTo(dt, m_randomMoveTarget, 0.5f, alerted);
        m_character.m_walk = !alerted;
    }

    public void ResetRandomMovement()
    {
        m_randomMoveTimer = 0f;
        m_randomMoveTarget = transform.position;
    }

    public void SetPatrolPoint(Vector3 point)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(s_patrolKey, true);
        m_nview.GetZDO().Set(s_patrolPointKey, point);
        ResetRandomMovement();
    }

    public void ResetPatrolPoint()
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(s_patrolKey, false);
    }

    protected bool GetPatrolPoint(out Vector3 point)
    {
        point = m_spawnPoint;
        if (m_nview == null || !m_nview.IsValid() || !m_nview.GetZDO().GetBool(s_patrolKey, false)) return false;
        point = m_nview.GetZDO().GetVec3(s_patrolPointKey, m_spawnPoint);
        return true;
    }

    // The stand-in's creatures walk straight, so the way is open unless a piece or rock wall stands
    // across the straight line (a pen's fence, the walls that shut one in).
    public bool HavePath(Vector3 target)
    {
        Vector3 flat = target - transform.position;
        flat.y = 0f;
        return flat.sqrMagnitude < 1e-6f || !Physics.Raycast(transform.position + Vector3.up * 0.5f, flat, flat.magnitude,
            LayerMask.GetMask("piece", "static_solid"), QueryTriggerInteraction.Ignore);
    }

    // Idle: tame ones keep to their patrol point, wild ones to where they were born.
    protected void IdleMovement(float dt)
    {
        GetPatrolPoint(out Vector3 center);
        RandomMovement(dt, center);
    }

    // A hit: the creature turns on (or runs from) whoever struck it.
    public virtual void OnDamaged(Character attacker)
    {
        SetAlerted(true);
    }
}

public class MonsterAI : BaseAI
{
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    public float m_consumeRange = 1.5f;
    public float m_consumeSearchRange = 10f;
    public float m_consumeSearchInterval = 5f;
    public float m_consumeSearchTimer;
    public bool m_aggressive;
    public float m_attackRange = 2f;
    public Character m_targetCreature;
    public StaticTarget m_targetStatic;

    private ItemDrop m_consumeTarget;
    private GameObject m_follow;
    private float m_updateTargetTimer;

    protected override void Think(float dt) { UpdateAI(dt); }

    public bool UpdateAI(float dt)
    {
        if (m_tamable != null && m_tamable.m_saddle != null && m_tamable.m_saddle.UpdateRiding(dt)) return true;
        UpdateTarget();
        if ((!IsAlerted() || (m_targetCreature == null && m_targetStatic == null)) && UpdateConsumeItem(dt)) return true;
        if (m_targetCreature != null)
        {
            Character target = m_targetCreature;
            float reach = m_attackRange + m_character.GetRadius() + target.GetRadius();
            if (MoveTo(dt, target.transform.position, reach * 0.9f, true))
            {
                LookTowards(target.transform.position - transform.position);
                if (m_character is Humanoid h) h.StartAttack(target, false);
            }
            return true;
        }
        if (m_targetStatic != null)
        {
            MoveTo(dt, m_targetStatic.transform.position, m_attackRange + m_character.GetRadius(), true);
            return true;
        }
        if (m_follow != null)
        {
            float d = Vector3.Distance(m_follow.transform.position, transform.position);
            if (d < 3f) StopMoving();
            else MoveTo(dt, m_follow.transform.position, 0f, d > 10f);
            return true;
        }
        if (m_character.IsTamed() || !IsAlerted()) IdleMovement(dt);
        else StopMoving();
        return true;
    }

    public void UpdateTarget()
    {
        if (m_targetCreature != null && (m_targetCreature.IsDead()
            || Vector3.Distance(m_targetCreature.transform.position, transform.position) > m_viewRange * 2f
            || (m_character.IsTamed() && (m_targetCreature.IsPlayer() || m_targetCreature.IsTamed()))))
            m_targetCreature = null;
        m_updateTargetTimer -= Time.fixedDeltaTime;
        if (m_targetCreature == null && m_aggressive && !m_character.IsTamed() && m_updateTargetTimer <= 0f)
        {
            m_updateTargetTimer = 2f;
            Character best = FindThreat();
            if (best != null) { m_targetCreature = best; SetAlerted(true); }
        }
        if (m_targetCreature != null) m_sinceTargetSeen = 0f;
        else
        {
            m_sinceTargetSeen += Time.fixedDeltaTime;
            if (m_sinceTargetSeen > m_timeToSafe && IsAlerted()) SetAlerted(false);
        }
    }

    private bool UpdateConsumeItem(float dt)
    {
        if (m_consumeItems == null || m_consumeItems.Count == 0) return false;
        m_consumeSearchTimer += dt;
        if (m_consumeSearchTimer > m_consumeSearchInterval)
        {
            m_consumeSearchTimer = 0f;
            if (m_tamable != null && !m_tamable.IsHungry()) return false;
            m_consumeTarget = FindClosestConsumableItem(m_consumeSearchRange);
        }
        if (m_consumeTarget == null) return false;
        if (MoveTo(dt, m_consumeTarget.transform.position, m_consumeRange + m_character.GetRadius(), false))
        {
            ItemDrop eaten = m_consumeTarget;
            m_consumeTarget = null;
            if (eaten.RemoveOne() && m_tamable != null) m_tamable.OnConsumedItem(eaten);
        }
        return true;
    }

    public ItemDrop FindClosestConsumableItem(float maxRange)
    {
        ItemDrop best = null;
        float bestDistance = maxRange;
        foreach (ItemDrop drop in ItemDrop.s_instances)
        {
            if (drop == null || !drop.gameObject.activeInHierarchy || drop.m_itemData == null) continue;
            float d = Vector3.Distance(drop.transform.position, transform.position);
            if (d >= bestDistance || !CanConsume(drop.m_itemData) || !HavePath(drop.transform.position)) continue;
            bestDistance = d;
            best = drop;
        }
        return best;
    }

    public bool CanConsume(ItemDrop.ItemData item)
    {
        if (item == null || m_consumeItems == null) return false;
        foreach (ItemDrop food in m_consumeItems)
            if (food != null && food.m_itemData.m_shared.m_name == item.m_shared.m_name) return true;
        return false;
    }

    public void MakeTame()
    {
        m_character.SetTamed(true);
        SetAlerted(false);
        m_targetCreature = null;
        m_targetStatic = null;
    }

    public void SetFollowTarget(GameObject go) { m_follow = go; }
    public GameObject GetFollowTarget() => m_follow;

    public override void OnDamaged(Character attacker)
    {
        base.OnDamaged(attacker);
        if (attacker != null && attacker != m_character && !attacker.IsDead()) m_targetCreature = attacker;
    }
}

public class AnimalAI : BaseAI
{
    public Character m_target;
    public float m_updateTargetTimer;
    public float m_fleeRange = 20f;

    protected override void Think(float dt) { UpdateAI(dt); }

    public bool UpdateAI(float dt)
    {
        m_updateTargetTimer -= dt;
        if (m_updateTargetTimer <= 0f)
        {
            m_updateTargetTimer = IsAlerted() ? 2f : 6f;
            if (!m_character.IsTamed()) m_target = FindThreat();
        }
        if (m_target != null && (m_target.IsDead() || Vector3.Distance(m_target.transform.position, transform.position) > m_fleeRange))
            m_target = null;
        if (m_target != null)
        {
            m_sinceTargetSeen = 0f;
            SetAlerted(true);
            Vector3 away = transform.position - m_target.transform.position;
            away.y = 0f;
            if (away.sqrMagnitude < 0.01f) away = transform.forward;
            MoveTowards(away.normalized, true);
            return true;
        }
        m_sinceTargetSeen += dt;
        if (IsAlerted() && m_sinceTargetSeen > m_timeToSafe) SetAlerted(false);
        IdleMovement(dt);
        return true;
    }

    public override void OnDamaged(Character attacker)
    {
        base.OnDamaged(attacker);
        if (attacker != null && attacker != m_character) { m_target = attacker; m_updateTargetTimer = 2f; }
    }
}
