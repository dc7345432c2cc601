using UnityEngine;

namespace CameraExtensionMethods
{
    public static class CameraExtensions
    {
        // Width and height of what the camera sees at a distance in front of it.
        public static Vector2 GetViewSizeAtDistance(this Camera camera, float distance)
        {
            float height = camera.orthographic
                ? camera.orthographicSize * 2f
                : 2f * Mathf.Abs(distance) * Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad);
            return new Vector2(height * camera.aspect, height);
        }
    }
}
