using UnityEngine;
public class Shownumber : MonoBehaviour {
	public UILabel rockets;
	public UILabel tili;
	// Use this for initialization
	void Start () {
	
	}
	
	// Update is called once per frame
	void Update () {
        if (rockets != null)
        {
            // Refreshed every frame; either label may be left unset.
            rockets.text = "X" + Purchases.instance.GetNumberOfAvailableRockets().ToString(); 
        }
        if(tili!=null)
        {
	          tili.text="X"+PlayerPrefs.GetInt("TiLiNeed").ToString();
        }
	}
}
