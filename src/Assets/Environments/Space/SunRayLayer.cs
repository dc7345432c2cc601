/*
 * Scatters sun rays along a track from a seed and animates them. BuildSunRays walks x up to the
 * track length, placing rays singly or in tight clumps at random heights above the surface. Update
 * then advances only the rays currently visible.
 */
using UnityEngine;
using System.Collections.Generic;

public class SunRayLayer : MonoBehaviour {
	private SunRay[] sunRays;
	
	public static SunRayLayer Create () {
		GameObject go = new GameObject("Sun Rays");
		SunRayLayer sunRayLayer = go.AddComponent<SunRayLayer>();
		return sunRayLayer;
	}
	
	public void BuildSunRays (UIAtlas atlas, UISpriteData[] sprites, Track track, int seed) {
		// Seeding Unity's global generator makes the same seed and track give the same layout. It
		// also reseeds the generator for all other code.
		Random.seed = seed;
		float minHeightOverTrack = 9f;
		float maxHeightOverTrack = 20f;
		float minZ = 10f;
		float maxZ = -50f;
		float minX = 8f;
		float maxX = 50f;
		float minAlpha = 0.1f;
		float maxAlpha = 0.75f;
		float scale = 0.09f;
		float minWScale = 0.085f;
		float maxWScale = 0.21f;
		float minZDifference = 5f;
		
		Quaternion rot = Quaternion.Euler(0f, 0f, -45f);
		float x = 0f;
		float z = 0f;
		int clumpSize = 0;
		Transform transform = this.transform;
		Material material = new Material(GameResources.LoadMaterial("Materials/Additive No Depth Test"));
		
		List<SunRay> sunRaysList = new List<SunRay>();
		
		while (x < track.actualLength) {
			// A clump takes at most two short steps of 1 to 5 in a row, each with a 35% chance. A
			// long step of 8 to 50 ends the clump.
			if (clumpSize < 2 && Random.value < 0.35f) {
				x += Random.Range(1f, 5f);
				clumpSize++;
			} else {
				x += Random.Range(minX, maxX);
				clumpSize = 0;
			}
			
			float y = Random.Range(minHeightOverTrack, maxHeightOverTrack) + track.GetHeightAt((int)(x / track.scale.x));
			float rZ = Random.Range(minZ, maxZ);
			if (clumpSize > 0) {
				// Within a clump, the depth is redrawn until it differs by at least 5 from the
				// previous ray's depth.
				while (Mathf.Abs(rZ - z) < minZDifference) {
					rZ = Random.Range(minZ, maxZ);
				}
			}
			UISpriteData spriteData = sprites[Random.Range(0, sprites.Length)];
			
			SunRay sunRay = SunRay.Create(atlas, spriteData, new Vector3(x, y, rZ), material);
			sunRay.alpha = Random.Range(minAlpha, maxAlpha);
			sunRay.alphaProgress = Random.Range(0f, 1f);
			// Fade speed is 0.125 to 0.5 cycles per second, so 2 to 8 seconds per loop. Sway speed
			// below is 0.01 to 0.04, so 25 to 100 seconds per loop.
			sunRay.alphaProgressSpeed = Random.Range(0.25f, 1f) * 0.5f;
			sunRay.xProgress = Random.Range(0f, 1f);
			sunRay.xProgressSpeed = Random.Range(0.25f, 1f) * 0.04f;
			
			sunRay.spriteTransform.parent = transform;
			sunRay.spriteTransform.localRotation = rot;
			Vector2 size = sunRay.sprite.size;
			size.x *= scale * Random.Range(minWScale, maxWScale);
			size.y *= scale;
			sunRay.sprite.size = size;
			
			// A zero-step update applies the starting alpha and position before the first frame.
			sunRay.UpdateSunRay(0f);
			z = rZ;
			
			sunRaysList.Add(sunRay);
		}
		
		sunRays = sunRaysList.ToArray();
	}
	
	void Update () {
		for (int i = 0; i < sunRays.Length; i++) {
			SunRay sunRay = sunRays[i]; 
			// Rays off screen are not advanced, and they resume from their old phase when seen
			// again.
			if (sunRay.spriteRenderer.isVisible) {
				sunRay.UpdateSunRay(Time.deltaTime);
			}
		}
	}
}
