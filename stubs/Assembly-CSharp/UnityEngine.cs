// Stand-in for the Unity engine (UnityEngine): objects, components, behaviours with their
// Awake/Start/Update/OnGUI messages and coroutines, run by PlayerLoop frame by frame; Debug prints.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        internal bool destroyed;

        /// <summary>
        /// Destruction takes effect at once here, OnDestroy included, whereas Unity delays it until
        /// after the current Update loop.
        /// </summary>
        public static void Destroy(Object obj) => PlayerLoop.Destroy(obj);
        public static void DontDestroyOnLoad(Object obj) => PlayerLoop.KeepAcrossScenes(obj);
        /// <summary>
        /// Only components are searched, those on inactive objects too; Unity skips inactive
        /// objects and can find GameObjects as well.
        /// </summary>
        public static T FindObjectOfType<T>() where T : Object => PlayerLoop.Live.OfType<T>().FirstOrDefault();
        public static Object FindObjectOfType(Type type) => PlayerLoop.Live.FirstOrDefault(type.IsInstanceOfType);
        public static T[] FindObjectsOfType<T>() where T : Object => PlayerLoop.Live.OfType<T>().ToArray();
        /// <summary>
        /// The runtime's identity hash, which is not promised to be unique, unlike Unity's instance
        /// IDs.
        /// </summary>
        public int GetInstanceID() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public bool activeSelf { get; private set; } = true;
        public Transform transform { get; }

        public GameObject() : this("GameObject") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.gameObjectRef = this;
            transform.name = name;
            this.components.Add(transform);
            foreach (Type t in components.Where(t => !typeof(Transform).IsAssignableFrom(t)))
                AddComponent(t);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObjectRef = this;
            c.name = name;
            components.Add(c);
            PlayerLoop.Register(c);
            return c;
        }

        public T GetComponent<T>() where T : class => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() where T : class => components.OfType<T>().ToArray();
        public T GetComponentInParent<T>() where T : class => transform.GetComponentInParent<T>();
        /// <summary>
        /// includeInactive is ignored, so children of inactive objects always count; Unity leaves
        /// them out by default.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class
        {
            var all = new List<T>(GetComponents<T>());
            for (int i = 0; i < transform.childCount; i++)
                all.AddRange(transform.GetChild(i).gameObject.GetComponentsInChildren<T>(includeInactive));
            return all.ToArray();
        }
        /// <summary>
        /// Only the flag changes: no OnEnable or OnDisable is sent, as Unity would send.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
    }

    public class Component : Object
    {
        internal GameObject gameObjectRef;
        public GameObject gameObject => gameObjectRef;
        public Transform transform => gameObjectRef?.transform;
        public T GetComponent<T>() where T : class => gameObjectRef?.GetComponent<T>();
        public T[] GetComponents<T>() where T : class => gameObjectRef?.GetComponents<T>();

        public T GetComponentInParent<T>() where T : class
        {
            for (Transform t = transform; t != null; t = t.parent)
                if (t.GetComponent<T>() is T found) return found;
            return null;
        }
    }

    public class Transform : Component
    {
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        private readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }

        /// <summary>
        /// worldPositionStays is ignored, and position and localPosition stay unlinked; Unity keeps
        /// them consistent with the parent.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
        }

        /// <summary>
        /// Only a direct child's name matches; Unity's Find also takes paths with slashes.
        /// </summary>
        public Transform Find(string n) => children.FirstOrDefault(c => c.gameObject.name == n && !c.destroyed);
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public Vector3 localPosition;
        public Vector3 localScale = new Vector3(1f, 1f, 1f);
        public Vector3 lossyScale => parent == null ? localScale : new Vector3(localScale.x * parent.lossyScale.x, localScale.y * parent.lossyScale.y, localScale.z * parent.lossyScale.z);
        public Vector3 eulerAngles;
        public Vector3 up => rotation * Vector3.up;
        /// <summary>
        /// Rotation is ignored here, unlike Unity, which rotates the point too.
        /// </summary>
        public Vector3 TransformPoint(Vector3 p) => position + new Vector3(p.x * lossyScale.x, p.y * lossyScale.y, p.z * lossyScale.z);
        public Vector3 InverseTransformPoint(Vector3 p) { Vector3 d = p - position, s = lossyScale; return new Vector3(d.x / s.x, d.y / s.y, d.z / s.z); }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class Coroutine : YieldInstruction
    {
        internal readonly Stack<IEnumerator> frames = new Stack<IEnumerator>();
        internal MonoBehaviour owner;
        internal bool done;
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float until;
        public WaitForSeconds(float seconds) { until = Time.time + seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => PlayerLoop.StartCoroutine(this, routine);
        public void StopAllCoroutines() => PlayerLoop.StopCoroutines(this);
    }

    /// <summary>The engine's frame loop, driven by the stand-in host.</summary>
    public static class PlayerLoop
    {
        private sealed class State { public bool started; }
        private static readonly Dictionary<Component, State> live = new Dictionary<Component, State>();
        private static readonly List<Component> order = new List<Component>();
        private static readonly HashSet<Object> kept = new HashSet<Object>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();

        internal static IEnumerable<Component> Live => order.Where(c => !c.destroyed).ToList();

        internal static void Register(Component c)
        {
            live[c] = new State();
            order.Add(c);
            // Awake comes even on an inactive GameObject and no OnEnable follows; Unity waits for
            // activation and sends both.
            if (c is MonoBehaviour)
                Send(c, "Awake");
        }

        internal static void KeepAcrossScenes(Object obj) => kept.Add(obj is Component c ? c.gameObject : obj);

        internal static void Destroy(Object obj)
        {
            if (obj == null || obj.destroyed)
                return;
            if (obj is GameObject go)
            {
                for (int i = go.transform.childCount - 1; i >= 0; i--)
                    Destroy(go.transform.GetChild(i).gameObject); // children go with their parent
                foreach (Component c in go.components.ToList())
                    Destroy(c);
                go.destroyed = true;
                return;
            }
            obj.destroyed = true;
            // The component stays in its GameObject's list, so GetComponent still finds it; Unity
            // drops it once destruction takes effect.
            if (obj is Component comp && live.Remove(comp))
            {
                order.Remove(comp);
                coroutines.RemoveAll(r => r.owner == comp);
                Send(comp, "OnDestroy");
            }
        }

        /// <summary>Destroys every object not kept with DontDestroyOnLoad, as a scene change does.</summary>
        public static void UnloadScene()
        {
            foreach (Component c in order.ToList())
                if (!kept.Contains(c.gameObject))
                    Destroy(c.gameObject);
        }

        /// <summary>Destroys everything, kept objects too (a fresh start of the game).</summary>
        public static void Reset()
        {
            kept.Clear();
            UnloadScene();
            Input.Clear();
            Time.frameCount = 0;
            Time.time = 0f;
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { owner = owner };
            co.frames.Push(routine);
            Step(co); // Unity runs a coroutine up to its first yield at once
            if (!co.done)
                coroutines.Add(co);
            return co;
        }

        internal static void StopCoroutines(MonoBehaviour owner) => coroutines.RemoveAll(r => r.owner == owner);

        private static void Step(Coroutine co)
        {
            while (co.frames.Count > 0)
            {
                IEnumerator top = co.frames.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e); // as in Unity, the exception ends this coroutine only
                    break;
                }
                if (!more)
                {
                    co.frames.Pop();
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested)
                {
                    co.frames.Push(nested);
                    continue;
                }
                if (y is Coroutine other)
                {
                    if (other.done)
                        continue;
                    co.frames.Push(WaitFor(other)); // waits until the other coroutine ends
                    return;
                }
                if (y is WaitForSeconds w)
                {
                    co.frames.Push(WaitUntil(w.until));
                    return;
                }
                if (y is WaitForSecondsRealtime r) // the stand-in's real time is its game time
                {
                    co.frames.Push(WaitUntil(r.until));
                    return;
                }
                // WaitForEndOfFrame, like null, resumes on the next frame's coroutine pass; Unity
                // resumes it at the end of the current frame.
                return;
            }
            co.done = true;
        }

        private static IEnumerator WaitFor(Coroutine other)
        {
            while (!other.done && !other.owner.destroyed)
                yield return null;
        }

        private static IEnumerator WaitUntil(float time)
        {
            while (Time.time < time)
                yield return null;
        }

        /// <summary>One frame (behaviours of inactive objects skipped): Start for new behaviours, one FixedUpdate, Update, coroutines, LateUpdate, OnGUI.</summary>
        public static void RunFrame()
        {
            Time.frameCount++;
            Time.time += Time.deltaTime;
            foreach (Component c in Live)
            {
                if (c is MonoBehaviour mb && mb.enabled && c.gameObject.activeInHierarchy && live.TryGetValue(c, out State s) && !s.started)
                {
                    s.started = true;
                    Send(c, "Start");
                }
            }
            // FixedUpdate runs exactly once per frame; Unity runs it as many times as fixed steps
            // fit, possibly none.
            foreach (Component c in Live)
                if (c is MonoBehaviour mb && mb.enabled && !c.destroyed && c.gameObject.activeInHierarchy)
                    Send(c, "FixedUpdate");
            foreach (Component c in Live)
                if (c is MonoBehaviour mb && mb.enabled && !c.destroyed && c.gameObject.activeInHierarchy)
                    Send(c, "Update");
            foreach (Coroutine co in coroutines.ToList())
            {
                // Coroutines of deactivated objects go on here; Unity stops them when the
                // GameObject is deactivated.
                if (co.owner.destroyed)
                    continue;
                Step(co);
                if (co.done)
                    coroutines.Remove(co);
            }
            foreach (Component c in Live)
                if (c is MonoBehaviour mb && mb.enabled && !c.destroyed && c.gameObject.activeInHierarchy)
                    Send(c, "LateUpdate");
            foreach (Component c in Live)
                if (c is MonoBehaviour mb && mb.enabled && !c.destroyed && c.gameObject.activeInHierarchy)
                    Send(c, "OnGUI");
            GUI.EndFrame();
            Input.EndFrame();
        }

        private static void Send(Component c, string message)
        {
            MethodInfo m = null;
            for (Type t = c.GetType(); t != null && m == null; t = t.BaseType)
                m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            if (m == null)
                return;
            try
            {
                object r = m.Invoke(c, null);
                if (r is IEnumerator e && c is MonoBehaviour mb)
                    mb.StartCoroutine(e);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
        }
    }

    public static class Time
    {
        public static float deltaTime = 0.02f;
        public static float fixedDeltaTime = 0.02f;
        public static float fixedTime => time;
        public static float unscaledTime => time;
        public static float unscaledDeltaTime => deltaTime;
        /// <summary>
        /// All these follow game time; in Unity real time and unscaled time can differ from it.
        /// </summary>
        public static float realtimeSinceStartup => time;
        public static float time;
        public static int frameCount;
    }

    public enum KeyCode { None, Escape, Return, Space, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, LeftShift, LeftControl, LeftAlt }

    public static class Input
    {
        private static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static Vector3 mousePosition;
        public static Vector2 mouseScrollDelta;
        private static int click; // the left button: 1 goes down this frame, 2 comes up this frame
        /// <summary>
        /// Pressed only in the frame it goes down, and only for button 0; Unity reports any held
        /// button every frame.
        /// </summary>
        public static bool GetMouseButton(int button) => button == 0 && click == 1;
        public static bool GetMouseButtonDown(int button) => button == 0 && click == 1;
        public static bool GetMouseButtonUp(int button) => button == 0 && click == 2;

        /// <summary>Stand-in host: the key goes down on the next frame.</summary>
        public static void PressKey(KeyCode key) => down.Add(key);

        /// <summary>Stand-in host: the left button goes down on the next frame and comes up on the one after.</summary>
        public static void Click() => click = 1;

        internal static void EndFrame()
        {
            down.Clear();
            click = click == 1 ? 2 : 0;
        }

        internal static void Clear()
        {
            down.Clear();
            click = 0;
        }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;

        /// <summary>Asks the game to end; the host stops at the end of the frame.</summary>
        public static void Quit() => QuitRequested = true;
        public static bool QuitRequested;

        internal static void Write(string message, LogType type)
        {
            string prefix = type == LogType.Log ? "[LOG] " : type == LogType.Warning ? "[WRN] " : "[ERR] ";
            Console.WriteLine(prefix + message);
            // The stack trace is always empty, unlike Unity.
            logMessageReceived?.Invoke(message, "", type);
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Application.Write(message?.ToString(), LogType.Log);
        public static void LogWarning(object message) => Application.Write(message?.ToString(), LogType.Warning);
        public static void LogError(object message) => Application.Write(message?.ToString(), LogType.Error);
        public static void LogException(Exception e) => Application.Write(e?.ToString(), LogType.Exception);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);
        public override string ToString() => ToString("F1");
        public string ToString(string format) => "(" + x.ToString(format) + ", " + y.ToString(format) + ")";
        public static Vector2 one => new Vector2(1f, 1f);
        public float magnitude => (float)Math.Sqrt(x * x + y * y);
        public Vector2 normalized => magnitude > 0f ? this * (1f / magnitude) : this;
        public static float Distance(Vector2 a, Vector2 b) => (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y));
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public static Vector3 back => new Vector3(0f, 0f, -1f);
        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float this[int i]
        {
            // Any index other than 0 or 1 gives z; Unity throws for indexes outside 0 to 2.
            get => i == 0 ? x : i == 1 ? y : z;
            set { if (i == 0) x = value; else if (i == 1) y = value; else z = value; }
        }
        public static float Angle(Vector3 a, Vector3 b)
        {
            float d = a.magnitude * b.magnitude;
            return d < 1e-15f ? 0f : (float)(Math.Acos(Math.Max(-1f, Math.Min(1f, Dot(a, b) / d))) * 180.0 / Math.PI);
        }
        /// <summary>
        /// Only an exactly zero vector stays as it is; Unity returns zero for any magnitude up to
        /// 1e-5.
        /// </summary>
        public Vector3 normalized => magnitude > 0f ? this / magnitude : this;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).magnitude < 1e-5f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object o) => o is Vector3 v && this == v;
        public override int GetHashCode() => x.GetHashCode() ^ y.GetHashCode() ^ z.GetHashCode();
        public override string ToString() => ToString("F1");
        public string ToString(string format) => "(" + x.ToString(format) + ", " + y.ToString(format) + ", " + z.ToString(format) + ")";
    }

    public class GUISkin : Object
    {
        public GUIStyle label = new GUIStyle();
        public GUIStyle button = new GUIStyle();
        public GUIStyle window = new GUIStyle();
        public GUIStyle box = new GUIStyle();
    }
}
