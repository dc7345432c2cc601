// Stand-in for NGUI's UITexture (NGUI UI library, not available here): a widget showing a whole texture
// (its own, else its material's) through a UV rectangle.
using UnityEngine;

public class UITexture : UIWidget
{
	Texture mTexture;
	public Rect uvRect = new Rect(0f, 0f, 1f, 1f);

	public Texture mainTexture
	{
		get { return mTexture != null ? mTexture : material != null ? material.mainTexture : null; }
		set { mTexture = value; }
	}
}
