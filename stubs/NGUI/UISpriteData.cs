// Stand-in for NGUI's UISpriteData (NGUI UI library, not available here): one sprite's rectangle (pixels,
// from the atlas texture's top-left) and border inside an atlas.
public class UISpriteData
{
	public string name = "Sprite";
	public int x;
	public int y;
	public int width;
	public int height;
	public int borderLeft;
	public int borderRight;
	public int borderTop;
	public int borderBottom;
}
