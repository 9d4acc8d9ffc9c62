// Stand-in for the Unity engine's core (UnityEngine): objects, components and the Transform
// hierarchy, frames, time and input, with no renderer. Values such as anchors and sizes are kept as
// they are set.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int s_nextId;
        private readonly int m_id = ++s_nextId;
        internal bool m_destroyed;

        public virtual string name { get; set; }

        public int GetInstanceID() => m_id;

        public static void Destroy(Object obj)
        {
            // The object goes at once, whereas Unity destroys it only after the current frame's
            // updates, so there it still compares non-null until then.
            obj?.Release();
        }

        internal virtual void Release()
        {
            m_destroyed = true;
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            // Only MonoBehaviours are found, including those on inactive objects. Unity's version
            // also finds other object types and by default skips those on inactive game objects.
            return Engine.s_behaviours.OfType<T>().ToArray();
        }

        // A destroyed object compares equal to null, as in the engine.
        public static bool operator ==(Object a, Object b)
        {
            bool aGone = a is null || a.m_destroyed;
            bool bGone = b is null || b.m_destroyed;
            return aGone || bGone ? aGone && bGone : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object obj) => obj != null;

        public override bool Equals(object other) => other is Object obj && this == obj;

        public override int GetHashCode() => m_id;
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> m_components = new List<Component>();

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform();
            Attach(transform);
            foreach (Type type in components.Where(type => type != typeof(RectTransform)))
            {
                AddComponent(type);
            }
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            activeSelf = value;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component component = Attach((Component)Activator.CreateInstance(type, true));
            if (component is MonoBehaviour behaviour)
            {
                Engine.s_behaviours.Add(behaviour);
                // Awake runs even on an inactive game object, and OnEnable and Start are never
                // sent; Unity waits for activation and sends all three.
                Engine.Send(behaviour, "Awake");
            }
            return component;
        }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();

        private Component Attach(Component component)
        {
            component.gameObject = this;
            m_components.Add(component);
            return component;
        }

        internal void Remove(Component component)
        {
            m_components.Remove(component);
        }

        internal override void Release()
        {
            base.Release();
            transform.SetParent(null);
            foreach (Transform child in transform.m_children.ToArray())
            {
                child.gameObject.Release();
            }
            foreach (Component component in m_components.ToArray())
            {
                component.Release();
            }
        }
    }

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

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return default;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !gameObject.activeInHierarchy)
            {
                return default;
            }
            T found = GetComponent<T>();
            foreach (Transform child in transform.m_children)
            {
                if (found != null)
                {
                    break;
                }
                found = child.GetComponentInChildren<T>(includeInactive);
            }
            return found;
        }

        internal override void Release()
        {
            base.Release();
            gameObject.Remove(this);
            Engine.s_behaviours.Remove(this as MonoBehaviour);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public object StartCoroutine(IEnumerator routine)
        {
            // As in the engine, the routine runs to its first yield at once, then a step a frame.
            if (routine.MoveNext())
            {
                // Whatever a routine yields, it takes one step a frame, so a WaitForSeconds or a
                // nested routine is not waited on. It also keeps going after its game object is
                // destroyed or deactivated, where Unity stops it.
                Engine.s_coroutines.Add(routine);
            }
            return routine;
        }
    }

    public class Transform : Component
    {
        private Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent => m_parent;

        public void SetParent(Transform parent, bool worldPositionStays = true)
        {
            // worldPositionStays is ignored and localPosition is kept, whereas Unity by default
            // changes it to keep the world position.
            m_parent?.m_children.Remove(this);
            m_parent = parent;
            parent?.m_children.Add(this);
        }

        public Transform Find(string path)
        {
            Transform found = this;
            foreach (string part in path.Split('/'))
            {
                found = found.m_children.FirstOrDefault(child => child.name == part);
                if (found == null)
                {
                    return null;
                }
            }
            return found;
        }
    }

    public class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }

        // The anchors' reference point is the parent's origin, so this is the local position's x and y.
        public Vector2 anchoredPosition
        {
            get => new Vector2(localPosition.x, localPosition.y);
            set => localPosition = new Vector3(value.x, value.y, localPosition.z);
        }

        /// <summary>
        /// The size here is sizeDelta alone. In Unity, anchors that stretch add the parent's span
        /// between them, and sizeDelta, offsetMin and offsetMax change together, which they do not
        /// here.
        /// </summary>
        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            sizeDelta = axis == Axis.Horizontal ? new Vector2(size, sizeDelta.y) : new Vector2(sizeDelta.x, size);
        }
    }

    // The stand-in's own main loop, which the start and the tests drive: a frame runs Update on every
    // live behaviour, then a step of each coroutine, advances the time and clears the frame's input.
    public static class Engine
    {
        public const float FrameTime = 0.02f;
        internal static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        internal static readonly List<IEnumerator> s_coroutines = new List<IEnumerator>();

        public static void Frame()
        {
            Time.unscaledDeltaTime = FrameTime;
            Time.unscaledTime += FrameTime;
            foreach (MonoBehaviour behaviour in s_behaviours.ToArray())
            {
                if (behaviour != null && behaviour.enabled && behaviour.gameObject.activeInHierarchy)
                {
                    Send(behaviour, "Update");
                }
            }
            foreach (IEnumerator routine in s_coroutines.ToArray())
            {
                if (!routine.MoveNext())
                {
                    s_coroutines.Remove(routine);
                }
            }
            Input.Clear();
        }

        internal static void Send(MonoBehaviour behaviour, string message)
        {
            MethodInfo method = behaviour.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            try
            {
                method?.Invoke(behaviour, null);
            }
            catch (TargetInvocationException e)
            {
                // The engine logs a behaviour's exception and goes on with the frame.
                System.Console.WriteLine("[Error] " + e.InnerException);
            }
        }
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();

        public static string inputString { get; private set; } = "";
        public static bool anyKeyDown => s_down.Count > 0;

        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);

        // Keys pressed this frame are held through it.
        public static bool GetKey(KeyCode key) => s_down.Contains(key);

        // The player's hands on the keyboard for the coming frame.
        public static void Press(params KeyCode[] keys)
        {
            s_down.UnionWith(keys);
        }

        public static void Type(string text)
        {
            inputString += text;
        }

        internal static void Clear()
        {
            s_down.Clear();
            inputString = "";
        }
    }
}
