// Stand-in for NGUI's UIScrollView (NGUI UI library, not available here): scrolls its panel's content; on
// release, or when asked, moves the content back so it fills (or stays inside) the panel's clip rectangle.
using UnityEngine;

public class UIScrollView : MonoBehaviour
{
	bool mPressed;

	public void Press(bool pressed)
	{
		if (mPressed && !pressed) RestrictWithinBounds(false);
		mPressed = pressed;
	}

	// Moves the panel (and its clip offset the other way) so the content lines up with the clip rectangle.
	// There is no spring here, so instant or not the move is done at once. False when nothing had to move.
	public bool RestrictWithinBounds(bool instant)
	{
		UIPanel panel = GetComponent<UIPanel>();
		if (panel == null || panel.baseClipRegion.z <= 0f || panel.baseClipRegion.w <= 0f) return false;
		Bounds b = NGUIMath.CalculateRelativeWidgetBounds(transform);
		Vector4 clip = panel.baseClipRegion;
		Vector2 center = new Vector2(clip.x, clip.y) + panel.clipOffset;
		Vector2 half = new Vector2(clip.z, clip.w) * 0.5f;
		Vector2 offset = new Vector2(
			ConstrainOffset(b.min.x, b.max.x, center.x - half.x, center.x + half.x),
			ConstrainOffset(b.min.y, b.max.y, center.y - half.y, center.y + half.y));
		if (offset.sqrMagnitude < 0.0001f) return false;
		transform.localPosition += new Vector3(offset.x, offset.y, 0f);
		panel.clipOffset -= offset;
		return true;
	}

	// How far content spanning [min, max] must move along one axis to fit the clip span [clipMin, clipMax].
	static float ConstrainOffset(float min, float max, float clipMin, float clipMax)
	{
		bool fits = max - min <= clipMax - clipMin;
		if (fits ? min < clipMin : min > clipMin) return clipMin - min;
		if (fits ? max > clipMax : max < clipMax) return clipMax - max;
		return 0f;
	}
}
