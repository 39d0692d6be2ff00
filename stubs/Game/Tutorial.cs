// Stand-in for the game's Tutorial (the raven's texts, each shown once per player), written from src/'s calls.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Tutorial : MonoBehaviour
{
    [Serializable]
    public class TutorialText
    {
        public string m_name = "";
        public string m_topic = "";
        public string m_label = "";
        public string m_text = "";
    }

    public static Tutorial instance;

    public List<TutorialText> m_texts = new List<TutorialText>();

    public void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // The raven tells the named text, once per player (remembered in the player's custom data)
    // unless forced; the host sees it as "Raven: <topic>: <text>" in MessageHud.Log.
    public void ShowText(string name, bool force = false)
    {
        TutorialText found = m_texts.Find(t => t.m_name == name);
        if (found == null) return;
        Player player = Player.m_localPlayer;
        string key = "seenTutorial_" + name;
        if (player != null)
        {
            if (!force && player.m_customData.ContainsKey(key)) return;
            player.m_customData[key] = "1";
        }
        string line = "Raven: " + found.m_topic + ": " + found.m_text;
        MessageHud.Log.Add(Localization.instance != null ? Localization.instance.Localize(line) : line);
    }
}
