// Stand-in for the game's Procreation (pregnancy and birth on a timer), Growup (young turning adult on
// a timer) and SpawnSystem (+SpawnData), written from src/'s calls.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Procreation : MonoBehaviour
{
    private static readonly int s_pregnantKey = "pregnant".GetStableHashCode();

    public float m_updateInterval = 10f;
    public float m_totalCheckRange = 10f;
    public int m_maxCreatures = 4;
    public float m_partnerCheckRange = 3f;
    public float m_pregnancyChance = 0.5f;
    public float m_pregnancyDuration = 60f;
    public float m_spawnOffset = 1.5f;
    public GameObject m_offspring;
    public EffectList m_birthEffects = new EffectList();
    public EffectList m_loveEffects = new EffectList();

    private float m_timer;

    private void Update()
    {
        m_timer += Time.deltaTime;
        if (m_timer < m_updateInterval) return;
        m_timer = 0f;
        Procreate();
    }

    private ZNetView View => GetComponent<ZNetView>();

    public bool IsPregnant()
    {
        ZNetView v = View;
        return v != null && v.IsValid() && v.GetZDO().GetLong(s_pregnantKey, 0L) != 0L;
    }

    private bool IsDue()
    {
        long at = View.GetZDO().GetLong(s_pregnantKey, 0L);
        return at != 0L && (ZNet.instance.GetTime() - new DateTime(at)).TotalSeconds > m_pregnancyDuration;
    }

    // Tame, fed, not pregnant: may mate.
    private bool ReadyForProcreation()
    {
        Character c = GetComponent<Character>();
        Tameable t = GetComponent<Tameable>();
        return c != null && !c.IsDead() && c.IsTamed() && !IsPregnant() && (t == null || !t.IsHungry());
    }

    public void Procreate()
    {
        ZNetView view = View;
        Character character = GetComponent<Character>();
        if (view == null || !view.IsValid() || !view.IsOwner() || character == null || !character.IsTamed() || ZNet.instance == null) return;
        if (m_offspring == null) return;
        if (IsPregnant())
        {
            if (!IsDue()) return;
            view.GetZDO().Set(s_pregnantKey, 0L);
            Vector3 at = transform.position - transform.forward * m_spawnOffset;
            at.y = Character.GroundHeight(at);
            GameObject young = UnityEngine.Object.Instantiate(m_offspring, at, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            Character c = young.GetComponent<Character>();
            if (c != null)
            {
                c.SetTamed(character.IsTamed());
                c.SetLevel(character.GetLevel());
            }
            m_birthEffects.Create(young.transform.position, Quaternion.identity);
            return;
        }
        Tameable tame = GetComponent<Tameable>();
        BaseAI ai = GetComponent<BaseAI>();
        if (UnityEngine.Random.value > m_pregnancyChance || (ai != null && ai.IsAlerted()) || (tame != null && tame.IsHungry())) return;
        string me = Utils.GetPrefabName(gameObject);
        string offspring = m_offspring.name;
        int total = 0;
        bool partner = false;
        foreach (Character other in Character.GetAllCharacters())
        {
            if (other == null || other.IsDead()) continue;
            string kind = Utils.GetPrefabName(other.gameObject);
            float d = Vector3.Distance(other.transform.position, transform.position);
            if ((kind == me || kind == offspring) && d <= m_totalCheckRange) total++;
            if (other != character && kind == me && d <= m_partnerCheckRange)
            {
                Procreation p = other.GetComponent<Procreation>();
                if (p != null && p.ReadyForProcreation()) partner = true;
            }
        }
        if (total >= m_maxCreatures || !partner) return;
        m_loveEffects.Create(transform.position, Quaternion.identity);
        view.GetZDO().Set(s_pregnantKey, ZNet.instance.GetTime().Ticks);
    }
}

public class Growup : MonoBehaviour
{
    public float m_growTime = 60f;
    public bool m_inheritTame = true;
    public GameObject m_grownPrefab;
    public float m_updateInterval = 5f;

    private float m_timer;

    private void Update()
    {
        m_timer += Time.deltaTime;
        if (m_timer < m_updateInterval) return;
        m_timer = 0f;
        GrowUpdate();
    }

    private void GrowUpdate()
    {
        ZNetView view = GetComponent<ZNetView>();
        BaseAI ai = GetComponent<BaseAI>();
        if (view == null || !view.IsValid() || !view.IsOwner() || ai == null) return;
        if (ai.GetTimeSinceSpawned().TotalSeconds <= m_growTime || GetPrefab() == null) return;
        Character was = GetComponent<Character>();
        GameObject grown = UnityEngine.Object.Instantiate(GetPrefab(), transform.position, transform.rotation);
        Character now = grown.GetComponent<Character>();
        if (was != null && now != null)
        {
            if (m_inheritTame) now.SetTamed(was.IsTamed());
            now.SetLevel(was.GetLevel());
        }
        view.Destroy();
    }

    public GameObject GetPrefab() => m_grownPrefab;
}

public class SpawnSystem : MonoBehaviour
{
    [Serializable]
    public class SpawnData
    {
        public string m_name = "";
        public bool m_enabled = true;
        public GameObject m_prefab;
        public float m_spawnInterval = 60f;
        public float m_spawnChance = 100f;
        public int m_maxSpawned = 1;
        public float m_spawnDistance = 30f;
        public float m_spawnRadius = 40f;
        public int m_minLevel = 1;
        public int m_maxLevel = 1;
    }

    public List<SpawnData> m_spawners = new List<SpawnData>();
    private readonly Dictionary<SpawnData, float> m_timers = new Dictionary<SpawnData, float>();

    /// <summary>
    /// This stub spawns each entry around the local player on its own timer. The game's SpawnSystem
    /// works per zone and checks conditions that SpawnData here lacks, such as biome and time of
    /// day.
    /// </summary>
    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        foreach (SpawnData critter in m_spawners)
        {
            if (!critter.m_enabled || critter.m_prefab == null) continue;
            m_timers.TryGetValue(critter, out float t);
            t += Time.deltaTime;
            m_timers[critter] = t;
            if (t < critter.m_spawnInterval) continue;
            m_timers[critter] = 0f;
            if (UnityEngine.Random.value * 100f > critter.m_spawnChance) continue;
            int near = 0;
            foreach (Character c in Character.GetAllCharacters())
                if (c != null && Utils.GetPrefabName(c.gameObject) == critter.m_prefab.name
                    && Vector3.Distance(c.transform.position, player.transform.position) < critter.m_spawnRadius * 2f) near++;
            if (near >= critter.m_maxSpawned) continue;
            float angle = UnityEngine.Random.value * Mathf.PI * 2f;
            Vector3 at = player.transform.position + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * critter.m_spawnDistance;
            at.y = Character.GroundHeight(at);
            Spawn(critter, at, false);
        }
    }

    public void Spawn(SpawnData critter, Vector3 spawnPoint, bool eventSpawner)
    {
        if (critter == null || critter.m_prefab == null) return;
        GameObject go = UnityEngine.Object.Instantiate(critter.m_prefab, spawnPoint, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
        Character c = go.GetComponent<Character>();
        // eventSpawner is ignored in this stub. The level is drawn evenly from m_minLevel to
        // m_maxLevel, so 1 to 3 gives each of 1, 2 and 3 the same odds. The game's spawner instead
        // starts at the minimum and raises the level one step at a time by a level-up chance.
        if (c != null && critter.m_maxLevel > 1) c.SetLevel(UnityEngine.Random.Range(critter.m_minLevel, critter.m_maxLevel + 1));
    }
}
