// Stand-in for the Unity engine's core (UnityEngine), not the real Unity: objects, components,
// the frame loop, time, maths and a plain ray test against sphere colliders. Nothing is rendered.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        static int _nextId;
        readonly int _id = ++_nextId;
        public HideFlags hideFlags;
        public string name;
        public int GetInstanceID() { return _id; }
        /// <summary>
        /// Does nothing here. In Unity it keeps the object alive across scene loads; here objects
        /// are dropped only by Engine.Reset.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }
        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (var c in Engine.Components) if (c is T t) return t;
            return null;
        }
        /// <summary>
        /// Only registered components are searched, so FindObjectsOfType&lt;GameObject&gt;() always
        /// returns an empty array here, while Unity returns the scene's GameObjects.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var list = new List<T>();
            foreach (var c in Engine.Components) if (c is T t) list.Add(t);
            return list.ToArray();
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public int layer;
        public string tag = "Untagged";
        public Transform transform { get; }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
        }
        void Attach(Component c) { c.gameObject = this; c.name = name; components.Add(c); Engine.Components.Add(c); }
        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T();
            Attach(c);
            // Only Awake is sent here. Unity also calls OnEnable right after Awake, and Start
            // before the first Update; this stub never sends Start at all.
            Engine.Send(c, "Awake");
            return c;
        }
        public T GetComponent<T>() where T : class
        {
            foreach (var c in components) if (c is T t) return t;
            return null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public T GetComponent<T>() where T : class { return gameObject.GetComponent<T>(); }
        public bool CompareTag(string tag) { return gameObject.tag == tag; }
    }

    public class Behaviour : Component
    {
        bool _enabled = true;
        public bool enabled
        {
            get { return _enabled; }
            set { if (_enabled == value) return; _enabled = value; Engine.Send(this, value ? "OnEnable" : "OnDisable"); }
        }
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
    public sealed class Coroutine : YieldInstruction
    {
        internal IEnumerator routine;
        internal float resumeAt;
        internal int resumeFrame;
        internal MonoBehaviour owner;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine { routine = routine, owner = this };
            Engine.Coroutines.Add(co);
            Engine.Step(co);   // runs to its first yield at once, as Unity does
            return co;
        }
        public void StopCoroutine(Coroutine co) { if (co != null) Engine.Coroutines.Remove(co); }
    }

    public class Transform : Component
    {
        Vector3 _localPos;
        Quaternion _localRot = Quaternion.identity;
        public Transform parent { get; private set; }
        public void SetParent(Transform p) { var pos = position; var rot = rotation; parent = p; position = pos; rotation = rot; }
        public Vector3 localPosition { get { return _localPos; } set { _localPos = value; } }
        public Quaternion localRotation { get { return _localRot; } set { _localRot = value; } }
        public Vector3 position
        {
            get { return parent == null ? _localPos : parent.position + parent.rotation * _localPos; }
            set { _localPos = parent == null ? value : Quaternion.Inverse(parent.rotation) * (value - parent.position); }
        }
        public Quaternion rotation
        {
            get { return parent == null ? _localRot : parent.rotation * _localRot; }
            set { _localRot = parent == null ? value : Quaternion.Inverse(parent.rotation) * value; }
        }
        public Vector3 forward { get { return rotation * Vector3.forward; } }
    }

    public class Camera : Behaviour { }

    /// <summary>A sphere around transform.position + center: enough for a crosshair ray test.</summary>
    public class Collider : Component
    {
        /// <summary>
        /// Every Collider here is a sphere with its own centre and radius. In Unity the base
        /// Collider has neither; those belong to SphereCollider.
        /// </summary>
        public Vector3 center = new Vector3(0f, 1f, 0f);
        public float radius = 1f;
    }

    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
    }

    public struct RaycastHit
    {
        public Collider collider;
        public float distance;
    }

    public static class Physics
    {
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance, int layerMask)
        {
            int n = 0;
            foreach (var c in Engine.Components)
            {
                var col = c as Collider;
                if (col == null || n >= results.Length || (layerMask & (1 << col.gameObject.layer)) == 0) continue;
                // Ray against sphere: solve |o + t d - c|^2 = r^2 for the nearest t >= 0.
                Vector3 oc = ray.origin - (col.transform.position + col.center);
                float b = Vector3.Dot(oc, ray.direction), cc = oc.sqrMagnitude - col.radius * col.radius;
                float disc = b * b - cc;
                if (disc < 0f) continue;
                float s = (float)Math.Sqrt(disc), t = -b - s;
                // A ray that starts inside the sphere hits its far side here. Unity's raycasts
                // skip colliders that contain the ray's origin.
                if (t < 0f) t = -b + s;
                if (t < 0f || t > maxDistance) continue;
                results[n++] = new RaycastHit { collider = col, distance = t };
            }
            return n;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Screen
    {
        public static int width = 1920, height = 1080;
    }

    /// <summary>The host's side of the engine: the object registry, the frame loop and the record
    /// of what the last OnGUI pass drew.</summary>
    public static class Engine
    {
        public static readonly List<Component> Components = new List<Component>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        /// <summary>What the last OnGUI pass drew, in order.</summary>
        public static readonly List<GUI.Drawn> Drawn = new List<GUI.Drawn>();
        static readonly Dictionary<(Type, string), MethodInfo> _messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Runs one frame as Unity does: time, input, Update, coroutines, LateUpdate, OnGUI.</summary>
        public static void RunFrame(float dt = 1f / 60f)
        {
            Time.frameCount++;
            Time.deltaTime = dt;
            Time.time += dt;
            Time.unscaledTime += dt;
            InputSystem.InputSystem.Update();
            Broadcast("Update");
            foreach (var co in Coroutines.ToArray())
                if (Coroutines.Contains(co) && Time.frameCount >= co.resumeFrame && Time.time >= co.resumeAt) Step(co);
            Broadcast("LateUpdate");
            Drawn.Clear();
            GUI.color = Color.white;
            GUI.matrix = Matrix4x4.identity;
            // OnGUI is sent once a frame here, while Unity sends it several times a frame, once
            // per GUI event such as layout and repaint.
            Broadcast("OnGUI");
        }

        /// <summary>Forgets every object, time, devices and the game's singletons, for a new scene.</summary>
        public static void Reset()
        {
            Components.Clear(); Coroutines.Clear(); Drawn.Clear();
            Time.time = Time.unscaledTime = Time.deltaTime = 0f; Time.frameCount = 0;
            InputSystem.InputSystem.Reset();
            ResetHook?.Invoke();
        }

        /// <summary>Set by the game's stand-ins to clear their singletons on Reset.</summary>
        internal static Action ResetHook;

        static void Broadcast(string message)
        {
            foreach (var c in Components.ToArray())
                if (c is MonoBehaviour mb && mb.enabled && Components.Contains(c)) Send(mb, message);
        }

        internal static void Send(Component c, string message)
        {
            var key = (c.GetType(), message);
            if (!_messages.TryGetValue(key, out var mi))
            {
                for (var t = c.GetType(); t != null && mi == null; t = t.BaseType)
                    mi = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                _messages[key] = mi;
            }
            if (mi == null) return;
            try { mi.Invoke(c, null); }
            catch (TargetInvocationException e) { Console.WriteLine("[Exception] " + c.GetType().Name + "." + message + ": " + e.InnerException); }
        }

        internal static void Step(Coroutine co)
        {
            bool more;
            try { more = co.routine.MoveNext(); }
            catch (Exception e) { Console.WriteLine("[Exception] coroutine: " + e); more = false; }
            if (!more) { Coroutines.Remove(co); return; }
            var wait = co.routine.Current as WaitForSeconds;
            // null (or anything else) waits one frame; WaitForSeconds waits that long.
            co.resumeAt = wait != null ? Time.time + wait.seconds : Time.time;
            co.resumeFrame = Time.frameCount + 1;
        }
    }
}
