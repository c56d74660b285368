// Plain stand-in for the Unity engine's object model: objects and the engine's null rule,
// game objects, components, messages, the transform hierarchy, Instantiate, time and the frame
// loop. No engine is served here; this computes the same things from a scene built in code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Models the engine's object lifecycle in plain code. Every Object carries an id and a
    /// destroyed flag, which drive its bool conversion and its == rule. GameObjects register in one
    /// global list and keep their own component list; Refresh walks the hierarchy to send Awake,
    /// OnEnable and OnDisable by reflection whenever activity changes. Destroy queues objects in
    /// Engine.pendingDestroys, and Step kills them after LateUpdate. Instantiate first clones the
    /// tree, recording each original-to-copy pair in a map, then copies serialized fields through
    /// that map so references inside the tree point at the copies. Transforms derive their world
    /// pose by recursing through their parents.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class Object
    {
        static int lastId;
        readonly int id = ++lastId;
        string objectName = "";
        internal bool destroyed, destroyPending;

        public virtual string name { get => objectName; set => objectName = value; }
        public int GetInstanceID() => id;
        public override string ToString() => name + " (" + GetType().Name + ")";

        static bool Dead(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static implicit operator bool(Object o) => !Dead(o);
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other ? this == other : o == null && Dead(this);
        public override int GetHashCode() => id;

        /// <summary>Destroys at the end of the frame (a game object with its children).</summary>
        public static void Destroy(Object obj)
        {
            if (!obj || obj.destroyPending) return;
            obj.destroyPending = true;
            Engine.pendingDestroys.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!obj) return;
            // A Transform passed here is removed like any other component, unlike Unity, which
            // refuses to destroy a Transform and logs an error.
            if (obj is GameObject go) go.Kill();
            else if (obj is Component c) c.Kill();
            else obj.destroyed = true;
        }

        /// <summary>There are no scenes here, so every object already stays.</summary>
        public static void DontDestroyOnLoad(Object obj) { }

        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.All.Where(g => g.activeInHierarchy)
                .SelectMany(g => g.components).OfType<T>().Where(c => c).ToArray();

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, true);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

        /// <summary>Copies the whole hierarchy of a game object (or of a component's object, then
        /// returning the copy's matching component): new components whose public and
        /// [SerializeField] fields come from the original, references inside the copied hierarchy
        /// pointing at their copies.</summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            var source = original as GameObject ?? (original as Component)?.gameObject
                ?? throw new ArgumentException("Instantiate needs a GameObject or a Component");
            var map = new Dictionary<Object, Object>();
            var copy = CloneTree(source, null, map);
            copy.name = source.name + "(Clone)";
            foreach (var pair in map)
                if (pair.Key is Component from && !(from is Transform)) CopyFields(from, (Component)pair.Value, map);
            var t = copy.transform;
            if (parent == null) t.SetPositionAndRotation(source.transform.position, source.transform.rotation);
            t.SetParent(parent, worldPositionStays);
            if (parent != null && worldPositionStays)
                t.SetPositionAndRotation(source.transform.position, source.transform.rotation);
            copy.Refresh();
            return (T)map[original];
        }

        static GameObject CloneTree(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name) { layer = source.layer };
            go.activeSelf = source.activeSelf;
            map[source] = go;
            var st = source.transform;
            go.transform.parentTransform = parent;
            parent?.children.Add(go.transform);
            go.transform.localPosition = st.localPosition;
            go.transform.localRotation = st.localRotation;
            go.transform.localScale = st.localScale;
            map[st] = go.transform;
            foreach (var c in source.components)
                if (!(c is Transform) && c) map[c] = go.Attach(c.GetType(), false);
            foreach (var child in st.children.ToList()) CloneTree(child.gameObject, go.transform, map);
            return go;
        }

        static readonly Dictionary<Type, FieldInfo[]> serialized = new Dictionary<Type, FieldInfo[]>();

        static FieldInfo[] SerializedFields(Type type)
        {
            if (serialized.TryGetValue(type, out var found)) return found;
            var list = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly && !f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField), false)))
                        list.Add(f);
            return serialized[type] = list.ToArray();
        }

        static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            foreach (var f in SerializedFields(from.GetType())) f.SetValue(to, CopyValue(f.GetValue(from), map));
        }

        static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object o: return map.TryGetValue(o, out var mapped) ? mapped : o;
                case Array array:
                    var newArray = (Array)array.Clone();
                    for (int i = 0; i < array.Length; i++) newArray.SetValue(CopyValue(array.GetValue(i), map), i);
                    return newArray;
                case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var newList = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list) newList.Add(CopyValue(item, map));
                    return newList;
                // Any other reference value, such as an instance of a [Serializable] class or a
                // Dictionary, is handed over as the same object, so the original and the copy
                // share it; Unity deep-copies serializable classes and leaves unserializable types
                // out of the copy.
                default: return value;
            }
        }
    }

    public sealed class GameObject : Object
    {
        /// <summary>Every live game object, in creation order.</summary>
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        readonly Transform ownTransform;

        public GameObject(string name)
        {
            this.name = name;
            All.Add(this);
            ownTransform = (Transform)Attach(typeof(Transform), false);
        }

        public Transform transform => ownTransform;
        public int layer { get; set; }
        public bool activeSelf { get; internal set; } = true;
        public bool activeInHierarchy => !destroyed && activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeSelf == value) return;
            activeSelf = value;
            Refresh();
        }

        public T AddComponent<T>() where T : Component => (T)Attach(typeof(T), true);

        internal Component Attach(Type type, bool notify)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.owner = this;
            components.Add(c);
            if (notify) Refresh();
            return c;
        }

        public T GetComponent<T>() => components.Where(c => c).OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.Where(c => c).OfType<T>().ToArray();
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        static void Collect<T>(Transform t, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            found.AddRange(t.gameObject.GetComponents<T>());
            foreach (var child in t.children.ToList()) Collect(child, includeInactive, found);
        }

        /// <summary>
        /// Inactive ancestors are searched too, unlike Unity's parameterless GetComponentInParent,
        /// which returns only components on active objects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        /// <summary>Sends Awake and OnEnable/OnDisable to this object and its children wherever
        /// their state no longer matches their activity.</summary>
        internal void Refresh()
        {
            bool active = activeInHierarchy;
            foreach (var c in components.ToList())
            {
                if (!c) continue;
                if (active && !c.awoken) { c.awoken = true; c.Send("Awake"); }
                if (c is Behaviour b && b.enabled && (active && !destroyed) != b.live)
                {
                    b.live = !b.live;
                    b.Send(b.live ? "OnEnable" : "OnDisable");
                }
            }
            foreach (var child in transform.children.ToList()) child.gameObject.Refresh();
        }

        internal void SendToAll(string message, object arg)
        {
            foreach (var c in components.ToList()) if (c is Behaviour b && b.live) b.Send(message, arg);
        }

        internal void Kill()
        {
            if (destroyed) return;
            foreach (var child in transform.children.ToList()) child.gameObject.Kill();
            foreach (var c in components.ToList()) c.Kill();
            destroyed = true;
            transform.parent?.children.Remove(transform);
            All.Remove(this);
        }
    }

    public class Component : Object
    {
        internal GameObject owner;
        internal bool awoken;

        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public override string name { get => owner.name; set => owner.name = value; }
        public T GetComponent<T>() => owner.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => owner.TryGetComponent(out component);
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);

        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Calls the named message on the most derived class that declares it, whatever
        /// its visibility.</summary>
        internal void Send(string message, params object[] args)
        {
            var key = (GetType(), message);
            if (!messages.TryGetValue(key, out var method))
            {
                for (var t = GetType(); t != null && method == null; t = t.BaseType)
                    method = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(m => m.Name == message && m.GetParameters().Length == args.Length);
                messages[key] = method;
            }
            if (method == null) return;
            try { method.Invoke(this, args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        internal void Kill()
        {
            if (destroyed) return;
            if (this is Behaviour b && b.live) { b.live = false; Send("OnDisable"); }
            if (awoken) Send("OnDestroy");
            destroyed = true;
            owner.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        [SerializeField] bool m_Enabled = true;
        internal bool live;

        public bool enabled
        {
            get => m_Enabled;
            set { if (m_Enabled == value) return; m_Enabled = value; if (awoken || value) gameObject.Refresh(); }
        }

        public bool isActiveAndEnabled => this && enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour { }

    public sealed class Transform : Component
    {
        internal Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent
        {
            get => parentTransform;
            set => SetParent(value, true);
        }

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);
        public Vector3 up => rotation * Vector3.up;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.rotation = rotation;
            this.position = position;
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            var local = localPosition + localRotation * Vector3.Scale(localScale, p);
            return parent == null ? local : parent.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (parent != null) p = parent.InverseTransformPoint(p);
            return Divide(Quaternion.Inverse(localRotation) * (p - localPosition), localScale);
        }

        public Vector3 TransformVector(Vector3 v)
        {
            var local = localRotation * Vector3.Scale(localScale, v);
            return parent == null ? local : parent.TransformVector(local);
        }

        public Vector3 InverseTransformVector(Vector3 v)
        {
            if (parent != null) v = parent.InverseTransformVector(v);
            return Divide(Quaternion.Inverse(localRotation) * v, localScale);
        }

        static Vector3 Divide(Vector3 v, Vector3 s) =>
            new Vector3(s.x == 0 ? 0 : v.x / s.x, s.y == 0 ? 0 : v.y / s.y, s.z == 0 ? 0 : v.z / s.z);

        public void SetParent(Transform newParent) => SetParent(newParent, true);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (newParent == parentTransform) return;
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays)
            {
                SetPositionAndRotation(pos, rot);
                localScale = newParent == null ? scale : Divide(scale, newParent.lossyScale);
            }
            gameObject.Refresh();
        }

        /// <summary>
        /// Only direct children with exactly this name match, unlike Unity, which also accepts a
        /// slash-separated path to deeper descendants.
        /// </summary>
        public Transform Find(string name) => children.FirstOrDefault(c => c.name == name);

        public bool IsChildOf(Transform other)
        {
            for (var t = this; t != null; t = t.parent) if (t == other) return true;
            return false;
        }

        /// <summary>
        /// A root transform always reports 0 here, and SetSiblingIndex does nothing for it, unlike
        /// Unity, which keeps an order among a scene's root objects.
        /// </summary>
        public int GetSiblingIndex() => parent == null ? 0 : parent.children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            if (parent == null) return;
            parent.children.Remove(this);
            parent.children.Insert(Mathf.Clamp(index, 0, parent.children.Count), this);
        }
    }

    public static class Time
    {
        public static float time => (float)timeAsDouble;
        public static double timeAsDouble { get; internal set; }
        public static float deltaTime { get; internal set; } = 0.02f;
        public static float unscaledDeltaTime { get; internal set; } = 0.02f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; internal set; }
    }

    public static class LayerMask
    {
        static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
        /// <summary>
        /// Layers above 5 get "Layer" and their number here, unlike Unity, which returns an empty
        /// string for a layer with no name; layer 3 gives the empty string in both.
        /// </summary>
        public static string LayerToName(int layer) =>
            layer >= 0 && layer < names.Length ? names[layer] : "Layer" + layer;
    }

    public static class Debug
    {
        public static void LogException(Exception e) => Console.Error.WriteLine(e);
    }

    /// <summary>The frame loop (stand-in only): the start, the tests and any host run frames
    /// with it.</summary>
    public static class Engine
    {
        internal static readonly List<Object> pendingDestroys = new List<Object>();
        static double fixedTime, frameTime;

        /// <summary>Runs the fixed steps that fall in these seconds (FixedUpdate on every
        /// behaviour, then the physics step), then Update and LateUpdate, then the frame's
        /// destroys.</summary>
        public static void Step(float seconds)
        {
            frameTime += seconds;
            // Every fixed step that fits is run, however long the frame, unlike Unity, where
            // Time.maximumDeltaTime caps how far one frame advances.
            while (fixedTime + Time.fixedDeltaTime <= frameTime + 1e-6)
            {
                fixedTime += Time.fixedDeltaTime;
                Time.timeAsDouble = fixedTime;
                Time.deltaTime = Time.fixedDeltaTime;
                SendAll("FixedUpdate");
                Physics2D.Simulate(Time.fixedDeltaTime);
            }
            Time.timeAsDouble = frameTime;
            Time.deltaTime = Time.unscaledDeltaTime = seconds;
            Time.frameCount++;
            SendAll("Update");
            SendAll("LateUpdate");
            var doomed = pendingDestroys.ToList();
            pendingDestroys.Clear();
            foreach (var o in doomed) Object.DestroyImmediate(o);
        }

        /// <summary>Runs frames of the given length until the time has passed.</summary>
        public static void Run(float seconds, float frame = 1f / 60f)
        {
            for (double end = frameTime + seconds - 1e-6; frameTime < end;) Step(frame);
        }

        public static void Quit() => SendAll("OnApplicationQuit");

        /// <summary>
        /// Only the message passed in is sent; Start is never sent anywhere here, unlike Unity,
        /// which calls Start once on each enabled script before its first Update.
        /// </summary>
        static void SendAll(string message)
        {
            foreach (var go in GameObject.All.ToList())
                if (go.activeInHierarchy)
                    foreach (var c in go.components.ToList())
                        if (c is MonoBehaviour b && b.live) b.Send(message);
        }
    }
}
