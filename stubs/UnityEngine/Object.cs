// Stand-in for the Unity engine: the object model (Object, GameObject, Component, Transform, Behaviour, MonoBehaviour).
// Rules kept from the engine:
// - a destroyed Object compares equal to null (==, !=, implicit bool); Destroy takes effect at the end of the frame
//   (StubEngine.Frame), DestroyImmediate at once; OnDisable/OnDestroy run then.
// - AddComponent runs Awake and OnEnable at once when the game object is active in the hierarchy (otherwise on activation).
// - Instantiate clones a game object with its children and components. Component fields are copied as the engine's
//   serializer would: public or [SerializeField] fields (all fields of engine stand-in components); arrays, lists and
//   plain classes (not System types) copied deeply, references into the cloned hierarchy remapped; other fields keep
//   the values the component's constructor gives. Awake/OnEnable then run on the clone.
// - Prefabs: StubEngine.NewPrefab/MarkPrefab make a game object an asset: not active in the hierarchy (no messages, no
//   physics, not found by FindObjectsOfType), found by Resources.FindObjectsOfTypeAll; its clones are live objects.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates the engine's object model in memory. Every Object is added to a shared Live list,
    /// which the finds and clones read from, and a destroyed flag drives the null comparisons. Game
    /// objects own component lists, and transforms link parent and child lists. Awake, OnEnable,
    /// OnDisable and OnDestroy are sent through StubEngine whenever a change to activation,
    /// enabling, adding or destroying calls for them.
    /// </summary>
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum Space { World, Self }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }

    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        static int s_nextId;
        internal int _id = ++s_nextId;
        internal bool _destroyed;
        string _name = "";
        public HideFlags hideFlags;

        public Object() { Live.Add(this); }
        /// <summary>
        /// Reading the name of a destroyed object still returns the stored name in this stub,
        /// unlike Unity, which throws a MissingReferenceException when a member of a destroyed
        /// object is accessed.
        /// </summary>
        public virtual string name { get => _name; set => _name = value ?? ""; }
        public int GetInstanceID() => _id;
        public override int GetHashCode() => _id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && _destroyed;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        static bool Dead(Object o) => ReferenceEquals(o, null) || o._destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (Dead(obj)) return;
            StubEngine.PendingDestroy.Add((Time.time + Math.Max(0f, t), obj));
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// The allowDestroyingAssets argument is ignored, so a prefab made with StubEngine is
        /// destroyed at once like any live object, unlike Unity, which refuses to destroy an asset
        /// unless this argument is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => DestroyNow(obj);

        internal static void DestroyNow(Object obj)
        {
            if (Dead(obj)) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform._children.ToArray()) DestroyNow(child.gameObject);
                bool active = go.activeInHierarchy;
                foreach (var c in go._components.ToArray()) c.DestroyComponent(active);
                if (go.transform._parent != null) go.transform._parent._children.Remove(go.transform);
            }
            else if (obj is Transform) return;
            else if (obj is Component comp) { comp.DestroyComponent(comp.gameObject != null && comp.gameObject.activeInHierarchy); comp.gameObject?._components.Remove(comp); return; }
            obj.MarkDestroyed();
        }
        internal void MarkDestroyed() { _destroyed = true; Live.Remove(this); }

        // member-wise copy for assets (materials, meshes, textures, skins); game objects are cloned by CloneTree
        protected internal virtual Object StubClone() { var o = (Object)MemberwiseClone(); o._id = ++s_nextId; o._destroyed = false; Live.Add(o); return o; }

        public static Object Instantiate(Object original) => Clone(original, null, false, null);
        public static Object Instantiate(Object original, Transform parent) => Clone(original, parent, false, null);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => Clone(original, parent, instantiateInWorldSpace, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Clone(original, null, true, (position, rotation));
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => Clone(original, parent, true, (position, rotation));
        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, true, (position, rotation));
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Clone(original, parent, true, (position, rotation));

        static Object Clone(Object original, Transform parent, bool worldStays, (Vector3 p, Quaternion r)? pose)
        {
            if (Dead(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject src = original is GameObject g ? g : original is Component c ? c.gameObject : null;
            // Non-GameObject originals such as a ScriptableObject are copied member-wise here, so
            // the clone shares its arrays, lists and class instances with the original, unlike
            // Unity, which clones them through serialization and gives the clone its own copies.
            if (src == null) { var copy = original.StubClone(); copy.name = original.name + "(Clone)"; return copy; }
            var map = new Dictionary<Object, Object>();
            var root = CloneTree(src, map);
            root.name = src.name + "(Clone)";
            Transform st = src.transform, rt = root.transform;
            if (parent != null) rt.SetParent(parent, false);
            if (pose.HasValue) rt.SetPositionAndRotation(pose.Value.p, pose.Value.r);
            else if (worldStays && parent != null) { rt.position = st.position; rt.rotation = st.rotation; }
            var seen = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            foreach (var pair in map.ToArray()) if (pair.Key is Component from && !(from is Transform)) CopyFields(from, pair.Value, map, seen, true);
            if (root.activeInHierarchy) root.Activate(true);
            return original is GameObject ? root : map[original];
        }

        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name) { layer = src.layer, tag = src.tag, hideFlags = src.hideFlags };
            go._active = src._active;
            map[src] = go; map[src.transform] = go.transform;
            Transform st = src.transform, t = go.transform;
            t._localPosition = st._localPosition; t._localRotation = st._localRotation; t._localScale = st._localScale;
            foreach (var c in src._components)
            {
                if (c is Transform || c._destroyed) continue;
                var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                nc._gameObject = go; go._components.Add(nc); map[c] = nc;
            }
            foreach (var child in st._children)
            {
                var cg = CloneTree(child.gameObject, map);
                cg.transform._parent = t; t._children.Add(cg.transform);
            }
            return go;
        }

        static readonly object Skip = new object();
        static void CopyFields(object from, object to, Dictionary<Object, Object> map, Dictionary<object, object> seen, bool isComponent)
        {
            for (var type = from.GetType(); type != null && type != typeof(Component) && type != typeof(object); type = type.BaseType)
            {
                bool engine = type.Namespace == "UnityEngine";
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized || (f.IsInitOnly && isComponent) || f.Name.StartsWith("_stub")) continue;
                    if (isComponent && !engine && !f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    var v = CopyValue(f.GetValue(from), map, seen, 0);
                    if (v != Skip) f.SetValue(to, v);
                }
            }
        }

        static object CopyValue(object v, Dictionary<Object, Object> map, Dictionary<object, object> seen, int depth)
        {
            if (v == null || v is string || v.GetType().IsValueType) return v;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            if (seen.TryGetValue(v, out var done)) return done;
            if (depth > 6) return v;
            var vt = v.GetType();
            if (v is Array a)
            {
                var na = Array.CreateInstance(vt.GetElementType(), a.Length); seen[v] = na;
                for (int i = 0; i < a.Length; i++) { var e = CopyValue(a.GetValue(i), map, seen, depth + 1); na.SetValue(e == Skip ? null : e, i); }
                return na;
            }
            if (vt.IsGenericType && vt.GetGenericTypeDefinition() == typeof(List<>))
            {
                var nl = (IList)Activator.CreateInstance(vt); seen[v] = nl;
                foreach (var e in (IList)v) { var c = CopyValue(e, map, seen, depth + 1); nl.Add(c == Skip ? null : c); }
                return nl;
            }
            if (v is Delegate || (vt.Namespace != null && vt.Namespace.StartsWith("System"))) return Skip;
            object n;
            try { n = Activator.CreateInstance(vt, true); }
            catch (Exception) { n = System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(vt); }
            seen[v] = n;
            CopyFields(v, n, map, seen, false);
            return n;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => FindObjectsOfType<T>(includeInactive).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => FindObjectsOfType(typeof(T), includeInactive).Cast<T>().ToArray();
        public static Object[] FindObjectsOfType(Type type) => FindObjectsOfType(type, false);
        public static Object[] FindObjectsOfType(Type type, bool includeInactive) =>
            Live.Where(o => type.IsInstanceOfType(o) && !o._destroyed && InScene(o, includeInactive)).ToArray();

        static bool InScene(Object o, bool includeInactive)
        {
            GameObject go = o is GameObject g ? g : o is Component c ? c.gameObject : null;
            if (go == null) return false;
            return !go.IsAsset && (includeInactive || go.activeInHierarchy);
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        /// <summary>
        /// No Awake or OnEnable message is sent to the new instance in this stub, unlike Unity,
        /// which sends both when a ScriptableObject is created with CreateInstance.
        /// </summary>
        public static ScriptableObject CreateInstance(Type t) => (ScriptableObject)Activator.CreateInstance(t, true);
    }

    public class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        internal bool _active = true, _stubAsset;
        readonly Transform _transform;
        public int layer;
        string _tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) { this.name = name; _transform = new Transform(); _transform._gameObject = this; _components.Add(_transform); }
        public GameObject(string name, params Type[] components) : this(name) { foreach (var t in components) AddComponent(t); }

        public Transform transform => _transform;
        public GameObject gameObject => this;
        /// <summary>
        /// Any string is accepted here, and null or empty becomes Untagged, unlike Unity, which
        /// throws when the tag is not defined in the project's tag list.
        /// </summary>
        public string tag { get => _tag; set => _tag = string.IsNullOrEmpty(value) ? "Untagged" : value; }
        public bool CompareTag(string t) => _tag == t;
        public bool activeSelf => _active;
        public bool activeInHierarchy => !_destroyed && _active && !_stubAsset && (_transform._parent == null || _transform._parent.gameObject.activeInHierarchy);
        internal bool IsAsset => _stubAsset || (_transform._parent != null && _transform._parent.gameObject.IsAsset);

        public void SetActive(bool value)
        {
            if (_active == value) return;
            bool was = activeInHierarchy;
            _active = value;
            bool now = activeInHierarchy;
            if (was != now) Activate(now);
        }

        // sends Awake/OnEnable (or OnDisable) through the part of the hierarchy whose activeInHierarchy changed
        internal void Activate(bool on)
        {
            foreach (var c in _components.ToArray())
            {
                if (c._destroyed) continue;
                if (on) c.Wake(); else if (c._stubAwoken && c is Behaviour b && b._enabled) { c.Send("OnDisable"); if (c is MonoBehaviour mb) mb.StopAllCoroutines(); }
            }
            foreach (var child in _transform._children.ToArray())
                if (child.gameObject._active && !child.gameObject._destroyed) child.gameObject.Activate(on);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform)) return null;
            var c = (Component)Activator.CreateInstance(type, true);
            c._gameObject = this;
            _components.Add(c);
            if (activeInHierarchy) c.Wake();
            return c;
        }

        public T GetComponent<T>() { foreach (var c in _components) if (c is T t && !c._destroyed) return t; return default; }
        public Component GetComponent(Type type) { foreach (var c in _components) if (type.IsInstanceOfType(c) && !c._destroyed) return c; return null; }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => _components.Where(c => !c._destroyed).OfType<T>().ToArray();
        public Component[] GetComponents(Type type) => _components.Where(c => !c._destroyed && type.IsInstanceOfType(c)).ToArray();

        IEnumerable<GameObject> Descendants(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (var child in _transform._children.ToArray())
                foreach (var d in child.gameObject.Descendants(includeInactive)) yield return d;
        }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) { foreach (var g in Descendants(includeInactive)) { var c = g.GetComponent<T>(); if (c != null) return c; } return default; }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Descendants(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => Descendants(includeInactive).SelectMany(g => g.GetComponents(type)).ToArray();

        IEnumerable<GameObject> Ancestors(bool includeInactive)
        {
            for (var t = _transform; t != null; t = t._parent)
                if (includeInactive || t.gameObject.activeInHierarchy) yield return t.gameObject;
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) { foreach (var g in Ancestors(includeInactive)) { var c = g.GetComponent<T>(); if (c != null) return c; } return default; }


        public static GameObject Find(string name)
        {
            foreach (var o in Live)
                if (o is GameObject g && !g._destroyed && g.activeInHierarchy && (g.name == name || (name.Contains('/') && g.Path() == name.TrimStart('/'))))
                    return g;
            return null;
        }
        string Path() => _transform._parent == null ? name : _transform._parent.gameObject.Path() + "/" + name;

    }

    public class Component : Object
    {
        internal GameObject _gameObject;
        internal bool _stubAwoken;
        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject?.transform;
        public override string name { get => _gameObject != null ? _gameObject.name : base.name; set { if (_gameObject != null) _gameObject.name = value; else base.name = value; } }
        public string tag { get => _gameObject.tag; set => _gameObject.tag = value; }
        public bool CompareTag(string t) => _gameObject.CompareTag(t);

        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => _gameObject.GetComponent(type);
        public T[] GetComponents<T>() => _gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => _gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => _gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => _gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => _gameObject.GetComponentsInChildren<T>(includeInactive);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => _gameObject.GetComponentsInChildren(type, includeInactive);
        public T GetComponentInParent<T>() => _gameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => _gameObject.GetComponentInParent<T>(includeInactive);

        internal void Wake()
        {
            if (!_stubAwoken) { _stubAwoken = true; Send("Awake"); }
            if (!_destroyed && this is Behaviour b && b._enabled && _gameObject.activeInHierarchy) Send("OnEnable");
        }
        internal void DestroyComponent(bool active)
        {
            if (_destroyed) return;
            if (_stubAwoken && active && this is Behaviour b && b._enabled) Send("OnDisable");
            if (_stubAwoken) Send("OnDestroy");
            MarkDestroyed();
        }
        internal object Send(string method, object arg = null) => StubEngine.Call(this, method, arg);
    }

    public class Behaviour : Component
    {
        internal bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (_gameObject == null || !_gameObject.activeInHierarchy || !_stubAwoken || _destroyed) return;
                Send(value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => _enabled && _gameObject != null && _gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool _stubStarted;
        public MonoBehaviour() { StubEngine.Behaviours.Add(this); }

        public void Invoke(string methodName, float time) => StubEngine.Invokes.Add(new StubEngine.InvokeEntry { Target = this, Method = methodName, Due = Time.time + time, Repeat = -1 });
        public void InvokeRepeating(string methodName, float time, float repeatRate) => StubEngine.Invokes.Add(new StubEngine.InvokeEntry { Target = this, Method = methodName, Due = Time.time + time, Repeat = repeatRate });
        public void CancelInvoke() => StubEngine.Invokes.RemoveAll(i => i.Target == (object)this);
        public void CancelInvoke(string methodName) => StubEngine.Invokes.RemoveAll(i => i.Target == (object)this && i.Method == methodName);
        public bool IsInvoking() => StubEngine.Invokes.Any(i => i.Target == (object)this);
        public bool IsInvoking(string methodName) => StubEngine.Invokes.Any(i => i.Target == (object)this && i.Method == methodName);

        public Coroutine StartCoroutine(IEnumerator routine) => StubEngine.Start(this, routine);
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.Stop(); }
        public void StopCoroutine(IEnumerator routine) { foreach (var c in StubEngine.Coroutines.ToArray()) if (c.Owner == (object)this && c.Root == routine) c.Stop(); }
        public void StopAllCoroutines() { foreach (var c in StubEngine.Coroutines.ToArray()) if (c.Owner == (object)this) c.Stop(); }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform _parent;
        internal readonly List<Transform> _children = new List<Transform>();
        internal Vector3 _localPosition, _localScale = Vector3.one;
        internal Quaternion _localRotation = Quaternion.identity;

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t._parent != null) t = t._parent; return t; } }
        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];
        public IEnumerator GetEnumerator() => _children.ToArray().GetEnumerator();
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t._parent) if (t == p) return true; return false; }
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                t = t._children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == _parent) return;
            for (var t = p; t != null; t = t._parent) if (t == this) return;
            Vector3 pos = position, scale = lossyScale; Quaternion rot = rotation;
            bool was = gameObject.activeInHierarchy;
            _parent?._children.Remove(this);
            _parent = p;
            p?._children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; localScale = _parent == null ? scale : Div(scale, _parent.lossyScale); }
            bool now = gameObject.activeInHierarchy;
            if (was != now) gameObject.Activate(now);
        }
        static Vector3 Div(Vector3 a, Vector3 b) => new Vector3(b.x == 0 ? 0 : a.x / b.x, b.y == 0 ? 0 : a.y / b.y, b.z == 0 ? 0 : a.z / b.z);

        public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Quaternion localRotation { get => _localRotation; set => _localRotation = value.normalized; }
        public Vector3 localScale { get => _localScale; set => _localScale = value; }
        public Vector3 position
        {
            get => _parent == null ? _localPosition : _parent.TransformPoint(_localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => _parent == null ? _localRotation : _parent.rotation * _localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => _parent == null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Matrix4x4 localToWorldMatrix => _parent == null ? LocalMatrix : _parent.localToWorldMatrix * LocalMatrix;
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        Matrix4x4 LocalMatrix => Matrix4x4.TRS(_localPosition, _localRotation, _localScale);

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public Vector3 TransformPoint(Vector3 p)
        {
            var q = _localPosition + _localRotation * Vector3.Scale(_localScale, p);
            return _parent == null ? q : _parent.TransformPoint(q);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var q = _parent == null ? p : _parent.InverseTransformPoint(p);
            return Div(Quaternion.Inverse(_localRotation) * (q - _localPosition), _localScale);
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 InverseTransformVector(Vector3 v) => InverseTransformPoint(v) - InverseTransformPoint(Vector3.zero);
        public void LookAt(Transform target) => LookAt(target.position, Vector3.up);
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp) { var d = worldPosition - position; if (d.sqrMagnitude > 1e-12f) rotation = Quaternion.LookRotation(d, worldUp); }
    }

    public class YieldInstruction { }
    public class WaitForSeconds : YieldInstruction { internal float Seconds; public WaitForSeconds(float seconds) { Seconds = seconds; } }
    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour Owner;
        internal IEnumerator Root;
        internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
        internal float WaitUntilTime = float.NegativeInfinity;
        internal Coroutine WaitFor;
        internal bool Done;
        internal int LastStep = -1;
        internal void Stop() { Done = true; StubEngine.Coroutines.Remove(this); }
    }
}
