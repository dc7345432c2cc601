/*
 * Spreads sprite decorations along a track at jittered spacing, skipping spots whose ground height
 * is out of range or too uneven. In endless mode, once the cursor passes the first lap, the first
 * lap's doodads are repeated one lap length further on for each following lap until the lap count
 * is reached. After that, fresh generation resumes. Every sprite shares the material set up on the
 * first one, and the layer is statically batched at the end. numDoodads is an instance field, so
 * counts carry over if setup runs twice on one layer.
 */
using UnityEngine;

public class TrackDoodadLayer : MonoBehaviour
{
	protected float xStart;
	protected float xSpacing;
	protected string descName;

	protected GameObject node;
	protected int numDoodads;

	public class TrackDoodadDescriptor
	{
		public float angle;
		public UISpriteData sprite;
		public float size;
		public Vector2 anchor;

		public TrackDoodadDescriptor() : this( null, 0f, 10f, new Vector2( 0.5f, 0.5f))
		{
		}

		public TrackDoodadDescriptor( UISpriteData sprite, float angle, float size, Vector2 anchor)
		{
			this.sprite = sprite;
			this.angle = angle;
			this.size = size;
			this.anchor = anchor;
		}
	}

	public class TrackDoodadLayerDescriptor
	{
		public string name;
		public TrackDoodadDescriptor[] doodadDescriptors;
		public UIAtlas atlas;
		public float xStart;
		public float xEnd;
		public float xSpacing;
		public float xVariation;
		public float zMin;
		public float zMax;
		public float yMin;
		public float yMax;
		public float scaleMin;
		public float scaleMax;
		// Height constraints. Doodad will not spawn if track height at pos is not [trackMin, trackMax].
		public float trackMinHeight;
		public float trackMaxHeight;
		public float trackMaxHeightDiff;
		public int trackHeightDiffChecks;
		public bool yRelativeToTrack;
		public float xAngle;

		public TrackDoodadLayerDescriptor()
		{
			doodadDescriptors = null;
			atlas = null;
			xStart = 0.0f;
			xEnd = 0.0f;
			xSpacing = 30.0f;
			xVariation = 5.0f;
			zMin = 0.0f;
			zMax = 0.0f;
			yMin = 0.0f;
			yMax = 0.0f;
			scaleMin = 1.0f;
			scaleMax = 1.0f;
			trackMinHeight = float.MinValue;
			trackMaxHeight = float.MaxValue;
			trackMaxHeightDiff = float.MaxValue;
			trackHeightDiffChecks = 0;
			yRelativeToTrack = true;
			xAngle = 0.0f;
		}
	}

	protected class TrackDoodad
	{
		public UISpriteData sprite;
		public Vector3 pos;
		public Color color;
		public float scale;
		public int type;
	}

	/// <summary>
	/// Checks trackHeightDiffChecks columns around xPos against yPos, at offsets from -steps/2 to
	/// steps-1-steps/2: 5 gives -2..2 and 4 gives -2..1. Any column farther than trackMaxHeightDiff
	/// fails the check.
	/// </summary>
	private bool IsWithinHeightDiff(TrackDoodadLayerDescriptor desc, Track track, float xPos, float yPos)
	{
		int steps = desc.trackHeightDiffChecks;

		// No steps: Always within height diff.
		if (steps == 0)
		{
			return true;
		}

		int column = track.GetColumn(xPos);

		for (int i = 0; i < steps; ++i)
		{
			int pointsToSide = i - steps / 2;
			int stepColumn = column + pointsToSide;
			float stepHeight = track.GetHeightAt(stepColumn);
			float diff = Mathf.Abs(stepHeight - yPos);

			if (diff > desc.trackMaxHeightDiff)
			{
				return false;
			}
		}

		return true;
	}

	public void SetupTrackDoodadLayer( TrackDoodadLayerDescriptor desc, Track track, int randomSeed, bool endlessMode, GameRenderQueue renderPriority, string shaderName)
	{
		Shader shader = Shader.Find( shaderName);

		descName = desc.name;
		Random.seed = randomSeed;

		float trackLength = track.actualLength - track.startLapPosition;

		// One slot per nominal spacing step, so 300 units at 30 gives 10. Skipped spots still use
		// up a pass, so at most this many doodads are placed, mirrored ones included.
		int maxDoodads = Mathf.CeilToInt( trackLength / desc.xSpacing);

		TrackDoodad[] doodads = new TrackDoodad[ maxDoodads];

		xStart = track.startLapPosition + desc.xStart + Random.Range( 0.0f, desc.xSpacing);
		xSpacing = desc.xSpacing;

		float lapLength = track.lapLength + track.lapPadding;
		float endlessLapPosition = track.startLapPosition + lapLength;

		bool endlessMirrored = false;
		int endlessMirrorFirstIndex = 0;
		int endlessLap = 0;
		float mirroredX = xStart;
		float totalXVariation = 0.0f;
		Material nearMaterial = null;

		for (int i = 0; i < maxDoodads; ++i)
		{
			doodads[i] = new TrackDoodad();

			if (endlessMirrored)
			{
				// from sits exactly one first-lap count earlier: with 4 first-lap doodads, slot 4
				// copies slot 0 and slot 5 copies slot 1. Each completed block of that size counts
				// as one more lap.
				TrackDoodad from = doodads[ numDoodads - endlessMirrorFirstIndex];
				TrackDoodad to = doodads[ numDoodads++];

				to.sprite = from.sprite;
				to.pos = from.pos;
				to.color = from.color;
				to.scale = from.scale;
				to.type = from.type;
				to.pos.x += lapLength;

				TrackDoodadDescriptor toType = desc.doodadDescriptors[ to.type];
				float toRatio = (float) to.sprite.height / to.sprite.width;
				Sprite toSpr = Sprite.Create( desc.atlas, to.sprite);
				toSpr.renderer.sharedMaterial = nearMaterial;
				toSpr.anchorPoint = Vector2.zero;
				toSpr.transform.parent = transform;
				toSpr.transform.position = to.pos;
				toSpr.size = new Vector2( to.scale * toType.size, to.scale * toType.size * toRatio);
				toSpr.ReMesh();

				if (numDoodads % endlessMirrorFirstIndex == 0)
				{
					++endlessLap;
					// Mirroring ends after numLaps laps, and generation resumes from the last
					// copy's x.
					if (endlessLap == track.numLaps)
					{
						endlessMirrored = false;
						mirroredX = to.pos.x;
					}
				}
			}
			else
			{
				float heightAt = track.GetInterpolatedHeightAt( mirroredX);
				// Out-of-range or uneven ground skips placement, but the cursor still advances.
				bool skip = heightAt < desc.trackMinHeight || heightAt > desc.trackMaxHeight || !IsWithinHeightDiff(desc, track, mirroredX, heightAt);

				if (!skip)
				{
					TrackDoodad doodad = doodads[ numDoodads];

					doodad.pos.x = mirroredX;
					doodad.pos.y = Random.Range( desc.yMin, desc.yMax);
					doodad.pos.z = Random.Range( desc.zMin, desc.zMax);

					if (desc.yRelativeToTrack)
						doodad.pos.y += heightAt;
					
					doodad.scale = Random.Range( desc.scaleMin, desc.scaleMax);
					doodad.color = Color.white;

					doodad.type = Random.Range( 0, desc.doodadDescriptors.Length);
					TrackDoodadDescriptor type = desc.doodadDescriptors[ doodad.type];
					doodad.sprite = type.sprite;

					// Size keeps the sprite's aspect, so a 64x128 sprite with size 10 at scale 1
					// becomes 10 by 20.
					float ratio = (float) doodad.sprite.height / doodad.sprite.width;
					float sizeX = doodad.scale * type.size;
					float sizeY = doodad.scale * type.size * ratio;

					Sprite spr = Sprite.Create( desc.atlas, doodad.sprite);

					// The first sprite's material gets the shader and render queue, and every
					// later sprite reuses it.
					if (numDoodads == 0)
					{
						spr.renderer.sharedMaterial.shader = shader;
						spr.renderer.sharedMaterial.renderQueue = (int) renderPriority;
						nearMaterial = spr.renderer.sharedMaterial;
					}
					else
					{
						spr.renderer.sharedMaterial = nearMaterial;
					}

					spr.anchorPoint = Vector2.zero;
					spr.transform.parent = transform;
					spr.transform.position = doodad.pos;
					spr.size = new Vector2( sizeX, sizeY);
					spr.ReMesh();

					++numDoodads;
				}
			}

			if (!endlessMirrored)
			{
				float xVariation = Random.Range(-desc.xVariation, desc.xVariation);

				// accumulate slight correlation to previous doodad's relative offset
				xVariation += Random.Range(0, totalXVariation * 0.25f);
				// totalXVariation holds minus the sum of offsets so far, so after short gaps the
				// extra term pushes forward and the cursor does not drift far.
				totalXVariation -= xVariation;

				mirroredX += (desc.xSpacing + xVariation) * Platform.device.doodadSpacingMultiplier;

				// Fires once, when the first lap is passed. Mirroring starts only if something was
				// placed, so the modulo on endlessMirrorFirstIndex never divides by zero;
				// endlessLap becomes 1 either way.
				if (endlessMode && endlessLap == 0 && mirroredX > endlessLapPosition)
				{
					endlessMirrored = numDoodads > 0;
					endlessMirrorFirstIndex = numDoodads;
					++endlessLap;
				}
			}
			// An xEnd of 0 or less means no end limit.
			if (desc.xEnd > 0.0f && mirroredX > desc.xEnd)
			{
				break;
			}
		}

		StaticBatchingUtility.Combine( gameObject);
	}
}
