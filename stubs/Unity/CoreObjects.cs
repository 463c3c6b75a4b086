// Stand-in for Unity's object model (UnityEngine.Object, GameObject, Component, Behaviour, MonoBehaviour):
// identity, names, the hierarchy, active state, components and the messages Unity sends them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        HideAndDontSave = 61
    }

    public enum PrimitiveType
    {
        Sphere,
        Capsule,
        Cube
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public RequireComponent(params Type[] types)
        {
            Types = types;
        }

        public Type[] Types { get; }
    }

    public class Object
    {
        private static int _nextId;
        private readonly int _id = ++_nextId;
        internal bool Destroyed;

        public string name { get; set; } = string.Empty;

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _id;

        public override string ToString() => name;

        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);

        public override int GetHashCode() => _id;

        public static bool operator ==(Object a, Object b)
        {
            bool aliveA = Alive(a), aliveB = Alive(b);
            if (!aliveA || !aliveB) return aliveA == aliveB;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        private static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.Destroyed;

        /// <summary>Destroyed at the end of the current frame step, or at once outside a frame.</summary>
        public static void Destroy(Object obj)
        {
            if (!Alive(obj)) return;
            // Outside a frame step the object goes at once, whereas Unity always defers Destroy
            // until after the current frame's update loop.
            if (PlayerLoop.InFrame) PlayerLoop.PendingDestroy.Add(obj);
            else DestroyImmediate(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!Alive(obj)) return;
            switch (obj)
            {
                case GameObject go:
                    go.DestroyTree();
                    break;
                case Transform:
                    // Unity refuses to destroy a Transform on its own.
                    break;
                case Component c:
                    c.gameObject.RemoveComponent(c);
                    break;
                default:
                    obj.Destroyed = true;
                    break;
            }
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            // A child object marks its whole root tree as kept, whereas Unity's DontDestroyOnLoad
            // works only on root GameObjects, or components on them, and logs a warning for a
            // child.
            if (go != null) go.transform.root.gameObject.KeptOnLoad = true;
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
            GameObject copy = GameObject.Clone(source, parent);
            if (original is GameObject) return (T)(Object)copy;
            int index = source.Components.IndexOf((Component)(Object)original);
            return (T)(Object)copy.Components[index];
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g.Components).OfType<T>()
                .Where(c => c is not Behaviour b || b.enabled).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        internal bool KeptOnLoad;
        private bool _activeSelf = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            All.Add(this);
            Attach(new Transform());
            foreach (Type type in components) AddComponent(type);
        }

        public Transform transform => (Transform)Components[0];

        public int layer { get; set; }

        /// <summary>
        /// Any string is accepted, whereas Unity throws when the tag is not defined in the tag
        /// manager.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            bool before = activeInHierarchy;
            _activeSelf = value;
            if (before != activeInHierarchy) transform.ActiveChanged(value);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                // A RectTransform takes the place of the plain Transform, as in Unity.
                if (type.IsInstanceOfType(transform)) return transform;
                var replacement = (Transform)Activator.CreateInstance(type, true);
                replacement.TakeOver(transform);
                replacement.gameObject = this;
                Components[0] = replacement;
                return replacement;
            }

            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            foreach (Type required in type.GetCustomAttributes<RequireComponent>(true).SelectMany(r => r.Types))
                if (GetComponent(required) == null) AddComponent(required);
            if (activeInHierarchy) component.Activate();
            return component;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        public Component GetComponent(Type type) => Components.FirstOrDefault(type.IsInstanceOfType);

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>() => Components.OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T component = t.gameObject.GetComponent<T>();
                if (component != null) return component;
            }

            return default;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>();
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere:
                    go.AddComponent<SphereCollider>();
                    break;
                case PrimitiveType.Cube:
                    go.AddComponent<BoxCollider>();
                    break;
                default:
                    go.AddComponent<CapsuleCollider>();
                    break;
            }

            return go;
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.Components.OfType<T>());
            foreach (Transform child in go.transform.Children) Collect(child.gameObject, includeInactive, found);
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            Components.Add(component);
        }

        internal void RemoveComponent(Component component)
        {
            if (activeInHierarchy && component is Behaviour { enabled: true }) component.Send("OnDisable");
            if (component.Awakened) component.Send("OnDestroy");
            component.Destroyed = true;
            Components.Remove(component);
        }

        internal void DestroyTree()
        {
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.DestroyTree();
            if (activeInHierarchy)
                foreach (Behaviour b in Components.OfType<Behaviour>().Where(b => b.enabled).ToArray()) b.Send("OnDisable");
            foreach (Component c in Components.ToArray())
            {
                if (c.Awakened) c.Send("OnDestroy");
                c.Destroyed = true;
            }

            transform.parent?.Children.Remove(transform);
            Destroyed = true;
            All.Remove(this);
        }

        /// <summary>Copies a tree with its components and their fields; references inside the tree point at the copies.</summary>
        internal static GameObject Clone(GameObject source, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            GameObject copy = CloneTree(source, map);
            copy.transform.SetParent(parent, false);
            foreach (Component c in map.Values.OfType<Component>()) Remap(c, map);
            foreach (GameObject go in map.Values.OfType<GameObject>())
                if (go.activeInHierarchy) go.transform.ActiveChanged(true, onlySelf: true);
            return copy;
        }

        private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source == source.transform.root.gameObject ? source.name + "(Clone)" : source.name)
            {
                layer = source.layer,
                tag = source.tag,
                _activeSelf = source._activeSelf
            };
            map[source] = copy;
            copy.Components[0] = source.transform.CopyTransform();
            copy.transform.gameObject = copy;
            map[source.transform] = copy.transform;
            foreach (Component c in source.Components.Skip(1))
            {
                var clone = (Component)c.MemberwiseCopy();
                clone.ResetState();
                copy.Attach(clone);
                map[c] = clone;
            }

            foreach (Transform child in source.transform.Children)
            {
                GameObject childCopy = CloneTree(child.gameObject, map);
                childCopy.transform.parentTransform = copy.transform;
                copy.transform.Children.Add(childCopy.transform);
            }

            return copy;
        }

        private static void Remap(Component c, Dictionary<Object, Object> map)
        {
            for (Type t = c.GetType(); t != null && t != typeof(Component); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (typeof(Object).IsAssignableFrom(f.FieldType) && f.GetValue(c) is Object o && map.TryGetValue(o, out Object mapped))
                        f.SetValue(c, mapped);
                    else if (f.FieldType.IsArray && typeof(Object).IsAssignableFrom(f.FieldType.GetElementType()) && f.GetValue(c) is Array array)
                    {
                        var copy = (Array)array.Clone();
                        for (int i = 0; i < copy.Length; i++)
                            if (copy.GetValue(i) is Object e && map.TryGetValue(e, out Object m)) copy.SetValue(m, i);
                        f.SetValue(c, copy);
                    }
                }
            }
        }
    }

    public class Component : Object
    {
        internal bool Awakened;
        internal bool Started;

        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public new string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);

        public T[] GetComponents<T>() => gameObject.GetComponents<T>();

        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

        internal object MemberwiseCopy() => MemberwiseClone();

        internal void ResetState()
        {
            Awakened = false;
            Started = false;
        }

        /// <summary>Awake once, then OnEnable when enabled, as on an active object.</summary>
        internal void Activate()
        {
            if (!Awakened)
            {
                Awakened = true;
                Send("Awake");
            }

            if (this is Behaviour { enabled: true } && !Destroyed) Send("OnEnable");
        }

        internal void Send(string message)
        {
            MethodInfo method = Messages.Find(GetType(), message);
            if (method == null) return;
            try
            {
                method.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (gameObject == null || !gameObject.activeInHierarchy) return;
                if (value) Activate();
                else Send("OnDisable");
            }
        }

        public bool isActiveAndEnabled => _enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    /// <summary>
    /// Only GameObjects and their components are searched, so a ScriptableObject made by
    /// CreateInstance is never returned, whereas Unity's FindObjectsOfTypeAll also lists loaded
    /// assets such as ScriptableObjects.
    /// </summary>
    public static class Resources
    {
        /// <summary>Every live object of the type, active or not (prefabs and hidden objects too).</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            GameObject.All.Cast<Object>().Concat(GameObject.All.SelectMany(g => g.Components)).OfType<T>().ToArray();
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only the constructor runs and no Awake or OnEnable is sent, unlike Unity's
        /// CreateInstance, which calls both.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    /// <summary>The messages a component type answers, found by reflection on its (private) methods.</summary>
    internal static class Messages
    {
        private static readonly ConditionalWeakTable<Type, Dictionary<string, MethodInfo>> Cache = new();

        public static MethodInfo Find(Type type, string message)
        {
            Dictionary<string, MethodInfo> methods = Cache.GetOrCreateValue(type);
            lock (methods)
            {
                if (methods.TryGetValue(message, out MethodInfo found)) return found;
                for (Type t = type; t != null && found == null; t = t.BaseType)
                    found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[message] = found;
                return found;
            }
        }
    }
}
