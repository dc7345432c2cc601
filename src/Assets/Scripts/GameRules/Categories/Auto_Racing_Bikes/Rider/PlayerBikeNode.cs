/*
 * Builds the sprite rig for one player's bike and rider, then poses it each frame from the physics
 * simulation. The constructor creates one PhysicsBikeSprite per BikePart value, in enum order, and
 * stores null for disabled parts. It then packs the enabled textures into an atlas and adds a
 * number plate and a rocket. Each frame, UpdateParticles reads joint positions from BikePhysics
 * and the two RiderArm solvers and stores a pose on each sprite. UpdateGraphics then turns those
 * stored poses into Transform position and rotation, so UpdateParticles has to run first for the
 * frame to use fresh data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class PlayerBikeNode : BikeNode {

	/// <summary>
	/// Sprite whose placement comes from two physics points. The anchor and the segment direction
	/// between the points are composed with the sprite's own position and rotation offsets from
	/// BikeSprite.
	/// </summary>
	public class PhysicsBikeSprite : BikeSprite
	{
		public Vector2 physicsPosition;

		private Vector2 physicsDirection;

		public float physicsRotation;

		/// <summary>
		/// Set each time a new raw direction is stored, so the next transform update normalizes it
		/// before using it as a cosine/sine pair.
		/// </summary>
		private bool physicsDirectionDirty = true;

		/// <summary>
		/// The two null base arguments are passed as they stand. Left-side rider parts are still
		/// created and kept in the list, but they are deactivated unless the debug setting asks to
		/// show them.
		/// </summary>
		public PhysicsBikeSprite(BikeSkinPart skinPart, int renderQueue) : base(skinPart,  renderQueue, null, null)
		{
			DebugSettings instance = DebugSettings.instance;

			if (!instance.showRidersLeftSide)
			{
				switch (skinPart.part)
				{
					case BikePart.LeftHand:
					case BikePart.LeftShoulder:
					case BikePart.LeftFoot:
					case BikePart.LeftLeg:
						this.sprite.gameObject.SetActive(false);
						break;
				}
			}
		}

		public void UpdatePhysicsTransformFromMiddle(Vector2 start, Vector2 end)
		{
			this.UpdatePhysicsTransform(start, end, (start + end) / 2f);
		}

		public void UpdatePhysicsTransformFromStart(Vector2 start, Vector2 end)
		{
			this.UpdatePhysicsTransform(start, end, start);
		}

		public void UpdatePhysicsTransformFromEnd(Vector2 start, Vector2 end)
		{
			this.UpdatePhysicsTransform(start, end, end);
		}

		/// <summary>
		/// Stores the anchor, the raw start-to-end vector and its angle in radians. For example,
		/// start (0,0) and end (0,2) give direction (0,2) and rotation π/2.
		/// </summary>
		protected void UpdatePhysicsTransform(Vector2 start, Vector2 end, Vector2 pos)
		{
			this.physicsPosition = pos;
			this.physicsDirection = end - start;
			this.physicsDirectionDirty = true;
			this.physicsRotation = Mathf.Atan2(this.physicsDirection.y, this.physicsDirection.x);
		}

		/// <summary>
		/// Only uses the pose stored by the last UpdatePhysicsTransform* call, so an update that
		/// skips a sprite leaves it at its previous pose.
		/// </summary>
		public void UpdateSpriteTransform()
		{
			if (this.physicsDirectionDirty)
			{
				this.physicsDirection.Normalize();
			}

			// Rotates the sprite's local offset by the unit direction, which acts as (cos, sin).
			// With direction (0,1) and offset (1,0), the result is (0,1): the offset turns 90°
			// with the segment.
			Vector2 vector2 = new Vector2(
				this.physicsDirection.x * this.position.x - this.physicsDirection.y * this.position.y,
				this.physicsDirection.y * this.position.x + this.physicsDirection.x * this.position.y);

			// Z-axis quaternion built from half the total angle. The BikeSprite rotation is added
			// straight to the Atan2 radians. A total of π gives (0,0,1,0), a 180° turn.
			float f = (this.physicsRotation + this.rotation) * 0.5f;
			Quaternion quaternion = new Quaternion(0f, 0f, Mathf.Sin(f), Mathf.Cos(f));
			this.spriteTransform.localPosition = this.physicsPosition + vector2;
			this.spriteTransform.localRotation = quaternion;
		}

		/// <summary>
		/// Same composition as UpdateSpriteTransform, except that the head animation's offset is
		/// added before rotating and its rotation is added to the angle.
		/// </summary>
		public void UpdateSpriteHeadTransform (HeadAnimation headAnimation)
		{
			if (this.physicsDirectionDirty)
			{
				this.physicsDirection.Normalize();
			}

			float x = (this.position.x + headAnimation.position.x);
			float y = (this.position.y + headAnimation.position.y);

			Vector2 vector2 = new Vector2(
				this.physicsDirection.x * x - this.physicsDirection.y * y,
				this.physicsDirection.y * x + this.physicsDirection.x * y);

			float f = this.physicsRotation + this.rotation + headAnimation.rotation;
			Quaternion quaternion = new Quaternion(0f, 0f, Mathf.Sin(f / 2f), Mathf.Cos(f / 2f));

			this.spriteTransform.localPosition = this.physicsPosition + vector2;
			this.spriteTransform.localRotation = quaternion;
		}
	}

	public BikeSkin skin { get; private set; }
	/// <summary>
	/// One entry per BikePart in Enum.GetValues order, with null holding the slot of each disabled
	/// part, so GetSprite's (int)part lookup lines up only while the enum values run 0, 1, 2 and so
	/// on.
	/// </summary>
	public List<PlayerBikeNode.PhysicsBikeSprite> bikeSprites = new List<PhysicsBikeSprite>();
	public  RiderArm leftArm {get; private set;}
	public RiderArm rightArm {get; private set;}
	/// <summary>
	/// Chooses in UpdateGraphics whether the upper-arm stretch uses the transform scale or resizes
	/// and re-meshes the sprite.
	/// </summary>
	protected bool editableBikeSkins;

	public PlayerBikeNode(PlayerBike bike, BikeSkin skin)
	{
		this.skin = skin;
		this.leftArm = new RiderArm(false);
		this.rightArm = new RiderArm(true);
		this.headAnimation = new HeadAnimation(skin.head);

		int renderQueue = 0;
		Array array = Enum.GetValues(typeof(BikePart));
		List<Sprite> textures = new List<Sprite>();
		BikeSkin deformedPartsSkin = null; // Bike Parts get deformed by Rider parts / other Bike Parts
		// Index into textures, not bikeSprites, because textures skips disabled parts and the
		// atlas rects follow textures' order; -1 means no Bike sprite was made.
		int bikeSpriteIndex = -1; 

		for (int i = 0; i < array.Length; ++i)
		{
			BikePart part = (BikePart)array.GetValue(i);
			BikeSkinPart skinpart = skin.GetSkinPart(part);
			string type = null;

			// Check if we need to fetch a deformed part from another mesh type for this Part
			if (BikeSkin.IsBikePart(part)) {
				type = "bike";
			} else if (BikeSkin.IsRiderPart(part)) {
				type = "rider";
			}
			// An enabled part whose group cannot supply this mesh type is swapped for the same
			// part from one BikeSkin(0, 0, null, null), created on first need and shared by every
			// later swap.
			if (skinpart.isEnabled && type != null && !BikeSkin.SupportSkin(skinpart.groupId, type))
			{
				// silently create other skin
				deformedPartsSkin = deformedPartsSkin ?? new BikeSkin(0, 0, null, null);
				skinpart = deformedPartsSkin.GetSkinPart(part);
			}


			// A disabled part still takes a null slot below, so every later index stays aligned
			// with the enum.
			if (skinpart.isEnabled)
			{
			PhysicsBikeSprite bikeSprite = new PhysicsBikeSprite(skinpart, renderQueue);
			// Parented to the bike, so the localPosition set by UpdateSpriteTransform is relative
			// to the bike's transform.
			bikeSprite.spriteTransform.parent = bike.transform;

			// HACK: Set boundsOffsetZ so front parts are in front of the rear parts
			float boundsOffsetZ = Enum.GetValues(typeof(BikePart)).Length - (int)part;
			// Each part is shifted by the enum count minus its value. With N values, part 0 moves
			// by N and the last part by 1.
			bikeSprite.sprite.boundsOffsetZ -= boundsOffsetZ;

			bikeSprites.Add(bikeSprite);

			// find the data sprite for the number plate
			if (part == BikePart.Bike)
				bikeSpriteIndex = textures.Count;

			// hide bike sprites for aracuan bike
			if (BikeSkin.IsBikePart(part))
				bikeSprite.sprite.gameObject.SetActive(!EasterEggManager.useAracuanBike);

			// Only enabled sprites go into the atlas list, and MergeTexturesToAtlas returns one
			// rect per entry in this order.
			textures.Add(bikeSprite.sprite);

			}
			else 
			{
				bikeSprites.Add(null);
			}
		}

		// pack textures
		Rect[] rects = Sprite.MergeTexturesToAtlas(textures);

		// set sprite material
		this.spriteMaterial = textures[0].renderer.sharedMaterial;

		// add number plate
		if (bikeSpriteIndex >= 0)
		{
			// The hotspot's x and y are the plate offset and its z is the plate scale. A skin with
			// no hotspot gets a zero offset and a scale of 1.
			Vector3? hp = skin.skinParts[BikePart.Bike].hotspot;
			Vector2 hotspot = hp == null ? Vector2.zero : (Vector2)hp.Value;
			float scale = hp == null ? 1f: hp.Value.z;
			AddPlate(rects[bikeSpriteIndex], skin.numberPlateText, hotspot, scale);
		}

		textures = null;

		// HACK - Retrieve Transform of Bike Sprite to init Rocket with it.
		this.CreateRocket(this.bikeSprites[7].sprite.transform, BikeSkin.LoadSettingsDictionary(skin.bikeClass, "bike"));

	}

	/// <summary>
	/// Solves the arms first, because the head, body and shoulder sprites all read arm points
	/// stored on the RiderArm objects.
	/// </summary>
	public void UpdateParticles(PlayerBike bike)
	{
		// Positions in bikeSprites. They must agree with the enum order the constructor used, and
		// the same table appears in UpdateGraphics.
		const int bikeIndex = 7;
		const int rearWheelIndex = 10;
		const int frontWheelIndex = 11;
		const int shocksIndex = 8;
		const int forkIndex = 9;
		const int frontSuspensionCoverIndex = 6;
		const int headIndex = 4;
		const int bodyIndex = 5;
		const int rightShoulderIndex = 1;
		const int rightHandIndex = 0;
		const int rightLegIndex = 3;
		const int rightFootIndex = 2;
		const int leftShoulderIndex = 13;
		const int leftHandIndex = 12;
		const int leftLegIndex = 15;
		const int leftFootIndex = 14;

		BikePhysics physics = bike.physics;
		
		PhysicsBikeSprite bikeSprite = this.bikeSprites[bikeIndex];
		PhysicsBikeSprite rearWheelSprite = this.bikeSprites[rearWheelIndex];
		PhysicsBikeSprite frontWheelSprite = this.bikeSprites[frontWheelIndex];
		PhysicsBikeSprite shocksSprite = this.bikeSprites[shocksIndex];
		PhysicsBikeSprite forkSprite = this.bikeSprites[forkIndex];
		PhysicsBikeSprite frontSuspensionCoverSprite = this.bikeSprites[frontSuspensionCoverIndex];
		PhysicsBikeSprite headSprite = this.bikeSprites[headIndex];
		PhysicsBikeSprite bodySprite = this.bikeSprites[bodyIndex];
		PhysicsBikeSprite rightShoulderSprite = this.bikeSprites[rightShoulderIndex];
		PhysicsBikeSprite rightHandSprite = this.bikeSprites[rightHandIndex];
		PhysicsBikeSprite rightLegSprite = this.bikeSprites[rightLegIndex];
		PhysicsBikeSprite rightFootSprite = this.bikeSprites[rightFootIndex];
		PhysicsBikeSprite leftShoulderSprite = this.bikeSprites[leftShoulderIndex];
		PhysicsBikeSprite leftHandSprite = this.bikeSprites[leftHandIndex];
		PhysicsBikeSprite leftLegSprite = this.bikeSprites[leftLegIndex];
		PhysicsBikeSprite leftFootSprite = this.bikeSprites[leftFootIndex];

		// cache arm positions
		if (bike.hasCrashed) {
			// After a crash both arms are solved on their own. Otherwise only the right arm is
			// solved and the left one copies it, so both sides share one pose.
			leftArm.UpdateArm(physics, false);
			rightArm.UpdateArm(physics, false);
		} else {
			rightArm.UpdateArm(physics, true);
			leftArm.Copy(rightArm);
		}
		
		// Feeds the head animation the same hip-to-shoulder pair that positions the head and body
		// sprites below.
		headAnimation.Update(physics.GetPosition(PhysicsPart.Ass), rightArm.shoulder);
		

		// The frame sprite sits midway between the rear damper attachment and the fork, turned
		// along the line between them.
		bikeSprite.UpdatePhysicsTransformFromMiddle(physics.GetPosition(PhysicsPart.RearDamperAttachment), physics.GetPosition(PhysicsPart.Fork));

		// Wheels are anchored at their centers and point at a tracked edge point, so their
		// rotation follows the simulated wheel spin.
		rearWheelSprite.UpdatePhysicsTransformFromStart(physics.GetPosition(PhysicsPart.RearWheelCenter), physics.GetPosition(PhysicsPart.RearWheelEdge));
		frontWheelSprite.UpdatePhysicsTransformFromStart(physics.GetPosition(PhysicsPart.FrontWheelCenter), physics.GetPosition(PhysicsPart.FrontWheelEdge));
		shocksSprite.UpdatePhysicsTransformFromStart(physics.GetPosition(PhysicsPart.RearWheelCenter), physics.GetPosition(PhysicsPart.RearDamperAttachment));

		// Only the fork and the front suspension cover are null-checked here, since they are the
		// optional parts. Any other disabled part would leave a null in the slots read here.
		if (forkSprite != null)
		{
			forkSprite.UpdatePhysicsTransformFromStart(physics.GetPosition(PhysicsPart.FrontWheelCenter), physics.GetPosition(PhysicsPart.HandleBar));
		}

		if (frontSuspensionCoverSprite != null)
		{
			frontSuspensionCoverSprite.UpdatePhysicsTransformFromStart(physics.GetPosition(PhysicsPart.FrontWheelCenter), physics.GetPosition(PhysicsPart.HandleBar));
		}

		// Head and body share one pose, from hip to right shoulder. The head gets its extra
		// animation offset only in UpdateGraphics.
		headSprite.UpdatePhysicsTransformFromStart(physics.GetPosition(PhysicsPart.Ass), this.rightArm.shoulder);
		bodySprite.UpdatePhysicsTransformFromStart(physics.GetPosition(PhysicsPart.Ass), this.rightArm.shoulder);
		// Anchored at the shoulder end, with direction from elbow to shoulder, so the upper-arm
		// sprite hangs from the shoulder.
		rightShoulderSprite.UpdatePhysicsTransformFromEnd(this.rightArm.upperArmElbow, this.rightArm.shoulder);
		// Hands, legs and feet are centered midway between their two joints.
		rightHandSprite.UpdatePhysicsTransformFromMiddle(this.rightArm.hand, this.rightArm.lowerArmElbow);
		rightLegSprite.UpdatePhysicsTransformFromMiddle(physics.GetPosition(PhysicsPart.RightKnee), physics.GetPosition(PhysicsPart.Ass));
		rightFootSprite.UpdatePhysicsTransformFromMiddle(physics.GetPosition(PhysicsPart.RightFoot), physics.GetPosition(PhysicsPart.RightKnee));

		
		leftShoulderSprite.UpdatePhysicsTransformFromEnd(this.leftArm.upperArmElbow, this.leftArm.shoulder);
		leftHandSprite.UpdatePhysicsTransformFromMiddle(this.leftArm.hand, this.leftArm.lowerArmElbow);
		leftLegSprite.UpdatePhysicsTransformFromMiddle(physics.GetPosition(PhysicsPart.LeftKnee), physics.GetPosition(PhysicsPart.Ass));
		leftFootSprite.UpdatePhysicsTransformFromMiddle(physics.GetPosition(PhysicsPart.LeftFoot), physics.GetPosition(PhysicsPart.LeftKnee));
	}

	/// <summary>
	/// Applies the poses stored by UpdateParticles, then stretches both upper arms to the current
	/// arm-solver scale.
	/// </summary>
	public void UpdateGraphics()
	{
		const int bikeIndex = 7;
		const int rearWheelIndex = 10;
		const int frontWheelIndex = 11;
		const int shocksIndex = 8;
		const int forkIndex = 9;
		const int frontSuspensionCoverIndex = 6;
		const int headIndex = 4;
		const int bodyIndex = 5;
		const int rightShoulderIndex = 1;
		const int rightHandIndex = 0;
		const int rightLegIndex = 3;
		const int rightFootIndex = 2;
		const int leftShoulderIndex = 13;
		const int leftHandIndex = 12;
		const int leftLegIndex = 15;
		const int leftFootIndex = 14;

		PhysicsBikeSprite bikeSprite = this.bikeSprites[bikeIndex];
		PhysicsBikeSprite rearWheelSprite = this.bikeSprites[rearWheelIndex];
		PhysicsBikeSprite frontWheelSprite = this.bikeSprites[frontWheelIndex];
		PhysicsBikeSprite shocksSprite = this.bikeSprites[shocksIndex];
		PhysicsBikeSprite forkSprite = this.bikeSprites[forkIndex];
		PhysicsBikeSprite frontSuspensionCoverSprite = this.bikeSprites[frontSuspensionCoverIndex];
		PhysicsBikeSprite headSprite = this.bikeSprites[headIndex];
		PhysicsBikeSprite bodySprite = this.bikeSprites[bodyIndex];
		PhysicsBikeSprite rightShoulderSprite = this.bikeSprites[rightShoulderIndex];
		PhysicsBikeSprite rightHandSprite = this.bikeSprites[rightHandIndex];
		PhysicsBikeSprite rightLegSprite = this.bikeSprites[rightLegIndex];
		PhysicsBikeSprite rightFootSprite = this.bikeSprites[rightFootIndex];
		PhysicsBikeSprite leftShoulderSprite = this.bikeSprites[leftShoulderIndex];
		PhysicsBikeSprite leftHandSprite = this.bikeSprites[leftHandIndex];
		PhysicsBikeSprite leftLegSprite = this.bikeSprites[leftLegIndex];
		PhysicsBikeSprite leftFootSprite = this.bikeSprites[leftFootIndex];
		
		// update sprite transforms
		bikeSprite.UpdateSpriteTransform();
		rearWheelSprite.UpdateSpriteTransform();
		frontWheelSprite.UpdateSpriteTransform();
		shocksSprite.UpdateSpriteTransform();
		if (forkSprite != null) forkSprite.UpdateSpriteTransform();
		if (frontSuspensionCoverSprite != null) frontSuspensionCoverSprite.UpdateSpriteTransform();
		// The head uses its own transform path so the head animation's offset and rotation are
		// included.
		headSprite.UpdateSpriteHeadTransform(this.headAnimation);
		bodySprite.UpdateSpriteTransform();
		rightShoulderSprite.UpdateSpriteTransform();
		rightHandSprite.UpdateSpriteTransform();
		rightLegSprite.UpdateSpriteTransform();
		rightFootSprite.UpdateSpriteTransform();
		leftShoulderSprite.UpdateSpriteTransform();
		leftHandSprite.UpdateSpriteTransform();
		leftLegSprite.UpdateSpriteTransform();
		leftFootSprite.UpdateSpriteTransform();

		// Both branches stretch only the x size. A base width of 10 with upperArmScale 1.2 becomes
		// 12, either through transform scale or by resizing the sprite and rebuilding its mesh.
		if (this.editableBikeSkins)
		{
			rightShoulderSprite.spriteTransform.localScale = new Vector3(rightShoulderSprite.size.x * this.rightArm.upperArmScale, rightShoulderSprite.size.y, 1f);
			leftShoulderSprite.spriteTransform.localScale = new Vector3(leftShoulderSprite.size.x * this.leftArm.upperArmScale, leftShoulderSprite.size.y, 1f);
		}
		else
		{
			rightShoulderSprite.sprite.size = new Vector2(rightShoulderSprite.size.x * this.rightArm.upperArmScale, rightShoulderSprite.size.y);
			leftShoulderSprite.sprite.size = new Vector2(leftShoulderSprite.size.x * this.leftArm.upperArmScale, leftShoulderSprite.size.y);

			rightShoulderSprite.sprite.ReMesh();
			leftShoulderSprite.sprite.ReMesh();
		}
	}

	/// <summary>
	/// Returns null for a disabled part.
	/// </summary>
	public PhysicsBikeSprite GetSprite(BikePart part)
	{
		return bikeSprites[(int)part];
	}

	/// <summary>
	/// Same lookup as GetSprite, typed as the base BikeSprite.
	/// </summary>
	public BikeSprite this[BikePart part]
	{
		get { return bikeSprites[(int)part]; }
	}
}
