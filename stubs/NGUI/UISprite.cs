// Stand-in for NGUI's UISprite (NGUI UI library, not available here): a widget showing one sprite of an
// atlas, with its fill amount for filled sprites.
using UnityEngine;

public class UISprite : UIWidget
{
	public UIAtlas atlas;
	public string spriteName;
	public bool invert;
	float mFillAmount = 1f;

	public float fillAmount { get { return mFillAmount; } set { mFillAmount = Mathf.Clamp01(value); } }
	public override Material material { get { return atlas != null ? atlas.spriteMaterial : base.material; } set { base.material = value; } }

	UISpriteData GetAtlasSprite() { return atlas != null ? atlas.GetSprite(spriteName) : null; }

	// The sprite's border in pixels: left, bottom, right, top.
	public Vector4 border
	{
		get
		{
			UISpriteData sd = GetAtlasSprite();
			return sd == null ? Vector4.zero : new Vector4(sd.borderLeft, sd.borderBottom, sd.borderRight, sd.borderTop);
		}
	}

	// Sizes the widget to its sprite's pixel size and snaps it to whole pixels.
	public void MakePixelPerfect()
	{
		UISpriteData sd = GetAtlasSprite();
		if (sd != null) SetDimensions(sd.width, sd.height);
		Vector3 pos = transform.localPosition;
		transform.localPosition = new Vector3(Mathf.RoundToInt(pos.x), Mathf.RoundToInt(pos.y), Mathf.RoundToInt(pos.z));
	}
}
