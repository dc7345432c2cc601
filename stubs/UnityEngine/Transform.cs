// Stand-in for UnityEngine.Transform (Unity engine, not available here): the hierarchy (parent, ordered children)
// and local position/rotation/scale, with world values computed through the parent chain.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Composes world position, rotation and scale up the parent chain; Unity members such as
    /// Translate, Rotate, LookAt, eulerAngles and the matrices are absent here.
    /// </summary>
    public class Transform : Component, IEnumerable
    {
        internal Transform parentInternal;
        internal readonly List<Transform> children = new List<Transform>();
        Vector3 m_localPosition;
        Quaternion m_localRotation = Quaternion.identity;
        Vector3 m_localScale = Vector3.one;

        internal Transform() { }

        public Transform parent { get { return parentInternal; } set { SetParent(value); } }
        public int childCount { get { return children.Count; } }
        public Transform GetChild(int index) { return children[index]; }
        /// <summary>
        /// Iterates a copy taken when the loop starts, so reparenting inside a foreach does not
        /// skip children, unlike Unity's index-based enumerator.
        /// </summary>
        public IEnumerator GetEnumerator() { return children.ToArray().GetEnumerator(); }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t.parentInternal != null) t = t.parentInternal;
                return t;
            }
        }

        public void SetParent(Transform newParent) { SetParent(newParent, true); }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if ((object)newParent == parentInternal) return;
            for (Transform t = newParent; t != null; t = t.parentInternal)
                if ((object)t == this)
                {
                    Debug.LogError("Cannot make a transform a child of itself");
                    return;
                }
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            bool wasActive = gameObject.activeInHierarchy;
            if (parentInternal != null) parentInternal.children.Remove(this);
            parentInternal = newParent;
            if (newParent != null) newParent.children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 ps = newParent == null ? Vector3.one : newParent.lossyScale;
                localScale = new Vector3(Divide(scale.x, ps.x), Divide(scale.y, ps.y), Divide(scale.z, ps.z));
            }
            if (gameObject.activeInHierarchy != wasActive) gameObject.Activate(!wasActive);
        }

        static float Divide(float a, float b) { return b == 0f ? 0f : a / b; }

        public Transform Find(string name)
        {
            Transform t = this;
            foreach (string part in name.Split('/'))
            {
                t = t.children.Find(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public Transform FindChild(string name) { return Find(name); }

        public Vector3 localPosition { get { return m_localPosition; } set { m_localPosition = value; } }
        public Quaternion localRotation { get { return m_localRotation; } set { m_localRotation = value; } }
        public Vector3 localScale { get { return m_localScale; } set { m_localScale = value; } }
        public Vector3 localEulerAngles { get { return m_localRotation.eulerAngles; } set { m_localRotation = Quaternion.Euler(value); } }

        public Vector3 position
        {
            get { return parentInternal == null ? m_localPosition : parentInternal.TransformPoint(m_localPosition); }
            set { m_localPosition = parentInternal == null ? value : parentInternal.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return parentInternal == null ? m_localRotation : parentInternal.rotation * m_localRotation; }
            set { m_localRotation = parentInternal == null ? value : Quaternion.Inverse(parentInternal.rotation) * value; }
        }

        /// <summary>
        /// Multiplies scales axis by axis and ignores rotation, so under a rotated, non-uniformly
        /// scaled parent it differs from Unity, which derives lossyScale from the world matrix.
        /// </summary>
        public Vector3 lossyScale { get { return parentInternal == null ? m_localScale : Vector3.Scale(parentInternal.lossyScale, m_localScale); } }

        public Vector3 forward { get { return rotation * Vector3.forward; } }

        public Vector3 TransformPoint(Vector3 point)
        {
            for (Transform t = this; t != null; t = t.parentInternal)
                point = t.m_localPosition + t.m_localRotation * Vector3.Scale(t.m_localScale, point);
            return point;
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            if (parentInternal != null) point = parentInternal.InverseTransformPoint(point);
            Vector3 p = Quaternion.Inverse(m_localRotation) * (point - m_localPosition);
            return new Vector3(Divide(p.x, m_localScale.x), Divide(p.y, m_localScale.y), Divide(p.z, m_localScale.z));
        }
    }
}
