// Stand-in for the Unity engine: immediate-mode GUI (GUI, GUILayout, styles, Event) as a recorder of what was drawn.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    // What was drawn, and queued clicks and typing for the next frame (stand-in only).
    public static class GUIRecord
    {
        /// <summary>
        /// Replaces drawing with a record: each control adds its kind, text, enabled state and
        /// window title to a list that becomes Last at frame end, and buttons, toggles and text
        /// fields answer from Click and Type requests queued before the frame rather than from the
        /// mouse or keyboard.
        /// </summary>
        public class Entry { public string Kind; public string Text; public bool Enabled; public string Window; }
        class Req { public string text; public int n, seen; public bool done; }

        public static List<Entry> Last = new List<Entry>();
        static List<Entry> cur = new List<Entry>();
        static List<Req> clicks = new List<Req>(), types = new List<Req>(), nowClicks = new List<Req>(), nowTypes = new List<Req>();
        static int fields;
        internal static string window;

        public static void Click(string text, int n = 1) { clicks.Add(new Req { text = text, n = n }); }
        public static void Type(string text, int n = 1) { types.Add(new Req { text = text, n = n }); }

        internal static void BeginFrame()
        {
            cur = new List<Entry>();
            nowClicks = clicks;
            nowTypes = types;
            clicks = new List<Req>();
            types = new List<Req>();
            fields = 0;
            KeyCode k = Input.FirstDown;
            // OnGUI runs once per frame under one event, KeyDown for the first key pressed this
            // frame or else Repaint; Unity also calls it for Layout and for each other input
            // event.
            Event.current = new Event { type = k != KeyCode.None ? EventType.KeyDown : EventType.Repaint, keyCode = k };
        }
        // Each OnGUI call starts from the default GUI state.
        internal static void Begin()
        {
            GUI.enabled = true;
            GUI.color = Color.white;
            GUI.matrix = Matrix4x4.identity;
            window = null;
        }
        internal static void EndFrame()
        {
            Last = cur;
            Event.current = null;
        }

        internal static void Add(string kind, string text) { cur.Add(new Entry { Kind = kind, Text = text ?? "", Enabled = GUI.enabled, Window = window }); }

        static string Strip(string s) { return Regex.Replace(s ?? "", "<[^<>]*>", "").Trim(); }

        /// <summary>
        /// A Click request matches the n-th enabled control this frame whose text, with rich-text
        /// tags removed and trimmed, equals it; requests not matched in their frame are dropped.
        /// </summary>
        internal static bool Clicked(string kind, string text)
        {
            Add(kind, text);
            if (!GUI.enabled) return false;
            string s = Strip(text);
            bool hit = false;
            foreach (Req r in nowClicks)
                if (!r.done && r.text == s && ++r.seen == r.n)
                {
                    r.done = true;
                    hit = true;
                }
            return hit;
        }

        /// <summary>
        /// Type with n fills the n-th text field drawn this frame, disabled ones counted, cut to
        /// maxLength when that is above zero.
        /// </summary>
        internal static string Field(string text, int maxLength)
        {
            fields++;
            text = text ?? "";
            foreach (Req r in nowTypes)
                if (!r.done && r.n == fields && GUI.enabled)
                {
                    r.done = true;
                    text = maxLength > 0 && r.text.Length > maxLength ? r.text.Substring(0, maxLength) : r.text;
                }
            Add("textfield", text);
            return text;
        }

        internal static Rect Window(int id, Rect rect, GUI.WindowFunction func, string title)
        {
            Add("window", title);
            string was = window;
            window = title;
            try { func(id); }
            finally { window = was; }
            return rect;
        }
    }

    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }

    public class Event
    {
        public static Event current { get; set; }
        public EventType type { get; set; }
        public KeyCode keyCode { get; set; }
        // No mouse in a console: far off-screen.
        public Vector2 mousePosition { get; set; } = new Vector2(-10000f, -10000f);
        public void Use() { type = EventType.Used; }
    }

    public class GUIStyleState
    {
        public Color textColor = Color.black;
        public Texture2D background;
    }

    public class GUIStyle
    {
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            margin = new RectOffset(other.margin.left, other.margin.right, other.margin.top, other.margin.bottom);
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
            hover = new GUIStyleState { textColor = other.hover.textColor, background = other.hover.background };
            active = new GUIStyleState { textColor = other.active.textColor, background = other.active.background };
        }

        // A plain estimate: half the font size per character.
        public Vector2 CalcSize(GUIContent content)
        {
            float fs = fontSize > 0 ? fontSize : 13f;
            int n = content == null || content.text == null ? 0 : content.text.Length;
            return new Vector2(n * fs * 0.5f + padding.left + padding.right, fs * 1.5f + padding.top + padding.bottom);
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle { wordWrap = false };
        public GUIStyle box = new GUIStyle { alignment = TextAnchor.UpperCenter, padding = new RectOffset(4, 4, 4, 4) };
        public GUIStyle button = new GUIStyle { alignment = TextAnchor.MiddleCenter, padding = new RectOffset(6, 6, 3, 3) };
        public GUIStyle toggle = new GUIStyle();
        public GUIStyle window = new GUIStyle { alignment = TextAnchor.UpperCenter };
    }

    public class GUIContent
    {
        public string text;
        public static GUIContent none { get { return new GUIContent(""); } }
        public GUIContent() { text = ""; }
        public GUIContent(string text) { this.text = text; }
    }

    public sealed class GUILayoutOption
    {
        internal string kind;
        internal float value;
    }

    public static class GUIUtility
    {
        /// <summary>
        /// A plain string starting empty, not the system clipboard as in Unity.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = "";
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static GUISkin skin { get; set; } = new GUISkin();
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static bool enabled { get; set; } = true;
        public static int depth { get; set; }

        public static void Label(Rect position, string text) { GUIRecord.Add("label", text); }
        public static void Label(Rect position, string text, GUIStyle style) { GUIRecord.Add("label", text); }
        public static void Label(Rect position, GUIContent content, GUIStyle style) { GUIRecord.Add("label", content.text); }
        public static void Box(Rect position, string text) { GUIRecord.Add("box", text); }
        public static void Box(Rect position, GUIContent content, GUIStyle style) { GUIRecord.Add("box", content.text); }
        public static bool Button(Rect position, string text) { return GUIRecord.Clicked("button", text); }
        public static bool Button(Rect position, string text, GUIStyle style) { return GUIRecord.Clicked("button", text); }
        public static bool Button(Rect position, GUIContent content, GUIStyle style) { return GUIRecord.Clicked("button", content.text); }
        public static bool Toggle(Rect position, bool value, string text) { return GUIRecord.Clicked("toggle", text) ? !value : value; }
        public static string TextField(Rect position, string text) { return GUIRecord.Field(text, -1); }
        public static string TextField(Rect position, string text, int maxLength) { return GUIRecord.Field(text, maxLength); }
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style) { return GUIRecord.Field(text, maxLength); }
        public static void DrawTexture(Rect position, Texture image) { GUIRecord.Add("texture", image.width + "x" + image.height); }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { DrawTexture(position, image); }
        // Focus has nothing to show in a recorder.
        public static void SetNextControlName(string name) { }
        public static void FocusWindow(int windowID) { }
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text) { return GUIRecord.Window(id, clientRect, func, text); }
    }

    public static class GUILayout
    {
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options) { return GUIRecord.Window(id, screenRect, func, text); }
        public static void Label(string text, params GUILayoutOption[] options) { GUIRecord.Add("label", text); }
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { GUIRecord.Add("label", text); }
        public static bool Button(string text, params GUILayoutOption[] options) { return GUIRecord.Clicked("button", text); }
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) { return GUIRecord.Clicked("button", text); }
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) { return GUIRecord.Clicked("toggle", text) ? !value : value; }
        public static string TextField(string text, params GUILayoutOption[] options) { return GUIRecord.Field(text, -1); }
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) { return GUIRecord.Field(text, maxLength); }
        /// <summary>
        /// Layout calls do nothing here; in Unity they space and group the controls that follow.
        /// </summary>
        public static void Space(float pixels) { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static GUILayoutOption Width(float width) { return new GUILayoutOption { kind = "width", value = width }; }
        public static GUILayoutOption Height(float height) { return new GUILayoutOption { kind = "height", value = height }; }
    }
}
