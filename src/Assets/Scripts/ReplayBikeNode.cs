/*
 * Builds one sprite per BikePart from a bike skin, or from a player's bike node whose skin it
 * reuses and whose material it copies. It then places every sprite each frame from a
 * BikePhysFrame's part positions and angles. LoadSkin fills bikeSprites in the order
 * Enum.GetValues yields BikePart values and puts null in the slots of disabled parts or omitted
 * rider parts. This lets lookups use (int)part as the index. Wheel spin builds up across
 * UpdateGraphics calls in the two angle fields, which BikeReset zeroes.
 */
using UnityEngine;
using System.Collections.Generic;
using System;

// Renders a replay bike.
public class ReplayBikeNode : BikeNode
{
	private class ReplayBikeSprite : BikeSprite
	{
		public ReplayBikeSprite(BikeSkinPart skinPart, int renderQueue, PlayerBikeNode playerNode, Material material)
			: base(skinPart, renderQueue, playerNode, material)
		{

		}
		
		/// <summary>
		/// Rotates the sprite's own offset (position) by part.rot, adds it to the part's position
		/// and adds the sprite's rotation to the part angle. For example, part.rot = π/2 with
		/// position (1, 0) puts the sprite at the part position plus (0, 1).
		/// </summary>
		public void UpdateTransform(ReplayBikePart part)
		{
            Vector2 partPos = new Vector2(part.x, part.y);
			float partSin = Mathf.Cos(part.rot);
			float partCos = Mathf.Sin(part.rot);
			
			Vector2 relPosition = new Vector2(partSin * position.x - partCos * position.y, partCos * position.x + partSin * position.y);
			
			float rot = rotation + part.rot;
			Quaternion q = new Quaternion(0, 0, Mathf.Sin(rot / 2), Mathf.Cos(rot / 2));
			
			spriteTransform.localPosition = partPos + relPosition;
			spriteTransform.localRotation = q;
		}
		
		/// <summary>
		/// Places the sprite the same way as UpdateTransform, but the caller supplies the angle.
		/// Wheels use their accumulated spin here, and suspension sprites use their suspension
		/// angle.
		/// </summary>
		public void UpdateWheelTransform(ReplayWheel part, float partRotation)
		{
			Vector2 partPos = (Vector2)new Vector3(part.x, part.y);
			float partSin = Mathf.Cos(partRotation);
			float partCos = Mathf.Sin(partRotation);
			
			Vector2 relPosition = new Vector2(partSin * position.x - partCos * position.y, partCos * position.x + partSin * position.y);
			
			float rot = rotation + partRotation;
			Quaternion q = new Quaternion(0, 0, Mathf.Sin(rot / 2), Mathf.Cos(rot / 2));
			
			spriteTransform.localPosition = partPos + relPosition;
			spriteTransform.localRotation = q;
		}
		
		public void UpdateHeadTransform(ReplayBikePart part, HeadAnimation headAnimation)
		{
            Vector2 partPos = (Vector2)new Vector3(part.x, part.y);
			float partSin = Mathf.Cos(part.rot);
			float partCos = Mathf.Sin(part.rot);
			
			// The head animation's offset and angle are added to the sprite's own before the torso
			// rotation is applied, so the head moves within the torso's frame.
			float pX = position.x + headAnimation.position.x;
			float pY = position.y + headAnimation.position.y;
			
			Vector2 relPosition = new Vector2(partSin * pX - partCos * pY, partCos * pX + partSin * pY);
			
			float rot = part.rot + rotation + headAnimation.rotation;
			Quaternion q = new Quaternion(0, 0, Mathf.Sin(rot / 2), Mathf.Cos(rot / 2));
			
			spriteTransform.localPosition = partPos + relPosition;
			spriteTransform.localRotation = q;
		}
	}
	
	private List<ReplayBikeSprite> bikeSprites;
	
	/// <summary>
	/// When false, UpdateGraphics skips every rider part, whose slots hold null.
	/// </summary>
	private bool hasRider = true;
	
	public Transform spriteParent;

	public float rearWheelAngle;
	public float frontWheelAngle;
	
	public ReplayBikeNode(Transform parent, BikeSkin skin, bool loadRider = true, PlayerBikeNode playerNode = null)
	{
		spriteParent = parent;
		LoadSkin(skin, loadRider, playerNode);
	}

	/// <summary>
	/// Sprites from an earlier load are destroyed first. If a playerNode is given, its skin
	/// replaces the skin argument.
	/// </summary>
	public void LoadSkin(BikeSkin skin, bool loadRider, PlayerBikeNode playerNode = null)
	{
		Material material = null;
		if (playerNode != null)
		{
			skin = playerNode.skin;

			// They share the same atlas but we want to change the color of this
			// copy instead of the player's, so we copy.
			material = new Material(playerNode.spriteMaterial);
		}

		if (bikeSprites == null)
		{
			bikeSprites = new List<ReplayBikeSprite>();
		}
		else
		{
			foreach (ReplayBikeSprite sprite in bikeSprites)
			{
				if (sprite != null)
				{
					UnityEngine.Object.Destroy(sprite.spriteTransform.gameObject);
				}
			}
			bikeSprites.Clear();
		}

		hasRider = loadRider;

		headAnimation = new HeadAnimation(skin.head);
		
		// Load in dependency order
		Array parts = Enum.GetValues(typeof(BikePart));
		
		List<Sprite> loadedSprites = new List<Sprite>();
		BikeSkin defaultSkin = null;

		// Position of the Bike sprite in loadedSprites, which has no null gaps and is used to pick
		// the Bike rect from atlasRects. With Bike at enum index 5 and two earlier parts skipped,
		// bikeIndex is 3.
		int bikeIndex = -1;
		
		for(int i = 0; i < parts.Length; i++)
		{
			BikePart part = (BikePart)parts.GetValue(i);
			if(part == BikePart.Bike)
			{
				bikeIndex = loadedSprites.Count;
			}

			if(!loadRider && BikeSkin.IsRiderPart(part))
			{
				bikeSprites.Add(null);
			}
			else
			{
				BikeSkinPart skinPart = skin.GetSkinPart(part);

				// Support old files with no group IDs by using LC graphics for everything!
				// This way all old files will probably look LC.
				string slot = null;
				if(BikeSkin.IsBikePart(part))
				{
					slot = "bike";
				}
				else if(BikeSkin.IsRiderPart(part))
				{
					slot = "rider";
				}
				// A part whose group id isn't supported for its slot falls back to the default
				// skin's part. That default skin is created once and reused for later parts.
				if(skinPart.isEnabled && slot != null && !BikeSkin.SupportSkin(skinPart.groupId, slot))
				{
					defaultSkin = defaultSkin ?? new BikeSkin(0, 0);
					skinPart = defaultSkin.GetSkinPart(part);
				}

				if(skinPart.isEnabled)
				{
					ReplayBikeSprite sprite = new ReplayBikeSprite(skinPart, 0, playerNode, material);
					sprite.spriteTransform.parent = spriteParent;
					
					// Parts earlier in the enum get a larger offset. With 16 parts, part 0 lowers
					// boundsOffsetZ by 8 and part 15 lowers it by 0.5.
					float offsetZ = System.Enum.GetValues(typeof(BikePart)).Length - (int)part;
					sprite.sprite.boundsOffsetZ -= offsetZ / 2.0f;

					if (BikeSkin.IsBikePart(part))
					{
						// Aracuan Hack: Disable bike mesh when using Aracuan bike!
						sprite.sprite.gameObject.SetActive(!EasterEggManager.useAracuanBike);
					}
					
					bikeSprites.Add(sprite);
					loadedSprites.Add(sprite.sprite);
				}
				else
				{
					bikeSprites.Add(null);
				}
			}
		}

		// Without a player node, the loaded sprites are merged into one atlas and a number plate
		// is added on the Bike rect. With a player node, no atlas is built and platePaintedOnBike
		// is set instead.
		if (playerNode == null)
		{
			Rect[] atlasRects = Sprite.MergeTexturesToAtlas(loadedSprites);
			// At least one part must have loaded, or loadedSprites[0] fails.
			spriteMaterial = loadedSprites[0].renderer.sharedMaterial;

			if (bikeIndex >= 0)
			{
				// The skin's Bike hotspot gives the plate offset in x and y and its scale in z.
				// Without a hotspot, the offset is zero and the scale is 1.
				Vector3? tilt = skin.skinParts[BikePart.Bike].hotspot;
				Vector2 offset = tilt != null ? (Vector2)tilt.Value : Vector2.zero;
				float scale = tilt != null ? tilt.Value.z : 1.0f;
				AddPlate(atlasRects[bikeIndex], skin.numberPlateText, offset, scale);
			}
		}
		else
		{
			spriteMaterial = loadedSprites[0].renderer.sharedMaterial;
			platePaintedOnBike = true;
		}

		// The Bike slot must hold a sprite, since the rocket is parented under its transform.
		CreateRocket(bikeSprites[(int)BikePart.Bike].sprite.transform, BikeSkin.LoadSettingsDictionary(skin.bikeClass, "bike"));
	}
	
	public void RestartFromBeginning()
	{
		BikeReset();
	}
	
	public void BikeReset()
	{
		rearWheelAngle = 0.0f;
		frontWheelAngle = 0.0f;
	}
	
	/// <summary>
	/// Only forks and frontRim are checked for null, so the bike, both wheels and the rear
	/// suspension must have sprites, and so must every rider part when hasRider is true. Torso goes
	/// first because the head animation is driven by the torso angle.
	/// </summary>
	public void UpdateGraphics(BikePhysFrame frame)
	{
		ReplayBikeSprite bike			= bikeSprites[(int)BikePart.Bike];
		
		ReplayBikeSprite rearWheel		= bikeSprites[(int)BikePart.RearWheel];
		ReplayBikeSprite frontWheel		= bikeSprites[(int)BikePart.FrontWheel];
		
		ReplayBikeSprite rearRim		= bikeSprites[(int)BikePart.RearSuspension];
		ReplayBikeSprite frontRim		= bikeSprites[(int)BikePart.FrontSuspensionCover];
		ReplayBikeSprite forks			= bikeSprites[(int)BikePart.FrontSuspension];
		
		ReplayBikeSprite head			= bikeSprites[(int)BikePart.Head];
		ReplayBikeSprite torso			= bikeSprites[(int)BikePart.Body];
		
		ReplayBikeSprite rightUpperArm	= bikeSprites[(int)BikePart.RightShoulder];
		ReplayBikeSprite rightLowerArm	= bikeSprites[(int)BikePart.RightHand];
		ReplayBikeSprite rightThigh		= bikeSprites[(int)BikePart.RightLeg];
		ReplayBikeSprite rightCalf		= bikeSprites[(int)BikePart.RightFoot];
		
		ReplayBikeSprite leftUpperArm	= bikeSprites[(int)BikePart.LeftShoulder];
		ReplayBikeSprite leftLowerArm	= bikeSprites[(int)BikePart.LeftHand];
		ReplayBikeSprite leftThigh		= bikeSprites[(int)BikePart.LeftLeg];
		ReplayBikeSprite leftCalf		= bikeSprites[(int)BikePart.LeftFoot];

		if (hasRider)
		{
			torso.UpdateTransform(frame.torso);
			
			headAnimation.Update(frame.torso.rot);
			
			head.UpdateHeadTransform(frame.torso, headAnimation);
			
			rightUpperArm.UpdateTransform(frame.rightUpperArm);
			rightLowerArm.UpdateTransform(frame.rightLowerArm);
			
			rightThigh.UpdateTransform(frame.rightThigh);
			rightCalf.UpdateTransform(frame.rightCalf);
			
			leftUpperArm.UpdateTransform(frame.leftUpperArm);
			leftLowerArm.UpdateTransform(frame.leftLowerArm);
			
			leftThigh.UpdateTransform(frame.leftThigh);
			leftCalf.UpdateTransform(frame.leftCalf);
			
			// Squash the arms
			rightUpperArm.sprite.size = new Vector2(rightUpperArm.size.x * frame.arm.upperArmScale, rightUpperArm.size.y);
			// Both upper arm widths are rebuilt from the wrapper's size times upperArmScale, with
			// the height kept, and ReMesh applies the new size.
			leftUpperArm.sprite.size = new Vector2(leftUpperArm.size.x * frame.arm.upperArmScale, leftUpperArm.size.y);
			rightUpperArm.sprite.ReMesh();
			leftUpperArm.sprite.ReMesh();
		}
		
		bike.UpdateTransform(frame.frame);

		rearWheelAngle = UpdateWheelAngle(rearWheelAngle, frame.rearWheel.angVel);
		frontWheelAngle = UpdateWheelAngle(frontWheelAngle, frame.frontWheel.angVel);

		// Update rear pivot angle
		rearWheel.UpdateWheelTransform(frame.rearWheel, rearWheelAngle);
		
		// Update front pivot angle
		frontWheel.UpdateWheelTransform(frame.frontWheel, frontWheelAngle);
		
		
		// Rear wheel suspension angle
		rearRim.UpdateWheelTransform(frame.rearWheel, frame.rearWheel.suspensionAngle);

		// Forks
		if (forks != null)
		{
			forks.UpdateWheelTransform(frame.frontWheel, frame.frontWheel.suspensionAngle);
		}
		
		// Front wheel suspension angle
		if (frontRim != null)
		{
			frontRim.UpdateWheelTransform(frame.frontWheel, frame.frontWheel.suspensionAngle);
		}
	}
	
	/// <summary>
	/// For example, angle 0.1, vel 10 and deltaTime 0.02 give −0.1, which wraps to about 6.18. Only
	/// one turn is added or removed per call.
	/// </summary>
	private float UpdateWheelAngle(float angle, float vel)
	{
		// Wheels spin backwards relative to their angular velocity
		angle -= Time.deltaTime * vel;
		
		// Wrap this to prevent some bar mesh popping on the backwards wheel!!!!
		if (angle > 2.0f * Mathf.PI)
		{
			angle -= 2.0f * Mathf.PI;
		}
		else if (angle < 0.0f)
		{
			angle += 2.0f * Mathf.PI;
		}
		
		return angle;
	}

	public BikeSprite this[BikePart part]
	{
		get
		{
			return bikeSprites[(int)part];
		}
	}
}
