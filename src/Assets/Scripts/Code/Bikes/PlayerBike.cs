/*
 * Drives the player's bike by mirroring a BikePhysics simulation into the cached rider, bike and
 * wheel state that the rest of the game reads. Awake builds the physics, the render node and both
 * wheels. UpdateParticles divides by Time.fixedDeltaTime, so it is meant to run once per fixed
 * step. It copies positions, derives velocities and runs the crash timers that trigger an
 * automatic reset. UpdateGraphics poses the sprites and then reads the bike rotation back from
 * them. Update feeds throttle, brake, lean, wheel spin and track slope to the engine on every
 * unpaused frame.
 */
using UnityEngine;

public class PlayerBike : Bike
{
    private const float  maxCrashTimeBeforeReset = 60f;
    private const float  maxThrownOffTimeBeforeCrash = 0.7f;
    private const float  timeToLieStillBeforeReset = 1.7f;
    private const float  wheelLostTimeBeforeCrash = 2f;    
    private const float  loseWheelsAfterTime = 1f;

    private float         riderBeenCrashingForTime;
    private float         riderBeenLayingStillForTime;
	public BikeSoundController soundController;

	public bool turboEnabled;

	public Sprite[] skeletonSprites;
	
	public BikePhysics physics;
	public System.IntPtr physicsPtr = new System.IntPtr(0);
    public ReplayRecorder replayRecorder;
    
    // State.
    public bool braking;
    public Vector2 lean;

	/// <summary>
	/// Per-wheel snapshot of the physics: position, finite-difference velocity and contact state,
	/// where any positive penetration counts as touching the ground.
	/// </summary>
	public class Wheel
	{
		public Vector2 pos;
		public Vector2 vel;
		public float angVel;
		public float penetration;
        public float maxStress;
        private float lostContactAtTime;

		public bool inContact { get { return penetration > 0.0f; } }

        /// <summary>
        /// Seconds since the last UpdatePosition call that saw the wheel in contact; it stays near
        /// zero while grounded and grows once contact is lost.
        /// </summary>
        public float inAirForTime { get { return Time.timeSinceLevelLoad - lostContactAtTime; } }

        public void ResetPosition(Vector2 pos)
        {
            this.pos = pos;
            vel = Vector2.zero;
        }

        public void UpdatePosition(Vector2 pos)
        {
            // Velocity is the displacement over one fixed step, so moving 0.1 units with a 0.02 s
            // step gives 5 units per second. ResetPosition moves pos first, so the next step
            // measures from the reset spot.
            vel = (pos - this.pos) / Time.fixedDeltaTime;
            this.pos = pos;
            // The contact timestamp is refreshed only while in contact, using the penetration
            // value held at the moment of this call.
            if (penetration > 0.0f)
            {
                lostContactAtTime = Time.timeSinceLevelLoad;
            }
        }
	}
	
	public PlayerBikeNode playerBikeNode { get { return (PlayerBikeNode)bikeNode; } }

    public Wheel rearWheel { get; private set; }
    public Wheel frontWheel { get; private set; }

    public bool isEasyMode { get; private set; }

    public bool throttling
    {
        set { isThrottling = value; }
    }

    /// <summary>
    /// True only when the rear wheel has been airborne for over 0.1 s and the front wheel left the
    /// ground more than 0.05 s before it. For example, front in air for 0.3 s and rear for 0.15 s
    /// gives 0.15 &gt; 0.1 and 0.2 &lt; 0.3, so it is a jump.
    /// </summary>
    public override bool isJumping
    {
        get
        {
            float frontWheelAirTime = frontWheel.inAirForTime;
            float rearWheelAirTime = rearWheel.inAirForTime;
            float splitSecond = 0.05f;
            return rearWheelAirTime > 0.1f && rearWheelAirTime + splitSecond < frontWheelAirTime;
        }
    }

    /// <summary>
    /// True whenever either wheel touches, so it also holds while simply riding along the ground.
    /// </summary>
    public override bool isLanding
    {
        get { return rearWheel.inContact || frontWheel.inContact; }
    }
	
	/// <summary>
	/// Creates the physics, the render node and the wheels before any update runs; the node is
	/// built with this bike and the skin from the local player's public profile.
	/// </summary>
	protected override void Awake()
	{
		base.Awake();
        isReplay = false;

		BikeSkin bikeSkin = PublicProfile.GetMe().playerSkin.bikeSkin;

		physics = new BikePhysics();
		bikeNode = new PlayerBikeNode(this, bikeSkin);
		rearWheel = new Wheel();
        frontWheel = new Wheel();

        soundController = new BikeSoundController(this);
	}

	/// <summary>
	/// With the skeleton debug setting on, creates 48 tiny sprites, one per physics particle index.
	/// Each gets its own copy of the solid-colour material so the colours can differ: index 46 is
	/// red, 47 magenta and the rest green.
	/// </summary>
	void Start() {
		if (DebugSettings.instance.showBikeSkeleton) {
			skeletonSprites = new Sprite[48];
			for (int i = 0; i < skeletonSprites.Length; i++) {
				Sprite sprite = Sprite.Create("Particle " + i);

				Material skeletonMat = GameResources.LoadMaterial("Materials/Solid Color");
				skeletonMat = new Material(skeletonMat);
				skeletonMat.renderQueue = (int)GameRenderQueue.BikeDebugLines;
				
				if (i == 46) {
					skeletonMat.color = new Color(1f, 0f, 0f);
				}
				else if (i == 47) {
					skeletonMat.color = new Color(1f, 0f, 1f);
				}
				else {
					skeletonMat.color = new Color(0f, 1f, 0f);
				}

				sprite.renderer.sharedMaterial = skeletonMat;
				sprite.size = new Vector2(0.05f, 0.05f);

				sprite.ReMesh();

				skeletonSprites[i] = sprite;

				sprite.transform.parent = transform;
			}
		}
	}
    
    public void UseRocket()
    {
        MadSkillsPhysics.UseRocket(this);
    }

    /// <summary>
    /// Resynchronises the cached rider, bike and wheel positions from the physics as it now stands.
    /// It also clears velocities, crash timers, the engine and the sounds, so no motion or crash
    /// state carries over.
    /// </summary>
    public void ResetBike()
    {
        isThrottling = false;

        riderPos       = physics.GetPosition(PhysicsPart.RiderCenterOfMass);
		bikePos        = physics.GetPosition(PhysicsPart.BikeCenterOfMass);
        bikeRotation   = 0f;

        rearWheel.ResetPosition(physics.GetPosition(PhysicsPart.RearWheelCenter));
        frontWheel.ResetPosition(physics.GetPosition(PhysicsPart.FrontWheelCenter));

		riderVelocity = Vector3.zero;

        riderBeenLayingStillForTime = 0f;
        riderBeenCrashingForTime = 0f;

		playerBikeNode.UpdateParticles(this);

        engine.Reset();

        soundController.BikeReset();
    }

	private void ResetAfterCrash()
	{
        Debug.Log("ResetAfterCrash ____________  ");

        GameSystem gameSystem = MonoSingleton<GameSystem>.instance;

		const float backwardsSearchDistance = 4.0f;
		const float shift = -19.5f; //hack to get the challenge tracks to turn out right

		// Looks for a reset spot near the rider's x, searching up to 4 units backwards, then moves
		// the physics there, resets the bike through the game system and resets the camera.
		Vector2 resetPos = gameSystem.track.FindGoodResetSpot(riderPos.x, backwardsSearchDistance, 2.5f);

		MadSkillsPhysics.ResetBike(this, resetPos.x + shift, resetPos.y, false);
		gameSystem.ResetBike(this);
		gameSystem.bikeCamera.BikeReset(0.75f);
	}

	public void UpdateParticles()
	{
        LogicSystem logicSystem = MonoSingleton<LogicSystem>.instance;

        bikePos = physics.GetPosition(PhysicsPart.BikeCenterOfMass);
		
		Vector2 p = physics.GetPosition(PhysicsPart.RiderCenterOfMass);
		// Rider velocity is the position change over one fixed step, so it is only correct if this
		// runs once per fixed step.
		riderVelocity = (p - riderPos) / Time.fixedDeltaTime;
		riderPos = p;

		if (rearWheel != null && frontWheel != null) {
			rearWheel.UpdatePosition(physics.GetPosition(PhysicsPart.RearWheelCenter));
			frontWheel.UpdatePosition(physics.GetPosition(PhysicsPart.FrontWheelCenter));
		}

		// While crashed, a damping of 0.99999 is set each step and may be overridden below. After
		// 60 s of crash, or 1.7 s lying still, the bike is reset unless the finish line has been
		// crossed.
		if (hasCrashed) {
            riderBeenCrashingForTime += Time.fixedDeltaTime;

			MadSkillsPhysics.SetRiderDamp(this, 0.99999f);

			if (riderBeenCrashingForTime > maxCrashTimeBeforeReset && !logicSystem.hasCrossedFinishLine) {
				ResetAfterCrash();
			} else {
				// Multiplying by dt squared turns the squared speed back into the squared distance
				// moved this step; below 0.05 the rider counts as lying still.
				float riderVelSq = riderVelocity.sqrMagnitude * Time.fixedDeltaTime * Time.fixedDeltaTime;

				if (riderVelSq < 0.05f) {
					riderBeenLayingStillForTime += Time.fixedDeltaTime;
					if (riderBeenLayingStillForTime > timeToLieStillBeforeReset && !logicSystem.hasCrossedFinishLine) {
						ResetAfterCrash();
					}
				} else if (riderBeenCrashingForTime > 0.05f && riderVelSq * Time.fixedDeltaTime > 0.08333333333333333) {
					MadSkillsPhysics.SetRiderDamp(this, 0.9899f);
				} else if (riderBeenCrashingForTime > 0.05f && riderVelSq * Time.fixedDeltaTime > 0.05) {
					MadSkillsPhysics.SetRiderDamp(this, 0.9999f);
				} else {
					// Any other motion clears the still timer, so the 1.7 s must be continuous
					// stillness.
					riderBeenLayingStillForTime = 0f;
				}
			}
		}

        // The render node and dust update after the physics values are cached, so they read this
        // step's positions.
        playerBikeNode.UpdateParticles(this);
        dust.UpdateWithBike(this, Time.fixedDeltaTime);
	}

	public void UpdateGraphics()
	{
        if (DebugSettings.instance.showBikeSkeleton) {
			UpdateBikeSkeleton();
		}

        playerBikeNode.UpdateGraphics();

        // Bike rotation is read back from the bike sprite after the node has posed it, so it
        // matches what is drawn.
        bikeRotation = playerBikeNode.GetSprite(BikePart.Bike).physicsRotation;
	}

	private void UpdateBikeSkeleton()
	{
		for (int i = 0; i < skeletonSprites.Length; i++) {
            // Relies on PhysicsPart values running from 0 to 47, so that each sprite index matches
            // a particle.
            skeletonSprites[i].transform.localPosition = physics.GetPosition((PhysicsPart)i);
        }

        // Arm joints are then overwritten with the positions computed by the render node rather
        // than the raw particles.
        skeletonSprites[40].transform.localPosition = playerBikeNode.rightArm.shoulder;
        skeletonSprites[38].transform.localPosition = playerBikeNode.rightArm.lowerArmElbow;
        skeletonSprites[36].transform.localPosition = playerBikeNode.rightArm.hand;
        skeletonSprites[40].transform.localPosition = playerBikeNode.leftArm.shoulder;
        skeletonSprites[39].transform.localPosition = playerBikeNode.leftArm.lowerArmElbow;
        skeletonSprites[37].transform.localPosition = playerBikeNode.leftArm.hand;
        
        Vector3 pos = transform.position;

        DrawSkeletonLine(pos, PhysicsPart.Ass, PhysicsPart.Shoulder);
        DrawSkeletonLine(pos, PhysicsPart.RightKnee, PhysicsPart.Ass);
        DrawSkeletonLine(pos, PhysicsPart.RightFoot, PhysicsPart.RightKnee);
        DrawSkeletonLine(pos, PhysicsPart.RightHand, PhysicsPart.RightElbow);
        DrawSkeletonLine(pos, PhysicsPart.RightElbow, PhysicsPart.Shoulder);
        DrawSkeletonLine(pos, PhysicsPart.FrontWheelCenter, PhysicsPart.FrontWheelEdge);
        DrawSkeletonLine(pos, PhysicsPart.RearWheelCenter, PhysicsPart.RearWheelEdge);
        DrawSkeletonLine(pos, PhysicsPart.RearDamperAttachment, PhysicsPart.Fork);
        DrawSkeletonLine(pos, PhysicsPart.HandleBar, PhysicsPart.FrontWheelCenter);
        DrawSkeletonLine(pos, PhysicsPart.RearDamperAttachment, PhysicsPart.RearWheelCenter);
	}

	private void DrawSkeletonLine(Vector3 pos, PhysicsPart startParticle, PhysicsPart endParticle)
	{
		// The sprites were parented to this bike in Start, so their local positions are
		// bike-relative and adding pos gives world coordinates.
		Vector3 startPos = skeletonSprites[(int)startParticle].transform.localPosition;
		Vector3 endPos = skeletonSprites[(int)endParticle].transform.localPosition;
		Debug.DrawLine(pos + startPos, pos + endPos, Color.green);
	}

    //-----------------------------------------------------------------------
    public bool isFrontWheelInContact { get { return frontWheel.inContact; } }
    public bool isRearWheelInContact { get { return rearWheel.inContact; } }
    public bool isAirborne { get { return !isFrontWheelInContact && !isRearWheelInContact; } }

	protected override void Update()
	{
		base.Update();

        GameSystem gameSystem = MonoSingleton<GameSystem>.instance;
		
		// Nothing updates while the game is paused, including the engine.
		if (gameSystem.isPaused) {
			return;
		}
		
        if( engine )
        {
            var plane = gameSystem.track.GetPlaneAt(rearWheel.pos.x);
            // Slope is the negated x of the track normal under the rear wheel. For a track rising
            // left to right along (1,1), the normal is about (-0.707, 0.707), giving a slope of
            // 0.707 uphill.
            float slope = -plane.normal.x;
            // Only the rear wheel decides whether the engine treats the bike as airborne.
            bool isInAir = !rearWheel.inContact;
            engine.UpdateEngine(this, isThrottling, braking, isInAir, hasCrashed, rearWheel.angVel, slope, Time.deltaTime, lean.x, rearWheel.vel.x);
        }
	}

    /// <summary>
    /// Sprite lookup by part is delegated to the render node.
    /// </summary>
    public override BikeSprite this[BikePart part]
    {
        get { return playerBikeNode[part]; }
    }
}
