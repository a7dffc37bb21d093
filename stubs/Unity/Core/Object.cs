// Stand-in for UnityEngine's object model: Object (fake null), GameObject, Component, Behaviour, MonoBehaviour, ScriptableObject.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum HideFlags { None = 0, DontSave = 52 }
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum Space { World, Self }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public int order;
        public DefaultExecutionOrder(int order) { this.order = order; }
    }

    public class Object
    {
        static int nextId;
        internal int id = ++nextId;
        internal bool destroyed;
        internal string _name = "";
        public HideFlags hideFlags;
        public Object() { EngineLoop.Track(this); }
        internal void Fresh() { id = ++nextId; destroyed = false; EngineLoop.Track(this); }

        public string name
        {
            get => this is Component c && c.go != null ? c.go._name : _name;
            set { if (this is Component c && c.go != null) c.go._name = value; else _name = value; }
        }
        public int GetInstanceID() => id;
        public override string ToString() => $"{name} ({GetType().Name})";
        static bool Dead(Object o) => (object)o == null || o.destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object x ? this == x : o == null && destroyed;
        public override int GetHashCode() => id;
        public static implicit operator bool(Object o) => !Dead(o);

        public static void Destroy(Object obj, float t = 0f) => EngineLoop.Destroy(obj, t);
        public static void DestroyImmediate(Object obj) => EngineLoop.DestroyNow(obj);
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject g = target as GameObject ?? (target as Component)?.go;
            // Unity honors DontDestroyOnLoad only on root GameObjects and warns for a child, while
            // this stub flags the child's root, so the whole hierarchy is kept.
            if (g != null) g.transform.root.go.keep = true;
        }
        public static T Instantiate<T>(T original) where T : Object => (T)EngineLoop.Clone(original, null, false, false, default, default);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)EngineLoop.Clone(original, null, false, true, position, rotation);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)EngineLoop.Clone(original, parent, false, false, default, default);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)EngineLoop.Clone(original, parent, worldPositionStays, false, default, default);

        public static T[] FindObjectsOfType<T>() where T : Object => EngineLoop.Find<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => EngineLoop.Find<T>(includeInactive);
        public static T FindObjectOfType<T>() where T : Object => EngineLoop.Find<T>(false).FirstOrDefault();
        public static T FindFirstObjectByType<T>() where T : Object => EngineLoop.Find<T>(false).FirstOrDefault();
        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => EngineLoop.Find<T>(findObjectsInactive == FindObjectsInactive.Include).FirstOrDefault();
        /// <summary>
        /// The sort mode is ignored in this stub, so InstanceID gives no ordering, unlike Unity,
        /// which then sorts the results by instance ID.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => EngineLoop.Find<T>(false);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object => EngineLoop.Find<T>(findObjectsInactive == FindObjectsInactive.Include);
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Unity needs no parameterless constructor here and calls Awake and OnEnable on the new
        /// instance, while this stub adds the new() constraint and only runs the constructor.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public sealed class GameObject : Object
    {
        internal List<Component> comps = new List<Component>();
        internal Transform tr;
        internal bool active = true, keep, asset;
        public int layer;
        /// <summary>
        /// This stub accepts any string as a tag, unlike Unity, whose setter fails for a tag that
        /// is not defined in the project.
        /// </summary>
        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            _name = name;
            Type tt = components.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);
            tr = (Transform)Activator.CreateInstance(tt);
            tr.go = this; comps.Add(tr);
            EngineLoop.gos.Add(this);
            foreach (var t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }
        public Transform transform => tr;
        public GameObject gameObject => this;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (tr.par == null || tr.par.go.activeInHierarchy);
        internal bool IsAsset { get { var t = tr; while (t.par != null) t = t.par; return t.go.asset; } }
        public void SetActive(bool value)
        {
            // Deactivating raises no OnDisable in this stub, unlike Unity; only a switch to active
            // reaches the components, through EngineLoop.Wake.
            if (active == value) return;
            active = value;
            if (value && activeInHierarchy && !IsAsset)
                foreach (var b in GetComponentsInChildren<MonoBehaviour>()) EngineLoop.Wake(b);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.go = this; comps.Add(c);
            c.Added();
            EngineLoop.Register(c);
            if (c is MonoBehaviour b && activeInHierarchy && !IsAsset) EngineLoop.Wake(b);
            return c;
        }
        public T GetComponent<T>() { foreach (var c in comps) if (c is T t) return t; return default; }
        public Component GetComponent(Type type) => comps.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => comps.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var l = new List<T>();
            if (includeInactive || activeInHierarchy) Collect(l, includeInactive);
            return l.ToArray();
        }
        void Collect<T>(List<T> l, bool inc)
        {
            foreach (var c in comps) if (c is T t) l.Add(t);
            foreach (var k in tr.kids) if (inc || k.go.active) k.go.Collect(l, inc);
        }
        public T GetComponentInParent<T>(bool includeInactive = false) => (T)(object)GetComponentInParent(typeof(T), includeInactive);
        public Component GetComponentInParent(Type t, bool includeInactive = false)
        {
            for (var x = tr; x != null; x = x.par)
                if (includeInactive || x.go.activeInHierarchy) { var c = x.go.GetComponent(t); if (c != null) return c; }
            return null;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            var mesh = Mesh.Primitive(type);
            g.AddComponent<MeshFilter>().sharedMesh = mesh;
            g.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Cube: g.AddComponent<BoxCollider>(); break;
                case PrimitiveType.Sphere: g.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: case PrimitiveType.Cylinder: g.AddComponent<CapsuleCollider>(); break;
                default: g.AddComponent<MeshCollider>().sharedMesh = mesh; break;
            }
            return g;
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        // Hook for stand-ins that need companions at once (runs inside AddComponent, before Awake).
        internal virtual void Added() { }
        public GameObject gameObject => go;
        public Transform transform => go.tr;
        public string tag { get => go.tag; set => go.tag = value; }
        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type type) => go.GetComponent(type);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => go.GetComponentInParent<T>(includeInactive);
        public Component GetComponentInParent(Type t, bool includeInactive = false) => go.GetComponentInParent(t, includeInactive);
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain auto-property here, so toggling it calls no OnEnable or OnDisable, which Unity
        /// would call.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        internal int order;
        internal Action upd, late, fix;
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine { owner = this };
            c.stack.Push(routine);
            EngineLoop.cos.Add(c);
            // Unity refuses to start a coroutine on an inactive GameObject and logs an error,
            // while this stub has no such check and steps the routine at once.
            EngineLoop.Step(c);
            return c;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.done = true; }
        public void StopAllCoroutines() { foreach (var c in EngineLoop.cos) if (c.owner == this) c.done = true; }
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal float s; public WaitForSeconds(float seconds) { s = seconds; } }
    public sealed class WaitForSecondsRealtime : YieldInstruction { internal float s; public WaitForSecondsRealtime(float time) { s = time; } }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object wait;
        internal double until;
        internal int frame;
        internal bool done;
    }

    public static class Time
    {
        internal static double t, ut, fixedT;
        internal static float dt, udt;
        internal static bool inFixed;
        public static float timeScale = 1f;
        public static int frameCount;
        public static float time => (float)(inFixed ? fixedT : t);
        public static float deltaTime => inFixed ? fixedDeltaTime : dt;
        public static float fixedDeltaTime => EngineLoop.FixedStep;
        public static float fixedTime => (float)fixedT;
        public static float unscaledTime => (float)ut;
        public static float unscaledDeltaTime => udt;
        /// <summary>
        /// Unity reports wall-clock time since startup here, while this stub returns the same clock
        /// as unscaledTime.
        /// </summary>
        public static float realtimeSinceStartup => (float)ut;
    }

    public static class Resources
    {
        internal static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();
        // Host side: makes an asset loadable by path (a GameObject becomes a prefab, see EngineLoop.MarkAsset).
        public static void Register(string path, Object asset)
        {
            if (asset is GameObject g) EngineLoop.MarkAsset(g);
            assets[path] = asset;
        }
        public static T Load<T>(string path) where T : Object => assets.TryGetValue(path, out var o) && o is T t && t ? t : null;
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => EngineLoop.All<T>();
    }

    public static class PlayerPrefs
    {
        public static readonly Dictionary<string, int> Ints = new Dictionary<string, int>();
        public static int GetInt(string key, int defaultValue = 0) => Ints.TryGetValue(key, out var v) ? v : defaultValue;
        public static void SetInt(string key, int value) => Ints[key] = value;
        public static void DeleteKey(string key) => Ints.Remove(key);
        public static bool HasKey(string key) => Ints.ContainsKey(key);
        /// <summary>
        /// Saving does nothing in this stub, and only ints are kept, in memory; Unity writes prefs
        /// to disk and also stores floats and strings.
        /// </summary>
        public static void Save() { }
    }

    public enum SystemLanguage { English, German, Unknown }
    public static class Application
    {
        /// <summary>
        /// A settable field here, while in Unity it is a read-only property that reports the
        /// device's language.
        /// </summary>
        public static SystemLanguage systemLanguage = SystemLanguage.English;
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    [Serializable]
    public class UnityEvent
    {
        List<UnityAction> calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => calls.Add(call);
        public void RemoveListener(UnityAction call) => calls.Remove(call);
        public void RemoveAllListeners() => calls.Clear();
        public void Invoke() { foreach (var c in calls.ToArray()) c(); }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager { }
}
