// Stand-in for NGUI's UIWidget (NGUI UI library, not available here): base of the drawn UI elements; keeps
// colour, alpha, depth, size and pivot. Nothing is drawn.
using UnityEngine;

public class UIWidget : MonoBehaviour
{
	public enum Pivot { TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight }

	Color mColor = Color.white;
	Pivot mPivot = Pivot.Center;
	int mWidth = 100;
	int mHeight = 100;
	public int depth;

	public Color color { get { return mColor; } set { mColor = value; } }
	public float alpha { get { return mColor.a; } set { mColor.a = Mathf.Clamp01(value); } }
	public int width { get { return mWidth; } set { mWidth = Mathf.Max(0, value); } }
	public int height { get { return mHeight; } set { mHeight = Mathf.Max(0, value); } }
	public Vector2 localSize { get { return new Vector2(mWidth, mHeight); } }
	public Transform cachedTransform { get { return transform; } }
	public virtual Material material { get; set; }

	// Changes the pivot without moving the widget's rectangle.
	public Pivot rawPivot { get { return mPivot; } set { mPivot = value; } }

	// Changes the pivot and moves the transform so that the rectangle stays where it was.
	public Pivot pivot
	{
		get { return mPivot; }
		set
		{
			if (mPivot == value) return;
			Vector2 before = pivotOffset;
			mPivot = value;
			Vector2 after = pivotOffset;
			Vector3 scale = transform.localScale;
			transform.localPosition += new Vector3((after.x - before.x) * mWidth * scale.x, (after.y - before.y) * mHeight * scale.y, 0f);
		}
	}

	// Where the pivot sits in the rectangle: (0,0) bottom-left to (1,1) top-right.
	public Vector2 pivotOffset
	{
		get
		{
			int p = (int)mPivot;
			return new Vector2((p % 3) * 0.5f, 1f - (p / 3) * 0.5f);
		}
	}

	// The rectangle's corners in the widget's own space: bottom-left, top-left, top-right, bottom-right.
	public Vector3[] localCorners
	{
		get
		{
			Vector2 po = pivotOffset;
			float x0 = -po.x * mWidth, y0 = -po.y * mHeight, x1 = x0 + mWidth, y1 = y0 + mHeight;
			return new Vector3[] { new Vector3(x0, y0), new Vector3(x0, y1), new Vector3(x1, y1), new Vector3(x1, y0) };
		}
	}

	public void SetDimensions(int w, int h)
	{
		width = w;
		height = h;
	}

	// The panel holding this widget rebuilds its list.
	public void MarkAsChanged()
	{
		UIPanel panel = NGUITools.FindInParents<UIPanel>(gameObject);
		if (panel != null) panel.Refresh();
	}
}
