// Stand-in for Unity's object model (UnityEngine.Object, GameObject, Component, Behaviour,
// MonoBehaviour, Transform, coroutines): the engine can't be had here. Objects live in plain
// lists; AddComponent runs Awake; Destroy marks an object dead so it compares equal to null;
// coroutines and Invoke run when a test or the start calls Host.Frame().
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public partial class Object
    {
        internal bool m_destroyed;
        private string m_name = "";
        private static int s_nextId = 1;
        private readonly int m_id = s_nextId++;
        public virtual string name { get => m_name; set => m_name = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => m_id;
        public override int GetHashCode() => m_id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;
        public override string ToString() => name;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.m_destroyed, bNull = b is null || b.m_destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.m_destroyed;

        /// <summary>
        /// This stub destroys the object at once. Unity defers Destroy to the end of the current
        /// frame, so there the object still compares non-null until then.
        /// </summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);
        public static void Destroy(Object obj, float delay) => Host.After(delay, () => DestroyImmediate(obj));
        public static void DestroyImmediate(Object obj)
        {
            if (obj is null || obj.m_destroyed) return;
            obj.MarkDestroyed();
        }
        internal virtual void MarkDestroyed() => m_destroyed = true;
        /// <summary>
        /// This stub has no scenes, so the body is empty. In Unity this keeps the object alive
        /// across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object obj) { }

        public static T Instantiate<T>(T original) where T : Object => (T)original.Clone(null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)original.Clone(parent);
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            if (!instantiateInWorldSpace) return Instantiate(original, parent);
            var copy = (T)original.Clone(null);
            (copy is GameObject g ? g.transform : (copy as Component)?.transform)?.SetParent(parent, true);
            return copy;
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var copy = (T)original.Clone(null);
            Transform t = copy is GameObject g ? g.transform : (copy as Component)?.transform;
            if (t != null) { t.position = position; t.rotation = rotation; }
            return copy;
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            var copy = Instantiate(original, position, rotation);
            Transform t = copy is GameObject g ? g.transform : (copy as Component)?.transform;
            t?.SetParent(parent, true);
            return copy;
        }
        internal virtual Object Clone(Transform parent) => (Object)MemberwiseClone();

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None);
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, mode);
        /// <summary>
        /// The sort mode is ignored here. Unity sorts the result by instance ID when asked for
        /// FindObjectsSortMode.InstanceID.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object =>
            GameObject.s_all.Where(g => g && (findObjectsInactive == FindObjectsInactive.Include || g.activeInHierarchy))
                .SelectMany(g => g.m_components).OfType<T>().Where(c => c).ToArray();
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
    }

    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    public sealed partial class GameObject : Object
    {
        internal static readonly List<GameObject> s_all = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();
        private bool m_active = true;
        public int layer { get; set; }
        /// <summary>
        /// This stub accepts any string as a tag. Unity throws when a tag that is not defined in
        /// the project is assigned.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            s_all.Add(this);
            AddComponentInternal(typeof(Transform), false);
            foreach (var type in components) AddComponent(type);
        }

        public Transform transform => (Transform)m_components[0];
        public GameObject gameObject => this;
        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && !m_destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        // As in Unity, behaviours that come alive with the object wake the first time and are
        // sent OnEnable after that; those that go with it are sent OnDisable.
        public void SetActive(bool value)
        {
            if (m_active == value) return;
            var behaviours = GetComponentsInChildren<MonoBehaviour>(true);
            var leaving = value ? new List<MonoBehaviour>() : behaviours.Where(b => b.IsLive).ToList();
            m_active = value;
            // Coroutines keep running after deactivation in this stub. Unity stops every coroutine
            // of a behaviour whose object is deactivated.
            foreach (var b in leaving) b.Call("OnDisable");
            if (value)
                foreach (var b in behaviours)
                    if (!b.IsAwake) b.Wake();
                    else if (b.IsLive) b.Call("OnEnable");
        }
        public bool CompareTag(string t) => tag == t;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type) => AddComponentInternal(type, true);
        private Component AddComponentInternal(Type type, bool wake)
        {
            // This stub ignores RequireComponent and DisallowMultipleComponent. Unity adds the
            // required components first and refuses a second disallowed one.
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_gameObject = this;
            c.name = name;
            // A RectTransform takes the place of the plain Transform, as in Unity.
            if (c is RectTransform rect && m_components.Count > 0 && !(m_components[0] is RectTransform))
            {
                transform.CopyPose(rect);
                int index = transform.GetSiblingIndex();
                rect.SetParent(transform.parent, false);
                rect.SetSiblingIndex(index);
                foreach (Transform child in transform.Children.ToList()) child.SetParent(rect, false);
                transform.SetParent(null, false);
                m_components[0] = rect;
                return rect;
            }
            m_components.Add(c);
            if (wake && c is MonoBehaviour mb) mb.Wake();
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => m_components.FirstOrDefault(c => c && type.IsInstanceOfType(c));
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null && !(component is Object o && !o); }
        public T[] GetComponents<T>() => m_components.Where(c => c).OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.Walk()
            .Where(t => includeInactive || t.gameObject.activeInHierarchy).SelectMany(t => t.gameObject.GetComponents<T>()).ToArray();
        /// <summary>
        /// This stub ignores includeInactive and returns components on inactive parents too. Unity
        /// skips inactive objects unless includeInactive is true.
        /// </summary>
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null && !(c is Object o && !o)) return c;
            }
            return default;
        }

        internal override void MarkDestroyed()
        {
            foreach (Transform child in transform.Children.ToList()) DestroyImmediate(child.gameObject);
            foreach (var c in m_components.ToList()) if (c is MonoBehaviour mb) mb.Unload();
            foreach (var c in m_components) c.m_destroyed = true;
            transform.parent?.Children.Remove(transform);
            s_all.Remove(this);
            base.MarkDestroyed();
        }

        // As Unity: a reference to an object or component inside the copied hierarchy points at
        // its copy, then the copies wake, children first.
        internal override Object Clone(Transform parent)
        {
            var copies = new Dictionary<Object, Object>();
            var woken = new List<GameObject>();
            var copy = CloneTree(parent, copies, woken);
            foreach (var c in copies.Values.OfType<Component>()) c.Remap(copies);
            foreach (var g in woken)
                foreach (var c in g.m_components.OfType<MonoBehaviour>().ToList()) c.Wake();
            return copy;
        }

        private GameObject CloneTree(Transform parent, Dictionary<Object, Object> copies, List<GameObject> woken)
        {
            // The copy keeps the original's name here. Unity appends "(Clone)" to the name of an
            // instantiated object.
            var copy = new GameObject(name);
            copy.layer = layer;
            copy.tag = tag;
            copy.m_active = m_active;
            if (transform is RectTransform) copy.AddComponentInternal(typeof(RectTransform), false);
            // Only the local pose is copied. An original that has a parent and is cloned without
            // one lands at its local coordinates, whereas Unity keeps the original's world
            // position and rotation.
            transform.CopyPose(copy.transform);
            if (parent != null) copy.transform.SetParent(parent, false);
            copies[this] = copy;
            copies[transform] = copy.transform;
            foreach (var c in m_components.Skip(1))
            {
                var clone = (Component)c.CopyFor(copy);
                copy.m_components.Add(clone);
                copies[c] = clone;
            }
            foreach (Transform child in transform.Children.ToList())
                child.gameObject.CloneTree(copy.transform, copies, woken);
            woken.Add(copy);
            return copy;
        }
    }

    public partial class Component : Object
    {
        internal GameObject m_gameObject;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;
        public override string name { get => m_gameObject != null ? m_gameObject.name : base.name; set { if (m_gameObject != null) m_gameObject.name = value; else base.name = value; } }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public bool CompareTag(string t) => gameObject.CompareTag(t);
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);
        internal override Object Clone(Transform parent) => ((GameObject)gameObject.Clone(parent)).GetComponent(GetType());
        // Destroying a component alone takes it off its object; a MonoBehaviour gets OnDestroy.
        internal override void MarkDestroyed()
        {
            if (this is MonoBehaviour mb && m_gameObject) mb.Unload();
            m_gameObject?.m_components.Remove(this);
            base.MarkDestroyed();
        }
        // Copies the component's fields for a cloned GameObject: Unity's serialized copy.
        internal virtual Component CopyFor(GameObject owner)
        {
            // Every field is copied here, including private fields that Unity does not serialize,
            // and dictionaries keep their entries. Unity copies through serialization, so the
            // fields it does not serialize start from their defaults in the copy.
            var copy = (Component)MemberwiseClone();
            copy.m_gameObject = owner;
            copy.m_destroyed = false;
            // Lists, arrays and dictionaries are the copy's own, with their plain (non-Object)
            // entries copied too, so a change to one object's list leaves the prefab's alone.
            for (Type type = GetType(); type != typeof(Component); type = type.BaseType)
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (field.GetValue(this) is ICollection items) field.SetValue(copy, Own(items));
            return copy;
        }

        internal void Remap(Dictionary<Object, Object> copies)
        {
            for (Type type = GetType(); type != typeof(Component); type = type.BaseType)
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = field.GetValue(this);
                    if (value is Object o && copies.TryGetValue(o, out Object mapped)) field.SetValue(this, mapped);
                    else if (value is IList list && !list.IsReadOnly)
                        for (int i = 0; i < list.Count; i++)
                            if (list[i] is Object item && copies.TryGetValue(item, out Object mappedItem)) list[i] = mappedItem;
                }
        }

        private static object Own(ICollection items)
        {
            if (items is Array array)
            {
                var copied = (Array)array.Clone();
                for (int i = 0; i < copied.Length; i++) copied.SetValue(Plain(copied.GetValue(i)), i);
                return copied;
            }
            if (!(items is IList || items is IDictionary) || items.GetType().GetConstructor(Type.EmptyTypes) == null) return items;
            var own = Activator.CreateInstance(items.GetType());
            if (own is IList list) foreach (object item in items) list.Add(Plain(item));
            else foreach (DictionaryEntry entry in (IDictionary)items) ((IDictionary)own).Add(entry.Key, entry.Value);
            return own;
        }

        private static readonly MethodInfo s_memberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        private static object Plain(object value) =>
            value == null || value is Object || value is string || value is Delegate || value.GetType().IsValueType ? value
            : value is ICollection items ? Own(items) : s_memberwiseClone.Invoke(value, null);
    }

    public partial class Behaviour : Component
    {
        /// <summary>
        /// Changing enabled sends no OnEnable or OnDisable message in this stub, unlike Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class Coroutine
    {
        internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
        internal MonoBehaviour Owner;
        internal float WaitUntil;
        internal bool Done;
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) => Seconds = seconds;
    }
    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSecondsRealtime(float seconds) => Seconds = seconds;
    }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public partial class MonoBehaviour : Behaviour
    {
        private bool m_awake;
        internal bool IsAwake => m_awake;
        // Awake, enabled and on an active object: the behaviours Unity sends its messages to.
        internal bool IsLive => m_awake && enabled && gameObject.activeInHierarchy;
        internal void Wake()
        {
            if (m_awake || !gameObject.activeInHierarchy) return;
            m_awake = true;
            Call("Awake");
            // This stub sends OnEnable and schedules Start even when enabled is false. Unity sends
            // a disabled behaviour Awake only, and Start waits until the behaviour is first
            // enabled.
            Call("OnEnable");
            Host.After(0, () => { if (this) Call("Start"); });
        }
        internal void Unload()
        {
            Host.Stop(this);
            // Only OnDestroy is sent here. Unity first sends OnDisable to a behaviour that is
            // still active and enabled.
            if (m_awake) Call("OnDestroy");
        }
        // Runs one of Unity's message methods (Awake, Update, OnDestroy...) if the class has it.
        public object Call(string message, params object[] args)
        {
            var method = Message(GetType(), message, args.Length);
            return method?.Invoke(this, args);
        }

        private static readonly Dictionary<(Type, string, int), MethodInfo> s_messages = new Dictionary<(Type, string, int), MethodInfo>();
        private static MethodInfo Message(Type type, string message, int arguments)
        {
            if (s_messages.TryGetValue((type, message, arguments), out var found)) return found;
            for (var t = type; t != null && t != typeof(MonoBehaviour) && found == null; t = t.BaseType)
                found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == message && m.GetParameters().Length == arguments);
            return s_messages[(type, message, arguments)] = found;
        }

        public Coroutine StartCoroutine(IEnumerator routine) => Host.Start(this, routine);
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.Done = true; }
        public void StopAllCoroutines() => Host.Stop(this);
        public void Invoke(string methodName, float time) => Host.After(time, () => { if (this) Call(methodName); }, this, methodName);
        public void InvokeRepeating(string methodName, float time, float repeatRate) =>
            Host.Every(time, repeatRate, () => { if (this) Call(methodName); }, this, methodName);
        public void CancelInvoke() => Host.Cancel(this, null);
        public void CancelInvoke(string methodName) => Host.Cancel(this, methodName);
        public bool IsInvoking(string methodName) => Host.IsInvoking(this, methodName);
    }

    // Drives the stand-in engine: a frame advances Time, runs due Invokes and steps coroutines.
    public static class Host
    {
        private sealed class Timer { public float Due, Repeat; public Action Action; public MonoBehaviour Owner; public string Name; public bool Dead; }
        private static readonly List<Timer> s_timers = new List<Timer>();
        private static readonly List<Coroutine> s_routines = new List<Coroutine>();

        internal static void After(float delay, Action action, MonoBehaviour owner = null, string name = null) =>
            s_timers.Add(new Timer { Due = Time.time + delay, Repeat = -1, Action = action, Owner = owner, Name = name });
        internal static void Every(float delay, float repeat, Action action, MonoBehaviour owner, string name) =>
            s_timers.Add(new Timer { Due = Time.time + delay, Repeat = repeat, Action = action, Owner = owner, Name = name });
        internal static void Cancel(MonoBehaviour owner, string name)
        {
            foreach (var t in s_timers.Where(t => t.Owner == (object)owner && (name == null || t.Name == name))) t.Dead = true;
        }
        internal static bool IsInvoking(MonoBehaviour owner, string name) => s_timers.Any(t => !t.Dead && t.Owner == (object)owner && t.Name == name);
        internal static void Stop(MonoBehaviour owner)
        {
            foreach (var r in s_routines.Where(r => r.Owner == (object)owner)) r.Done = true;
            Cancel(owner, null);
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { Owner = owner };
            c.Stack.Push(routine);
            s_routines.Add(c);
            Step(c);
            return c;
        }

        private static void Step(Coroutine c)
        {
            if (c.Done || c.WaitUntil > Time.time) return;
            if (c.Owner is object && !c.Owner) { c.Done = true; return; }
            while (c.Stack.Count > 0)
            {
                var top = c.Stack.Peek();
                if (!top.MoveNext()) { c.Stack.Pop(); continue; }
                switch (top.Current)
                {
                    case IEnumerator nested: c.Stack.Push(nested); continue;
                    case WaitForSeconds w: c.WaitUntil = Time.time + w.Seconds; return;
                    case WaitForSecondsRealtime w: c.WaitUntil = Time.time + w.Seconds; return;
                    case Coroutine other: if (!other.Done) { c.Stack.Push(WaitFor(other)); } return;
                    // A yielded null, WaitForEndOfFrame, WaitForFixedUpdate or any other value
                    // resumes on the next Frame. Unity resumes WaitForEndOfFrame at the end of the
                    // frame and WaitForFixedUpdate after the next physics step.
                    default: return;
                }
            }
            c.Done = true;
        }
        private static IEnumerator WaitFor(Coroutine other) { while (!other.Done) yield return null; }

        // One frame: time moves on by deltaTime, due timers fire, coroutines step once.
        public static void Frame(float deltaTime = 0.02f)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            Time.realtimeSinceStartup += deltaTime;
            Time.frameCount++;
            foreach (var t in s_timers.ToList())
            {
                if (t.Dead || t.Due > Time.time) continue;
                if (t.Repeat >= 0) t.Due += Math.Max(t.Repeat, 0.0001f); else t.Dead = true;
                t.Action();
            }
            s_timers.RemoveAll(t => t.Dead);
            foreach (var c in s_routines.ToList()) Step(c);
            s_routines.RemoveAll(c => c.Done);
            // This stub never sends FixedUpdate, which Unity sends on its fixed physics step.
            Send("Update");
            Send("LateUpdate");
        }

        // Unity's per-frame message to every awake, enabled behaviour of an active object.
        private static void Send(string message)
        {
            var live = GameObject.s_all.Where(g => g && g.activeInHierarchy).SelectMany(g => g.m_components).OfType<MonoBehaviour>().ToList();
            foreach (var behaviour in live)
                if (behaviour && behaviour.IsLive)
                {
                    // As in Unity, an exception is logged and the other behaviours still run.
                    try { behaviour.Call(message); }
                    catch (TargetInvocationException error) { System.Console.Error.WriteLine(error.GetBaseException()); }
                }
        }

        // Runs frames until the given seconds have passed.
        public static void Run(float seconds, float deltaTime = 0.1f)
        {
            float end = Time.time + seconds;
            while (Time.time < end) Frame(deltaTime);
        }

        // Forgets every object, timer and coroutine: a fresh world for the next test.
        public static void Reset()
        {
            foreach (var g in GameObject.s_all.ToList()) Object.DestroyImmediate(g);
            s_timers.Clear();
            s_routines.Clear();
        }
    }

    public partial class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform m_parent;
        public virtual Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => m_parent; set => SetParent(value, true); }
        public Transform root => m_parent == null ? this : m_parent.root;
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];
        public IEnumerator GetEnumerator() => Children.ToList().GetEnumerator();
        internal IEnumerable<Transform> Walk() => new[] { this }.Concat(Children.ToList().SelectMany(c => c.Walk()));

        public void SetParent(Transform newParent) => SetParent(newParent, true);
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 p = position; Quaternion r = rotation;
            m_parent?.Children.Remove(this);
            m_parent = newParent;
            newParent?.Children.Add(this);
            // With worldPositionStays, localScale is left unchanged here, whereas Unity also
            // adjusts it to keep the world scale.
            if (worldPositionStays) { position = p; rotation = r; }
        }
        public int GetSiblingIndex() => m_parent == null ? 0 : m_parent.Children.IndexOf(this);
        public void SetSiblingIndex(int index) { if (m_parent == null) return; m_parent.Children.Remove(this); m_parent.Children.Insert(Math.Min(index, m_parent.Children.Count), this); }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public void SetAsFirstSibling() => SetSiblingIndex(0);

        public Transform Find(string path)
        {
            Transform t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.Children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public Vector3 position
        {
            get => m_parent == null ? localPosition : m_parent.TransformPoint(localPosition);
            set => localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => m_parent == null ? localRotation : m_parent.rotation * localRotation;
            set => localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => m_parent == null ? localScale : Vector3.Scale(m_parent.lossyScale, localScale);
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 d = Quaternion.Inverse(rotation) * (p - position);
            Vector3 s = lossyScale;
            return new Vector3(s.x == 0 ? 0 : d.x / s.x, s.y == 0 ? 0 : d.y / s.y, s.z == 0 ? 0 : d.z / s.z);
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v) => rotation * Vector3.Scale(lossyScale, v);
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void SetLocalPositionAndRotation(Vector3 p, Quaternion r) { localPosition = p; localRotation = r; }
        public bool IsChildOf(Transform parent) { for (Transform t = this; t != null; t = t.m_parent) if (t == parent) return true; return false; }
        internal virtual void CopyPose(Transform to) { to.localPosition = localPosition; to.localRotation = localRotation; to.localScale = localScale; }
        public void LookAt(Vector3 target) => rotation = Quaternion.LookRotation(target - position);
        public Matrix4x4 localToWorldMatrix => Matrix4x4.TRS(position, rotation, lossyScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
    }
}

namespace UnityEngine
{
    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        /// <summary>
        /// This stub calls no Awake or OnEnable on the new instance. Unity calls both when it
        /// creates a ScriptableObject.
        /// </summary>
        public static ScriptableObject CreateInstance(System.Type type) => (ScriptableObject)System.Activator.CreateInstance(type, true);
    }
}
