// Stand-in for UnityEngine (Unity 6): object model, frame stepping, time, input. Plain objects, not the engine.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates the UnityEngine object model with plain objects. Every Object joins a static
    /// registry when it is built and leaves it when destroyed, and the find methods scan that
    /// registry. StandInHost.Step runs each frame: it advances Time, latches queued keys and
    /// clicks, then calls lifecycle methods by reflection on each MonoBehaviour in registry order.
    /// A destroyed object can still be held as a reference, but it compares equal to null.
    /// StandInHost.Reset destroys everything and puts the statics back to their start values.
    /// </summary>
    [Flags]
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61
    }

    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }

    // Base of everything Unity owns. A destroyed object compares equal to null.
    public class Object
    {
        // Every live object in creation order (the stand-in's registry).
        internal static readonly List<Object> UnityRegistry = new List<Object>();
        private static int _nextId;
        private readonly int _id;
        private string _name = "";
        internal bool _uDestroyed;
        internal bool _uDontDestroy;

        public Object()
        {
            _id = --_nextId;
            UnityRegistry.Add(this);
        }

        public virtual string name
        {
            get { return _name; }
            set { _name = value; }
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID()
        {
            return _id;
        }

        public override string ToString()
        {
            return IsNull(this) ? "null" : name + " (" + GetType().FullName + ")";
        }

        private static bool IsNull(Object o)
        {
            return ReferenceEquals(o, null) || o._uDestroyed;
        }

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public static implicit operator bool(Object o)
        {
            return !IsNull(o);
        }

        public override bool Equals(object other)
        {
            if (other != null && !(other is Object)) return false;
            return this == (Object)other;
        }

        public override int GetHashCode()
        {
            return _id;
        }

        // Destroys at once (the delay is ignored): a GameObject with its components and children, or one component.
        public static void Destroy(Object obj, float t = 0f)
        {
            if (IsNull(obj)) return;
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c) c.UnityDestroyComponent();
            else obj.UnityMarkDestroyed();
        }

        public static void DontDestroyOnLoad(Object target)
        {
            if (!IsNull(target)) target._uDontDestroy = true;
        }

        internal void UnityMarkDestroyed()
        {
            _uDestroyed = true;
            UnityRegistry.Remove(this);
        }

        // Live objects of type T; with activeOnly, scene objects must sit on an active GameObject.
        internal static List<T> UnityCollect<T>(bool activeOnly, bool firstOnly)
        {
            List<T> list = new List<T>();
            for (int i = 0; i < UnityRegistry.Count; i++)
            {
                Object o = UnityRegistry[i];
                if (!(o is T t) || o._uDestroyed) continue;
                if (activeOnly)
                {
                    GameObject g = o is GameObject og ? og : (o is Component c ? c.gameObject : null);
                    if (g != null && !g.activeInHierarchy) continue;
                    if (g == null && o is Component) continue;
                }
                list.Add(t);
                if (firstOnly) break;
            }
            return list;
        }

        /// <summary>
        /// sortMode is ignored in this stub, so results always come in creation order; Unity sorts
        /// them by instance ID when InstanceID is asked for.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            return UnityCollect<T>(true, false).ToArray();
        }

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            return UnityCollect<T>(findObjectsInactive == FindObjectsInactive.Exclude, false).ToArray();
        }

        public static T FindFirstObjectByType<T>() where T : Object
        {
            List<T> l = UnityCollect<T>(true, true);
            return l.Count > 0 ? l[0] : null;
        }

        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            List<T> l = UnityCollect<T>(findObjectsInactive == FindObjectsInactive.Exclude, true);
            return l.Count > 0 ? l[0] : null;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public readonly Type[] Types;
        public RequireComponent(Type requiredComponent) { Types = new[] { requiredComponent }; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) { Types = new[] { requiredComponent, requiredComponent2 }; }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        private Transform _transform;
        private bool _active = true;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
        }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = Array.Exists(components ?? Type.EmptyTypes, t => typeof(RectTransform).IsAssignableFrom(t));
            Attach(rect ? new RectTransform() : new Transform());
            if (components != null)
                foreach (Type t in components) AddComponent(t);
        }

        private void Attach(Transform t)
        {
            t._uGameObject = this;
            _transform = t;
            _components.Insert(0, t);
        }

        public Transform transform { get { return _transform; } }
        public GameObject gameObject { get { return this; } }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf { get { return _active; } }

        public bool activeInHierarchy
        {
            get
            {
                if (!_active || _uDestroyed) return false;
                Transform p = _transform.parent;
                return p == null || p.gameObject.activeInHierarchy;
            }
        }

        public void SetActive(bool value)
        {
            // Only the flag changes in this stub; Unity also calls OnEnable or OnDisable on the
            // GameObject's behaviours when its active state changes.
            _active = value;
        }

        public bool CompareTag(string t)
        {
            return tag == t;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        // Adds required components first, then the component itself, then runs its Awake at once.
        public Component AddComponent(Type componentType)
        {
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
                throw new ArgumentException("AddComponent: not a concrete Component type: " + componentType);
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType == typeof(RectTransform) && !(_transform is RectTransform)) ReplaceTransform(new RectTransform());
                return _transform;
            }
            foreach (RequireComponent rc in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (Type req in rc.Types)
                    if (req != null && GetComponent(req) == null) AddComponent(req);
            Component c = (Component)Activator.CreateInstance(componentType, true);
            c._uGameObject = this;
            _components.Add(c);
            // Awake runs here at once, even on an inactive GameObject, and OnEnable is never
            // called; Unity waits until the GameObject is active before calling Awake, then calls
            // OnEnable.
            StandInHost.Call(c, "Awake");
            return c;
        }

        private void ReplaceTransform(Transform n)
        {
            Transform old = _transform;
            n._uGameObject = this;
            n.localPosition = old.localPosition;
            n.localRotation = old.localRotation;
            n.localScale = old.localScale;
            n._parent = old._parent;
            if (n._parent != null) n._parent._children[n._parent._children.IndexOf(old)] = n;
            n._children.AddRange(old._children);
            foreach (Transform ch in n._children) ch._parent = n;
            _components[_components.IndexOf(old)] = n;
            _transform = n;
            old.UnityMarkDestroyed();
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in _components)
                if (!c._uDestroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in _components)
                if (!c._uDestroyed && c is T t) return t;
            return default(T);
        }

        public T[] GetComponents<T>()
        {
            List<T> l = new List<T>();
            foreach (Component c in _components)
                if (!c._uDestroyed && c is T t) l.Add(t);
            return l.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            List<T> l = new List<T>();
            CollectChildren(l, includeInactive, true);
            return l.Count > 0 ? l[0] : default(T);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> l = new List<T>();
            CollectChildren(l, includeInactive, false);
            return l.ToArray();
        }

        // Depth first: this GameObject, then each child in order.
        internal void CollectChildren<T>(List<T> into, bool includeInactive, bool firstOnly)
        {
            if (includeInactive || activeInHierarchy)
            {
                foreach (Component c in _components)
                {
                    if (!c._uDestroyed && c is T t)
                    {
                        into.Add(t);
                        if (firstOnly) return;
                    }
                }
            }
            foreach (Transform ch in _transform._children.ToArray())
            {
                ch.gameObject.CollectChildren(into, includeInactive, firstOnly);
                if (firstOnly && into.Count > 0) return;
            }
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = _transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default(T);
        }

        internal void DestroyTree()
        {
            if (_uDestroyed) return;
            foreach (Transform ch in _transform._children.ToArray()) ch.gameObject.DestroyTree();
            foreach (Component c in _components.ToArray())
                if (c is MonoBehaviour) StandInHost.Call(c, "OnDestroy");
            foreach (Component c in _components) c.UnityMarkDestroyed();
            Transform p = _transform._parent;
            if (p != null) p._children.Remove(_transform);
            UnityMarkDestroyed();
        }
    }

    public class Component : Object
    {
        internal GameObject _uGameObject;

        public GameObject gameObject { get { return _uGameObject; } }
        public Transform transform { get { return _uGameObject != null ? _uGameObject.transform : null; } }

        public override string name
        {
            get { return _uGameObject != null ? _uGameObject.name : base.name; }
            set { if (_uGameObject != null) _uGameObject.name = value; else base.name = value; }
        }

        public string tag
        {
            get { return _uGameObject != null ? _uGameObject.tag : "Untagged"; }
            set { if (_uGameObject != null) _uGameObject.tag = value; }
        }

        public Component GetComponent(Type type) { return _uGameObject?.GetComponent(type); }
        public T GetComponent<T>() { return _uGameObject != null ? _uGameObject.GetComponent<T>() : default(T); }
        public T[] GetComponents<T>() { return _uGameObject != null ? _uGameObject.GetComponents<T>() : new T[0]; }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return _uGameObject != null ? _uGameObject.GetComponentInChildren<T>(includeInactive) : default(T); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return _uGameObject != null ? _uGameObject.GetComponentsInChildren<T>(includeInactive) : new T[0]; }
        public T GetComponentInParent<T>(bool includeInactive = false) { return _uGameObject != null ? _uGameObject.GetComponentInParent<T>(includeInactive) : default(T); }

        internal void UnityDestroyComponent()
        {
            if (this is Transform) return; // Unity refuses to destroy a Transform alone
            if (this is MonoBehaviour) StandInHost.Call(this, "OnDestroy");
            _uGameObject?._components.Remove(this);
            UnityMarkDestroyed();
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain flag in this stub, so setting it only makes StandInHost.Step skip or resume the
        /// behaviour; Unity also calls OnEnable or OnDisable when it changes.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled { get { return enabled && gameObject != null && gameObject.activeInHierarchy; } }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool _uStarted;
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            T o = (T)Activator.CreateInstance(typeof(T), true);
            // Only Awake runs in this stub; Unity also calls OnEnable on a newly created
            // ScriptableObject.
            StandInHost.Call(o, "Awake");
            return o;
        }
    }

    public static class Resources
    {
        // Every live object of type T, active or not (assets included).
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            return Object.UnityCollect<T>(false, false).ToArray();
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float smoothDeltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
    }

    public static class Screen
    {
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
    }

    public static class Application
    {
        /// <summary>
        /// A fixed value in this stub; Unity returns the version set in the project's player
        /// settings.
        /// </summary>
        public static string version { get { return "1.0"; } }
        public static string unityVersion { get { return "6000.0.0f1 (stand-in)"; } }
        public static bool isPlaying { get { return true; } }
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    // Deterministic (seeded 0 at reset).
    public static class Random
    {
        internal static System.Random Rng = new System.Random(0);
        public static float value { get { return (float)Rng.NextDouble(); } }
        /// <summary>
        /// NextDouble is always below 1, so this stub never returns maxInclusive itself; Unity's
        /// float Range can return it.
        /// </summary>
        public static float Range(float minInclusive, float maxInclusive) { return minInclusive + (float)Rng.NextDouble() * (maxInclusive - minInclusive); }
        public static int Range(int minInclusive, int maxExclusive) { return maxExclusive <= minInclusive ? minInclusive : Rng.Next(minInclusive, maxExclusive); }
        public static void InitState(int seed) { Rng = new System.Random(seed); }
    }

    // Down only during the Step after the host pressed it.
    public static class Input
    {
        internal static readonly HashSet<KeyCode> Pending = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) { return Down.Contains(key); }
        /// <summary>
        /// In this stub GetKey is true only during the Step after a Press, exactly like GetKeyDown;
        /// in Unity it stays true on every frame the key is held.
        /// </summary>
        public static bool GetKey(KeyCode key) { return Down.Contains(key); }
        public static bool GetMouseButtonDown(int button) { return Down.Contains(KeyCode.Mouse0 + button); }
        /// <summary>
        /// Like GetKey, this is true only for one Step after PressMouse; in Unity it stays true
        /// while the button is held.
        /// </summary>
        public static bool GetMouseButton(int button) { return Down.Contains(KeyCode.Mouse0 + button); }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Quote = 39, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Semicolon = 59, Equals = 61, LeftBracket = 91, Backslash = 92, RightBracket = 93, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        RightCommand = 309, LeftCommand = 310, LeftWindows = 311, RightWindows = 312, AltGr = 313,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }

    // Host side (stand-in only): steps frames, presses keys, resets the world.
    public static class StandInHost
    {
        // Text passed to GUI.Label/GUI.Box/GUILayout.Label/Button/Toggle during the last Step's OnGUI pass.
        public static readonly List<string> GuiText = new List<string>();
        // When true, exceptions from those callbacks are rethrown instead of logged.
        public static bool ThrowExceptions;

        private static double _fixedAccumulator;
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        public static void Press(KeyCode key) { Input.Pending.Add(key); }
        public static void PressMouse(int button) { Input.Pending.Add(KeyCode.Mouse0 + button); }

        // A click on the GUILayout button or toggle with this text, during the next Step only.
        private static readonly HashSet<string> PendingClicks = new HashSet<string>(), Clicks = new HashSet<string>();
        public static void Click(string text) { PendingClicks.Add(text.Trim()); }
        internal static bool Clicked(string text) { return Clicks.Remove(text.Trim()); }

        // A click at a point in GUI coordinates (from the top left), during the next Step only: the first
        // GUI.Button whose rect holds it answers it.
        private static Vector2? _pendingPoint, _clickPoint;
        public static void ClickAt(float x, float y) { _pendingPoint = new Vector2(x, y); }
        internal static bool ClickedIn(Rect rect)
        {
            if (_clickPoint == null || !rect.Contains(_clickPoint.Value)) return false;
            _clickPoint = null;
            return true;
        }

        // One frame: Time advances, pressed keys latch, then Start (first frame), FixedUpdate (per fixed step),
        // Update, LateUpdate and OnGUI run on each live MonoBehaviour in creation order; then the keys clear.
        public static void Step(float dt = 0.02f)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = dt;
            Time.unscaledTime += dt;
            Time.deltaTime = dt * Time.timeScale;
            Time.time += Time.deltaTime;
            // This stub copies deltaTime here; Unity smooths the value over recent frames.
            Time.smoothDeltaTime = Time.deltaTime;
            Input.Down.Clear();
            Input.Down.UnionWith(Input.Pending);
            Input.Pending.Clear();
            Clicks.Clear();
            Clicks.UnionWith(PendingClicks);
            PendingClicks.Clear();
            _clickPoint = _pendingPoint;
            _pendingPoint = null;
            try
            {
                List<MonoBehaviour> all = Object.UnityCollect<MonoBehaviour>(false, false);
                foreach (MonoBehaviour mb in all)
                {
                    if (mb._uStarted || !Runs(mb)) continue;
                    mb._uStarted = true;
                    Call(mb, "Start");
                }
                _fixedAccumulator += Time.deltaTime;
                while (Time.fixedDeltaTime > 0f && _fixedAccumulator >= Time.fixedDeltaTime - 1e-6)
                {
                    _fixedAccumulator -= Time.fixedDeltaTime;
                    // Time.deltaTime keeps the frame's scaled value during these calls; in Unity
                    // it returns fixedDeltaTime while FixedUpdate runs.
                    Pass(all, "FixedUpdate");
                }
                Pass(all, "Update");
                Pass(all, "LateUpdate");
                GuiText.Clear();
                // OnGUI runs once per Step in this stub; Unity calls it at least twice per frame,
                // once for layout and once for repaint, plus once for each input event.
                Pass(all, "OnGUI");
            }
            finally
            {
                Input.Down.Clear();
            }
        }

        // Destroys every object and resets Time, Input, Screen, Cursor, GUI, Physics hits and the scene.
        public static void Reset()
        {
            foreach (Object o in Object.UnityRegistry.ToArray())
                if (o is GameObject g && g.transform.parent == null) Object.Destroy(g);
            foreach (Object o in Object.UnityRegistry.ToArray()) Object.Destroy(o);
            Object.UnityRegistry.Clear();
            Time.time = Time.deltaTime = Time.unscaledTime = Time.unscaledDeltaTime = Time.smoothDeltaTime = 0f;
            Time.frameCount = 0;
            Time.timeScale = 1f;
            Time.fixedDeltaTime = 0.02f;
            _fixedAccumulator = 0;
            Input.Pending.Clear();
            Input.Down.Clear();
            PendingClicks.Clear();
            _pendingPoint = _clickPoint = null;
            Screen.width = 1920;
            Screen.height = 1080;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            GUI.ResetStandIn();
            Physics.StandInHits.Clear();
            Random.InitState(0);
            SceneManagement.SceneManager.ResetStandIn();
            GuiText.Clear();
        }

        private static bool Runs(MonoBehaviour mb)
        {
            return !mb._uDestroyed && mb.enabled && mb.gameObject != null && mb.gameObject.activeInHierarchy;
        }

        private static void Pass(List<MonoBehaviour> all, string method)
        {
            foreach (MonoBehaviour mb in all)
                if (Runs(mb)) Call(mb, method);
        }

        // Runs a parameterless method by name (any access, most derived first); exceptions logged like Unity.
        internal static void Call(object target, string method)
        {
            MethodInfo m = Find(target.GetType(), method);
            if (m == null) return;
            try
            {
                m.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Exception inner = e.InnerException ?? e;
                if (ThrowExceptions) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(inner).Throw();
                Console.Error.WriteLine("[Unity] Exception in " + target.GetType().Name + "." + method + ": " + inner);
            }
        }

        private static MethodInfo Find(Type type, string method)
        {
            if (Methods.TryGetValue((type, method), out MethodInfo found)) return found;
            for (Type t = type; t != null && t != typeof(Object); t = t.BaseType)
            {
                found = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (found != null) break;
            }
            Methods[(type, method)] = found;
            return found;
        }
    }
}
