// Stand-in for UnityEngine.Renderer, MeshRenderer and MeshFilter (Unity engine, not available here): they keep
// their material and mesh; nothing is drawn. Reading renderer.material gives this renderer its own copy, as in
// Unity (a filter's mesh likewise); isVisible says whether an enabled camera has the object in view.
namespace UnityEngine
{
    public class Renderer : Component
    {
        Material m_shared;
        Renderer instanceOwner;

        public bool enabled { get; set; } = true;
        public bool castShadows { get; set; } = true;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get { return m_shared; }
            set
            {
                m_shared = value;
                instanceOwner = null;
            }
        }

        public Material material
        {
            get
            {
                if (instanceOwner != this && m_shared != null)
                {
                    m_shared = new Material(m_shared) { name = m_shared.name + " (Instance)" };
                    instanceOwner = this;
                }
                return m_shared;
            }
            set
            {
                m_shared = value;
                instanceOwner = this;
            }
        }

        public bool isVisible
        {
            get
            {
                if (!enabled || !gameObject.activeInHierarchy) return false;
                MeshFilter filter = GetComponent<MeshFilter>();
                Vector3 center = filter != null && filter.current != null ? transform.TransformPoint(filter.current.bounds.center) : transform.position;
                foreach (Camera cam in FindObjectsOfType<Camera>())
                {
                    Vector3 v = cam.WorldToViewportPoint(center);
                    if (v.x >= 0f && v.x <= 1f && v.y >= 0f && v.y <= 1f && v.z >= cam.nearClipPlane && v.z <= cam.farClipPlane) return true;
                }
                return false;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class MeshFilter : Component
    {
        Mesh m_mesh;
        MeshFilter meshOwner;

        internal Mesh current { get { return m_mesh; } }

        // A copied object's filter still points at the original's mesh; it gets its own copy when first used.
        public Mesh mesh
        {
            get
            {
                if (meshOwner != this) m_mesh = m_mesh == null ? new Mesh() : Instantiate(m_mesh);
                meshOwner = this;
                return m_mesh;
            }
            set
            {
                m_mesh = value;
                meshOwner = this;
            }
        }
    }
}
