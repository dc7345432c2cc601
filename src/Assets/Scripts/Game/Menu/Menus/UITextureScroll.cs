/*
 * Scrolls a UITexture by moving its uvRect origin each frame by scrollSpeed times frame time. Only
 * the fractional part is kept, so for example 0.95 plus 0.1 becomes 0.05.
 */
using UnityEngine;

public class UITextureScroll : MonoBehaviour {

	[SerializeField]
	private Vector2 scrollSpeed;
	private UITexture uiTexture;
	
	// Use this for initialization
	void Start()
	{
		uiTexture = GetComponent<UITexture>();
	}
	
	// Update is called once per frame
	void Update()
	{
		Rect uvRect = uiTexture.uvRect;
		
		Vector2 spd;
		spd.x = uvRect.x + scrollSpeed.x * Time.deltaTime;
		spd.y = uvRect.y + scrollSpeed.y * Time.deltaTime;
		
		spd.x = spd.x - (int)spd.x;
		spd.y = spd.y - (int)spd.y;
		
		uvRect.x = spd.x;
		uvRect.y = spd.y;
		
		uiTexture.uvRect = uvRect;
	}
}
