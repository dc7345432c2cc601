/*
 * Adjusts gift visuals by the host object's name; each field is read only inside the branch for a
 * matching name.
 */
using UnityEngine;

public class hiddengift1 : MonoBehaviour {
	public GameObject rmb0_1;
	public GameObject rmb1;

	public GameObject rmb19;
	public GameObject rmb29;
	public UISprite Package01;
	public UISprite Package1;
	public UISprite Package19;
	public UISprite Package29;
	// Use this for initialization
	void Start () {
		if(this.gameObject.name =="Gift101"){
			// Exactly one of the two objects shows, chosen by RecvAndroidMessage.cmsim.
			rmb0_1.SetActive (RecvAndroidMessage.cmsim);
			rmb1.SetActive(!RecvAndroidMessage.cmsim);
		}
	}
	
	// Update is called once per frame
	void Update () {
		// Checked every frame, so a success flag saved mid-scene updates the sprite at once.
		if(this.gameObject.name =="GiftCM" ||this.gameObject.name =="GiftCU" ){
			if(PlayerPrefs.GetInt("01RMBGIFTSuccess")==1){
				Package01.spriteName ="5";
			}
			if(PlayerPrefs.GetInt("1RMBGIFTSuccess")==1){
				Package1.spriteName ="5";
			}
			if(PlayerPrefs.GetInt("19RMBGIFTSuccess")==1){
				Package19.spriteName ="5";
			}
			if(PlayerPrefs.GetInt("29RMBGIFTSuccess")==1){
				Package29.spriteName ="5";
			}

		}

	}
}
