/*
 * Animates one additive sun-ray sprite. Create builds the sprite and attaches a SunRay to its
 * object, and a caller then drives UpdateSunRay each frame. Two separate phases in 0..1 loop at
 * their own speeds: one fades the opacity, and the other sways the ray sideways around the x it
 * was created at.
 */
using UnityEngine;
using Drasania;

public class SunRay : MonoBehaviour {
	public Sprite sprite;
	public Transform spriteTransform;
	public Renderer spriteRenderer;
	
	public float alpha;
	
	public float alphaProgress;
	public float alphaProgressSpeed;
	
	protected float x;
	public float xProgress;
	public float xProgressSpeed;
	
	
	public static SunRay Create (UIAtlas atlas, UISpriteData atlasSprite, Vector3 pos, Material material) {
		Sprite sprite = Sprite.Create(atlas, atlasSprite, material);
		sprite.anchorPoint = Vector2.zero;
		sprite.EnableVertexColors();
		SunRay sunRay = sprite.gameObject.AddComponent<SunRay>();
		sunRay.sprite = sprite;
		sunRay.spriteTransform = sprite.transform;
		sunRay.spriteTransform.localPosition = pos;
		sunRay.spriteRenderer = sprite.renderer;
		// Because this is set on the shared material, the queue applies to every renderer using
		// that material.
		sunRay.spriteRenderer.sharedMaterial.renderQueue = 2463;
		sunRay.x = pos.x;
		return sunRay;
	}
	
	
	public void UpdateSunRay (float dt) {
		alphaProgress += alphaProgressSpeed * dt;
		xProgress += xProgressSpeed * dt;
		if (alphaProgress > 1f) alphaProgress--;
		if (xProgress > 1f) xProgress--;
		
		float k = 1f - 0.5f * Math.SmoothInOut(alphaProgress);
		float alpha = this.alpha * k;
		
		Vector3 pos = spriteTransform.localPosition;
		// An eased value of 0.5 gives no shift. An eased value of 1 gives shiftX 1 and puts the
		// ray 5 units right of x; 0 puts it 5 units left.
		float shiftX = 2f * (Math.SmoothInOut(xProgress) - 0.5f);
		pos.x = x + 5f * shiftX;
		spriteTransform.localPosition = pos;
		
		sprite.SetColor(new Color32(255, 255, 255, (byte)(255 * alpha)));
	}
}
