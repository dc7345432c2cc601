using UnityEngine;

// One drawn part of a bike or rider: its sprite and where it sits on the part it follows.
public class BikeSprite
{
    // Skin textures are drawn at this many units per pixel (the skin files' offset scale).
    private const float UnitsPerPixel = 0.00675f;

    public Sprite sprite { get; private set; }
    public Transform spriteTransform { get; private set; }
    public Vector2 position;
    public float rotation;
    public Vector2 size;

    public BikeSprite(BikeSkinPart skinPart, int renderQueue, PlayerBikeNode playerNode, Material material)
    {
        BikeSprite original = playerNode != null ? playerNode.GetSprite(skinPart.part) : null;
        if (original != null)
        {
            // Share the player's already coloured and packed sprite.
            sprite = Sprite.Create(original.sprite);
            size = original.size;
        }
        else
        {
            sprite = Sprite.Create(skinPart.part.ToString(), skinPart.GetImageFile());
            float scale = skinPart.scale * UnitsPerPixel;
            size = new Vector2(sprite.size.x * skinPart.scaleX * scale, sprite.size.y * skinPart.scaleY * scale);
        }

        if (material != null)
        {
            sprite.renderer.sharedMaterial = material;
        }
        if (renderQueue > 0)
        {
            sprite.renderer.sharedMaterial.renderQueue = renderQueue;
        }

        spriteTransform = sprite.transform;
        position = skinPart.position;
        rotation = skinPart.degRotation * Mathf.Deg2Rad;
        sprite.size = size;
        sprite.ReMesh();
    }
}
