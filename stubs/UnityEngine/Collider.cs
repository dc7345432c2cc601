// Stand-in for UnityEngine.Collider and BoxCollider (Unity engine, not available here): shapes that only
// answer Physics.Raycast; nothing collides or moves.
namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        // Distance along the ray to where it enters the shape.
        internal virtual bool Intersect(Ray ray, out float distance)
        {
            distance = 0f;
            return false;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override bool Intersect(Ray ray, out float distance)
        {
            distance = 0f;
            if (!enabled) return false;
            // Slab test in the box's local space; t is measured in world units along the ray.
            Vector3 o = transform.InverseTransformPoint(ray.origin);
            Vector3 d = transform.InverseTransformPoint(ray.origin + ray.direction) - o;
            float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                float min = center[i] - Mathf.Abs(size[i]) * 0.5f, max = center[i] + Mathf.Abs(size[i]) * 0.5f;
                if (Mathf.Abs(d[i]) < 1E-12f)
                {
                    if (o[i] < min || o[i] > max) return false;
                    continue;
                }
                float t1 = (min - o[i]) / d[i], t2 = (max - o[i]) / d[i];
                tMin = Mathf.Max(tMin, Mathf.Min(t1, t2));
                tMax = Mathf.Min(tMax, Mathf.Max(t1, t2));
            }
            if (tMax < tMin || tMax < 0f) return false;
            distance = Mathf.Max(tMin, 0f);
            return true;
        }
    }
}
