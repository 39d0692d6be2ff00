// Stand-in for the game's ObjectDB: item prefabs, recipes and status effects, looked up by name hash.
using System.Collections.Generic;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    // A patch target; the host raises it at start.
    public void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // Takes over the other database's lists (a patch target).
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects);
        UpdateRegisters();
    }

    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
            if (item != null) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());

    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out GameObject item) ? item : null;

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect effect in m_StatusEffects)
            if (effect != null && effect.name.GetStableHashCode() == nameHash) return effect;
        return null;
    }
}
