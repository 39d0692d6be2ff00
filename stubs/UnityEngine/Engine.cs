// The stand-in host's frame loop (not part of real Unity), plus stand-ins for UnityEngine.Time, Coroutine and WaitForSeconds.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        public static int Frame { get; private set; }

        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Component> components = new List<Component>();
        internal static readonly List<Object> assets = new List<Object>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<KeyValuePair<Object, float>> pending = new List<KeyValuePair<Object, float>>();
        static readonly Dictionary<Type, Dictionary<string, MethodInfo>> methods = new Dictionary<Type, Dictionary<string, MethodInfo>>();

        // One frame: Start for new behaviours, FixedUpdate, Update, coroutines, LateUpdate, OnGUI, destroys.
        public static void Step()
        {
            Frame++;
            Time.time += Time.deltaTime;
            List<MonoBehaviour> list = components.OfType<MonoBehaviour>().ToList();
            foreach (MonoBehaviour mb in list)
            {
                if (mb.started || !mb.awoken || !mb.isActiveAndEnabled) continue;
                mb.started = true;
                Send(mb, "Start");
            }
            // FixedUpdate goes out exactly once per Step, before Update, whereas the engine runs
            // it zero or several times a frame, as many as fixed steps fit in the elapsed time.
            Pass(list, "FixedUpdate");
            Pass(list, "Update");
            RunCoroutines();
            Pass(list, "LateUpdate");
            GUI.BeginFrame();
            // OnGUI goes out once per Step, whereas the engine sends it several times a frame,
            // once for each GUI event such as layout and repaint.
            Pass(list, "OnGUI");
            RunDestroys();
        }

        // Destroys every object and clears the loop, the clock and the random seed.
        public static void Reset()
        {
            foreach (GameObject go in objects.Where(o => o.transform.m_parent == null).ToList()) DestroyNow(go);
            foreach (GameObject go in objects) go.destroyed = true;
            foreach (Component c in components) c.destroyed = true;
            foreach (Object o in assets) o.destroyed = true;
            objects.Clear();
            components.Clear();
            assets.Clear();
            coroutines.Clear();
            pending.Clear();
            Frame = 0;
            Time.time = 0f;
            Random.InitState(1);
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        // Live components of the type; only those on active objects unless asked.
        public static List<T> All<T>(bool includeInactive = false) where T : Component
        {
            var list = new List<T>();
            foreach (Component c in components)
                if (c is T t && !c.destroyed && (includeInactive || c.go.activeInHierarchy)) list.Add(t);
            return list;
        }

        static void Pass(List<MonoBehaviour> list, string message)
        {
            foreach (MonoBehaviour mb in list)
                if (mb.started && mb.isActiveAndEnabled) Send(mb, message);
        }

        // The most-derived no-parameter instance method of that name, public or not.
        static MethodInfo Find(Type type, string name)
        {
            if (!methods.TryGetValue(type, out var byName)) methods[type] = byName = new Dictionary<string, MethodInfo>();
            if (byName.TryGetValue(name, out MethodInfo m)) return m;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (m != null) break;
            }
            byName[name] = m;
            return m;
        }

        // Calls a message on a behaviour; an exception is printed and the frame goes on.
        internal static void Send(MonoBehaviour mb, string message)
        {
            MethodInfo m = Find(mb.GetType(), message);
            if (m == null) return;
            try
            {
                m.Invoke(mb, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }

        internal static void Awaken(MonoBehaviour mb)
        {
            if (mb.awoken) return;
            mb.awoken = true;
            Send(mb, "Awake");
            if (!mb.destroyed && mb.m_enabled && mb.go.activeInHierarchy) Send(mb, "OnEnable");
        }

        // Visits the object and the children that are active themselves, parents first.
        static void Walk(GameObject root, List<GameObject> into)
        {
            into.Add(root);
            foreach (Transform c in root.transform.children)
                if (c.go.m_activeSelf) Walk(c.go, into);
        }

        // The object has just become active in the hierarchy: Awake where still pending, else OnEnable.
        internal static void Activate(GameObject root)
        {
            var list = new List<GameObject>();
            Walk(root, list);
            foreach (GameObject go in list)
            {
                foreach (Component c in go.components.ToArray())
                {
                    if (!(c is MonoBehaviour mb) || mb.destroyed || !go.activeInHierarchy) continue;
                    if (!mb.awoken) Awaken(mb);
                    else if (mb.m_enabled) Send(mb, "OnEnable");
                }
            }
        }

        // The object has just become inactive in the hierarchy: OnDisable; its coroutines stop.
        internal static void Deactivate(GameObject root)
        {
            var list = new List<GameObject>();
            Walk(root, list);
            foreach (GameObject go in list)
            {
                foreach (Component c in go.components.ToArray())
                {
                    if (!(c is MonoBehaviour mb)) continue;
                    foreach (Coroutine co in coroutines) if (co.owner == mb) co.done = true;
                    if (mb.awoken && mb.m_enabled && !mb.destroyed) Send(mb, "OnDisable");
                }
            }
        }

        internal static void QueueDestroy(Object obj, float due)
        {
            pending.Add(new KeyValuePair<Object, float>(obj, due));
        }

        static void RunDestroys()
        {
            while (true)
            {
                var due = pending.Where(p => p.Value <= Time.time + 1e-4f).ToList();
                if (due.Count == 0) return;
                pending.RemoveAll(p => p.Value <= Time.time + 1e-4f);
                foreach (var p in due) DestroyNow(p.Key);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if ((object)obj == null || obj.destroyed) return;
            if (obj is GameObject go)
            {
                DestroyGameObject(go);
            }
            else if (obj is Transform t)
            {
                Debug.LogError("Can't destroy Transform component of '" + t.name + "'.");
            }
            else if (obj is Component c)
            {
                if (c is MonoBehaviour mb && mb.awoken)
                {
                    if (mb.m_enabled && c.go.activeInHierarchy) Send(mb, "OnDisable");
                    Send(mb, "OnDestroy");
                }
                c.destroyed = true;
                c.go.components.Remove(c);
                components.Remove(c);
            }
            else
            {
                obj.destroyed = true;
                assets.Remove(obj);
            }
        }

        static void DestroyGameObject(GameObject root)
        {
            if (root.activeInHierarchy) Deactivate(root);
            var all = new List<GameObject>();
            Subtree(root, all);
            foreach (GameObject go in all)
                foreach (Component c in go.components.ToArray())
                    if (c is MonoBehaviour mb && mb.awoken && !mb.destroyed) Send(mb, "OnDestroy");
            foreach (GameObject go in all)
            {
                foreach (Component c in go.components)
                {
                    c.destroyed = true;
                    components.Remove(c);
                }
                go.destroyed = true;
                objects.Remove(go);
            }
            root.transform.SetParentRaw(null);
        }

        static void Subtree(GameObject go, List<GameObject> into)
        {
            into.Add(go);
            foreach (Transform c in go.transform.children) Subtree(c.go, into);
        }

        static void RunCoroutines()
        {
            foreach (Coroutine c in coroutines.ToList())
            {
                if (c.done || c.lastFrame == Frame) continue;
                if (c.owner.destroyed || !c.owner.go.activeInHierarchy) { c.done = true; continue; }
                if (c.waitFor != null && !c.waitFor.done) continue;
                if (Time.time + 1e-4f < c.waitUntil) continue;
                c.waitFor = null;
                Advance(c);
            }
            coroutines.RemoveAll(c => c.done);
        }

        // Runs the coroutine to its next yield: null waits a frame, WaitForSeconds waits that long,
        // a nested IEnumerator runs first, a Coroutine is waited for.
        internal static void Advance(Coroutine c)
        {
            c.lastFrame = Frame;
            while (!c.done)
            {
                if (c.stack.Count == 0) { c.done = true; return; }
                IEnumerator top = c.stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    c.done = true;
                    return;
                }
                if (!more) { c.stack.Pop(); continue; }
                object y = top.Current;
                if (y is IEnumerator nested) { c.stack.Push(nested); continue; }
                if (y is WaitForSeconds w) c.waitUntil = Time.time + w.seconds;
                else if (y is Coroutine other) c.waitFor = other;
                return;
            }
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        /// <summary>
        /// deltaTime is fixed at 0.02 s, unlike the engine's measured length of the last frame, and
        /// Step adds exactly this to Time.time, so 50 Steps make one game second; fixedDeltaTime
        /// has no setter here, while the engine's can be set.
        /// </summary>
        public static float deltaTime { get { return 0.02f; } }
        public static float fixedDeltaTime { get { return 0.02f; } }
        public static int frameCount { get { return Engine.Frame; } }
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal float waitUntil;
        internal Coroutine waitFor;
        internal int lastFrame;
        internal bool done;
    }

    public sealed class WaitForSeconds
    {
        internal float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
}
