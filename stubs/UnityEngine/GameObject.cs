// Stand-in for UnityEngine.GameObject (Unity engine, not available here): holds components and a Transform,
// active state with OnEnable/OnDisable, component look-ups and scene-wide searches by name and tag.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        readonly Transform m_transform;
        bool m_active = true;
        internal bool dontDestroyOnLoad;
        bool dying;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components) : this(name, true)
        {
            foreach (Type t in components) AddComponent(t);
        }

        internal GameObject(string name, bool register)
        {
            this.name = name;
            m_transform = new Transform();
            Attach(m_transform);
            m_transform.awoken = true;
            if (register) FrameLoop.gameObjects.Add(this);
        }

        public Transform transform { get { return m_transform; } }
        public GameObject gameObject { get { return this; } }
        /// <summary>
        /// Any string is stored and matched here, whereas Unity rejects a tag that is not defined
        /// in its tag manager.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        /// <summary>
        /// Values outside 0 to 31 are kept here, whereas Unity refuses them with an error.
        /// </summary>
        public int layer { get; set; }
        public bool isStatic { get; set; }
        public bool activeSelf { get { return m_active; } }
        public bool activeInHierarchy { get { return m_active && !dying && (m_transform.parent == null || m_transform.parent.gameObject.activeInHierarchy); } }

        public Animation animation { get { return GetComponent<Animation>(); } }
        public Renderer renderer { get { return GetComponent<Renderer>(); } }
        public Collider collider { get { return GetComponent<Collider>(); } }

        public bool CompareTag(string tag) { return this.tag == tag; }

        public void SetActive(bool value)
        {
            if (m_active == value) return;
            bool was = activeInHierarchy;
            m_active = value;
            if (activeInHierarchy != was) Activate(!was);
        }

        internal void Attach(Component c)
        {
            c.m_gameObject = this;
            components.Add(c);
        }

        internal void SetActiveSilently(bool value) { m_active = value; }

        // Sends Awake/OnEnable or OnDisable through this object and its active children after activeInHierarchy changed.
        internal void Activate(bool on)
        {
            foreach (Component c in components.ToArray())
            {
                if (activeInHierarchy != on) return;
                if (!c) continue;
                if (on) c.Awaken(); else c.Deactivate();
            }
            foreach (Transform child in m_transform.children.ToArray())
                if (child && child.gameObject.m_active && child.parent == m_transform) child.gameObject.Activate(on);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (Type t in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (t != null && GetComponent(t) == null) AddComponent(t);
            Component c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            FrameLoop.Register(c);
            if (activeInHierarchy) c.Awaken();
            return c;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in components)
                if (type.IsInstanceOfType(c) && c) return c;
            return null;
        }

        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }

        public Component[] GetComponents(Type type) { return components.FindAll(c => type.IsInstanceOfType(c) && c).ToArray(); }

        public T GetComponentInChildren<T>()
        {
            T[] all = GetComponentsInChildren<T>();
            return all.Length > 0 ? all[0] : default(T);
        }

        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
        {
            List<Component> found = new List<Component>();
            CollectInChildren(type, includeInactive, found);
            return found.ToArray();
        }

        void CollectInChildren(Type type, bool includeInactive, List<Component> found)
        {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(GetComponents(type));
            foreach (Transform child in m_transform.children) child.gameObject.CollectInChildren(type, includeInactive, found);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            return Array.ConvertAll(GetComponentsInChildren(typeof(T), includeInactive), c => (T)(object)c);
        }

        public void SendMessage(string methodName, SendMessageOptions options) { SendMessage(methodName, null, options); }

        // Calls the named method (private too, with no argument or the value) on every script of this object.
        public void SendMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            bool received = false;
            foreach (Component c in components.ToArray())
            {
                MethodInfo m = c is MonoBehaviour && c ? FrameLoop.FindMethod(c.GetType(), methodName, -1) : null;
                if (m == null) continue;
                received = true;
                // The value is passed only to a method with parameters; a zero-parameter method is
                // called with no arguments.
                FrameLoop.Call(c, methodName, m.GetParameters().Length == 0 ? new object[0] : new[] { value });
            }
            if (!received && options == SendMessageOptions.RequireReceiver) Debug.LogError("SendMessage " + methodName + " has no receiver!");
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = m_transform; t != null; t = t.parent)
                if (t.gameObject.activeInHierarchy && t.gameObject.GetComponent(typeof(T)) is Component c) return (T)(object)c;
            return default(T);
        }

        // Unity's Find: an active object by name, or by path ("a/b/c", "/root/child").
        public static GameObject Find(string name)
        {
            string[] parts = name.TrimStart('/').Split('/');
            foreach (GameObject go in FrameLoop.gameObjects)
            {
                if (go.name != parts[0] || !go.activeInHierarchy || (name.StartsWith("/") && go.transform.parent != null)) continue;
                if (parts.Length == 1) return go;
                Transform t = go.transform.Find(name.TrimStart('/').Substring(parts[0].Length + 1));
                if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
            }
            return null;
        }

        public static GameObject FindGameObjectWithTag(string tag)
        {
            GameObject[] all = FindGameObjectsWithTag(tag);
            return all.Length > 0 ? all[0] : null;
        }

        public static GameObject[] FindGameObjectsWithTag(string tag)
        {
            // A tag that is not defined gives an empty array in this stub, unlike Unity, which
            // throws a UnityException.
            return FrameLoop.gameObjects.FindAll(go => go.tag == tag && go.activeInHierarchy).ToArray();
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            bool was = activeInHierarchy;
            dying = true;
            if (was) Activate(false);
            DestroyTree();
            if (m_transform.parent != null) m_transform.parent.children.Remove(m_transform);
            m_transform.parentInternal = null;
        }

        void DestroyTree()
        {
            foreach (Transform child in m_transform.children.ToArray()) child.gameObject.DestroyTree();
            for (int i = components.Count - 1; i >= 0; i--) components[i].DestroyComponent();
            destroyed = true;
            FrameLoop.gameObjects.Remove(this);
        }
    }
}
