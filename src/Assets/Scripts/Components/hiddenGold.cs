using UnityEngine;

public class hiddenGold : MonoBehaviour {
	public GameObject buynow;
	public GameObject equpter;
	// Use this for initialization
	void Start () {
	
	}
	
	// Update is called once per frame
	void Update () {
		// Once the frame flag is 1, buynow is swapped for equpter; checked every frame.
		if(PlayerPrefs.GetInt("C-GoldenBikeFrame")==1){
			buynow.SetActive(false);
			equpter.SetActive(true);
		}
	}
}
