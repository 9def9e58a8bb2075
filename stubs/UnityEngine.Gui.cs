// Stand-in for the Unity engine (UnityEngine): immediate-mode GUI (GUI, GUIStyle, GUISkin,
// Event), Screen, Cursor and Input. Nothing is rasterised; every control drawn is recorded
// instead, so a test can see what was on screen and press it.
//
// Recording and input, in short:
// - StandIn.Frames calls GUI.BeginFrame() before the OnGUI pass and GUI.EndFrame() after it.
//   BeginFrame keeps the previous pass's record, clears GUI.Drawn, and takes ONE queued input
//   for this pass (a click first, else a key press).
// - Each control appends a GUI.Entry to GUI.Drawn: Kind ("Label", "Button", "TextField",
//   "Texture", "ScrollView", "Group"), Rect in screen pixels (y down from the top, group /
//   scroll view / GUI.matrix offsets applied), Visible (Rect clipped by the enclosing groups and
//   scroll views), Text, Color (GUI.color then) and Enabled.
// - GUI.QueueClick(point) / GUI.ClickText(text): on the next pass the FIRST enabled control
//   (Button, TextField) whose visible rect holds the point takes the click: a button returns
//   true once, a text field takes the keyboard focus.
//   ClickText looks in the last finished pass (GUI.Drawn between frames, else the pass before)
//   for the last-drawn visible clickable control whose text (with or without rich-text tags)
//   contains the string, else any visible entry with it, and queues a click at the centre of its
//   visible rect.
// - GUI.QueueText(text): on the next pass the focused TextField (the one last clicked, counted
//   by draw order like IMGUI's control ids; else the first one drawn) returns text in place of
//   its value.
// - Input.SetKey changes state from the next Input.BeginFrame (called by the frame loop);
//   GetKeyDown is true during that one frame. A key going down also queues a KeyDown Event for
//   the next OnGUI pass.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum TextAnchor
    {
        UpperLeft,
        UpperCenter,
        UpperRight,
        MiddleLeft,
        MiddleCenter,
        MiddleRight,
        LowerLeft,
        LowerCenter,
        LowerRight
    }

    public enum FontStyle
    {
        Normal,
        Bold,
        Italic,
        BoldAndItalic
    }

    public enum TextClipping
    {
        Overflow,
        Clip
    }

    public enum CursorLockMode
    {
        None,
        Locked,
        Confined
    }

    public enum EventType
    {
        MouseDown,
        MouseUp,
        MouseMove,
        MouseDrag,
        KeyDown,
        KeyUp,
        ScrollWheel,
        Repaint,
        Layout,
        Ignore,
        Used
    }

    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        Quote = 39,
        Comma = 44,
        Minus = 45,
        Period = 46,
        Slash = 47,
        Alpha0 = 48,
        Alpha1,
        Alpha2,
        Alpha3,
        Alpha4,
        Alpha5,
        Alpha6,
        Alpha7,
        Alpha8,
        Alpha9,
        Semicolon = 59,
        Equals = 61,
        LeftBracket = 91,
        Backslash = 92,
        RightBracket = 93,
        BackQuote = 96,
        A = 97,
        B,
        C,
        D,
        E,
        F,
        G,
        H,
        I,
        J,
        K,
        L,
        M,
        N,
        O,
        P,
        Q,
        R,
        S,
        T,
        U,
        V,
        W,
        X,
        Y,
        Z,
        Delete = 127,
        Keypad0 = 256,
        Keypad1,
        Keypad2,
        Keypad3,
        Keypad4,
        Keypad5,
        Keypad6,
        Keypad7,
        Keypad8,
        Keypad9,
        KeypadPeriod,
        KeypadDivide,
        KeypadMultiply,
        KeypadMinus,
        KeypadPlus,
        KeypadEnter,
        KeypadEquals,
        UpArrow,
        DownArrow,
        RightArrow,
        LeftArrow,
        Insert,
        Home,
        End,
        PageUp,
        PageDown,
        F1,
        F2,
        F3,
        F4,
        F5,
        F6,
        F7,
        F8,
        F9,
        F10,
        F11,
        F12,
        Numlock = 300,
        CapsLock,
        ScrollLock,
        RightShift,
        LeftShift,
        RightControl,
        LeftControl,
        RightAlt,
        LeftAlt,
        Mouse0 = 323,
        Mouse1,
        Mouse2,
        Mouse3,
        Mouse4
    }

    public static class Screen
    {
        // Settable here so tests can try other resolutions.
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; } = CursorLockMode.None;
        public static bool visible { get; set; } = true;
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> s_up = new HashSet<KeyCode>();
        // Changes asked for between frames, applied by BeginFrame.
        static readonly Dictionary<KeyCode, bool> s_pending = new Dictionary<KeyCode, bool>();

        public static Vector3 mousePosition { get; set; }

        /// <summary>Stand-in: presses or releases a key from the next frame on.</summary>
        public static void SetKey(KeyCode key, bool held)
        {
            s_pending[key] = held;
        }

        /// <summary>Called by the frame loop at the start of each frame.</summary>
        public static void BeginFrame()
        {
            s_down.Clear();
            s_up.Clear();
            foreach (KeyValuePair<KeyCode, bool> change in s_pending)
            {
                if (change.Value && s_held.Add(change.Key))
                {
                    s_down.Add(change.Key);
                    GUI.QueueKey(change.Key);
                }
                else if (!change.Value && s_held.Remove(change.Key))
                {
                    s_up.Add(change.Key);
                }
            }
            s_pending.Clear();
        }

        public static bool GetKey(KeyCode key) { return s_held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return s_down.Contains(key); }
    }

    public sealed class Event
    {
        public static Event current { get; set; } = new Event();

        public EventType type { get; set; } = EventType.Repaint;
        public EventType rawType { get; set; } = EventType.Repaint;
        public KeyCode keyCode { get; set; }
        public Vector2 mousePosition { get; set; }
        public Vector2 delta { get; set; }
        public int button { get; set; }
        public int clickCount { get; set; }

        public void Use()
        {
            type = EventType.Used;
        }
    }

    public class RectOffset
    {
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }

        public RectOffset()
        {
        }

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }

        internal RectOffset Copy()
        {
            return new RectOffset(left, right, top, bottom);
        }

        public override string ToString()
        {
            return "RectOffset (l:" + left + " r:" + right + " t:" + top + " b:" + bottom + ")";
        }
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.white;
        public Texture2D background { get; set; }

        internal GUIStyleState Copy()
        {
            return new GUIStyleState { textColor = textColor, background = background };
        }
    }

    public class GUIStyle
    {

        public string name { get; set; } = "";
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool richText { get; set; } = true;
        public bool wordWrap { get; set; }
        public TextClipping clipping { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public bool stretchWidth { get; set; } = true;
        public bool stretchHeight { get; set; }
        public Vector2 contentOffset { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState onHover { get; set; } = new GUIStyleState();
        public GUIStyleState onActive { get; set; } = new GUIStyleState();
        public GUIStyleState onFocused { get; set; } = new GUIStyleState();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset overflow { get; set; } = new RectOffset();

        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            if (other == null)
            {
                return;
            }
            name = other.name;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            richText = other.richText;
            wordWrap = other.wordWrap;
            clipping = other.clipping;
            fixedWidth = other.fixedWidth;
            fixedHeight = other.fixedHeight;
            stretchWidth = other.stretchWidth;
            stretchHeight = other.stretchHeight;
            contentOffset = other.contentOffset;
            normal = other.normal.Copy();
            hover = other.hover.Copy();
            active = other.active.Copy();
            focused = other.focused.Copy();
            onNormal = other.onNormal.Copy();
            onHover = other.onHover.Copy();
            onActive = other.onActive.Copy();
            onFocused = other.onFocused.Copy();
            padding = other.padding.Copy();
            margin = other.margin.Copy();
            border = other.border.Copy();
            overflow = other.overflow.Copy();
        }

        public override string ToString()
        {
            return "GUIStyle '" + name + "'";
        }
    }

    public sealed class GUISkin : Object
    {
        public GUIStyle label { get; set; } = Make("label", TextAnchor.UpperLeft, 2);

        static GUIStyle Make(string name, TextAnchor alignment, int pad)
        {
            GUIStyle s = new GUIStyle();
            s.name = name;
            s.alignment = alignment;
            s.padding = new RectOffset(pad, pad, pad, pad);
            s.wordWrap = name == "label" || name == "textarea";
            return s;
        }
    }

    public static class GUI
    {
        /// <summary>One control as drawn in a pass.</summary>
        public sealed class Entry
        {
            public string Kind;
            public Rect Rect;
            public Rect Visible;
            public string Text;
            public Color Color;
            public bool Enabled;

            public override string ToString()
            {
                return Kind + " " + Rect + " '" + Text + "'";
            }
        }

        static readonly Regex s_tags = new Regex("<[^<>]*>");

        static GUISkin s_skin;
        static List<Entry> s_drawn = new List<Entry>();
        static List<Entry> s_lastFrame = new List<Entry>();

        // Group / scroll view stack: each level's screen offset and screen clip.
        struct Clip
        {
            public Vector2 Offset;
            public Rect Area;
            public bool ScrollView;
        }

        static readonly List<Clip> s_clips = new List<Clip>();
        static readonly Queue<Vector2> s_clickQueue = new Queue<Vector2>();
        static readonly Queue<KeyCode> s_keyQueue = new Queue<KeyCode>();
        static readonly Queue<KeyValuePair<Vector2, Vector2>> s_scrollQueue = new Queue<KeyValuePair<Vector2, Vector2>>();
        static string s_pendingText;
        static string s_passText;
        static bool s_passHasClick;
        static Vector2 s_passClick;
        static bool s_passHasScroll;
        static Vector2 s_passScrollAt;
        static Vector2 s_passScrollBy;
        static int s_fieldCount;
        static int s_focusedField = -1;
        static bool s_inPass;

        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        public static GUISkin skin
        {
            get
            {
                if (s_skin == null)
                {
                    s_skin = new GUISkin();
                    s_skin.name = "GameSkin";
                }
                return s_skin;
            }
            set { s_skin = value; }
        }

        /// <summary>Stand-in: the controls drawn so far in the current (or just finished) pass.</summary>
        public static List<Entry> Drawn
        {
            get { return s_drawn; }
        }

        /// <summary>Stand-in: called by the frame loop before the OnGUI pass.</summary>
        public static void BeginFrame()
        {
            s_lastFrame = s_drawn;
            s_drawn = new List<Entry>();
            s_clips.Clear();
            s_fieldCount = 0;
            s_inPass = true;
            color = Color.white;
            backgroundColor = Color.white;
            contentColor = Color.white;
            enabled = true;
            changed = false;
            matrix = Matrix4x4.identity;

            s_passHasClick = false;
            s_passHasScroll = false;
            s_passText = s_pendingText;
            s_pendingText = null;

            Event e = new Event();
            e.mousePosition = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            if (s_clickQueue.Count > 0)
            {
                s_passHasClick = true;
                s_passClick = s_clickQueue.Dequeue();
                e.type = EventType.MouseDown;
                e.button = 0;
                e.clickCount = 1;
                e.mousePosition = s_passClick;
                Input.mousePosition = new Vector3(s_passClick.x, Screen.height - s_passClick.y, 0f);
            }
            else if (s_keyQueue.Count > 0)
            {
                e.type = EventType.KeyDown;
                e.keyCode = s_keyQueue.Dequeue();
            }
            else if (s_scrollQueue.Count > 0)
            {
                KeyValuePair<Vector2, Vector2> s = s_scrollQueue.Dequeue();
                s_passHasScroll = true;
                s_passScrollAt = s.Key;
                s_passScrollBy = s.Value;
                e.type = EventType.ScrollWheel;
                e.mousePosition = s.Key;
                e.delta = s.Value;
            }
            else
            {
                e.type = EventType.Repaint;
            }
            e.rawType = e.type;
            Event.current = e;
        }

        /// <summary>Stand-in: called by the frame loop after the OnGUI pass; an unused click is dropped.</summary>
        public static void EndFrame()
        {
            s_inPass = false;
            s_passHasClick = false;
            s_passHasScroll = false;
            s_passText = null;
            s_clips.Clear();
            Event.current = new Event();
        }

        /// <summary>Stand-in: a click at a screen point (pixels, y down) for the next pass.</summary>
        public static void QueueClick(Vector2 screenPos)
        {
            s_clickQueue.Enqueue(screenPos);
        }

        /// <summary>Stand-in: text that the focused text field returns on the next pass.</summary>
        public static void QueueText(string text)
        {
            s_pendingText = text ?? "";
        }

        internal static void QueueKey(KeyCode key)
        {
            s_keyQueue.Enqueue(key);
        }

        /// <summary>Stand-in: queues a click on the last-drawn control showing this text; false when none.</summary>
        public static bool ClickText(string text)
        {
            Entry hit = FindText(text);
            if (hit == null)
            {
                return false;
            }
            QueueClick(hit.Visible.center);
            return true;
        }

        /// <summary>Stand-in: the last-drawn visible entry showing this text, preferring clickable ones.</summary>
        public static Entry FindText(string text)
        {
            List<Entry> pass = (!s_inPass && s_drawn.Count > 0) ? s_drawn : s_lastFrame;
            Entry any = null;
            for (int i = pass.Count - 1; i >= 0; i--)
            {
                Entry e = pass[i];
                if (e.Visible.width <= 0f || e.Visible.height <= 0f || !Shows(e, text))
                {
                    continue;
                }
                if (IsClickable(e.Kind))
                {
                    return e;
                }
                if (any == null)
                {
                    any = e;
                }
            }
            return any;
        }

        /// <summary>Stand-in: every entry text of the last finished pass, one a line, for messages.</summary>
        public static string Dump()
        {
            List<Entry> pass = (!s_inPass && s_drawn.Count > 0) ? s_drawn : s_lastFrame;
            StringBuilder sb = new StringBuilder();
            foreach (Entry e in pass)
            {
                sb.AppendLine(e.ToString());
            }
            return sb.ToString();
        }

        static bool Shows(Entry e, string text)
        {
            if (string.IsNullOrEmpty(e.Text))
            {
                return false;
            }
            return e.Text.Contains(text) || StripTags(e.Text).Contains(text);
        }

        public static string StripTags(string text)
        {
            return text == null ? "" : s_tags.Replace(text, "");
        }

        static bool IsClickable(string kind)
        {
            return kind == "Button" || kind == "TextField";
        }

        // ---- recording ---------------------------------------------------------------

        static Vector2 Offset
        {
            get { return s_clips.Count > 0 ? s_clips[s_clips.Count - 1].Offset : Vector2.zero; }
        }

        internal static Rect ToScreen(Rect local)
        {
            Vector2 o = Offset;
            Rect r = new Rect(local.x + o.x, local.y + o.y, local.width, local.height);
            if (!matrix.isIdentity)
            {
                Vector3 a = matrix.MultiplyPoint(new Vector3(r.xMin, r.yMin, 0f));
                Vector3 b = matrix.MultiplyPoint(new Vector3(r.xMax, r.yMax, 0f));
                r = Rect.MinMaxRect(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Max(a.x, b.x), Math.Max(a.y, b.y));
            }
            return r;
        }

        static Rect ClipToParents(Rect screen)
        {
            Rect clip = s_clips.Count > 0 ? s_clips[s_clips.Count - 1].Area : new Rect(0f, 0f, Screen.width, Screen.height);
            return Intersect(screen, clip);
        }

        static Rect Intersect(Rect a, Rect b)
        {
            float x0 = Math.Max(a.xMin, b.xMin);
            float y0 = Math.Max(a.yMin, b.yMin);
            float x1 = Math.Min(a.xMax, b.xMax);
            float y1 = Math.Min(a.yMax, b.yMax);
            if (x1 <= x0 || y1 <= y0)
            {
                return new Rect(x0, y0, 0f, 0f);
            }
            return Rect.MinMaxRect(x0, y0, x1, y1);
        }

        static Entry Record(string kind, Rect local, string text)
        {
            Rect screen = ToScreen(local);
            Entry e = new Entry
            {
                Kind = kind,
                Rect = screen,
                Visible = ClipToParents(screen),
                Text = text ?? "",
                Color = color,
                Enabled = enabled
            };
            s_drawn.Add(e);
            return e;
        }

        // True once per pass: for the first enabled clickable control under the queued click.
        static bool TakeClick(Entry e)
        {
            if (!s_passHasClick || !e.Enabled || Event.current.type == EventType.Used)
            {
                return false;
            }
            if (!e.Visible.Contains(s_passClick))
            {
                return false;
            }
            s_passHasClick = false;
            Event.current.Use();
            return true;
        }

        // ---- controls ----------------------------------------------------------------

        public static void Label(Rect position, string text) { Record("Label", position, text); }
        public static void Label(Rect position, string text, GUIStyle style) { Record("Label", position, text); }

        public static bool Button(Rect position, string text) { return TakeClick(Record("Button", position, text)); }
        public static string TextField(Rect position, string text, int maxLength) { return DoField("TextField", position, text, maxLength); }

        // Fields are numbered in draw order each pass, which stands for IMGUI's control ids.
        static string DoField(string kind, Rect position, string text, int maxLength)
        {
            int id = s_fieldCount++;
            Entry e = Record(kind, position, text);
            if (TakeClick(e))
            {
                s_focusedField = id;
            }
            bool focused = s_focusedField == id || (s_focusedField < 0 && id == 0);
            if (s_passText != null && focused && e.Enabled)
            {
                text = s_passText;
                s_passText = null;
                s_focusedField = id;
                if (maxLength >= 0 && text.Length > maxLength)
                {
                    text = text.Substring(0, maxLength);
                }
                e.Text = text;
                changed = true;
            }
            return text ?? "";
        }

        public static void DrawTexture(Rect position, Texture image) { Record("Texture", position, image != null ? image.name : ""); }

        // ---- groups, scroll views and windows ----------------------------------------

        public static void BeginGroup(Rect position) { BeginGroup(position, ""); }

        public static void BeginGroup(Rect position, string text)
        {
            Entry e = Record("Group", position, text);
            s_clips.Add(new Clip { Offset = e.Rect.position, Area = e.Visible });
        }

        public static void EndGroup()
        {
            Pop(false);
        }

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            return BeginScrollView(position, scrollPosition, viewRect, false, false);
        }

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect,
            bool alwaysShowHorizontal, bool alwaysShowVertical)
        {
            Entry e = Record("ScrollView", position, "");
            if (s_passHasScroll && e.Visible.Contains(s_passScrollAt))
            {
                scrollPosition += s_passScrollBy;
                s_passHasScroll = false;
                Event.current.Use();
            }
            // Content can scroll until its far edge meets the view's far edge.
            float maxX = Math.Max(0f, viewRect.width - position.width);
            float maxY = Math.Max(0f, viewRect.height - position.height);
            scrollPosition = new Vector2(Mathf.Clamp(scrollPosition.x, 0f, maxX), Mathf.Clamp(scrollPosition.y, 0f, maxY));
            Vector2 offset = e.Rect.position - scrollPosition - viewRect.position;
            s_clips.Add(new Clip { Offset = offset, Area = e.Visible, ScrollView = true });
            return scrollPosition;
        }

        public static void EndScrollView()
        {
            Pop(true);
        }

        static void Pop(bool scrollView)
        {
            if (s_clips.Count == 0)
            {
                throw new InvalidOperationException(scrollView
                    ? "EndScrollView called without a matching BeginScrollView"
                    : "EndGroup called without a matching BeginGroup");
            }
            s_clips.RemoveAt(s_clips.Count - 1);
        }
    }
}
