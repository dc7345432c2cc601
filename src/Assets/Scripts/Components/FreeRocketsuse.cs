using UnityEngine;

public class FreeRocketsuse : MonoBehaviour {
	public UILabel number;
	public GameObject rocket;

	// Use this for initialization
	void Start () {
	
	}
	
	// Update is called once per frame
	void Update () {
		// Counts of 1 to 10 show as a number, above 10 as the "wuxian" text; at zero this label
		// hides and the rocket object shows.
		if(PlayerPrefs.GetInt("addfreerockets")>0){
			number.text = PlayerPrefs.GetInt("addfreerockets")+"";
			if(PlayerPrefs.GetInt("addfreerockets")>10){
				number.text = Language.Get("wuxian");
			}
		}else{
			this.gameObject.SetActive(false);
			rocket.SetActive(true);
		}
	}
}
