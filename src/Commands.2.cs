using System.Linq;
using UnityEngine;

namespace Leash;

internal static class Commands
{
    internal static Command Selected;
    private static bool held, scrolled;
    internal static bool Reading;       // the scroll is ours; let the camera be

    internal static string Name(Command c) => c switch
    {
        Command.Stay => Plugin.T("стоять", "stay"),
        Command.Guard => Plugin.T("охраняй место", "guard here"),
        Command.Attack => Plugin.T("атакуй цель", "attack target"),
        Command.Whistle => Plugin.T("ко мне (свисток)", "come (whistle)"),
        _ => Plugin.T("рядом", "heel"),
    };

    internal static bool Held => held;
    internal static void Reset() => held = false;

    // Hold the key, scroll to pick, let go. The release command goes to everyone
    // on the leash the player owns.
    internal static string Keys(Player player)
    {
        var key = Plugin.CommandKey.Value;
        if (key == KeyCode.None) return null;
        // A fresh press clears the scrolled flag, so only a press with no scroll gives the command
        // on release.
        if (ZInput.GetKeyDown(key)) { held = true; scrolled = false; }
        if (!held) return null;
        // The flag is set only around this read so the camera ignores just this wheel input.
        Reading = true;
        float wheel = ZInput.GetMouseScrollWheel();
        Reading = false;
        // Wheel up steps back through the list, wheel down forward.
        if (Mathf.Abs(wheel) > 0.01f) { Selected = (Command)LeashMath.Cycle((int)Selected, wheel > 0 ? -1 : +1); scrolled = true; }
        // GetKey is also checked so a key-up missed while unfocused still ends the hold.
        if (ZInput.GetKeyUp(key) || !ZInput.GetKey(key))
        {
            held = false;
            if (!scrolled) Give(player, Selected);
            return null;
        }
        return Plugin.T("Команда: ", "Command: ") + "<color=yellow>‹ " + Name(Selected) + " ›</color>" +
            Plugin.T(" (колесо — выбор, отпустить — отдать)", " (wheel to pick, release to give)");
    }

    internal static void Give(Player player, Command command)
    {
        // The whistle is handled before the empty check, so it still sounds with no one on the
        // leash.
        var mine = Leash.Mine.Where(l => !l.Wild).ToList();
        if (command == Command.Whistle) { Whistle(player, mine); return; }
        if (mine.Count == 0) { player.Message(MessageHud.MessageType.Center, Plugin.T("Никого на поводке", "No one on the leash")); return; }
        if (command == Command.Attack)
        {
            // The aimed target, not an auto-assigned one: the crosshair is the
            // player's pick, and the whole pack goes for it.
            var target = Lasso.Aimed(60f);
            // Players, the dead and the pack's own members are refused as targets.
            if (target == null || target.IsPlayer() || target.IsDead() || mine.Any(l => l.character == target))
            { player.Message(MessageHud.MessageType.Center, Plugin.T("Наведи прицел на цель", "Aim at a target")); return; }
            int held = Leash.Assist(target, true);
            player.Message(MessageHud.MessageType.Center, held > 0
                ? Plugin.T($"Взять! ({held})", $"Get it! ({held})")
                : Plugin.T("Цель дальше поводка", "The target is beyond the leash"));
            return;
        }
        foreach (var link in mine) Leash.SetCommand(link, command, player);
        player.Message(MessageHud.MessageType.Center, Plugin.T("Команда: ", "Command: ") + Name(command));
    }

    // A real whistle: a tone played here and sent to every other client, and
    // every one of the player's own animals not hitched to a post is called to heel.
    private static void Whistle(Player player, System.Collections.Generic.List<Link> mine)
    {
        Sound(player.transform.position);
        if (ZRoutedRpc.instance != null)
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcName, player.transform.position);
        foreach (var link in mine)
        {
            if (link.Hitched) continue;
            // Hitched animals stay put; the rest are set to heel only when tied or on another
            // command.
            if (link.Tied || link.command != Command.Heel) Leash.SetCommand(link, Command.Heel, player);
        }
        player.Message(MessageHud.MessageType.Center, Plugin.T("Ко мне!", "Come!"));
    }

    internal const string RpcName = "WelvotraLeash_Whistle";

    // Hears another player's whistle and plays it where it was blown.
    internal static void Register()
    {
        if (ZRoutedRpc.instance == null) return;
        ZRoutedRpc.instance.Register<Vector3>(RpcName, (sender, pos) =>
        {
            // The blower already played it locally, so its own echo is skipped.
            if (ZNet.instance != null && sender == ZNet.GetUID()) return;   // heard it first-hand
            Sound(pos);
        });
    }

    private static AudioClip clip;
    // Two rising chirps, synthesised once, played at the spot through the
    // game's ambient mixer.
    private static void Sound(Vector3 pos)
    {
        if (!Plugin.WhistleSound.Value) return;
        if (clip == null)
        {
            const float len = 0.75f;
            // 0.75 s at 44100 Hz is 33075 samples, mono.
            var n = (int)(44100 * len);
            var data = new float[n];
            double phase = 0;
            for (int i = 0; i < n; i++)
            {
                float t = i / 44100f;
                bool second = t > 0.38f;
                float u = (second ? t - 0.4f : t);
                // Each chirp sweeps up over 0.3 s: the first from 1700 to 2600 Hz, the second,
                // starting at 0.4 s, from 2300 to 3400 Hz.
                float f = (second ? 2300f : 1700f) + (second ? 1100f : 900f) * Mathf.Clamp01(u / 0.3f);
                // Phase is accumulated rather than computed from t, so the sweep has no clicks.
                phase += System.Math.PI * 2 * f / 44100;
                float env = Mathf.Clamp01(u / 0.03f) * Mathf.Clamp01((0.34f - u) / 0.08f);
                // Silent gap from 0.34 to 0.4 s between the chirps.
                if (t is > 0.34f and < 0.4f) env = 0;
                data[i] = (float)System.Math.Sin(phase) * env * 0.35f;
            }
            clip = AudioClip.Create("WelvotraLeashWhistle", n, 1, 44100, false);
            clip.SetData(data, 0);
        }
        var go = new GameObject("WelvotraLeashWhistle") { transform = { position = pos } };
        var src = go.AddComponent<AudioSource>();
        src.clip = clip; src.spatialBlend = 1; src.minDistance = 6; src.maxDistance = 90;
        src.rolloffMode = AudioRolloffMode.Linear;
        if (AudioMan.instance != null && AudioMan.instance.m_ambientMixer != null)
            src.outputAudioMixerGroup = AudioMan.instance.m_ambientMixer;
        src.Play();
        // The source is kept 0.2 s past the clip so the tail is not cut off.
        Object.Destroy(go, clip.length + 0.2f);
    }
}
