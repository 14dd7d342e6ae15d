// Stand-in for the Unity engine's object model and player loop (UnityEngine): game objects,
// components and their messages, transforms, time, input, the immediate-mode GUI and the active
// scene. Not the engine: a plain loop that the host steps with Engine.Frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum KeyCode { None, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z }

    public class Object
    {
        internal static readonly HashSet<Object> Live = new HashSet<Object>();
        internal static readonly List<Object> Pending = new List<Object>();
        internal bool destroyed;
        public virtual string name { get; set; }
        public HideFlags hideFlags;
        public Object() { Live.Add(this); }
        static bool Dead(Object o) => (object)o == null || o.destroyed;
        public static implicit operator bool(Object o) => !Dead(o);
        public static bool operator ==(Object a, Object b) => (object)a == (object)b || Dead(a) && Dead(b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        /// <summary>Destruction waits for the end of the frame, as in the engine.</summary>
        public static void Destroy(Object o) { if (o) Pending.Add(o); }
        public static void DestroyImmediate(Object o)
        {
            if (Dead(o)) return;
            if (o is GameObject g)
            {
                foreach (var child in g.transform.children.ToArray()) DestroyImmediate(child.gameObject);
                foreach (var c in g.components.ToArray()) if (c is Behaviour b && b.enabled && g.activeInHierarchy && c.awake) Engine.Send(c, "OnDisable");
                foreach (var c in g.components.ToArray()) { if (c.awake) Engine.Send(c, "OnDestroy"); c.destroyed = true; Live.Remove(c); }
                g.components.Clear(); g.transform.SetParent(null, false);
            }
            else if (o is Component c)
            {
                if (c is Behaviour b && b.enabled && c.gameObject.activeInHierarchy && c.awake) Engine.Send(c, "OnDisable");
                if (c.awake) Engine.Send(c, "OnDestroy");
                c.gameObject.components.Remove(c);
            }
            o.destroyed = true; Live.Remove(o);
        }
        /// <summary>
        /// Game objects and other non-component objects are returned here even when inactive; Unity
        /// leaves inactive objects out.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            Live.OfType<T>().Where(o => !(o is Component c) || c.gameObject.activeInHierarchy).ToArray();
        /// <summary>Copies a prefab: each component's fields are copied, then Awake runs on the copy.</summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            // Only the top object's components are copied, not its children, and every instance
            // field is copied as it stands, so references to the original's own objects still
            // point at the original; Unity clones the whole hierarchy, copies serialized fields
            // only and redirects such references to the copy.
            var copy = new GameObject(original.name + "(Clone)") { layer = original.layer, active = false };
            copy.transform.position = position; copy.transform.rotation = rotation;
            foreach (var source in original.components.Where(c => !(c is Transform)))
            {
                var target = (Component)Activator.CreateInstance(source.GetType());
                for (var t = source.GetType(); t != typeof(Component); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) f.SetValue(target, f.GetValue(source));
                target.gameObject = copy; copy.components.Add(target);
            }
            copy.SetActive(true);
            return copy;
        }
        public override string ToString() => name;
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true;
        public int layer;
        public Transform transform { get; }
        public GameObject(string name) { this.name = name; transform = new Transform { gameObject = this, awake = true }; components.Add(transform); }
        public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Components already awake get no OnEnable or OnDisable when the object is switched here,
        /// unlike Unity, which sends them on each change.
        /// </summary>
        public void SetActive(bool value)
        {
            active = value;
            if (activeInHierarchy) foreach (var c in components.ToArray()) Engine.Wake(c);
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type);
            c.gameObject = this; components.Add(c);
            if (activeInHierarchy) Engine.Wake(c);
            return c;
        }
        public T GetComponent<T>() => components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault();
        public IEnumerable<GameObject> Children => transform.children.Select(t => t.gameObject);
        public IEnumerable<Component> Components => components;
    }

    public class Component : Object
    {
        internal bool awake, started;
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.AddRange(gameObject.components.Where(c => !c.destroyed).OfType<T>());
            foreach (var child in transform.children) if (includeInactive || child.gameObject.activeInHierarchy) child.GetComponentsInChildren(includeInactive, result);
        }
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;
        public bool enabled
        {
            get => isEnabled;
            set { if (isEnabled == value) return; isEnabled = value; if (awake && gameObject.activeInHierarchy) Engine.Send(this, value ? "OnEnable" : "OnDisable"); }
        }
        public bool isActiveAndEnabled => isEnabled && !destroyed && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour { }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition, localScale = Vector3.one;
        public Quaternion localRotation = Quaternion.identity;
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 world = position; Quaternion turn = rotation;
            parent?.children.Remove(this); parent = p; p?.children.Add(this);
            if (worldPositionStays) { position = world; rotation = turn; }
        }
        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }
        Vector3 Scaled => parent == null ? localScale : Vector3.Scale(parent.Scaled, localScale);
        public Vector3 position
        {
            get => parent == null ? localPosition : parent.position + parent.rotation * Vector3.Scale(parent.Scaled, localPosition);
            set
            {
                if (parent == null) { localPosition = value; return; }
                var s = parent.Scaled;
                var v = Quaternion.Inverse(parent.rotation) * (value - parent.position);
                localPosition = new Vector3(v.x / s.x, v.y / s.y, v.z / s.z);
            }
        }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward => rotation * Vector3.forward;
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
    }

    public static class Resources
    {
        /// <summary>The engine's built-in shaders, loaded at start.</summary>
        static Resources()
        {
            new Shader("Particles/Standard Unlit", true, "_MainTex", "_Color", "_Mode", "_ColorMode", "_SrcBlend", "_DstBlend", "_ZWrite", "_Cull");
            new Shader("Sprites/Default", true, "_MainTex", "_Color");
        }
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    public static class Time
    {
        public static float time, unscaledTime, deltaTime, timeScale = 1f;
        public static float fixedDeltaTime = .02f;
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>(), down = new HashSet<KeyCode>();
        /// <summary>The host's key press: the key is down during the next frame only.</summary>
        public static void Press(KeyCode key) => pressed.Add(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        internal static void BeginFrame() { down.Clear(); down.UnionWith(pressed); pressed.Clear(); }
    }

    public static class Cursor { public static bool visible; }
    /// <summary>
    /// Fixed values here; Unity reports the real window size.
    /// </summary>
    public static class Screen { public static int width = 1920, height = 1080; }
    public static class Application { public static bool isBatchMode; }

    /// <summary>Records what is drawn in the current frame's OnGUI pass.</summary>
    public static class GUI
    {
        public static readonly List<string> Drawn = new List<string>();
        /// <summary>
        /// Only the text is recorded and nothing is drawn, unlike Unity, which draws the box.
        /// </summary>
        public static void Box(Rect position, string text) => Drawn.Add(text);
    }

    /// <summary>The stand-in's player loop, stepped by the host.</summary>
    public static class Engine
    {
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        public static readonly List<Exception> Errors = new List<Exception>();
        internal static void Send(Component c, string message)
        {
            var key = (c.GetType(), message);
            if (!messages.TryGetValue(key, out var method))
            {
                for (var t = c.GetType(); method == null && t != null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[key] = method;
            }
            if (method == null) return;
            try { method.Invoke(c, null); }
            catch (TargetInvocationException e) { Errors.Add(e.InnerException); Console.Error.WriteLine(c.GetType().Name + "." + message + ": " + e.InnerException); }
        }
        internal static void Wake(Component c)
        {
            if (c.awake) return; c.awake = true;
            Send(c, "Awake");
            if (c is Behaviour b && b.enabled && !c.destroyed) Send(c, "OnEnable");
        }
        static List<Behaviour> Running() => Object.Live.OfType<Behaviour>().Where(b => b.isActiveAndEnabled && b.awake).ToList();
        /// <summary>One frame: Start, FixedUpdate, Update, OnGUI, each enabled camera's pre-cull,
        /// then the destruction queued during the frame.</summary>
        public static void Frame()
        {
            // Every frame here lasts one fixed step and runs one FixedUpdate pass; in Unity frame
            // time varies, and each frame runs as many FixedUpdate passes as the elapsed time
            // needs, possibly none.
            Time.deltaTime = Time.fixedDeltaTime * Time.timeScale; Time.time += Time.deltaTime; Time.unscaledTime += Time.fixedDeltaTime;
            Input.BeginFrame();
            var running = Running();
            foreach (var b in running) if (!b.started && b.isActiveAndEnabled) { b.started = true; Send(b, "Start"); }
            foreach (var message in new[] { "FixedUpdate", "Update" })
                foreach (var b in running) if (b.started && b.isActiveAndEnabled) Send(b, message);
            GUI.Drawn.Clear();
            foreach (var b in running) if (b.started && b.isActiveAndEnabled) Send(b, "OnGUI");
            foreach (var camera in Object.Live.OfType<Camera>().Where(c => c.isActiveAndEnabled).ToList())
            {
                Camera.onPreCull?.Invoke(camera);
                foreach (var c in camera.gameObject.components.OfType<Behaviour>().ToList()) if (c.isActiveAndEnabled) Send(c, "OnPreCull");
            }
            var doomed = Object.Pending.ToList(); Object.Pending.Clear();
            foreach (var o in doomed) Object.DestroyImmediate(o);
        }
        public static void Run(float seconds, Action afterFrame = null) { for (float t = 0; t < seconds - 1e-4f; t += Time.fixedDeltaTime) { Frame(); afterFrame?.Invoke(); } }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal int handle;
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
    }
    public static class SceneManager
    {
        static Scene active = new Scene { handle = 1 };
        /// <summary>
        /// Always the same scene here; Unity returns whichever scene is active after loads.
        /// </summary>
        public static Scene GetActiveScene() => active;
    }
}
