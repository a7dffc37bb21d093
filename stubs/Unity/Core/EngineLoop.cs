// Stand-in for Unity's player loop: object registry, messages, coroutines, Destroy, Instantiate, Find* and the frame order.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineLoop
    {
        public static float FixedStep = 0.02f;
        /// <summary>
        /// Every frame advances by this fixed step; Unity's deltaTime follows real frame times.
        /// </summary>
        public static float FrameStep = 1f / 60f;
        public static event Action PreFrame;
        public static event Action PostFrame;
        // Exceptions thrown by messages and coroutines (Unity logs them and goes on).
        public static readonly List<Exception> Errors = new List<Exception>();

        internal static readonly List<GameObject> gos = new List<GameObject>();
        internal static readonly List<MonoBehaviour> mbs = new List<MonoBehaviour>();
        internal static readonly List<Collider> cols = new List<Collider>();
        internal static readonly List<Rigidbody> bodies = new List<Rigidbody>();
        internal static readonly List<Coroutine> cos = new List<Coroutine>();
        static readonly List<(Object o, double at)> doomed = new List<(Object, double)>();
        static List<WeakReference<Object>> all = new List<WeakReference<Object>>();
        static int allMark = 4096;

        public static IEnumerable<GameObject> AllObjects => gos.Where(g => !g.destroyed && !g.IsAsset).ToArray();

        // Host side: turns a GameObject (and everything under it) into a prefab asset: no messages,
        // not found by Find*/physics, survives UnloadScene. Mark it before adding components to skip Awake.
        public static GameObject MarkAsset(GameObject go) { go.transform.root.go.asset = true; return go; }

        public static void Run(float seconds)
        {
            double end = Time.ut + seconds - 1e-6;
            while (Time.ut < end) Frame();
        }

        public static void Frame()
        {
            Fire(PreFrame, "PreFrame");
            Time.udt = FrameStep; Time.dt = FrameStep * Time.timeScale;
            Time.ut += Time.udt; Time.t += Time.dt;
            foreach (var b in mbs.ToArray())
                if (!b.destroyed && b.awoken && !b.started && b.isActiveAndEnabled && !b.go.IsAsset)
                {
                    b.started = true;
                    if (Call(b, "Start") is IEnumerator e) b.StartCoroutine(e);
                }
            Time.inFixed = true;
            // There is no cap on catch-up fixed steps; Unity limits the time one frame can feed to
            // FixedUpdate by Time.maximumDeltaTime.
            while (Time.fixedT + FixedStep <= Time.t + 1e-7)
            {
                Time.fixedT += FixedStep;
                foreach (var b in Ready()) Run(b, b.fix, "FixedUpdate");
                Physics.Step(FixedStep);
            }
            Time.inFixed = false;
            foreach (var b in Ready()) Run(b, b.upd, "Update");
            Resume(false);
            foreach (var b in Ready()) Run(b, b.late, "LateUpdate");
            // End-of-frame coroutines run here before pending destroys are flushed; in Unity,
            // WaitForEndOfFrame resumes after rendering, by which time that frame's Destroy calls
            // have taken effect.
            Resume(true);
            Flush();
            Time.frameCount++;
            Fire(PostFrame, "PostFrame");
        }
        static void Fire(Action ev, string what)
        {
            if (ev == null) return;
            foreach (Action a in ev.GetInvocationList())
                try { a(); } catch (Exception e) { Report(e, null, what); }
        }

        /// <summary>
        /// Takes effect at once; Unity's SceneManager.LoadScene swaps scenes in the following
        /// frame.
        /// </summary>
        public static void UnloadScene()
        {
            foreach (var g in gos.ToArray())
                if (!g.destroyed && g.tr.par == null && !g.keep && !g.asset) DestroyNow(g);
            Sweep();
        }

        public static void Reset()
        {
            foreach (var g in gos.ToArray()) if (g.tr.par == null) DestroyNow(g);
            gos.Clear(); mbs.Clear(); cols.Clear(); bodies.Clear(); cos.Clear(); doomed.Clear(); all.Clear();
            Resources.assets.Clear(); PlayerPrefs.Ints.Clear(); Physics.ignored.Clear();
            Physics.gravity = new Vector3(0, -9.81f, 0);
            Time.t = Time.ut = Time.fixedT = 0; Time.dt = Time.udt = 0; Time.frameCount = 0; Time.timeScale = 1f;
            Random.InitState(1234);
            Errors.Clear();
        }

        static MonoBehaviour[] Ready() => mbs.Where(b => !b.destroyed && b.started && b.isActiveAndEnabled && !b.go.IsAsset).ToArray();
        static void Run(MonoBehaviour b, Action a, string what)
        {
            if (a == null || b.destroyed) return;
            try { a(); } catch (Exception e) { Report(e, b, what); }
        }

        static readonly Dictionary<(Type, string), MethodInfo> msgs = new Dictionary<(Type, string), MethodInfo>();
        static MethodInfo Msg(Type t, string n)
        {
            if (msgs.TryGetValue((t, n), out var m)) return m;
            for (var k = t; k != null && k != typeof(MonoBehaviour) && m == null; k = k.BaseType)
                m = k.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).FirstOrDefault(x => x.Name == n);
            return msgs[(t, n)] = m;
        }
        internal static object Call(MonoBehaviour b, string n, params object[] args)
        {
            var m = Msg(b.GetType(), n);
            if (m == null) return null;
            try { return m.Invoke(b, m.GetParameters().Length == 0 ? null : args); }
            catch (TargetInvocationException e) { Report(e.InnerException, b, n); return null; }
        }
        static Action Del(MonoBehaviour b, string n)
        {
            var m = Msg(b.GetType(), n);
            return m == null || m.GetParameters().Length > 0 || m.ReturnType != typeof(void) ? null : (Action)Delegate.CreateDelegate(typeof(Action), b, m);
        }
        static readonly HashSet<string> told = new HashSet<string>();
        static void Report(Exception e, Object b, string where)
        {
            Errors.Add(e);
            string key = (b is null ? "" : b.GetType().Name + ".") + where + ": " + e.GetType().Name + ": " + e.Message;
            // Each distinct message is printed only once, though Errors still collects every
            // exception; Unity logs an exception each time it is thrown.
            if (told.Add(key)) Console.Error.WriteLine("[Engine] " + key + "\n" + e.StackTrace);
        }

        // Sends a message (e.g. OnCollisionEnter) to every MonoBehaviour on the object.
        internal static void Send(GameObject g, string n, object arg)
        {
            foreach (var b in g.comps.OfType<MonoBehaviour>().ToArray()) if (b.awoken && !b.destroyed) Call(b, n, arg);
        }

        internal static void Track(Object o)
        {
            all.Add(new WeakReference<Object>(o));
            if (all.Count < allMark) return;
            all.RemoveAll(w => !w.TryGetTarget(out var x) || x.destroyed);
            allMark = Math.Max(4096, all.Count * 2);
        }
        internal static T[] All<T>() where T : Object
        {
            var l = new List<T>();
            foreach (var w in all) if (w.TryGetTarget(out var o) && !o.destroyed && o is T t) l.Add(t);
            return l.ToArray();
        }
        internal static T[] Find<T>(bool inactive) where T : Object
        {
            if (!typeof(Component).IsAssignableFrom(typeof(T)) && typeof(T) != typeof(GameObject)) return All<T>();
            var l = new List<T>();
            foreach (var g in gos)
            {
                if (g.destroyed || g.IsAsset || !(inactive || g.activeInHierarchy)) continue;
                if (g is T tg) l.Add(tg);
                foreach (var c in g.comps) if (c is T t) l.Add(t);
            }
            return l.ToArray();
        }

        internal static void Register(Component c)
        {
            if (c is Collider k) cols.Add(k);
            if (c is Rigidbody r) bodies.Add(r);
            if (c is MonoBehaviour b)
            {
                b.upd = Del(b, "Update"); b.late = Del(b, "LateUpdate"); b.fix = Del(b, "FixedUpdate");
                b.order = b.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0;
                int i = mbs.Count;
                while (i > 0 && mbs[i - 1].order > b.order) i--;
                mbs.Insert(i, b);
            }
        }
        internal static void Wake(MonoBehaviour b)
        {
            if (b.awoken || b.destroyed) return;
            b.awoken = true;
            Call(b, "Awake");
        }

        internal static void Step(Coroutine c)
        {
            while (!c.done)
            {
                var e = c.stack.Peek();
                bool more;
                try { more = e.MoveNext(); }
                catch (Exception x) { Report(x, c.owner, "coroutine"); c.done = true; return; }
                if (!more) { c.stack.Pop(); if (c.stack.Count == 0) c.done = true; continue; }
                object y = e.Current;
                if (y is IEnumerator n) { c.stack.Push(n); continue; }
                c.wait = y; c.frame = Time.frameCount;
                c.until = y is WaitForSeconds w ? Time.t + w.s : y is WaitForSecondsRealtime r ? Time.ut + r.s : 0;
                return;
            }
        }
        static void Resume(bool endOfFrame)
        {
            foreach (var c in cos.ToArray())
            {
                if (c.done) continue;
                if (c.owner.destroyed || !c.owner.go.activeInHierarchy) { c.done = true; continue; }
                // Other yielded values resume after the next Update; Unity waits for the fixed
                // step on WaitForFixedUpdate and for completion on an AsyncOperation.
                bool go = endOfFrame ? c.wait is WaitForEndOfFrame
                    : !(c.wait is WaitForEndOfFrame) && Time.frameCount > c.frame && (c.wait switch
                    {
                        WaitForSeconds _ => Time.t >= c.until - 1e-9,
                        WaitForSecondsRealtime _ => Time.ut >= c.until - 1e-9,
                        Coroutine k => k.done,
                        _ => true
                    });
                if (go) Step(c);
            }
            cos.RemoveAll(c => c.done);
        }

        internal static void Destroy(Object o, float t)
        {
            if ((object)o != null && !o.destroyed) doomed.Add((o, Time.t + t));
        }
        static void Flush()
        {
            while (true)
            {
                var due = doomed.Where(d => d.at <= Time.t + 1e-9).ToList();
                if (due.Count == 0) break;
                doomed.RemoveAll(d => d.at <= Time.t + 1e-9);
                foreach (var d in due) DestroyNow(d.o);
            }
            Sweep();
        }
        static void Sweep()
        {
            gos.RemoveAll(g => g.destroyed); mbs.RemoveAll(b => b.destroyed);
            cols.RemoveAll(c => c.destroyed); bodies.RemoveAll(b => b.destroyed);
        }
        internal static void DestroyNow(Object o)
        {
            // Destroying a Transform silently does nothing here; Unity refuses it with an error.
            if ((object)o == null || o.destroyed || o is Transform) return;
            if (o is GameObject g)
            {
                var list = g.GetComponentsInChildren<Component>(true);
                // Only OnDestroy is sent, here and for a single component; Unity first calls
                // OnDisable on enabled behaviours of an active object.
                foreach (var b in list.OfType<MonoBehaviour>()) if (b.awoken) Call(b, "OnDestroy");
                g.tr.par?.kids.Remove(g.tr);
                g.tr.par = null;
                foreach (var c in list) { c.destroyed = true; c.go.destroyed = true; }
            }
            else if (o is Component c)
            {
                if (c is MonoBehaviour b && b.awoken) Call(b, "OnDestroy");
                c.go.comps.Remove(c);
                c.destroyed = true;
            }
            else o.destroyed = true;
        }

        // Instantiate: copies the hierarchy, re-points references inside it to the copies; assets stay shared.
        static readonly MethodInfo mclone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        internal static Object Clone(Object orig, Transform parent, bool stay, bool place, Vector3 pos, Quaternion rot)
        {
            GameObject src = orig as GameObject ?? (orig as Component)?.go;
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            if (src == null)
            {
                var o = (Object)mclone.Invoke(orig, null);
                o.Fresh(); o._name = orig._name + "(Clone)";
                Remap(o, map, 0);
                return o;
            }
            Dup(src, map);
            foreach (var v in map.Values.ToArray()) Remap(v, map, 0);
            var root = (GameObject)map[src];
            root._name = src._name + "(Clone)";
            Transform rt = root.tr;
            rt.par = null;
            Transform.version++;
            if (place) { rt.lp = pos; rt.lr = rot; }
            else if (parent == null || stay) { rt.lp = src.tr.position; rt.lr = src.tr.rotation; }
            if (parent != null) rt.SetParent(parent, stay);
            var objs = map.Values.Cast<Object>().ToArray();
            foreach (var x in objs)
            {
                x.Fresh();
                if (x is GameObject g) { g.keep = g.asset = false; gos.Add(g); }
                if (x is MonoBehaviour b) b.awoken = b.started = false;
                if (x is Rigidbody r) r.contacts = new HashSet<Collider>();
                if (x is Component c) Register(c);
            }
            if (root.activeInHierarchy)
                foreach (var b in root.GetComponentsInChildren<MonoBehaviour>()) Wake(b);
            return (Object)map[orig];
        }
        static void Dup(GameObject g, Dictionary<object, object> map)
        {
            map[g] = mclone.Invoke(g, null);
            foreach (var c in g.comps) map[c] = mclone.Invoke(c, null);
            foreach (var k in g.tr.kids) Dup(k.go, map);
        }
        static readonly Dictionary<Type, FieldInfo[]> fields = new Dictionary<Type, FieldInfo[]>();
        static FieldInfo[] Fields(Type t)
        {
            if (fields.TryGetValue(t, out var f)) return f;
            var l = new List<FieldInfo>();
            for (var k = t; k != null; k = k.BaseType)
                l.AddRange(k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(x => !x.FieldType.IsPrimitive && !x.FieldType.IsEnum && x.FieldType != typeof(string)));
            return fields[t] = l.ToArray();
        }
        static void Remap(object o, Dictionary<object, object> map, int depth)
        {
            foreach (var f in Fields(o.GetType()))
            {
                object v = f.GetValue(o), n = Map(v, map, depth);
                if (!ReferenceEquals(v, n)) f.SetValue(o, n);
            }
        }
        static object Map(object v, Dictionary<object, object> map, int depth)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                case Delegate _: return null;
                case Array a:
                    var arr = (Array)a.Clone();
                    if (!a.GetType().GetElementType().IsValueType)
                        for (int i = 0; i < arr.Length; i++) arr.SetValue(Map(arr.GetValue(i), map, depth), i);
                    return arr;
                case IList l when v.GetType().IsGenericType:
                    var nl = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var x in l) if (!(x is Delegate)) nl.Add(Map(x, map, depth));
                    return nl;
            }
            Type t = v.GetType();
            if (t.IsGenericType && t.Namespace == "System.Collections.Generic")
                try { return Activator.CreateInstance(t, v); } catch { return v; }
            if (!t.IsValueType && t.IsDefined(typeof(SerializableAttribute), false) && t.Assembly != typeof(object).Assembly && depth < 8)
            {
                var c = mclone.Invoke(v, null);
                Remap(c, map, depth + 1);
                return c;
            }
            return v;
        }
    }
}
