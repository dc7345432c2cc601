// Stand-in for UnityEngine.Mesh (Unity engine, not available here): keeps vertex data (copied in and out, as in
// Unity) and computes bounds and normals; nothing is drawn.
using System;

namespace UnityEngine
{
    public class Mesh : Object
    {
        Vector3[] m_vertices = new Vector3[0];
        Vector3[] m_normals = new Vector3[0];
        Vector4[] m_tangents = new Vector4[0];
        Vector2[] m_uv = new Vector2[0];
        Color[] m_colors = new Color[0];
        int[] m_triangles = new int[0];

        public Bounds bounds { get; set; }

        static T[] Copy<T>(T[] a) { return a == null ? new T[0] : (T[])a.Clone(); }

        public Vector3[] vertices { get { return Copy(m_vertices); } set { m_vertices = Copy(value); } }
        public Vector3[] normals { get { return Copy(m_normals); } set { m_normals = Copy(value); } }
        public Vector4[] tangents { get { return Copy(m_tangents); } set { m_tangents = Copy(value); } }
        /// <summary>
        /// Array lengths are not checked against the vertex count here, whereas Unity refuses a uv,
        /// normals, tangents or colors array of another size.
        /// </summary>
        public Vector2[] uv { get { return Copy(m_uv); } set { m_uv = Copy(value); } }
        public Color[] colors { get { return Copy(m_colors); } set { m_colors = Copy(value); } }
        public Color32[] colors32
        {
            get { return Array.ConvertAll(m_colors, c => (Color32)c); }
            set { m_colors = value == null ? new Color[0] : Array.ConvertAll(value, c => (Color)c); }
        }
        public int[] triangles
        {
            get { return Copy(m_triangles); }
            set
            {
                // Indices are not checked against the vertex count here, whereas Unity refuses
                // triangles that reference out-of-range vertices and logs an error.
                m_triangles = Copy(value);
                RecalculateBounds();
            }
        }

        public void Clear()
        {
            m_vertices = new Vector3[0];
            m_normals = new Vector3[0];
            m_tangents = new Vector4[0];
            m_uv = new Vector2[0];
            m_colors = new Color[0];
            m_triangles = new int[0];
            bounds = new Bounds();
        }

        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0)
            {
                bounds = new Bounds();
                return;
            }
            Bounds b = new Bounds(m_vertices[0], Vector3.zero);
            foreach (Vector3 v in m_vertices) b.Encapsulate(v);
            bounds = b;
        }

        public void RecalculateNormals()
        {
            Vector3[] n = new Vector3[m_vertices.Length];
            for (int i = 0; i + 2 < m_triangles.Length; i += 3)
            {
                int a = m_triangles[i], b = m_triangles[i + 1], c = m_triangles[i + 2];
                Vector3 face = Vector3.Cross(m_vertices[b] - m_vertices[a], m_vertices[c] - m_vertices[a]);
                n[a] += face;
                n[b] += face;
                n[c] += face;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_normals = n;
        }
    }
}
