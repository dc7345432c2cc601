// Stand-in for NGUI's UIPanel (NGUI UI library, not available here): groups the widgets under it (kept in
// draw order), with an alpha for all of them and a clipping rectangle.
using System.Collections.Generic;
using UnityEngine;

public class UIPanel : MonoBehaviour
{
	float mAlpha = 1f;
	public Vector4 baseClipRegion;
	public Vector2 clipOffset;
	public readonly List<UIWidget> widgets = new List<UIWidget>();

	public float alpha { get { return mAlpha; } set { mAlpha = Mathf.Clamp01(value); } }

	// Collects the widgets under the panel again, sorted by depth.
	public void Refresh()
	{
		widgets.Clear();
		widgets.AddRange(GetComponentsInChildren<UIWidget>());
		widgets.Sort((a, b) => a.depth.CompareTo(b.depth));
	}
}
