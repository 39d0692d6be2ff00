// Stand-in for UnityEngine.GameObject (components, active state, lookups), written from src/'s calls.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool m_activeSelf = true;
        readonly Transform m_transform;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            m_name = name ?? "";
            Engine.objects.Add(this);
            m_transform = new Transform();
            Attach(m_transform);
        }

        public Transform transform { get { return m_transform; } }
        /// <summary>
        /// Any int is kept here; Unity accepts only layers 0 to 31 and reports an error for any
        /// other value.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted here, whereas Unity throws when the tag is not defined in its tag
        /// list.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public bool activeSelf { get { return m_activeSelf; } }

        public bool activeInHierarchy
        {
            get
            {
                if (destroyed) return false;
                for (Transform t = m_transform; t != null; t = t.m_parent)
                    if (!t.go.m_activeSelf) return false;
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (destroyed || m_activeSelf == value) return;
            bool was = activeInHierarchy;
            m_activeSelf = value;
            bool now = activeInHierarchy;
            if (was == now) return;
            if (now) Engine.Activate(this);
            else Engine.Deactivate(this);
        }

        internal void Attach(Component c)
        {
            c.go = this;
            components.Add(c);
            Engine.components.Add(c);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (c is MonoBehaviour mb && activeInHierarchy) Engine.Awaken(mb);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components) if (c is T t) return t;
            return default;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (Component c in components) if (c is T t) list.Add(t);
            return list.ToArray();
        }

        // Depth first: this object, then its children in order; inactive objects only when asked.
        internal void Collect<T>(List<T> into, bool includeInactive, bool firstOnly)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (Component c in components)
            {
                if (c is T t)
                {
                    into.Add(t);
                    if (firstOnly) return;
                }
            }
            foreach (Transform child in m_transform.children)
            {
                child.go.Collect(into, includeInactive, firstOnly);
                if (firstOnly && into.Count > 0) return;
            }
        }

        public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(list, includeInactive, true);
            return list.Count > 0 ? list[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(list, includeInactive, false);
            return list.ToArray();
        }

        public T GetComponentInParent<T>() { return GetComponentInParent<T>(false); }

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = m_transform; t != null; t = t.m_parent)
            {
                if (!includeInactive && !t.go.activeInHierarchy) continue;
                T found = t.go.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        // The first active object with this name.
        public static GameObject Find(string name)
        {
            foreach (GameObject go in Engine.objects)
                if (go.m_name == name && go.activeInHierarchy) return go;
            return null;
        }
    }
}
