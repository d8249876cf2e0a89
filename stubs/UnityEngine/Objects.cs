// Stand-in for the Unity engine's object model: objects that can be destroyed, game objects, components and their messages.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        // Every object that exists and is not destroyed, for the Find calls.
        internal static readonly List<Object> Alive = new List<Object>();

        bool _destroyed;
        static int _lastInstanceId;
        readonly int _instanceId = System.Threading.Interlocked.Decrement(ref _lastInstanceId);

        public Object() => Alive.Add(this);

        public int GetInstanceID() => _instanceId;

        public string name { get; set; } = "";

        internal bool IsDestroyed => _destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a._destroyed;
            bool bNull = (object)b == null || b._destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object exists) => exists != null;

        public override bool Equals(object other) => other is Object o ? this == o : other == null && _destroyed;
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => $"{name} ({GetType().FullName})";

        /// <summary>
        /// Unlike Unity, which finishes destroying an object only after the current frame's
        /// updates, this stub destroys it at once, so it equals null straight after the call.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            obj.OnDestroying();
            obj._destroyed = true;
            Alive.Remove(obj);
        }

        public static void DestroyImmediate(Object obj) => Destroy(obj);

        internal virtual void OnDestroying()
        {
        }

        public static T[] FindObjectsOfType<T>() where T : Object =>
            Alive.OfType<T>().Where(o => !(o is Component c) || c.gameObject.activeInHierarchy).ToArray();

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        bool _active = true;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            AddComponent(typeof(Transform));
        }

        /// <summary>A RectTransform among the components takes the place of the Transform, as in Unity.</summary>
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            AddComponent(Array.Find(components, typeof(Transform).IsAssignableFrom) ?? typeof(Transform));
            foreach (Type type in components)
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        public Transform transform => (Transform)Components[0];
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string tag) => this.tag == tag;
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes: no OnEnable or OnDisable is sent. A component added while the
        /// object was inactive never gets Awake here, where Unity would run it on activation.
        /// </summary>
        public void SetActive(bool value) => _active = value;

        /// <summary>Makes the component and, on an active object, runs its Awake at once; Start comes later.</summary>
        public Component AddComponent(Type componentType)
        {
            var component = (Component)Activator.CreateInstance(componentType, true);
            component.Attach(this);
            Components.Add(component);
            if (activeInHierarchy) Messages.Send(component, "Awake");
            // Start is queued even for a disabled behaviour or an inactive object, and no OnEnable
            // is sent. Unity sends OnEnable after Awake and waits to run Start until the behaviour
            // is active and enabled.
            if (component is MonoBehaviour behaviour) Engine.WaitingForStart.Add(behaviour);
            return component;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component GetComponent(Type type) => Components.FirstOrDefault(type.IsInstanceOfType);
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public T[] GetComponents<T>() => Components.OfType<T>().ToArray();

        /// <summary>
        /// Inactive children are searched too, while Unity's overload without includeInactive skips
        /// them.
        /// </summary>
        public T GetComponentInChildren<T>() =>
            GetComponent<T>() is T own && own != null ? own
                : transform.Children.Select(c => c.gameObject.GetComponentInChildren<T>()).FirstOrDefault(c => c != null);

        /// <summary>This object's components of type T and its children's, depth first; inactive objects only when asked.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            CollectInChildren(found, includeInactive);
            return found.ToArray();
        }

        void CollectInChildren<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(Components.OfType<T>());
            foreach (Transform child in transform.Children) child.gameObject.CollectInChildren(found, includeInactive);
        }

        internal override void OnDestroying()
        {
            foreach (Transform child in transform.Children.ToList()) Destroy(child.gameObject);
            // The transform goes last, so that OnDestroy can still reach it.
            foreach (Component component in Enumerable.Reverse(Components.ToList())) Destroy(component);
        }
    }

    public class Component : Object
    {
        GameObject _gameObject;

        internal void Attach(GameObject owner) => _gameObject = owner;

        // As in Unity, a destroyed component's game object can no longer be reached.
        public GameObject gameObject => IsDestroyed
            ? throw new MissingReferenceException($"The object of type '{GetType().Name}' has been destroyed but you are still trying to access it.")
            : _gameObject;
        public Transform transform => gameObject.transform;
        public new string name { get => _gameObject.name; set => _gameObject.name = value; }

        public Component GetComponent(Type type) => _gameObject.GetComponent(type);
        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => _gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => _gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
                if (t.gameObject.GetComponent<T>() is T found && found != null) return found;
            return default;
        }

        internal override void OnDestroying()
        {
            // OnDestroy goes even to a behaviour whose object was never active, while Unity sends
            // it only to objects that were active once.
            if (this is MonoBehaviour) Messages.Send(this, "OnDestroy");
            // A destroyed object leaves its parent's children.
            if (this is Transform own) own.SetParent(null);
            _gameObject.Components.Remove(this);
        }
    }

    public class MissingReferenceException : Exception
    {
        public MissingReferenceException(string message) : base(message)
        {
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting this sends neither OnEnable nor OnDisable, as Unity would.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    /// <summary>Stand-in for the engine's own loop, which the host and the tests drive.</summary>
    public static class Engine
    {
        internal static readonly List<MonoBehaviour> WaitingForStart = new List<MonoBehaviour>();

        /// <summary>Runs Start on every component made since the last call, as Unity does before their first frame.</summary>
        public static void RunStarts()
        {
            while (WaitingForStart.Count > 0)
            {
                MonoBehaviour behaviour = WaitingForStart[0];
                WaitingForStart.RemoveAt(0);
                if (behaviour != null) Messages.Send(behaviour, "Start");
            }
        }
    }

    internal static class Messages
    {
        // Calls a message method such as Awake, declared with any access on the component's type or a base type.
        public static void Send(Component target, string message)
        {
            for (Type type = target.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public
                    | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null) continue;
                try { method.Invoke(target, null); }
                catch (TargetInvocationException e)
                {
                    Debug.LogException(e.InnerException);
                }
                return;
            }
        }
    }
}
