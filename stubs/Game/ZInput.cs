// Stand-in for the game's input (ZInput): the host sets the keys held and the mouse wheel before each frame.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZInput
{
    static HashSet<KeyCode> s_held = new HashSet<KeyCode>();
    static HashSet<KeyCode> s_before = new HashSet<KeyCode>();
    static float s_wheel;

    // The game's buttons and the keys they are bound to; "Joy..." buttons are never pressed.
    static readonly Dictionary<string, KeyCode> s_buttons = new Dictionary<string, KeyCode>
    {
        ["Attack"] = KeyCode.Mouse0,
        ["SecondaryAttack"] = KeyCode.Mouse2,
        ["Use"] = KeyCode.E,
        ["Jump"] = KeyCode.Space,
        ["Forward"] = KeyCode.W,
        ["Backward"] = KeyCode.S,
        ["Left"] = KeyCode.A,
        ["Right"] = KeyCode.D,
        ["Inventory"] = KeyCode.Tab,
        ["Map"] = KeyCode.M,
    };

    // Called by the host once before each frame.
    public static void SetInput(IEnumerable<KeyCode> held, float wheel)
    {
        s_before = s_held;
        s_held = new HashSet<KeyCode>(held ?? Array.Empty<KeyCode>());
        s_wheel = wheel;
    }

    public static bool GetKey(KeyCode key, bool logWarning = true) => s_held.Contains(key);
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => s_held.Contains(key) && !s_before.Contains(key);
    public static bool GetKeyUp(KeyCode key, bool logWarning = true) => !s_held.Contains(key) && s_before.Contains(key);

    // A patch target: keep it a real method.
    public static float GetMouseScrollWheel()
    {
        return s_wheel;
    }

    public static bool GetButton(string name) => s_buttons.TryGetValue(name, out KeyCode key) && GetKey(key);
    public static bool GetButtonDown(string name) => s_buttons.TryGetValue(name, out KeyCode key) && GetKeyDown(key);
}
