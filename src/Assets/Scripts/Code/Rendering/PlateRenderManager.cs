/*
 * Shares number-plate textures between callers through a reference-counted cache keyed by plate
 * text plus rounded scale. StartRenderPlateIfNecessary instantiates a renderer only for the first
 * request of a key and counts the later ones. PollPlate returns null until that renderer yields a
 * texture, then keeps the texture and destroys the renderer object. ReleasePlate drops one
 * reference and forgets the entry at zero. All three calls build the key the same way, so callers
 * must pass the same text and scale to each.
 */
using UnityEngine;
using System.Collections.Generic;

/**
 * Handles the rendering of multiple number plates at once.
 */
public class PlateRenderManager : MonoSingleton<PlateRenderManager>
{
    /// <summary>
    /// One cache entry: the pending renderer until its texture is ready, then only the texture.
    /// Count starts at 1 because creating the entry is the first request.
    /// </summary>
    private class Blob
    {
        public RenderPlate plate;
        public Texture2D texture;
        private int count;

        public Blob(RenderPlate plate)
        {
            this.plate = plate;
            this.texture = null;
            this.count = 1;
        }

        public void IncreaseCount()
        {
            count += 1;
        }

        public int DecreaseCount()
        {
            return count -= 1;
        }
    }

    private Dictionary<string, Blob> blobs = new Dictionary<string, Blob>();

    public void StartRenderPlateIfNecessary(string plateText, float scale)
    {
        string key = plateText + ScaleToString(scale);
        if (blobs.ContainsKey(key))
        {
            blobs[key].IncreaseCount();
        }
        else
        {
            var resource_loadedPlate = GameResources.LoadPrefab("Number Plate Renderer");
            var loadedPlate = Object.Instantiate(resource_loadedPlate) as GameObject;
            var plate = loadedPlate.GetComponent<RenderPlate>();
            plate.CreateOverlay(plateText, zOffset: -15.0f, scale: scale);
            blobs[key] = new Blob(plate);
        }
    }

    /// <summary>
    /// Scale is rounded to thousandths so nearby floats share a key: text "AB" at scale 1.25
    /// becomes "AB(1250)", and 1.2501 maps to the same key.
    /// </summary>
    public static string ScaleToString(float scale)
    {
        return "(" + Mathf.RoundToInt(scale * 1000.0f).ToString() + ")";
    }

    public Texture2D PollPlate(string plateText, float scale)
    {
        plateText += ScaleToString(scale);

        Texture2D plateTexture = null;
        if (blobs.ContainsKey(plateText))
        {
            Blob blob = blobs[plateText];
            if (!blob.texture) // Once you have the plate copied over to a texture it will no longer be a GameObject, so it will immediately return the texture here.
            {
                // A null result leaves the renderer in place so a later poll can try again; an
                // unknown key also returns null.
                blob.texture = blob.plate.GetTextureIfReady();
                if (blob.texture != null)
                {
                    Object.DestroyImmediate(blob.plate.gameObject);
                    blob.plate = null;
                }
            }
            plateTexture = blob.texture;
        }

        return plateTexture;
    }

    public void ReleasePlate(string plateText, float scale)
    {
        plateText += ScaleToString(scale);

        if (!string.IsNullOrEmpty(plateText))
        {
            if (blobs.ContainsKey(plateText))
            {
                // DecreaseCount returns the new count, so the entry is removed when the last
                // holder releases it.
                if (blobs[plateText].DecreaseCount() <= 0)
                {
                    blobs.Remove(plateText);
                }
            }
        }
    }
}
