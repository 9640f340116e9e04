// Stands in for the Unity engine's object model: Object, GameObject, Component, Behaviour, MonoBehaviour.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public class Object
    {
        [NonSerialized] internal bool _destroyed;
        [NonSerialized] string _name = "";
        static int _nextId;
        [NonSerialized] readonly int _id = ++_nextId;

        public virtual string name { get => _name; set => _name = value; }

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o._destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object o) => o is Object u ? this == u : o == null && _destroyed;
        public override int GetHashCode() => _id;
        /// <summary>
        /// Unity's own ToString puts the namespace-qualified type name in the brackets, while this
        /// stub uses the bare type name.
        /// </summary>
        public override string ToString() => name + " (" + GetType().Name + ")";

        public static Object Instantiate(Object original) => Cloner.Clone(original, null, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Cloner.Clone(original, position, rotation);

        // Inside a frame the destruction waits until the end of the current phase, as in Unity; outside it is immediate.
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            if (t > 0 || EngineHost.InFrame) EngineHost.Pending.Add((obj, Time.time + t));
            else DestroyImmediate(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj)) return;
            // A Transform passed here is silently left alone, while Unity logs an error and tells
            // the caller to destroy the GameObject instead.
            if (obj is GameObject go) go.DestroyNow();
            else if (obj is Component c && !(c is Transform)) c.gameObject.RemoveComponent(c);
            else if (!(obj is Component)) obj._destroyed = true;
        }

        public static Object FindObjectOfType(Type type) =>
            GameObject.Live.Where(g => g.activeInHierarchy).SelectMany(g => g.Components).FirstOrDefault(type.IsInstanceOfType);
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        internal bool _activeSelf = true;
        /// <summary>
        /// Any int is accepted here, while Unity only allows layers 0 to 31 and logs an error for
        /// others.
        /// </summary>
        public int layer;
        /// <summary>
        /// Any string is accepted as a tag here, while Unity rejects a tag that is not defined in
        /// the project.
        /// </summary>
        public string tag = "Untagged";
        public Transform transform { get; }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, true) { }
        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (var t in components) AddComponent(t);
        }
        internal GameObject(string name, bool register)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            if (register) Live.Add(this);
        }

        public GameObject gameObject => this;
        /// <summary>
        /// The name is matched whole, while Unity reads a name holding '/' as a path down the
        /// hierarchy.
        /// </summary>
        public static GameObject Find(string name) => Live.FirstOrDefault(g => g.activeInHierarchy && g.name == name);
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => !_destroyed && _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public bool active { get => activeInHierarchy; set => SetActive(value); }
        public void SetActive(bool value)
        {
            if (_activeSelf != value) ChangeActivation(() => _activeSelf = value);
        }

        // Applies a change and sends Awake/OnEnable or OnDisable to the parts whose activeInHierarchy it flipped.
        internal void ChangeActivation(Action change)
        {
            var all = transform.Descendants().Select(t => t.gameObject).ToList();
            var before = all.Select(g => g.activeInHierarchy).ToList();
            change();
            for (int i = 0; i < all.Count; i++)
                if (before[i] != all[i].activeInHierarchy)
                    foreach (var c in all[i].Components.ToArray())
                        if (before[i]) Lifecycle.Deactivate(c); else Lifecycle.Activate(c);
        }

        public void SendMessage(string methodName, object value)
        {
            var receivers = GetComponents<MonoBehaviour>().Where(b => b.Has(methodName, 1) || b.Has(methodName)).ToArray();
            foreach (var b in receivers)
                if (b.Has(methodName, 1)) b.Send(methodName, new[] { value }); else b.Send(methodName);
            if (receivers.Length == 0)
                Debug.LogError("SendMessage " + methodName + " has no receiver on " + name);
        }

        internal void Attach(Component c)
        {
            c._go = this;
            Components.Add(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(r.m_Type0) == null) AddComponent(r.m_Type0);
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (activeInHierarchy) Lifecycle.Activate(c);
            return c;
        }

        internal void RemoveComponent(Component c)
        {
            Lifecycle.Destroying(c);
            Components.Remove(c);
            c._destroyed = true;
        }

        internal void DestroyNow()
        {
            foreach (var child in transform.Children.ToArray()) child.gameObject.DestroyNow();
            foreach (var c in Components.ToArray()) Lifecycle.Destroying(c);
            foreach (var c in Components) c._destroyed = true;
            transform.SetParentRaw(null);
            _destroyed = true;
            Live.Remove(this);
        }

        static bool Alive(Component c) => !c._destroyed;
        public T GetComponent<T>() => Components.Where(Alive).OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => Components.Where(Alive).FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => Components.Where(Alive).OfType<T>().ToArray();
        public Component[] GetComponents(Type type) => Components.Where(Alive).Where(type.IsInstanceOfType).ToArray();
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();
        public Component GetComponentInChildren(Type type) => GetComponentsInChildren<Component>().FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            transform.Descendants().Select(t => t.gameObject).Where(g => includeInactive || g.activeInHierarchy)
                .SelectMany(g => g.GetComponents<T>()).ToArray();
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject _go;
        [NonSerialized] internal bool _awoken, _enabledSent, _started;
        public GameObject gameObject => _go;
        public Transform transform => _go.transform;
        public override string name { get => _go.name; set => _go.name = value; }
        public string tag { get => _go.tag; set => _go.tag = value; }
        public T GetComponent<T>() => _go.GetComponent<T>();
        public Component GetComponent(Type type) => _go.GetComponent(type);
        public T[] GetComponents<T>() => _go.GetComponents<T>();
        public Component[] GetComponents(Type type) => _go.GetComponents(type);
        public T GetComponentInChildren<T>() => _go.GetComponentInChildren<T>();
        public Component GetComponentInChildren(Type type) => _go.GetComponentInChildren(type);
        public T[] GetComponentsInChildren<T>() => _go.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => _go.GetComponentsInChildren<T>(includeInactive);
        public AudioSource audio => GetComponent<AudioSource>();
        public Renderer renderer => GetComponent<Renderer>();
        public Animation animation => GetComponent<Animation>();

        internal virtual void OnEngineAwake() { }
        internal virtual void OnEngineEnable() { }
        internal virtual void OnEngineDisable() { }
        internal virtual void OnEngineDestroy() { }
    }

    public class Behaviour : Component
    {
        [NonSerialized] internal bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (_awoken && gameObject.activeInHierarchy)
                {
                    if (value) Lifecycle.Activate(this); else Lifecycle.Deactivate(this);
                }
            }
        }
        public bool isActiveAndEnabled => _enabled && !_destroyed && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        static readonly Dictionary<(Type, string, int), MethodInfo> Methods = new Dictionary<(Type, string, int), MethodInfo>();

        // The most derived method of that name taking argc arguments.
        internal static MethodInfo Find(Type type, string message, int argc)
        {
            if (Methods.TryGetValue((type, message, argc), out var m)) return m;
            for (var t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                m = t.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(x => x.Name == message && !x.IsGenericMethod && x.GetParameters().Length == argc);
            }
            return Methods[(type, message, argc)] = m;
        }

        internal bool Has(string message, int argc = 0) => Find(GetType(), message, argc) != null;

        internal void Send(string message, params object[] args)
        {
            var m = Find(GetType(), message, args.Length);
            if (m == null) return;
            try { m.Invoke(this, args.Length == 0 ? null : args); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }

        internal override void OnEngineAwake() => Send("Awake");
        internal override void OnEngineEnable() => Send("OnEnable");
        internal override void OnEngineDisable() => Send("OnDisable");
        internal override void OnEngineDestroy() => Send("OnDestroy");

    }

    static class Lifecycle
    {
        internal static void Activate(Component c)
        {
            if (c._destroyed) return;
            if (!c._awoken)
            {
                c._awoken = true;
                if (c is MonoBehaviour) EngineHost.Behaviours.Add((MonoBehaviour)c);
                c.OnEngineAwake();
            }
            if (!c._destroyed && (!(c is Behaviour b) || b._enabled) && !c._enabledSent && c.gameObject.activeInHierarchy)
            {
                c._enabledSent = true;
                c.OnEngineEnable();
            }
        }

        internal static void Deactivate(Component c)
        {
            if (!c._enabledSent) return;
            c._enabledSent = false;
            c.OnEngineDisable();
        }

        internal static void Destroying(Component c)
        {
            if (c._destroyed) return;
            Deactivate(c);
            if (c._awoken) c.OnEngineDestroy();
            if (c is MonoBehaviour m) EngineHost.Behaviours.Remove(m);
        }
    }
}
