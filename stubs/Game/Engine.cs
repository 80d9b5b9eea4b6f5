// Stand-in for the Unity engine: the UnityEngine types that the plug-in and the other stand-ins use,
// and a plain frame loop. Adding a behaviour to an active object calls its Awake, every frame calls
// Update on each enabled behaviour, and destroying it calls OnDestroy. It is not Unity.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine {
    public class Object {
        private string objectName = "";
        internal bool destroyed;

        public string name { get { return objectName; } set { objectName = value; } }

        /// <summary>
        /// A destroyed object counts as null, as in the engine.
        /// </summary>
        public static implicit operator bool(Object value) { return !ReferenceEquals(value, null) && !value.destroyed; }
        public static bool operator ==(Object a, Object b) {
            bool aAlive = a, bAlive = b;
            return aAlive && bAlive ? ReferenceEquals(a, b) : aAlive == bAlive;
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object other) { return ReferenceEquals(this, other); }
        public override int GetHashCode() { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this); }
        public override string ToString() { return objectName; }

        /// <summary>
        /// Destruction happens at once here, OnDestroy included. Unity delays it until the end of
        /// the current frame.
        /// </summary>
        public static void Destroy(Object value) {
            if (value is GameObject gameObject) gameObject.DestroyAll();
            else if (value is Component component) component.Detach();
            else if (!ReferenceEquals(value, null)) value.destroyed = true;
        }

        /// <summary>
        /// This stub only finds behaviours in the frame loop's list. Unity searches every loaded
        /// object of the type.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object {
            return Engine.Behaviours.OfType<T>().Where(item => item && ((Component)(object)item).gameObject.activeInHierarchy).ToArray();
        }
    }

    public sealed class GameObject : Object {
        internal readonly List<Component> components = new List<Component>();
        private readonly Transform ownTransform = new Transform();
        private bool activeSelf = true;

        public GameObject(string name) {
            this.name = name;
            Attach(ownTransform);
        }

        public Transform transform { get { return ownTransform; } }
        public GameObject gameObject { get { return this; } }
        public bool activeInHierarchy {
            get { return activeSelf && !destroyed && (!transform.parent || transform.parent.gameObject.activeInHierarchy); }
        }

        public void SetActive(bool value) {
            activeSelf = value;
            if (activeInHierarchy) foreach (var behaviour in GetComponentsInChildren<MonoBehaviour>()) Engine.Wake(behaviour);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type type) {
            var component = (Component)Activator.CreateInstance(type);
            Attach(component);
            if (component is MonoBehaviour behaviour) {
                Engine.Behaviours.Add(behaviour);
                if (activeInHierarchy) Engine.Wake(behaviour);
            }
            return component;
        }

        private void Attach(Component component) {
            component.gameObject = this;
            components.Add(component);
        }

        public T GetComponent<T>() where T : class {
            foreach (var component in components) if (component is T match) return match;
            return null;
        }
        public T GetComponentInParent<T>() where T : class {
            for (var transform = this.transform; transform; transform = transform.parent) {
                var match = transform.gameObject.GetComponent<T>();
                if (match != null) return match;
            }
            return null;
        }
        /// <summary>
        /// This includes inactive children, while Unity's GetComponentInChildren without arguments
        /// skips them.
        /// </summary>
        public T GetComponentInChildren<T>() where T : class { return GetComponentsInChildren<T>(true).FirstOrDefault(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }
        private void Collect<T>(List<T> found, bool includeInactive) where T : class {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(components.OfType<T>());
            foreach (var child in transform.children.ToArray()) child.gameObject.Collect(found, includeInactive);
        }

        internal void DestroyAll() {
            if (destroyed) return;
            foreach (var child in transform.children.ToArray()) child.gameObject.DestroyAll();
            foreach (var component in components.ToArray().Reverse()) if (component != ownTransform) component.Detach();
            transform.SetParent(null);
            destroyed = ownTransform.destroyed = true;
        }
    }

    public class Component : Object {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public new string name { get { return gameObject.name; } }

        public T GetComponent<T>() where T : class { return gameObject.GetComponent<T>(); }
        public T GetComponentInParent<T>() where T : class { return gameObject.GetComponentInParent<T>(); }
        public T GetComponentInChildren<T>() where T : class { return gameObject.GetComponentInChildren<T>(); }
        public T[] GetComponentsInChildren<T>() where T : class { return gameObject.GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class { return gameObject.GetComponentsInChildren<T>(includeInactive); }

        internal void Detach() {
            if (destroyed || this is Transform) return;
            destroyed = true;
            gameObject.components.Remove(this);
            if (this is MonoBehaviour behaviour) Engine.Sleep(behaviour);
        }
    }

    public class Behaviour : Component {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour {
        internal bool awake;
    }

    public class Transform : Component {
        private Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;

        public Transform parent { get { return parentTransform; } }
        /// <summary>
        /// Only parent offsets are added here. Unity also applies the parents' rotation and scale.
        /// </summary>
        public Vector3 position {
            get { return parentTransform ? parentTransform.position + localPosition : localPosition; }
            set { localPosition = parentTransform ? value - parentTransform.position : value; }
        }

        public void SetParent(Transform value) {
            Vector3 world = position;
            parentTransform?.children.Remove(this);
            parentTransform = value;
            value?.children.Add(this);
            position = world;
        }
    }

    public class Collider : Component { }

    public class Sprite : Object {
        public Sprite(string name) { this.name = name; }
    }

    public struct Color {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white { get { return new Color(1f, 1f, 1f); } }
        public static Color gray { get { return new Color(0.5f, 0.5f, 0.5f); } }
    }

    public struct Vector3 : IEquatable<Vector3> {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero { get { return default(Vector3); } }
        public float sqrMagnitude { get { return x * x + y * y + z * z; } }

        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        /// <summary>
        /// The comparison is exact here. Unity's == treats vectors closer than a tiny distance as
        /// equal.
        /// </summary>
        public static bool operator ==(Vector3 a, Vector3 b) { return a.Equals(b); }
        public static bool operator !=(Vector3 a, Vector3 b) { return !a.Equals(b); }
        public bool Equals(Vector3 other) { return x == other.x && y == other.y && z == other.z; }
        public override bool Equals(object other) { return other is Vector3 vector && Equals(vector); }
        public override int GetHashCode() { return HashCode.Combine(x, y, z); }
        public override string ToString() { return string.Format(CultureInfo.InvariantCulture, "({0:0.##}, {1:0.##}, {2:0.##})", x, y, z); }
    }

    public static class Mathf {
        public static int RoundToInt(float value) { return (int)Math.Round(value); }
        public static int FloorToInt(float value) { return (int)Math.Floor(value); }
        public static float Max(float a, float b) { return Math.Max(a, b); }
        public static float Abs(float value) { return Math.Abs(value); }
        public static float Sqrt(float value) { return (float)Math.Sqrt(value); }
    }

    /// <summary>
    /// Seconds since the process started, read once a frame by the frame loop.
    /// </summary>
    public static class Time {
        public static float unscaledTime { get; internal set; }
        /// <summary>
        /// This value is fixed for the whole frame here. In Unity, realtimeSinceStartup is the real
        /// time at the moment of the call.
        /// </summary>
        public static float realtimeSinceStartup { get { return unscaledTime; } }
        /// <summary>
        /// Time is unscaled here, while Unity's time follows Time.timeScale.
        /// </summary>
        public static float time { get { return unscaledTime; } }
    }

    /// <summary>
    /// The frame loop that the host runs: every call is one frame.
    /// </summary>
    public static class Engine {
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>
        /// Only Update is sent each frame. Unity also calls Start, OnEnable, OnDisable and
        /// LateUpdate, and none of these ever run here.
        /// </summary>
        public static void Frame() {
            Time.unscaledTime = (float)Clock.Elapsed.TotalSeconds;
            foreach (var behaviour in Behaviours.ToArray())
                if (behaviour.awake && behaviour.enabled && behaviour.gameObject.activeInHierarchy) Send(behaviour, "Update");
        }

        internal static void Wake(MonoBehaviour behaviour) {
            if (behaviour.awake) return;
            behaviour.awake = true;
            Send(behaviour, "Awake");
        }

        internal static void Sleep(MonoBehaviour behaviour) {
            Behaviours.Remove(behaviour);
            if (behaviour.awake) Send(behaviour, "OnDestroy");
        }

        private static void Send(MonoBehaviour behaviour, string message) {
            var key = (behaviour.GetType(), message);
            if (!Messages.TryGetValue(key, out var method)) {
                for (var type = behaviour.GetType(); method == null && type != null; type = type.BaseType)
                    method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[key] = method;
            }
            try { method?.Invoke(behaviour, null); }
            catch (TargetInvocationException ex) { Console.WriteLine("[Error: Engine] " + message + " of " + behaviour.GetType().Name + ": " + ex.InnerException); }
        }
    }
}

namespace UnityEngine.UI {
    public class Image : Component {
        public Sprite sprite;
        public Color color = Color.white;
    }

    public class Text : Component {
        public string text = "";
    }
}
