// Stand-in for the engine's immediate-mode GUI: records every text drawn each frame and lets the host click by text.
using System.Collections.Generic;

namespace UnityEngine
{
    // Drawn: the texts of this frame in order (labels and boxes as is, buttons "[text]", toggles "[x] text" /
    // "[ ] text"). BeginFrame (called by Engine.Step before OnGUI) clears them
    // and arms the clicks queued by Click: in that frame the Nth button with that text returns true once,
    // the Nth toggle with that text returns its flipped value once. A click not used in that frame is dropped.
    public class GUI
    {
        public static List<string> Drawn = new List<string>();
        private static List<KeyValuePair<string, int>> queued = new List<KeyValuePair<string, int>>();
        private static List<KeyValuePair<string, int>> armed = new List<KeyValuePair<string, int>>();
        private static GUISkin s_Skin;

        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }

        public static GUISkin skin
        {
            get
            {
                if (s_Skin == null) s_Skin = new GUISkin();
                return s_Skin;
            }
            set => s_Skin = value;
        }

        public static void BeginFrame()
        {
            Drawn = new List<string>();
            armed = queued;
            queued = new List<KeyValuePair<string, int>>();
            changed = false;
            enabled = true;
        }

        public static void Click(string text, int nth = 1) => queued.Add(new KeyValuePair<string, int>(text, nth));

        internal static void Record(string text) => Drawn.Add(text ?? "");

        // Takes an armed click for this control (by its text or by its recorded form) when it is the Nth such control.
        private static bool TakeClick(string text, string shown)
        {
            if (!enabled) return false;
            int i = armed.FindIndex(t => t.Key == (text ?? "") || t.Key == shown);
            if (i < 0) return false;
            if (armed[i].Value > 1)
            {
                armed[i] = new KeyValuePair<string, int>(armed[i].Key, armed[i].Value - 1);
                return false;
            }
            armed.RemoveAt(i);
            changed = true;
            return true;
        }

        internal static void DoLabel(string text) => Record(text);

        internal static bool DoButton(string text)
        {
            string shown = "[" + text + "]";
            Record(shown);
            return TakeClick(text, shown);
        }

        internal static bool DoToggle(bool value, string text)
        {
            if (TakeClick(text, (value ? "[x] " : "[ ] ") + text)) value = !value;
            Record((value ? "[x] " : "[ ] ") + text);
            return value;
        }

        public static void Label(Rect position, string text) => DoLabel(text);
        public static void Label(Rect position, string text, GUIStyle style) => DoLabel(text);
        public static void Box(Rect position, string text) => DoLabel(text);
        public static bool Button(Rect position, string text) => DoButton(text);
        public static bool Toggle(Rect position, bool value, string text) => DoToggle(value, text);
    }

    public class GUIStyle
    {
        public string name { get; set; } = "";
        public int fontSize { get; set; }
        public TextAnchor alignment { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool richText { get; set; } = true;
        public bool wordWrap { get; set; }

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name;
            fontSize = other.fontSize;
            alignment = other.alignment;
            fontStyle = other.fontStyle;
            richText = other.richText;
            wordWrap = other.wordWrap;
        }
    }

    public sealed class GUISkin : Object
    {
        public GUIStyle label { get; set; } = new GUIStyle { name = "label", wordWrap = true };
    }
}
