// Stand-in for the game's HUD and UI parts (MessageHud, KeyHints, Hud, Minimap, TextInput, AudioMan, EffectList and the hover/use interfaces), written from src/'s calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

/// <summary>
/// These classes stand in for the game's HUD. They keep their state in fields and lists and draw
/// nothing on screen. Each MonoBehaviour sets its static instance in Awake. It clears that instance
/// in OnDestroy only if it still points to itself, so destroying an older copy leaves a newer one
/// registered.
/// </summary>
public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public static MessageHud instance;

    // Every message text shown, localized, in order (the host reads the new ones after each frame).
    public static List<string> Log = new List<string>();

    public string m_centerText = "";

    private void Awake()
    {
        instance = this;
        Log.Clear();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>
    /// The game's HUD shows messages on screen; here nothing is drawn. The text is localized when a
    /// Localization instance exists, and " x" plus the amount is added when amount is above 1, so
    /// amount 3 turns "Wood" into "Wood x3". Center messages also replace m_centerText, and every
    /// message is appended to Log. The icon and important arguments are never read.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool important = false)
    {
        if (string.IsNullOrEmpty(text)) return;
        text = Localization.instance != null ? Localization.instance.Localize(text) : text;
        if (amount > 1) text += " x" + amount;
        if (type == MessageType.Center) m_centerText = text;
        Log.Add(text);
    }
}

public class KeyHints : MonoBehaviour
{
    public static KeyHints instance;

    public GameObject m_combatHints;
    public GameObject m_primaryAttackKB;
    public GameObject m_secondaryAttackKB;
    public GameObject m_bowDrawKB;
    public GameObject m_primaryAttackGP;
    public GameObject m_secondaryAttackGP;
    public GameObject m_bowDrawGP;

    private readonly Dictionary<GameObject, string> m_keys = new Dictionary<GameObject, string>();

    // The hint rows: keyboard rows shown, gamepad rows under an inactive group.
    private void Awake()
    {
        instance = this;
        if (m_combatHints != null) return;
        m_combatHints = Child(gameObject, "CombatHints");
        GameObject keyboard = Child(m_combatHints, "Keyboard");
        GameObject gamepad = Child(m_combatHints, "Gamepad");
        gamepad.SetActive(false);
        m_primaryAttackKB = Row(keyboard, "PrimaryAttack", "Mouse0", "Attack");
        m_secondaryAttackKB = Row(keyboard, "SecondaryAttack", "Mouse2", "Secondary attack");
        m_bowDrawKB = Row(keyboard, "BowDraw", "Mouse0", "Draw bow");
        m_primaryAttackGP = Row(gamepad, "PrimaryAttack", "RB", "Attack");
        m_secondaryAttackGP = Row(gamepad, "SecondaryAttack", "RT", "Secondary attack");
        m_bowDrawGP = Row(gamepad, "BowDraw", "RB", "Draw bow");
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private static GameObject Child(GameObject parent, string name)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    private GameObject Row(GameObject parent, string name, string key, string text)
    {
        GameObject row = Child(parent, name);
        Child(row, "Text").AddComponent<TMPro.TMP_Text>().text = text;
        m_keys[row] = key;
        return row;
    }

    private void Update()
    {
        UpdateHints();
    }

    // Combat hints show while something is in the right hand and the player is not building.
    public void UpdateHints()
    {
        Player player = Player.m_localPlayer;
        ItemDrop.ItemData item = player != null ? player.GetRightItem() : null;
        bool combat = item != null && !player.InPlaceMode();
        m_combatHints.SetActive(combat);
        if (!combat) return;
        bool bow = item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow;
        m_primaryAttackKB.SetActive(!bow);
        m_primaryAttackGP.SetActive(!bow);
        m_secondaryAttackKB.SetActive(!bow);
        m_secondaryAttackGP.SetActive(!bow);
        m_bowDrawKB.SetActive(bow);
        m_bowDrawGP.SetActive(bow);
    }

    // The visible rows as one line: "[Mouse0] Attack  [Mouse2] Secondary attack".
    public string GetHintLine()
    {
        if (m_combatHints == null || !m_combatHints.activeInHierarchy) return "";
        List<string> parts = new List<string>();
        foreach (GameObject row in new[] { m_primaryAttackKB, m_secondaryAttackKB, m_bowDrawKB })
        {
            if (row == null || !row.activeInHierarchy) continue;
            TMPro.TMP_Text text = row.GetComponentInChildren<TMPro.TMP_Text>(true);
            parts.Add("[" + m_keys[row] + "] " + (text != null ? text.text : ""));
        }
        return string.Join("  ", parts);
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;

    private void Awake() { instance = this; }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // No radial menu in the stand-in.
    public static bool InRadial() { return false; }
}

public class Minimap : MonoBehaviour
{
    public enum PinType
    {
        Icon0 = 0, Icon1 = 1, Icon2 = 2, Icon3 = 3, Death = 4, Bed = 5, Icon4 = 6, Shout = 7, None = 8, Boss = 9,
        Player = 10, RandomEvent = 11, Ping = 12, EventArea = 13
    }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
    }

    public static Minimap instance;

    public List<PinData> m_pins = new List<PinData>();
    public bool m_largeMapShown;
    public Vector3 m_shownPoint;

    private void Awake() { instance = this; }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L)
    {
        PinData pin = new PinData { m_name = name, m_type = type, m_pos = pos, m_save = save, m_checked = isChecked, m_ownerID = ownerID };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        m_pins.Remove(pin);
    }

    // Opens the large map centred on the point.
    public void ShowPointOnMap(Vector3 point)
    {
        m_largeMapShown = true;
        m_shownPoint = point;
    }
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;

    public TextReceiver m_queuedSign;
    public string m_topic = "";
    public string m_text = "";
    public int m_charLimit;
    private bool m_visible;

    private void Awake() { instance = this; }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void RequestText(TextReceiver sender, string topic, int charLimit)
    {
        m_queuedSign = sender;
        m_topic = Localization.instance != null ? Localization.instance.Localize(topic) : topic;
        m_charLimit = charLimit;
        m_text = sender != null ? sender.GetText() : "";
        m_visible = true;
    }

    // The host types the text and presses enter: the receiver gets it, cut to the limit.
    public void Submit(string text)
    {
        TextReceiver receiver = m_queuedSign;
        if (!m_visible || receiver == null) return;
        Hide();
        text = text ?? "";
        if (m_charLimit > 0 && text.Length > m_charLimit) text = text.Substring(0, m_charLimit);
        receiver.SetText(text);
    }

    public void Hide()
    {
        m_visible = false;
        m_queuedSign = null;
    }
}

public class AudioMan : MonoBehaviour
{
    public static AudioMan instance;

    public AudioMixerGroup m_ambientMixer;

    private void Awake() { instance = this; }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public bool m_attach;
        public bool m_scale;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    // Spawns each effect at the point; effects without a ZNetView go after a few seconds.
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        List<GameObject> made = new List<GameObject>();
        if (m_effectPrefabs == null) return made.ToArray();
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (effect == null || !effect.m_enabled || effect.m_prefab == null) continue;
            GameObject go = UnityEngine.Object.Instantiate(effect.m_prefab, basePos, baseRot);
            if (effect.m_attach && baseParent != null) go.transform.SetParent(baseParent, true);
            if (effect.m_scale) go.transform.localScale = go.transform.localScale * scale;
            if (go.GetComponent<ZNetView>() == null) UnityEngine.Object.Destroy(go, 5f);
            made.Add(go);
        }
        return made.ToArray();
    }
}
