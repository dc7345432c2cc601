/*
 * Turns a bike's wheel state into dust and lump particle emission, owning one child
 * DustParticleSystem of each kind. Live play goes through UpdateWithBike, which adds a throttle
 * boost and a ground-contact grace period before emitting. Replays go through UpdateWithReplay,
 * which emits the recorded per-wheel strength as is. Setters forward each setting to both systems.
 */
using UnityEngine;

public class DustEmitter : MonoBehaviour
{
	[SerializeField]
	private				DustParticleSystem	dustPrefab;
	[SerializeField]
	private				DustParticleSystem	lumpsPrefab;
	/// <summary>
	/// Both systems are instantiated from the prefabs in Awake, and every other member uses them,
	/// so none may be called before Awake.
	/// </summary>
	private				DustParticleSystem	dust;
	private				DustParticleSystem	lumps;
	[SerializeField]
	private				float				contactCooldown;
	private				float				contactCooldownTickFront;
	private				float				contactCooldownTickRear;
	[SerializeField]
	private				float				throttlePowerIncrease;
	[SerializeField]
	private				float				throttlePowerDecrease;
	[SerializeField]
	private				float				throttlePowerPenetrationBoost;
	[SerializeField]
	private				float				throttlePowerAngVelBoost;
	[SerializeField]
	private				float				strengthFalloff;
	/// <summary>
	/// Smoothed strength. One field is shared by both wheels, since EmitParticles runs for the rear
	/// wheel and then the front wheel on each update.
	/// </summary>
	private				float				strengthDrag;
	[SerializeField]
	private				float				minAngVel;
	[SerializeField]
	private				float				maxAngVel;
	[SerializeField]
	private				float				maxPenetration;
	
	/// <summary>
	/// Boost reserve in the range 0 to 1, starting full.
	/// </summary>
	private				float				throttlePower					= 1.0f;
	
	public				float				rearWheelStrength;
	public				float				frontWheelStrength;
	
	public	bool	isPaused	{	get	{ return dust.isPaused && lumps.isPaused; }
								set	{ dust.isPaused		= lumps.isPaused		= value; }	}
	
	public void		SetRenderQueue(int dustQueue, int lumpQueue)
	{
		dust.renderer.material.renderQueue		= dustQueue;
		lumps.renderer.material.renderQueue		= lumpQueue;
	}
	
	public void		Clear()
	{
		dust.particleSystem.Clear(false);
		lumps.particleSystem.Clear(false);
	}
	
	public Track	track	{	set	{ dust.track	= value;
									  lumps.track	= value; }	}
	
	void	Awake()
	{
		dust						= Instantiate(dustPrefab) as DustParticleSystem;
		lumps						= Instantiate(lumpsPrefab) as DustParticleSystem;

		dust.name = "DustParticles";
		lumps.name = "LumpParticles";

		GameObjectTools.AddChild(this.transform, dust.transform);
		GameObjectTools.AddChild(this.transform, lumps.transform);
	}
	
	public void		SetHasCameraFocus(bool hasCameraFocus)
	{
		dust.SetHasCameraFocus(hasCameraFocus);
		lumps.SetHasCameraFocus(hasCameraFocus);
	}
	
	public void		SetColor(Color color)
	{
		dust.SetColor(color);
		lumps.SetColor(color);
	}
	
	public void		UpdateWithReplay(Replay replay, float dt)
	{
		Replay.Wheel	rearWheel	= replay.rearWheel;
		Replay.Wheel	frontWheel	= replay.frontWheel;
		
		Vector3			rearPos		= new Vector3(rearWheel.pos.x, rearWheel.pos.y, 0);
		Vector3			frontPos	= new Vector3(frontWheel.pos.x, frontWheel.pos.y, 0);
		
		dust.Emit (true,  rearPos,  rearWheel.vel,  rearWheel.dustStrength);
		lumps.Emit(true,  rearPos,  rearWheel.vel,  rearWheel.dustStrength);
		dust.Emit (false, frontPos, frontWheel.vel, frontWheel.dustStrength);
		lumps.Emit(false, frontPos, frontWheel.vel, frontWheel.dustStrength);
	}
	
	public void		UpdateWithBike(PlayerBike bike, float dt)
	{
		float	throttleStrength = 0;
		
		// Throttling with the rear wheel on the ground spends the reserve and passes it as the
		// boost; otherwise the reserve refills. For example, a decrease of 2 with dt 0.1 takes it
		// from 1 to 0.8, so a fresh throttle gives the biggest burst.
		if (bike.isThrottling && bike.rearWheel.inContact)
		{
			throttlePower		= Mathf.Max(0, throttlePower - throttlePowerDecrease * dt);
			throttleStrength	= throttlePower;
		}
		else
		{
			throttlePower		= Mathf.Min(1, throttlePower + throttlePowerIncrease * dt);
		}

		float zPos = bike.bikeTransform.localPosition.z;

		rearWheelStrength   = EmitParticles(bike.rearWheel,  true,  throttleStrength, dt, zPos);
		// The front wheel never gets a throttle boost.
		frontWheelStrength  = EmitParticles(bike.frontWheel, false, 0,                dt, zPos);
	}
	
	float	EmitParticles(PlayerBike.Wheel wheel, bool isRearWheel, float power, float dt, float zPos)
	{
		float	penetration	= wheel.penetration;
		float	angVel		= wheel.angVel;
		
		//	add throttle strength boost
		penetration			*= (1 + power * throttlePowerPenetrationBoost);
		// Penetration is normalized by maxPenetration and capped at 1. Angular velocity is mapped
		// from minAngVel..maxAngVel to 0..1; for example, 15 with a range of 5 to 25 gives 0.5.
		penetration			= Mathf.Min(penetration / maxPenetration, 1);
		angVel				*= (1 + power * throttlePowerAngVelBoost);
		angVel				= (angVel-minAngVel) / (maxAngVel-minAngVel);
		angVel				= Mathf.Clamp01(angVel);
		
		float	thisStrength	= angVel * penetration;
		
		// Strength rises at once, then falls back by a strengthFalloff share of the gap per call.
		if (thisStrength > strengthDrag)
			strengthDrag = thisStrength;
		else		// inertia
			strengthDrag = Mathf.Lerp(strengthDrag, thisStrength, strengthFalloff);
		
		float	strength	= strengthDrag;
		
		if (isRearWheel)
		{
			// The cooldown counts calls, not seconds: after the wheel leaves the ground it keeps
			// emitting for contactCooldown more calls, then strength drops to 0.
			if (wheel.inContact)
				contactCooldownTickRear = contactCooldown;
			else if (contactCooldownTickRear > 0)
				contactCooldownTickRear--;
			else
				strength = 0;
		}
		else
		{
			if (wheel.inContact)
				contactCooldownTickFront = contactCooldown;
			else if (contactCooldownTickFront > 0)
				contactCooldownTickFront--;
			else
				strength = 0;
		}
		
		Vector3	pos		= wheel.pos;
		dust.Emit (isRearWheel, pos, wheel.vel, strength);
		lumps.Emit(isRearWheel, pos, wheel.vel, strength);
		
		return strength;
	}
}
