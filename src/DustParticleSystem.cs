/*
 * Runs one Unity ParticleSystem of wheel dust, emitting particles off the track surface and then
 * moving them itself. Emit turns one strength value into zero or more particles placed and aimed
 * from the track plane under the wheel. LateUpdate reads the live particles back and culls them to
 * a per-device limit. It updates each particle only every fourth frame: particles that sink below
 * the track are pushed back onto it, friction applies there and damping in the air, and light
 * colors are refreshed. track must be set before Emit is called.
 */
using UnityEngine;

public class DustParticleSystem : MonoBehaviour
{
	/// <summary>
	/// Each particle is touched once per this many frames; Start raises the friction and damping
	/// factors to the fourth power to match.
	/// </summary>
	private const		int					updateEveryNFrame			= 4;
	public				Track				track;
	[SerializeField]
	private				string				texturePath;
	[SerializeField]
	private				float				upSpeed;
	[SerializeField]
	private				float				friction					= 0.1f;
	[SerializeField]
	private				float				damping						= 0.1f;
	[SerializeField]
	private				float				xMinOffset					= -0.4f;
	[SerializeField]
	private				float				xMaxOffset					=  0.4f;
	[SerializeField]
	private				float				yMinOffset					= -0.8f;
	[SerializeField]
	private				float				yMaxOffset					= -1.2f;
	[SerializeField]
	private				float				minAngle					= 2.0f;
	[SerializeField]
	private				float				maxAngle					= 25.0f;
	[SerializeField]
	private				float				strengthAngle				= 55.0f;
	[SerializeField]
	private				float				minSpeed					= 4.0f;
	[SerializeField]
	private				float				maxSpeed					= 6.0f;
	[SerializeField]
	private				float				strengthSpeed				= 6.0f;
	[SerializeField]
	private				float				rearMaxSize;
	[SerializeField]
	private				float				rearMinSize;
	[SerializeField]
	private				float				frontMaxSize;
	[SerializeField]
	private				float				frontMinSize;
	[SerializeField]
	private				float				timeToLive					= 1.1f;
	[SerializeField]
	private				float				velocityInheritance			= 0.95f;
	[SerializeField]
	private				float[]				emitThresholds				= new float[2];
	
	/// <summary>
	/// Per-update velocity multipliers covering four frames; for example, friction 0.1 gives 0.9^4
	/// = 0.6561.
	/// </summary>
	private				float				oneMinusFrictionTimeScaled	= 1.0f;
	private				float				oneMinusDampingTimeScaled	= 1.0f;
	private				ParticleSystem		particleSystem;
	private				ParticleSystem.Particle[]	particles;
	/// <summary>
	/// Marks particles culled this frame so the update loop skips them; each mark is cleared as it
	/// is skipped.
	/// </summary>
	private				bool[]				particleMapOfDeath;
	private				int					updateOffset;
	private				Color32				dustColor;
	private				bool				hasCameraFocus;
	
	/// <summary>
	/// Calls Pause or Play only on a change; the false argument leaves child systems alone.
	/// </summary>
	public	bool	isPaused	{	get	{ return particleSystem.isPaused; }
								set	{ if (value != particleSystem.isPaused)
									  {
										  if (value)		particleSystem.Pause(false);
										  else				particleSystem.Play(false);
									  }}}
	
	public								DustParticleSystem() {}
	
	private		void Start()
	{
		oneMinusFrictionTimeScaled		= Mathf.Pow(1.0f - friction, 4);
		oneMinusDampingTimeScaled		= Mathf.Pow(1.0f - damping,  4);
		// Converts the three angle fields from degrees to radians. Start runs once, so they are
		// not converted twice.
		minAngle						= 0.017453292f * minAngle;
		maxAngle						= 0.017453292f * maxAngle;
		strengthAngle					= 0.017453292f * strengthAngle;
		// The starting buffer is the larger device particle limit capped at 200, plus 50; for
		// example, limits 150 and 80 give 200. LateUpdate grows it when the system holds more.
		particles						= new ParticleSystem.Particle[Mathf.Min(200, Mathf.Max(Platform.device.maxParticlesSelf, Platform.device.maxParticlesOthers)) + 50];
		particleMapOfDeath				= new bool[particles.Length];
		particleSystem					= base.particleSystem;
		
		Material	sharedMaterial		= particleSystem.renderer.sharedMaterial;
		sharedMaterial.mainTexture		= GameResources.LoadTexture(texturePath);
	}
	
	public void		SetColor(Color color)
	{
		dustColor						= color;
	}
	
	public void		SetHasCameraFocus(bool hasCameraFocus)
	{
		this.hasCameraFocus				= hasCameraFocus;
	}
	
	public void		Emit(bool isRearWheel, Vector3 position, Vector2 velocity, float strength)
	{
		if (!particleSystem) return;
		
		// Emits one particle per threshold reached, stopping at the first threshold above
		// strength. For example, thresholds 0.1 and 0.5 give one particle at strength 0.3 and two
		// at 0.6.
		for (int i = 0; i < emitThresholds.Length; i++)
		{
			if (strength < emitThresholds[i]) return;
			
			EmitParticle(isRearWheel, position, velocity, strength);
		}
	}
	
	void	EmitParticle(bool isRearWheel, Vector3 position, Vector2 velocity, float strength)
	{
		Plane2			plane			= track.GetPlaneAt(position.x);
		Vector2			up				= plane.normal;
		Vector2			right			= new Vector2(-plane.normal.y, plane.normal.x);
		
		float			xOffset			= Random.Range(xMinOffset, xMaxOffset);
		float			yOffset			= Random.Range(yMinOffset, yMaxOffset);
		
		position.x						+= -xOffset * right.x + yOffset * up.x;
		position.y						+= -xOffset * right.y + yOffset * up.y;
		
		//	this is so that we get more speed in strong up-dips, i.e. 'float'
		float			vDotUp			= Vector2.Dot(velocity, up);
		// Sets the velocity component along the normal to upSpeed, given a unit normal, before the
		// sideways scaling and random kick.
		velocity						+= (upSpeed-vDotUp) * up;
		
		velocity.x						*= velocityInheritance;
		
		float			angle			= Random.Range(minAngle, maxAngle) + strengthAngle*strength;
		float			speed			= Random.Range(minSpeed, maxSpeed) + strengthSpeed*strength;
		// The kick runs along the surface, rotated by angle; both angle and speed grow with
		// strength.
		Vector2			moveDir			= (speed) * Drasania.Math.Rotate(right, -angle);
		velocity						+= moveDir;
		
		float			maxSize, minSize;
		
		if (isRearWheel)
		{
			maxSize						= rearMaxSize;
			minSize						= rearMinSize;
		}
		else
		{
			maxSize						= frontMaxSize;
			minSize						= frontMinSize;
		}
		
		float			size			= Random.Range(minSize, maxSize) * strength;
		// Motion over one frame. The particle starts one frame behind the wheel, and the
		// low-quality path samples the light color ten frames ahead.
		Vector3			trueVelocity	= velocity * Time.deltaTime;
		Color32			color;
		
		if (Platform.device.wantedQuality <= Platform.Unity_LowQuality)
		{
			color						= track.GetLightColorAt(position.x + 10 * trueVelocity.x);
			// Channels are multiplied as ints before dividing, so the result never exceeds 255;
			// for example, 200 * 128 / 255 = 100.
			color.r						= (byte)(color.r * dustColor.r / 255);
			color.g						= (byte)(color.g * dustColor.g / 255);
			color.b						= (byte)(color.b * dustColor.b / 255);
		}
		else
		{
			color						= dustColor;
		}
			
		
		ParticleSystem.Particle		particle		= new ParticleSystem.Particle();
		particle.position				= position - trueVelocity;
		particle.velocity				= velocity;
		particle.size					= size;
		particle.lifetime				= timeToLive;
		particle.color					= color;
		particle.rotation				= Random.Range(0, 360);
		particle.startLifetime			= timeToLive;
		particle.randomSeed				= (uint)UnityEngine.Random.seed;

		particleSystem.Emit(particle);
	}

	void FixedUpdate()
	{
		isPaused						= MonoSingleton<GameSystem>.instance.isPaused;
	}

	void            LateUpdate()
	{
        if (track && !MonoSingleton<GameSystem>.instance.isPaused)
        {
            bool		shouldUpdateColors  = Platform.device.shouldUpdateDustColor;
            int			numberOfParticles   = particleSystem.particleCount;
            if (particles.Length < numberOfParticles)
            {
                particles			= new ParticleSystem.Particle[numberOfParticles + 25];
                particleMapOfDeath	= new bool[particles.Length];
            }

            int			maxParticles;
            if (hasCameraFocus)
                maxParticles		= Platform.device.maxParticlesSelf;
            else
                maxParticles		= Platform.device.maxParticlesOthers;

            int liveParticleCount   = particleSystem.GetParticles(particles);
            // Kills live minus maxParticles particles at random indices; for example, 130 live
            // with a limit of 100 gives 30 kills.
            for (int i = liveParticleCount; i > maxParticles; i--)
            {
                int randomIndex					= Random.Range(0, i);
                particles[randomIndex].lifetime = 0;
                particleMapOfDeath[randomIndex] = true;
            }

            Vector3		position;
            float		posX, posY;
            Vector3		currentVelocity;
            Plane2		plane;
            float		scale			= track.scale.x;
            float		maxX			= track.actualLength - scale;
            for (int i = 0; i < liveParticleCount; i++)
            {
                if (particleMapOfDeath[i])
                {
                    particleMapOfDeath[i]	= false;
                    continue;
                }

                // updateOffset rises by one each frame, so each index is visited every fourth
                // frame and about a quarter of the particles are processed per frame.
                bool		updateThis		= (i + updateOffset) % updateEveryNFrame == 0;
                if (! updateThis)
                    continue;

                position					= particles[i].position;
                posX						= position.x;
                posY						= position.y;

                currentVelocity				= particles[i].velocity;

                // Particles before 0 or beyond the track length minus one scale unit are killed.
                if (posX < 0)
                {
                    particles[i].lifetime   = 0;
                    continue;
                }

                if (posX > maxX)
                {
                    posX					= maxX;
                    particles[i].lifetime   = 0;
                    continue;
                }

                plane						= track.GetPlaneAt(posX);
                // Signed distance from the plane, where negative means below the surface; the
                // warning reports when it disagrees with plane.Distance.
                float	high				= plane.normal.x * posX + plane.normal.y * posY + plane.d;
                float	dDelta				= Mathf.Abs(high - plane.Distance(position));
                if (dDelta > 0.0001)
                {
                    Debug.LogWarning("distances doesn't match! delta = " + dDelta);
                }
                float	oneMinusTimeScaled;

                // Below the surface, the particle is moved back along the normal onto the plane
                // and slowed by friction; above it, only damping applies.
                if (high < 0)
                {
                    posX					-= plane.normal.x * high;
                    posY					-= plane.normal.y * high;

                    oneMinusTimeScaled		= oneMinusFrictionTimeScaled;
                }
                else
                {
                    oneMinusTimeScaled		= oneMinusDampingTimeScaled;
                }

                currentVelocity.x			*= oneMinusTimeScaled;
                currentVelocity.y			*= oneMinusTimeScaled;
                currentVelocity.z			= 0;

                if (shouldUpdateColors)
                {
                    Color32	color;
                    track.GetInterpolatedLightColorAt(posX, out color, scale);
                    color.r					= (byte)(color.r * dustColor.r / 255);
                    color.g					= (byte)(color.g * dustColor.g / 255);
                    color.b					= (byte)(color.b * dustColor.b / 255);
                    // Keeps the particle's existing alpha; only RGB follows the track light.
                    color.a					= particles[i].color.a;
                    particles[i].color		= color;
                }

                particles[i].velocity		= currentVelocity;

                position.x					= posX;
                position.y					= posY;

                particles[i].position		= position;
            }

            // Writes back the full live count, including culled particles with zero lifetime,
            // which the system then removes.
            particleSystem.SetParticles(particles, liveParticleCount);
            updateOffset					= updateOffset + 1;
        }
	}
}
