// Stand-in for the game engine's core: objects, components, the frame loop, time and math.
// Only what the plug-in, the game stand-in and the example call; plain bodies.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Keeps every object in one list, with no physics or rendering. Engine.Frame advances Time,
    /// runs the delayed destroys, then calls Update, FixedUpdate, LateUpdate and OnGUI by
    /// reflection on each enabled behaviour of an active object. Instantiate and AddComponent call
    /// Awake at once.
    /// </summary>
    public class Object
    {
        private static int s_nextId;
        private int m_id = ++s_nextId;
        internal bool m_destroyed;
        public virtual string name { get; set; } = "";
        public int GetInstanceID() => m_id;
        internal Object Copy() { var copy = (Object)MemberwiseClone(); copy.m_id = ++s_nextId; return copy; }

        private static bool Gone(Object o) => o is null || o.m_destroyed;
        public static bool operator ==(Object a, Object b) => Gone(a) ? Gone(b) : !Gone(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o && this == o;
        public override int GetHashCode() => m_id;

        /// <summary>Copies the object, its children and components, then wakes each copy.</summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var woken = new List<Component>();
            var copy = GameObject.CopyTree(original, null, woken);
            var offset = position - original.transform.position;
            foreach (var t in copy.GetComponentsInChildren<Transform>(true)) t.position += offset;
            copy.transform.rotation = rotation;
            copy.m_active = true;
            // Only Awake is sent to the copies; this stub never sends Start or OnEnable, unlike
            // Unity.
            foreach (var component in woken) Engine.Call(component, "Awake");
            return copy;
        }

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float delay)
        {
            if (Gone(obj)) return;
            if (delay > 0f) { Engine.Later.Add((Time.time + delay, obj)); return; }
            // Destruction happens at once here, while Unity waits until the end of the current
            // frame.
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c) { c.gameObject.m_components.Remove(c); Engine.Call(c, "OnDestroy"); }
            obj.m_destroyed = true;
        }

        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.s_all.Where(go => go.activeInHierarchy).SelectMany(go => go.m_components.OfType<T>()).ToArray();

        public static void DontDestroyOnLoad(Object obj) { if (obj is GameObject go) go.m_keep = true; }
    }

    public class ScriptableObject : Object { }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> s_all = new();
        internal readonly List<Component> m_components = new();
        internal bool m_active = true, m_keep;
        public Transform transform { get; }

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            m_components.Add(transform);
            s_all.Add(this);
        }

        public bool activeInHierarchy => m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Changing the active state wakes nothing here, unlike Unity, which calls Awake on first
        /// activation and OnEnable or OnDisable on each change.
        /// </summary>
        public void SetActive(bool value) => m_active = value;

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            m_components.Add(component);
            if (activeInHierarchy) Engine.Call(component, "Awake");
            return component;
        }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            if (includeInactive || activeInHierarchy) found.AddRange(m_components.OfType<T>());
            foreach (var child in transform.m_children) found.AddRange(child.gameObject.GetComponentsInChildren<T>(includeInactive));
            return found.ToArray();
        }

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
                if (t.gameObject.GetComponent<T>() is { } found) return found;
            return default;
        }

        internal static GameObject CopyTree(GameObject original, Transform parent, List<Component> woken)
        {
            var copy = new GameObject(original.name) { m_active = original.m_active };
            var t = copy.transform;
            t.position = original.transform.position; t.rotation = original.transform.rotation; t.localScale = original.transform.localScale;
            if (parent != null) t.SetParent(parent);
            foreach (var component in original.m_components.Where(c => c is not Transform))
            {
                var clone = (Component)component.Copy();
                clone.gameObject = copy;
                copy.m_components.Add(clone);
                woken.Add(clone);
            }
            foreach (var child in original.transform.m_children.ToList()) CopyTree(child.gameObject, t, woken);
            return copy;
        }

        internal void DestroyTree()
        {
            foreach (var child in transform.m_children.ToList()) Destroy(child.gameObject);
            foreach (var component in m_components.ToList()) { Engine.Call(component, "OnDestroy"); component.m_destroyed = true; }
            transform.parent?.m_children.Remove(transform);
            s_all.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Transform : Component
    {
        internal readonly List<Transform> m_children = new();
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;
        public Transform parent { get; private set; }
        public Vector3 forward => rotation * Vector3.forward;
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }

        public void SetParent(Transform newParent)
        {
            parent?.m_children.Remove(this);
            parent = newParent;
            newParent?.m_children.Add(this);
        }
    }

    public class Behaviour : Component { public bool enabled { get; set; } = true; }
    public class MonoBehaviour : Behaviour { }

    /// <summary>The frame loop: one call advances time and runs the behaviours' messages.</summary>
    public static class Engine
    {
        internal static readonly List<(float At, Object Target)> Later = new();
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new();

        public static void Frame(float deltaTime)
        {
            Time.deltaTime = deltaTime * Time.timeScale;
            Time.unscaledTime += deltaTime;
            Time.time += Time.deltaTime;
            Time.frameCount++;
            foreach (var due in Later.Where(l => l.At <= Time.time).ToList()) { Later.Remove(due); Object.Destroy(due.Target); }
            // FixedUpdate runs once per frame here, while Unity runs it on its own fixed time
            // step, zero or more times a frame.
            foreach (var message in new[] { "Update", "FixedUpdate", "LateUpdate" }) Send(message);
            Event.current.type = EventType.Repaint;
            GUI.Drawn.Clear();
            Send("OnGUI");
        }

        private static void Send(string message)
        {
            foreach (var go in GameObject.s_all.ToList())
                foreach (var component in go.m_components.ToList())
                    if (!go.m_destroyed && go.activeInHierarchy && component is Behaviour { enabled: true } && !component.m_destroyed)
                        Call(component, message);
        }

        internal static void Call(Component component, string message)
        {
            var type = component.GetType();
            if (!Methods.TryGetValue((type, message), out var method))
            {
                for (var t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Methods[(type, message)] = method;
            }
            method?.Invoke(component, null);
        }

        /// <summary>Destroys every object that was not kept across loads, as a scene unload does.</summary>
        public static void UnloadScene()
        {
            foreach (var go in GameObject.s_all.ToList()) if (!go.m_keep && go.transform.parent == null) Object.Destroy(go);
        }
    }

    public static class Time
    {
        public static float time, unscaledTime, deltaTime, timeScale = 1f;
        public static int frameCount;
    }

    public static class SystemInfo
    {
        public static Rendering.GraphicsDeviceType graphicsDeviceType { get; set; } = Rendering.GraphicsDeviceType.Null;
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore }

    public static class Physics
    {
        /// <summary>
        /// Always false here, since there are no colliders.
        /// </summary>
        public static bool CheckSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction query) => false;
    }

    public static class LayerMask
    {
        private static readonly List<string> Layers = new();
        public static int GetMask(params string[] names)
        {
            int mask = 0;
            foreach (var n in names)
            {
                if (!Layers.Contains(n)) Layers.Add(n);
                // Layers get indices in first-use order here, unlike Unity, which reads them from
                // the project's layer settings.
                mask |= 1 << Layers.IndexOf(n);
            }
            return mask;
        }
    }

    public static class Random
    {
        private static readonly System.Random Source = new();
        public static float Range(float min, float max) => min + (float)Source.NextDouble() * (max - min);
        public static int Range(int min, int max) => max <= min ? min : Source.Next(min, max);
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null, Vulkan }
    public enum ShadowCastingMode { Off }
}
