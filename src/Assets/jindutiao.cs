using UnityEngine;

public class jindutiao : MonoBehaviour {

    public UIProgressBar aa;
	// Use this for initialization
	void Start () {
	
	}
	
	// Update is called once per frame
	void Update () {
        if (aa != null)
        {
            Debug.Log("_________________   =====" + (aa.value * 540 - 320));
            // Maps progress 0 to 1 onto x from -320 to 220.
            gameObject.transform.localPosition = new Vector3(aa.value * 540 - 320 , 0, 0);
        }
	}
}
