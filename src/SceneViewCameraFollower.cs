using UnityEngine;

/// <summary>
/// Scene View Camera Follower
/// </summary>
[ExecuteInEditMode]
public class SceneViewCameraFollower : MonoBehaviour
{
}
