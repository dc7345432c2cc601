/*
 * Holds what a bike's part sprites share and finishes two pieces that come later. The rocket
 * sprite sits under a given parent, and Update shows or hides it to follow rocketEnabled. For the
 * number plate, AddPlate asks PlateRenderManager to render it, and each Update polls until a
 * texture comes back, then copies it into the bike's sprite texture. OnDestroy releases the plate
 * request and destroys the rocket.
 */
using UnityEngine;

// What the player's and the replay bikes' part sprites share: their material, head, rocket flame and number plate.
public class BikeNode
{
    public Material spriteMaterial;
    public HeadAnimation headAnimation;
    public bool rocketEnabled;
    public bool platePaintedOnBike;
    public float plateScale { get; private set; }

    private string plateText;
    private Rect plateRect;
    private Vector2 plateOffset;
    private Sprite rocket;

    // Asks for the number plate; Update paints it into the bike's area (rect, in atlas UVs) of the packed texture once it is rendered.
    protected void AddPlate(Rect rect, string text, Vector2 offset, float scale)
    {
        plateText = text;
        plateRect = rect;
        plateOffset = offset;
        plateScale = scale;
        // A null or empty text counts as already painted, so Update never polls for it and
        // OnDestroy releases nothing.
        platePaintedOnBike = string.IsNullOrEmpty(text);
        if (!platePaintedOnBike)
        {
            PlateRenderManager.instance.StartRenderPlateIfNecessary(text, scale);
        }
    }

    protected void CreateRocket(Transform parent, MutableDictionary settings)
    {
        rocket = Sprite.Create("Rocket", "Effects/rocket");
        rocket.transform.parent = parent;
        MutableDictionary place = settings != null && settings.HasKey("rocket") ? (MutableDictionary)settings["rocket"] : null;
        // Without a "rocket" entry in the settings the flame sits at (-0.9, 0.1); z is 0.1 either
        // way.
        rocket.transform.localPosition = place != null ? new Vector3((float)place["x"], (float)place["y"], 0.1f) : new Vector3(-0.9f, 0.1f, 0.1f);
        rocket.gameObject.SetActive(rocketEnabled);
    }

    public void SetRenderQueue(int renderQueue)
    {
        spriteMaterial.renderQueue = renderQueue;
        if (rocket != null)
        {
            rocket.renderer.sharedMaterial.renderQueue = renderQueue;
        }
    }

    public void Update()
    {
        if (rocket != null && rocket.gameObject.activeSelf != rocketEnabled)
        {
            rocket.gameObject.SetActive(rocketEnabled);
        }

        if (!platePaintedOnBike && plateText != null)
        {
            Texture2D plate = PlateRenderManager.instance.PollPlate(plateText, plateScale);
            if (plate != null)
            {
                PaintPlate(plate);
                platePaintedOnBike = true;
            }
        }
    }

    private void PaintPlate(Texture2D plate)
    {
        Texture2D target = spriteMaterial.mainTexture as Texture2D;
        if (target == null)
        {
            return;
        }
        // plateRect is in UVs of the packed texture and plateOffset is a fraction of that rect.
        // For example, rect x 0.5 and width 0.25 with offset x 0.2 on a 1024-wide texture gives
        // (0.5 + 0.05) × 1024 = 563.2, which rounds to 563.
        int x = Mathf.RoundToInt((plateRect.x + plateRect.width * plateOffset.x) * target.width);
        int y = Mathf.RoundToInt((plateRect.y + plateRect.height * plateOffset.y) * target.height);
        // The size is cut to what fits, so a plate near the right or top edge is cropped. A start
        // outside the texture returns without painting, yet Update still marks the plate as
        // painted.
        int w = Mathf.Min(plate.width, target.width - x);
        int h = Mathf.Min(plate.height, target.height - y);
        if (x < 0 || y < 0 || w <= 0 || h <= 0)
        {
            return;
        }
        target.SetPixels(x, y, w, h, plate.GetPixels(0, 0, w, h));
        target.Apply();
    }

    public void OnDestroy()
    {
        if (!string.IsNullOrEmpty(plateText) && PlateRenderManager.hasInstance)
        {
            PlateRenderManager.instance.ReleasePlate(plateText, plateScale);
        }
        if (rocket != null)
        {
            Object.Destroy(rocket.gameObject);
        }
    }
}
