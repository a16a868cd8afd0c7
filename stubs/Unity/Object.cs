// Stand-in for Unity's object model: Object, GameObject, Component, Behaviour, MonoBehaviour, lifecycle calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class Object
    {
        [NonSerialized] internal bool destroyed, asset;
        public virtual string name { get; set; }

        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b) => a ? ReferenceEquals(a, b) : !b;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object u ? this == u : o == null && !this;
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;

        public static void Destroy(Object o)
        {
            if (o is Transform) Debug.LogError("Destroying the transform component is not allowed.");
            else if (o) Engine.pending.Add(o);
        }

        public static void DestroyImmediate(Object o) => Engine.Kill(o);
        public static void DontDestroyOnLoad(Object o) => Owner(o).transform.root.gameObject.persistent = true;
        static GameObject Owner(Object o) => (o as Component)?.gameObject ?? (GameObject)o;

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var copy = Copy(original, null);
            var t = Owner(copy).transform;
            t.position = position;
            t.rotation = rotation;
            Engine.Enter(t.gameObject);
            return copy;
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            var copy = Copy(original, parent);
            Engine.Enter(Owner(copy));
            return copy;
        }

        static T Copy<T>(T original, Transform parent) where T : Object
        {
            var src = Owner(original);
            var map = new Dictionary<Object, Object>();
            var root = Engine.Clone(src, map);
            root.name = src.name + "(Clone)";
            foreach (var (a, b) in map) if (a is Component) Engine.CopyFields(a, b, map);
            root.transform.Attach(parent, false);
            return (T)map[original];
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object =>
            Engine.objects.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal List<Component> components = new List<Component>();
        [NonSerialized] internal bool persistent;
        public bool activeSelf { get; private set; } = true;
        public int layer { get; set; }
        public Transform transform { get; private set; }
        public GameObject gameObject => this;

        public GameObject(string name = "New Game Object", params Type[] types)
        {
            this.name = name;
            asset = Engine.loadingAssets;
            if (!asset) Engine.objects.Add(this);
            transform = (Transform)Engine.Create(this, types.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            foreach (var t in types) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        internal void SetActiveRaw(bool value) => activeSelf = value;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeSelf == value) return;
            var was = activeInHierarchy;
            activeSelf = value;
            Engine.Changed(this, was);
        }

        public Component AddComponent(Type type)
        {
            var c = Engine.Create(this, type);
            if (activeInHierarchy && !asset) c.Wake();
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component GetComponent(Type t) => components.FirstOrDefault(t.IsInstanceOfType);
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public bool TryGetComponent<T>(out T c) => (c = GetComponent<T>()) != null;
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            // As in Unity: only objects active in the hierarchy, the object itself included, unless asked.
            void Walk(GameObject g)
            {
                if (!includeInactive && !g.activeInHierarchy) return;
                list.AddRange(g.components.OfType<T>());
                foreach (var c in g.transform.children) Walk(c.gameObject);
            }
            Walk(this);
            return list.ToArray();
        }

        /// <summary>
        /// Only an exact name match is found here, while Unity's GameObject.Find also treats a name
        /// containing '/' as a path through the hierarchy.
        /// </summary>
        public static GameObject Find(string name) => Engine.objects.FirstOrDefault(g => g.name == name && g.activeInHierarchy);

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            g.AddComponent<MeshFilter>().sharedMesh = Mesh.Cube();
            g.AddComponent<MeshRenderer>();
            g.AddComponent<SphereCollider>();
            return g;
        }
    }

    /// <summary>
    /// Only Sphere exists here, while Unity's PrimitiveType also has Capsule, Cylinder, Cube, Plane
    /// and Quad.
    /// </summary>
    public enum PrimitiveType { Sphere }

    public class Component : Object
    {
        [NonSerialized] internal GameObject go;
        [NonSerialized] internal bool awoken, started;
        public GameObject gameObject => go;
        public override string name { get => go.name; set => go.name = value; }
        public Transform transform => go.transform;
        public T GetComponent<T>() => go.GetComponent<T>();
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public bool TryGetComponent<T>(out T c) => go.TryGetComponent(out c);
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);

        internal void Wake()
        {
            if (!awoken) { awoken = true; Engine.Call(this, "Awake"); }
            if (this is Behaviour b && b.enabled && !destroyed) Engine.Call(this, "OnEnable");
        }
    }

    public class Behaviour : Component
    {
        [SerializeField] bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (awoken && go.activeInHierarchy) Engine.Call(this, value ? "OnEnable" : "OnDisable");
            }
        }

        public bool isActiveAndEnabled => m_Enabled && go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// Unity logs an error and starts nothing when the GameObject is inactive, but this always
        /// runs the routine up to its first yield. The next Tick then ends it if the object is
        /// still inactive.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine { owner = this };
            co.stack.Push(routine);
            Engine.coroutines.Add(co);
            co.Advance();
            return co;
        }

        public void StopCoroutine(Coroutine co)
        {
            if (co != null) co.done = true;
        }

        public void Invoke(string method, float delay) => Engine.invokes.Add((this, method, Time.time + delay));
    }

    public class YieldInstruction { }

    public sealed class WaitUntil
    {
        internal readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) => this.predicate = predicate;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object wait;
        internal float until;
        internal bool done;

        internal void Advance()
        {
            while (!done)
            {
                var top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); done = true; return; }
                if (!more) { stack.Pop(); done = stack.Count == 0; continue; }
                wait = top.Current;
                if (wait is IEnumerator e2) { stack.Push(e2); continue; }
                if (wait is WaitForSeconds w) until = Time.time + w.seconds;
                return;
            }
        }

        internal void Tick()
        {
            if (!owner || !owner.gameObject.activeInHierarchy) done = true;
            if (done || wait is WaitForSeconds && Time.time < until - 1e-4f || wait is WaitUntil u && !u.predicate() || wait is Coroutine o && !o.done) return;
            Advance();
        }
    }

    public static class Time
    {
        /// <summary>
        /// Time advances only by Engine.Step per Frame call, a fixed 1/60 second, not by real
        /// elapsed time as in Unity.
        /// </summary>
        public static float time { get; internal set; }
    }

    public static class Screen
    {
        /// <summary>
        /// These are fixed, writable numbers here, while Unity's Screen.width and Screen.height are
        /// read-only properties that report the actual display or window size.
        /// </summary>
        public static int width = 1920, height = 1080;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.Error.WriteLine(message);
        public static void LogException(Exception e) => Console.Error.WriteLine(e);
    }

    // The player loop: frame stepping and the world's live objects. Hosts and tests call Frame and Reset.
    public static class Engine
    {
        public const float Step = 1f / 60;
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Object> pending = new List<Object>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<(MonoBehaviour, string, float)> invokes = new List<(MonoBehaviour, string, float)>();
        internal static bool loadingAssets;
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>
        /// Each frame runs Start, Update, due Invoke calls, coroutines, LateUpdate, camera
        /// OnPostRender and then deferred destroys, in that order. Unity's FixedUpdate, physics and
        /// OnGUI steps have no counterpart here.
        /// </summary>
        public static void Frame(int count = 1)
        {
            while (count-- > 0)
            {
                Time.time += Step;
                var all = Behaviours();
                foreach (var b in all.Where(b => b && b.isActiveAndEnabled && !b.started)) { b.started = true; Call(b, "Start"); }
                foreach (var b in all.Where(b => b && b.isActiveAndEnabled && b.started)) Call(b, "Update");
                foreach (var i in invokes.Where(i => i.Item3 <= Time.time + 1e-4f).ToArray())
                {
                    invokes.Remove(i);
                    if (i.Item1) Call(i.Item1, i.Item2);
                }
                foreach (var c in coroutines.ToArray()) c.Tick();
                coroutines.RemoveAll(c => c.done);
                foreach (var b in Behaviours().Where(b => b && b.isActiveAndEnabled)) Call(b, "LateUpdate");
                foreach (var cam in Object.FindObjectsOfType<Camera>().Where(c => c.isActiveAndEnabled).ToArray())
                    foreach (var b in cam.GetComponents<MonoBehaviour>()) Call(b, "OnPostRender");
                while (pending.Count > 0)
                {
                    var list = pending.ToArray();
                    pending.Clear();
                    foreach (var o in list) Kill(o);
                }
                Input.EndFrame();
            }
        }

        // Destroys the whole world at once, for a fresh start.
        public static void Reset()
        {
            foreach (var g in objects.ToArray()) if (g.transform.parent == null) Kill(g);
            objects.Clear();
            pending.Clear();
            coroutines.Clear();
            invokes.Clear();
            SceneManagement.SceneManager.Reset();
            Input.Reset();
            Time.time = 0;
        }

        static MonoBehaviour[] Behaviours() => objects.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<MonoBehaviour>().ToArray();

        internal static void Call(Component c, string name)
        {
            if (!methods.TryGetValue((c.GetType(), name), out var m))
            {
                for (var t = c.GetType(); m == null && t != null; t = t.BaseType)
                    m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[(c.GetType(), name)] = m;
            }
            try { m?.Invoke(c, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        internal static Component Create(GameObject g, Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = g;
            c.asset = g.asset;
            g.components.Add(c);
            return c;
        }

        internal static void Changed(GameObject g, bool was)
        {
            if (g.asset || was == g.activeInHierarchy) return;
            if (was) Leave(g);
            else Enter(g);
        }

        internal static void Enter(GameObject g)
        {
            if (!g.activeInHierarchy) return;
            foreach (var c in g.components.ToArray()) c.Wake();
            foreach (var t in g.transform.children.ToArray()) Enter(t.gameObject);
        }

        static void Leave(GameObject g)
        {
            foreach (var c in g.components.ToArray()) if (c.awoken && c is Behaviour b && b.enabled) Call(c, "OnDisable");
            foreach (var t in g.transform.children.ToArray()) if (t.gameObject.activeSelf) Leave(t.gameObject);
        }

        internal static void Kill(Object o)
        {
            if (!o) return;
            if (o is GameObject g)
            {
                if (g.activeInHierarchy) Leave(g);
                g.transform.Attach(null, false);
                KillTree(g);
            }
            else if (o is Component c)
            {
                if (c.awoken && c is Behaviour b && b.isActiveAndEnabled) Call(c, "OnDisable");
                KillComponent(c);
            }
            else o.destroyed = true;
        }

        static void KillTree(GameObject g)
        {
            foreach (var t in g.transform.children.ToArray()) KillTree(t.gameObject);
            foreach (var c in g.components.ToArray()) KillComponent(c);
            g.destroyed = true;
            objects.Remove(g);
        }

        static void KillComponent(Component c)
        {
            if (c.awoken) Call(c, "OnDestroy");
            c.destroyed = true;
            if (!(c is Transform)) c.go.components.Remove(c);
        }

        internal static GameObject Clone(GameObject src, Dictionary<Object, Object> map)
        {
            var g = new GameObject(src.name, src.transform.GetType());
            g.SetActiveRaw(src.activeSelf);
            g.layer = src.layer;
            map[src] = g;
            map[src.transform] = g.transform;
            foreach (var c in src.components) if (!(c is Transform)) map[c] = Create(g, c.GetType());
            foreach (var t in src.transform.children) Clone(t.gameObject, map).transform.Attach(g.transform, false);
            return g;
        }

        internal static void CopyFields(Object from, Object to, Dictionary<Object, Object> map)
        {
            for (var t = from.GetType(); t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsDefined(typeof(NonSerializedAttribute)) || !f.IsPublic && !f.IsDefined(typeof(SerializeField)) && t.Assembly != typeof(Object).Assembly) continue;
                    var v = f.GetValue(from);
                    // A UnityEvent field gets a new empty instance here, so the copy loses its
                    // persistent listeners, which Unity's Instantiate copies over.
                    if (v is UnityEventBase) v = Activator.CreateInstance(f.FieldType);
                    else if (v is Object o) v = map.TryGetValue(o, out var m) ? m : o;
                    else if (v is Object[] arr)
                    {
                        var copy = (Object[])arr.Clone();
                        for (int i = 0; i < copy.Length; i++) if (copy[i] != null && map.TryGetValue(copy[i], out var m2)) copy[i] = m2;
                        v = copy;
                    }
                    // Other reference values, such as lists or plain serializable objects, end up
                    // shared between original and copy here. Unity's Instantiate gives the copy
                    // its own deserialized instances.
                    f.SetValue(to, v);
                }
        }
    }
}
