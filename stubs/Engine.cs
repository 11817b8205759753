/*
 * Stand-in for the Unity engine's object model and frame loop, which can't be had outside the
 * game: not Unity, only what the plug-in, the start and the tests call. Objects compare equal to
 * null once destroyed; GameObjects hold components and a transform with a parent and children;
 * AddComponent runs a MonoBehaviour's Awake at once and Destroy runs its OnDestroy. Engine runs
 * one frame per call: Update on every live MonoBehaviour, then LateUpdate, then OnGUI for a
 * Layout event, for the frame's queued input event if there is one, and for Repaint.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>Base of every engine object. A destroyed one is equal to null and false.</summary>
    public class Object
    {
        private static int s_nextId;
        private readonly int _id = ++s_nextId;
        private bool _destroyed;

        public virtual string name { get; set; } = "";

        public int GetInstanceID() => _id;

        /// <summary>Destroys at once rather than at the end of the frame.</summary>
        public static void Destroy(Object obj)
        {
            if (!Alive(obj)) return;
            // Marked first, so that an OnDestroy that destroys its owner again does not recurse.
            obj._destroyed = true;
            obj.OnDestroyed();
        }

        internal virtual void OnDestroyed() { }

        private static bool Alive(Object obj) => obj is not null && !obj._destroyed;

        public static bool operator ==(Object x, Object y) => Alive(x) ? ReferenceEquals(x, y) : !Alive(y);
        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object obj) => Alive(obj);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => _id;
        public override string ToString() => name;
    }

    /// <summary>An object in the scene: a list of components, the first of them its Transform.</summary>
    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = AddComponent<Transform>();
            Live.Add(this);
        }

        public Transform transform { get; }
        public GameObject gameObject => this;

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            Components.Add(component);
            if (component is MonoBehaviour behaviour) behaviour.Awaken();
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (var component in Components)
                if (component && component is T found) return found;
            return default;
        }

        /// <summary>This object's component, else the nearest parent's.</summary>
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        /// <summary>This object's component, else the first found depth-first below it.</summary>
        public T GetComponentInChildren<T>()
        {
            var found = GetComponent<T>();
            if (found != null) return found;
            foreach (var child in transform.Children)
            {
                found = child.gameObject.GetComponentInChildren<T>();
                if (found != null) return found;
            }
            return default;
        }

        /// <summary>Fills the list with this object's components and all below it.</summary>
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            Collect(results);
        }

        private void Collect<T>(List<T> results)
        {
            foreach (var component in Components)
                if (component && component is T found) results.Add(found);
            foreach (var child in transform.Children) child.gameObject.Collect(results);
        }

        internal override void OnDestroyed()
        {
            foreach (var child in transform.Children.ToArray()) Destroy(child.gameObject);
            for (int i = Components.Count - 1; i >= 0; i--) Destroy(Components[i]);
            transform.SetParent(null);
            Live.Remove(this);
        }
    }

    /// <summary>Something attached to a GameObject; its name is the object's.</summary>
    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
            => gameObject.GetComponentsInChildren(includeInactive, results);

        internal override void OnDestroyed() => gameObject.Components.Remove(this);
    }

    /// <summary>A world position and a place in the hierarchy. Children do not move with
    /// their parent.</summary>
    public sealed class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform _parent;

        public Vector3 position { get; set; }

        public Transform parent
        {
            get => _parent;
            set => SetParent(value);
        }

        public void SetParent(Transform parent)
        {
            _parent?.Children.Remove(this);
            _parent = parent;
            parent?.Children.Add(this);
        }
    }

    /// <summary>A script. Its Awake, Update, LateUpdate, OnGUI and OnDestroy, public or
    /// private, are found by name and called as the engine would.</summary>
    public class MonoBehaviour : Component
    {
        internal static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        internal void Awaken()
        {
            Live.Add(this);
            Send("Awake");
        }

        internal override void OnDestroyed()
        {
            Send("OnDestroy");
            Live.Remove(this);
            base.OnDestroyed();
        }

        /// <summary>Calls the message if the script has it; an exception is logged, as the
        /// engine does, and the frame goes on.</summary>
        internal void Send(string message)
        {
            var type = GetType();
            if (!Messages.TryGetValue((type, message), out var method))
            {
                for (var t = type; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public
                        | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[(type, message)] = method;
            }
            try
            {
                method?.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                Console.WriteLine($"[Engine] {type.Name}.{message}: {e.InnerException}");
            }
        }
    }

    /// <summary>The engine's clock. Each frame adds a sixtieth of a second, so runs repeat.</summary>
    public static class Time
    {
        public static float realtimeSinceStartup { get; internal set; }
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Input
    {
        /// <summary>True during the frame whose queued input is that key.</summary>
        public static bool GetKeyDown(KeyCode key) => key != KeyCode.None && Engine.Current?.Key == key;
    }

    /// <summary>Stand-in only: runs frames and queues a user's input for the next one.</summary>
    public static class Engine
    {
        /// <summary>One user action, handed to the frame after it was queued.</summary>
        internal sealed class UserInput
        {
            public KeyCode Key;
            public string Click;
            public string Typed;
            public string SlideLabel;
            public float SlideValue;
        }

        private static UserInput s_queued;
        internal static UserInput Current;

        /// <summary>Presses a key: Input.GetKeyDown and a KeyDown event.</summary>
        public static void PressKey(KeyCode key) => s_queued = new UserInput { Key = key };

        /// <summary>Clicks the first button whose caption contains the text.</summary>
        public static void Click(string caption) => s_queued = new UserInput { Click = caption };

        /// <summary>Types the text into the text field named by GUI.SetNextControlName.</summary>
        public static void Type(string text) => s_queued = new UserInput { Typed = text };

        /// <summary>Drags the slider drawn right after the label with this text.</summary>
        public static void Slide(string label, float value) => s_queued = new UserInput { SlideLabel = label, SlideValue = value };

        /// <summary>The text lines of the last Repaint: what the window shows.</summary>
        public static IReadOnlyList<string> Window => GUI.Drawn;

        public static void RunFrame()
        {
            Current = s_queued;
            s_queued = null;
            Time.realtimeSinceStartup += 1f / 60f;
            try
            {
                Send("Update");
                Send("LateUpdate");
                Gui(EventType.Layout);
                if (Current != null)
                    Gui(Current.Click != null ? EventType.MouseDown : Current.SlideLabel != null ? EventType.MouseDrag : EventType.KeyDown);
                Gui(EventType.Repaint);
            }
            finally
            {
                Current = null;
            }
        }

        public static void RunFrames(int count)
        {
            for (int i = 0; i < count; i++) RunFrame();
        }

        /// <summary>Destroys every object and forgets all input, as a new process would start.</summary>
        public static void Reset()
        {
            foreach (var go in GameObject.Live.ToArray()) Object.Destroy(go);
            s_queued = null;
            Time.realtimeSinceStartup = 0f;
            GUI.Restart();
        }

        private static void Send(string message)
        {
            foreach (var behaviour in MonoBehaviour.Live.ToArray())
                if (behaviour) behaviour.Send(message);
        }

        private static void Gui(EventType type)
        {
            Event.current = new Event { type = type, keyCode = type == EventType.KeyDown ? Current.Key : KeyCode.None };
            GUI.BeginPass(type == EventType.Repaint);
            Send("OnGUI");
        }
    }
}
