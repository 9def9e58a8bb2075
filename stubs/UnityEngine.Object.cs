// Stand-in for the Unity engine (UnityEngine): the object model and the frame loop. Objects live in
// this process only; there is no scene file, no renderer and no native side. StandIn.Frames plays
// the engine's part of calling the messages of active behaviours once a frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates the engine's object model in plain C#, with objects that live only in this process.
    /// GameObjects hold components and a transform tree whose world pose is computed from local
    /// values. Instantiate copies a tree by reflection and points references inside it at their
    /// copies. Activation sends Awake and OnEnable, and destroyed objects compare equal to null.
    /// Frames.Step advances Time, sends each frame's messages in DefaultExecutionOrder order and
    /// then carries out the destroys queued during the frame.
    /// </summary>
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public enum Space
    {
        World,
        Self
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order)
        {
            this.order = order;
        }

        public int order { get; }
    }

    public class Object
    {
        static int s_nextId;
        readonly int m_id = ++s_nextId;
        internal bool m_destroyed;
        string m_name = string.Empty;

        public virtual string name
        {
            get { return m_name; }
            set { m_name = value ?? string.Empty; }
        }

        public HideFlags hideFlags { get; set; }

        public override string ToString()
        {
            return name + " (" + GetType().Name + ")";
        }

        public override bool Equals(object other)
        {
            return other is Object o ? this == o : other == null && m_destroyed;
        }

        public override int GetHashCode()
        {
            return m_id;
        }

        // A destroyed object compares equal to null, as the engine's objects do once their native
        // side is gone.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.m_destroyed;
            bool bNull = ReferenceEquals(b, null) || b.m_destroyed;
            if (aNull || bNull)
            {
                return aNull && bNull;
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)Clone(original, null, false, default, default);
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            // worldPositionStays is ignored. The copy is parented as if it were false and keeps
            // the original's local position, rotation and scale under the new parent, whereas
            // Unity with true keeps the original's world pose.
            return (T)Clone(original, parent, false, default, default);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)Clone(original, null, true, position, rotation);
        }

        public static void Destroy(Object obj)
        {
            Destroy(obj, 0f);
        }

        // The engine removes an object at the end of the frame, so code that destroys children
        // while walking them still sees them until then.
        public static void Destroy(Object obj, float t)
        {
            if (obj == null)
            {
                return;
            }
            // t is ignored here. The object is always queued for the end of the current Step,
            // whereas Unity waits t seconds before destroying it.
            StandIn.Frames.QueueDestroy(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            DestroyImmediate(obj, false);
        }

        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (obj == null)
            {
                return;
            }
            // allowDestroyingAssets is ignored and any object is destroyed at once, whereas Unity
            // refuses to destroy an asset unless the flag is true.
            obj.DestroyNow();
        }

        /// <summary>
        /// The empty body in this stub does nothing, because there are no scene loads here. In
        /// Unity the call keeps the object alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return FindObjectsOfType<T>(false);
        }

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            List<T> found = new List<T>();
            foreach (GameObject go in GameObject.s_all.ToArray())
            {
                if (go.m_destroyed || (!includeInactive && !go.activeInHierarchy))
                {
                    continue;
                }
                if (go is T g)
                {
                    found.Add(g);
                }
                foreach (Component c in go.m_components)
                {
                    if (c is T t && !c.m_destroyed)
                    {
                        found.Add(t);
                    }
                }
            }
            return found.ToArray();
        }

        internal virtual void DestroyNow()
        {
            m_destroyed = true;
        }

        static Object Clone(Object original, Transform parent, bool placed, Vector3 position, Quaternion rotation)
        {
            if (original == null)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                // Assets such as materials and meshes are copied field by field.
                Object copy = (Object)Activator.CreateInstance(original.GetType(), true);
                CopyFields(original, copy, null);
                copy.name = original.name;
                return copy;
            }

            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            GameObject root = CopyTree(source, map);
            root.name = source.name + "(Clone)";
            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (pair.Key is Component c && !(c is Transform))
                {
                    CopyFields(c, pair.Value, map);
                }
            }
            if (parent != null)
            {
                root.transform.SetParent(parent, false);
            }
            if (placed)
            {
                root.transform.SetPositionAndRotation(position, rotation);
            }
            else if (parent == null)
            {
                root.transform.SetPositionAndRotation(source.transform.position, source.transform.rotation);
            }
            root.Activated();
            return map[original];
        }

        static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            GameObject copy = new GameObject(source.name);
            copy.m_activeSelf = source.m_activeSelf;
            copy.layer = source.layer;
            copy.tag = source.tag;
            copy.hideFlags = source.hideFlags;
            map[source] = copy;
            Transform st = source.transform;
            Transform ct = copy.transform;
            ct.m_localPosition = st.m_localPosition;
            ct.m_localRotation = st.m_localRotation;
            ct.m_localScale = st.m_localScale;
            map[st] = ct;
            foreach (Component c in source.m_components)
            {
                if (c is Transform || c.m_destroyed)
                {
                    continue;
                }
                Component cc = (Component)Activator.CreateInstance(c.GetType(), true);
                cc.m_gameObject = copy;
                copy.m_components.Add(cc);
                map[c] = cc;
            }
            foreach (Transform child in st.m_children)
            {
                if (child.m_destroyed)
                {
                    continue;
                }
                GameObject cg = CopyTree(child.gameObject, map);
                cg.transform.m_parent = ct;
                ct.m_children.Add(cg.transform);
            }
            return copy;
        }

        // Only what the engine would serialise is copied: public fields and [SerializeField] ones.
        // Private state such as a network view's ZDO is left for Awake to make anew.
        static void CopyFields(Object from, Object to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != null && t != typeof(Object); t = t.BaseType)
            {
                if (t.Assembly == typeof(Object).Assembly && t.Namespace == "UnityEngine" && IsEngineBase(t))
                {
                    continue;
                }
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public
                    | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    bool serialised = f.IsPublic || f.IsDefined(typeof(SerializeField), false);
                    if (!serialised || f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute), false) || f.IsLiteral)
                    {
                        continue;
                    }
                    // Every value except arrays and generic lists is copied by reference. Arrays
                    // and generic lists get a new container holding the same elements, so an
                    // instance of a nested serialisable class ends up shared by original and copy.
                    // Unity's serialisation gives the copy its own instance.
                    f.SetValue(to, Remap(f.GetValue(from), map));
                }
            }
            if (from is Behaviour b)
            {
                ((Behaviour)to).m_isEnabled = b.m_isEnabled;
            }
            if (map == null || IsEngineData(from.GetType()))
            {
                CopyEngineData(from, to, map);
            }
        }

        static bool IsEngineBase(Type t)
        {
            return t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour);
        }

        static bool IsEngineData(Type t)
        {
            return t.Assembly == typeof(Object).Assembly && t.Namespace == "UnityEngine";
        }

        // The engine's own components (renderers, filters, colliders) keep their state in private
        // fields here; the engine copies that state too, so it is copied for them alone.
        static void CopyEngineData(Object from, Object to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != null && t != typeof(Object) && !IsEngineBase(t); t = t.BaseType)
            {
                if (!IsEngineData(t))
                {
                    continue;
                }
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.NonPublic
                    | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsDefined(typeof(SerializeField), false))
                    {
                        continue;
                    }
                    f.SetValue(to, Remap(f.GetValue(from), map));
                }
            }
        }

        static object CloneValue(object value)
        {
            if (value is Array a)
            {
                return a.Clone();
            }
            if (value is IList list && value.GetType().IsGenericType)
            {
                IList copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (object item in list)
                {
                    copy.Add(item);
                }
                return copy;
            }
            return value;
        }

        static object Remap(object value, Dictionary<Object, Object> map)
        {
            if (map == null || value == null)
            {
                return CloneValue(value);
            }
            if (value is Object o)
            {
                return map.TryGetValue(o, out Object mapped) ? mapped : o;
            }
            if (value is Array a)
            {
                Array copy = (Array)a.Clone();
                for (int i = 0; i < copy.Length; i++)
                {
                    if (copy.GetValue(i) is Object e && map.TryGetValue(e, out Object m))
                    {
                        copy.SetValue(m, i);
                    }
                }
                return copy;
            }
            if (value is IList list && value.GetType().IsGenericType)
            {
                IList copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (object item in list)
                {
                    copy.Add(item is Object e && map.TryGetValue(e, out Object m) ? m : item);
                }
                return copy;
            }
            return value;
        }
    }

    public sealed partial class GameObject : Object
    {
        internal static readonly List<GameObject> s_all = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_activeSelf = true;
        // Set while the object's components get OnDestroy, so that its transform does not try to
        // destroy it a second time.
        internal bool m_dying;
        readonly Transform m_transform;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            m_transform = new Transform();
            m_transform.m_gameObject = this;
            m_components.Add(m_transform);
            s_all.Add(this);
            foreach (Type t in components)
            {
                AddComponent(t);
            }
        }

        public Transform transform
        {
            get { return m_transform; }
        }

        public int layer { get; set; }

        public string tag { get; set; } = "Untagged";

        public bool activeSelf
        {
            get { return m_activeSelf; }
        }

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = m_transform; t != null; t = t.m_parent)
                {
                    if (!t.gameObject.m_activeSelf)
                    {
                        return false;
                    }
                }
                return !m_destroyed;
            }
        }

        public void SetActive(bool value)
        {
            if (m_activeSelf == value)
            {
                return;
            }
            bool was = activeInHierarchy;
            m_activeSelf = value;
            if (!was && activeInHierarchy)
            {
                Activated();
            }
            else if (was && !activeInHierarchy)
            {
                Deactivated();
            }
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform))
            {
                return m_transform;
            }
            Component c = (Component)Activator.CreateInstance(componentType, true);
            c.m_gameObject = this;
            m_components.Add(c);
            if (activeInHierarchy && c is Behaviour b)
            {
                b.Wake();
            }
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_components)
            {
                if (c is T t && !c.m_destroyed)
                {
                    return t;
                }
            }
            return default;
        }

        public T[] GetComponents<T>()
        {
            List<T> found = new List<T>();
            foreach (Component c in m_components)
            {
                if (c is T t && !c.m_destroyed)
                {
                    found.Add(t);
                }
            }
            return found.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            Collect(m_transform, includeInactive, found);
            return found.ToArray();
        }

        static void Collect<T>(Transform t, bool includeInactive, List<T> found)
        {
            if (t.m_destroyed || (!includeInactive && !t.gameObject.activeInHierarchy))
            {
                return;
            }
            found.AddRange(t.gameObject.GetComponents<T>());
            foreach (Transform child in t.m_children.ToArray())
            {
                Collect(child, includeInactive, found);
            }
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = m_transform; t != null; t = t.m_parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return default;
        }

        public T[] GetComponentsInParent<T>()
        {
            List<T> found = new List<T>();
            for (Transform t = m_transform; t != null; t = t.m_parent)
            {
                found.AddRange(t.gameObject.GetComponents<T>());
            }
            return found.ToArray();
        }

        // Runs Awake and OnEnable of every behaviour that has just become active, children
        // included, as the engine does when an object enters the active hierarchy.
        internal void Activated()
        {
            if (!activeInHierarchy)
            {
                return;
            }
            foreach (Component c in m_components.ToArray())
            {
                if (c is Behaviour b && !c.m_destroyed)
                {
                    b.Wake();
                }
            }
            foreach (Transform child in m_transform.m_children.ToArray())
            {
                child.gameObject.Activated();
            }
        }

        internal void Deactivated()
        {
            foreach (Component c in m_components.ToArray())
            {
                if (c is Behaviour b && b.m_awake && b.m_isEnabled)
                {
                    b.Message("OnDisable");
                }
            }
            foreach (Transform child in m_transform.m_children.ToArray())
            {
                if (child.gameObject.m_activeSelf)
                {
                    child.gameObject.Deactivated();
                }
            }
        }

        internal override void DestroyNow()
        {
            if (m_destroyed || m_dying)
            {
                return;
            }
            m_dying = true;
            foreach (Transform child in m_transform.m_children.ToArray())
            {
                child.gameObject.DestroyNow();
            }
            foreach (Component c in m_components.ToArray())
            {
                c.DestroyNow();
            }
            base.DestroyNow();
            if (m_transform.m_parent != null)
            {
                m_transform.m_parent.m_children.Remove(m_transform);
            }
            s_all.Remove(this);
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject
        {
            get { return m_gameObject; }
        }

        public Transform transform
        {
            get { return m_gameObject != null ? m_gameObject.transform : null; }
        }

        public override string name
        {
            get { return m_gameObject != null ? m_gameObject.name : base.name; }
            set
            {
                if (m_gameObject != null)
                {
                    m_gameObject.name = value;
                }
            }
        }

        public T GetComponent<T>()
        {
            return m_gameObject.GetComponent<T>();
        }

        public T GetComponentInChildren<T>()
        {
            return m_gameObject.GetComponentInChildren<T>(false);
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            return m_gameObject.GetComponentInChildren<T>(includeInactive);
        }

        public T[] GetComponentsInChildren<T>()
        {
            return m_gameObject.GetComponentsInChildren<T>(false);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return m_gameObject.GetComponentsInChildren<T>(includeInactive);
        }

        public T GetComponentInParent<T>()
        {
            return m_gameObject.GetComponentInParent<T>();
        }

        internal override void DestroyNow()
        {
            if (m_destroyed)
            {
                return;
            }
            // Unity refuses to destroy a Transform on its own and logs an error, leaving the
            // object in place. This stub instead destroys the whole GameObject.
            if (this is Transform && !m_gameObject.m_dying)
            {
                // A transform goes only with its object.
                m_gameObject.DestroyNow();
                return;
            }
            if (this is Behaviour b && b.m_awake)
            {
                if (b.m_isEnabled && m_gameObject.activeInHierarchy)
                {
                    b.Message("OnDisable");
                }
                b.Message("OnDestroy");
            }
            base.DestroyNow();
            if (!m_gameObject.m_destroyed)
            {
                m_gameObject.m_components.Remove(this);
            }
        }
    }

    public class Behaviour : Component
    {
        internal bool m_isEnabled = true;
        internal bool m_awake;
        internal bool m_started;

        public bool enabled
        {
            get { return m_isEnabled; }
            set
            {
                if (m_isEnabled == value)
                {
                    return;
                }
                m_isEnabled = value;
                if (m_awake && gameObject.activeInHierarchy)
                {
                    Message(value ? "OnEnable" : "OnDisable");
                }
            }
        }

        public bool isActiveAndEnabled
        {
            get { return m_isEnabled && m_gameObject != null && m_gameObject.activeInHierarchy; }
        }

        internal void Wake()
        {
            if (!m_awake)
            {
                m_awake = true;
                Message("Awake");
            }
            if (m_isEnabled && !m_destroyed && gameObject.activeInHierarchy)
            {
                Message("OnEnable");
            }
        }

        internal bool Message(string method)
        {
            MethodInfo m = StandIn.Frames.Find(GetType(), method);
            if (m == null || m_destroyed)
            {
                return false;
            }
            try
            {
                m.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                // The engine logs an exception from a message and carries on with the next one.
                StandIn.Frames.Report(this, method, e.InnerException ?? e);
            }
            return true;
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<KeyValuePair<float, string>> m_invokes = new List<KeyValuePair<float, string>>();
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();
        internal Vector3 m_localPosition = Vector3.zero;
        internal Quaternion m_localRotation = Quaternion.identity;
        internal Vector3 m_localScale = Vector3.one;

        public Transform parent
        {
            get { return m_parent; }
            set { SetParent(value, true); }
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t.m_parent != null)
                {
                    t = t.m_parent;
                }
                return t;
            }
        }

        public int childCount
        {
            get { return m_children.Count; }
        }

        public Transform GetChild(int index)
        {
            return m_children[index];
        }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == m_parent)
            {
                return;
            }
            Vector3 pos = position;
            Quaternion rot = rotation;
            Vector3 scale = lossyScale;
            bool wasActive = gameObject.activeInHierarchy;
            if (m_parent != null)
            {
                m_parent.m_children.Remove(this);
            }
            m_parent = p;
            if (p != null)
            {
                p.m_children.Add(this);
            }
            if (worldPositionStays)
            {
                rotation = rot;
                position = pos;
                Vector3 ps = p != null ? p.lossyScale : Vector3.one;
                m_localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            bool isActive = gameObject.activeInHierarchy;
            if (!wasActive && isActive)
            {
                gameObject.Activated();
            }
            else if (wasActive && !isActive)
            {
                gameObject.Deactivated();
            }
        }

        static float Div(float a, float b)
        {
            return b == 0f ? a : a / b;
        }

        public Vector3 localPosition
        {
            get { return m_localPosition; }
            set { m_localPosition = value; }
        }

        public Quaternion localRotation
        {
            get { return m_localRotation; }
            set { m_localRotation = value; }
        }

        public Vector3 localScale
        {
            get { return m_localScale; }
            set { m_localScale = value; }
        }

        public Vector3 position
        {
            get { return m_parent != null ? m_parent.TransformPoint(m_localPosition) : m_localPosition; }
            set { m_localPosition = m_parent != null ? m_parent.InverseTransformPoint(value) : value; }
        }

        public Quaternion rotation
        {
            get { return m_parent != null ? m_parent.rotation * m_localRotation : m_localRotation; }
            set { m_localRotation = m_parent != null ? Quaternion.Inverse(m_parent.rotation) * value : value; }
        }

        public Vector3 lossyScale
        {
            get
            {
                Vector3 s = m_localScale;
                for (Transform t = m_parent; t != null; t = t.m_parent)
                {
                    s = Vector3.Scale(s, t.m_localScale);
                }
                return s;
            }
        }

        public Vector3 forward
        {
            get { return rotation * Vector3.forward; }
            set { rotation = Quaternion.LookRotation(value); }
        }

        public Vector3 right
        {
            get { return rotation * Vector3.right; }
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(m_localPosition, m_localRotation, m_localScale);
                return m_parent != null ? m_parent.localToWorldMatrix * local : local;
            }
        }

        public Matrix4x4 worldToLocalMatrix
        {
            get { return localToWorldMatrix.inverse; }
        }

        public void SetPositionAndRotation(Vector3 pos, Quaternion rot)
        {
            rotation = rot;
            position = pos;
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            return localToWorldMatrix.MultiplyPoint3x4(p);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            return worldToLocalMatrix.MultiplyPoint3x4(p);
        }

        public Vector3 InverseTransformDirection(Vector3 d)
        {
            return Quaternion.Inverse(rotation) * d;
        }

        public void Rotate(Vector3 axis, float angle, Space relativeTo)
        {
            Quaternion turn = Quaternion.AngleAxis(angle, axis);
            if (relativeTo == Space.Self)
            {
                m_localRotation = m_localRotation * turn;
            }
            else
            {
                rotation = turn * rotation;
            }
        }

        // A path of child names separated by '/', as the engine's Find reads it.
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform c in t.m_children)
                {
                    if (c.name == part && !c.m_destroyed)
                    {
                        next = c;
                        break;
                    }
                }
                if (next == null)
                {
                    return null;
                }
                t = next;
            }
            return t;
        }

        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t.m_parent)
            {
                if (t == p)
                {
                    return true;
                }
            }
            return false;
        }

        public IEnumerator GetEnumerator()
        {
            return m_children.ToArray().GetEnumerator();
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        /// <summary>
        /// This stub never measures real time. deltaTime is always Frames.FrameSeconds, whereas
        /// Unity's deltaTime varies with how long each frame actually took.
        /// </summary>
        public static float deltaTime { get; internal set; } = 1f / 60f;
        public static float unscaledTime
        {
            get { return time; }
        }
        /// <summary>
        /// The default here is 1/60, whereas Unity's default fixed timestep is 0.02 seconds.
        /// </summary>
        public static float fixedDeltaTime { get; set; } = 1f / 60f;
        public static int frameCount { get; internal set; }
    }

    public static class Resources
    {
        // Every loaded object of the type, inactive and asset ones included. Assets that are not
        // on a GameObject (shaders, materials) register themselves with StandIn.Frames.Track.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            List<T> found = new List<T>(Object.FindObjectsOfType<T>(true));
            foreach (Object o in StandIn.Frames.s_assets)
            {
                if (o is T t && !o.m_destroyed && !found.Contains(t))
                {
                    found.Add(t);
                }
            }
            return found.ToArray();
        }
    }
}

namespace StandIn
{
    using UnityEngine;
    using Object = UnityEngine.Object;

    /// <summary>
    /// The engine's player loop, run by hand: a test or the example calls Step, and every active
    /// behaviour gets its messages in the engine's order.
    /// </summary>
    public static class Frames
    {
        static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();
        static readonly List<Object> s_doomed = new List<Object>();
        internal static readonly List<Object> s_assets = new List<Object>();

        /// <summary>Errors raised from messages, in the order they were thrown.</summary>
        public static readonly List<Exception> Errors = new List<Exception>();

        /// <summary>When set, an exception from a message is thrown out of Step instead of logged.</summary>
        public static bool Rethrow;

        public static float FrameSeconds = 1f / 60f;

        /// <summary>Runs count frames: Start, FixedUpdate, Update, LateUpdate, OnGUI, then destroys.</summary>
        public static void Step(int count = 1)
        {
            for (int i = 0; i < count; i++)
            {
                Time.deltaTime = FrameSeconds;
                Time.time += FrameSeconds;
                Time.frameCount++;
                Input.BeginFrame();
                foreach (Behaviour b in Live())
                {
                    if (!b.m_started && b.isActiveAndEnabled && !b.m_destroyed)
                    {
                        b.m_started = true;
                        b.Message("Start");
                    }
                }
                // FixedUpdate runs exactly once per Step, whatever fixedDeltaTime is. Unity runs
                // it zero or more times per frame to keep pace with the fixed timestep.
                Run("FixedUpdate");
                Run("Update");
                RunInvokes();
                Run("LateUpdate");
                GUI.BeginFrame();
                // OnGUI runs once per Step. Unity calls it several times per frame, once for each
                // layout, repaint and input event.
                Run("OnGUI");
                GUI.EndFrame();
                FlushDestroyed();
            }
        }

        /// <summary>An asset that Resources.FindObjectsOfTypeAll should find.</summary>
        public static void Track(Object asset)
        {
            s_assets.Add(asset);
        }

        public static void FlushDestroyed()
        {
            Object[] doomed = s_doomed.ToArray();
            s_doomed.Clear();
            foreach (Object o in doomed)
            {
                o.DestroyNow();
            }
        }

        internal static void QueueDestroy(Object obj)
        {
            if (!s_doomed.Contains(obj))
            {
                s_doomed.Add(obj);
            }
        }

        internal static void Report(Behaviour b, string method, Exception e)
        {
            Errors.Add(e);
            if (Rethrow)
            {
                throw new InvalidOperationException(b.GetType().Name + "." + method + " threw", e);
            }
            System.Console.Error.WriteLine(b.GetType().Name + "." + method + ": " + e);
        }

        internal static MethodInfo Find(Type type, string method)
        {
            if (!s_methods.TryGetValue((type, method), out MethodInfo m))
            {
                for (Type t = type; t != null && m == null; t = t.BaseType)
                {
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                        | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                s_methods[(type, method)] = m;
            }
            return m;
        }

        static List<Behaviour> Live()
        {
            List<Behaviour> live = new List<Behaviour>();
            foreach (GameObject go in GameObject.s_all.ToArray())
            {
                if (!go.activeInHierarchy)
                {
                    continue;
                }
                foreach (Component c in go.m_components)
                {
                    if (c is MonoBehaviour b && b.m_awake && b.m_isEnabled)
                    {
                        live.Add(b);
                    }
                }
            }
            live.Sort((a, b) => Order(a).CompareTo(Order(b)));
            return live;
        }

        static int Order(Behaviour b)
        {
            DefaultExecutionOrder order = b.GetType().GetCustomAttribute<DefaultExecutionOrder>();
            return order != null ? order.order : 0;
        }

        static void Run(string method)
        {
            foreach (Behaviour b in Live())
            {
                if (b.isActiveAndEnabled && !b.m_destroyed)
                {
                    if (!b.m_started)
                    {
                        b.m_started = true;
                        b.Message("Start");
                    }
                    b.Message(method);
                }
            }
        }

        static void RunInvokes()
        {
            foreach (Behaviour b in Live())
            {
                MonoBehaviour mb = (MonoBehaviour)b;
                foreach (KeyValuePair<float, string> due in mb.m_invokes.ToArray())
                {
                    if (due.Key <= Time.time)
                    {
                        mb.m_invokes.Remove(due);
                        mb.Message(due.Value);
                    }
                }
            }
        }
    }
}
