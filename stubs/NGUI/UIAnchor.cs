// Stand-in for NGUI's UIAnchor (NGUI UI library, not available here): once enabled, puts its object on a side
// or corner of the screen (through uiCamera when set, else in screen pixels around the centre), then turns off.
using UnityEngine;

public class UIAnchor : MonoBehaviour
{
	public enum Side { BottomLeft, Left, TopLeft, Top, TopRight, Right, BottomRight, Bottom, Center }

	public Side side = Side.Center;
	public Camera uiCamera;

	void Update()
	{
		float x = side == Side.BottomLeft || side == Side.Left || side == Side.TopLeft ? 0f
			: side == Side.TopRight || side == Side.Right || side == Side.BottomRight ? 1f : 0.5f;
		float y = side == Side.BottomLeft || side == Side.Bottom || side == Side.BottomRight ? 0f
			: side == Side.TopLeft || side == Side.Top || side == Side.TopRight ? 1f : 0.5f;
		if (uiCamera != null)
		{
			Vector3 pos = uiCamera.ViewportToWorldPoint(new Vector3(x, y, 0f));
			transform.position = new Vector3(pos.x, pos.y, transform.position.z);
		}
		else transform.localPosition = new Vector3((x - 0.5f) * Screen.width, (y - 0.5f) * Screen.height, transform.localPosition.z);
		enabled = false;
	}
}
