/*
 * Builds two static billboards along a track. The art comes from a jam-event atlas when the event
 * supplies both billboard sprites; otherwise it comes from the atlas for
 * SponsorSelector.currentSponsor. Each billboard is a main sprite with two peg sprites parented
 * under it. All of them share one material, so StaticBatchingUtility can merge the whole
 * "Billboards" object. The first billboard's x follows the screen aspect ratio and the second sits
 * past the finish line. Both are raised onto the track by sampling its height.
 */
using UnityEngine;
using System;
using Drasania.Net;

public class SponsorBillboard : MonoBehaviour
{
	private const float BillboardScale = 0.01f;
	
	public static void CreateBillboards(Track track, JamEvent evnt)
	{
		string billboardAtlasPath = null;
		JamEventManager mgr = MonoSingleton<TurboNet>.instance.jamEventManager;
		
		// Reseeds Unity's global generator from the clock, so the variety pick below, and any
		// later Random call, differs per run.
		UnityEngine.Random.seed = (int)DateTime.Now.Ticks;
		
		string normalSpriteName = null;
		string pegSpriteName = null;
		bool eventAtlasAvailable = false;
		UIAtlas atlas = null;
		
		if (evnt != null && evnt.exists)
		{
			atlas = mgr.GetAtlas(evnt);
			normalSpriteName = "jam_billboard";
			pegSpriteName = "jam_billboard_peg";
			
			if (atlas != null)
			{
				UISpriteData normSprite = atlas.GetSprite(normalSpriteName);
				UISpriteData pegSprite = atlas.GetSprite(pegSpriteName);
				// The event atlas is used only when both names resolve; a missing atlas or either
				// missing sprite falls back to the sponsor atlas.
				eventAtlasAvailable = (normSprite != null && pegSprite != null);
			}
		}
		
		if (!eventAtlasAvailable)
		{
			int numVarieties = 0;
			
			// Any sponsor value without a case here, including BrireRo and None, returns before
			// any GameObject is created.
			if (SponsorSelector.currentSponsor == Sponsor.LorleVan)
			{
				billboardAtlasPath = "Atlases/LorleVanBillboardAtlas";
				numVarieties = 2;
			}
			else if(SponsorSelector.currentSponsor == Sponsor.Gartavik)
			{
				billboardAtlasPath = "Atlases/GartavikBillboardAtlas";
				numVarieties = 1;
			}
			else if(SponsorSelector.currentSponsor == Sponsor.Selriro)
			{
				billboardAtlasPath = "Atlases/SelriroBillboardAtlas";
				numVarieties = 1;
			}
			else if(SponsorSelector.currentSponsor == Sponsor.JalteTor)
			{
				billboardAtlasPath = "Atlases/JalteTorBillboardAtlas";
				numVarieties = 1;
			}
			else if(SponsorSelector.currentSponsor == Sponsor.DalriVik)
			{
				billboardAtlasPath = "Atlases/DalriVikBillboardAtlas";
				numVarieties = 1;
			}
			else if(SponsorSelector.currentSponsor == Sponsor.Drasania)
			{
				billboardAtlasPath = "Atlases/DrasaniaBillboardAtlas";
				numVarieties = 1;
			}
			else if(SponsorSelector.currentSponsor == Sponsor.DalraVan)
			{
				billboardAtlasPath = "Atlases/quasaTorBillboardAtlas";
				numVarieties = 1;
			}
			else // no sponsor, don't create any billboards
			{
				return;
			}

			// Int Range excludes its upper bound: with 2 varieties this yields billboard_0 or
			// billboard_1, and with 1 it always yields billboard_0. Both billboards use the one
			// name picked here.
			normalSpriteName = "billboard_" + UnityEngine.Random.Range(0, numVarieties);
			pegSpriteName = "billboard_peg";
			atlas = GameResources.LoadAtlas(billboardAtlasPath);
		}
		
		GameObject gameObject = new GameObject("Billboards");
		atlas.SetTextureQuality();
		 
		float lo = 1.333333f; // 4:3
		float hi = 1.5f; // 3:2
		float t = Screen.width / (float)Screen.height;
		// Aspect ratio mapped to 0..1 between 4:3 and 3:2, clamped outside. 16:9 (about 1.78)
		// gives 1, so the billboard sits at 43.9. A ratio of about 1.417 gives 0.5, so it sits at
		// 43.15.
		float sample = Mathf.Clamp01( ( ( t ) - ( lo ) )  / ( ( hi ) - ( lo ) ) );
		
		float[] positions = new float[2] { Mathf.Lerp(42.4f, 43.9f, sample), track.finishLinePosition + 10f };
		
		float yOffset = 1.77f;
		Material material = null;
				
		Shader shader =  Shader.Find("Drasania/Alpha Blend");
		for (int i = 0; i < positions.Length; i++)
		{
			Sprite sprite = Sprite.Create(atlas, atlas.GetSprite(normalSpriteName));
			Sprite pegSpriteA = Sprite.Create(atlas, atlas.GetSprite(pegSpriteName));
			Sprite pegSpriteB = Sprite.Create(atlas, atlas.GetSprite(pegSpriteName));
			
			if (material == null)
			{
				// renderer.material clones the atlas's spriteMaterial on first access, so the
				// render queue and shader changes leave the atlas untouched; that one clone is
				// reused by every sprite.
				material = sprite.renderer.material;
				material.renderQueue = 2461;
				material.shader = shader;
			}
			
			// share material for batching
			sprite.renderer.sharedMaterial = material;
			pegSpriteA.renderer.sharedMaterial = material;
			pegSpriteB.renderer.sharedMaterial = material;
			
			sprite.anchorPoint.Set(0.0f, 0.0f);
			pegSpriteA.anchorPoint.Set(0.0f, 0.0f);
			pegSpriteB.anchorPoint.Set(0.0f, 0.0f);
			
			pegSpriteA.transform.localRotation = Quaternion.Euler(new Vector3(0.0f, 0.0f, -90.0f));
			pegSpriteB.transform.localRotation = Quaternion.Euler(new Vector3(0.0f, 0.0f, -90.0f));
		
			GameObjectTools.AddChild(sprite.transform, pegSpriteA.transform);
			GameObjectTools.AddChild(sprite.transform, pegSpriteB.transform);
		
			// Offsets are in the parent's unscaled units; after the 0.01 scale they sit 3.23 and
			// 7.87 world units along the billboard.
			pegSpriteA.transform.localPosition = new Vector3(323.0f, 1.0f, 0.0f);
			pegSpriteB.transform.localPosition = new Vector3(787.0f, 1.0f, 0.0f);
			
			sprite.transform.localPosition = new Vector3(positions[i], track.GetInterpolatedHeightAt(positions[i]) + yOffset, 0.0f);
			
			sprite.transform.localScale = new Vector3(BillboardScale, BillboardScale, BillboardScale);
		
			GameObjectTools.AddChild(gameObject.transform, sprite.transform);
		}
		
		// Runs after every sprite is parented, since only children present now are combined.
		StaticBatchingUtility.Combine(gameObject);
	}
}
