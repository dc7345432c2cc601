using UnityEngine;

public class HideenTel : MonoBehaviour {
	public GameObject aa;
	// Use this for initialization
	void Start () {
		// Read once at start, so a later change to helpphone is not reflected.
		aa.SetActive (RecvAndroidMessage.helpphone);
	}
	
	// Update is called once per frame
	void Update () {

	}
}
