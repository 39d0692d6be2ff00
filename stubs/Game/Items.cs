// Stand-in for the game's ItemDrop (world items: data, drop, pick-up, falling, tooltip), written from src/'s calls.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    public static List<ItemDrop> s_instances = new List<ItemDrop>();

    public ItemData m_itemData = new ItemData();
    public bool m_autoPickup = true;

    private Rigidbody m_body;
    private bool m_resting;
    private float m_spawnTime;

    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7,
            Ammo = 9, Customization = 10, Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14, Torch = 15,
            Misc = 16, Shoulder = 17, Utility = 18, Tool = 19, Attach_Atgeir = 20, Fish = 21
        }

        public enum AnimationState
        {
            Unarmed = 0, OneHanded = 1, TwoHandedClub = 2, Bow = 3, Shield = 4, Torch = 5, LeftTorch = 6, Atgeir = 7,
            TwoHandedAxe = 8, FishingRod = 9
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public AnimationState m_animationState = AnimationState.OneHanded;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public int m_value;
            public bool m_teleportable = true;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_durabilityDrain = 1f;
            public bool m_canBeReparied = true;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public StatusEffect m_consumeStatusEffect;
            public StatusEffect m_equipStatusEffect;
            public HitData.DamageTypes m_damages;
            public float m_aiAttackRange = 2f;
            public PieceTable m_buildPieces;
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public SharedData m_shared = new SharedData();
        public bool m_equipped;
        public Vector2i m_gridPos;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        [NonSerialized] public GameObject m_dropPrefab;

        // A copy that shares the shared data, as the game's items do.
        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData ?? new Dictionary<string, string>());
            return copy;
        }

        public float GetWeight(int stackOverride = -1)
        {
            return m_shared.m_weight * (stackOverride >= 0 ? stackOverride : m_stack);
        }

        public float GetMaxDurability() { return GetMaxDurability(m_quality); }

        public float GetMaxDurability(int quality)
        {
            return m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;
        }

        // The inventory tooltip: description, quality, durability, weight and stack.
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool showRecipe = false)
        {
            // Only description, quality, durability, weight and quantity are written here. The
            // game's tooltip also lists damage, armour, food and other stats.
            StringBuilder text = new StringBuilder(256);
            text.Append(item.m_shared.m_description);
            text.Append("\n");
            if (item.m_shared.m_maxQuality > 1)
                text.AppendFormat("\n$item_quality: <color=orange>{0}</color>", qualityLevel);
            if (item.m_shared.m_useDurability)
            {
                float max = item.GetMaxDurability(qualityLevel);
                float now = crafting ? max : item.m_durability;
                text.AppendFormat("\n$item_durability: <color=orange>{0:0}%</color> ({1:0}/{2:0})",
                    max > 0f ? now / max * 100f : 0f, now, max);
            }
            int stack = stackOverride >= 0 ? stackOverride : item.m_stack;
            text.AppendFormat("\n$item_weight: <color=orange>{0:0.0}</color>", item.GetWeight(stack));
            if (item.m_shared.m_maxStackSize > 1)
                text.AppendFormat("\n$item_quantity: <color=orange>{0}/{1}</color>", stack, item.m_shared.m_maxStackSize);
            return text.ToString();
        }
    }

    public void Awake()
    {
        m_spawnTime = Time.time;
        m_body = GetComponent<Rigidbody>();
        // A world copy shares the shared data of its prefab, so items compare by the same names.
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) : null;
        if (prefab == null && ZNetScene.instance != null) prefab = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(gameObject));
        ItemDrop source = prefab != null && prefab != gameObject ? prefab.GetComponent<ItemDrop>() : null;
        if (source != null)
        {
            m_itemData.m_dropPrefab = prefab;
            m_itemData.m_shared = source.m_itemData.m_shared;
        }
        s_instances.RemoveAll(d => d == null);
        s_instances.Add(this);
    }

    private void OnDestroy()
    {
        s_instances.Remove(this);
    }

    // Thrown or dropped items fly and fall until they touch something solid.
    private void FixedUpdate()
    {
        // Movement is stepped here by hand: gravity is added, a raycast finds contact, speed is
        // halved on a touch, and the item rests below 0.5. The game's items move under Unity's own
        // Rigidbody physics and get OnCollisionEnter from the engine.
        if (m_body == null || m_body.isKinematic) return;
        if (m_resting && m_body.linearVelocity.sqrMagnitude > 0.0001f) m_resting = false;
        if (m_resting) return;
        float dt = Time.fixedDeltaTime;
        Vector3 velocity = m_body.linearVelocity + (m_body.useGravity ? Physics.gravity * dt : Vector3.zero);
        Vector3 step = velocity * dt;
        Vector3 from = transform.position + Vector3.up * 0.1f;
        Vector3 to = transform.position + step;
        Vector3 path = to - from;
        int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        if (path.sqrMagnitude > 1e-8f
            && Physics.Raycast(from, path.normalized, out RaycastHit hit, path.magnitude + 0.05f, mask, QueryTriggerInteraction.Ignore))
        {
            transform.position = hit.point + hit.normal * 0.1f;
            // A touch: the item's behaviours hear of it, then it keeps sliding along the surface
            // (no bounce, friction halves the speed) until it is slow enough to lie still.
            m_body.linearVelocity = velocity;
            Touched(hit.collider, velocity);
            Vector3 slide = m_body.linearVelocity - hit.normal * Vector3.Dot(m_body.linearVelocity, hit.normal);
            m_body.linearVelocity = slide * 0.5f;
            if (m_body.linearVelocity.magnitude < 0.5f)
            {
                m_body.linearVelocity = Vector3.zero;
                m_body.angularVelocity = Vector3.zero;
                m_resting = true;
            }
        }
        else
        {
            transform.position = to;
            m_body.linearVelocity = velocity;
        }
        ZNetView nview = GetComponent<ZNetView>();
        if (nview != null && nview.IsValid()) nview.GetZDO().SetPosition(transform.position);
    }

    // OnCollisionEnter(Collision) on the item's own behaviours, as the engine sends it.
    private void Touched(Collider other, Vector3 velocity)
    {
        Collision collision = new Collision { collider = other, relativeVelocity = velocity };
        foreach (MonoBehaviour mb in GetComponents<MonoBehaviour>())
        {
            System.Reflection.MethodInfo m = mb.GetType().GetMethod("OnCollisionEnter",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic,
                null, new[] { typeof(Collision) }, null);
            if (m != null && mb.isActiveAndEnabled) m.Invoke(mb, new object[] { collision });
        }
    }

    // The local player picks up items with auto pick-up that it walks over.
    private void Update()
    {
        // Auto pick-up runs from the item itself here. It waits 2 seconds after spawning, then
        // takes the item when the local player is within 1.5 m across and 2 m in height. In the
        // game, the player's own auto pick-up finds items and pulls them in.
        if (!m_autoPickup || Time.time - m_spawnTime < 2f) return;
        Player player = Player.m_localPlayer;
        if (player == null || player.IsDead()) return;
        Vector3 d = transform.position - player.transform.position;
        if (Mathf.Abs(d.y) > 2f || new Vector3(d.x, 0f, d.z).magnitude > 1.5f) return;
        Pickup(player);
    }

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        GameObject prefab = item != null ? item.m_dropPrefab : null;
        if (prefab == null) return null;
        GameObject go = Instantiate(prefab, position, rotation);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop == null) return null;
        drop.m_itemData = item.Clone();
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_dropPrefab = prefab;
        drop.m_itemData.m_equipped = false;
        return drop;
    }

    public bool RemoveOne()
    {
        if (m_itemData.m_stack > 1)
        {
            m_itemData.m_stack--;
            return true;
        }
        Remove();
        return true;
    }

    public bool Pickup(Humanoid character)
    {
        Inventory inventory = character != null ? character.GetInventory() : null;
        if (inventory == null || this == null) return false;
        string name = m_itemData.m_shared.m_name;
        int stack = m_itemData.m_stack;
        if (!inventory.AddItem(m_itemData))
        {
            character.Message(MessageHud.MessageType.Center, "Inventory full");
            return false;
        }
        character.Message(MessageHud.MessageType.TopLeft, "Picked up " + name, stack,
            m_itemData.m_shared.m_icons != null && m_itemData.m_shared.m_icons.Length > 0 ? m_itemData.m_shared.m_icons[0] : null);
        Remove();
        return true;
    }

    private void Remove()
    {
        ZNetView nview = GetComponent<ZNetView>();
        if (nview != null && nview.IsValid()) nview.Destroy();
        else Destroy(gameObject);
        s_instances.Remove(this);
    }

    public string GetHoverName()
    {
        return m_itemData.m_shared.m_name;
    }

    public string GetHoverText()
    {
        string text = m_itemData.m_shared.m_name + (m_itemData.m_stack > 1 ? " x" + m_itemData.m_stack : "")
            + "\n[<color=yellow><b>E</b></color>] Pick up";
        return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        return !repeat && Pickup(character);
    }

    public bool UseItem(Humanoid user, ItemData item)
    {
        return false;
    }
}
