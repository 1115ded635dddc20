// Stand-in for the Unity engine: immediate-mode GUI (GUI, GUILayout, GUIStyle, GUISkin, GUIContent, Event, GUIUtility).
// Nothing is drawn. Every control records a StubControl {Kind, Text, Rect, Enabled, State} in the list of the current
// OnGUI pass; Rect is the absolute screen rectangle after groups, scroll views, windows and GUI.matrix, clipped by them
// (a control clipped away entirely is not recorded and cannot be hit). StubEngine.LastRepaint is the Repaint pass's list.
// Kinds: Label, Box, Button, Toggle (State "on"/"off"), TextField/TextArea/PasswordField (State "focus" when it has the
// keyboard focus), Slider/Scrollbar (State = value), Window, ScrollView (State = "x,y"). DrawTexture records nothing.
// Input: a Button/RepeatButton/Toolbar/SelectionGrid cell fires on a left MouseDown inside it and uses the event; a Toggle
// flips on it; a slider takes its value from the click's position (and follows MouseDrag while it holds hotControl); a
// text field takes the keyboard focus on it and then inserts KeyDown characters (Backspace deletes the last character,
// Return adds a line only in a TextArea); a MouseDown that no control uses clears the keyboard focus; a scroll view under
// the mouse scrolls on ScrollWheel (20 px per line); a window uses a MouseDown inside it that its controls left unused.
// GUI.Window calls its function at once inside the window's group; GUI.DragWindow does nothing.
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

    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, DragUpdated = 9, DragPerform = 10, Ignore = 11, Used = 12, ValidateCommand = 13, ExecuteCommand = 14, DragExited = 15, ContextClick = 16, MouseEnterWindow = 20, MouseLeaveWindow = 21 }
    [Flags] public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8, Numeric = 16, CapsLock = 32, FunctionKey = 64 }
    public enum FocusType { Keyboard = 1, Passive = 2 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum ImagePosition { ImageLeft, ImageAbove, ImageOnly, TextOnly }
    public enum TextClipping { Overflow, Clip }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public sealed class ExitGUIException : Exception { }

    public class Event
    {
        EventType _type;
        internal Vector2 ScreenMouse;
        public Vector2 delta;
        public int button, clickCount;
        public KeyCode keyCode;
        public char character;
        public EventModifiers modifiers;
        public string commandName = "";
        public static Event current { get; set; }
        public EventType type { get => _type; set => _type = value; }
        public EventType rawType { get; private set; }
        public Vector2 mousePosition { get => GuiState.ToLocal(ScreenMouse); set => ScreenMouse = GuiState.ToScreen(value); }
        public bool shift => (modifiers & EventModifiers.Shift) != 0;
        public bool control => (modifiers & EventModifiers.Control) != 0;
        public bool alt => (modifiers & EventModifiers.Alt) != 0;
        public bool command => (modifiers & EventModifiers.Command) != 0;
        public bool capsLock => (modifiers & EventModifiers.CapsLock) != 0;
        public bool functionKey => keyCode >= KeyCode.UpArrow && keyCode <= KeyCode.F15;
        public bool isMouse => _type <= EventType.MouseDrag || _type == EventType.ContextClick;
        public bool isKey => _type == EventType.KeyDown || _type == EventType.KeyUp;
        public bool isScrollWheel => _type == EventType.ScrollWheel;
        public Event() { ScreenMouse = Input.GuiMouse; }
        public Event(Event other) { _type = other._type; rawType = other.rawType; ScreenMouse = other.ScreenMouse; delta = other.delta; button = other.button; clickCount = other.clickCount; keyCode = other.keyCode; character = other.character; modifiers = other.modifiers; }
        internal Event Typed(EventType t) { _type = rawType = t; return this; }
        public void Use() { if (_type != EventType.Repaint && _type != EventType.Layout) _type = EventType.Used; }
        public EventType GetTypeForControl(int controlID) => _type;
        public static Event KeyboardEvent(string key) => new Event { _type = EventType.KeyDown, keyCode = Input.KeyFromName(key.TrimStart('^', '%', '#', '&')) };
        public override string ToString() => "Event:" + _type;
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
        public override string ToString() => "RectOffset (l:" + left + " r:" + right + " t:" + top + " b:" + bottom + ")";
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Texture2D[] scaledBackgrounds = Array.Empty<Texture2D>();
        public Color textColor = Color.black;
        internal GUIStyleState Copy() => new GUIStyleState { background = background, scaledBackgrounds = (Texture2D[])scaledBackgrounds.Clone(), textColor = textColor };
    }

    public class Font : Object
    {
        public int fontSize;
        public string[] fontNames = Array.Empty<string>();
        public Material material;
        public bool dynamic => true;
        public Font() { }
        public Font(string name) { this.name = name; fontNames = new[] { name }; }
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font(fontname) { fontSize = size };
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) => new Font(fontnames.FirstOrDefault() ?? "") { fontSize = size, fontNames = fontnames };
    }

    public class GUIStyle
    {
        internal const int DefaultFontSize = 14;
        public string name = "";
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState(),
            onNormal = new GUIStyleState(), onHover = new GUIStyleState(), onActive = new GUIStyleState(), onFocused = new GUIStyleState();
        public RectOffset border = new RectOffset(), margin = new RectOffset(), padding = new RectOffset(), overflow = new RectOffset();
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap, richText = true, stretchWidth = true, stretchHeight;
        public TextClipping clipping;
        public ImagePosition imagePosition;
        public Vector2 contentOffset;
        public float fixedWidth, fixedHeight;
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name; normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy(); onActive = other.onActive.Copy(); onFocused = other.onFocused.Copy();
            border = other.border.Copy(); margin = other.margin.Copy(); padding = other.padding.Copy(); overflow = other.overflow.Copy();
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap; richText = other.richText;
            stretchWidth = other.stretchWidth; stretchHeight = other.stretchHeight; clipping = other.clipping; imagePosition = other.imagePosition;
            contentOffset = other.contentOffset; fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
        }
        public static implicit operator GUIStyle(string styleName) => GUI.skin.GetStyle(styleName);
        static readonly GUIStyle s_none = new GUIStyle { name = "none" };
        public static GUIStyle none => s_none;
        public bool isHeightDependantOnWidth => fixedHeight == 0 && wordWrap;

        int Size => fontSize > 0 ? fontSize : font != null && font.fontSize > 0 ? font.fontSize : DefaultFontSize;
        public float lineHeight => (float)Math.Round(Size * 1.3f);
        float CharWidth => Size * 0.55f * (fontStyle == FontStyle.Bold || fontStyle == FontStyle.BoldAndItalic ? 1.1f : 1f);
        string Plain(string text)
        {
            if (string.IsNullOrEmpty(text) || !richText || text.IndexOf('<') < 0) return text ?? "";
            var sb = new StringBuilder(); int i = 0;
            while (i < text.Length)
            {
                int close = text[i] == '<' ? text.IndexOf('>', i) : -1;
                string tag = close > i ? text.Substring(i + 1, close - i - 1).TrimStart('/') : null;
                if (tag != null && (tag.StartsWith("b") || tag.StartsWith("i") || tag.StartsWith("color") || tag.StartsWith("size") || tag.StartsWith("material") || tag.StartsWith("quad")) && tag.Length > 0) { i = close + 1; continue; }
                sb.Append(text[i++]);
            }
            return sb.ToString();
        }
        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = Plain(content?.text).Split('\n');
            float w = lines.Max(l => l.Length) * CharWidth, h = content != null && !string.IsNullOrEmpty(content.text) ? lines.Length * lineHeight : 0;
            if (content?.image != null && imagePosition != ImagePosition.TextOnly) { w += content.image.width; h = Math.Max(h, content.image.height); }
            if (h == 0) h = lineHeight;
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
        public void CalcMinMaxWidth(GUIContent content, out float minWidth, out float maxWidth) { minWidth = maxWidth = CalcSize(content).x; }
        public Vector2 CalcScreenSize(Vector2 contentSize) => new Vector2(contentSize.x + padding.horizontal, contentSize.y + padding.vertical);
        public void Draw(Rect position, GUIContent content, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) => GuiState.Record("Label", position, content?.text, null);
        public void Draw(Rect position, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) => GuiState.Record("Box", position, "", null);
        public void Draw(Rect position, GUIContent content, int controlID, bool on = false) => GuiState.Record("Label", position, content?.text, null);
        public override string ToString() => "GUIStyle '" + name + "'";
    }

    public class GUISettings
    {
        public bool doubleClickSelectsWord = true, tripleClickSelectsLine = true;
        public Color cursorColor = Color.white, selectionColor = new Color(0.24f, 0.49f, 0.91f, 1f);
        public float cursorFlashSpeed = -1f;
    }

    public sealed class GUISkin : ScriptableObject
    {
        public Font font;
        public GUIStyle box, button, toggle, label, textField, textArea, window, horizontalSlider, horizontalSliderThumb, verticalSlider, verticalSliderThumb,
            horizontalScrollbar, horizontalScrollbarThumb, horizontalScrollbarLeftButton, horizontalScrollbarRightButton,
            verticalScrollbar, verticalScrollbarThumb, verticalScrollbarUpButton, verticalScrollbarDownButton, scrollView;
        public GUIStyle[] customStyles = Array.Empty<GUIStyle>();
        public GUISettings settings = new GUISettings();
        public GUISkin()
        {
            box = Style("box", TextAnchor.UpperCenter, new RectOffset(4, 4, 4, 4), 0.1f);
            button = Style("button", TextAnchor.MiddleCenter, new RectOffset(6, 6, 3, 3), 0.25f);
            toggle = Style("toggle", TextAnchor.UpperLeft, new RectOffset(15, 0, 3, 0), 0.25f);
            label = Style("label", TextAnchor.UpperLeft, new RectOffset(3, 3, 2, 2), -1f); label.wordWrap = true;
            textField = Style("textfield", TextAnchor.UpperLeft, new RectOffset(3, 3, 3, 3), 0.05f); textField.clipping = TextClipping.Clip;
            textArea = new GUIStyle(textField) { name = "textarea", wordWrap = true };
            window = Style("window", TextAnchor.UpperCenter, new RectOffset(8, 8, 20, 8), 0.15f);
            horizontalSlider = Style("horizontalslider", TextAnchor.UpperLeft, new RectOffset(-1, -1, 0, 0), 0.2f); horizontalSlider.fixedHeight = 12;
            horizontalSliderThumb = Style("horizontalsliderthumb", TextAnchor.UpperLeft, new RectOffset(7, 7, 0, 0), 0.6f); horizontalSliderThumb.fixedHeight = 12;
            verticalSlider = Style("verticalslider", TextAnchor.UpperLeft, new RectOffset(0, 0, -1, -1), 0.2f); verticalSlider.fixedWidth = 12;
            verticalSliderThumb = Style("verticalsliderthumb", TextAnchor.UpperLeft, new RectOffset(0, 0, 7, 7), 0.6f); verticalSliderThumb.fixedWidth = 12;
            horizontalScrollbar = Style("horizontalscrollbar", TextAnchor.UpperLeft, new RectOffset(), 0.1f); horizontalScrollbar.fixedHeight = 15;
            horizontalScrollbarThumb = Style("horizontalscrollbarthumb", TextAnchor.UpperLeft, new RectOffset(6, 6, 6, 4), 0.4f); horizontalScrollbarThumb.fixedHeight = 13;
            horizontalScrollbarLeftButton = Style("horizontalscrollbarleftbutton", TextAnchor.UpperLeft, new RectOffset(), -1f);
            horizontalScrollbarRightButton = Style("horizontalscrollbarrightbutton", TextAnchor.UpperLeft, new RectOffset(), -1f);
            verticalScrollbar = Style("verticalscrollbar", TextAnchor.UpperLeft, new RectOffset(), 0.1f); verticalScrollbar.fixedWidth = 15;
            verticalScrollbarThumb = Style("verticalscrollbarthumb", TextAnchor.UpperLeft, new RectOffset(6, 6, 6, 6), 0.4f); verticalScrollbarThumb.fixedWidth = 15;
            verticalScrollbarUpButton = Style("verticalscrollbarupbutton", TextAnchor.UpperLeft, new RectOffset(), -1f);
            verticalScrollbarDownButton = Style("verticalscrollbardownbutton", TextAnchor.UpperLeft, new RectOffset(), -1f);
            scrollView = Style("scrollview", TextAnchor.UpperLeft, new RectOffset(), -1f);
        }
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
            foreach (var f in typeof(GUISkin).GetFields()) if (f.FieldType == typeof(GUIStyle) && f.GetValue(this) is GUIStyle s) f.SetValue(k, new GUIStyle(s));
            k.customStyles = customStyles.Select(s => new GUIStyle(s)).ToArray();
            return k;
        }
        IEnumerable<GUIStyle> All() => typeof(GUISkin).GetFields().Where(f => f.FieldType == typeof(GUIStyle)).Select(f => (GUIStyle)f.GetValue(this)).Concat(customStyles).Where(s => s != null);
        public GUIStyle FindStyle(string styleName) => All().FirstOrDefault(s => string.Equals(s.name, styleName, StringComparison.OrdinalIgnoreCase));
        public GUIStyle GetStyle(string styleName) => FindStyle(styleName) ?? GUIStyle.none;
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

    public enum GUILayoutOptionType { FixedWidth, FixedHeight, MinWidth, MaxWidth, MinHeight, MaxHeight, StretchWidth, StretchHeight }
    public sealed class GUILayoutOption
    {
        internal GUILayoutOptionType type; internal float value;
        internal GUILayoutOption(GUILayoutOptionType t, float v) { type = t; value = v; }
    }

    // clip stack, layout groups, control ids and recording shared by GUI and GUILayout
    internal static class GuiState
    {
        internal struct Clip { public Rect Area; public Vector2 Offset; }
        internal sealed class Group { public Rect Area; public bool Horizontal, Natural; public float X, Y, Extent; public int Clips; public GUILayoutOption[] Options; public int ScrollKey = -1; }
        internal static readonly Stack<Clip> Clips = new Stack<Clip>();
        internal static readonly Stack<Group> Groups = new Stack<Group>();
        internal static List<StubControl> Current = new List<StubControl>(), LastRepaint = new List<StubControl>();
        internal static readonly Dictionary<int, string> Names = new Dictionary<int, string>(), LastNames = new Dictionary<int, string>();
        internal static readonly Dictionary<int, float> ScrollHeights = new Dictionary<int, float>();
        internal static int NextId, ScrollCount, HotSlider;
        internal static string NextName, PendingFocus;
        internal static GUISkin DefaultSkin;
        internal static Rect LastRect;

        internal static void Reset()
        {
            Clips.Clear(); Groups.Clear(); Current = new List<StubControl>(); LastRepaint = new List<StubControl>(); Names.Clear(); LastNames.Clear(); ScrollHeights.Clear();
            NextId = 0; NextName = PendingFocus = null; GUIUtility.hotControl = GUIUtility.keyboardControl = 0; DefaultSkin = null; Event.current = null;
        }

        internal static void Pass(EventType type, Event input)
        {
            var e = input ?? new Event();
            e.Typed(type); e.ScreenMouse = Input.GuiMouse; e.modifiers = input?.modifiers ?? Input.Modifiers;
            Current = new List<StubControl>(); Names.Clear(); NextId = 0; ScrollCount = 0;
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
                LastNames.Clear(); foreach (var n in Names) LastNames[n.Key] = n.Value;
            }
            finally { Event.current = null; Clips.Clear(); Groups.Clear(); GUI.matrix = Matrix4x4.identity; }
        }

        static void Begin()
        {
            GUI.skin = null; GUI.color = GUI.backgroundColor = GUI.contentColor = Color.white; GUI.enabled = true; GUI.changed = false; GUI.depth = 0;
            GUI.matrix = Matrix4x4.identity;
            Clips.Clear(); Clips.Push(new Clip { Area = Everywhere });
            Groups.Clear(); Groups.Push(new Group { Area = new Rect(0, 0, Screen.width, Screen.height) });
        }

        static readonly Rect Everywhere = new Rect(-1e6f, -1e6f, 2e6f, 2e6f);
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
            var parent = Clips.Count > 0 ? Clips.Peek().Area : Everywhere;
            var area = Intersect(parent, abs);
            if (area.width < 0 || area.height < 0) area = new Rect(abs.x, abs.y, 0, 0);
            Clips.Push(new Clip { Area = area, Offset = abs.position + contentOffset });
        }
        internal static void PopClip() { if (Clips.Count > 1) Clips.Pop(); }

        internal static bool Hit(Rect local)
        {
            var e = Event.current; if (e == null) return false;
            var v = Visible(local);
            if (v.width <= 0) return false;
            Vector2 p = GUI.matrix.inverse.MultiplyPoint3x4(e.ScreenMouse);
            return v.Contains(p);
        }

        internal static void Record(string kind, Rect local, string text, string state)
        {
            var v = Visible(local);
            if (v.width <= 0 || v.height <= 0) return;
            Vector3 a = GUI.matrix.MultiplyPoint3x4(v.min), b = GUI.matrix.MultiplyPoint3x4(v.max);
            var screen = Intersect(Rect.MinMaxRect(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Max(a.x, b.x), Math.Max(a.y, b.y)), new Rect(0, 0, Screen.width, Screen.height));
            if (screen.width <= 0 || screen.height <= 0) return;
            Current.Add(new StubControl { Kind = kind, Text = text ?? "", State = state, Enabled = GUI.enabled, Rect = screen });
        }
        internal static void Tooltip(Rect r, GUIContent c)
        {
            if (c != null && !string.IsNullOrEmpty(c.tooltip) && Hit(r)) GUI.tooltip = c.tooltip;
        }

        internal static int ControlId(FocusType focus)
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

        internal static bool MouseDownIn(Rect r) { var e = Event.current; return GUI.enabled && e != null && e.type == EventType.MouseDown && e.button == 0 && Hit(r); }

        // GUILayout
        static float Opt(GUILayoutOption[] o, GUILayoutOptionType t, float fallback) { if (o != null) foreach (var x in o) if (x != null && x.type == t) return x.value; return fallback; }
        internal static Rect LayoutRect(Vector2 natural, GUIStyle style, GUILayoutOption[] options, float minHeight = 24f)
        {
            if (Groups.Count == 0) Groups.Push(new Group { Area = new Rect(0, 0, Screen.width, Screen.height) });
            var g = Groups.Peek();
            float w = Opt(options, GUILayoutOptionType.FixedWidth, style != null && style.fixedWidth > 0 ? style.fixedWidth : g.Horizontal || g.Natural ? natural.x : g.Area.xMax - g.X);
            w = Math.Min(Math.Max(w, Opt(options, GUILayoutOptionType.MinWidth, 0)), Opt(options, GUILayoutOptionType.MaxWidth, float.MaxValue));
            float h = Opt(options, GUILayoutOptionType.FixedHeight, style != null && style.fixedHeight > 0 ? style.fixedHeight : Math.Max(minHeight, natural.y));
            h = Math.Min(Math.Max(h, Opt(options, GUILayoutOptionType.MinHeight, 0)), Opt(options, GUILayoutOptionType.MaxHeight, float.MaxValue));
            var r = new Rect(g.X, g.Y, w, h);
            Advance(g, w, h);
            return LastRect = r;
        }
        static void Advance(Group g, float w, float h)
        {
            if (g.Horizontal) { g.X += w + 4f; g.Extent = Math.Max(g.Extent, h); }
            else { g.Y += h + 4f; g.Extent = Math.Max(g.Extent, w); }
        }
        internal static Rect LayoutContentRect(GUIContent content, GUIStyle style, GUILayoutOption[] options)
        {
            var g = Groups.Count > 0 ? Groups.Peek() : null;
            var natural = style.CalcSize(content);
            if (g != null && !g.Horizontal && !g.Natural) natural.y = style.CalcHeight(content, Opt(options, GUILayoutOptionType.FixedWidth, g.Area.xMax - g.X));
            return LayoutRect(natural, style, options);
        }
        internal static void Space(float pixels)
        {
            if (Groups.Count == 0) return;
            var g = Groups.Peek();
            if (g.Horizontal) g.X += pixels; else g.Y += pixels;
        }
        internal static void BeginLayoutGroup(bool horizontal, GUILayoutOption[] options)
        {
            if (Groups.Count == 0) Groups.Push(new Group { Area = new Rect(0, 0, Screen.width, Screen.height) });
            var p = Groups.Peek();
            float w = Opt(options, GUILayoutOptionType.FixedWidth, p.Area.xMax - p.X);
            Groups.Push(new Group { Area = new Rect(p.X, p.Y, w, Opt(options, GUILayoutOptionType.FixedHeight, p.Area.yMax - p.Y)), Horizontal = horizontal, Natural = !horizontal && (p.Horizontal || p.Natural) && Opt(options, GUILayoutOptionType.FixedWidth, -1) < 0, X = p.X, Y = p.Y, Clips = Clips.Count, Options = options });
        }
        internal static void EndLayoutGroup()
        {
            if (Groups.Count < 2) return;
            var g = Groups.Pop(); var p = Groups.Peek();
            float w = g.Horizontal ? g.X - g.Area.x - 4f : g.Natural ? g.Extent : g.Area.width;
            float h = g.Horizontal ? g.Extent : g.Y - g.Area.y - 4f;
            w = Opt(g.Options, GUILayoutOptionType.FixedWidth, Math.Max(0, w)); h = Opt(g.Options, GUILayoutOptionType.FixedHeight, Math.Max(0, h));
            LastRect = new Rect(g.Area.x, g.Area.y, w, h);
            Advance(p, w, h);
        }
        internal static void BeginArea(Rect r)
        {
            PushClip(r, Vector2.zero);
            Groups.Push(new Group { Area = new Rect(0, 0, r.width, r.height), X = 0, Y = 0, Clips = Clips.Count });
        }
        internal static void EndArea() { if (Groups.Count > 1) Groups.Pop(); PopClip(); }
        internal static Vector2 BeginLayoutScroll(Vector2 scroll, GUILayoutOption[] options)
        {
            int key = ScrollCount++;
            var p = Groups.Count > 0 ? Groups.Peek() : null;
            float h = Opt(options, GUILayoutOptionType.FixedHeight, p == null ? Screen.height : p.Area.yMax - p.Y);
            var r = LayoutRect(new Vector2(200, h), null, options, 0);
            ScrollHeights.TryGetValue(key, out float contentH);
            scroll = GUI.BeginScrollView(r, scroll, new Rect(0, 0, r.width - (contentH > r.height ? 16 : 0), contentH));
            Groups.Push(new Group { Area = new Rect(0, 0, r.width - (contentH > r.height ? 16 : 0), float.MaxValue / 4), X = 0, Y = 0, Clips = Clips.Count, ScrollKey = key });
            return scroll;
        }
        internal static void EndLayoutScroll()
        {
            if (Groups.Count > 1 && Groups.Peek().ScrollKey >= 0) { var g = Groups.Pop(); ScrollHeights[g.ScrollKey] = Math.Max(0, g.Y - 4f); }
            GUI.EndScrollView();
        }
    }

    public static class GUIUtility
    {
        public static int hotControl { get; set; }
        public static int keyboardControl { get; set; }
        public static string systemCopyBuffer { get; set; } = "";
        public static bool hasModalWindow => false;
        public static int GetControlID(FocusType focus) => GuiState.ControlId(focus);
        public static int GetControlID(int hint, FocusType focus) => GuiState.ControlId(focus);
        public static int GetControlID(FocusType focus, Rect position) => GuiState.ControlId(focus);
        public static int GetControlID(int hint, FocusType focus, Rect position) => GuiState.ControlId(focus);
        public static int GetControlID(GUIContent contents, FocusType focus) => GuiState.ControlId(focus);
        public static Vector2 ScreenToGUIPoint(Vector2 screenPoint) => GuiState.ToLocal(screenPoint);
        public static Vector2 GUIToScreenPoint(Vector2 guiPoint) => GuiState.ToScreen(guiPoint);
        public static Rect ScreenToGUIRect(Rect r) => new Rect(ScreenToGUIPoint(r.position), r.size);
        public static Rect GUIToScreenRect(Rect r) => new Rect(GUIToScreenPoint(r.position), r.size);
        public static void ExitGUI() => throw new ExitGUIException();
        public static void RotateAroundPivot(float angle, Vector2 pivot) =>
            GUI.matrix = Matrix4x4.Translate(pivot) * Matrix4x4.Rotate(Quaternion.Euler(0, 0, angle)) * Matrix4x4.Translate(-(Vector3)pivot) * GUI.matrix;
        public static void ScaleAroundPivot(Vector2 scale, Vector2 pivot) =>
            GUI.matrix = Matrix4x4.Translate(pivot) * Matrix4x4.Scale(new Vector3(scale.x, scale.y, 1)) * Matrix4x4.Translate(-(Vector3)pivot) * GUI.matrix;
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
        public static string GetNameOfFocusedControl() =>
            GuiState.Names.TryGetValue(GUIUtility.keyboardControl, out var n) || GuiState.LastNames.TryGetValue(GUIUtility.keyboardControl, out n) ? n : "";
        public static void FocusControl(string name)
        {
            if (string.IsNullOrEmpty(name)) { GUIUtility.keyboardControl = 0; GuiState.PendingFocus = null; return; }
            var hit = GuiState.Names.FirstOrDefault(p => p.Value == name);
            if (hit.Value != null) GUIUtility.keyboardControl = hit.Key; else GuiState.PendingFocus = name;
        }
        public static void FocusWindow(int windowID) { }
        public static void UnfocusWindow() { }
        public static void BringWindowToFront(int windowID) { }
        public static void BringWindowToBack(int windowID) { }
        public static void DragWindow() { }
        public static void DragWindow(Rect position) { }

        static GUIContent C(string t) => new GUIContent(t);
        static GUIContent C(Texture t) => new GUIContent(t);

        public static void Label(Rect position, string text) => Label(position, C(text), skin.label);
        public static void Label(Rect position, Texture image) => Label(position, C(image), skin.label);
        public static void Label(Rect position, GUIContent content) => Label(position, content, skin.label);
        public static void Label(Rect position, string text, GUIStyle style) => Label(position, C(text), style);
        public static void Label(Rect position, Texture image, GUIStyle style) => Label(position, C(image), style);
        public static void Label(Rect position, GUIContent content, GUIStyle style) { GuiState.Record("Label", position, content?.text, null); GuiState.Tooltip(position, content); }

        public static void Box(Rect position, string text) => Box(position, C(text), skin.box);
        public static void Box(Rect position, Texture image) => Box(position, C(image), skin.box);
        public static void Box(Rect position, GUIContent content) => Box(position, content, skin.box);
        public static void Box(Rect position, string text, GUIStyle style) => Box(position, C(text), style);
        public static void Box(Rect position, Texture image, GUIStyle style) => Box(position, C(image), style);
        public static void Box(Rect position, GUIContent content, GUIStyle style) { GUIUtility.GetControlID(FocusType.Passive); GuiState.Record("Box", position, content?.text, null); GuiState.Tooltip(position, content); }

        public static bool Button(Rect position, string text) => Button(position, C(text), skin.button);
        public static bool Button(Rect position, Texture image) => Button(position, C(image), skin.button);
        public static bool Button(Rect position, GUIContent content) => Button(position, content, skin.button);
        public static bool Button(Rect position, string text, GUIStyle style) => Button(position, C(text), style);
        public static bool Button(Rect position, Texture image, GUIStyle style) => Button(position, C(image), style);
        public static bool Button(Rect position, GUIContent content, GUIStyle style) => DoButton("Button", position, content);
        public static bool RepeatButton(Rect position, string text) => DoButton("Button", position, C(text));
        public static bool RepeatButton(Rect position, GUIContent content) => DoButton("Button", position, content);
        public static bool RepeatButton(Rect position, string text, GUIStyle style) => DoButton("Button", position, C(text));
        public static bool RepeatButton(Rect position, GUIContent content, GUIStyle style) => DoButton("Button", position, content);
        static bool DoButton(string kind, Rect position, GUIContent content)
        {
            GUIUtility.GetControlID(FocusType.Passive);
            GuiState.Record(kind, position, content?.text, null);
            GuiState.Tooltip(position, content);
            if (!GuiState.MouseDownIn(position)) return false;
            Event.current.Use(); changed = true;
            return true;
        }

        public static bool Toggle(Rect position, bool value, string text) => Toggle(position, value, C(text), skin.toggle);
        public static bool Toggle(Rect position, bool value, Texture image) => Toggle(position, value, C(image), skin.toggle);
        public static bool Toggle(Rect position, bool value, GUIContent content) => Toggle(position, value, content, skin.toggle);
        public static bool Toggle(Rect position, bool value, string text, GUIStyle style) => Toggle(position, value, C(text), style);
        public static bool Toggle(Rect position, bool value, Texture image, GUIStyle style) => Toggle(position, value, C(image), style);
        public static bool Toggle(Rect position, bool value, GUIContent content, GUIStyle style)
        {
            GUIUtility.GetControlID(FocusType.Passive);
            if (GuiState.MouseDownIn(position)) { Event.current.Use(); value = !value; changed = true; }
            GuiState.Record("Toggle", position, content?.text, value ? "on" : "off");
            GuiState.Tooltip(position, content);
            return value;
        }

        public static int Toolbar(Rect position, int selected, string[] texts) => Toolbar(position, selected, texts.Select(C).ToArray(), skin.button);
        public static int Toolbar(Rect position, int selected, GUIContent[] contents) => Toolbar(position, selected, contents, skin.button);
        public static int Toolbar(Rect position, int selected, string[] texts, GUIStyle style) => Toolbar(position, selected, texts.Select(C).ToArray(), style);
        public static int Toolbar(Rect position, int selected, GUIContent[] contents, GUIStyle style) => SelectionGrid(position, selected, contents, Math.Max(1, contents.Length), style);
        public static int SelectionGrid(Rect position, int selected, string[] texts, int xCount) => SelectionGrid(position, selected, texts.Select(C).ToArray(), xCount, skin.button);
        public static int SelectionGrid(Rect position, int selected, GUIContent[] contents, int xCount) => SelectionGrid(position, selected, contents, xCount, skin.button);
        public static int SelectionGrid(Rect position, int selected, string[] texts, int xCount, GUIStyle style) => SelectionGrid(position, selected, texts.Select(C).ToArray(), xCount, style);
        public static int SelectionGrid(Rect position, int selected, GUIContent[] contents, int xCount, GUIStyle style)
        {
            if (contents.Length == 0) return selected;
            xCount = Math.Max(1, xCount); int rows = (contents.Length + xCount - 1) / xCount;
            float w = position.width / xCount, h = position.height / rows;
            for (int i = 0; i < contents.Length; i++)
            {
                var cell = new Rect(position.x + i % xCount * w, position.y + i / xCount * h, w, h);
                GUIUtility.GetControlID(FocusType.Passive);
                GuiState.Record("Button", cell, contents[i]?.text, i == selected ? "on" : null);
                if (GuiState.MouseDownIn(cell)) { Event.current.Use(); if (selected != i) changed = true; selected = i; }
            }
            return selected;
        }

        public static string TextField(Rect position, string text) => DoText("TextField", position, text, -1, false, skin.textField, '\0');
        public static string TextField(Rect position, string text, int maxLength) => DoText("TextField", position, text, maxLength, false, skin.textField, '\0');
        public static string TextField(Rect position, string text, GUIStyle style) => DoText("TextField", position, text, -1, false, style, '\0');
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style) => DoText("TextField", position, text, maxLength, false, style, '\0');
        public static string TextArea(Rect position, string text) => DoText("TextArea", position, text, -1, true, skin.textArea, '\0');
        public static string TextArea(Rect position, string text, int maxLength) => DoText("TextArea", position, text, maxLength, true, skin.textArea, '\0');
        public static string TextArea(Rect position, string text, GUIStyle style) => DoText("TextArea", position, text, -1, true, style, '\0');
        public static string TextArea(Rect position, string text, int maxLength, GUIStyle style) => DoText("TextArea", position, text, maxLength, true, style, '\0');
        public static string PasswordField(Rect position, string password, char maskChar) => DoText("PasswordField", position, password, -1, false, skin.textField, maskChar);
        public static string PasswordField(Rect position, string password, char maskChar, int maxLength) => DoText("PasswordField", position, password, maxLength, false, skin.textField, maskChar);
        public static string PasswordField(Rect position, string password, char maskChar, GUIStyle style) => DoText("PasswordField", position, password, -1, false, style, maskChar);
        public static string PasswordField(Rect position, string password, char maskChar, int maxLength, GUIStyle style) => DoText("PasswordField", position, password, maxLength, false, style, maskChar);
        internal static string DoText(string kind, Rect position, string text, int maxLength, bool multiline, GUIStyle style, char mask)
        {
            int id = GUIUtility.GetControlID(FocusType.Keyboard);
            text ??= "";
            var e = Event.current;
            if (enabled && e != null)
            {
                if (GuiState.MouseDownIn(position)) { GUIUtility.keyboardControl = id; e.Use(); }
                else if (e.type == EventType.KeyDown && GUIUtility.keyboardControl == id)
                {
                    string before = text;
                    if (e.keyCode == KeyCode.Backspace) { if (text.Length > 0) text = text.Substring(0, text.Length - 1); e.Use(); }
                    else if (e.character == '\n' || e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter) { if (multiline) { text += "\n"; e.Use(); } }
                    else if (e.character != '\0' && !char.IsControl(e.character)) { text += e.character; e.Use(); }
                    if (maxLength >= 0 && text.Length > maxLength) text = text.Substring(0, maxLength);
                    if (text != before) changed = true;
                }
            }
            GuiState.Record(kind, position, mask != '\0' ? new string(mask, text.Length) : text, GUIUtility.keyboardControl == id ? "focus" : null);
            return text;
        }

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue) => DoSlider("Slider", position, value, leftValue, rightValue, true);
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb) => DoSlider("Slider", position, value, leftValue, rightValue, true);
        public static float VerticalSlider(Rect position, float value, float topValue, float bottomValue) => DoSlider("Slider", position, value, topValue, bottomValue, false);
        public static float VerticalSlider(Rect position, float value, float topValue, float bottomValue, GUIStyle slider, GUIStyle thumb) => DoSlider("Slider", position, value, topValue, bottomValue, false);
        public static float HorizontalScrollbar(Rect position, float value, float size, float leftValue, float rightValue) => DoSlider("Scrollbar", position, value, leftValue, rightValue - size, true);
        public static float HorizontalScrollbar(Rect position, float value, float size, float leftValue, float rightValue, GUIStyle style) => DoSlider("Scrollbar", position, value, leftValue, rightValue - size, true);
        public static float VerticalScrollbar(Rect position, float value, float size, float topValue, float bottomValue) => DoSlider("Scrollbar", position, value, topValue, bottomValue - size, false);
        public static float VerticalScrollbar(Rect position, float value, float size, float topValue, float bottomValue, GUIStyle style) => DoSlider("Scrollbar", position, value, topValue, bottomValue - size, false);
        static float DoSlider(string kind, Rect position, float value, float start, float end, bool horizontal)
        {
            int id = GUIUtility.GetControlID(FocusType.Passive);
            var e = Event.current;
            if (enabled && e != null)
            {
                bool down = GuiState.MouseDownIn(position), drag = e.type == EventType.MouseDrag && GUIUtility.hotControl == id;
                if (down || drag)
                {
                    var p = e.mousePosition;
                    float t = horizontal ? (p.x - position.x) / Math.Max(1f, position.width) : (p.y - position.y) / Math.Max(1f, position.height);
                    float v = start + (end - start) * Mathf.Clamp01(t);
                    if (v != value) changed = true;
                    value = v; e.Use();
                    if (down) GUIUtility.hotControl = id;
                }
                else if (e.type == EventType.MouseUp && GUIUtility.hotControl == id) { GUIUtility.hotControl = 0; e.Use(); }
            }
            GuiState.Record(kind, position, "", value.ToString("0.###", CultureInfo.InvariantCulture));
            return value;
        }

        public static void DrawTexture(Rect position, Texture image) => DrawTexture(position, image, ScaleMode.StretchToFill);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend = true, float imageAspect = 0f) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, float borderWidth, float borderRadius) => DrawTexture(position, image, scaleMode);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, Vector4 borderWidths, float borderRadius) => DrawTexture(position, image, scaleMode);
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) => DrawTexture(position, image);
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) => DrawTexture(position, image);

        public static void BeginGroup(Rect position) => GuiState.PushClip(position, Vector2.zero);
        public static void BeginGroup(Rect position, string text) => BeginGroup(position);
        public static void BeginGroup(Rect position, GUIStyle style) => BeginGroup(position);
        public static void BeginGroup(Rect position, GUIContent content, GUIStyle style) { if (!string.IsNullOrEmpty(content?.text)) GuiState.Record("Box", position, content.text, null); BeginGroup(position); }
        public static void EndGroup() => GuiState.PopClip();
        public static void BeginClip(Rect position) => GuiState.PushClip(position, Vector2.zero);
        public static void EndClip() => GuiState.PopClip();

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) => BeginScrollView(position, scrollPosition, viewRect, false, false);
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar) => BeginScrollView(position, scrollPosition, viewRect, false, false);
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar) => BeginScrollView(position, scrollPosition, viewRect, alwaysShowHorizontal, alwaysShowVertical);
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, GUIStyle background) => BeginScrollView(position, scrollPosition, viewRect, alwaysShowHorizontal, alwaysShowVertical);
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical)
        {
            GUIUtility.GetControlID(FocusType.Passive);
            var clip = position;
            bool vertical = alwaysShowVertical || viewRect.height > clip.height;
            if (vertical) clip.width -= 16f;
            if (alwaysShowHorizontal || viewRect.width > clip.width) { clip.height -= 16f; if (!vertical && viewRect.height > clip.height) clip.width -= 16f; }
            var e = Event.current;
            if (e != null && e.type == EventType.ScrollWheel && GuiState.Hit(position)) { scrollPosition += e.delta * 20f; e.Use(); }
            scrollPosition.x = Mathf.Clamp(scrollPosition.x, 0, Math.Max(0, viewRect.width - clip.width));
            scrollPosition.y = Mathf.Clamp(scrollPosition.y, 0, Math.Max(0, viewRect.height - clip.height));
            GuiState.Record("ScrollView", position, "", scrollPosition.x.ToString("0", CultureInfo.InvariantCulture) + "," + scrollPosition.y.ToString("0", CultureInfo.InvariantCulture));
            GuiState.PushClip(clip, -scrollPosition - viewRect.position);
            return scrollPosition;
        }
        public static void EndScrollView() => GuiState.PopClip();
        public static void EndScrollView(bool handleScrollWheel) => GuiState.PopClip();

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text) => DoWindow(id, clientRect, func, C(text), skin.window, null);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, Texture image) => DoWindow(id, clientRect, func, C(image), skin.window, null);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent content) => DoWindow(id, clientRect, func, content, skin.window, null);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style) => DoWindow(id, clientRect, func, C(text), style, null);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent title, GUIStyle style) => DoWindow(id, clientRect, func, title, style, null);
        public static Rect ModalWindow(int id, Rect clientRect, WindowFunction func, string text) => DoWindow(id, clientRect, func, C(text), skin.window, null);
        public static Rect ModalWindow(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style) => DoWindow(id, clientRect, func, C(text), style, null);
        internal static Rect DoWindow(int id, Rect clientRect, WindowFunction func, GUIContent title, GUIStyle style, GUILayoutOption[] layout)
        {
            GuiState.Record("Window", clientRect, title?.text, null);
            GuiState.PushClip(clientRect, Vector2.zero);
            var pad = style?.padding ?? new RectOffset();
            GuiState.Groups.Push(new GuiState.Group { Area = new Rect(pad.left, pad.top, clientRect.width - pad.horizontal, clientRect.height - pad.vertical), X = pad.left, Y = pad.top, Clips = GuiState.Clips.Count });
            var saveEnabled = enabled; var saveColor = color;
            try { func?.Invoke(id); }
            finally
            {
                while (GuiState.Groups.Count > 1 && GuiState.Groups.Peek().Clips >= GuiState.Clips.Count) GuiState.Groups.Pop();
                GuiState.PopClip(); enabled = saveEnabled; color = saveColor;
            }
            if (GuiState.MouseDownIn(clientRect)) Event.current.Use();
            return clientRect;
        }
    }

    public static class GUILayout
    {
        static GUIContent C(string t) => new GUIContent(t);
        static GUIContent C(Texture t) => new GUIContent(t);
        public static GUILayoutOption Width(float width) => new GUILayoutOption(GUILayoutOptionType.FixedWidth, width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption(GUILayoutOptionType.FixedHeight, height);
        public static GUILayoutOption MinWidth(float v) => new GUILayoutOption(GUILayoutOptionType.MinWidth, v);
        public static GUILayoutOption MaxWidth(float v) => new GUILayoutOption(GUILayoutOptionType.MaxWidth, v);
        public static GUILayoutOption MinHeight(float v) => new GUILayoutOption(GUILayoutOptionType.MinHeight, v);
        public static GUILayoutOption MaxHeight(float v) => new GUILayoutOption(GUILayoutOptionType.MaxHeight, v);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption(GUILayoutOptionType.StretchWidth, expand ? 1 : 0);
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption(GUILayoutOptionType.StretchHeight, expand ? 1 : 0);

        public static void Label(string text, params GUILayoutOption[] options) => Label(C(text), GUI.skin.label, options);
        public static void Label(Texture image, params GUILayoutOption[] options) => Label(C(image), GUI.skin.label, options);
        public static void Label(GUIContent content, params GUILayoutOption[] options) => Label(content, GUI.skin.label, options);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => Label(C(text), style, options);
        public static void Label(Texture image, GUIStyle style, params GUILayoutOption[] options) => Label(C(image), style, options);
        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUI.Label(GuiState.LayoutContentRect(content, style, options), content, style);

        public static void Box(string text, params GUILayoutOption[] options) => Box(C(text), GUI.skin.box, options);
        public static void Box(GUIContent content, params GUILayoutOption[] options) => Box(content, GUI.skin.box, options);
        public static void Box(string text, GUIStyle style, params GUILayoutOption[] options) => Box(C(text), style, options);
        public static void Box(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUI.Box(GuiState.LayoutContentRect(content, style, options), content, style);

        public static bool Button(string text, params GUILayoutOption[] options) => Button(C(text), GUI.skin.button, options);
        public static bool Button(Texture image, params GUILayoutOption[] options) => Button(C(image), GUI.skin.button, options);
        public static bool Button(GUIContent content, params GUILayoutOption[] options) => Button(content, GUI.skin.button, options);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => Button(C(text), style, options);
        public static bool Button(Texture image, GUIStyle style, params GUILayoutOption[] options) => Button(C(image), style, options);
        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUI.Button(GuiState.LayoutContentRect(content, style, options), content, style);
        public static bool RepeatButton(string text, params GUILayoutOption[] options) => Button(C(text), GUI.skin.button, options);
        public static bool RepeatButton(string text, GUIStyle style, params GUILayoutOption[] options) => Button(C(text), style, options);

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => Toggle(value, C(text), GUI.skin.toggle, options);
        public static bool Toggle(bool value, GUIContent content, params GUILayoutOption[] options) => Toggle(value, content, GUI.skin.toggle, options);
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) => Toggle(value, C(text), style, options);
        public static bool Toggle(bool value, GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUI.Toggle(GuiState.LayoutContentRect(content, style, options), value, content, style);

        public static string TextField(string text, params GUILayoutOption[] options) => TextField(text, -1, GUI.skin.textField, options);
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) => TextField(text, maxLength, GUI.skin.textField, options);
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) => TextField(text, -1, style, options);
        public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options) =>
            GUI.DoText("TextField", GuiState.LayoutRect(style.CalcSize(C(text)), style, options), text, maxLength, false, style, '\0');
        public static string TextArea(string text, params GUILayoutOption[] options) => TextArea(text, -1, GUI.skin.textArea, options);
        public static string TextArea(string text, GUIStyle style, params GUILayoutOption[] options) => TextArea(text, -1, style, options);
        public static string TextArea(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options) =>
            GUI.DoText("TextArea", GuiState.LayoutContentRect(C(text), style, options), text, maxLength, true, style, '\0');
        public static string PasswordField(string password, char maskChar, params GUILayoutOption[] options) =>
            GUI.DoText("PasswordField", GuiState.LayoutRect(GUI.skin.textField.CalcSize(C(password)), GUI.skin.textField, options), password, -1, false, GUI.skin.textField, maskChar);

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) =>
            GUI.HorizontalSlider(GuiState.LayoutRect(new Vector2(100, 16), GUI.skin.horizontalSlider, options), value, leftValue, rightValue);
        public static float HorizontalSlider(float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb, params GUILayoutOption[] options) =>
            GUI.HorizontalSlider(GuiState.LayoutRect(new Vector2(100, 16), slider, options), value, leftValue, rightValue);

        public static int Toolbar(int selected, string[] texts, params GUILayoutOption[] options) => Toolbar(selected, texts, GUI.skin.button, options);
        public static int Toolbar(int selected, string[] texts, GUIStyle style, params GUILayoutOption[] options)
        {
            var contents = texts.Select(C).ToArray();
            float w = contents.Sum(c => style.CalcSize(c).x);
            return GUI.Toolbar(GuiState.LayoutRect(new Vector2(w, 24), style, options), selected, contents, style);
        }
        public static int SelectionGrid(int selected, string[] texts, int xCount, params GUILayoutOption[] options) => SelectionGrid(selected, texts, xCount, GUI.skin.button, options);
        public static int SelectionGrid(int selected, string[] texts, int xCount, GUIStyle style, params GUILayoutOption[] options)
        {
            int rows = (texts.Length + Math.Max(1, xCount) - 1) / Math.Max(1, xCount);
            return GUI.SelectionGrid(GuiState.LayoutRect(new Vector2(100 * xCount, rows * 28), style, options, rows * 28), selected, texts, xCount, style);
        }

        public static void Space(float pixels) => GuiState.Space(pixels);
        public static void FlexibleSpace() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) => GuiState.BeginLayoutGroup(true, options);
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) => GuiState.BeginLayoutGroup(true, options);
        public static void BeginHorizontal(string text, GUIStyle style, params GUILayoutOption[] options) => GuiState.BeginLayoutGroup(true, options);
        public static void EndHorizontal() => GuiState.EndLayoutGroup();
        public static void BeginVertical(params GUILayoutOption[] options) => GuiState.BeginLayoutGroup(false, options);
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) => GuiState.BeginLayoutGroup(false, options);
        public static void BeginVertical(string text, GUIStyle style, params GUILayoutOption[] options) => GuiState.BeginLayoutGroup(false, options);
        public static void EndVertical() => GuiState.EndLayoutGroup();
        public static void BeginArea(Rect screenRect) => GuiState.BeginArea(screenRect);
        public static void BeginArea(Rect screenRect, string text) => GuiState.BeginArea(screenRect);
        public static void BeginArea(Rect screenRect, GUIStyle style) => GuiState.BeginArea(screenRect);
        public static void BeginArea(Rect screenRect, GUIContent content, GUIStyle style) => GuiState.BeginArea(screenRect);
        public static void EndArea() => GuiState.EndArea();
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => GuiState.BeginLayoutScroll(scrollPosition, options);
        public static Vector2 BeginScrollView(Vector2 scrollPosition, GUIStyle style, params GUILayoutOption[] options) => GuiState.BeginLayoutScroll(scrollPosition, options);
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, params GUILayoutOption[] options) => GuiState.BeginLayoutScroll(scrollPosition, options);
        public static Vector2 BeginScrollView(Vector2 scrollPosition, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, params GUILayoutOption[] options) => GuiState.BeginLayoutScroll(scrollPosition, options);
        public static void EndScrollView() => GuiState.EndLayoutScroll();
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options) => GUI.DoWindow(id, screenRect, func, C(text), GUI.skin.window, options);
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, GUIContent content, params GUILayoutOption[] options) => GUI.DoWindow(id, screenRect, func, content, GUI.skin.window, options);
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, GUIStyle style, params GUILayoutOption[] options) => GUI.DoWindow(id, screenRect, func, C(text), style, options);
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUI.DoWindow(id, screenRect, func, content, style, options);
    }

    public static class GUILayoutUtility
    {
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => GuiState.LayoutRect(new Vector2(width, height), null, options, 0);
        public static Rect GetRect(float width, float height, GUIStyle style, params GUILayoutOption[] options) => GuiState.LayoutRect(new Vector2(width, height), style, options, 0);
        public static Rect GetRect(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GuiState.LayoutContentRect(content, style, options);
        public static Rect GetLastRect() => GuiState.LastRect;
    }
}
