// Stand-in for the game's Localization: "$word" tokens replaced from the chosen language's word table.
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public class Localization
{
    public static Localization instance;

    // The game's own words used by the stand-in world (English for every language).
    static readonly Dictionary<string, string> s_baseWords = new Dictionary<string, string>
    {
        ["KEY_Use"] = "E", ["KEY_AltPlace"] = "Left Shift",
        ["enemy_boar"] = "Boar", ["enemy_boarpiggy"] = "Piggy", ["enemy_wolf"] = "Wolf", ["enemy_wolfcub"] = "Wolf cub",
        ["enemy_lox"] = "Lox", ["enemy_loxcalf"] = "Lox calf", ["enemy_hen"] = "Hen", ["enemy_chicken"] = "Chick",
        ["enemy_asksvin"] = "Asksvin", ["enemy_deer"] = "Deer", ["enemy_hare"] = "Hare", ["enemy_neck"] = "Neck",
        ["enemy_bjorn"] = "Bear", ["enemy_unbjorn"] = "Vile", ["enemy_seal"] = "Seal",
        ["piece_workbench"] = "Workbench", ["piece_forge"] = "Forge", ["piece_cauldron"] = "Cauldron",
        ["hud_tame"] = "Tame", ["hud_wild"] = "Wild", ["hud_tameness"] = "Taming", ["hud_tamefrightened"] = "Frightened",
        ["hud_tamehungry"] = "Hungry", ["hud_tamehappy"] = "Happy", ["hud_tameinprogress"] = "Content",
        ["hud_tamedone"] = "is tamed", ["hud_tamelove"] = "loves you", ["hud_tamestay"] = "stays", ["hud_tamefollow"] = "follows",
        ["hud_pet"] = "Pet", ["hud_ride"] = "Ride", ["hud_rename"] = "Rename", ["hud_saddle"] = "Saddle",
        ["hud_saddle_ready"] = "is saddled", ["hud_saddle_already"] = "already has a saddle", ["hud_saddle_remove"] = "Remove saddle",
        ["item_quality"] = "Quality", ["item_durability"] = "Durability", ["item_weight"] = "Weight", ["item_quantity"] = "Quantity",
        ["msg_consumed"] = "Consumed", ["msg_inuse"] = "In use", ["msg_skillup"] = "Skill improved",
        ["skill_swords"] = "Swords", ["skill_knives"] = "Knives", ["skill_clubs"] = "Clubs", ["skill_polearms"] = "Polearms",
        ["skill_spears"] = "Spears", ["skill_blocking"] = "Blocking", ["skill_axes"] = "Axes", ["skill_bows"] = "Bows",
        ["skill_elementalmagic"] = "Elemental magic", ["skill_bloodmagic"] = "Blood magic", ["skill_unarmed"] = "Unarmed",
        ["skill_pickaxes"] = "Pickaxes", ["skill_woodcutting"] = "Wood cutting", ["skill_crossbows"] = "Crossbows",
        ["skill_jump"] = "Jump", ["skill_sneak"] = "Sneak", ["skill_run"] = "Run", ["skill_swim"] = "Swim",
        ["skill_fishing"] = "Fishing", ["skill_cooking"] = "Cooking", ["skill_farming"] = "Farming",
        ["skill_crafting"] = "Crafting", ["skill_ride"] = "Riding",
    };

    readonly Dictionary<string, string> m_words = new Dictionary<string, string>();
    string m_language;

    // The language comes from PlayerPrefs "language" (English when unset).
    public Localization()
    {
        instance = this;
        m_language = PlayerPrefs.GetString("language", "English");
        LoadBase();
    }

    void LoadBase()
    {
        m_words.Clear();
        foreach (KeyValuePair<string, string> word in s_baseWords) m_words[word.Key] = word.Value;
    }

    // A patch target; the host raises it at start.
    public void SetupLanguage(string language)
    {
        // The language is only stored, so every language reads the same English base words. The
        // game loads the chosen language's own word table.
        m_language = string.IsNullOrEmpty(language) ? "English" : language;
        LoadBase();
    }

    public string GetSelectedLanguage() => m_language;

    // Reached by src through reflection.
    void AddWord(string key, string text) => m_words[key] = text;

    // Replaces every "$word" by its text; an unknown word reads "[word]".
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0) return text;
        var sb = new StringBuilder();
        int i = 0;
        while (i < text.Length)
        {
            char c = text[i];
            int end = i + 1;
            while (c == '$' && end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_')) end++;
            if (c != '$' || end == i + 1)
            {
                sb.Append(c);
                i++;
                continue;
            }
            string word = text.Substring(i + 1, end - i - 1);
            sb.Append(m_words.TryGetValue(word, out string found) ? found : "[" + word + "]");
            i = end;
        }
        return sb.ToString();
    }
}
