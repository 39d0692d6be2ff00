// Stand-in for the game's Game, Console and Menu behaviours, written from src/'s calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;

    public Dictionary<PlayerStatType, float> m_playerStats = new Dictionary<PlayerStatType, float>();
    public bool m_started;

    void Awake() { instance = this; }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // The game's start (a patch target); runs once, on the first frame.
    public void Start()
    {
        m_started = true;
    }

    public void IncrementPlayerStat(PlayerStatType stat, float amount = 1f)
    {
        m_playerStats.TryGetValue(stat, out float value);
        m_playerStats[stat] = value + amount;
    }
}

// The in-game console: prints lines and runs typed commands.
public class Console : MonoBehaviour
{
    public static Console instance;

    public List<string> m_lines = new List<string>();

    void Awake() { instance = this; }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void Print(string text) => m_lines.Add(text);

    // raiseskill <skill> <amount>, resetskill <skill>, tame (the creatures within 20 m); other commands are unknown.
    public void TryRunCommand(string text)
    {
        string[] parts = (text ?? "").Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return;
        Skills skills = Player.m_localPlayer != null ? Player.m_localPlayer.GetComponent<Skills>() : null;
        string command = parts[0].ToLowerInvariant();
        if (command == "raiseskill" && parts.Length == 3 && float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
        {
            if (skills != null) skills.CheatRaiseSkill(parts[1], value, true);
        }
        else if (command == "resetskill" && parts.Length == 2)
        {
            if (skills != null) skills.CheatResetSkill(parts[1]);
        }
        else if (command == "tame" && Player.m_localPlayer != null)
        {
            foreach (Character c in new List<Character>(Character.GetAllCharacters()))
                if (c != null && c.GetComponent<Tameable>() != null && Vector3.Distance(c.transform.position, Player.m_localPlayer.transform.position) <= 20f)
                    c.GetComponent<Tameable>().Tame();
        }
        else Print("Unknown command: " + text);
    }
}

// The pause menu: Escape shows or hides it.
public class Menu : MonoBehaviour
{
    public static Menu instance;

    bool m_visible;

    void Awake() { instance = this; }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    // A patch target; the game calls it each frame.
    public void Update()
    {
        if (ZInput.GetKeyDown(KeyCode.Escape)) m_visible = !m_visible;
    }
}
