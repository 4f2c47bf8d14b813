/*
 * Stand-in for the Unity engine (UnityEngine), which no registry serves. It is not the engine: it
 * holds the members that the plug-in calls, as a plain object model with no rendering, plus
 * Engine, through which a host (the example or the tests) runs frames and unloads scenes.
 * Behaviours get Awake and OnEnable when added, Start before their first Update, and coroutines
 * run after the Updates of each frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61
    }

    public class Object
    {
        private static int _nextId;
        private int _id = ++_nextId;
        internal bool destroyed;
        internal bool dontDestroyOnLoad;

        public string name { get; set; } = "";

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _id;

        internal virtual bool IsDestroyed => destroyed;

        /// <summary>
        /// False for null and for objects destroyed with their scene.
        /// </summary>
        public static implicit operator bool(Object obj) => obj is not null && !obj.IsDestroyed;

        /// <summary>
        /// Clones the object with its children and components under parent. The clones' behaviours
        /// are woken like new ones.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            // Only GameObjects clone here; Unity's Instantiate also takes a component, clones its
            // whole GameObject and returns the clone's matching component.
            if (original is not GameObject gameObject)
                throw new NotSupportedException("The stand-in clones GameObjects only");

            return (T)(Object)gameObject.CloneUnder(parent);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            // A component passed in marks only itself here, and UnloadScene reads the flag on root
            // GameObjects only; Unity keeps the component's GameObject and its whole hierarchy.
            target.dontDestroyOnLoad = true;
        }

        internal Object Copy()
        {
            // MemberwiseClone copies every field, private ones included, and shares lists and
            // other referenced objects with the original; Unity's Instantiate copies only
            // serialized fields and gives the clone its own lists.
            var copy = (Object)MemberwiseClone();
            copy._id = ++_nextId;
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            Engine.Objects.Add(this);
        }

        public Transform transform { get; }

        internal override bool IsDestroyed => destroyed || (transform.parent != null && transform.parent.gameObject.IsDestroyed);

        internal IEnumerable<Component> Components => _components;

        public static GameObject Find(string name)
        {
            // Every live object matches by whole name here, a name containing '/' included;
            // Unity's Find skips inactive objects and reads '/' as a path.
            return Engine.Objects.FirstOrDefault(o => o && o.name == name);
        }

        public T AddComponent<T>() where T : Component
        {
            var component = (T)Activator.CreateInstance(typeof(T), true);
            Attach(component);
            return component;
        }

        public T GetComponent<T>()
        {
            return _components.OfType<T>().FirstOrDefault();
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            return GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        }

        /// <summary>
        /// This object's components first, then its children's, depth first.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            // includeInactive is ignored, since nothing is ever inactive here.
            return _components.OfType<T>()
                .Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive)))
                .ToArray();
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            _components.Add(component);

            if (component is Behaviour behaviour)
            {
                Engine.Call(behaviour, "Awake");
                if (behaviour.enabled)
                    Engine.Call(behaviour, "OnEnable");
            }
        }

        internal GameObject CloneUnder(Transform parent)
        {
            var clone = new GameObject(name + "(Clone)");
            clone.transform.parent = parent;
            clone.transform.localPosition = transform.localPosition;

            foreach (var component in _components.Where(c => c is not Transform))
                clone.Attach((Component)component.Copy());

            foreach (var child in transform.children.ToList())
                child.gameObject.CloneUnder(clone.transform);

            return clone;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        internal override bool IsDestroyed => destroyed || gameObject == null || gameObject.IsDestroyed;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
    }

    public class Transform : Component
    {
        private Transform _parent;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; }

        public Transform parent
        {
            get => _parent;
            // The local position is kept when the parent changes here; Unity's parent setter keeps
            // the world position instead.
            set
            {
                _parent?.children.Remove(this);
                _parent = value;
                _parent?.children.Add(this);
            }
        }

        /// <summary>
        /// A direct child by name, or null.
        /// </summary>
        public Transform Find(string name)
        {
            // A name with '/' is compared whole here; Unity's Transform.Find follows it as a path
            // through the children.
            return children.FirstOrDefault(c => c.gameObject.name == name);
        }
    }

    public class RectTransform : Transform
    {
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value)
                    return;

                _enabled = value;
                Engine.Call(this, value ? "OnEnable" : "OnDisable");
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            Engine.Step(coroutine);
            return coroutine;
        }
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator routine;
        internal int afterFrame;
        internal double resumeAt;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }

        public static float time { get; internal set; }
    }

    /// <summary>
    /// Stand-in only, not a Unity API: the host's handle on the engine loop.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        private static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        private static readonly HashSet<Behaviour> Started = new HashSet<Behaviour>();
        private static double _clock;
        private static int _frame;

        internal static double Clock => _clock;

        /// <summary>
        /// Runs one frame of the given length: Start once, then Update, on every enabled
        /// behaviour, then the coroutines that are due.
        /// </summary>
        public static void RunFrame(float deltaTime)
        {
            _frame++;
            _clock += deltaTime;
            Time.deltaTime = deltaTime;
            Time.time = (float)_clock;

            var behaviours = Objects.ToList().SelectMany(o => o.Components).OfType<MonoBehaviour>().ToList();
            foreach (var behaviour in behaviours)
            {
                if (!behaviour || !behaviour.enabled)
                    continue;

                if (Started.Add(behaviour))
                    Call(behaviour, "Start");

                if (behaviour && behaviour.enabled)
                    Call(behaviour, "Update");
            }

            foreach (var coroutine in Coroutines.ToList())
            {
                if (!coroutine.owner)
                    Coroutines.Remove(coroutine);
                else if (_frame > coroutine.afterFrame && _clock >= coroutine.resumeAt)
                    Step(coroutine);
            }
        }

        /// <summary>
        /// Destroys every object that was not kept with DontDestroyOnLoad or HideAndDontSave, as a
        /// scene change does.
        /// </summary>
        public static void UnloadScene()
        {
            // Destroyed objects get no OnDisable or OnDestroy call here, unlike in a Unity scene
            // load.
            foreach (var gameObject in Objects.Where(o => o.transform.parent == null && !o.dontDestroyOnLoad && o.hideFlags != HideFlags.HideAndDontSave).ToList())
                gameObject.destroyed = true;

            Objects.RemoveAll(o => o.IsDestroyed);
        }

        /// <summary>
        /// Destroys every object and coroutine, as a new start of the game would. The clock goes on.
        /// </summary>
        public static void Clear()
        {
            Objects.ForEach(o => o.destroyed = true);
            Objects.Clear();
            Coroutines.Clear();
            Started.Clear();
        }

        internal static void Step(Coroutine coroutine)
        {
            Coroutines.Remove(coroutine);
            if (!Invoke(() => coroutine.routine.MoveNext()))
                return;

            coroutine.afterFrame = _frame;
            // Any other yielded value, a nested Coroutine or IEnumerator included, resumes in the
            // next frame here; Unity waits for a yielded Coroutine to finish and runs a yielded
            // IEnumerator as a nested coroutine.
            coroutine.resumeAt = _clock + (coroutine.routine.Current is WaitForSeconds wait ? wait.seconds : 0);
            Coroutines.Add(coroutine);
        }

        /// <summary>
        /// Calls a message method such as Awake or Update, private or public, as the engine does.
        /// </summary>
        internal static void Call(Behaviour behaviour, string message)
        {
            for (var type = behaviour.GetType(); type != null; type = type.BaseType)
            {
                var method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    Invoke(() => method.Invoke(behaviour, null));
                    return;
                }
            }
        }

        internal static T Invoke<T>(Func<T> call)
        {
            try
            {
                return call();
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }

        private static void Invoke(Action call) => Invoke(() => { call(); return 0; });
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    }

    public struct Vector4
    {
        public float x, y, z, w;

        public Vector4(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Vector4 operator +(Vector4 a, Vector4 b) => new Vector4(a.x + b.x, a.y + b.y, a.z + b.z, a.w + b.w);
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f, 1f);
    }

    public static class Mathf
    {
        public static int Max(int a, int b) => Math.Max(a, b);

        public static float Max(float a, float b) => Math.Max(a, b);

        public static int Min(int a, int b) => Math.Min(a, b);

        public static float Min(float a, float b) => Math.Min(a, b);

        public static float Abs(float f) => Math.Abs(f);

        public static int FloorToInt(float f) => (int)Math.Floor(f);

        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
    }
}

namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
    }
}
