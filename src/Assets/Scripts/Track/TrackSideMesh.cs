using UnityEngine;
using CameraExtensionMethods;
using System.Diagnostics;
using Debug = UnityEngine.Debug;


[RequireComponent(typeof(MeshRenderer)), RequireComponent(typeof(MeshFilter))]
public class TrackSideMesh : MonoBehaviour
{	
	UIAtlas atlas;
	[SerializeField] Material skirtBaseMaterial;
	Track track;
	Mesh mesh;
	int[] m_indices;
	Vector3[] m_vertices;
	int[] m_visibleIndices;
	int firstStrip = 0;
	int lastStrip = 0;
	Transform cameraTransform;
	float halfCameraWidth;
	const int bufferChunks = 10; // Number of chunks to buffer when culling (we'll keep this number of extra chunks off screen at all times)

	void Update() 
	{
		// SetCameraViewSize must have run first, because culling reads cameraTransform and
		// halfCameraWidth.
		UpdateCulling();
	}

 	void UpdateCulling() 
	{			
		float cameraPosX = cameraTransform.position.x;
		float cullingBuffer = 3;	// We add/remove chunks when they are a little outside of the actually visible range (to avoid aggressive highlander like add/remove)
		// With no GameSystem instance the margin widens from 3 to 20 world units.
		if (!MonoSingleton<GameSystem>.hasInstance)
			cullingBuffer = 20;
		// Six indices per strip (two triangles). This matches GenerateTriangleStrip and the
		// per-column layout in BuildSkirtFollowingTrack.
		const int stride = 6;

		float leftXBoundary = cameraPosX - halfCameraWidth - cullingBuffer;
		float rightXBoundary = cameraPosX + halfCameraWidth + cullingBuffer;

		// Find the first highest strip that is greater than the bounding box
		int newFirstStrip = firstStrip;
		// Both searches start from last frame's result, so the cost grows with camera movement
		// rather than track length. They assume strip x grows with index order.
		while (newFirstStrip < m_indices.Length &&
				m_vertices[m_indices[newFirstStrip]].x < leftXBoundary)
		{
			newFirstStrip += stride;
		}
		if (newFirstStrip >= m_indices.Length)
			newFirstStrip = m_indices.Length - stride;	// If we went off the end of the array, reversed the last loop until we found a visible
		// Steps back until a strip starts at least 5 units left of the boundary, so a strip that
		// straddles the edge stays included.
		while (newFirstStrip >= 0 && m_vertices[m_indices[newFirstStrip]].x > leftXBoundary-5)
		{
			newFirstStrip -= stride;
		}
		if (newFirstStrip < 0)
			newFirstStrip = 0;
		else
		{
			// Round down to the start of the chunk
			newFirstStrip -= (newFirstStrip % (bufferChunks*stride));
		}

		// Find the last strip that is still visible
		int newLastStrip = lastStrip;
		while (newLastStrip >= 0 && m_vertices[m_indices[newLastStrip]].x > rightXBoundary)
		{
			newLastStrip -= stride;
		}
		if( newLastStrip < 0 )
			newLastStrip = 0;
		while (newLastStrip < m_indices.Length && m_vertices[m_indices[newLastStrip]].x < rightXBoundary)
		{
			newLastStrip += stride;
		}
		// Snaps up to the next multiple of 60, always adding at least one step. For example, 126
		// becomes 180 and 120 also becomes 180.
		newLastStrip = newLastStrip + bufferChunks*stride - (newLastStrip % (bufferChunks*stride));
		if (newLastStrip >= m_indices.Length)
			newLastStrip = m_indices.Length - stride;

		if (firstStrip != newFirstStrip || lastStrip != newLastStrip)
		{
			// The copy covers indices from newFirstStrip up to, but not including, newLastStrip.
			int lenInt = newLastStrip - newFirstStrip;
			// Allocating twice the needed size lets the visible range grow later without a new
			// array every frame.
			if (m_visibleIndices == null || lenInt > m_visibleIndices.Length )
				m_visibleIndices = new int[2 * lenInt];
             
			System.Array.Copy(m_indices, newFirstStrip, m_visibleIndices, 0, lenInt);
			// Unused tail entries become all-zero degenerate triangles, so the whole array can be
			// handed to the mesh unchanged.
			for( int i = lenInt; i < m_visibleIndices.Length; ++i )
				m_visibleIndices[i] = 0;
			mesh.triangles = m_visibleIndices;

			firstStrip = newFirstStrip;
			lastStrip = newLastStrip;
		}		
	}

	[Conditional("UNITY_EDITOR")]
	void OnDrawGizmosSelected()
	{
		if (mesh != null)
			Gizmos.DrawWireCube(transform.position + mesh.bounds.center, mesh.bounds.size);
	}

	[Conditional("UNITY_EDITOR")]
	void DrawCameraDebugLines(float cameraPosX)
	{
		if (DebugSettings.instance.drawCameraDebugLines )
		{
			Debug.DrawLine(new Vector3(cameraPosX - halfCameraWidth, track.GetInterpolatedHeightAt(cameraPosX - halfCameraWidth), transform.position.z), new Vector3(cameraPosX - halfCameraWidth, track.GetInterpolatedHeightAt(cameraPosX - halfCameraWidth) + 10, transform.position.z));
			Debug.DrawLine(new Vector3(cameraPosX + halfCameraWidth, track.GetInterpolatedHeightAt(cameraPosX + halfCameraWidth), transform.position.z), new Vector3(cameraPosX + halfCameraWidth, track.GetInterpolatedHeightAt(cameraPosX + halfCameraWidth) + 10, transform.position.z));
		}
	}

	public void SetCameraViewSize(Camera bikeCamera)
	{
		cameraTransform = bikeCamera.transform;
		// The width is measured at this mesh's depth relative to the camera, so nearer and farther
		// sides get different culling widths.
		float cameraWidth = bikeCamera.GetViewSizeAtDistance(transform.position.z - cameraTransform.position.z).x;		
		halfCameraWidth = cameraWidth / 2f;
		float cameraPosX = bikeCamera.transform.position.x;
	}

	/// <summary>
	/// Rebuilds the whole mesh from scratch. The same seed always picks the same sprite sequence
	/// for a given track.
	/// </summary>
	public void BuildSide(MutableDictionary environmentInfo, Track track, int seed, float atZ, float yOffset, float stretch, bool isSkirt, Color color, bool isNear)
	{
		atlas = GameResources.LoadAtlas("Atlases/" + (string)environmentInfo["environment"]);
		atlas.SetTextureQuality();
		this.track = track;
		// This reseeds Unity's global random generator, which also affects any later Random use
		// elsewhere.
		UnityEngine.Random.seed = seed;
		MutableDictionary allSides = (MutableDictionary)environmentInfo["trackSideSprites"];
		MutableDictionary.Array side;
		if (isNear)
			side = (MutableDictionary.Array)allSides["front"];
		else
			side = (MutableDictionary.Array)allSides["back"];
		UISpriteData[] spriteData = new UISpriteData[side.Count];
		for (int i = 0; i < spriteData.Length; i++)
			spriteData[i] = atlas.GetSprite((string)side[i]);

		// Skirt slices get zero UVs, so only the material colour shows.
		if (isSkirt)
		{
			renderer.material = skirtBaseMaterial;
			renderer.material.color = color;
		}
		else
			renderer.material = atlas.spriteMaterial;

		if (mesh == null)
		{
			var meshFilter = GetComponent<MeshFilter>();
			// MeshFilter.mesh hands back a per-object instance, so edits here do not touch a
			// shared asset.
			if (meshFilter != null)
				mesh = meshFilter.mesh;
		}

		// 0.012 world units per texel. For example, a 256-texel-wide sprite spans 3.072 units.
		Vector2 scaleFactor = new Vector2(0.012f,0.012f);
		var vertices = new System.Collections.Generic.List<Vector3>();
		var texCoords = new System.Collections.Generic.List<Vector2>();
		var indicesList = new System.Collections.Generic.List<int>();
		float cropAtZ = atZ;
		float atX = 0;
		// The tolerance is in texels, scaled like the sprites. For example, 50 becomes 0.6 units.
		float allowedHeightDiff = (float)environmentInfo["allowedTrackSideHightDiff"] * scaleFactor.y;
		int stripIndex = 0;
		// Sprites are laid end to end until the track length is covered, so the last one may
		// overhang actualLength. An empty sprite list builds no strips.
		while (atX < track.actualLength && spriteData.Length > 0)
		{
			UISpriteData sprite = spriteData[UnityEngine.Random.Range(0, spriteData.Length)];
			Vector2 textureSize = new Vector2(Platform.GetOriginalTextureSize(sprite.width) * scaleFactor.x, Platform.GetOriginalTextureSize(sprite.height) * scaleFactor.y);
			float remainingX = textureSize.x; // Remaining width that we can draw upon
			float currentSectionStart = track.GetInterpolatedHeightAt(atX);
			float currentSectionEnd = track.GetInterpolatedHeightAt(atX + remainingX);
			int firstColumn = track.GetColumn(atX) + 1;
			int lastColumn = track.GetColumn(atX+remainingX);
			float u = 0;
			bool lastWasFlat = true;
			Vector2 lastPoint = new Vector2(atX, currentSectionStart);
			// Heightmap columns inside the sprite's span are tested against the straight line from
			// the section start to the sprite's end. Where a point strays past the tolerance, the
			// sprite is split so it bends over the hill.
			for (int column = firstColumn; column <= lastColumn && column < track.hmap.xsize; column++)
			{
				Vector2 currentPoint;
				track.GetPointAt(column, out currentPoint);
				// The column's position as a fraction of what is left of the sprite. For example,
				// 1.5 units into 3 remaining gives 0.5.
				float deltaX = (currentPoint.x - atX) / remainingX;
				float heightDiff = currentPoint.y - Mathf.Lerp(currentSectionStart, currentSectionEnd, deltaX);
				if (Mathf.Abs(heightDiff) > allowedHeightDiff)
				{
					// A run of in-tolerance points is closed as its own straight quad first, so
					// the slope gets a separate quad.
					if (!lastWasFlat)
					{
						// End the flat section and start anew for the next section
						CreateSlice(yOffset, vertices, texCoords, cropAtZ, atX, currentSectionStart, sprite, textureSize, stretch, u, isSkirt);
						// u advances by the share of the sprite width used, so the texture runs on
						// without a seam across sections.
						u += (lastPoint.x - atX) / textureSize.x;
						CreateSlice(yOffset, vertices, texCoords, cropAtZ, lastPoint.x, lastPoint.y, sprite, textureSize, stretch, u, isSkirt);
						remainingX -= lastPoint.x - atX;
						atX = lastPoint.x;
						currentSectionStart = lastPoint.y;
						GenerateTriangleStrip(isSkirt, stripIndex++, indicesList);
					}
					// End the "to hill" section and start a new section
 					CreateSlice(yOffset, vertices, texCoords, cropAtZ, atX, currentSectionStart, sprite, textureSize, stretch, u, isSkirt);
					u += (currentPoint.x - atX) / textureSize.x;
					CreateSlice(yOffset, vertices, texCoords, cropAtZ, currentPoint.x, currentPoint.y, sprite, textureSize, stretch, u, isSkirt);
					remainingX -= currentPoint.x - atX;
					atX = currentPoint.x;
					currentSectionStart = currentPoint.y;
					GenerateTriangleStrip(isSkirt, stripIndex++, indicesList);
					lastWasFlat = true;
				}
				else {
					// Still flat, just save where we are in case we will end the current section here
					lastPoint.x = currentPoint.x;
					// The point is stored on the straight line, not at the terrain height, so the
					// flat quad stays straight.
					lastPoint.y = currentPoint.y - heightDiff;
					lastWasFlat = false;
				}

			}

			CreateSlice(yOffset, vertices, texCoords, cropAtZ, atX, currentSectionStart, sprite, textureSize, stretch, u, isSkirt);
			// The last section always ends at u = 1 and at the track height at the sprite's end.
			CreateSlice(yOffset, vertices, texCoords, cropAtZ, atX + remainingX, currentSectionEnd, sprite, textureSize, stretch, 1, isSkirt);
			atX += remainingX;
			GenerateTriangleStrip(isSkirt, stripIndex++, indicesList);
		}

		mesh.Clear();
		mesh.vertices = m_vertices = vertices.ToArray();
		mesh.uv = texCoords.ToArray();
		mesh.triangles = m_indices = indicesList.ToArray();
		// Bounds run from x = 0 to the end of the last sprite. They are set once, since culling
		// changes only triangles.
		mesh.bounds = new Bounds { size = new Vector3(atX, track.driveAreaBounds.size.y + 100f, 100f), center = new Vector3(atX / 2f, 0f, 0f) };
	}

	/// <summary>
	/// Each strip owns four vertices: a top/bottom pair from one slice and the next pair 2 later.
	/// For example, strip 3 gives 12,14,13 and 13,14,15. Both branches give the same indices
	/// because rightVertex is 0.
	/// </summary>
	void GenerateTriangleStrip(bool isSkirt, int stripIndex, System.Collections.Generic.List<int> indices)
	{
		const int rightVertex = 0;
		const int leftVertex = 2;

		int startIndex = stripIndex * leftVertex * 2;

		if (!isSkirt)
		{
			indices.Add(startIndex);
			indices.Add(startIndex + leftVertex);
			indices.Add(startIndex + 1);
			indices.Add(startIndex + 1);
			indices.Add(startIndex + leftVertex);
			indices.Add(startIndex + leftVertex + 1);
		}
		else {
			indices.Add(startIndex + rightVertex);
			indices.Add(startIndex + leftVertex + rightVertex);
			indices.Add(startIndex + rightVertex + 1);
			indices.Add(startIndex + rightVertex + 1);
			indices.Add(startIndex + leftVertex + rightVertex);
			indices.Add(startIndex + leftVertex + rightVertex + 1);
		}
	}

	/// <summary>
	/// Adds one vertex pair at x: top then bottom. A skirt pair runs from the track line down to an
	/// absolute y of -stretch.
	/// </summary>
	void CreateSlice(float yOffset,  System.Collections.Generic.List<Vector3> vertices, System.Collections.Generic.List<Vector2> texCoords, float z, float x, float y, UISpriteData sprite, Vector2 textureSize, float stretch, float uvPosX, bool isSkirt)
	{
		const float uvOffset = 1; // Shrink the crop a bit so less bleeding happens
		float yUp = y + yOffset + textureSize.y;
		float yDown = y + yOffset;
		if (isSkirt)
		{
			vertices.Add(new Vector3(x, yDown, z));
			texCoords.Add(new Vector2(0, 0));
			vertices.Add(new Vector3(x, -stretch, z));
			texCoords.Add(new Vector2(0, 0));
		}
		else {
			Rect coords = new Rect(sprite.x, sprite.y, sprite.width, sprite.height);
			// The atlas rect is in pixels. Width loses 1 pixel per side, while height shrinks by 5
			// with y unchanged, so that crop comes off one edge only.
			coords.x += uvOffset;	// Left and right are the same, so we can remove a bit of both, to avoid bleeding
			coords.width -= uvOffset * 2;
			coords.height -= uvOffset * 5;	// Top and bottom are obviously not, so try removing a lot more without the image visibly cropped

			Rect texRect = NGUIMath.ConvertToTexCoords(coords, atlas.texture.width, atlas.texture.height);

			vertices.Add(new Vector3(x, yUp, z));
			texCoords.Add(new Vector2(texRect.x + uvPosX * texRect.width, texRect.y + texRect.height));
			vertices.Add(new Vector3(x, yDown, z));
			texCoords.Add(new Vector2(texRect.x + uvPosX* texRect.width, texRect.y));
		}
	}
	#region Skirt - SkirtRenderer and friends
	/// <summary>
	/// One vertex pair per heightmap column at z = -driveAreaWidth, with two triangles per gap. For
	/// example, xsize 100 gives 200 vertices and 594 indices.
	/// </summary>
	public void BuildSkirtFollowingTrack(MutableDictionary environmentInfo, Track track, float stretch, Color color)
	{	
		renderer.material = skirtBaseMaterial;     
		renderer.material.color = color;

		if (mesh == null)
		{
			var meshFilter = GetComponent<MeshFilter>();
			if (meshFilter != null)
				mesh = meshFilter.mesh;
		}      
		
		int numVertices = 2*track.hmap.xsize;
		int numSections = 2*(track.hmap.xsize-1);
		m_vertices = new Vector3[numVertices];
		m_indices = new int[3*numSections];

		float skirtZ = -track.driveAreaWidth; 
		for (int i = 0; i < track.hmap.xsize-1; i++)
		{
			float x = track.scale.x*i;			
			float y = track.GetHeightAt(i);

			m_vertices[2*i  ].Set(x, y, skirtZ);
			// Set the lower vertex Stretch units down from the current position to create the skirt			
			m_vertices[2*i+1].Set(x, y-stretch, skirtZ);

			m_indices[6*i+0] = 2*i;		// Upper left
			m_indices[6*i+1] = 2*i+2;	// Upper right
			m_indices[6*i+2] = 2*i+1;	// Lower left
			m_indices[6*i+3] = 2*i+2;	// Upper right
			m_indices[6*i+4] = 2*i+3;	// Lower right
			m_indices[6*i+5] = 2*i+1;	// Lower left
		}
		// The last column only needs its two vertices, the triangles were added by the previous column.
		int lastVertex = track.hmap.xsize-1;
		float x2 = track.scale.x*(lastVertex);			
		float y2 = track.GetHeightAt(lastVertex);

		m_vertices[2*lastVertex  ].Set(x2, y2, skirtZ);
		// Set the lower vertex Stretch units down from the current position to create the skirt			
		m_vertices[2*lastVertex+1].Set(x2, y2-stretch, skirtZ);

		mesh.Clear();
		mesh.vertices = m_vertices;
		mesh.triangles = m_indices;
		// The width uses xsize columns, one spacing past the last vertex.
		mesh.bounds = new Bounds { size = new Vector3(track.scale.x*track.hmap.xsize, track.driveAreaBounds.size.y + 100f, 100f),
			center = new Vector3(track.scale.x*track.hmap.xsize/2f, 0f, 0f) };	// Bounds are never updated after setup, so this should be large enough
	}

	#endregion

}
