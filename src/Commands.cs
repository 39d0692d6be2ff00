/*
 * Lets the player pick a command for their own leashed animals with a held key and the mouse
 * wheel, give it on release, and whistle them back, and also rewrites the settings' descriptions
 * in the player's language. Keys tracks the hold across calls, cycles Selected with the wheel and,
 * on release, hands the choice to Give, which sends it on to Whistle, Leash.Assist or
 * Leash.SetCommand for each non-wild link. Whistle plays a made-up clip on the spot and routes it
 * to other peers, whose handler exists only after Register has run. ConfigText.Apply(config,
 * language) must come first: it records the original descriptions, which later per-language calls
 * swap in and out.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Leash;

internal static class Commands
{
    /// <summary>
    /// Kept between holds, so the wheel starts from the last command given.
    /// </summary>
    internal static Command Selected = Command.Heel;
    private static bool held;
    internal static bool Reading; // suppress game UI while the keys are yours

    internal const string RpcName = "WelvotraLeash_Whistle";
    private static AudioClip clip;

    internal static string Name(Command c)
    {
        return c switch
        {
            Command.Stay => Plugin.T("стоять", "stay"),
            Command.Guard => Plugin.T("охраняй место", "guard here"),
            Command.Attack => Plugin.T("атакуй цель", "attack target"),
            Command.Whistle => Plugin.T("ко мне (свисток)", "come (whistle)"),
            _ => Plugin.T("рядом", "heel"),
        };
    }

    // The chosen command is given on release of the command key; the wheel is read only while
    // the key is held.
    internal static bool Held => held;
    internal static void Reset() => held = false;

    /// <summary>
    /// Returns the hint to show while the key is held; it returns null when no key is bound, the
    /// key isn't held, or it was just released.
    /// </summary>
    internal static string Keys(Player player)
    {
        KeyCode key = Plugin.CommandKey.Value;
        if (key == KeyCode.None) return null;

        // GetKeyDown is true only on the press itself, so held is what carries the hold into later
        // calls.
        if (ZInput.GetKeyDown(key, false))
        {
            held = true;
        }
        if (!held) return null;
        // Reading is true only for the wheel read and drops straight after.
        Reading = true;
        float wheel = ZInput.GetMouseScrollWheel();
        Reading = false;
        // Wheel up passes -1 and wheel down +1 to LeashMath.Cycle; a reading within 0.01 of zero
        // counts as no scroll.
        if (Mathf.Abs(wheel) > 0.01f)
        {
            Selected = (Command)LeashMath.Cycle((int)Selected, wheel > 0 ? -1 : 1);
        }

        // Released, or verified against the device directly: GetKeyUp can be missed
        // when the window loses focus mid-hold.
        if (ZInput.GetKeyUp(key, false) || !ZInput.GetKey(key, false))
        {
            held = false;
            // The hold ends in the same call that gives the command, so each press gives it once.
            Give(player, Selected);
            return null;
        }
        return $"{Plugin.T("Команда: ", "Command: ")}<color=yellow>‹ {Name(Selected)} ›</color>"
               + Plugin.T(" (колесо — выбор, отпустить — отдать)", " (wheel to pick, release to give)");
    }

    internal static void Give(Player player, Command command)
    {
        // Wild links are left out of every command and of the count.
        List<Link> mine = Leash.Mine.Where(l => !l.Wild).ToList();
        // The whistle is checked before the empty check, so it sounds even with no one on the
        // leash.
        if (command == Command.Whistle)
        {
            Whistle(player, mine);
            return;
        }
        if (mine.Count == 0)
        {
            player.Message(MessageHud.MessageType.Center, Plugin.T("Никого на поводке", "No one on the leash"), 0, null);
            return;
        }
        if (command == Command.Attack)
        {
            Character target = Lasso.Aimed(60f);
            // The target is turned down if nothing is aimed at, or it is a player, dead, or one of
            // the player's own leashed animals.
            if (target == null || target.IsPlayer() || target.IsDead() || mine.Any(l => l.character == target))
            {
                player.Message(MessageHud.MessageType.Center, Plugin.T("Наведи прицел на цель", "Aim at a target"), 0, null);
                return;
            }
            // A count of zero from Assist is reported as the target being out of the leash's
            // reach.
            int said = Leash.Assist(target, true);
            player.Message(MessageHud.MessageType.Center, said > 0
                ? Plugin.T($"Взять! ({said})", $"Get it! ({said})")
                : Plugin.T("Цель дальше поводка", "The target is beyond the leash"), 0, null);
            return;
        }
        // Heel, Stay and Guard are set on every link alike.
        foreach (Link link in mine) Leash.SetCommand(link, command, player);
        player.Message(MessageHud.MessageType.Center, Plugin.T("Команда: ", "Command: ") + Name(command), 0, null);
    }

    private static void Whistle(Player player, List<Link> mine)
    {
        Sound(player.transform.position);
        // The sound plays here first; the routed call with target 0 goes to every peer, and the
        // handler in Register drops the copy this peer sent so it isn't heard twice.
        if (ZRoutedRpc.instance != null)
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcName, player.transform.position);

        // Every one not hitched that is tied or under another command is called to heel.
        foreach (Link link in mine)
            if (!link.Hitched && (link.Tied || link.command != Command.Heel))
                Leash.SetCommand(link, Command.Heel, player);

        player.Message(MessageHud.MessageType.Center, Plugin.T("Ко мне!", "Come!"), 0, null);
    }

    internal static void Register()
    {
        ZRoutedRpc rpc = ZRoutedRpc.instance;
        // Called before the routed RPC instance exists, this does nothing and other peers'
        // whistles stay silent.
        if (rpc == null) return;
        rpc.Register(RpcName, new System.Action<long, Vector3>((sender, pos) =>
        {
            if (ZNet.instance != null && sender == ZNet.GetUID()) return;
            Sound(pos);
        }));
    }

    private static void Sound(Vector3 pos)
    {
        if (!Plugin.WhistleSound.Value) return;
        // The clip is made on the first whistle and cached.
        if (clip == null)
        {
            // A rising two-part whistle with a breath between the parts.
            const float length = 0.75f;
            // 0.75 s at 44100 Hz gives 33075 mono samples.
            int samples = (int)(44100 * length);
            float[] data = new float[samples];
            double phase = 0;
            for (int i = 0; i < samples; i++)
            {
                float t = i / 44100f;
                bool second = t > 0.38f;
                // From 0.38 s on, within is t - 0.4, so it is negative until 0.4 s and the fade-in
                // clamps to zero; the second part then has 0.35 s to run.
                float within = second ? t - 0.4f : t;
                // The first part rises from 1700 to 2600 Hz over 0.3 s, the second from 2300 to
                // 3400 Hz; at t = 0.1, f = 1700 + 900 * 0.333 = 2000 Hz.
                float f = second ? 2300f + 1100f * Mathf.Clamp01(within / 0.3f)
                                 : 1700f + 900f * Mathf.Clamp01(within / 0.3f);
                // Phase is summed step by step so the changing pitch never jumps.
                phase += 2 * System.Math.PI * f / 44100d;
                // A 30 ms fade in and an 80 ms fade out ending at within = 0.34, which also
                // silences the last 10 ms of the clip.
                float env = Mathf.Clamp01(within / 0.03f) * Mathf.Clamp01((0.34f - within) / 0.08f);
                if (t is > 0.34f and < 0.4f) env = 0f;
                data[i] = (float)System.Math.Sin(phase) * env * 0.35f;
            }
            clip = AudioClip.Create("WelvotraLeashWhistle", samples, 1, 44100, false);
            clip.SetData(data, 0);
        }
        // A throwaway object per whistle, destroyed 0.2 s after the clip ends.
        GameObject go = new GameObject("WelvotraLeashWhistle") { transform = { position = pos } };
        AudioSource source = go.AddComponent<AudioSource>();
        source.clip = clip;
        source.spatialBlend = 1f;
        // Full volume within 6 m, fading linearly to silence at 90 m.
        source.minDistance = 6f;
        source.maxDistance = 90f;
        source.rolloffMode = AudioRolloffMode.Linear;
        if (AudioMan.instance != null && AudioMan.instance.m_ambientMixer != null)
            source.outputAudioMixerGroup = AudioMan.instance.m_ambientMixer;
        source.Play();
        Object.Destroy(go, clip.length + 0.2f);
    }
}

// The settings describe themselves in the player's language. Russian uses the
// descriptions the settings were made with; other languages read their texts, and a
// missing text reads English.
internal static class ConfigText
{
    /// <summary>
    /// Writes the Description property's backing field directly, so an existing entry's description
    /// can be replaced in place.
    /// </summary>
    private static readonly HarmonyLib.AccessTools.FieldRef<ConfigEntryBase, ConfigDescription> Description =
        HarmonyLib.AccessTools.FieldRefAccess<ConfigEntryBase, ConfigDescription>("<Description>k__BackingField");

    // One table per language, read once.
    private static readonly Dictionary<string, Dictionary<string, string>> tables =
        new(System.StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<ConfigDefinition, string> russian = new();
    private static ConfigFile file;
    private static string applied;

    internal static void Apply(ConfigFile config, string language)
    {
        file = config;
        foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> entry in file)
            if (!russian.ContainsKey(entry.Key)) russian[entry.Key] = entry.Value.Description?.Description ?? "";
        Apply(language);
    }

    // Without a language the game's own choice is used; nothing happens when the
    // language hasn't changed since last time.
    internal static void Apply(string language)
    {
        if (file == null) return;
        if (string.IsNullOrEmpty(language))
            language = UnityEngine.PlayerPrefs.GetString("language", "English");
        // This compare is exact, unlike the case-blind language match below.
        if (language == applied) return;
        bool russian = string.Equals(language, "Russian", System.StringComparison.OrdinalIgnoreCase);
        // No table is needed for Russian; the ternary never reads it then.
        Dictionary<string, string> table = russian ? null : Table(language);
        Dictionary<string, string> english = Table("English");
        int changed = 0;
        foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> entry in file)
        {
            // Section General and key Enabled give cfg.General.Enabled.
            string key = "cfg." + entry.Key.Section + "." + entry.Key.Key;
            string text;
            {
                text = russian ? (ConfigText.russian.TryGetValue(entry.Key, out string original)
                            ? original
                            : null)
                        : (table.TryGetValue(key, out string translated)
                            ? translated
                            : (english.TryGetValue(key, out string fallback) ? fallback : null));   // a missing text reads English
            }
            // With no text at all, the entry keeps whatever description it has.
            if (string.IsNullOrEmpty(text)) continue;
            ConfigDescription old = entry.Value.Description;
            // Unchanged entries are skipped, so changed counts only real swaps and decides the
            // save.
            if (old != null && old.Description == text) continue;
            // The old acceptable values and tags carry over.
            Description(entry.Value) = new ConfigDescription(text, old?.AcceptableValues, old?.Tags ?? System.Array.Empty<object>());
            changed++;
        }
        applied = language;
        // Saved only when something changed, so the file's comments follow the new texts; a failed
        // save is only logged.
        if (changed > 0)
            try { file.Save(); }
            catch (System.Exception ex) { Plugin.Warn("settings file not saved: " + ex.Message); }
        Plugin.Log($"settings described in {language} ({changed} changed)");
    }

    // The embedded texts first, then a <Language>.txt in the config folder's
    // welvotra.leash.translations, in the same format.
    private static Dictionary<string, string> Table(string language)
    {
        // Tables are cached even when empty, so a language with no texts isn't looked up again.
        if (tables.TryGetValue(language, out Dictionary<string, string> cached)) return cached;
        Dictionary<string, string> dict = new();
        try
        {
            using (System.IO.Stream stream =
                   typeof(ConfigText).Assembly.GetManifestResourceStream("Leash.lang." + language + ".txt"))
                if (stream != null)
                    using (System.IO.StreamReader reader = new(stream, System.Text.Encoding.UTF8))
                        Read(reader.ReadToEnd().Split('\n'), dict);
            // The disk file is read after the embedded one, so its lines win for the same key.
            string disk = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "welvotra.leash.translations", language + ".txt");
            if (System.IO.File.Exists(disk))
                Read(System.IO.File.ReadAllLines(disk, System.Text.Encoding.UTF8), dict);
        }
        catch (System.Exception ex)
        {
            Plugin.Warn(language + " texts not read: " + ex.Message);
        }
        tables[language] = dict;
        return dict;
    }

    private static void Read(IEnumerable<string> lines, Dictionary<string, string> table)
    {
        foreach (string raw in lines)
        {
            // TrimEnd drops the \r left by splitting Windows line ends on \n.
            string line = raw.TrimEnd('\r', '\n');
            string t = line.TrimStart();
            if (t.Length == 0 || t[0] == '#') continue;
            int cut = line.IndexOf(" = ", System.StringComparison.Ordinal);
            // Only the first " = " splits, so a text may hold more; a line starting with " = " has
            // no key and is skipped, and a written \n becomes a real line break.
            if (cut > 0) table[line.Substring(0, cut).Trim()] = line.Substring(cut + 3).Trim().Replace("\\n", "\n");
        }
    }
}
