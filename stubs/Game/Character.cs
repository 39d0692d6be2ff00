// Stand-in for the game's Character (health, damage, death, movement, tamed flag), HitData, Attack,
// Ragdoll, CharacterDrop, StaticTarget, StatusEffect and PlayerStatType, written from src/'s calls.
using System;
using System.Collections.Generic;
using UnityEngine;

public enum PlayerStatType { CreatureTamed, EnemyKills, Deaths, PlayerHits }

public class StaticTarget : MonoBehaviour { }

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public EffectList m_startEffects = new EffectList();
}

public class HitData
{
    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public float GetTotalDamage() =>
            m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public ZDOID m_attacker = ZDOID.None;
    private Character m_attackerCharacter;

    public void SetAttacker(Character attacker)
    {
        m_attackerCharacter = attacker;
        m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;
    }

    public Character GetAttacker()
    {
        if (m_attackerCharacter != null) return m_attackerCharacter;
        if (m_attacker.IsNone() || ZNetScene.instance == null) return null;
        GameObject go = ZNetScene.instance.FindInstance(m_attacker);
        return go != null ? go.GetComponent<Character>() : null;
    }

    public float GetTotalDamage() => m_damage.GetTotalDamage();
}

// One swing of a humanoid: its damage is the weapon's (or bare hands') times the level factor.
public class Attack
{
    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;

    public float GetLevelDamageFactor()
    {
        if (m_character == null) return 1f;
        return 1f + Mathf.Max(0, m_character.GetLevel() - 1) * 0.5f;
    }
}

public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new List<Character>();
    protected static readonly int s_healthKey = "health".GetStableHashCode();
    protected static readonly int s_maxHealthKey = "max_health".GetStableHashCode();
    protected static readonly int s_levelKey = "level".GetStableHashCode();
    protected static readonly int s_tamedKey = "tamed".GetStableHashCode();

    public string m_name = "Creature";
    public float m_health = 10f;
    // The body it falls as: a ragdoll prefab, made at the size the prefab had.
    public EffectList m_deathEffects = new EffectList();
    public float m_walkSpeed = 1.6f;
    public float m_speed = 4f;
    public float m_runSpeed = 7f;
    public float m_swimSpeed = 2f;
    public bool m_boss;
    public bool m_canSwim = true;
    public float m_liquidLevel = -10000f;
    public int m_level = 1;
    public Rigidbody m_body;

    protected ZNetView m_nview;
    protected BaseAI m_baseAI;
    protected bool m_dead;
    protected Vector3 m_moveDir;
    protected Vector3 m_lookDir;
    protected bool m_run;
    internal bool m_walk;
    protected Vector3 m_currentVel;
    private Vector3 m_lastBodyPos;
    private bool m_bodySynced;

    public void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_baseAI = GetComponent<BaseAI>();
        if (m_body == null) m_body = GetComponent<Rigidbody>();
        OnAwake();
        if (m_nview != null && m_nview.IsValid())
        {
            ZDO zdo = m_nview.GetZDO();
            if (zdo.GetInt(s_levelKey, 0) == 0) zdo.Set(s_levelKey, Mathf.Max(1, m_level), false);
            SetupMaxHealth();
            if (zdo.GetFloat(s_healthKey, -1f) < 0f) zdo.Set(s_healthKey, GetMaxHealth());
        }
    }

    protected virtual void OnAwake() { }

    public void OnDestroy()
    {
        s_characters.Remove(this);
        OnDestroyed();
    }

    protected virtual void OnDestroyed() { }

    public static List<Character> GetAllCharacters() => s_characters;

    // ---- state kept in the ZDO

    private ZDO Zdo => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;

    public bool IsTamed() { ZDO z = Zdo; return z != null && z.GetBool(s_tamedKey, false); }

    public void SetTamed(bool tamed)
    {
        ZDO z = Zdo;
        if (z == null || IsTamed() == tamed) return;
        z.Set(s_tamedKey, tamed);
    }

    public int GetLevel() { ZDO z = Zdo; return z != null ? Mathf.Max(1, z.GetInt(s_levelKey, m_level)) : Mathf.Max(1, m_level); }

    public void SetLevel(int level)
    {
        ZDO z = Zdo;
        if (z == null) return;
        z.Set(s_levelKey, Mathf.Max(1, level), false);
        SetupMaxHealth();
        z.Set(s_healthKey, GetMaxHealth());
    }

    public float GetMaxHealthBase() => m_health;

    public void SetupMaxHealth()
    {
        SetMaxHealth(GetMaxHealthBase() * GetLevel());
    }

    public void SetMaxHealth(float health)
    {
        ZDO z = Zdo;
        if (z == null) return;
        z.Set(s_maxHealthKey, health);
        if (z.GetFloat(s_healthKey, health) > health) z.Set(s_healthKey, health);
    }

    public float GetMaxHealth() { ZDO z = Zdo; return z != null ? z.GetFloat(s_maxHealthKey, m_health) : m_health; }

    public float GetHealth() { ZDO z = Zdo; return z != null ? z.GetFloat(s_healthKey, GetMaxHealth()) : m_health; }

    public void SetHealth(float health)
    {
        ZDO z = Zdo;
        if (z != null) z.Set(s_healthKey, Mathf.Clamp(health, 0f, GetMaxHealth()));
    }

    public ZDOID GetZDOID() { ZDO z = Zdo; return z != null ? z.m_uid : ZDOID.None; }

    public bool IsDead() => m_dead;
    public bool IsPlayer() => this is Player;
    public bool IsBoss() => m_boss;
    public bool InWater() => m_liquidLevel > transform.position.y + 0.3f;
    public bool IsSwimming() => m_canSwim && m_liquidLevel > transform.position.y + 1f;

    // ---- body measures, from the capsule

    private CapsuleCollider Capsule => GetComponent<CapsuleCollider>();

    public float GetRadius()
    {
        CapsuleCollider c = Capsule;
        Vector3 s = transform.lossyScale;
        return c != null ? c.radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.z)) : 0.5f;
    }

    public float GetHeight()
    {
        CapsuleCollider c = Capsule;
        return c != null ? c.height * Mathf.Abs(transform.lossyScale.y) : 1.8f;
    }

    public Vector3 GetCenterPoint() => transform.position + Vector3.up * (GetHeight() * 0.5f);
    public Vector3 GetTopPoint() => transform.position + Vector3.up * GetHeight();
    public Vector3 GetHeadPoint() => transform.position + Vector3.up * (GetHeight() * 0.9f);
    public Vector3 GetVelocity() => m_currentVel;

    // ---- messages (only the local player sees them)

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool p4 = false)
    {
        if (this == Player.m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    // ---- hits and death

    public void Damage(HitData hit)
    {
        // This stub takes the raw total of the hit straight off health on whichever peer calls it.
        // The game's Character sends the hit to the owner by RPC and applies blocking, resistances
        // and stagger first.
        if (hit == null || m_dead || m_nview == null || !m_nview.IsValid()) return;
        ApplyDamage(hit);
    }

    public void ApplyDamage(HitData hit)
    {
        if (m_dead) return;
        float health = GetHealth() - hit.GetTotalDamage();
        if (IsPlayer()) health = Mathf.Max(health, 1f); // the stand-in's player never dies
        SetHealth(health);
        if (m_baseAI != null) m_baseAI.OnDamaged(hit.GetAttacker());
        if (health <= 0f) OnDeath();
    }

    public void OnDeath()
    {
        if (m_dead) return;
        m_dead = true;
        m_moveDir = Vector3.zero;
        CharacterDrop drop = GetComponent<CharacterDrop>();
        // the body falls at its ragdoll prefab's own size
        foreach (GameObject body in m_deathEffects.Create(transform.position, transform.rotation))
            body.GetComponent<Ragdoll>()?.Setup(m_currentVel, 0f, 0f, 0f, drop);
        if (m_nview != null && m_nview.IsValid()) m_nview.Destroy();
        else Destroy(gameObject);
    }

    // ---- movement

    public void SetMoveDir(Vector3 dir) { m_moveDir = dir; }
    public void SetRun(bool run) { m_run = run; }
    public void SetLookDir(Vector3 dir) { dir.y = 0f; if (dir.sqrMagnitude > 0.0001f) m_lookDir = dir.normalized; }

    /// <summary>
    /// This stub sets the transform directly and snaps it to the ground height. The game's
    /// Character moves by driving its Rigidbody through the physics engine.
    /// </summary>
    public void FixedUpdate()
    {
        if (m_dead) return;
        float dt = Time.fixedDeltaTime;
        // whoever moved the body since the last step (a leash, a warp) moved the creature
        if (m_body != null && m_bodySynced && m_body.position != m_lastBodyPos) transform.position = m_body.position;
        if (MoveSelf(dt))
        {
            Vector3 dir = m_moveDir;
            dir.y = 0f;
            if (dir.sqrMagnitude > 1f) dir.Normalize();
            float speed = m_run ? m_runSpeed : m_walk ? m_walkSpeed : m_speed;
            Vector3 step = dir * speed;
            Vector3 pos = transform.position + step * dt;
            pos.y = GroundHeight(pos);
            if (!IsPlayer() && Blocked(transform.position, pos)) { pos = transform.position; step = Vector3.zero; }
            m_currentVel = step;
            transform.position = pos;
            if (dir.sqrMagnitude > 0.0001f && m_lookDir == Vector3.zero) transform.rotation = Quaternion.LookRotation(dir);
            else if (m_lookDir != Vector3.zero) transform.rotation = Quaternion.LookRotation(m_lookDir);
            m_lookDir = Vector3.zero;
        }
        if (m_body != null)
        {
            m_body.position = transform.position;
            m_body.linearVelocity = m_currentVel;
            m_lastBodyPos = m_body.position;
            m_bodySynced = true;
        }
    }

    // Players override this to ride, teleport or walk by themselves; true moves by m_moveDir.
    protected virtual bool MoveSelf(float dt) => true;

    private static int s_groundMask = -1;
    private static int s_wallMask = -1;

    // A creature does not walk through a wall (pieces, rock, terrain) nor climb more than 1 m at once.
    private bool Blocked(Vector3 from, Vector3 to)
    {
        if (s_wallMask == -1) s_wallMask = LayerMask.GetMask("piece", "static_solid", "terrain");
        if (to.y - from.y > 1f) return true;
        Vector3 flat = to - from;
        flat.y = 0f;
        return flat.sqrMagnitude > 1e-8f && Physics.Raycast(from + Vector3.up * 0.5f, flat, flat.magnitude + GetRadius(), s_wallMask, QueryTriggerInteraction.Ignore);
    }

    internal static float GroundHeight(Vector3 pos)
    {
        if (s_groundMask == -1) s_groundMask = LayerMask.GetMask("terrain", "static_solid");
        if (Physics.Raycast(pos + Vector3.up * 50f, Vector3.down, out RaycastHit hit, 200f, s_groundMask, QueryTriggerInteraction.Ignore))
            return hit.point.y;
        return ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(pos) : pos.y;
    }
}

// The body left by a dead creature: it drops the creature's loot after a short while and goes.
public class Ragdoll : MonoBehaviour
{
    public float m_ttl = 1f;
    private List<KeyValuePair<GameObject, int>> m_drops;
    private float m_age;

    /// <summary>
    /// Only the drop list is kept here: velocity, hue, saturation and value are ignored. The game's
    /// Ragdoll pushes its body parts by that velocity and tints the mesh with the colour values.
    /// </summary>
    public void Setup(Vector3 velocity, float hue, float saturation, float value, CharacterDrop characterDrop)
    {
        m_drops = characterDrop != null ? characterDrop.GenerateDropList() : null;
    }

    public void Start() { m_age = 0f; }

    private void Update()
    {
        m_age += Time.deltaTime;
        if (m_age < m_ttl) return;
        m_age = float.MinValue;
        if (m_drops != null) CharacterDrop.DropItems(m_drops, transform.position, 0.5f);
        ZNetView nview = GetComponent<ZNetView>();
        if (nview != null && nview.IsValid()) nview.Destroy();
        else Destroy(gameObject);
    }
}

public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public string m_prefabName = "";   // looked up in ObjectDB when m_prefab is not set
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_levelMultiplier = true;
    }

    public List<Drop> m_drops = new List<Drop>();

    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var list = new List<KeyValuePair<GameObject, int>>();
        Character character = GetComponent<Character>();
        int level = character != null ? character.GetLevel() : 1;
        foreach (Drop d in m_drops)
        {
            GameObject prefab = d.m_prefab;
            if (prefab == null && ObjectDB.instance != null && !string.IsNullOrEmpty(d.m_prefabName))
                prefab = ObjectDB.instance.GetItemPrefab(d.m_prefabName);
            if (prefab == null || UnityEngine.Random.value > d.m_chance) continue;
            int amount = UnityEngine.Random.Range(d.m_amountMin, d.m_amountMax + 1);
            if (d.m_levelMultiplier) amount *= level;
            if (amount > 0) list.Add(new KeyValuePair<GameObject, int>(prefab, amount));
        }
        return list;
    }

    public static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 center, float dropArea)
    {
        foreach (var pair in drops)
        {
            for (int i = 0; i < pair.Value; i++)
            {
                Vector2 r = UnityEngine.Random.insideUnitCircle * dropArea;
                Vector3 at = center + new Vector3(r.x, 0f, r.y);
                at.y = Character.GroundHeight(at) + 0.2f;
                UnityEngine.Object.Instantiate(pair.Key, at, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            }
        }
    }
}
