/*
 * Each frame, hides this object once every gift flag for the current RecvAndroidMessage.cmsim case
 * is 1: three flags when true, two when false.
 */
using UnityEngine;

public class HiddenGift : MonoBehaviour {

	// Use this for initialization
	void Start () {
	
	}
	
	// Update is called once per frame
	void Update () {
		if(PlayerPrefs.GetInt("19RMBGIFTSuccess")==1&&PlayerPrefs.GetInt("1RMBGIFTSuccess")==1
		   &&RecvAndroidMessage.cmsim==false){
			this.gameObject.SetActive(false);
		}
		if(PlayerPrefs.GetInt("19RMBGIFTSuccess")==1&&PlayerPrefs.GetInt("29RMBGIFTSuccess")==1
		   &&PlayerPrefs.GetInt("01RMBGIFTSuccess")==1 && RecvAndroidMessage.cmsim==true){
			this.gameObject.SetActive(false);
		}
	}
}
