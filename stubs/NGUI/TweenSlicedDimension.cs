// Stand-in for the TweenSlicedDimension tween (NGUI-based, not available here): sizes the widget on its
// object from the dimensions from to to; fill sets how far along (0..1), as a progress bar does.
using UnityEngine;

public class TweenSlicedDimension : UITweener
{
	public Vector2 from;
	public Vector2 to;
	UIWidget mWidget;

	public float fill
	{
		get { return tweenFactor; }
		set
		{
			tweenFactor = value;
			Sample(tweenFactor, false);
		}
	}

	protected override void OnUpdate(float factor, bool isFinished)
	{
		if (mWidget == null) mWidget = GetComponent<UIWidget>();
		if (mWidget == null) return;
		Vector2 size = from * (1f - factor) + to * factor;
		mWidget.SetDimensions(Mathf.RoundToInt(size.x), Mathf.RoundToInt(size.y));
	}
}
