// Stand-in for the game's Tameable (taming progress and feeding in the ZDO, petting, commands, names,
// saddles, hover text) and Sadle (riding), written from src/'s calls.
using System;
using UnityEngine;

public class Tameable : MonoBehaviour, TextReceiver, Hoverable, Interactable
{
    private static readonly int s_nameKey = "TamedName".GetStableHashCode();
    private static readonly int s_saddleKey = "HaveSaddle".GetStableHashCode();

    public float m_tamingTime = 1800f;
    public float m_fedDuration = 600f;
    public bool m_commandable = true;
    public EffectList m_sootheEffect = new EffectList();
    public EffectList m_tamedEffect = new EffectList();
    public EffectList m_petEffect = new EffectList();
    public Sadle m_saddle;
    public ItemDrop m_saddleItem;
    public MonsterAI m_monsterAI;

    private Character m_character;
    private ZNetView m_nview;
    private float m_tamingTimer;
    private float m_lastPetTime = -10f;

    public void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        m_monsterAI = GetComponent<MonsterAI>();
        if (m_saddle != null) m_saddle.gameObject.SetActive(HaveSaddle());
    }

    /// <summary>
    /// Counts frame time to run TamingUpdate about every 3 s, where the game's Tameable schedules
    /// it with InvokeRepeating.
    /// </summary>
    private void Update()
    {
        if (m_saddle != null && m_saddle.gameObject.activeSelf != HaveSaddle()) m_saddle.gameObject.SetActive(HaveSaddle());
        m_tamingTimer += Time.deltaTime;
        if (m_tamingTimer < 3f) return;
        m_tamingTimer = 0f;
        TamingUpdate();
    }

    // Every 3 s a fed, unalarmed wild creature with the monster AI comes 3 s closer to tame.
    private void TamingUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_character == null || m_character.IsDead()) return;
        if (IsTamed() || IsHungry() || m_monsterAI == null || m_monsterAI.IsAlerted()) return;
        DecreaseRemainingTime(3f);
        if (GetRemainingTime() <= 0f) Tame();
        else m_sootheEffect.Create(transform.position, transform.rotation);
    }

    private bool IsTamed() => m_character != null && m_character.IsTamed();

    public void DecreaseRemainingTime(float time)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        float left = GetRemainingTime() - time;
        if (left < 0f) left = 0f;
        m_nview.GetZDO().Set(ZDOVars.s_tameTimeLeft, left);
    }

    public float GetRemainingTime()
    {
        if (m_nview == null || !m_nview.IsValid()) return 0f;
        return m_nview.GetZDO().GetFloat(ZDOVars.s_tameTimeLeft, m_tamingTime);
    }

    public int GetTameness()
    {
        if (m_tamingTime <= 0f) return 100;
        return (int)((1f - Mathf.Clamp01(GetRemainingTime() / m_tamingTime)) * 100f);
    }

    public void Tame()
    {
        Game.instance?.IncrementPlayerStat(PlayerStatType.CreatureTamed);
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_character == null || IsTamed()) return;
        if (m_monsterAI != null) m_monsterAI.MakeTame();
        else m_character.SetTamed(true);
        m_tamedEffect.Create(transform.position, transform.rotation);
        Player closest = Player.GetClosestPlayer(transform.position, 30f);
        if (closest != null) closest.Message(MessageHud.MessageType.Center, m_character.m_name + " $hud_tamedone");
    }

    // ---- feeding

    public bool IsHungry()
    {
        if (m_nview == null || !m_nview.IsValid() || ZNet.instance == null) return false;
        DateTime fed = new DateTime(m_nview.GetZDO().GetLong(ZDOVars.s_tameLastFeeding, 0L));
        return (ZNet.instance.GetTime() - fed).TotalSeconds > m_fedDuration;
    }

    public void ResetFeedingTimer()
    {
        if (m_nview != null && m_nview.IsValid() && ZNet.instance != null)
            m_nview.GetZDO().Set(ZDOVars.s_tameLastFeeding, ZNet.instance.GetTime().Ticks);
    }

    public void OnConsumedItem(ItemDrop item)
    {
        if (IsHungry()) m_sootheEffect.Create(transform.position, transform.rotation);
        ResetFeedingTimer();
    }

    // ---- names

    public string GetText()
    {
        if (m_nview == null || !m_nview.IsValid()) return "";
        return m_nview.GetZDO().GetString(s_nameKey, "");
    }

    /// <summary>
    /// Writes the name straight into the ZDO from whichever peer calls it, unlike the game's
    /// Tameable, which sends the new name through an RPC so that the owner stores it.
    /// </summary>
    public void SetText(string text)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(s_nameKey, text ?? "");
    }

    public string GetHoverName()
    {
        string name = GetText();
        if (IsTamed() && !string.IsNullOrEmpty(name)) return name;
        return Localize(m_character != null ? m_character.m_name : gameObject.name);
    }

    private static string Localize(string text) => Localization.instance != null ? Localization.instance.Localize(text) : text;

    private string Status()
    {
        if (m_monsterAI != null && m_monsterAI.IsAlerted()) return "$hud_tamefrightened";
        if (IsHungry()) return "$hud_tamehungry";
        return IsTamed() ? "$hud_tamehappy" : "$hud_tameinprogress";
    }

    public string GetHoverText()
    {
        if (m_nview == null || !m_nview.IsValid() || m_character == null) return "";
        string text = GetHoverName();
        if (IsTamed())
        {
            text += " ( $hud_tame, " + Status() + " )";
            text += "\n[<color=yellow><b>$KEY_Use</b></color>] " + (HaveSaddle() ? "$hud_ride" : "$hud_pet");
            text += "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] $hud_rename";
        }
        else
        {
            int tameness = GetTameness();
            text += tameness <= 0 ? " ( $hud_wild, " + Status() + " )" : " ( $hud_tameness " + tameness + "%, " + Status() + " )";
        }
        return Localize(text);
    }

    // ---- use: pet, command, rename, ride

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_nview == null || !m_nview.IsValid() || !IsTamed()) return false;
        if (alt)
        {
            if (TextInput.instance != null) TextInput.instance.RequestText(this, "$hud_rename", 10);
            return true;
        }
        if (m_saddle != null && HaveSaddle() && m_saddle.isActiveAndEnabled) return m_saddle.Interact(user, false, false);
        if (Time.time - m_lastPetTime < 1f) return false;
        m_lastPetTime = Time.time;
        m_petEffect.Create(transform.position, transform.rotation);
        if (m_commandable && m_monsterAI != null) Command(user);
        else user.Message(MessageHud.MessageType.Center, GetHoverName() + " $hud_tamelove");
        return true;
    }

    private void Command(Humanoid user)
    {
        if (m_monsterAI.GetFollowTarget() == user.gameObject)
        {
            m_monsterAI.SetFollowTarget(null);
            m_monsterAI.SetPatrolPoint(transform.position);
            m_nview.GetZDO().Set(ZDOVars.s_follow, "");
            user.Message(MessageHud.MessageType.Center, GetHoverName() + " $hud_tamestay");
        }
        else
        {
            m_monsterAI.ResetPatrolPoint();
            m_monsterAI.SetFollowTarget(user.gameObject);
            m_nview.GetZDO().Set(ZDOVars.s_follow, user is Player p ? p.GetPlayerName() : "");
            user.Message(MessageHud.MessageType.Center, GetHoverName() + " $hud_tamefollow");
        }
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_nview == null || !m_nview.IsValid() || item == null || m_saddleItem == null || m_saddle == null) return false;
        if (!IsTamed() || item.m_shared.m_name != m_saddleItem.m_itemData.m_shared.m_name) return false;
        if (HaveSaddle())
        {
            user.Message(MessageHud.MessageType.Center, GetHoverName() + " $hud_saddle_already");
            return true;
        }
        SetSaddle(true);
        user.GetInventory().RemoveItem(item, 1);
        user.Message(MessageHud.MessageType.Center, GetHoverName() + " $hud_saddle_ready");
        return true;
    }

    // ---- saddle

    public bool HaveSaddle() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(s_saddleKey, false);

    /// <summary>
    /// Sets the saddle flag straight in the ZDO and only toggles the local saddle object, unlike
    /// the game, which changes it through an RPC; other peers see the change only when their Update
    /// compares the object with HaveSaddle.
    /// </summary>
    public void SetSaddle(bool on)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(s_saddleKey, on);
        if (m_saddle != null) m_saddle.gameObject.SetActive(on);
    }

    public bool HaveRider() => m_saddle != null && m_saddle.isActiveAndEnabled && m_saddle.HaveValidUser();
}

// The seat on a saddled creature: a player takes control by using it and steers it with the keys.
public class Sadle : MonoBehaviour, Hoverable, Interactable
{
    public enum Speed { Stop, Walk, Run, Turn, NoChange }

    private static readonly int s_userKey = "user".GetStableHashCode();
    private static readonly int s_staminaKey = "stamina".GetStableHashCode();

    public Character m_character;
    public ZNetView m_nview;
    public Tameable m_tambable;
    public MonsterAI m_monsterAI;
    public float m_maxStamina = 100f;
    public float m_runStaminaDrain = 10f;
    public float m_swimStaminaDrain = 10f;
    public float m_staminaRegen = 10f;
    public float m_maxUseRange = 10f;
    public string m_hoverText = "$hud_saddle";
    public Vector3 m_controlDir;
    public Speed m_speed = Speed.Stop;
    private float m_rideSkill;

    public void Awake()
    {
        m_character = GetComponentInParent<Character>();
        if (m_character == null) return;
        m_nview = m_character.GetComponent<ZNetView>();
        m_tambable = GetComponentInParent<Tameable>();
        m_monsterAI = GetComponentInParent<MonsterAI>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<long>("RequestControl", RPC_RequestControl);
        m_nview.Register<long>("ReleaseControl", RPC_ReleaseControl);
        m_nview.Register<bool>("RequestRespons", RPC_RequestRespons);
        m_nview.Register<Vector3>("RemoveSaddle", RPC_RemoveSaddle);
        m_nview.Register<Vector3, int, float>("Controls", RPC_Controls);
    }

    private void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        if (!HaveValidUser() || m_speed == Speed.Stop) UseStamina(-m_staminaRegen * Time.fixedDeltaTime);
    }

    private long GetUser() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(s_userKey, 0L) : 0L;

    private Player Rider()
    {
        long user = GetUser();
        if (user == 0L) return null;
        foreach (Player p in Player.GetAllPlayers())
            if (p != null && p.GetPlayerID() == user) return p;
        return null;
    }

    public bool HaveValidUser()
    {
        Player rider = Rider();
        return rider != null && rider.m_doodad == this;
    }

    public float GetRiderSkill() => m_rideSkill;

    public float GetStamina() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(s_staminaKey, m_maxStamina) : 0f;

    public bool HaveStamina(float amount) => GetStamina() > amount;

    public void UseStamina(float v)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(s_staminaKey, Mathf.Clamp(GetStamina() - v, 0f, m_maxStamina));
    }

    public string GetHoverText()
    {
        string text = m_hoverText + "\n[<color=yellow><b>$KEY_Use</b></color>] $hud_ride"
            + "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] $hud_saddle_remove";
        return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }

    public string GetHoverName() => m_hoverText;

    public bool Interact(Humanoid character, bool repeat, bool alternate)
    {
        if (repeat || m_nview == null || !m_nview.IsValid() || !(character is Player player)) return false;
        if (Vector3.Distance(player.transform.position, transform.position) > m_maxUseRange) return false;
        if (alternate)
        {
            m_nview.InvokeRPC("RemoveSaddle", player.transform.position);
            return true;
        }
        if (HaveValidUser() && Rider() != player)
        {
            player.Message(MessageHud.MessageType.Center, "$msg_inuse");
            return false;
        }
        m_nview.InvokeRPC("RequestControl", player.GetPlayerID());
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    // From the rider's controller: forward or run steers along the look, back stops.
    public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run)
    {
        Player p = Player.m_localPlayer;
        float skill = p != null ? p.GetSkillLevel(Skills.SkillType.Ride) / 100f : 0f;
        Vector3 dir = Vector3.zero;
        if (moveDir.z > 0.5f || run)
        {
            dir = lookDir;
            dir.y = 0f;
            dir.Normalize();
        }
        Speed speed = run ? Speed.Run : moveDir.z > 0.5f ? Speed.Walk : moveDir.z < -0.5f ? Speed.Stop : Speed.NoChange;
        m_nview.InvokeRPC("Controls", dir, (int)speed, skill);
    }

    internal void Release(Player player)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("ReleaseControl", player.GetPlayerID());
    }

    public bool UpdateRiding(float dt)
    {
        if (!isActiveAndEnabled || m_character == null || !m_character.IsTamed() || !HaveValidUser() || m_monsterAI == null) return false;
        if (m_speed == Speed.Stop || m_controlDir.magnitude == 0f) return false;
        if (m_speed == Speed.Walk || m_speed == Speed.Run)
        {
            if (m_speed == Speed.Run && !HaveStamina(0f)) m_speed = Speed.Walk;
            m_monsterAI.MoveTowards(m_controlDir, m_speed == Speed.Run);
            float scale = Mathf.Lerp(1f, 0.5f, GetRiderSkill());
            if (m_character.IsSwimming()) UseStamina(m_swimStaminaDrain * scale * dt);
            else if (m_speed == Speed.Run) UseStamina(m_runStaminaDrain * scale * dt);
        }
        else if (m_speed == Speed.Turn)
        {
            m_monsterAI.StopMoving();
            m_character.SetRun(false);
            m_monsterAI.LookTowards(m_controlDir);
        }
        m_monsterAI.ResetRandomMovement();
        return true;
    }

    public void RPC_RequestControl(long sender, long playerID)
    {
        if (!m_nview.IsOwner()) return;
        long user = GetUser();
        bool granted = user == 0L || user == playerID || !HaveValidUser();
        if (granted) m_nview.GetZDO().Set(s_userKey, playerID);
        m_nview.InvokeRPC(sender, "RequestRespons", granted);
    }

    public void RPC_ReleaseControl(long sender, long playerID)
    {
        if (!m_nview.IsOwner() || GetUser() != playerID) return;
        m_nview.GetZDO().Set(s_userKey, 0L);
        m_speed = Speed.Stop;
        m_controlDir = Vector3.zero;
        m_character.GetComponent<BaseAI>()?.StopMoving();
    }

    public void RPC_RequestRespons(long sender, bool granted)
    {
        Player p = Player.m_localPlayer;
        if (p == null) return;
        if (granted) p.StartDoodad(this);
        else p.Message(MessageHud.MessageType.Center, "$msg_inuse");
    }

    public void RPC_RemoveSaddle(long sender, Vector3 userPoint)
    {
        if (!m_nview.IsOwner() || m_tambable == null || !m_tambable.HaveSaddle() || HaveValidUser()) return;
        m_tambable.SetSaddle(false);
        if (m_tambable.m_saddleItem != null)
            UnityEngine.Object.Instantiate(m_tambable.m_saddleItem.gameObject, userPoint + Vector3.up * 0.5f, Quaternion.identity);
    }

    public void RPC_Controls(long sender, Vector3 rideDir, int rideSpeed, float skill)
    {
        if (!m_nview.IsOwner()) return;
        m_rideSkill = skill;
        m_controlDir = rideDir;
        if ((Speed)rideSpeed != Speed.NoChange) m_speed = (Speed)rideSpeed;
    }
}
