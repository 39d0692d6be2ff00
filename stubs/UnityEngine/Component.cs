// Stand-in for UnityEngine.Component, Behaviour and MonoBehaviour (enabled state, coroutines), written from src/'s calls.
using System;
using System.Collections;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject go;

        public GameObject gameObject { get { return go; } }
        /// <summary>
        /// This gives null when no game object is attached. In Unity, a component always belongs to
        /// a game object, so its transform is not null unless it has been destroyed.
        /// </summary>
        public Transform transform { get { return go != null ? go.transform : null; } }

        internal override string GetName() { return go != null ? go.m_name : m_name; }

        internal override void SetName(string value)
        {
            if (go != null) go.m_name = value ?? "";
            else m_name = value ?? "";
        }

        public T GetComponent<T>() { return go.GetComponent<T>(); }
        public T[] GetComponents<T>() { return go.GetComponents<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive) { return go.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>() { return go.GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return go.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() { return go.GetComponentInParent<T>(false); }
    }

    public class Behaviour : Component
    {
        internal bool m_enabled = true;

        public bool isActiveAndEnabled { get { return m_enabled && !destroyed && go != null && go.activeInHierarchy; } }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;

        // Runs the routine at once up to its first yield; the frame loop resumes it.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new ArgumentNullException(nameof(routine));
            if (!go.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            var c = new Coroutine { owner = this, routine = routine };
            c.stack.Push(routine);
            Engine.coroutines.Add(c);
            Engine.Advance(c);
            return c;
        }
    }
}
