using UnityEngine;

public class BuyNow : MonoBehaviour {

	// Use this for initialization
	void Start () {
	
	}
	
	// Update is called once per frame
	void Update () {
	
	}

	/// <summary>
	/// Grants the golden frame unlock, then hides this button so it takes no further clicks.
	/// </summary>
	void OnClick(){

		Debug.Log ("bbbbbbbbbbbbb");
		GoldenFrameUnlock gold = new GoldenFrameUnlock();
		gold.addAchievement();
		this.gameObject.SetActive(false);
	}
}
