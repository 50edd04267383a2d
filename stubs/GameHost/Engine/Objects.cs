// Stand-in for the engine's object model (UnityEngine): Object, GameObject, Component, Transform,
// Behaviour and MonoBehaviour, with cloning, destruction and the Awake/Start/OnDestroy lifecycle.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    public class Object
    {
        private string m_name = "";
        internal bool m_destroyed;

        public string name { get => m_name; set => m_name = value ?? ""; }

        internal static bool IsNull(Object o) => o is null || o.m_destroyed;

        // A destroyed object compares equal to null, as in the engine.
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static T Instantiate<T>(T original) where T : Object => Cloner.Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Cloner.Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            Cloner.Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            Cloner.Clone(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            Cloner.Clone(original, parent, true, position, rotation);

        /// <summary>Destroys at once: OnDestroy runs on the object's behaviours and it then compares equal to null.</summary>
        public static void Destroy(Object obj)
        {
            // Unity does not destroy at once. It delays the destruction until after the current
            // frame's update loop, so an object that Unity still reports as alive for the rest of
            // the frame is already null here.
            if (IsNull(obj)) return;
            if (obj is GameObject go) go.DestroyHierarchy();
            else if (obj is Transform t) t.gameObject.DestroyHierarchy();
            else if (obj is Component c) c.gameObject.RemoveComponent(c);
            else obj.m_destroyed = true;
        }

        /// <summary>Every live component of that type in an active GameObject.</summary>
        public static T[] FindObjectsOfType<T>() where T : Component => GameObject.s_live.Where(g => g.activeInHierarchy)
            .SelectMany(g => g.m_components.OfType<T>()).ToArray();

        public static void DontDestroyOnLoad(Object target)
        {
            // There is one scene and it never unloads, so every object already survives.
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_live = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();
        private bool m_activeSelf = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
            s_live.Add(this);
        }

        public Transform transform => (Transform)m_components[0];
        public GameObject gameObject => this;
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => m_activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public string tag { get; set; } = "Untagged";

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            m_activeSelf = value;
            // Activating runs only Awake, and only on behaviours not yet awoken. Unlike Unity, no
            // OnEnable is called here, and SetActive(false) calls no OnDisable.
            if (value) Lifecycle.AwakeHierarchy(this);
        }

        /// <summary>The first active object of that name.</summary>
        public static GameObject Find(string name) => s_live.FirstOrDefault(g => g.name == name && g.activeInHierarchy);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(req.m_Type0) == null) AddComponent(req.m_Type0);
            var component = (Component)Activator.CreateInstance(componentType, true);
            Attach(component);
            if (activeInHierarchy && component is MonoBehaviour mb) Lifecycle.Awake(mb);
            return component;
        }

        internal void Attach(Component component)
        {
            component.m_gameObject = this;
            m_components.Add(component);
        }

        internal void RemoveComponent(Component component)
        {
            if (component is MonoBehaviour mb) Lifecycle.Call(mb, "OnDestroy", mb.m_awoken);
            m_components.Remove(component);
            component.m_destroyed = true;
        }

        internal void DestroyHierarchy()
        {
            foreach (Transform child in transform.m_children.ToList()) child.gameObject.DestroyHierarchy();
            foreach (Component c in m_components.ToList())
                if (c is MonoBehaviour mb) Lifecycle.Call(mb, "OnDestroy", mb.m_awoken);
            transform.parent?.m_children.Remove(transform);
            foreach (Component c in m_components) c.m_destroyed = true;
            m_destroyed = true;
            s_live.Remove(this);
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => m_components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.m_destroyed);
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>(false).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.m_components.OfType<T>());
            foreach (Transform child in go.transform.m_children) Collect(child.gameObject, includeInactive, found);
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        /// <summary>A primitive with a renderer and a unit collider, as the engine builds one.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            // This stub adds only a renderer and a plain Collider. Unity also adds a MeshFilter
            // holding the primitive's mesh and picks a collider type that fits the shape.
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            var collider = go.AddComponent<Collider>();
            if (type == PrimitiveType.Cylinder || type == PrimitiveType.Capsule) collider.size = new Vector3(1f, 2f, 1f);
            return go;
        }
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public new string name { get => m_gameObject.name; set => m_gameObject.name = value; }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();
        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>(false);
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting enabled here only stores the flag and runs no OnEnable or OnDisable. Unity calls
        /// those when the value changes on an active object.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_awoken;
        internal bool m_started;
        private readonly List<(string method, float at, float repeat)> m_invokes = new List<(string, float, float)>();

        public void Invoke(string methodName, float time) => m_invokes.Add((methodName, Time.time + time, -1f));
        public void InvokeRepeating(string methodName, float time, float repeatRate) => m_invokes.Add((methodName, Time.time + time, repeatRate));
        public void CancelInvoke(string methodName) => m_invokes.RemoveAll(i => i.method == methodName);

        internal void RunDueInvokes()
        {
            for (int i = 0; i < m_invokes.Count; i++)
            {
                var inv = m_invokes[i];
                if (inv.at > Time.time) continue;
                if (inv.repeat < 0f) m_invokes.RemoveAt(i--);
                else m_invokes[i] = (inv.method, inv.at + Math.Max(inv.repeat, 1e-3f), inv.repeat);
                Lifecycle.Call(this, inv.method, true);
                if (m_destroyed) return;
            }
        }
    }

    public class Transform : Component
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();
        public Vector3 localPosition { get; set; } = Vector3.zero;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => m_parent; set => SetParent(value, true); }

        public Vector3 lossyScale => m_parent == null ? localScale : Vector3.Scale(m_parent.lossyScale, localScale);

        public Vector3 position
        {
            get => m_parent == null ? localPosition : m_parent.position + m_parent.rotation * Vector3.Scale(m_parent.lossyScale, localPosition);
            set
            {
                if (m_parent == null) { localPosition = value; return; }
                Vector3 local = Quaternion.Inverse(m_parent.rotation) * (value - m_parent.position);
                Vector3 s = m_parent.lossyScale;
                localPosition = new Vector3(local.x / s.x, local.y / s.y, local.z / s.z);
            }
        }

        public Quaternion rotation
        {
            get => m_parent == null ? localRotation : m_parent.rotation * localRotation;
            set => localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;

        public void SetParent(Transform parent) => SetParent(parent, true);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            m_parent?.m_children.Remove(this);
            m_parent = parent;
            parent?.m_children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
            }
            if (gameObject.activeInHierarchy) Lifecycle.AwakeHierarchy(gameObject);
        }

        /// <summary>Finds a child by name, or by a path of names separated by '/'.</summary>
        public Transform Find(string n)
        {
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                current = current.m_children.FirstOrDefault(c => c.gameObject.name == part);
                if (current == null) return null;
            }
            return current;
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t.m_parent)
                if (t == parent) return true;
            return false;
        }
    }

    /// <summary>Finds and calls the engine's message methods (Awake, Start, Update, …) by name.</summary>
    internal static class Lifecycle
    {
        private static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Find(Type type, string method)
        {
            lock (s_methods)
            {
                if (s_methods.TryGetValue((type, method), out var found)) return found;
                for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    found = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                    if (found != null) break;
                }
                return s_methods[(type, method)] = found;
            }
        }

        internal static void Call(MonoBehaviour mb, string method, bool when = true)
        {
            if (!when || (mb.m_destroyed && method != "OnDestroy")) return;
            MethodInfo m = Find(mb.GetType(), method);
            if (m == null) return;
            // A message method that returns IEnumerator runs none of its body here, because
            // invoking it only creates the iterator. Unity starts such a Start method as a
            // coroutine.
            try { m.Invoke(mb, null); }
            catch (TargetInvocationException e) { Debug.LogError($"{mb.GetType().Name}.{method}: {e.InnerException}"); }
        }

        internal static void Awake(MonoBehaviour mb)
        {
            if (mb.m_awoken) return;
            mb.m_awoken = true;
            Call(mb, "Awake");
        }

        internal static void AwakeHierarchy(GameObject go)
        {
            if (!go.activeInHierarchy) return;
            foreach (var mb in go.m_components.OfType<MonoBehaviour>().ToList())
                if (!mb.m_destroyed) Awake(mb);
            foreach (Transform child in go.transform.m_children.ToList()) AwakeHierarchy(child.gameObject);
        }
    }

    /// <summary>
    /// Deep-copies a hierarchy: every GameObject and component, their public and [SerializeField]
    /// fields, serialisable classes, lists and arrays; references into the copied hierarchy are
    /// pointed at the copy, references outside it are kept.
    /// </summary>
    internal static class Cloner
    {
        private sealed class Identity : IEqualityComparer<object>
        {
            public new bool Equals(object a, object b) => ReferenceEquals(a, b);
            public int GetHashCode(object o) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o);
        }

        internal static T Clone<T>(T original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation) where T : Object
        {
            // Only GameObjects and Components can be cloned here, and other objects such as
            // materials throw. Unity's Instantiate copies any Object.
            GameObject source = original as GameObject ?? (original as Component)?.gameObject
                                ?? throw new ArgumentException("Instantiate needs a GameObject or a Component");
            var map = new Dictionary<object, object>(new Identity());
            GameObject copy = CopyObjects(source, map);
            foreach (var pair in map.ToList())
                if (pair.Key is Component src && !(src is Transform)) CopyFields(src, pair.Value, map);
            copy.name = source.name + "(Clone)";
            copy.transform.SetParentSilently(parent);
            if (position.HasValue) copy.transform.position = position.Value;
            if (rotation.HasValue) copy.transform.rotation = rotation.Value;
            if (!position.HasValue && parent != null && worldPositionStays)
            {
                copy.transform.position = source.transform.position;
                copy.transform.rotation = source.transform.rotation;
            }
            Lifecycle.AwakeHierarchy(copy);
            return (T)map[original];
        }

        private static void SetParentSilently(this Transform t, Transform parent)
        {
            t.m_parent = parent;
            parent?.m_children.Add(t);
        }

        private static GameObject CopyObjects(GameObject source, Dictionary<object, object> map)
        {
            var copy = new GameObject(source.name);
            if (!source.activeSelf) copy.SetActive(false);
            copy.tag = source.tag;
            map[source] = copy;
            Transform st = source.transform, ct = copy.transform;
            ct.localPosition = st.localPosition;
            ct.localRotation = st.localRotation;
            ct.localScale = st.localScale;
            map[st] = ct;
            foreach (Component c in source.m_components.Skip(1))
            {
                var cc = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.Attach(cc);
                map[c] = cc;
            }
            foreach (Transform child in st.m_children)
                CopyObjects(child.gameObject, map).transform.SetParentSilently(ct);
            return copy;
        }

        private static IEnumerable<FieldInfo> SerializedFields(Type type)
        {
            for (Type t = type; t != null && t != typeof(Component) && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if ((f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsNotSerialized && !f.IsInitOnly)
                        yield return f;
        }

        private static void CopyFields(object source, object target, Dictionary<object, object> map)
        {
            foreach (FieldInfo f in SerializedFields(source.GetType()))
                f.SetValue(target, CopyValue(f.GetValue(source), map));
            if (source is Behaviour sb) ((Behaviour)target).enabled = sb.enabled;
        }

        private static object CopyValue(object value, Dictionary<object, object> map)
        {
            if (value == null || value is string || value.GetType().IsValueType) return value;
            if (map.TryGetValue(value, out var mapped)) return mapped;
            if (value is Object) return value;
            if (value is Array array)
            {
                var copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                map[value] = copy;
                for (int i = 0; i < array.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map), i);
                return copy;
            }
            Type type = value.GetType();
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                map[value] = list;
                foreach (object item in (IList)value) list.Add(CopyValue(item, map));
                return list;
            }
            // Unity's serializer copies only the public and [SerializeField] fields of such
            // classes and does not keep shared references between them. This stub copies every
            // field and maps each shared instance to a single clone, so clones can share state
            // that Unity would split.
            if (!type.IsSerializable) return value;
            object clone = System.Runtime.Serialization.FormatterServices.GetUninitializedObject(type);
            map[value] = clone;
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(clone, f.IsNotSerialized ? f.GetValue(value) : CopyValue(f.GetValue(value), map));
            return clone;
        }
    }
}
