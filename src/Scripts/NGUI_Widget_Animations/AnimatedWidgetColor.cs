/*
 * Each LateUpdate tints the widget by multiplying its starting color by color. White leaves the
 * original unchanged, and an alpha of 0.5 halves its alpha.
 */
using UnityEngine;

[RequireComponent(typeof(UIWidget))]
public class AnimatedWidgetColor : MonoBehaviour {
	public Color color = Color.white;
	Color originalColor;
	UIWidget widget;
	
	void Awake() {
		widget = GetComponent<UIWidget>();
		originalColor = widget.color;
	}

	void LateUpdate() {
		widget.color = color * originalColor;
	}
}
