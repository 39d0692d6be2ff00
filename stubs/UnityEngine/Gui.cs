// Stand-in for the engine's immediate-mode GUI: records every text drawn each frame and lets the host click by text.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    // Drawn: the texts of this frame in order (labels and boxes as is, buttons "[text]", toggles "[x] text" /
    // "[ ] text", text fields and window titles as is). BeginFrame (called by Engine.Step before OnGUI) moves them
    // to LastFrame and arms the clicks queued by Click: in that frame the button with that text returns true once,
    // the toggle with that text returns its flipped value once. A click not used in that frame is dropped.
    public class GUI
    {
        public delegate void WindowFunction(int id);

        public static List<string> Drawn = new List<string>();
        public static List<string> LastFrame = new List<string>();
        private static List<string> queued = new List<string>();
        private static List<string> armed = new List<string>();
        private static GUISkin s_Skin;

        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        public static int depth { get; set; }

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
            LastFrame = Drawn;
            Drawn = new List<string>();
            armed = queued;
            queued = new List<string>();
            changed = false;
            enabled = true;
        }

        public static void Click(string text) => queued.Add(text);

        internal static void Record(string text) => Drawn.Add(text ?? "");

        // Takes an armed click for this control (by its text or by its recorded form).
        private static bool TakeClick(string text, string shown)
        {
            if (!enabled) return false;
            int i = armed.FindIndex(t => t == (text ?? "") || t == shown);
            if (i < 0) return false;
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

        internal static string DoTextField(string text, int maxLength)
        {
            text ??= "";
            if (maxLength >= 0 && text.Length > maxLength) text = text.Substring(0, maxLength);
            Record(text);
            return text;
        }

        public static void Label(Rect position, string text) => DoLabel(text);
        public static void Label(Rect position, string text, GUIStyle style) => DoLabel(text);
        public static void Box(Rect position, string text) => DoLabel(text);
        public static void Box(Rect position, string text, GUIStyle style) => DoLabel(text);
        public static bool Button(Rect position, string text) => DoButton(text);
        public static bool Button(Rect position, string text, GUIStyle style) => DoButton(text);
        public static bool Toggle(Rect position, bool value, string text) => DoToggle(value, text);
        public static bool Toggle(Rect position, bool value, string text, GUIStyle style) => DoToggle(value, text);
        public static string TextField(Rect position, string text) => DoTextField(text, -1);
        public static string TextField(Rect position, string text, int maxLength) => DoTextField(text, maxLength);
        public static string TextField(Rect position, string text, GUIStyle style) => DoTextField(text, -1);
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue) =>
            Math.Clamp(value, Math.Min(leftValue, rightValue), Math.Max(leftValue, rightValue));
        public static void DrawTexture(Rect position, Texture image) { }

        // The window's title is recorded, then its contents are drawn at once.
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
        {
            DoLabel(text);
            func?.Invoke(id);
            return clientRect;
        }

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style) =>
            Window(id, clientRect, func, text);

        public static void DragWindow() { }
        public static void DragWindow(Rect position) { }
        public static void BeginGroup(Rect position) { }
        public static void EndGroup() { }
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) => scrollPosition;
        public static void EndScrollView() { }
    }

    public sealed class GUILayoutOption
    {
        internal GUILayoutOption() { }
    }

    // Layout versions of the GUI controls: same recording, no layout.
    public static class GUILayout
    {
        public static void Label(string text, params GUILayoutOption[] options) => GUI.DoLabel(text);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.DoLabel(text);
        public static void Box(string text, params GUILayoutOption[] options) => GUI.DoLabel(text);
        public static void Box(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.DoLabel(text);
        public static bool Button(string text, params GUILayoutOption[] options) => GUI.DoButton(text);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.DoButton(text);
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => GUI.DoToggle(value, text);
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) => GUI.DoToggle(value, text);
        public static string TextField(string text, params GUILayoutOption[] options) => GUI.DoTextField(text, -1);
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) => GUI.DoTextField(text, maxLength);
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.DoTextField(text, -1);
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) =>
            Math.Clamp(value, Math.Min(leftValue, rightValue), Math.Max(leftValue, rightValue));
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static void BeginArea(Rect screenRect) { }
        public static void EndArea() { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }

        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options) =>
            GUI.Window(id, screenRect, func, text);

        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static GUILayoutOption Height(float height) => new GUILayoutOption();
        public static GUILayoutOption MinWidth(float minWidth) => new GUILayoutOption();
        public static GUILayoutOption MaxWidth(float maxWidth) => new GUILayoutOption();
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption();
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption();
    }

    public class RectOffset
    {
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }

        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left; this.right = right; this.top = top; this.bottom = bottom;
        }
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.white;
        public Texture2D background { get; set; }
    }

    public class GUIStyle
    {
        public string name { get; set; } = "";
        public int fontSize { get; set; }
        public TextAnchor alignment { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool richText { get; set; } = true;
        public bool wordWrap { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public bool stretchWidth { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();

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
            fixedWidth = other.fixedWidth;
            fixedHeight = other.fixedHeight;
            stretchWidth = other.stretchWidth;
            normal = Copy(other.normal);
            hover = Copy(other.hover);
            active = Copy(other.active);
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            margin = new RectOffset(other.margin.left, other.margin.right, other.margin.top, other.margin.bottom);
        }

        private static GUIStyleState Copy(GUIStyleState s) =>
            new GUIStyleState { textColor = s.textColor, background = s.background };
    }

    public sealed class GUISkin : Object
    {
        public GUIStyle label { get; set; } = new GUIStyle { name = "label", wordWrap = true };
        public GUIStyle button { get; set; } = new GUIStyle { name = "button" };
        public GUIStyle box { get; set; } = new GUIStyle { name = "box" };
        public GUIStyle toggle { get; set; } = new GUIStyle { name = "toggle" };
        public GUIStyle textField { get; set; } = new GUIStyle { name = "textfield" };
        public GUIStyle window { get; set; } = new GUIStyle { name = "window" };
        public GUIStyle scrollView { get; set; } = new GUIStyle { name = "scrollview" };
    }
}
