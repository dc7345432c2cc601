/*
 * Exposes a UISprite's fill amount and invert flag as plain fields. They are seeded from the
 * sprite on Awake and written back every LateUpdate, so whatever animates these fields drives the
 * sprite.
 */
using UnityEngine;

[RequireComponent(typeof(MenuAnimation))]
[RequireComponent(typeof(UISprite))]
public class AnimatedUIFilledSprite : MonoBehaviour {
	private UISprite sprite;
	public float value;
	public bool inverted;

	void Awake() {
		sprite = GetComponent<UISprite>();
		value = sprite.fillAmount;
		inverted = sprite.invert;
	}

	void LateUpdate() {
		sprite.invert = inverted;
		sprite.fillAmount = value;
	}
}
