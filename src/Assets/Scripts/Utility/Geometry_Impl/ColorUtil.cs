/*
 * Pixel operations on colour arrays: premultiplying alpha, source-over blending of an overlay into
 * a base, blending a rectangle into a larger buffer at an offset, mask-weighted overlay-mode
 * tinting, and hex conversion. Buffers are row-major with widths taken from their Rects. An
 * overlay pixel at row y, column x lands at row y minus offset_y, column x plus offset_x. The
 * ColorOverlay form of Overlay derives those offsets from the part's rects and calls the general
 * form.
 */
using UnityEngine;

public static class ColorUtil
{
    /// <summary>
    /// Works in place and leaves alpha unchanged: (1, 0.5, 0, 0.5) becomes (0.5, 0.25, 0, 0.5).
    /// </summary>
    public static void PremultiplyAlpha( Color[] data )
    {
        int count = data.Length;
        for(int i = 0; i < count; i++)
        {
            var alpha = data[ i ].a;
            data[ i ].r *= alpha;
            data[ i ].g *= alpha;
            data[ i ].b *= alpha;
        }
    }

    /// <summary>
    /// Blends overlay over baseData in place with integer maths on 0 to 255 values, leaving
    /// non-premultiplied colours; it stops at the end of the shorter array.
    /// </summary>
    public static void AlphaBlend( Color32[] baseData, Color32[] overlay )
    {
        // premultiplied alpha color: (color.rgb * color.a, color.alpha)
        // premultiplied alpha: (top.rgb + bottom.rgb * (1 - bottom.alpha), bottom.alpha + top.alpha - bottom.alpha * top.alpha)
        // standard alpha: (top.rgb * top.alpha + bottom.rgb * (1 - top.alpha), bottom.alpha)

        int count = baseData.Length;
        for(int i = 0; i < count && i < overlay.Length; i++)
        {
            int alpha = overlay[ i ].a;
            // The result alpha is the base alpha times (255 minus the overlay alpha) over 255,
            // plus the overlay alpha; a base at 255 under an overlay at 128 gives 255.
            int outAlpha = (baseData[ i ].a * (255 - alpha) + alpha * 255) / 255;
            // When both pixels are fully transparent the pixel is skipped, which also avoids
            // dividing by zero below.
            if(outAlpha == 0)
            {
                continue;
            }

            // Each colour is weighted by its share of the coverage and then divided by outAlpha. A
            // base r of 200 at alpha 255 under a black overlay at alpha 128 gives 99; Min caps
            // rounding above 255.
            baseData[ i ].r = (byte)Mathf.Min(255, (baseData[ i ].r * baseData[ i ].a * (255 - alpha) / 255 + overlay[ i ].r * alpha) / outAlpha);
            baseData[ i ].g = (byte)Mathf.Min(255, (baseData[ i ].g * baseData[ i ].a * (255 - alpha) / 255 + overlay[ i ].g * alpha) / outAlpha);
            baseData[ i ].b = (byte)Mathf.Min(255, (baseData[ i ].b * baseData[ i ].a * (255 - alpha) / 255 + overlay[ i ].b * alpha) / outAlpha);
            baseData[ i ].a = (byte)outAlpha;
        }
    }

    /// <summary>
    /// alpha is clamped to 0 to 1 and scales the overlay's own alpha. Pixels mapping to a negative
    /// index are skipped, and reaching either array's end stops the current row.
    /// </summary>
    public static void AlphaBlend(float alpha, Color32[] overlay, Rect overlayRect, Color32[] dst, Rect dstRect, int offset_x, int offset_y)
    {
        int overlayWidth = Mathf.RoundToInt(overlayRect.width);
        int dstWidth = Mathf.RoundToInt(dstRect.width);

        alpha = Mathf.Clamp01(alpha);
        
        for(int y = 0; y < overlayRect.height; y++)
        {
            for(int x = 0; x < overlayRect.width; x++)
            {
                int dst_i = (y - offset_y) * dstWidth + (x + offset_x);
                int overlay_i = y * overlayWidth + x;

                if(overlay_i < 0 || dst_i < 0)
                {
                    continue;
                }
                if(overlay_i >= overlay.Length || dst_i >= dst.Length)
                {
                    break;
                }

                // An overlay alpha of 200 at alpha 0.5 gives 100. A zero result skips the pixel,
                // so outAlpha below is at least byteAlpha and never zero.
                byte byteAlpha = (byte)(overlay[ overlay_i ].a * alpha);
                if(byteAlpha == 0)
                {
                    continue;
                }

                int outAlpha = (dst[ dst_i ].a * (255 - byteAlpha) + byteAlpha * 255) / 255;

                dst[ dst_i ].r = (byte)Mathf.Min(255, (dst[ dst_i ].r * dst[ dst_i ].a * (255 - byteAlpha) / 255 + overlay[ overlay_i ].r * byteAlpha) / outAlpha);
                dst[ dst_i ].g = (byte)Mathf.Min(255, (dst[ dst_i ].g * dst[ dst_i ].a * (255 - byteAlpha) / 255 + overlay[ overlay_i ].g * byteAlpha) / outAlpha);
                dst[ dst_i ].b = (byte)Mathf.Min(255, (dst[ dst_i ].b * dst[ dst_i ].a * (255 - byteAlpha) / 255 + overlay[ overlay_i ].b * byteAlpha) / outAlpha);
                dst[ dst_i ].a = (byte)outAlpha;
            }
        }
    }

    public static void Overlay(BikeSkinPart.ColorOverlay overlay, Color32[] colorMask, Color32[] dst)
    {
        Color color = overlay.color;
        Rect colorMaskRect = overlay.rect;
        Rect dstRect = overlay.baseRect;

        const float EPSILON = 0.0001f;
        // EPSILON keeps a coordinate stored slightly below an integer from truncating one pixel
        // short.
        int offset_x = (int)(colorMaskRect.x - dstRect.x + EPSILON);
        // This is the difference between the two rects' top edges: a mask at y 10, height 20 on a
        // base at y 0, height 64 gives -34, so mask row 0 lands on destination row 34.
        int offset_y = (int)(colorMaskRect.y + colorMaskRect.height - dstRect.y - dstRect.height + EPSILON);

        Overlay(color, colorMask, colorMaskRect, dst, dstRect, offset_x, offset_y);
    }

    /// <summary>
    /// Tints dst with the overlay blend mode, weighted by the mask alpha, and leaves dst alpha
    /// untouched. Channels below 0.5 become 2 times dst times color, and the others 1 minus 2 times
    /// (1 minus dst) times (1 minus color). dst 0.25 with color 0.8 gives 0.4; dst 0.75 with color
    /// 0.8 gives 0.9.
    /// </summary>
    public static void Overlay( Color color, Color32[] colorMask, Rect colorMaskRect, Color32[] dst, Rect dstRect, int offset_x, int offset_y )
    {
        const float EPSILON = 0.0001f;
        int colorMaskWidth = (int)(colorMaskRect.width + EPSILON);
        int dstWidth = (int)(dstRect.width + EPSILON);

        for(int y = 0; y < colorMaskRect.height; y++)
        {
            for(int x = 0; x < colorMaskRect.width; x++)
            {
                int dst_i = (y - offset_y) * dstWidth + (x + offset_x);
                int mask_i = y * colorMaskWidth + x;

                if (mask_i < 0 || dst_i < 0)
                {
                    continue;
                }

                if(mask_i >= colorMask.Length || dst_i >= dst.Length)
                {
                    break;
                }

                float maskAlpha = colorMask[mask_i].a / 255f;

                if (maskAlpha == 0f)
                {
                    continue;
                }

                float dst_r = dst[dst_i].r / 255f;
                float dst_g = dst[dst_i].g / 255f;
                float dst_b = dst[dst_i].b / 255f;

                float result_r = (dst_r < 0.5 ? (2*dst_r)*color.r : 1-2*(1-dst_r)*(1-color.r));
                float result_g = (dst_g < 0.5 ? (2*dst_g)*color.g : 1-2*(1-dst_g)*(1-color.g));
                float result_b = (dst_b < 0.5 ? (2*dst_b)*color.b : 1-2*(1-dst_b)*(1-color.b));

                // A fully opaque mask writes the tinted value directly; a partial mask mixes it
                // with the original in proportion to the mask alpha.
                if (maskAlpha == 1f)
                {
                    dst[dst_i].r = (byte)(result_r * 255);
                    dst[dst_i].g = (byte)(result_g * 255);
                    dst[dst_i].b = (byte)(result_b * 255);
                }
                else
                {
                    dst[dst_i].r = (byte)((result_r * maskAlpha + dst_r * (1 - maskAlpha)) * 255);
                    dst[dst_i].g = (byte)((result_g * maskAlpha + dst_g * (1 - maskAlpha)) * 255);
                    dst[dst_i].b = (byte)((result_b * maskAlpha + dst_b * (1 - maskAlpha)) * 255);
                }
            }
        }
    }

    /// <summary>
    /// Expects at least six hex digits as RRGGBB with no prefix and always returns alpha 255;
    /// FF8000 gives 255, 128, 0.
    /// </summary>
    public static Color32 HexToColor(string hex)
    {
        byte r = byte.Parse(hex.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
        byte g = byte.Parse(hex.Substring(2, 2), System.Globalization.NumberStyles.HexNumber);
        byte b = byte.Parse(hex.Substring(4, 2), System.Globalization.NumberStyles.HexNumber);
        return new Color32(r, g, b, 255);
    }

    /// <summary>
    /// The inverse of HexToColor: two uppercase digits per channel, with alpha dropped.
    /// </summary>
    public static string ColorToHex(Color32 color)
    {
        return color.r.ToString("X2") + color.g.ToString("X2") + color.b.ToString("X2");
    }
}
