using UnityEngine;

public class HiddenDraw : MonoBehaviour {

    // Use this for initialization
    void Start () {

    }
	
	// Update is called once per frame
	void Update () {
        // Runs every frame over direct children only, so a change to twogiftshow shows on the next
        // frame.
        foreach (Transform child in transform) child.gameObject.SetActive(RecvAndroidMessage.twogiftshow);
    }
}
