// Stand-in for UnityEngine.Component (Unity engine, not available here): a part of a GameObject, with the
// look-ups that forward to it and the Awake/OnDestroy life cycle the frame loop drives.
namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject m_gameObject;
        internal bool awoken;
        internal bool started;

        /// <summary>
        /// m_gameObject is never cleared, so gameObject and the look-ups that forward to it still
        /// work after the component is destroyed, unlike Unity, where they throw
        /// MissingReferenceException.
        /// </summary>
        public GameObject gameObject { get { return m_gameObject; } }
        public Transform transform { get { return (object)m_gameObject == null ? null : m_gameObject.transform; } }
        public override string name { get { return m_gameObject.name; } set { m_gameObject.name = value; } }
        public string tag { get { return m_gameObject.tag; } set { m_gameObject.tag = value; } }

        public T GetComponent<T>() { return m_gameObject.GetComponent<T>(); }
        public T GetComponentInChildren<T>() { return m_gameObject.GetComponentInChildren<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return m_gameObject.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() { return m_gameObject.GetComponentInParent<T>(); }

        public Animation animation { get { return GetComponent<Animation>(); } }
        public Renderer renderer { get { return GetComponent<Renderer>(); } }
        public Camera camera { get { return GetComponent<Camera>(); } }
        public Light light { get { return GetComponent<Light>(); } }
        public Collider collider { get { return GetComponent<Collider>(); } }
        public ParticleSystem particleSystem { get { return GetComponent<ParticleSystem>(); } }

        internal virtual void Awaken()
        {
            if (awoken) return;
            awoken = true;
            FrameLoop.Call(this, "Awake");
        }

        internal virtual void Deactivate() { }

        internal void DestroyComponent()
        {
            if (destroyed) return;
            if (awoken) FrameLoop.Call(this, "OnDestroy");
            destroyed = true;
            FrameLoop.Unregister(this);
        }

        internal override void DestroyNow()
        {
            if (this is Transform)
            {
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                return;
            }
            if (destroyed) return;
            if (m_gameObject.activeInHierarchy) Deactivate();
            DestroyComponent();
            m_gameObject.components.Remove(this);
        }
    }
}
