// Stand-in for the Unity engine (UnityEngine): the object model, the frame clock, keyboard input and
// coroutine waits. Engine is the stand-in's own control surface, which the loader and the host call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine
{
    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }

    public class Object : Il2CppObjectBase
    {
        private string _name = string.Empty;

        public virtual string name { get => _name; set => _name = value ?? string.Empty; }
        public HideFlags hideFlags { get; set; }

        internal bool Destroyed { get; private set; }

        private static bool IsNull(Object o) => o is null || o.Destroyed;

        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = IsNull(a), bNull = IsNull(b);
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && Destroyed;
        public override int GetHashCode() => base.GetHashCode();

        public static void Destroy(Object obj, float t = 0f)
        {
            if (IsNull(obj)) return;
            // A zero delay destroys at once in this stub, whereas Unity defers destruction to the
            // end of the current frame. A positive delay is carried out by Engine.EndFrame once
            // Time.time reaches the due time.
            if (t > 0f) Engine.DestroyLater(obj, Time.time + t);
            else obj.DestroyNow();
        }

        internal virtual void DestroyNow() => Destroyed = true;

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject copy = original.Clone(null);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();

        public GameObject(string name) : this(name, true) { }

        /// <summary>Asset objects (prefabs of a bundle) are not part of the scene.</summary>
        internal GameObject(string name, bool inScene)
        {
            this.name = name;
            transform = Attach(new Transform());
            if (inScene) Engine.Objects.Add(this);
        }

        public Transform transform { get; }
        public GameObject gameObject => this;
        internal IReadOnlyList<Component> Components => _components;

        private T Attach<T>(T component) where T : Component
        {
            component.gameObject = this;
            _components.Add(component);
            return component;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = Attach(new T());
            component.Awake();
            return component;
        }

        public T GetComponent<T>() => _components.Where(c => !c.Destroyed).OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        /// <summary>
        /// includeInactive is ignored: the stub has no active state, so every live component in the
        /// hierarchy is returned, while Unity skips inactive objects unless it is true.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>(_components.Where(c => !c.Destroyed).OfType<T>());
            for (int i = 0; i < transform.childCount; i++)
                found.AddRange(transform.GetChild(i).gameObject.GetComponentsInChildren<T>(includeInactive));
            return found.ToArray();
        }

        internal void Remove(Component component) => _components.Remove(component);

        internal override void DestroyNow()
        {
            for (int i = transform.childCount - 1; i >= 0; i--)
                transform.GetChild(i).gameObject.DestroyNow();
            foreach (Component component in _components.ToArray())
                component.MarkDestroyed();
            transform.SetParent(null, false);
            Engine.Objects.Remove(this);
            base.DestroyNow();
        }

        /// <summary>Copies this object with its children and components (Object.Instantiate).</summary>
        internal GameObject Clone(Transform parent)
        {
            var copy = new GameObject(name + (parent == null ? "(Clone)" : string.Empty), true);
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            copy.transform.localScale = transform.localScale;
            // Copied components are attached without calling Awake, whereas Unity runs Awake on
            // the components of an instantiated active object.
            foreach (Component component in _components)
                if (!(component is Transform) && !component.Destroyed)
                    copy.Attach(component.Copy());
            for (int i = 0; i < transform.childCount; i++)
                transform.GetChild(i).gameObject.Clone(copy.transform);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        /// <summary>Called when the component is added to an object.</summary>
        protected internal virtual void Awake() { }

        /// <summary>The copy Instantiate makes; components with reference state deepen it.</summary>
        protected internal virtual Component Copy() => (Component)MemberwiseClone();

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal void MarkDestroyed() => base.DestroyNow();

        internal override void DestroyNow()
        {
            gameObject.Remove(this);
            base.DestroyNow();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>Called by the engine once a frame while the behaviour lives.</summary>
        protected internal virtual void Update() { }
    }

    public sealed class Transform : Component
    {
        private Transform _parent;
        private readonly List<Transform> _children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent => _parent;
        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            _parent?._children.Remove(this);
            _parent = newParent;
            _parent?._children.Add(this);
            // Only world position and rotation are restored. Unity also adjusts localScale to keep
            // the world scale, but here the local scale is kept as it was.
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
            }
        }

        public Vector3 position
        {
            get => _parent is null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent is null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent is null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent is null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 lossyScale => _parent is null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        public Vector3 TransformPoint(Vector3 point) => position + rotation * Vector3.Scale(lossyScale, point);

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (point - position);
            Vector3 scale = lossyScale;
            return new Vector3(local.x / scale.x, local.y / scale.y, local.z / scale.z);
        }

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t is not null; t = t._parent)
                if (ReferenceEquals(t, other)) return true;
            return false;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float timeScale { get; set; } = 1f;
    }

    public enum KeyCode { T = 116, Y = 121 }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) => Engine.KeysDown.Contains(key);
    }

    /// <summary>Waits in game time; the coroutine runner steps it like a nested routine.</summary>
    public sealed class WaitForSeconds : TimedWait
    {
        public WaitForSeconds(float seconds) : base(seconds) { }
        protected override float Now => Time.time;
    }

    /// <summary>Waits in unscaled time; the coroutine runner steps it like a nested routine.</summary>
    public sealed class WaitForSecondsRealtime : TimedWait
    {
        public WaitForSecondsRealtime(float seconds) : base(seconds) { }
        protected override float Now => Time.unscaledTime;
    }

    /// <summary>
    /// These waits are enumerators that finish once Now reaches the time fixed on the first
    /// MoveNext. In Unity, WaitForSeconds is a YieldInstruction, not an IEnumerator.
    /// </summary>
    public abstract class TimedWait : IEnumerator
    {
        private readonly float _seconds;
        private float _until = float.NaN;

        protected TimedWait(float seconds) { _seconds = seconds; }
        protected abstract float Now { get; }

        public object Current => null;

        public bool MoveNext()
        {
            if (float.IsNaN(_until)) _until = Now + _seconds;
            return Now < _until;
        }

        public void Reset() => _until = float.NaN;
    }

    /// <summary>
    /// The stand-in's control surface, not Unity API: the loader drives the frame clock, the host
    /// presses keys and reads the live scene.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly HashSet<KeyCode> KeysDown = new HashSet<KeyCode>();
        private static readonly List<(Object target, float at)> PendingDestroy = new List<(Object, float)>();

        /// <summary>The live root objects of the scene.</summary>
        public static GameObject[] Roots => Objects.Where(o => o.transform.parent is null).ToArray();

        internal static IEnumerable<T> Live<T>() => Objects.ToArray().SelectMany(o => o.Components.Where(c => !c.Destroyed).OfType<T>());

        public static void PressKey(KeyCode key) => KeysDown.Add(key);

        internal static void DestroyLater(Object target, float at) => PendingDestroy.Add((target, at));

        /// <summary>Advances the clocks and runs every live behaviour's Update.</summary>
        public static void BeginFrame(float deltaTime)
        {
            Time.unscaledDeltaTime = deltaTime;
            Time.unscaledTime += deltaTime;
            Time.deltaTime = deltaTime * Time.timeScale;
            Time.time += Time.deltaTime;
            foreach (MonoBehaviour behaviour in Live<MonoBehaviour>())
                if (!behaviour.Destroyed && behaviour.enabled) behaviour.Update();
        }

        /// <summary>Releases the frame's key presses and destroys what was due.</summary>
        public static void EndFrame()
        {
            KeysDown.Clear();
            foreach (var due in PendingDestroy.Where(p => p.at <= Time.time).ToArray())
            {
                PendingDestroy.Remove(due);
                Object.Destroy(due.target);
            }
        }
    }
}
