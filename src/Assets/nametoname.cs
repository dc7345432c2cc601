using UnityEngine;

public class nametoname : MonoBehaviour {

    public GameObject aa;
    public UILabel bb;
	// Use this for initialization
	void Start () {
        // The compared name includes its leading space and must match exactly.
        if (aa.name == " 车牌号")
        {
            bb.text = "第三天解锁";
        }
        else
        {
            bb.text = "第二天解锁";
        }

	}
	
	// Update is called once per frame
	void Update () {
	
	}
}
