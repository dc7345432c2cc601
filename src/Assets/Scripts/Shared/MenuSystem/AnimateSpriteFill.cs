/*
 * Every frame, including in edit mode, copies fillAmount onto the UISprite; the inspector slider
 * limits that value to 0..1.
 */
using UnityEngine;

[ExecuteInEditMode]
public class AnimateSpriteFill : MonoBehaviour {
	private UISprite uiSprite;
	[Range(0, 1)]
	public float fillAmount = 1;

	void Awake() {
		uiSprite = GetComponent<UISprite>();
	}

	void Update() {
		uiSprite.fillAmount = fillAmount;
	}
}
