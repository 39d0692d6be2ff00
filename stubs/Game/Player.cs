// Stand-in for the game's Humanoid, Player (hover, input, hotbar, teleport, riding, steering a ship), PlayerController,
// GameCamera, VisEquipment and Skills, written from src/'s calls.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Humanoid : Character
{
    public float m_unarmedDamage = 10f;
    public float m_attackInterval = 1f;
    protected Inventory m_inventory;
    protected ItemDrop.ItemData m_rightItem;
    private float m_lastAttack = -100f;

    protected override void OnAwake()
    {
        m_inventory = new Inventory("Inventory", null, 8, 4);
    }

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetRightItem() => m_rightItem;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;

    /// <summary>
    /// Every item goes into the right hand here, with no check and no result. The game's EquipItem
    /// picks a slot by item type and returns whether it equipped.
    /// </summary>
    public void EquipItem(ItemDrop.ItemData item) { m_rightItem = item; }
    public void UnequipItem(ItemDrop.ItemData item) { if (m_rightItem == item) m_rightItem = null; }

    // Drops items from the inventory onto the ground in front of it, as the inventory's drop does.
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (inventory == null || amount < 1 || !inventory.ContainsItem(item)) return false;
        UnequipItem(item);
        amount = Math.Min(amount, item.m_stack);
        if (ItemDrop.DropItem(item, amount, transform.position + transform.forward * 2f + Vector3.up, transform.rotation) == null) return false;
        inventory.RemoveItem(item, amount);
        return true;
    }

    // A swing at the target (or, for a player, at the creature under the crosshair within reach).
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        // Damage lands at once on the key press here: unarmed damage, or the weapon's total
        // damage. There is no animation, stamina cost or weapon hit detection as in the game.
        if (IsDead() || Time.time - m_lastAttack < m_attackInterval) return false;
        if (target == null && this is Player p)
        {
            Character c = p.GetHoverCreature();
            if (c != null && Vector3.Distance(c.transform.position, transform.position) <= 2.5f + c.GetRadius() + GetRadius()) target = c;
        }
        m_lastAttack = Time.time;
        if (target == null || target.IsDead()) return true;
        Attack attack = new Attack { m_character = this, m_weapon = m_rightItem };
        float damage = m_unarmedDamage;
        if (m_rightItem != null && m_rightItem.m_shared != null && m_rightItem.m_shared.m_damages.GetTotalDamage() > 0f)
            damage = m_rightItem.m_shared.m_damages.GetTotalDamage();
        HitData hit = new HitData();
        hit.m_damage.m_damage = damage * attack.GetLevelDamageFactor();
        hit.m_point = target.GetCenterPoint();
        hit.m_dir = (target.transform.position - transform.position).normalized;
        hit.SetAttacker(this);
        target.Damage(hit);
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    public float m_maxInteractDistance = 5f;
    public float m_maxHoverCreatureDistance = 50f;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public long m_playerID;
    public string m_playerName = "Player";

    private Skills m_skills;
    private Vector3 m_aim = Vector3.forward;
    private GameObject m_hovering;
    private Character m_hoveringCreature;
    private bool m_walking;
    private Vector3 m_walkTarget;
    private bool m_teleporting;
    private float m_teleportTimer;
    private Vector3 m_teleportPos;
    private Quaternion m_teleportRot;
    internal Sadle m_doodad;
    internal Ship m_ship;

    protected override void OnAwake()
    {
        base.OnAwake();
        s_players.Add(this);
        if (m_playerID == 0) m_playerID = 1000 + s_players.Count;
        m_skills = GetComponent<Skills>();
        if (m_localPlayer == null) m_localPlayer = this;
        m_aim = transform.forward;
    }

    protected override void OnDestroyed()
    {
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public void SetLocalPlayer() { m_localPlayer = this; }

    // The profile's save and read-back of the player's data: its custom data (with the raven's
    // texts already told), skills and bag.
    public void Save(ZPackage pkg)
    {
        // Only custom data, skills and the inventory are written, with no version number first.
        // The game's player save holds much more, so this layout matches only this stub's Load.
        pkg.Write(m_customData.Count);
        foreach (KeyValuePair<string, string> kv in m_customData)
        {
            pkg.Write(kv.Key);
            pkg.Write(kv.Value);
        }
        m_skills.Save(pkg);
        m_inventory.Save(pkg);
    }

    public void Load(ZPackage pkg)
    {
        m_customData.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++) m_customData[pkg.ReadString()] = pkg.ReadString();
        m_skills.Load(pkg);
        m_inventory.Load(pkg);
    }

    public static List<Player> GetAllPlayers() => s_players;

    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        Player best = null;
        float bestDistance = maxRange;
        foreach (Player p in s_players)
        {
            if (p == null) continue;
            float d = Vector3.Distance(p.transform.position, point);
            if (d < bestDistance) { bestDistance = d; best = p; }
        }
        return best;
    }

    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public Skills GetSkills() => m_skills;
    public float GetSkillLevel(Skills.SkillType skill) => m_skills != null ? m_skills.GetSkillLevel(skill) : 0f;
    public void RaiseSkill(Skills.SkillType skill, float value) { if (m_skills != null) m_skills.RaiseSkill(skill, value); }
    /// <summary>
    /// Always false here. The game's returns true while a build tool's placement mode is active.
    /// </summary>
    public bool InPlaceMode() => false;
    public bool IsAttached() => m_doodad != null;
    public bool IsTeleporting() => m_teleporting;
    /// <summary>
    /// Always true and plays nothing; both arguments are ignored.
    /// </summary>
    public bool StartEmote(string emote, bool oneshot) => true;
    /// <summary>
    /// Always true here. The game's returns false while a menu, the chat or the console takes
    /// input.
    /// </summary>
    public bool TakeInput() => true;

    // The raven's text, once per player (the tutorial keeps the seen-list in m_customData).
    public void ShowTutorial(string name, bool force = false)
    {
        if (Tutorial.instance != null) Tutorial.instance.ShowText(name, force);
    }

    public GameObject GetHoverObject() => m_hovering;
    public Character GetHoverCreature() => m_hoveringCreature;

    // ---- the host's handles: aim and walk

    public Vector3 EyePoint() => transform.position + Vector3.up * 1.6f;
    public Vector3 GetLookDir() => m_aim;

    public void Look(Vector3 dir)
    {
        if (dir.sqrMagnitude < 1e-6f) return;
        m_aim = dir.normalized;
        Vector3 flat = new Vector3(m_aim.x, 0f, m_aim.z);
        if (flat.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(flat);
        UpdateHover();
    }

    public void WalkTo(Vector3 point) { m_walking = true; m_walkTarget = point; }

    /// <summary>
    /// distantTeleport is ignored and the move happens on fixed timing: the jump comes after 1
    /// second and teleporting ends after 2 seconds. The game's waits for the destination area to be
    /// ready.
    /// </summary>
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (m_teleporting) return false;
        m_teleporting = true;
        m_teleportTimer = 0f;
        m_teleportPos = pos;
        m_teleportRot = rot;
        return true;
    }

    // ---- frame

    private void Update()
    {
        if (this != m_localPlayer || IsDead()) return;
        UpdateHover();
        if (!TakeInput()) return;
        if (ZInput.GetButtonDown("Use"))
        {
            if (m_doodad != null) { StopDoodad(); return; }
            if (m_ship != null) { m_ship.Interact(this, false, false); return; }
            Interact(m_hovering, false, ZInput.GetKey(KeyCode.LeftShift, false));
        }
        if (ZInput.GetButtonDown("Attack")) StartAttack(null, false);
        for (int i = 0; i < 8; i++)
            if (ZInput.GetKeyDown(KeyCode.Alpha1 + i, false)) UseHotbarItem(i);
    }

    private void UpdateHover()
    {
        m_hovering = null;
        m_hoveringCreature = null;
        RaycastHit[] hits = Physics.RaycastAll(EyePoint(), m_aim, m_maxHoverCreatureDistance, -1, QueryTriggerInteraction.Ignore);
        Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (RaycastHit hit in hits)
        {
            if (hit.collider == null || hit.collider.transform.IsChildOf(transform)) continue;
            if (hit.distance <= m_maxInteractDistance)
                m_hovering = hit.collider.attachedRigidbody != null ? hit.collider.attachedRigidbody.gameObject : hit.collider.gameObject;
            Character c = hit.collider.GetComponentInParent<Character>();
            if (c != null && !c.IsDead()) m_hoveringCreature = c;
            break;
        }
    }

    private static T InParents<T>(GameObject go) where T : class
    {
        for (Transform t = go != null ? go.transform : null; t != null; t = t.parent)
            foreach (Component c in t.GetComponents<Component>())
                if (c is T found) return found;
        return null;
    }

    public bool Interact(GameObject go, bool hold, bool alt)
    {
        Interactable target = InParents<Interactable>(go);
        return target != null && target.Interact(this, hold, alt);
    }

    // A hotbar key: the item is first offered to what is under the crosshair, then eaten or held.
    public void UseHotbarItem(int index)
    {
        UseItem(m_inventory.GetItemAt(index, 0));
    }

    public void UseItem(ItemDrop.ItemData item)
    {
        if (item == null) return;
        Interactable target = InParents<Interactable>(m_hovering);
        if (target != null && target.UseItem(this, item)) return;
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
        {
            m_inventory.RemoveItem(item, 1);
            Message(MessageHud.MessageType.TopLeft, "$msg_consumed " + item.m_shared.m_name);
        }
        else if (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Material)
        {
            if (m_rightItem == item) UnequipItem(item); else EquipItem(item);
        }
    }

    // ---- riding

    internal void StartDoodad(Sadle saddle) { m_doodad = saddle; m_walking = false; }

    internal void StopDoodad()
    {
        Sadle s = m_doodad;
        m_doodad = null;
        if (s != null) s.Release(this);
    }

    // ---- movement: riding, teleport and the host's walk

    protected override bool MoveSelf(float dt)
    {
        if (m_teleporting)
        {
            m_teleportTimer += dt;
            if (m_teleportTimer >= 1f && transform.position != m_teleportPos)
            {
                transform.position = m_teleportPos;
                transform.rotation = m_teleportRot;
            }
            if (m_teleportTimer >= 2f) m_teleporting = false;
            m_currentVel = Vector3.zero;
            return false;
        }
        if (m_ship != null)
        {
            if (!m_ship.isActiveAndEnabled) { m_ship = null; return true; }
            transform.position = m_ship.transform.TransformPoint(m_ship.m_helm);
            m_currentVel = Vector3.zero;
            return false;
        }
        if (m_doodad != null)
        {
            if (!m_doodad.isActiveAndEnabled) { m_doodad = null; return true; }
            transform.position = m_doodad.transform.position;
            m_currentVel = Vector3.zero;
            return false;
        }
        if (m_walking)
        {
            Vector3 to = m_walkTarget - transform.position;
            to.y = 0f;
            if (to.magnitude < 0.2f || !TakeInput()) { m_walking = false; m_moveDir = Vector3.zero; }
            else
            {
                m_moveDir = to.magnitude > m_runSpeed * dt ? to.normalized : to / (m_runSpeed * dt);
                m_run = true;
            }
        }
        return true;
    }

    internal bool Walking => m_walking;
}

// Reads the movement keys and steers the local player (or what it rides).
public class PlayerController : MonoBehaviour
{
    private Player m_character;

    private void Awake() { m_character = GetComponent<Player>(); }

    /// <summary>
    /// Always true here, unlike the game's controller, which refuses input while menus or text
    /// fields are open.
    /// </summary>
    public bool TakeInput() => true;

    private void FixedUpdate()
    {
        Player p = m_character;
        if (p == null || p != Player.m_localPlayer || p.IsDead()) return;
        bool input = TakeInput() && p.TakeInput();
        Vector3 move = Vector3.zero;
        if (input)
        {
            if (ZInput.GetKey(KeyCode.W, false)) move.z += 1f;
            if (ZInput.GetKey(KeyCode.S, false)) move.z -= 1f;
            if (ZInput.GetKey(KeyCode.D, false)) move.x += 1f;
            if (ZInput.GetKey(KeyCode.A, false)) move.x -= 1f;
        }
        bool run = input && ZInput.GetKey(KeyCode.LeftShift, false) && move.z > 0f;
        if (p.m_doodad != null)
        {
            p.m_doodad.ApplyControlls(move, p.GetLookDir(), run);
            return;
        }
        if (p.m_ship != null)
        {
            p.m_ship.ApplyControlls(move);
            return;
        }
        if (p.Walking) return;
        Vector3 fwd = p.GetLookDir();
        fwd.y = 0f;
        if (fwd.sqrMagnitude < 1e-6f) fwd = p.transform.forward;
        fwd.Normalize();
        Vector3 right = new Vector3(fwd.z, 0f, -fwd.x);
        p.SetMoveDir(fwd * move.z + right * move.x);
        p.SetRun(run);
    }
}

// The camera sits at the local player's eye and looks along its aim.
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    // The camera's distance behind the player; the mouse wheel zooms it.
    public float m_distance = 4f;
    public float m_minDistance = 1f;
    public float m_maxDistance = 8f;
    public float m_zoomSens = 10f;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    private void LateUpdate()
    {
        Player p = Player.m_localPlayer;
        if (p != null)
        {
            // The camera sits at the eye and m_distance is only clamped, never used for placement.
            // The game's camera sits m_distance behind the player.
            transform.position = p.EyePoint();
            transform.rotation = Quaternion.LookRotation(p.GetLookDir());
        }
        m_distance = Mathf.Clamp(m_distance - ZInput.GetMouseScrollWheel() * m_zoomSens, m_minDistance, m_maxDistance);
        UpdateMouseCapture();
    }

    private void UpdateMouseCapture()
    {
        // The cursor is locked every frame, whereas the game's camera frees it while menus are
        // open.
        ZCursor.LockState = CursorLockMode.Locked;
    }
}

public class VisEquipment : MonoBehaviour
{
    public Transform m_leftHand;
    public Transform m_rightHand;
}

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8,
        ElementalMagic = 9, BloodMagic = 10, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14,
        Jump = 100, Sneak = 101, Run = 102, Swim = 103, Fishing = 104, Cooking = 105, Farming = 106, Crafting = 107,
        Ride = 110, All = 999
    }

    [Serializable]
    public class SkillDef
    {
        public SkillType m_skill = SkillType.Swords;
        public Sprite m_icon;
        public string m_description = "";
        public float m_increseStep = 1f;
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;

        public Skill(SkillDef info) { m_info = info; }

        public float GetNextLevelRequirement() => Mathf.Pow(m_level + 1f, 1.5f) * 0.5f + 0.5f;

        // True when the level went up.
        public bool Raise(float factor)
        {
            if (m_level >= 100f) return false;
            m_accumulator += (m_info != null ? m_info.m_increseStep : 1f) * factor;
            bool up = false;
            while (m_level < 100f && m_accumulator >= GetNextLevelRequirement())
            {
                m_accumulator -= GetNextLevelRequirement();
                m_level = Mathf.Min(m_level + 1f, 100f);
                up = true;
            }
            return up;
        }
    }

    public List<SkillDef> m_skills = new List<SkillDef>();
    public bool m_useSkillCap;
    public float m_totalSkillCap = 2000f;
    public Player m_player;
    private readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    private void Awake()
    {
        m_player = GetComponent<Player>();
        if (m_skills.Count == 0)
            foreach (SkillType t in Enum.GetValues(typeof(SkillType)))
                if (t != SkillType.None && t != SkillType.All) m_skills.Add(new SkillDef { m_skill = t, m_description = "$skill_" + t.ToString().ToLower() });
    }

    public SkillDef GetSkillDef(SkillType type)
    {
        foreach (SkillDef d in m_skills) if (d.m_skill == type) return d;
        return null;
    }

    public bool IsSkillValid(SkillType type) => type != SkillType.None && type != SkillType.All && Enum.IsDefined(typeof(SkillType), type);

    public Skill GetSkill(SkillType skillType)
    {
        if (m_skillData.TryGetValue(skillType, out Skill s)) return s;
        s = new Skill(GetSkillDef(skillType));
        m_skillData[skillType] = s;
        return s;
    }

    /// <summary>
    /// The stored level is returned as is. The game's Skills also applies status-effect modifiers
    /// before returning it.
    /// </summary>
    public float GetSkillLevel(SkillType skillType) => m_skillData.TryGetValue(skillType, out Skill s) ? s.m_level : 0f;

    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        if (skillType == SkillType.None || !IsSkillValid(skillType)) return;
        Skill skill = GetSkill(skillType);
        float before = skill.m_level;
        if (!skill.Raise(factor)) return;
        if (m_useSkillCap) RebalanceSkills(skillType);
        if (m_player != null)
            m_player.Message((int)before == 0 ? MessageHud.MessageType.Center : MessageHud.MessageType.TopLeft,
                "$msg_skillup $skill_" + skillType.ToString().ToLower() + ": " + (int)skill.m_level, 0, skill.m_info?.m_icon);
    }

    public void RebalanceSkills(SkillType skillType)
    {
        float total = 0f;
        foreach (Skill s in m_skillData.Values) total += s.m_level;
        if (total <= m_totalSkillCap) return;
        float keep = m_skillData.TryGetValue(skillType, out Skill raised) ? raised.m_level : 0f;
        float others = total - keep;
        if (others <= 0f) return;
        float scale = Mathf.Max(0f, m_totalSkillCap - keep) / others;
        foreach (var pair in m_skillData) if (pair.Key != skillType) pair.Value.m_level *= scale;
    }

    public void ResetSkill(SkillType skillType) { m_skillData.Remove(skillType); }

    // The skills in a profile: type, level and progress to the next level.
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_skillData.Count);
        foreach (KeyValuePair<SkillType, Skill> kv in m_skillData)
        {
            pkg.Write((int)kv.Key);
            pkg.Write(kv.Value.m_level);
            pkg.Write(kv.Value.m_accumulator);
        }
    }

    public void Load(ZPackage pkg)
    {
        m_skillData.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            Skill skill = GetSkill((SkillType)pkg.ReadInt());
            skill.m_level = pkg.ReadSingle();
            skill.m_accumulator = pkg.ReadSingle();
        }
    }

    public void CheatRaiseSkill(string name, float value, bool showMessage)
    {
        foreach (SkillType t in Enum.GetValues(typeof(SkillType)))
        {
            if (t == SkillType.None || t == SkillType.All) continue;
            if (name.ToLower() != "all" && t.ToString().ToLower() != name.ToLower()) continue;
            Skill skill = GetSkill(t);
            skill.m_level = Mathf.Clamp(skill.m_level + value, 0f, 100f);
            if (m_useSkillCap) RebalanceSkills(t);
            if (showMessage && m_player != null)
                m_player.Message(MessageHud.MessageType.TopLeft, "Skill increased " + t + ": " + (int)skill.m_level, 0, skill.m_info?.m_icon);
            Console.instance?.Print("Skill " + t + " = " + skill.m_level);
        }
    }

    public void CheatResetSkill(string name)
    {
        foreach (SkillType t in Enum.GetValues(typeof(SkillType)))
        {
            if (t == SkillType.None || t == SkillType.All) continue;
            if (name.ToLower() != "all" && t.ToString().ToLower() != name.ToLower()) continue;
            ResetSkill(t);
        }
        Console.instance?.Print("Skill " + name + " reset");
    }
}
