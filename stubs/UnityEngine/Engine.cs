// Stand-in for the Unity engine: the frame driver that a host or a test uses instead of the engine's player loop, and
// Time, Input, KeyCode, Cursor, Screen, Application, Debug, Resources.
//
// UnityEngine.StubEngine API:
//   Reset()                     unload the scene as the engine does: every game object is destroyed at once (OnDisable,
//                               OnDestroy; an exception there is logged), every other object is dropped (all compare equal
//                               to null); behaviours, invokes, coroutines, input, time, GUI focus, Physics.StubRaycasters
//                               are cleared; screen back to 1920x1080
//                               (Screen.SetResolution(w, h, true) changes it).
//   Frame(float dt = 1/60)      one frame: Time advances (deltaTime = dt * timeScale); queued input is applied; Start() of
//                               behaviours that have not started; Update() of every live enabled MonoBehaviour whose game
//                               object is activeInHierarchy (creation order); due Invoke/InvokeRepeating calls; coroutines
//                               (yield null or any other value = next frame, WaitForSeconds on Time.time, a nested
//                               IEnumerator runs at once, a Coroutine is awaited); LateUpdate();
//                               OnGUI() passes: Layout, then one pass per input event of the frame (KeyDown/KeyUp,
//                               MouseDown/MouseUp, ScrollWheel), then Repaint; then Destroy() processing (OnDisable,
//                               OnDestroy) and the one-frame input (GetKeyDown/Up, button down/up, scroll, typed text) ends.
//                               Exceptions thrown by a behaviour's Start/Update/LateUpdate/OnGUI propagate to the caller
//                               after the end-of-frame work (GUIUtility.ExitGUI is caught per OnGUI call as the engine does).
//   PressKey(KeyCode k)         = HoldKey(k, 1)
//   HoldKey(KeyCode k, int n)   from the next frame the key is held n frames: GetKeyDown and a KeyDown event (keyCode,
//                               character '\0', modifiers from the keys held) on the first, GetKey while held, GetKeyUp and
//                               a KeyUp event on the frame after the last. Press modifiers in the same frame for "ctrl+z".
//   MoveMouse(float x, float y) GUI coordinates (top-left origin), at once; Input.mousePosition = (x, Screen.height - y);
//                               the move feeds GetAxis("Mouse X"/"Mouse Y") = pixel delta * 0.1 for the next frame.
//   Click(float x, float y, int button = 0)
//                               next frame: mouse moved there, GetMouseButtonDown(button), a MouseDown event in OnGUI
//                               (buttons, toggles, sliders and text-field focus react to MouseDown); the frame after: the
//                               button is released (GetMouseButtonUp, a MouseUp event).
//   Drag(float x0, float y0, float x1, float y1)
//                               next frame: MouseDown at (x0, y0) as Click; the frame after: the mouse moves to (x1, y1)
//                               with a MouseDrag event (delta = the move); the frame after that: MouseUp there.
//   Scroll(float x, float y, float delta)
//                               next frame: mouse there, Input.mouseScrollDelta.y = delta and a ScrollWheel event
//                               (Event.delta.y = -delta * 3; a GUI scroll view under the mouse scrolls 20 px per line).
//   Type(string text)           next frame: one KeyDown event per character (keyCode None, character c; '\n' comes as
//                               keyCode Return) that the focused text field inserts; Input.inputString = text.
//   NewPrefab(string name) / MarkPrefab(GameObject go)
//                               a prefab asset: no messages, not in FindObjectsOfType or physics; Instantiate makes live copies.
//   LastRepaint                 IReadOnlyList<StubControl> {Kind, Text, Rect (absolute screen rect, clipped), Enabled, State}
//                               recorded by the last Repaint pass (see Gui.cs for the kinds).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class StubEngine
    {
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        internal static readonly List<(float At, Object Target)> PendingDestroy = new List<(float, Object)>();
        internal sealed class InvokeEntry { internal MonoBehaviour Target; internal string Method; internal float Due, Repeat; }
        internal static readonly List<InvokeEntry> Invokes = new List<InvokeEntry>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        static readonly Dictionary<KeyCode, int> s_pressQueue = new Dictionary<KeyCode, int>(), s_heldFrames = new Dictionary<KeyCode, int>();
        static readonly HashSet<KeyCode> s_releaseNext = new HashSet<KeyCode>();
        static readonly List<Event> s_queuedEvents = new List<Event>();
        static readonly List<Event> s_frameEvents = new List<Event>();
        static readonly List<(int Frame, Action Act)> s_later = new List<(int, Action)>();
        static string s_typed = "";
        static Vector2 s_scroll;

        public static IReadOnlyList<StubControl> LastRepaint => GuiState.LastRepaint;

        public static void Reset()
        {
            foreach (var o in Object.Live.ToArray())
                if (o is GameObject g && g.transform.parent == null)
                    try { Object.DestroyNow(g); } catch (Exception e) { Debug.LogException(e); }
            foreach (var o in Object.Live.ToArray()) o._destroyed = true;
            Object.Live.Clear(); Behaviours.Clear(); PendingDestroy.Clear(); Invokes.Clear(); Coroutines.Clear();
            s_pressQueue.Clear(); s_heldFrames.Clear(); s_later.Clear(); s_releaseNext.Clear(); s_queuedEvents.Clear(); s_frameEvents.Clear(); s_typed = ""; s_scroll = Vector2.zero;
            Input.Held.Clear(); Input.Down.Clear(); Input.Up.Clear(); Input.GuiMouse = Vector2.zero; Input.MouseDelta = Vector2.zero; Input.PendingDelta = Vector2.zero;
            Input.Scroll = Vector2.zero; Input.Typed = "";
            Time.Reset(); Screen.SetResolution(1920, 1080, true); Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
            Physics.StubRaycasters.Clear(); Random.InitState(12345); GuiState.Reset(); Application.isFocused = true;
        }

        public static GameObject NewPrefab(string name) { var go = new GameObject(name); go._stubAsset = true; return go; }
        public static void MarkPrefab(GameObject go) { if (go.activeInHierarchy) go.Activate(false); go._stubAsset = true; }

        public static void PressKey(KeyCode k) => HoldKey(k, 1);
        public static void HoldKey(KeyCode k, int frames) => s_pressQueue[k] = Math.Max(1, frames);
        public static void MoveMouse(float x, float y) { var p = new Vector2(x, y); Input.PendingDelta += p - Input.GuiMouse; Input.GuiMouse = p; }
        public static void Click(float x, float y, int button = 0)
        {
            MoveMouse(x, y);
            s_pressQueue[KeyCode.Mouse0 + button] = 1;
        }
        public static void Drag(float x0, float y0, float x1, float y1)
        {
            MoveMouse(x0, y0);
            s_pressQueue[KeyCode.Mouse0] = 2;
            s_later.Add((Time.frameCount + 2, () =>
            {
                var d = new Vector2(x1, y1) - Input.GuiMouse; MoveMouse(x1, y1);
                s_queuedEvents.Add(new Event { type = EventType.MouseDrag, delta = d });
            }));
        }
        public static void Scroll(float x, float y, float delta)
        {
            MoveMouse(x, y); s_scroll.y += delta;
            s_queuedEvents.Add(new Event { type = EventType.ScrollWheel, delta = new Vector2(0, -delta * 3f) });
        }
        public static void Type(string text)
        {
            s_typed += text;
            foreach (char c in text)
                s_queuedEvents.Add(new Event { type = EventType.KeyDown, keyCode = c == '\n' ? KeyCode.Return : KeyCode.None, character = c });
        }

        public static void Frame(float dt = 1f / 60f)
        {
            Time.Advance(dt);
            BeginInput();
            try
            {
                foreach (var b in Behaviours.ToArray())
                    if (!b._stubStarted && Runs(b)) { b._stubStarted = true; if (b.Send("Start") is IEnumerator e) b.StartCoroutine(e); }
                foreach (var b in Behaviours.ToArray()) if (b._stubStarted && Runs(b)) b.Send("Update");
                RunInvokes();
                RunCoroutines();
                foreach (var b in Behaviours.ToArray()) if (b._stubStarted && Runs(b)) b.Send("LateUpdate");
                RunGui();
            }
            finally
            {
                EndOfFrame();
                EndInput();
            }
        }

        static bool Runs(MonoBehaviour b) => !b._destroyed && b._stubAwoken && b._enabled && b.gameObject.activeInHierarchy;

        static void BeginInput()
        {
            Input.Down.Clear(); Input.Up.Clear(); s_frameEvents.Clear();
            foreach (var l in s_later.Where(l => l.Frame <= Time.frameCount).ToList()) { s_later.Remove(l); l.Act(); }
            Input.MouseDelta = Input.PendingDelta; Input.PendingDelta = Vector2.zero;
            foreach (var k in s_releaseNext)
            {
                Input.Held.Remove(k); Input.Up.Add(k);
                s_frameEvents.Add(k >= KeyCode.Mouse0 && k <= KeyCode.Mouse6 ? new Event { type = EventType.MouseUp, button = k - KeyCode.Mouse0, clickCount = 1 } : new Event { type = EventType.KeyUp, keyCode = k });
            }
            s_releaseNext.Clear();
            foreach (var p in s_pressQueue)
            {
                Input.Held.Add(p.Key); Input.Down.Add(p.Key); s_heldFrames[p.Key] = p.Value;
            }
            foreach (var p in s_pressQueue)
                s_frameEvents.Add(p.Key >= KeyCode.Mouse0 && p.Key <= KeyCode.Mouse6 ? new Event { type = EventType.MouseDown, button = p.Key - KeyCode.Mouse0, clickCount = 1 } : new Event { type = EventType.KeyDown, keyCode = p.Key });
            s_pressQueue.Clear();
            s_frameEvents.AddRange(s_queuedEvents); s_queuedEvents.Clear();
            Input.Typed = s_typed; s_typed = ""; Input.Scroll = s_scroll; s_scroll = Vector2.zero;
            foreach (var e in s_frameEvents) { e.ScreenMouse = Input.GuiMouse; e.modifiers = Input.Modifiers; }
        }

        static void EndInput()
        {
            foreach (var k in s_heldFrames.Keys.ToArray())
                if (--s_heldFrames[k] <= 0) { s_heldFrames.Remove(k); s_releaseNext.Add(k); }
            Input.Down.Clear(); Input.Up.Clear(); Input.Typed = ""; Input.Scroll = Vector2.zero; Input.MouseDelta = Vector2.zero;
        }

        static void RunInvokes()
        {
            foreach (var i in Invokes.OrderBy(i => i.Due).ToArray())
            {
                if (!Invokes.Contains(i) || i.Due > Time.time) continue;
                if (i.Target == null) { Invokes.Remove(i); continue; }
                if (i.Repeat > 0) i.Due += i.Repeat; else Invokes.Remove(i);
                if (i.Target.gameObject.activeInHierarchy) i.Target.Send(i.Method);
            }
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!owner.gameObject.activeInHierarchy) { Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!"); return null; }
            var co = new Coroutine { Owner = owner, Root = routine };
            co.Stack.Push(routine);
            Coroutines.Add(co);
            Step(co);
            return co;
        }

        static void RunCoroutines()
        {
            foreach (var co in Coroutines.ToArray())
            {
                if (co.Done || co.LastStep == Time.frameCount) continue;
                if (co.Owner == null) { co.Stop(); continue; }
                if (Time.time < co.WaitUntilTime || (co.WaitFor != null && !co.WaitFor.Done)) continue;
                co.WaitFor = null; co.WaitUntilTime = float.NegativeInfinity;
                Step(co);
            }
        }

        static void Step(Coroutine co)
        {
            co.LastStep = Time.frameCount;
            while (!co.Done)
            {
                if (co.Stack.Count == 0) { co.Stop(); return; }
                var top = co.Stack.Peek();
                if (!top.MoveNext()) { co.Stack.Pop(); continue; }
                switch (top.Current)
                {
                    case WaitForSeconds w: co.WaitUntilTime = Time.time + w.Seconds; return;
                    case Coroutine c: if (!c.Done) { co.WaitFor = c; return; } break;
                    case IEnumerator e: co.Stack.Push(e); break;
                    default: return;
                }
            }
        }

        static void RunGui()
        {
            GuiState.Pass(EventType.Layout, null);
            foreach (var e in s_frameEvents) GuiState.Pass(e.type, e);
            GuiState.Pass(EventType.Repaint, null);
        }
        internal static IEnumerable<MonoBehaviour> GuiBehaviours() =>
            Behaviours.ToArray().Where(b => Runs(b) && Method(b.GetType(), "OnGUI", 0) != null);

        static void EndOfFrame()
        {
            while (true)
            {
                var due = PendingDestroy.Where(p => p.At <= Time.time).ToList();
                if (due.Count == 0) break;
                PendingDestroy.RemoveAll(p => p.At <= Time.time);
                foreach (var p in due) Object.DestroyNow(p.Target);
            }
            Behaviours.RemoveAll(b => b._destroyed);
            Invokes.RemoveAll(i => i.Target._destroyed);
            foreach (var co in Coroutines.ToArray()) if (co.Owner._destroyed) co.Stop();
        }

        static readonly Dictionary<(Type, string, int), MethodInfo> s_methods = new Dictionary<(Type, string, int), MethodInfo>();
        internal static MethodInfo Method(Type type, string name, int args)
        {
            if (s_methods.TryGetValue((type, name, args), out var m)) return m;
            for (var t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                     .FirstOrDefault(x => x.Name == name && x.GetParameters().Length == args);
            return s_methods[(type, name, args)] = m;
        }
        internal static object Call(Object target, string name, object arg)
        {
            var m = arg != null ? Method(target.GetType(), name, 1) ?? Method(target.GetType(), name, 0) : Method(target.GetType(), name, 0);
            if (m == null) return null;
            return m.Invoke(target, BindingFlags.DoNotWrapExceptions, null, m.GetParameters().Length == 1 ? new[] { arg } : null, null);
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;
        internal static void Advance(float dt)
        {
            frameCount++; unscaledDeltaTime = dt; deltaTime = Math.Min(dt, maximumDeltaTime) * timeScale;
            time += deltaTime; unscaledTime += dt; realtimeSinceStartup += dt;
        }
        internal static void Reset() { time = deltaTime = unscaledTime = unscaledDeltaTime = realtimeSinceStartup = 0; frameCount = 0; timeScale = 1f; fixedDeltaTime = 0.02f; }
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>(), Down = new HashSet<KeyCode>(), Up = new HashSet<KeyCode>();
        internal static Vector2 GuiMouse, MouseDelta, PendingDelta, Scroll;
        internal static string Typed = "";
        internal static EventModifiers Modifiers =>
            (GetKey(KeyCode.LeftShift) || GetKey(KeyCode.RightShift) ? EventModifiers.Shift : 0) |
            (GetKey(KeyCode.LeftControl) || GetKey(KeyCode.RightControl) ? EventModifiers.Control : 0) |
            (GetKey(KeyCode.LeftAlt) || GetKey(KeyCode.RightAlt) ? EventModifiers.Alt : 0);

        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => Up.Contains(key);
        public static bool GetKey(string name) => GetKey(KeyFromName(name));
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);
        public static Vector3 mousePosition => new Vector3(GuiMouse.x, Screen.height - GuiMouse.y, 0f);
        public static Vector2 mouseScrollDelta => Scroll;
        public static bool anyKey => Held.Count > 0;
        public static string inputString => Typed;
        public static float GetAxis(string axisName)
        {
            switch (axisName)
            {
                case "Horizontal": return (GetKey(KeyCode.D) || GetKey(KeyCode.RightArrow) ? 1f : 0f) - (GetKey(KeyCode.A) || GetKey(KeyCode.LeftArrow) ? 1f : 0f);
                case "Vertical": return (GetKey(KeyCode.W) || GetKey(KeyCode.UpArrow) ? 1f : 0f) - (GetKey(KeyCode.S) || GetKey(KeyCode.DownArrow) ? 1f : 0f);
                case "Mouse X": return MouseDelta.x * 0.1f;
                case "Mouse Y": return -MouseDelta.y * 0.1f;
                case "Mouse ScrollWheel": return Scroll.y * 0.1f;
                default: throw new ArgumentException("Input Axis " + axisName + " is not setup.");
            }
        }
        internal static KeyCode KeyFromName(string name)
        {
            string n = name.Replace(" ", "");
            switch (n.ToLowerInvariant()) { case "enter": return KeyCode.Return; case "ctrl": case "leftctrl": return KeyCode.LeftControl; case "rightctrl": return KeyCode.RightControl; case "esc": return KeyCode.Escape; case "up": return KeyCode.UpArrow; case "down": return KeyCode.DownArrow; case "left": return KeyCode.LeftArrow; case "right": return KeyCode.RightArrow; }
            if (n.Length == 1 && char.IsDigit(n[0])) return KeyCode.Alpha0 + (n[0] - '0');
            if (Enum.TryParse(n, true, out KeyCode k)) return k;
            throw new ArgumentException("Input Key named: " + name + " is unknown");
        }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39, LeftParen = 40, RightParen = 41,
        Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126, Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide = 267, KeypadMultiply = 268, KeypadMinus = 269, KeypadPlus = 270, KeypadEnter = 271, KeypadEquals = 272,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Insert = 277, Home = 278, End = 279, PageUp = 280, PageDown = 281,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock = 301, ScrollLock = 302, RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306,
        RightAlt = 307, LeftAlt = 308, RightCommand = 309, RightApple = 309, LeftCommand = 310, LeftApple = 310, LeftWindows = 311, RightWindows = 312,
        AltGr = 313, Help = 315, Print = 316, SysReq = 317, Break = 318, Menu = 319,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
        JoystickButton0 = 330, JoystickButton1, JoystickButton2, JoystickButton3, JoystickButton4, JoystickButton5, JoystickButton6, JoystickButton7,
    }

    public enum CursorLockMode { None, Locked, Confined }
    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static void SetResolution(int w, int h, bool fullscreen) { width = w; height = h; }
    }

    public static class Application
    {
        public static bool isFocused { get; set; } = true;
    }

    public static class Debug
    {
        static void Write(string level, object message) => System.Console.WriteLine("[" + level + "] " + message);
        public static void Log(object message) => Write("Log", message);
        public static void LogWarning(object message) => Write("Warning", message);
        public static void LogError(object message) => Write("Error", message);
        public static void LogException(Exception e) => Write("Exception", e);
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().Where(o => !o._destroyed).ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.Live.Where(o => type.IsInstanceOfType(o) && !o._destroyed).ToArray();
    }
}

namespace UnityEngine.SceneManagement
{
    // the plug-in imports this namespace and uses nothing from it
    public struct Scene { }
}
