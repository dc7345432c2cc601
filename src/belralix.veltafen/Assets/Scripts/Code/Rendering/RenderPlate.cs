using UnityEngine;

// Renders a rider's number plate text into a texture; the texture is ready one frame after CreateOverlay.
public class RenderPlate : MonoBehaviour
{
    private const int GlyphWidth = 24;
    private const int PlateHeight = 32;

    private Texture2D texture;
    private bool ready;

    public string text { get; private set; }

    public void CreateOverlay(string text, float zOffset, float scale)
    {
        this.text = text;
        transform.localPosition = new Vector3(0f, 0f, zOffset);

        int width = Mathf.Max(1, Mathf.RoundToInt(GlyphWidth * Mathf.Max(text.Length, 1) * scale));
        int height = Mathf.Max(1, Mathf.RoundToInt(PlateHeight * scale));
        texture = new Texture2D(width, height, TextureFormat.ARGB32, false);
        texture.name = "Number Plate " + text;
        Color[] pixels = new Color[width * height];
        for (int i = 0; i < pixels.Length; i++)
        {
            pixels[i] = Color.white;
        }
        texture.SetPixels(pixels);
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
