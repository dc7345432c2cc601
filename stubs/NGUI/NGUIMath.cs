// Stand-in for NGUI's NGUIMath (NGUI UI library, not available here): pixel-to-UV conversion and the bounds
// of the widgets under a transform.
using UnityEngine;

public static class NGUIMath
{
	// A pixel rectangle measured from the texture's top-left, as UVs measured from its bottom-left.
	public static Rect ConvertToTexCoords(Rect rect, int width, int height)
	{
		Rect uv = rect;
		if (width != 0f && height != 0f)
		{
			uv.xMin = rect.xMin / width;
			uv.xMax = rect.xMax / width;
			uv.yMin = 1f - rect.yMax / height;
			uv.yMax = 1f - rect.yMin / height;
		}
		return uv;
	}

	// Box around the active widgets under the transform (itself included), in its local space.
	public static Bounds CalculateRelativeWidgetBounds(Transform relativeTo)
	{
		UIWidget[] widgets = relativeTo.GetComponentsInChildren<UIWidget>();
		bool any = false;
		Bounds b = new Bounds(Vector3.zero, Vector3.zero);
		foreach (UIWidget w in widgets)
		{
			if (!w.enabled) continue;
			foreach (Vector3 corner in w.localCorners)
			{
				Vector3 p = relativeTo.InverseTransformPoint(w.transform.TransformPoint(corner));
				if (any) b.Encapsulate(p);
				else b = new Bounds(p, Vector3.zero);
				any = true;
			}
		}
		return b;
	}
}
