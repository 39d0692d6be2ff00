// Stand-in for UnityEngine.Object (null rule, Instantiate as a deep copy, Destroy), ScriptableObject and Resources.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class Object
    {
        static int nextId;
        internal int id = NewId();
        internal bool destroyed;
        internal string m_name = "";

        public string name
        {
            get { return GetName(); }
            set { SetName(value); }
        }

        internal virtual string GetName() { return m_name; }
        internal virtual void SetName(string value) { m_name = value ?? ""; }

        // Unity's rule: a destroyed object compares equal to null.
        static bool IsNull(Object o) { return (object)o == null || o.destroyed; }

        public static bool operator ==(Object x, Object y)
        {
            bool xn = IsNull(x), yn = IsNull(y);
            if (xn || yn) return xn && yn;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) { return !(x == y); }

        public override bool Equals(object other)
        {
            if (other == null) return destroyed;
            return other is Object o && this == o;
        }

        public override int GetHashCode() { return id; }

        public override string ToString() { return destroyed ? "null" : name + " (" + GetType().FullName + ")"; }

        public static T Instantiate<T>(T original) where T : Object
        {
            if (original is GameObject || original is Component)
            {
                Transform t = AsGameObject(original).transform;
                return Cloner.Clone(original, null, t.position, t.rotation, true);
            }
            return Cloner.CloneAsset(original);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return Instantiate(original, parent, false);
        }

        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            if (!(original is GameObject || original is Component)) return Cloner.CloneAsset(original);
            Transform t = AsGameObject(original).transform;
            if (instantiateInWorldSpace || parent == null) return Cloner.Clone(original, parent, t.position, t.rotation, true);
            return Cloner.Clone(original, parent, t.localPosition, t.localRotation, false);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return Instantiate(original, position, rotation, null);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            if (!(original is GameObject || original is Component)) return Cloner.CloneAsset(original);
            return Cloner.Clone(original, parent, position, rotation, true);
        }

        static GameObject AsGameObject(Object o)
        {
            if (IsNull(o)) throw new ArgumentException("The Object you want to instantiate is null.");
            return o is GameObject go ? go : ((Component)o).gameObject;
        }

        public static void Destroy(Object obj) { Destroy(obj, 0f); }

        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            Engine.QueueDestroy(obj, Time.time + Math.Max(0f, t));
        }

        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj)) return;
            Engine.DestroyNow(obj);
        }

        // There are no scenes to unload, so nothing to keep alive.
        public static void DontDestroyOnLoad(Object target) { }

        internal static int NewId() { return ++nextId; }

        internal Object ShallowCopy() { return (Object)MemberwiseClone(); }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            return (T)CreateInstance(typeof(T));
        }

        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Engine.assets.Add(so);
            return so;
        }
    }

    public static class Resources
    {
        // Every live object of the type, active or not (prefabs under inactive holders included).
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var result = new List<T>();
            foreach (GameObject go in Engine.objects) if (go is T g && !go.destroyed) result.Add(g);
            foreach (Component c in Engine.components) if (c is T t && !c.destroyed) result.Add(t);
            foreach (Object o in Engine.assets) if (o is T a && !o.destroyed) result.Add(a);
            return result.ToArray();
        }
    }

    // Unity's Instantiate: a deep copy of the object, its children and their components' serialized fields.
    internal static class Cloner
    {
        internal static T Clone<T>(T original, Transform parent, Vector3 pos, Quaternion rot, bool world) where T : Object
        {
            GameObject src = original is GameObject g ? g : ((Component)(Object)original).gameObject;
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<KeyValuePair<Component, Component>>();
            GameObject root = Shell(src, map, pairs);
            root.m_name = src.m_name + "(Clone)";
            foreach (var p in pairs) CopyFields(p.Key, p.Value, map);

            Transform t = root.transform;
            t.localScale = src.transform.localScale;
            t.SetParentRaw(parent);
            if (world)
            {
                t.position = pos;
                t.rotation = rot;
            }
            else
            {
                t.localPosition = pos;
                t.localRotation = rot;
            }
            if (root.activeInHierarchy) Engine.Activate(root);
            return original is GameObject ? (T)(Object)root : (T)map[original];
        }

        // New GameObjects and components, with nothing awake yet; children keep their local placement.
        static GameObject Shell(GameObject src, Dictionary<object, object> map, List<KeyValuePair<Component, Component>> pairs)
        {
            var go = new GameObject(src.m_name);
            go.m_activeSelf = src.m_activeSelf;
            go.layer = src.layer;
            go.tag = src.tag;
            map[src] = go;
            map[src.transform] = go.transform;
            go.transform.localPosition = src.transform.localPosition;
            go.transform.localRotation = src.transform.localRotation;
            go.transform.localScale = src.transform.localScale;
            foreach (Component c in src.components.ToList())
            {
                if (c is Transform || c.destroyed) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                if (c is Behaviour b) ((Behaviour)copy).m_enabled = b.m_enabled;
                go.Attach(copy);
                map[c] = copy;
                pairs.Add(new KeyValuePair<Component, Component>(c, copy));
            }
            foreach (Transform child in src.transform.children.ToList())
            {
                GameObject sub = Shell(child.gameObject, map, pairs);
                sub.transform.SetParentRaw(go.transform);
            }
            return go;
        }

        static readonly HashSet<Type> Core = new HashSet<Type>
        {
            typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform), typeof(object)
        };

        // Engine types keep all their data (as Unity's native side does); other types only their public fields.
        static bool IsEngineType(Type t)
        {
            return t.Assembly == typeof(Object).Assembly && t.Namespace != null
                && (t.Namespace.StartsWith("UnityEngine") || t.Namespace.StartsWith("TMPro"));
        }

        static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            for (Type t = from.GetType(); t != null && !Core.Contains(t); t = t.BaseType)
            {
                bool engine = IsEngineType(t);
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                    // Private fields of game scripts are skipped even when marked
                    // [SerializeField], so the clone keeps their initializer values; Unity's
                    // Instantiate copies such fields.
                    if (!engine && !f.IsPublic) continue;
                    f.SetValue(to, CopyValue(f.GetValue(from), map));
                }
            }
        }

        static bool IsSerializableClass(Type t)
        {
            return t.IsDefined(typeof(SerializableAttribute), false) && !typeof(Delegate).IsAssignableFrom(t)
                && t.Assembly != typeof(object).Assembly;
        }

        static object CopyValue(object v, Dictionary<object, object> map)
        {
            if (v == null) return null;
            if (v is Object uo) return map.TryGetValue(uo, out object m) ? m : uo;
            Type t = v.GetType();
            if (t.IsValueType || v is string) return v;
            if (map.TryGetValue(v, out object done)) return done;
            if (v is Array a)
            {
                // Multidimensional arrays get a shallow Clone, so any objects in them are shared
                // with the original; Unity does not serialize such arrays.
                if (a.Rank != 1) return a.Clone();
                Array n = Array.CreateInstance(t.GetElementType(), a.Length);
                map[v] = n;
                for (int i = 0; i < a.Length; i++) n.SetValue(CopyValue(a.GetValue(i), map), i);
                return n;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var n = (IList)Activator.CreateInstance(t);
                map[v] = n;
                foreach (object e in (IList)v) n.Add(CopyValue(e, map));
                return n;
            }
            // Dictionaries are copied entry by entry here. Unity cannot serialize them, so in
            // Unity a cloned Dictionary field holds only what its initializer makes.
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Dictionary<,>))
            {
                var n = (IDictionary)Activator.CreateInstance(t);
                map[v] = n;
                foreach (DictionaryEntry e in (IDictionary)v) n[CopyValue(e.Key, map)] = CopyValue(e.Value, map);
                return n;
            }
            if (IsSerializableClass(t))
            {
                object n = RuntimeHelpers.GetUninitializedObject(t);
                map[v] = n;
                for (Type c = t; c != null && c != typeof(object); c = c.BaseType)
                    foreach (FieldInfo f in c.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        f.SetValue(n, CopyValue(f.GetValue(v), map));
                return n;
            }
            // Any other reference, such as a delegate or a class without [Serializable], is shared
            // with the original. Unity does not serialize these, so its clone keeps the field's
            // initializer value instead.
            return v;
        }

        // Assets (ScriptableObject, Material ...): a new object with the same data, containers copied.
        internal static T CloneAsset<T>(T original) where T : Object
        {
            if ((object)original == null || original.destroyed) throw new ArgumentException("The Object you want to instantiate is null.");
            Object copy = original.ShallowCopy();
            copy.id = Object.NewId();
            copy.destroyed = false;
            copy.m_name = original.m_name + "(Clone)";
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            map[original] = copy;
            for (Type t = copy.GetType(); t != null && !Core.Contains(t); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly) f.SetValue(copy, CopyValue(f.GetValue(original), map));
            if (copy is ScriptableObject) Engine.assets.Add(copy);
            return (T)copy;
        }
    }
}
