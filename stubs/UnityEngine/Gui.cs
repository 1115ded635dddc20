// Stand-in for the Unity engine: immediate-mode GUI (GUI, GUILayout, GUIStyle, GUISkin, GUIContent, Event, GUIUtility).
// Nothing is drawn. Every control records a StubControl {Kind, Text, Rect, Enabled, State} in the list of the current
// OnGUI pass; Rect is the absolute screen rectangle after groups, scroll views, windows and GUI.matrix, clipped by them
// and by the screen (a control clipped away entirely is not recorded and cannot be hit). StubEngine.LastRepaint is the
// Repaint pass's list. Kinds: Label, Box, Button, Toggle (State "on"/"off"), TextField (State "focus" when it has the
// keyboard focus), Slider (State = value), Window, ScrollView (State = "x,y"). DrawTexture records nothing.
// Input: a Button fires on a left MouseDown inside it and uses the event; a Toggle flips on it; a slider takes its value
// from the click's position (and follows MouseDrag while it holds hotControl); a text field takes the keyboard focus on
// it and then inserts the characters of KeyDown events (Backspace deletes the last one); a MouseDown that no control
// uses clears the keyboard focus; a scroll view under the mouse scrolls on ScrollWheel (20 px per line); a window uses a
// MouseDown inside it that its controls left unused. GUI.Window calls its function at once inside the window's group;
// GUI.DragWindow does nothing.
// GUILayout: a simple stacking layout: controls in a vertical group take the group's width, in a horizontal group their
// natural width (0.55 * fontSize per character + padding); the height is 24 px (or the wrapped text's height when larger)
// unless GUILayout.Height/Width or a style's fixedHeight/fixedWidth is given; 4 px between controls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public sealed class StubControl
    {
        public string Kind, Text, State;
        public Rect Rect;
        public bool Enabled;
        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "{0} \"{1}\" [{2:0},{3:0} {4:0}x{5:0}]{6}{7}", Kind, Text, Rect.x, Rect.y, Rect.width, Rect.height, State == null ? "" : " " + State, Enabled ? "" : " disabled");
    }

    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Ignore = 11, Used = 12 }
    [Flags] public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8 }
    public enum FocusType { Keyboard = 1, Passive = 2 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public sealed class ExitGUIException : Exception { }

    public class Event
    {
        internal Vector2 ScreenMouse;
        public EventType type;
        public Vector2 delta;
        public int button, clickCount;
        public KeyCode keyCode;
        public char character;
        public EventModifiers modifiers;
        public static Event current { get; set; }
        public Vector2 mousePosition { get => GuiState.ToLocal(ScreenMouse); set => ScreenMouse = GuiState.ToScreen(value); }
        public bool shift => (modifiers & EventModifiers.Shift) != 0;
        public bool control => (modifiers & EventModifiers.Control) != 0;
        public bool alt => (modifiers & EventModifiers.Alt) != 0;
        public bool command => (modifiers & EventModifiers.Command) != 0;
        public Event() { ScreenMouse = Input.GuiMouse; }
        /// <summary>
        /// Use() on a Repaint or Layout event is silently ignored here, while Unity logs an error
        /// for it; either way the event keeps its type.
        /// </summary>
        public void Use() { if (type != EventType.Repaint && type != EventType.Layout) type = EventType.Used; }
        public override string ToString() => "Event:" + type;
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
        public Rect Add(Rect r) => new Rect(r.x - left, r.y - top, r.width + horizontal, r.height + vertical);
        public Rect Remove(Rect r) => new Rect(r.x + left, r.y + top, r.width - horizontal, r.height - vertical);
        internal RectOffset Copy() => new RectOffset(left, right, top, bottom);
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor = new Color(0f, 0f, 0f, 1f);
        internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor };
    }

    public class GUIStyle
    {
        public string name = "";
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState(),
            onNormal = new GUIStyleState(), onHover = new GUIStyleState(), onActive = new GUIStyleState(), onFocused = new GUIStyleState();
        public RectOffset border = new RectOffset(), margin = new RectOffset(), padding = new RectOffset();
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap, richText = true;
        public float fixedWidth, fixedHeight;
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name; normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy(); onActive = other.onActive.Copy(); onFocused = other.onFocused.Copy();
            border = other.border.Copy(); margin = other.margin.Copy(); padding = other.padding.Copy();
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap; richText = other.richText;
            fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
        }

        int Size => fontSize > 0 ? fontSize : 14;
        public float lineHeight => (float)Math.Round(Size * 1.3f);
        float CharWidth => Size * 0.55f * (fontStyle == FontStyle.Bold || fontStyle == FontStyle.BoldAndItalic ? 1.1f : 1f);
        string Plain(string text)
        {
            if (string.IsNullOrEmpty(text) || !richText || text.IndexOf('<') < 0) return text ?? "";
            var sb = new StringBuilder(); int i = 0;
            while (i < text.Length)
            {
                int close = text[i] == '<' ? text.IndexOf('>', i) : -1;
                string tag = close > i ? text.Substring(i + 1, close - i - 1).TrimStart('/') : "";
                if (tag.StartsWith("b") || tag.StartsWith("i") || tag.StartsWith("color") || tag.StartsWith("size")) { i = close + 1; continue; }
                sb.Append(text[i++]);
            }
            return sb.ToString();
        }
        /// <summary>
        /// Text width is estimated as a fixed width per character (0.55 times the font size, 1.1
        /// times that for bold), after stripping b, i, color and size tags. Unity measures the text
        /// with the real glyph metrics of the style's font, so sizes differ from Unity's.
        /// </summary>
        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = Plain(content?.text).Split('\n');
            float w = lines.Max(l => l.Length) * CharWidth, h = lines.Length * lineHeight;
            if (content?.image != null) { w += content.image.width; h = Math.Max(h, content.image.height); }
            return new Vector2(fixedWidth > 0 ? fixedWidth : (float)Math.Ceiling(w) + padding.horizontal, fixedHeight > 0 ? fixedHeight : h + padding.vertical);
        }
        public float CalcHeight(GUIContent content, float width)
        {
            if (fixedHeight > 0) return fixedHeight;
            if (!wordWrap) return CalcSize(content).y;
            float avail = Math.Max(CharWidth, width - padding.horizontal);
            int lines = 0;
            foreach (var para in Plain(content?.text).Split('\n'))
            {
                int n = 1; float x = 0;
                foreach (var word in para.Split(' '))
                {
                    float ww = word.Length * CharWidth;
                    if (x > 0 && x + CharWidth + ww > avail) { n++; x = 0; }
                    x += (x > 0 ? CharWidth : 0) + ww;
                    while (x > avail) { n++; x -= avail; }
                }
                lines += n;
            }
            return lines * lineHeight + padding.vertical;
        }
        public override string ToString() => "GUIStyle '" + name + "'";
    }

    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle box, button, toggle, label, textField, textArea, window, horizontalSlider, horizontalSliderThumb,
            horizontalScrollbar, horizontalScrollbarThumb, verticalScrollbar, verticalScrollbarThumb, scrollView;
        public GUISkin()
        {
            box = Style("box", TextAnchor.UpperCenter, new RectOffset(4, 4, 4, 4), 0.1f);
            button = Style("button", TextAnchor.MiddleCenter, new RectOffset(6, 6, 3, 3), 0.25f);
            toggle = Style("toggle", TextAnchor.UpperLeft, new RectOffset(15, 0, 3, 0), 0.25f);
            label = Style("label", TextAnchor.UpperLeft, new RectOffset(3, 3, 2, 2), -1f); label.wordWrap = true;
            textField = Style("textfield", TextAnchor.UpperLeft, new RectOffset(3, 3, 3, 3), 0.05f);
            textArea = new GUIStyle(textField) { name = "textarea", wordWrap = true };
            window = Style("window", TextAnchor.UpperCenter, new RectOffset(8, 8, 20, 8), 0.15f);
            horizontalSlider = Style("horizontalslider", TextAnchor.UpperLeft, new RectOffset(-1, -1, 0, 0), 0.2f); horizontalSlider.fixedHeight = 12;
            horizontalSliderThumb = Style("horizontalsliderthumb", TextAnchor.UpperLeft, new RectOffset(7, 7, 0, 0), 0.6f); horizontalSliderThumb.fixedHeight = 12;
            horizontalScrollbar = Style("horizontalscrollbar", TextAnchor.UpperLeft, new RectOffset(), 0.1f); horizontalScrollbar.fixedHeight = 15;
            horizontalScrollbarThumb = Style("horizontalscrollbarthumb", TextAnchor.UpperLeft, new RectOffset(6, 6, 6, 4), 0.4f); horizontalScrollbarThumb.fixedHeight = 13;
            verticalScrollbar = Style("verticalscrollbar", TextAnchor.UpperLeft, new RectOffset(), 0.1f); verticalScrollbar.fixedWidth = 15;
            verticalScrollbarThumb = Style("verticalscrollbarthumb", TextAnchor.UpperLeft, new RectOffset(6, 6, 6, 6), 0.4f); verticalScrollbarThumb.fixedWidth = 15;
            scrollView = Style("scrollview", TextAnchor.UpperLeft, new RectOffset(), -1f);
        }
        // the default look: light text, a grey background texture of the given shade (none when shade < 0)
        static GUIStyle Style(string name, TextAnchor anchor, RectOffset padding, float shade)
        {
            var s = new GUIStyle { name = name, alignment = anchor, padding = padding, margin = new RectOffset(4, 4, 2, 2) };
            s.normal.textColor = s.hover.textColor = s.active.textColor = s.focused.textColor = s.onNormal.textColor = new Color(0.9f, 0.9f, 0.9f, 1f);
            if (shade >= 0)
            {
                var tex = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "builtin-" + name, hideFlags = HideFlags.HideAndDontSave };
                tex.SetPixels(Enumerable.Repeat(new Color(shade, shade, shade, 0.9f), 16).ToArray()); tex.Apply();
                s.normal.background = s.hover.background = s.active.background = s.onNormal.background = tex;
                s.border = new RectOffset(2, 2, 2, 2);
            }
            return s;
        }
        protected internal override Object StubClone()
        {
            var k = (GUISkin)base.StubClone();
            foreach (var f in typeof(GUISkin).GetFields()) if (f.GetValue(this) is GUIStyle s) f.SetValue(k, new GUIStyle(s));
            return k;
        }
    }

    public class GUIContent
    {
        public string text = "", tooltip = "";
        public Texture image;
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }
        public GUIContent(string text, Texture image) { this.text = text; this.image = image; }
        public GUIContent(string text, Texture image, string tooltip) { this.text = text; this.image = image; this.tooltip = tooltip; }
        public GUIContent(Texture image) { this.image = image; }
        public GUIContent(Texture image, string tooltip) { this.image = image; this.tooltip = tooltip; }
        public GUIContent(GUIContent src) { text = src.text; tooltip = src.tooltip; image = src.image; }
        public static GUIContent none { get; } = new GUIContent("");
        public override string ToString() => text;
    }

    public sealed class GUILayoutOption
    {
        internal readonly char Kind; internal readonly float Value;
        internal GUILayoutOption(char kind, float value) { Kind = kind; Value = value; }
    }

    // clip stack, layout groups, control ids and recording shared by GUI and GUILayout
    internal static class GuiState
    {
        internal struct Clip { public Rect Area; public Vector2 Offset; }
        internal sealed class Group { public Rect Area; public bool Horizontal; public float X, Y, Extent; public int Clips; public GUILayoutOption[] Options; }
        internal static readonly Stack<Clip> Clips = new Stack<Clip>();
        internal static readonly Stack<Group> Groups = new Stack<Group>();
        internal static List<StubControl> Current = new List<StubControl>(), LastRepaint = new List<StubControl>();
        internal static readonly Dictionary<int, string> Names = new Dictionary<int, string>();
        internal static int NextId;
        internal static string NextName, PendingFocus;
        internal static GUISkin DefaultSkin;
        static readonly Rect Everywhere = new Rect(-1e6f, -1e6f, 2e6f, 2e6f);

        internal static void Reset()
        {
            Clips.Clear(); Groups.Clear(); Current = new List<StubControl>(); LastRepaint = new List<StubControl>(); Names.Clear();
            NextId = 0; NextName = PendingFocus = null; GUIUtility.hotControl = GUIUtility.keyboardControl = 0; DefaultSkin = null; Event.current = null;
        }

        internal static void Pass(EventType type, Event input)
        {
            var e = input ?? new Event { type = type, modifiers = Input.Modifiers };
            Current = new List<StubControl>(); Names.Clear(); NextId = 0;
            try
            {
                foreach (var b in StubEngine.GuiBehaviours())
                {
                    Event.current = e;
                    Begin();
                    try { StubEngine.Call(b, "OnGUI", null); }
                    catch (ExitGUIException) { }
                }
                if (type == EventType.MouseDown && e.type == EventType.MouseDown) GUIUtility.keyboardControl = 0;
                if (type == EventType.Repaint) LastRepaint = Current;
            }
            finally { Event.current = null; Clips.Clear(); Groups.Clear(); GUI.matrix = Matrix4x4.identity; }
        }

        static void Begin()
        {
            GUI.skin = null; GUI.color = GUI.backgroundColor = GUI.contentColor = Color.white; GUI.enabled = true; GUI.changed = false; GUI.depth = 0; GUI.tooltip = "";
            GUI.matrix = Matrix4x4.identity;
            Clips.Clear(); Clips.Push(new Clip { Area = Everywhere });
            Groups.Clear(); Groups.Push(new Group { Area = new Rect(0, 0, Screen.width, Screen.height) });
        }

        internal static Vector2 Offset => Clips.Count > 0 ? Clips.Peek().Offset : Vector2.zero;
        internal static Vector2 ToLocal(Vector2 screen) => (Vector2)GUI.matrix.inverse.MultiplyPoint3x4(screen) - Offset;
        internal static Vector2 ToScreen(Vector2 local) => GUI.matrix.MultiplyPoint3x4(local + Offset);
        static Rect Abs(Rect r) => new Rect(r.x + Offset.x, r.y + Offset.y, r.width, r.height);
        static Rect Intersect(Rect a, Rect b) => Rect.MinMaxRect(Math.Max(a.xMin, b.xMin), Math.Max(a.yMin, b.yMin), Math.Min(a.xMax, b.xMax), Math.Min(a.yMax, b.yMax));
        static Rect Visible(Rect local)
        {
            var v = Intersect(Abs(local), Clips.Count > 0 ? Clips.Peek().Area : Everywhere);
            return v.width > 0 && v.height > 0 ? v : new Rect(0, 0, 0, 0);
        }

        internal static void PushClip(Rect local, Vector2 contentOffset)
        {
            var abs = Abs(local);
            var area = Intersect(Clips.Count > 0 ? Clips.Peek().Area : Everywhere, abs);
            if (area.width < 0 || area.height < 0) area = new Rect(abs.x, abs.y, 0, 0);
            Clips.Push(new Clip { Area = area, Offset = abs.position + contentOffset });
        }
        internal static void PopClip() { if (Clips.Count > 1) Clips.Pop(); }

        internal static bool Hit(Rect local)
        {
            var e = Event.current; if (e == null) return false;
            var v = Visible(local);
            return v.width > 0 && v.Contains(GUI.matrix.inverse.MultiplyPoint3x4(e.ScreenMouse));
        }
        internal static bool MouseDownIn(Rect r) { var e = Event.current; return GUI.enabled && e != null && e.type == EventType.MouseDown && e.button == 0 && Hit(r); }

        internal static void Record(string kind, Rect local, GUIContent content, string state)
        {
            if (content != null && !string.IsNullOrEmpty(content.tooltip) && Hit(local)) GUI.tooltip = content.tooltip;
            var v = Visible(local);
            if (v.width <= 0 || v.height <= 0) return;
            Vector3 a = GUI.matrix.MultiplyPoint3x4(v.min), b = GUI.matrix.MultiplyPoint3x4(v.max);
            var screen = Intersect(Rect.MinMaxRect(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Max(a.x, b.x), Math.Max(a.y, b.y)), new Rect(0, 0, Screen.width, Screen.height));
            if (screen.width <= 0 || screen.height <= 0) return;
            Current.Add(new StubControl { Kind = kind, Text = content?.text ?? "", State = state, Enabled = GUI.enabled, Rect = screen });
        }

        internal static int ControlId()
        {
            int id = ++NextId;
            if (NextName != null)
            {
                Names[id] = NextName;
                if (PendingFocus == NextName) { GUIUtility.keyboardControl = id; PendingFocus = null; }
                NextName = null;
            }
            return id;
        }

        // GUILayout
        static float Opt(GUILayoutOption[] o, char kind, float fallback) { if (o != null) foreach (var x in o) if (x != null && x.Kind == kind) return x.Value; return fallback; }
        internal static Rect LayoutRect(GUIContent content, GUIStyle style, GUILayoutOption[] options)
        {
            var g = Groups.Peek();
            var natural = style.CalcSize(content);
            float w = Opt(options, 'w', style.fixedWidth > 0 ? style.fixedWidth : g.Horizontal ? natural.x : g.Area.xMax - g.X);
            float h = Opt(options, 'h', style.fixedHeight > 0 ? style.fixedHeight : Math.Max(24f, g.Horizontal ? natural.y : style.CalcHeight(content, w)));
            var r = new Rect(g.X, g.Y, w, h);
            Advance(g, w, h);
            return r;
        }
        static void Advance(Group g, float w, float h)
        {
            if (g.Horizontal) { g.X += w + 4f; g.Extent = Math.Max(g.Extent, h); }
            else { g.Y += h + 4f; g.Extent = Math.Max(g.Extent, w); }
        }
        internal static void Space(float pixels)
        {
            var g = Groups.Peek();
            if (g.Horizontal) g.X += pixels; else g.Y += pixels;
        }
        internal static void BeginHorizontal(GUILayoutOption[] options)
        {
            var p = Groups.Peek();
            Groups.Push(new Group { Area = new Rect(p.X, p.Y, Opt(options, 'w', p.Area.xMax - p.X), Opt(options, 'h', p.Area.yMax - p.Y)), Horizontal = true, X = p.X, Y = p.Y, Clips = Clips.Count, Options = options });
        }
        internal static void EndHorizontal()
        {
            if (Groups.Count < 2) return;
            var g = Groups.Pop();
            Advance(Groups.Peek(), Opt(g.Options, 'w', Math.Max(0, g.X - g.Area.x - 4f)), Opt(g.Options, 'h', g.Extent));
        }
        internal static void BeginArea(Rect r)
        {
            PushClip(r, Vector2.zero);
            Groups.Push(new Group { Area = new Rect(0, 0, r.width, r.height), Clips = Clips.Count });
        }
        internal static void EndArea() { if (Groups.Count > 1) Groups.Pop(); PopClip(); }
    }

    public static class GUIUtility
    {
        public static int hotControl { get; set; }
        public static int keyboardControl { get; set; }
        /// <summary>
        /// The hint and the focus type are ignored, and every call just takes the next number of
        /// the pass. Unity keys its ids by hint and uses the focus type to decide whether the
        /// control can take keyboard focus.
        /// </summary>
        public static int GetControlID(FocusType focus) => GuiState.ControlId();
        public static int GetControlID(int hint, FocusType focus) => GuiState.ControlId();
        public static Vector2 ScreenToGUIPoint(Vector2 screenPoint) => GuiState.ToLocal(screenPoint);
        public static Vector2 GUIToScreenPoint(Vector2 guiPoint) => GuiState.ToScreen(guiPoint);
        public static void ExitGUI() => throw new ExitGUIException();
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
        static GUISkin s_skin;
        public static GUISkin skin { get => s_skin != null ? s_skin : s_skin = GuiState.DefaultSkin ??= new GUISkin { name = "GameSkin", hideFlags = HideFlags.HideAndDontSave }; set => s_skin = value; }
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        public static int depth { get; set; }
        public static string tooltip { get; set; } = "";
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        public static void SetNextControlName(string name) => GuiState.NextName = name;
        public static string GetNameOfFocusedControl() => GuiState.Names.TryGetValue(GUIUtility.keyboardControl, out var n) ? n : "";
        public static void FocusControl(string name)
        {
            if (string.IsNullOrEmpty(name)) { GUIUtility.keyboardControl = 0; GuiState.PendingFocus = null; return; }
            var hit = GuiState.Names.FirstOrDefault(p => p.Value == name);
            if (hit.Value != null) GUIUtility.keyboardControl = hit.Key; else GuiState.PendingFocus = name;
        }
        /// <summary>
        /// Unity moves the window while the mouse drags inside the given rectangle (the whole
        /// window for this form). Here nothing moves, so GUI.Window always returns the rectangle it
        /// was given.
        /// </summary>
        public static void DragWindow() { }
        public static void DragWindow(Rect position) { }

        static GUIContent C(string t) => new GUIContent(t);

        public static void Label(Rect position, string text) => Label(position, C(text), skin.label);
        public static void Label(Rect position, GUIContent content) => Label(position, content, skin.label);
        public static void Label(Rect position, string text, GUIStyle style) => Label(position, C(text), style);
        /// <summary>
        /// The style is not used at all; only the rectangle and content are recorded. Unity draws
        /// the label with the style's font, colour and alignment.
        /// </summary>
        public static void Label(Rect position, GUIContent content, GUIStyle style) => GuiState.Record("Label", position, content, null);

        public static void Box(Rect position, string text) => Box(position, C(text), skin.box);
        public static void Box(Rect position, GUIContent content) => Box(position, content, skin.box);
        public static void Box(Rect position, string text, GUIStyle style) => Box(position, C(text), style);
        public static void Box(Rect position, GUIContent content, GUIStyle style) { GuiState.ControlId(); GuiState.Record("Box", position, content, null); }

        public static bool Button(Rect position, string text) => Button(position, C(text), skin.button);
        public static bool Button(Rect position, GUIContent content) => Button(position, content, skin.button);
        public static bool Button(Rect position, string text, GUIStyle style) => Button(position, C(text), style);
        /// <summary>
        /// In this stub the button returns true on the left MouseDown itself. Unity's button takes
        /// hotControl on the press and returns true only on the MouseUp that follows inside the
        /// same button.
        /// </summary>
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            GuiState.ControlId();
            GuiState.Record("Button", position, content, null);
            if (!GuiState.MouseDownIn(position)) return false;
            Event.current.Use(); changed = true;
            return true;
        }

        public static bool Toggle(Rect position, bool value, string text) => Toggle(position, value, C(text), skin.toggle);
        public static bool Toggle(Rect position, bool value, GUIContent content) => Toggle(position, value, content, skin.toggle);
        public static bool Toggle(Rect position, bool value, string text, GUIStyle style) => Toggle(position, value, C(text), style);
        /// <summary>
        /// The value flips on the MouseDown here. In Unity, as with a button, a toggle changes only
        /// on the MouseUp that follows a press inside it.
        /// </summary>
        public static bool Toggle(Rect position, bool value, GUIContent content, GUIStyle style)
        {
            GuiState.ControlId();
            if (GuiState.MouseDownIn(position)) { Event.current.Use(); value = !value; changed = true; }
            GuiState.Record("Toggle", position, content, value ? "on" : "off");
            return value;
        }

        public static string TextField(Rect position, string text) => TextField(position, text, -1, skin.textField);
        public static string TextField(Rect position, string text, int maxLength) => TextField(position, text, maxLength, skin.textField);
        public static string TextField(Rect position, string text, GUIStyle style) => TextField(position, text, -1, style);
        /// <summary>
        /// Characters are always appended at the end, and Backspace removes the last one. There is
        /// no cursor, selection, arrow-key movement or clipboard, all of which Unity's text field
        /// supports; Unity inserts and deletes at the cursor.
        /// </summary>
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            int id = GuiState.ControlId();
            text ??= "";
            var e = Event.current;
            if (GuiState.MouseDownIn(position)) { GUIUtility.keyboardControl = id; e.Use(); }
            else if (enabled && e != null && e.type == EventType.KeyDown && GUIUtility.keyboardControl == id)
            {
                string before = text;
                if (e.keyCode == KeyCode.Backspace) { if (text.Length > 0) text = text.Substring(0, text.Length - 1); e.Use(); }
                else if (e.character != '\0' && !char.IsControl(e.character)) { text += e.character; e.Use(); }
                if (maxLength >= 0 && text.Length > maxLength) text = text.Substring(0, maxLength);
                if (text != before) changed = true;
            }
            GuiState.Record("TextField", position, C(text), GUIUtility.keyboardControl == id ? "focus" : null);
            return text;
        }

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue) => HorizontalSlider(position, value, leftValue, rightValue, skin.horizontalSlider, skin.horizontalSliderThumb);
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb)
        {
            int id = GuiState.ControlId();
            var e = Event.current;
            bool down = GuiState.MouseDownIn(position), drag = enabled && e != null && e.type == EventType.MouseDrag && GUIUtility.hotControl == id;
            if (down || drag)
            {
                // Any press inside the track sets the value straight from the mouse x. Unity
                // distinguishes a press on the thumb, which starts a drag, from a press elsewhere
                // on the track.
                float v = leftValue + (rightValue - leftValue) * Mathf.Clamp01((e.mousePosition.x - position.x) / Math.Max(1f, position.width));
                if (v != value) changed = true;
                value = v; e.Use();
                if (down) GUIUtility.hotControl = id;
            }
            else if (e != null && e.type == EventType.MouseUp && GUIUtility.hotControl == id) { GUIUtility.hotControl = 0; e.Use(); }
            GuiState.Record("Slider", position, null, value.ToString("0.###", CultureInfo.InvariantCulture));
            return value;
        }

        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend = true, float imageAspect = 0f) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) { }

        public static void BeginGroup(Rect position) => GuiState.PushClip(position, Vector2.zero);
        public static void EndGroup() => GuiState.PopClip();

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) => BeginScrollView(position, scrollPosition, viewRect, false, false);
        /// <summary>
        /// The two scrollbar styles are ignored here. Unity draws the scrollbars with them.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar) => BeginScrollView(position, scrollPosition, viewRect, false, false);
        /// <summary>
        /// No scrollbars are drawn or can be dragged, so only ScrollWheel events change the
        /// position. In Unity the bars are real controls that take clicks and drags, and the wheel
        /// step depends on the platform.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical)
        {
            GuiState.ControlId();
            var clip = position;
            bool vertical = alwaysShowVertical || viewRect.height > clip.height;
            if (vertical) clip.width -= 16f;
            if (alwaysShowHorizontal || viewRect.width > clip.width) { clip.height -= 16f; if (!vertical && viewRect.height > clip.height) clip.width -= 16f; }
            var e = Event.current;
            if (e != null && e.type == EventType.ScrollWheel && GuiState.Hit(position)) { scrollPosition += e.delta * 20f; e.Use(); }
            scrollPosition.x = Mathf.Clamp(scrollPosition.x, 0, Math.Max(0, viewRect.width - clip.width));
            scrollPosition.y = Mathf.Clamp(scrollPosition.y, 0, Math.Max(0, viewRect.height - clip.height));
            GuiState.Record("ScrollView", position, null, scrollPosition.x.ToString("0", CultureInfo.InvariantCulture) + "," + scrollPosition.y.ToString("0", CultureInfo.InvariantCulture));
            GuiState.PushClip(clip, -scrollPosition - viewRect.position);
            return scrollPosition;
        }
        public static void EndScrollView() => GuiState.PopClip();

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text) => Window(id, clientRect, func, C(text), skin.window);
        /// <summary>
        /// The window function runs at once, in call order, inside the window's clip. Unity defers
        /// window functions until the other controls of the pass are done, and orders windows by
        /// focus. There, a click in a window also brings it to the front.
        /// </summary>
        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent title, GUIStyle style)
        {
            GuiState.Record("Window", clientRect, title, null);
            GuiState.PushClip(clientRect, Vector2.zero);
            var pad = style?.padding ?? new RectOffset();
            GuiState.Groups.Push(new GuiState.Group { Area = new Rect(pad.left, pad.top, clientRect.width - pad.horizontal, clientRect.height - pad.vertical), X = pad.left, Y = pad.top, Clips = GuiState.Clips.Count });
            try { func?.Invoke(id); }
            finally
            {
                while (GuiState.Groups.Count > 1 && GuiState.Groups.Peek().Clips >= GuiState.Clips.Count) GuiState.Groups.Pop();
                GuiState.PopClip();
            }
            if (GuiState.MouseDownIn(clientRect)) Event.current.Use();
            return clientRect;
        }
    }

    public static class GUILayout
    {
        static GUIContent C(string t) => new GUIContent(t);
        public static GUILayoutOption Width(float width) => new GUILayoutOption('w', width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption('h', height);
        /// <summary>
        /// The option is stored, but no layout code here reads the 'x' kind, so it has no effect.
        /// In Unity, expanding controls share the spare width of their group.
        /// </summary>
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption('x', expand ? 1 : 0);

        public static void Label(string text, params GUILayoutOption[] options) => Label(C(text), GUI.skin.label, options);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => Label(C(text), style, options);
        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUI.Label(GuiState.LayoutRect(content, style, options), content, style);

        public static bool Button(string text, params GUILayoutOption[] options) => Button(C(text), GUI.skin.button, options);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => Button(C(text), style, options);
        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUI.Button(GuiState.LayoutRect(content, style, options), content, style);

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => Toggle(value, C(text), GUI.skin.toggle, options);
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) => Toggle(value, C(text), style, options);
        public static bool Toggle(bool value, GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUI.Toggle(GuiState.LayoutRect(content, style, options), value, content, style);

        public static string TextField(string text, params GUILayoutOption[] options) => TextField(text, -1, GUI.skin.textField, options);
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) => TextField(text, -1, style, options);
        public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options) =>
            GUI.TextField(GuiState.LayoutRect(C(text), style, options), text, maxLength, style);

        public static void Space(float pixels) => GuiState.Space(pixels);
        public static void BeginHorizontal(params GUILayoutOption[] options) => GuiState.BeginHorizontal(options);
        /// <summary>
        /// The style is ignored, so the group gets neither a background nor padding. Unity draws
        /// the style around the horizontal group and applies its padding.
        /// </summary>
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) => GuiState.BeginHorizontal(options);
        public static void EndHorizontal() => GuiState.EndHorizontal();
        public static void BeginArea(Rect screenRect) => GuiState.BeginArea(screenRect);
        public static void EndArea() => GuiState.EndArea();
    }
}
