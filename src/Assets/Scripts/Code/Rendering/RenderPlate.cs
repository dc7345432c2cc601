using UnityEngine;

// Renders a rider's number plate text into a texture, its digits black on white; the texture is ready one frame after CreateOverlay.
public class RenderPlate : MonoBehaviour
{
    private const int GlyphWidth = 24;
    private const int PlateHeight = 32;

    // Digits 0-9 drawn on a 3x5 grid, a bit a cell, top row first (bit 14 is the top left); each glyph sits in a 5x7 cell with a margin.
    private static readonly int[] Digits = { 0x7B6F, 0x2C97, 0x73E7, 0x73CF, 0x5BC9, 0x79CF, 0x79EF, 0x7249, 0x7BEF, 0x7BCF };

    private Texture2D texture;
    private bool ready;

    public string text { get; private set; }

    public void CreateOverlay(string text, float zOffset, float scale)
    {
        this.text = text;
        transform.localPosition = new Vector3(0f, 0f, zOffset);

        // Empty text still gives a blank plate one glyph wide, and the Max calls keep width and
        // height at least 1 however small scale is.
        int glyphs = Mathf.Max(text.Length, 1);
        int width = Mathf.Max(1, Mathf.RoundToInt(GlyphWidth * glyphs * scale));
        int height = Mathf.Max(1, Mathf.RoundToInt(PlateHeight * scale));
        texture = new Texture2D(width, height, TextureFormat.ARGB32, false);
        texture.name = "Number Plate " + text;
        Color[] pixels = new Color[width * height];
        for (int i = 0; i < pixels.Length; i++)
        {
            // Scaling the pixel column by the glyph count finds its glyph: for "12" at scale 1
            // (width 48), column 30 gives x 60, glyph 1 and cell column 0.
            int x = i % width * glyphs, glyph = x / width;
            // SetPixels fills from the bottom row up, so the row is flipped; the -1 leaves a
            // one-cell margin on each side of the 3x5 grid.
            int column = (x - glyph * width) * 5 / width - 1, row = (height - 1 - i / width) * 7 / height - 1;
            char c = glyph < text.Length ? text[glyph] : ' ';
            bool ink = c >= '0' && c <= '9' && column >= 0 && column < 3 && row >= 0 && row < 5 && ((Digits[c - '0'] >> (14 - row * 3 - column)) & 1) == 1;
            pixels[i] = ink ? Color.black : Color.white;
        }
        texture.SetPixels(pixels);
        // The pixels reach the GPU only when LateUpdate calls Apply, and until then
        // GetTextureIfReady returns null.
        ready = false;
    }

    void LateUpdate()
    {
        if (texture != null && !ready)
        {
            texture.Apply();
            ready = true;
        }
    }

    public Texture2D GetTextureIfReady()
    {
        return ready ? texture : null;
    }
}
