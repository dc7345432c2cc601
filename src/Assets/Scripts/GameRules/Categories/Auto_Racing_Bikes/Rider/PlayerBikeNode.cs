using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class PlayerBikeNode : BikeNode {

	public class PhysicsBikeSprite : BikeSprite
	{
		public Vector2 physicsPosition;

		private Vector2 physicsDirection;

		public float physicsRotation;

		private bool physicsDirectionDirty = true;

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

		protected void UpdatePhysicsTransform(Vector2 start, Vector2 end, Vector2 pos)
		{
			this.physicsPosition = pos;
			this.physicsDirection = end - start;
			this.physicsDirectionDirty = true;
			this.physicsRotation = Mathf.Atan2(this.physicsDirection.y, this.physicsDirection.x);
		}

		public void UpdateSpriteTransform()
		{
			if (this.physicsDirectionDirty)
			{
				this.physicsDirection.Normalize();
			}

			Vector2 vector2 = new Vector2(
				this.physicsDirection.x * this.position.x - this.physicsDirection.y * this.position.y,
				this.physicsDirection.y * this.position.x + this.physicsDirection.x * this.position.y);

			float f = (this.physicsRotation + this.rotation) * 0.5f;
			Quaternion quaternion = new Quaternion(0f, 0f, Mathf.Sin(f), Mathf.Cos(f));
			this.spriteTransform.localPosition = this.physicsPosition + vector2;
			this.spriteTransform.localRotation = quaternion;
		}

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
	public List<PlayerBikeNode.PhysicsBikeSprite> bikeSprites = new List<PhysicsBikeSprite>();
	public  RiderArm leftArm {get; private set;}
	public RiderArm rightArm {get; private set;}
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
			if (skinpart.isEnabled && type != null && !BikeSkin.SupportSkin(skinpart.groupId, type))
			{
				// silently create other skin
				deformedPartsSkin = deformedPartsSkin ?? new BikeSkin(0, 0, null, null);
				skinpart = deformedPartsSkin.GetSkinPart(part);
			}


			if (skinpart.isEnabled)
			{
			PhysicsBikeSprite bikeSprite = new PhysicsBikeSprite(skinpart, renderQueue);
			bikeSprite.spriteTransform.parent = bike.transform;

			// HACK: Set boundsOffsetZ so front parts are in front of the rear parts
			float boundsOffsetZ = Enum.GetValues(typeof(BikePart)).Length - (int)part;
			bikeSprite.sprite.boundsOffsetZ -= boundsOffsetZ;

			bikeSprites.Add(bikeSprite);

			// find the data sprite for the number plate
			if (part == BikePart.Bike)
				bikeSpriteIndex = textures.Count;

			// hide bike sprites for aracuan bike
			if (BikeSkin.IsBikePart(part))
				bikeSprite.sprite.gameObject.SetActive(!EasterEggManager.useAracuanBike);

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
			Vector3? hp = skin.skinParts[BikePart.Bike].hotspot;
			Vector2 hotspot = hp == null ? Vector2.zero : (Vector2)hp.Value;
			float scale = hp == null ? 1f: hp.Value.z;
			AddPlate(rects[bikeSpriteIndex], skin.numberPlateText, hotspot, scale);
		}

		textures = null;

		// HACK - Retrieve Transform of Bike Sprite to init Rocket with it.
		this.CreateRocket(this.bikeSprites[7].sprite.transform, BikeSkin.LoadSettingsDictionary(skin.bikeClass, "bike"));

	}

	public void UpdateParticles(PlayerBike bike)
	{
		const int bikeIndex = 7;
		const int pedal1Index = 10;
		const int pedal2Index = 11;
		const int shocksIndex = 8;
		const int forkIndex = 9;
		const int rimsIndex = 6;
		const int rearUpperArmIndex = 4;
		const int rearLowerArmIndex = 5;
		const int rearLowerLegIndex = 1;
		const int rearFootIndex = 0;
		const int frontLowerArmIndex = 3;
		const int frontUpperArmIndex = 2;
		const int frontLowerLegIndex = 13;
		const int frontUpperLegIndex = 12;
		const int frontFootIndex = 15;
		const int frontHandIndex = 14;

		BikePhysics physics = bike.physics;
		
		PhysicsBikeSprite bikeSprite = this.bikeSprites[bikeIndex];
		PhysicsBikeSprite pedal1Sprite = this.bikeSprites[pedal1Index];
		PhysicsBikeSprite pedal2Sprite = this.bikeSprites[pedal2Index];
		PhysicsBikeSprite shocksSprite = this.bikeSprites[shocksIndex];
		PhysicsBikeSprite forkSprite = this.bikeSprites[forkIndex];
		PhysicsBikeSprite rimsSprite = this.bikeSprites[rimsIndex];
		PhysicsBikeSprite rearUpperArmSprite = this.bikeSprites[rearUpperArmIndex];
		PhysicsBikeSprite rearLowerArmSprite = this.bikeSprites[rearLowerArmIndex];
		PhysicsBikeSprite rearLowerLegSprite = this.bikeSprites[rearLowerLegIndex];
		PhysicsBikeSprite rearFootSprite = this.bikeSprites[rearFootIndex];
		PhysicsBikeSprite frontLowerArmSprite = this.bikeSprites[frontLowerArmIndex];
		PhysicsBikeSprite frontUpperArmSprite = this.bikeSprites[frontUpperArmIndex];
		PhysicsBikeSprite frontLowerLegSprite = this.bikeSprites[frontLowerLegIndex];
		PhysicsBikeSprite frontUpperLegSprite = this.bikeSprites[frontUpperLegIndex];
		PhysicsBikeSprite frontFootSprite = this.bikeSprites[frontFootIndex];
		PhysicsBikeSprite frontHandSprite = this.bikeSprites[frontHandIndex];

		// cache arm positions
		if (bike.hasCrashed) {
			leftArm.UpdateArm(physics, false);
			rightArm.UpdateArm(physics, false);
		} else {
			rightArm.UpdateArm(physics, true);
			leftArm.Copy(rightArm);
		}
		
		headAnimation.Update(physics.GetPosition(PhysicsPart.Ass), rightArm.shoulder);
		

		bikeSprite.UpdatePhysicsTransformFromMiddle(physics.GetPosition(PhysicsPart.RearDamperAttachment), physics.GetPosition(PhysicsPart.Fork));

		pedal1Sprite.UpdatePhysicsTransformFromStart(physics.GetPosition(PhysicsPart.RearWheelCenter), physics.GetPosition(PhysicsPart.RearWheelEdge));
		pedal2Sprite.UpdatePhysicsTransformFromStart(physics.GetPosition(PhysicsPart.FrontWheelCenter), physics.GetPosition(PhysicsPart.FrontWheelEdge));
		shocksSprite.UpdatePhysicsTransformFromStart(physics.GetPosition(PhysicsPart.RearWheelCenter), physics.GetPosition(PhysicsPart.RearDamperAttachment));

		if (forkSprite != null)
		{
			forkSprite.UpdatePhysicsTransformFromStart(physics.GetPosition(PhysicsPart.FrontWheelCenter), physics.GetPosition(PhysicsPart.HandleBar));
		}

		if (rimsSprite != null)
		{
			rimsSprite.UpdatePhysicsTransformFromStart(physics.GetPosition(PhysicsPart.FrontWheelCenter), physics.GetPosition(PhysicsPart.HandleBar));
		}

		rearUpperArmSprite.UpdatePhysicsTransformFromStart(physics.GetPosition(PhysicsPart.Ass), this.rightArm.shoulder);
		rearLowerArmSprite.UpdatePhysicsTransformFromStart(physics.GetPosition(PhysicsPart.Ass), this.rightArm.shoulder);
		rearLowerLegSprite.UpdatePhysicsTransformFromEnd(this.rightArm.upperArmElbow, this.rightArm.shoulder);
		rearFootSprite.UpdatePhysicsTransformFromMiddle(this.rightArm.hand, this.rightArm.lowerArmElbow);
		frontLowerArmSprite.UpdatePhysicsTransformFromMiddle(physics.GetPosition(PhysicsPart.RightKnee), physics.GetPosition(PhysicsPart.Ass));
		frontUpperArmSprite.UpdatePhysicsTransformFromMiddle(physics.GetPosition(PhysicsPart.RightFoot), physics.GetPosition(PhysicsPart.RightKnee));

		
		frontLowerLegSprite.UpdatePhysicsTransformFromEnd(this.leftArm.upperArmElbow, this.leftArm.shoulder);
		frontUpperLegSprite.UpdatePhysicsTransformFromMiddle(this.leftArm.hand, this.leftArm.lowerArmElbow);
		frontFootSprite.UpdatePhysicsTransformFromMiddle(physics.GetPosition(PhysicsPart.LeftKnee), physics.GetPosition(PhysicsPart.Ass));
		frontHandSprite.UpdatePhysicsTransformFromMiddle(physics.GetPosition(PhysicsPart.LeftFoot), physics.GetPosition(PhysicsPart.LeftKnee));
	}

	public void UpdateGraphics()
	{
		const int bikeIndex = 7;
		const int pedal1Index = 10;
		const int pedal2Index = 11;
		const int shocksIndex = 8;
		const int forkIndex = 9;
		const int rimsIndex = 6;
		const int rearUpperArmIndex = 4;
		const int rearLowerArmIndex = 5;
		const int rearLowerLegIndex = 1;
		const int rearFootIndex = 0;
		const int frontLowerArmIndex = 3;
		const int frontUpperArmIndex = 2;
		const int frontLowerLegIndex = 13;
		const int frontUpperLegIndex = 12;
		const int frontFootIndex = 15;
		const int frontHandIndex = 14;

		PhysicsBikeSprite bikeSprite = this.bikeSprites[bikeIndex];
		PhysicsBikeSprite pedal1Sprite = this.bikeSprites[pedal1Index];
		PhysicsBikeSprite pedal2Sprite = this.bikeSprites[pedal2Index];
		PhysicsBikeSprite shocksSprite = this.bikeSprites[shocksIndex];
		PhysicsBikeSprite forkSprite = this.bikeSprites[forkIndex];
		PhysicsBikeSprite rimsSprite = this.bikeSprites[rimsIndex];
		PhysicsBikeSprite rearUpperArmSprite = this.bikeSprites[rearUpperArmIndex];
		PhysicsBikeSprite rearLowerArmSprite = this.bikeSprites[rearLowerArmIndex];
		PhysicsBikeSprite rearLowerLegSprite = this.bikeSprites[rearLowerLegIndex];
		PhysicsBikeSprite rearFootSprite = this.bikeSprites[rearFootIndex];
		PhysicsBikeSprite frontLowerArmSprite = this.bikeSprites[frontLowerArmIndex];
		PhysicsBikeSprite frontUpperArmSprite = this.bikeSprites[frontUpperArmIndex];
		PhysicsBikeSprite frontLowerLegSprite = this.bikeSprites[frontLowerLegIndex];
		PhysicsBikeSprite frontUpperLegSprite = this.bikeSprites[frontUpperLegIndex];
		PhysicsBikeSprite frontFootSprite = this.bikeSprites[frontFootIndex];
		PhysicsBikeSprite frontHandSprite = this.bikeSprites[frontHandIndex];
		
		// update sprite transforms
		bikeSprite.UpdateSpriteTransform();
		pedal1Sprite.UpdateSpriteTransform();
		pedal2Sprite.UpdateSpriteTransform();
		shocksSprite.UpdateSpriteTransform();
		if (forkSprite != null) forkSprite.UpdateSpriteTransform();
		if (rimsSprite != null) rimsSprite.UpdateSpriteTransform();
		rearUpperArmSprite.UpdateSpriteHeadTransform(this.headAnimation);
		rearLowerArmSprite.UpdateSpriteTransform();
		rearLowerLegSprite.UpdateSpriteTransform();
		rearFootSprite.UpdateSpriteTransform();
		frontLowerArmSprite.UpdateSpriteTransform();
		frontUpperArmSprite.UpdateSpriteTransform();
		frontLowerLegSprite.UpdateSpriteTransform();
		frontUpperLegSprite.UpdateSpriteTransform();
		frontFootSprite.UpdateSpriteTransform();
		frontHandSprite.UpdateSpriteTransform();

		if (this.editableBikeSkins)
		{
			rearLowerLegSprite.spriteTransform.localScale = new Vector3(rearLowerLegSprite.size.x * this.rightArm.upperArmScale, rearLowerLegSprite.size.y, 1f);
			frontLowerLegSprite.spriteTransform.localScale = new Vector3(frontLowerLegSprite.size.x * this.leftArm.upperArmScale, frontLowerLegSprite.size.y, 1f);
		}
		else
		{
			rearLowerLegSprite.sprite.size = new Vector2(rearLowerLegSprite.size.x * this.rightArm.upperArmScale, rearLowerLegSprite.size.y);
			frontLowerLegSprite.sprite.size = new Vector2(frontLowerLegSprite.size.x * this.leftArm.upperArmScale, frontLowerLegSprite.size.y);

			rearLowerLegSprite.sprite.ReMesh();
			frontLowerLegSprite.sprite.ReMesh();
		}
	}

	public PhysicsBikeSprite GetSprite(BikePart part)
	{
		return bikeSprites[(int)part];
	}

	public BikeSprite this[BikePart part]
	{
		get { return bikeSprites[(int)part]; }
	}
}
