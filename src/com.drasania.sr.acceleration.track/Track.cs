/*
 * Holds a track's height profile, indexed by column along x, and answers geometry queries on it.
 * LoadFile must run first: it builds the HeightMap from the track data extended for laps, sets the
 * scale, derives the lap, start, middle and finish positions, and builds one Plane2 per gap
 * between columns. SetupLighting needs those planes to bake one colour per column. Queries turn an
 * x position into a column by dividing by scale.x.
 */
using UnityEngine;
using System;

public abstract class Track : MonoBehaviour {
	private const int NO_MIDDLE_LINE = -1;
	private const int MAX_TRACK_SIZE_Z = 20;
	
	// hack to get fast access to pFTrack struct from PhysicsTrack cpp
	[NonSerialized]
	public IntPtr physicsPtr;

	public Bounds driveAreaBounds;
	protected Vector3[] driveAreaVertices;
	protected Vector2[] driveAreaTexCoords;
	protected Color[] driveAreaColors;
	protected int[] driveAreaIndices;
	protected int[] driveAreaIndicesTriangleStrip; // used for smoothness
	
	public Vector3 scale { get; protected set; }

	private int xsize;
	private int zSize;
	private int startExtent;
	private int endExtent;
	protected int padding; 	// the x distance between the end of one lap and the start of the next lap.
	private Plane2[] planes;
	
	private Color32[] lightColors;
	
	public int numLaps { get; private set; }
	
	public float lapLength { get; private set; }
	public float lapPadding { get; private set; }
	public float actualLength { get; private set; }
	public float startLapPosition { get; private set; }	// position relative to the track where the the game 'starts'
	public float finishLinePosition { get; private set; }
	public float middleLinePosition  { get; private set; }	// used for creating UI for multi-lap tracks to display a visual cure

	public HeightMap hmap {
		get; private set;
	}
	
	public bool hasMiddleLine {
		get { return middleLinePosition != NO_MIDDLE_LINE; }
	}
	
	public float driveAreaWidth { get { return scale.z * 50f; } }
	
	/// <summary>
	/// LoadFile adds these to the first columns' heights. The int.MaxValue entry sets column 0 to
	/// int.MaxValue instead.
	/// </summary>
	protected int[] leftSideWall = new int[] {int.MaxValue, 200, 100, 50};
	
	public virtual void LoadFile(MutableDictionary environmentInfo, TrackData data, int laps, bool endlessMode) {
		hmap = new HeightMap();
		
		scale = new Vector3(1.8f, 0.025f, 0.7f);
		
		numLaps = laps;
		
		int track0size = data.heights.Length;
		hmap.SetHeightData(data.heights, track0size , 1);
		startExtent = 23;
		endExtent = 800;
		padding = 10;
		hmap.ExtendHeightMap(startExtent, numLaps, padding, endExtent);
		for (int i = 0; i < leftSideWall.Length; i++) {
			if (leftSideWall[i] < int.MaxValue) {
				hmap.heightData[i] += leftSideWall[i];
			} else {
				hmap.heightData[i] = int.MaxValue;
			}
		}
		hmap.stepScale = scale;
		
		xsize = hmap.xsize;
		// The number of gaps is the column count minus one: 501 heights give 500 gaps, which is a
		// 900-unit lap at scale.x 1.8.
		lapLength = scale.x * (track0size - 1);
		lapPadding = scale.x * hmap.padding;
		// 23 columns times 1.8 puts the start at 41.4.
		startLapPosition = startExtent * scale.x;
		actualLength = (xsize - 1) * scale.x;

		// The last 800 columns (1440 units) follow the finish, less half the lap padding. With an
		// hmap.padding of 10, lapPadding is 18 and the finish sits 1431 units before the end.
		finishLinePosition = actualLength - (scale.x * endExtent - lapPadding / 2.0f);

		// With a 900-unit lap and 18 units of padding, the middle line is at 909. NO_MIDDLE_LINE
		// (-1) marks a single-lap track.
		if (numLaps > 1)
			middleLinePosition = lapLength + lapPadding / 2.0f;
		else
			middleLinePosition = NO_MIDDLE_LINE;

		BuildPlanes();
	}
	
	public void SetupLighting(TrackLight trackLight) {
		Light light = trackLight.light;
		// The light's back vector points toward the light, so a surface facing the light gives a
		// positive dot product below.
		Vector3 lightDirection = trackLight.transform.localRotation * Vector3.back;
		Color lightColor = light.color;
		Color ambientColor = trackLight.ambientLight;
		lightColors = new Color32[hmap.xsize];
		Vector3 prevNormal = Vector3.zero;
		// Each column's normal averages the planes on both sides of it; column 0 uses only its own
		// plane. It is shaded as ambient plus clamped diffuse, and the conversion to Color32
		// clamps each channel to 0..1.
		for (int i = 0; i < hmap.xsize - 1; i++) {
			Vector3 normal = planes[i].normal;
			Vector3 n = (prevNormal + normal).normalized;
			float t = Mathf.Max(0f, Vector3.Dot(n, lightDirection));
			Color color = ambientColor + lightColor * t * light.intensity;
			color.a = 1f;
			lightColors[i] = color;
			prevNormal = normal;
		}
		// The last column has no plane of its own, so it copies its neighbour's colour.
		lightColors[hmap.xsize - 1] = lightColors[hmap.xsize - 2];
	}
	
	/// <summary>
	/// Handles one column of a flat-run scan and carries the scan state in the ref arguments. A
	/// height jump above maxHeightDiffPerColumn from the previous column restarts the run.
	/// Otherwise the count grows and startHeight keeps the highest height seen. Returns the column
	/// where the count reaches cols, else -1.
	/// </summary>
	private int FindFlatSurfaceKernel(Vector3 stepScale, int cols, int column, ref int sufficientlyFlat, float maxHeightDiffPerColumn, ref float previousHeight, ref float startHeight)
	{
		float currentRealHeight = hmap.GetTrueHeightAtPoint(column, 0) * stepScale.y;
		float heightDiff = Mathf.Abs(currentRealHeight - previousHeight);
		if (heightDiff > maxHeightDiffPerColumn)
		{
			DebugDrawColumn(column, Color.black);
			// If the track is too bumpy, then we start again
			sufficientlyFlat = 0;
			startHeight = -1e+06f;
		}
		else
		{
			// The first column has no meaningful height diff, so we use the previous height instead
			if (sufficientlyFlat == 0)
				startHeight = Mathf.Max(startHeight, previousHeight);
			
			sufficientlyFlat++;
			startHeight = Mathf.Max(startHeight, GetHeightAt(column));
			DebugDrawColumn(column, Color.green);
			
			if (sufficientlyFlat >= cols)
			{
				// This is where we spawn
				DebugDrawColumn(column, Color.red);
				return column;
			}
		}

		previousHeight = currentRealHeight;
		return -1;
	}
	                                         
	/// <summary>
	/// Scans upward from curColumn to maxColumn - 2. previousHeight starts from minColumn's height,
	/// not curColumn's.
	/// </summary>
	private int FindGoodSpotForwards(Vector3 stepScale, int curColumn, int maxColumn, int minColumn, int cols, float maxHeightDiffPerColumn, out float startHeight)
	{
		float previousHeight = hmap.GetTrueHeightAtPoint(minColumn, 0) * stepScale.y;
		startHeight = -1e+06f;
		int sufficientlyFlat = 0;
		int result = -1;
		
		for (int c = curColumn; c < maxColumn - 1; c++)
		{
			result = FindFlatSurfaceKernel(stepScale, cols, c, ref sufficientlyFlat, maxHeightDiffPerColumn, ref previousHeight, ref startHeight);
			if (result >= 0)
				break;
		}
		
		// Shifts the hit back past the run: with cols 6, a run ending at column 120 returns 114,
		// one before its first column. No hit gives -1 - cols, which is still negative.
		return result - cols;
	}
	
	private int FindGoodSpotBackwards(Vector3 stepScale, int curColumn, int maxColumn, int minColumn, int cols, float maxHeightDiffPerColumn, out float startHeight)
	{
		float previousHeight = hmap.GetTrueHeightAtPoint(minColumn, 0) * stepScale.y;
		startHeight = -1e+06f;
		int sufficientlyFlat = 0;
		int result = -1;
		// When scanning downward, the hit is already the run's lowest column, so it is returned as
		// is.
		for (int c = curColumn; c > minColumn + 1; c--)
		{
			result = FindFlatSurfaceKernel(stepScale, cols, c, ref sufficientlyFlat, maxHeightDiffPerColumn, ref previousHeight, ref startHeight);
			if (result >= 0)
				break;
		}
		return result;
	}
	
	[System.Diagnostics.Conditional ("UNITY_EDITOR")]
	private void DebugDrawColumn(int curColumn, Color color)
	{
		var x = curColumn * hmap.stepScale.x;
	}
	
	/// <summary>
	/// Draws a 20-unit line along -z for 5 seconds when restart debug lines are enabled. Calls are
	/// dropped from builds without UNITY_EDITOR.
	/// </summary>
	[System.Diagnostics.Conditional ("UNITY_EDITOR")]
	private void DebugDrawColumn(int curColumn, Color color, float y)
	{
		if (DebugSettings.instance.drawRestartDebugLines) {
			var x = curColumn * hmap.stepScale.x;
			Vector3 start = new Vector3(x, y, 0);
			Debug.DrawLine(start, start + new Vector3(0, 0, -20), color, 5.0f);
			
		}
	}

	// magic rectangle search function - finds a flat rectangular area of a minimum area
	// that is minimum distance from supplied location and returns the position
	// of the flat area relative to the track. 
	// 
	// parameters
	// - currentPos - start pos in world space 
	// - flatLength - length of minimum flat space
	// - maxHeightDiff - max height difference allowed over flat length
	public Vector3 FindGoodResetSpot(float currentPos, float flatLength, float maxHeightDiff) {
		bool hitFinishLine = false;
		// Past the finish, the search only looks backward from just before it.
		if (currentPos > finishLinePosition) {
			currentPos = finishLinePosition - 1;
			hitFinishLine = true;
		}
		
		Vector3 stepScale = hmap.stepScale;
		int curColumn = (int)(currentPos / stepScale.x);
		int maxColumn = curColumn + 15;		const int kMinColumnBeforeFinishLine = 26;
		int minColumn = curColumn - 200;
		Vector3 ret = Vector3.zero;
		
		// These leave minColumn at 26 whatever curColumn is. So the backward scan stops at column
		// 28, and the fallback samples columns 26 to 33.
		minColumn = Mathf.Min(kMinColumnBeforeFinishLine, kMinColumnBeforeFinishLine);
		minColumn = Mathf.Min(minColumn, kMinColumnBeforeFinishLine);
		
		int result = -1;
		// For example, flatLength 9 gives 6 columns, and maxHeightDiff 0.6 then allows 0.1 per
		// column.
		int cols = (int)(flatLength / stepScale.x) + 1;
		float totalHeightDiff = maxHeightDiff;
		float maxHeightDiffPerColumn = totalHeightDiff / cols;
		float startHeight = 0;
		if (!hitFinishLine)
			result = FindGoodSpotForwards(stepScale, curColumn, maxColumn, minColumn, cols, maxHeightDiffPerColumn, out startHeight);

		if (result < 0){
			result = FindGoodSpotBackwards(stepScale, curColumn, maxColumn, minColumn, cols, maxHeightDiffPerColumn, out startHeight);
			}
		
		// When neither scan finds a flat run, the spot falls back to column 26 (x 46.8) at height
		// 0.3. That height is lowered by the local maximum only when the maximum is below -0.3.
		if (result < 0)
		{
			//reset to a point right before the finish line
			result = kMinColumnBeforeFinishLine;
			float maxHeight = GetHeightAt(minColumn);
			for (int c = 1; c < 8; c++) {
				maxHeight = Mathf.Max(maxHeight, GetHeightAt(minColumn + c));
			}
			startHeight = 0.3f;
			if (maxHeight + 0.3 < 0)
				startHeight += maxHeight;
		}
		ret.y = startHeight + 0.1f;
		ret.x = result * stepScale.x;

		return ret;
	}
	
	public int GetLapNumberFromPosition(float xPosition){
		if (middleLinePosition != NO_MIDDLE_LINE) {
			xPosition -= startLapPosition - lapPadding * 0.5f;
			if(xPosition < 0){
				return 1;
			}else{
				int lapNum = 1 + (int)(xPosition/(middleLinePosition + lapPadding * 0.5f));
				if(lapNum > numLaps){
					return numLaps;
				}
				return lapNum;	
			}
		}else{
			return 1;
		}
	}
	
	/// <summary>
	/// Returns 0 outside the map instead of indexing it.
	/// </summary>
	public float GetHeightAt(int xIndex) { //x is z in this case
		if (xIndex >= hmap.xsize || xIndex < 0)
			return 0;
		return hmap.GetTrueHeightAtPoint(xIndex, 0) * hmap.stepScale.y;
	}
	
	public void GetPointAt(int xIndex, out Vector2 point) {
		point.x = xIndex * scale.x;
		point.y = hmap.GetTrueHeightAtPoint(xIndex, 0) * hmap.stepScale.y;
	}
	
	public float GetHeightAtStartLine() {		
		return GetHeightAt(startExtent);
	}
	
	/// <summary>
	/// Interpolates linearly between neighbouring columns and returns 0 within one column of the
	/// end. For example, xPos 4.5 at scale.x 1.8 blends columns 2 and 3 half and half. scale.y
	/// equals hmap.stepScale.y once LoadFile has run.
	/// </summary>
	public float GetInterpolatedHeightAt(float xPos) {
		if (xPos + scale.x >= actualLength)
			return 0;
		int xi = GetColumn(xPos);
		int xi2 = xi + 1;
		if (xi < 0 || xi2 > xsize) {
			return 0;
		}
		float towards = (xPos - (xi * scale.x)) / scale.x;
		float height = hmap.GetTrueHeightAtPoint(xi, 0) * scale.y;
		float height2 = hmap.GetTrueHeightAtPoint(xi2, 0) * scale.y;
		return height + (height2 - height) * towards;
	}
	
	public int GetColumn(float xPos) {
		return (int)(xPos / scale.x);
	}
	
	public float FindLowestY() {
		int minY = hmap.FindLowestY();		
		return minY * scale.y;
	}
	
	/// <summary>
	/// The index is clamped, so positions off either end get the first or last plane.
	/// </summary>
	public Plane2 GetPlaneAt(float xPos) {
		int xi = (int)(xPos / scale.x);
		if (xi < 0)
			xi = 0;
		else if (xi > planes.Length - 1) {
			xi = planes.Length - 1;
		}
		return planes[xi];
	}
	
	private void BuildPlanes() {
		// There is one plane per gap between neighbouring columns, built from the raw height data.
		planes = new Plane2[hmap.xsize - 1];
		for (int j = 0; j < hmap.xsize - 1; j++) {
			Vector2 p0;
			Vector2 p1;
			p0.x = j * hmap.stepScale.x;
			p0.y = hmap.heightData[j] * hmap.stepScale.y;
			p1.x = (j + 1)* hmap.stepScale.x;
			p1.y = hmap.heightData[j + 1] * hmap.stepScale.y;
			planes[j].FromPoints(p0, p1);
		}
	}

	public Color32 GetLightColorAt(float xPos) {
		int xi = (int)(xPos / scale.x);
		if (xi < 0)
			xi = 0;
		else if (xi > lightColors.Length - 1) {
			xi = lightColors.Length - 1;
		}
		return lightColors[xi];
	}
	
	public void GetInterpolatedLightColorAt(float xPos, out Color32 ret) {
		GetInterpolatedLightColorAt(xPos, out ret, scale.x);
	}
	
	/// <summary>
	/// Outside the table, including past its end, this returns the first colour. Channels blend
	/// linearly and alpha comes from the lower column: red going from 100 to 200 at lerp 0.25 gives
	/// 125.
	/// </summary>
	public void GetInterpolatedLightColorAt(float xPos, out Color32 ret, float trackScaleX) {
		
		float floatIndex = xPos / trackScaleX;
		int curIndex = (int)floatIndex;
		
		if (curIndex < 0 || curIndex + 1 >= lightColors.Length) {
			ret = lightColors[0];
			return;
		}
		var lerp = floatIndex - curIndex;
		var color = lightColors[curIndex];
		var color_pos_plus1 = lightColors[curIndex + 1];
		ret.r = (byte)(color.r + (color_pos_plus1.r - color.r) * lerp);
		ret.g = (byte)(color.g + (color_pos_plus1.g - color.g) * lerp);
		ret.b = (byte)(color.b + (color_pos_plus1.b - color.b) * lerp);
		ret.a = color.a;
	}
}
