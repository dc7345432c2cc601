using UnityEngine;

[RequireComponent(typeof(GUIText))]
public class FPSCounter : MonoBehaviour {
    public float updateInterval = 0.5f;

    void Start() {
        bool isFPSShown = true;
#if UNITY_EDITOR
        isFPSShown = false;
#endif
        if (!isFPSShown) {
            Destroy(gameObject);
        }
    }
}
