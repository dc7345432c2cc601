using UnityEngine;

public class AnimateSlicedSprite : MonoBehaviour {

	public Vector2 size;
	UISprite sprite;
	
	void Start () {
		sprite = GetComponent<UISprite>();
	}
	
	// Update is called once per frame
	void Update () {
		// Casting truncates, so 10.9 becomes 10.
		sprite.SetDimensions((int)size.x, (int)size.y);
	}
}
