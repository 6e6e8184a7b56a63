// Stand-in for the Unity engine's object model: instance ids, names, Destroy (a destroyed object
// equals null), components on game objects, active flags, the transform hierarchy and the
// messages (Awake, Start, Update, LateUpdate, FixedUpdate, OnGUI) that the engine sends to scripts.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, DontSave = 1, HideAndDontSave = 3 }

    public class Object
    {
        private static int _nextId;
        internal static readonly Dictionary<int, Object> Live = new Dictionary<int, Object>();

        private readonly int _id = ++_nextId;
        private bool _destroyed;

        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public Object() { Live[_id] = this; }

        public int GetInstanceID() => _id;

        /// <summary>
        /// Destruction happens at once, unlike Unity, where Destroy takes effect at the end of the
        /// current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is null || obj._destroyed) return;
            obj._destroyed = true;
            Live.Remove(obj._id);
            obj.OnDestroyed();
        }

        internal virtual void OnDestroyed() { }

        /// <summary>
        /// Only components are filtered by activity here, so inactive GameObjects are still
        /// returned, unlike Unity, which leaves inactive objects out.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            Live.Values.OfType<T>()
                .Where(o => !(o is Component c) || c.gameObject.activeInHierarchy)
                .OrderBy(o => o._id).ToArray();

        public static implicit operator bool(Object o) => !(o is null) && !o._destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !a, bNull = !b;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is null ? _destroyed : ReferenceEquals(this, other);
        public override int GetHashCode() => _id;
    }

    public static class Resources
    {
        public static Object InstanceIDToObject(int instanceID) =>
            Object.Live.TryGetValue(instanceID, out var o) ? o : null;
    }

    public class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes here, unlike Unity, which also sends OnEnable or OnDisable and, on
        /// first activation, Awake.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            c.name = name;
            _components.Add(c);
            // Awake is sent even when the object is inactive, unlike Unity, which waits until the
            // object becomes active.
            if (c is MonoBehaviour mb) mb.Awaken();
            return c;
        }

        public T GetComponent<T>() where T : class => _components.OfType<T>().FirstOrDefault();

        internal IEnumerable<Component> Components => _components;

        internal void Remove(Component c) => _components.Remove(c);

        internal override void OnDestroyed()
        {
            foreach (var child in transform.Children.ToArray()) Destroy(child.gameObject);
            foreach (var c in _components.ToArray()) Destroy(c);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            Collect(transform, includeInactive, result);
        }

        private static void Collect<T>(Transform t, bool includeInactive, List<T> result)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            result.AddRange(t.gameObject.Components.OfType<T>().Where(c => (c as Object)));
            foreach (var child in t.Children) Collect(child, includeInactive, result);
        }

        internal override void OnDestroyed() => gameObject?.Remove(this);
    }

    public class Transform : Component
    {
        private Transform _parent;
        internal readonly List<Transform> Children = new List<Transform>();

        /// <summary>World position; a child does not move with its parent in this stand-in.</summary>
        public Vector3 position { get; set; }

        public Transform parent
        {
            get => _parent;
            set
            {
                _parent?.Children.Remove(this);
                _parent = value;
                value?.Children.Add(this);
            }
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly List<MonoBehaviour> All = new List<MonoBehaviour>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
        private bool _started;

        internal void Awaken()
        {
            All.Add(this);
            Send("Awake");
        }

        internal override void OnDestroyed()
        {
            All.Remove(this);
            base.OnDestroyed();
        }

        /// <summary>Sends a message to every live, enabled script on an active object, in creation order.</summary>
        internal static void Broadcast(string message)
        {
            foreach (var mb in All.ToArray())
            {
                if (!mb || !mb.enabled || !mb.gameObject.activeInHierarchy) continue;
                if (!mb._started)
                {
                    mb._started = true;
                    mb.Send("Start");
                }
                mb.Send(message);
            }
        }

        private void Send(string message)
        {
            var key = (GetType(), message);
            if (!Messages.TryGetValue(key, out var m))
            {
                for (var t = GetType(); m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                                    null, Type.EmptyTypes, null);
                Messages[key] = m;
            }
            if (m == null) return;
            // Like the engine, an exception in one script is logged and the frame goes on.
            try { m.Invoke(this, null); }
            catch (TargetInvocationException e) { Console.WriteLine($"{e.InnerException.GetType().Name}: {e.InnerException.Message}"); }
        }
    }
}
