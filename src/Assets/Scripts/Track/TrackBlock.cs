/*
 * Scatters decorative box and cylinder meshes along a track's edge and batches them for rendering.
 * BuildBlocks prepares atlas-textured mesh copies in two Doodad size classes. It then walks a
 * cursor x along the track, placing runs of consecutive pieces wherever the ground's slope and
 * flatness suit a class. Each piece is built by Create twice, once for a near row and once for a
 * far row, each under its own root, and both roots are statically batched at the end.
 */
using System;
using System.Linq;
using UnityEngine;
using Random = UnityEngine.Random;

[RequireComponent(typeof(MeshRenderer))]
[RequireComponent(typeof(MeshFilter))]
public class TrackBlock : MonoBehaviour
{
	/// <summary>
	/// One size class of placeable mesh: its candidate meshes, the current pick, its half-width in
	/// world units and in heightmap points, and the slope and flatness limits a site must meet.
	/// </summary>
	private class Doodad
	{
		public Mesh	mesh;
		public float maxHeightDiff;
		public float extentX;
		public int	extentPoints;
		public Vector3 scale;
		/// <summary>
		/// Stored as a minimum normal y, since sin(90+a) equals cos(a): 60 gives 0.5 and 5 gives
		/// about 0.996, which for a unit normal admits slopes flatter than a degrees.
		/// </summary>
		public float maxAngle
		{
			set
			{
				minNormalY = Mathf.Sin( (90 + value) * Mathf.Deg2Rad );
			}
		}

		public bool IsAngleAllowed( Plane2 plane)
		{
			return plane.normal.y > minNormalY;
		}

		private float minNormalY;
		public System.Collections.Generic.List<Mesh> meshes = new System.Collections.Generic.List<Mesh>();
		public System.Collections.Generic.List<Mesh> sponsorMeshes = new System.Collections.Generic.List<Mesh>();

		/// <summary>
		/// Scale and extents are overwritten on each call, so the last mesh added sets the size
		/// used for every mesh in the class. For example, scale 0.7 and a bounds half-width of 1
		/// give extentX 0.7, and with a track x scale of 0.5 extentPoints is ceil(1.4) = 2.
		/// </summary>
		public void AddMesh( Track track,  Mesh mesh, float scale, bool sponsor)
		{
			if (sponsor)
				sponsorMeshes.Add( mesh);
			else
				meshes.Add( mesh);
			this.scale = new Vector3( scale, scale, scale);
			extentX = scale * mesh.bounds.extents.x;
			extentPoints = Mathf.CeilToInt( extentX / track.scale.x);

			this.mesh = mesh;
		}

		/// <summary>
		/// Sponsor meshes are picked only when asked for and present; otherwise the plain list must
		/// not be empty.
		/// </summary>
		public void SelectRandomMesh(bool useSponsors)
		{
			if (useSponsors && sponsorMeshes.Count > 0)
				 mesh = sponsorMeshes[Random.Range(0, sponsorMeshes.Count)];
			else
				mesh = meshes[Random.Range(0, meshes.Count)];
		}
	}

	public static void BuildBlocks( Track track, int seed)
	{
		UnityEngine.Object prefab = GameResources.LoadPrefab("Stadium/TrackBlock");
		Mesh boxMesh = GameResources.LoadMesh("Stadium/TrackBlockMesh");
		Mesh cylinderMesh = GameResources.LoadMesh("Stadium/TrackCylinderMesh");

		Doodad[] doodads = new Doodad[2];
		for (int i = 0; i < doodads.Length; ++i)
			doodads[i] = new Doodad();

		const float probability = 0.75f;
		const float forcePairProb = 0.5f;
		const float forceSinglesProb = 0.3f;
		const int minSkip = 1;
		const int maxSkip = 3;
		float zDepth = -track.driveAreaWidth + 1.0f;
		const float zDepthReverse = -1f;
		const int minPairs = 3;
		const int maxPairs = 12;
		doodads[1].maxHeightDiff = 0.85f;
		doodads[1].maxAngle = 60;
		doodads[0].maxHeightDiff = 0.1f;
		doodads[0].maxAngle = 5;

		UIAtlas atlas = GameResources.LoadAtlas("Atlases/stadium");
		atlas.SetTextureQuality();

		// Copies are needed because SetAtlasTexCoords rewrites UVs in place; two box copies let
		// red and blue point at different sprites.
		Mesh blueBlockMesh = UnityEngine.Object.Instantiate( boxMesh) as Mesh;
		Mesh redBlockMesh = UnityEngine.Object.Instantiate( boxMesh) as Mesh;
		Mesh tubeMesh = UnityEngine.Object.Instantiate( cylinderMesh) as Mesh;

		SetAtlasTexCoords( blueBlockMesh, "box_blue", atlas);
		SetAtlasTexCoords( redBlockMesh, "box_red", atlas);
		SetAtlasTexCoords( tubeMesh, "cylinder_blue", atlas);
		//                 [1] large                     [0] small
		doodads[1].AddMesh( track, blueBlockMesh, 0.7f, false);
		doodads[1].AddMesh( track, redBlockMesh, 0.7f, false);
		doodads[0].AddMesh( track, tubeMesh, 0.8f, false);

		// Sponsor variant picks use a time-based seed, and the caller's seed is set afterwards so
		// the layout itself repeats for the same seed.
		Random.seed = (int) System.DateTime.Now.Ticks;

		string sponsorTexturePrefix = null;
		int sponsorBox = 0;
		int sponsorCylinder = 0;

		if (SponsorSelector.currentSponsor ==  Sponsor.FlyRacing) {
			sponsorTexturePrefix = "fly_racing";
			sponsorBox = 2;
			sponsorCylinder = 2;

		} else if( SponsorSelector.currentSponsor == Sponsor.Suzuki) {
			sponsorTexturePrefix = "suzuki";
			sponsorBox = 1;
			sponsorCylinder = 1;

		} else if( SponsorSelector.currentSponsor == Sponsor.Drasania) {
			sponsorTexturePrefix = "drasania";
			sponsorBox = 1;
			sponsorCylinder = 1;

		} else if( SponsorSelector.currentSponsor == Sponsor.GoPro) {
			sponsorTexturePrefix = "gopro";
			sponsorBox = 1;
			sponsorCylinder = 1;

		} else if( SponsorSelector.currentSponsor == Sponsor.RacerX) {
			sponsorTexturePrefix = "racerx";
			sponsorBox = 1;
			sponsorCylinder = 1;

		} else if( SponsorSelector.currentSponsor == Sponsor.BrireRo) {
			sponsorTexturePrefix = "brirero";
			sponsorBox = 1;
			sponsorCylinder = 1;

		}
		else if( SponsorSelector.currentSponsor == Sponsor.Motosport) {
			sponsorTexturePrefix = "motosport";
			sponsorBox = 1;
			sponsorCylinder = 1;

		}

		// With a sponsor, one extra box and one extra cylinder go into the sponsor lists, using
		// variant 1 up to the count; a count of 2 picks suffix _v1 or _v2.
		if (sponsorTexturePrefix != null) {
			if (sponsorBox > 0) {
				Mesh sponsorMesh = UnityEngine.Object.Instantiate(boxMesh) as Mesh;
				int sponsorI = 1 + Random.Range(0, sponsorBox);
				SetAtlasTexCoords(sponsorMesh, sponsorTexturePrefix + "_box_v" + sponsorI, atlas);

				doodads[1].AddMesh(track, sponsorMesh, 0.7f, true);
			}
			if (sponsorCylinder > 0) {
				Mesh sponsorMesh = UnityEngine.Object.Instantiate(cylinderMesh) as Mesh;
				int sponsorI = 1 + Random.Range(0, sponsorCylinder);
				SetAtlasTexCoords(sponsorMesh, sponsorTexturePrefix + "_cylinder_v" + sponsorI, atlas);

				doodads[0].AddMesh(track, sponsorMesh, 0.8f, true);
			}
		}

		Random.seed = seed;
		Plane2 plane = new Plane2();
		Vector2 pos = new Vector2();
		Vector2 slope = new Vector2();
		Vector2 point = new Vector2();
		TrackBlock block = null;
		TrackBlock block2 = null;

		GameObject batchRootNear = new GameObject("BatchRoot Near");
		batchRootNear.transform.parent = track.transform;
		batchRootNear.transform.localScale = Vector3.one;

		GameObject batchRootFar = new GameObject("BatchRoot Far");
		batchRootFar.transform.parent = track.transform;
		batchRootFar.transform.localScale = Vector3.one;

		System.Collections.Generic.List<GameObject> nearCombinedBatches = new System.Collections.Generic.List<GameObject>();
		System.Collections.Generic.List<GameObject> farCombinedBatches = new System.Collections.Generic.List<GameObject>();

		// The prefab's shared material itself is changed and used for the near row; the far row
		// gets a copy with a much lower render queue, so it draws well before the near row.
		Material nearMaterial = ((prefab as GameObject).renderer as MeshRenderer).sharedMaterial;
		nearMaterial.renderQueue = 3035;
		nearMaterial.mainTexture = atlas.texture;
		Material farMaterial = new Material(nearMaterial);
		farMaterial.renderQueue = 2459;
		farMaterial.mainTexture = atlas.texture;

		for (int i = 0;i < doodads.Length; ++i)
			doodads[i].SelectRandomMesh( true);

		// Integer Random.Range excludes the maximum, so the first run has 7 or 8 pieces; later
		// runs draw 3 to 12.
		int numPairs = Random.Range( 7, 9);
		int pairsLeft = numPairs;
		float x = 10.0f;
		while (x < track.actualLength)
		{
			if (pairsLeft > 0)
			{
				bool sub1Generated = false;

				for (int sub1 = 0; sub1 < doodads.Length; ++sub1)
				{
					// The small cylinder is only tried at the start, middle or end of a run. For 7
					// or more pieces that means pairsLeft equal to numPairs, (numPairs+1)/2 or 1
					// (8 gives 8, 4 and 1); for 5 or 6, only the first or last; never for shorter
					// runs. Even then it is tried only with a 30% chance; otherwise the large box
					// is tried.
					if ( sub1 == 0)
					{
						if ( numPairs >= 7)
						{
							 if(pairsLeft != numPairs && pairsLeft != (numPairs + 1) / 2 && pairsLeft != 1) {
								continue;
							}
						}
						else if ( numPairs >= 5)
						{
							if(pairsLeft != numPairs && pairsLeft != 1) {
								continue;
							}
						}
						else
							continue;

						if ( UnityEngine.Random.value > forceSinglesProb)
							continue;
					}

					// pos.x is the piece's centre, half a width past the cursor.
					pos.x = x + doodads[sub1].extentX;

					if (pos.x > track.actualLength)
						break;

					pos.y = track.GetInterpolatedHeightAt( pos.x);
					plane = track.GetPlaneAt( pos.x);
					if (!doodads[sub1].IsAngleAllowed( plane))
						continue;

					// Samples 2*extentPoints+1 heightmap columns around the cursor's column,
					// skipping columns outside the map, and rejects the site at the first point
					// farther from the plane than the class allows.
					int col1 = Mathf.RoundToInt( x / track.scale.x) - doodads[sub1].extentPoints;
					int col2 = col1 + 2 * doodads[sub1].extentPoints;
					float maxHeightDiff = 0.0f;
					bool heightError = false;
					for (int i = col1; i <= col2; ++i)
					{
						if (i < 0 || i >= track.hmap.xsize)
							continue;
						track.GetPointAt( i, out point);
						float diff = Mathf.Abs( plane.Distance( point));
						if (diff > maxHeightDiff)
						{
							maxHeightDiff = diff;
							if ( diff > doodads[sub1].maxHeightDiff)
							{
								heightError = true;
								break;
							}
						}
					}

					if (heightError)
						continue;

					// (normal.y, -normal.x) runs perpendicular to the normal, so pieces tilt with
					// the ground.
					slope.Set( plane.normal.y, -plane.normal.x);

					Quaternion rotation = Drasania.Math.ToRotation( slope);
					block = TrackBlock.Create( prefab, ref doodads[sub1], new Vector3( pos.x, pos.y, zDepth),  rotation, batchRootNear, atlas);
					block2 = TrackBlock.Create( prefab, ref doodads[sub1], new Vector3( pos.x, pos.y, zDepthReverse), rotation, batchRootFar, atlas);

					block.renderer.sharedMaterial = nearMaterial;
					block2.renderer.sharedMaterial = farMaterial;

					// The cursor moves to the piece's right edge and the class loop stops, so each
					// pass places at most one piece.
					x = pos.x + doodads[sub1].extentX;
					sub1Generated = true;
					break;
				}

				if ( sub1Generated)
				{
					x += probability;
					--pairsLeft;

					nearCombinedBatches.Add( block.gameObject);
					farCombinedBatches.Add( block2.gameObject);
				}
				else
				{
					// A failed placement ends the run at once. If exactly one piece had been
					// placed, that lone piece is removed half the time; block and block2 still
					// reference it.
					if (pairsLeft == numPairs - 1 && UnityEngine.Random.value > forcePairProb)
					{
						// Destroy single if was not standard pair.
						UnityEngine.Object.DestroyImmediate(block.gameObject);
						UnityEngine.Object.DestroyImmediate(block2.gameObject);
					}
					pairsLeft = 0;
				}
			}
			else
			{
				// Runs that start between 20 units before and 80 units after the finish line use
				// sponsor meshes.
				bool useSponsorsNow = x > track.finishLinePosition - 20.0f && x < track.finishLinePosition + 80.0f;

				for (int sub1 = 0; sub1 < doodads.Length; ++sub1)
					doodads[sub1].SelectRandomMesh(useSponsorsNow);

				numPairs = Random.Range( minPairs, maxPairs + 1);
				pairsLeft = numPairs;
				// The gap is one to three large-piece widths plus 0.75; extentX 0.7 and a roll of
				// 2 give 2*2*0.7+0.75 = 3.55.
				x += Random.Range( minSkip, maxSkip + 1) * 2 * doodads[1].extentX + probability;
			}
		}

		StaticBatchingUtility.Combine(batchRootNear);
		StaticBatchingUtility.Combine(batchRootFar);
	}

	/// <summary>
	/// Remaps the mesh's 0..1 UVs into the sprite's rectangle in atlas texture space; a rectangle
	/// at x 0.5 with width 0.25 sends u 1 to 0.75. Mesh.uv returns a copy, so the edited array must
	/// be assigned back.
	/// </summary>
	private static void SetAtlasTexCoords( Mesh mesh, string texture, UIAtlas atlas)
	{
		UISpriteData sprite = atlas.GetSprite( texture);
		Rect r = new Rect( sprite.x, sprite.y, sprite.width, sprite.height);
		r = NGUIMath.ConvertToTexCoords( r, atlas.texture.width, atlas.texture.height);

		Vector2[] uv = mesh.uv;

		for (int i = 0; i < uv.Length; ++i)
		{
			Vector2 uv2 = uv[i];
			uv2.x = r.x + uv2.x * r.width;
			uv2.y = r.y + uv2.y * r.height;
			uv[i] = uv2;
		}

		mesh.uv = uv;
	}

	/// <summary>
	/// Gives the new instance the class's currently selected mesh and parents it before setting the
	/// local transform, so position, rotation and scale are relative to root.
	/// </summary>
	private static TrackBlock Create(UnityEngine.Object prefab, ref Doodad doodad, Vector3 pos, Quaternion rot, GameObject root, UIAtlas atlas)
	{
		GameObject cube = UnityEngine.Object.Instantiate( prefab) as GameObject;
		cube.name = prefab.name;

		MeshFilter filter = cube.GetComponent<MeshFilter>();
		filter.mesh = doodad.mesh;

		TrackBlock block = cube.GetComponent<TrackBlock>();
		Transform t = block.transform;
		t.parent = root.transform;
		t.localPosition = pos;
		t.localRotation = rot;
		t.localScale = doodad.scale;

		cube.isStatic = true;

		return block;
	}
}
