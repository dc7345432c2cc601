/*
 * Compares the bike's state with the state saved at the last Update and plays a sound on each
 * change: the start of a jump, a wheel touching down, the crash, each new body contact after it,
 * and the rocket firing. BikeReset clears the saved state, so a reset bike starts with nothing
 * counted as airborne or touching.
 */
using UnityEngine;

// Watches the player's bike each physics step and plays (and so records) its jump, landing, crash, body-hit and rocket sounds.
public class BikeSoundController
{
    private const float HardLandingSpeed = 12f;   // downward speed (units/s) of a full-strength landing
    private const float HitSpeed = 10f;

    private readonly PlayerBike bike;
    private bool wasJumping;
    private bool wasCrashed;
    private bool wasRocket;
    private bool wasRiderContact;
    private bool wasTorsoContact;
    private bool rearWasInAir;
    private bool frontWasInAir;
    private float rearFallSpeed;
    private float frontFallSpeed;

    public BikeSoundController(PlayerBike bike)
    {
        this.bike = bike;
    }

    public void BikeReset()
    {
        wasJumping = wasCrashed = wasRocket = wasRiderContact = wasTorsoContact = false;
        rearWasInAir = frontWasInAir = false;
        rearFallSpeed = frontFallSpeed = 0f;
    }

    public void Update(bool isThrottling)
    {
        BikeSound sound = MonoSingleton<GameSoundManager>.instance.bikeSound;

        bool jumping = bike.isJumping;
        if (jumping && !wasJumping && !bike.hasCrashed)
        {
            // Throttling raises the jump's pitch 0.1 above the clip's own.
            sound.PlayJump(1f, isThrottling ? 0.1f : 0f);
        }
        wasJumping = jumping;

        // The harder of the two wheels counts: a fall speed of 9 gives 9 / 12 = 0.75, above 0.6,
        // so both the crunch and the impact play.
        float landing = Mathf.Max(Landing(bike.rearWheel, ref rearWasInAir, ref rearFallSpeed), Landing(bike.frontWheel, ref frontWasInAir, ref frontFallSpeed));
        if (landing > 0.1f)
        {
            sound.PlayWheelCrunch(landing, 1f, 0f);
            if (landing > 0.6f)
            {
                sound.PlayBikeImpact(landing, 1f, 0f);
            }
        }

        if (bike.hasCrashed && !wasCrashed)
        {
            // BikeSound's voice pause may still drop this shout.
            sound.PlayRiderArgh(1f, 0f);
        }
        wasCrashed = bike.hasCrashed;

        if (bike.hasCrashed)
        {
            // A rider speed of 5 gives strength 0.5; 10 or more gives 1.
            float strength = Mathf.Clamp01(bike.riderVelocity.magnitude / HitSpeed);
            // A torso contact wins over a limb contact in the same step.
            if (bike.riderTorsoIsInContact && !wasTorsoContact)
            {
                sound.PlayBodyTorsoHit(strength, 1f, 0f);
            }
            else if (bike.riderIsInContact && !wasRiderContact)
            {
                sound.PlayBodyLimbHit(strength, 1f, 0f);
            }
        }
        // Contacts are tracked before a crash too, so a contact the rider already has when
        // crashing plays no hit.
        wasTorsoContact = bike.riderTorsoIsInContact;
        wasRiderContact = bike.riderIsInContact;

        bool rocket = bike.bikeNode.rocketEnabled;
        if (rocket && !wasRocket)
        {
            sound.PlayRocket(1f, 0f);
        }
        wasRocket = rocket;
    }

    // Strength (0..1) of a wheel touching down this step, from how fast it was falling.
    private static float Landing(PlayerBike.Wheel wheel, ref bool wasInAir, ref float fallSpeed)
    {
        float strength = 0f;
        if (wheel.inContact)
        {
            if (wasInAir)
            {
                strength = Mathf.Clamp01(fallSpeed / HardLandingSpeed);
            }
        }
        else
        {
            // Updated every step in the air, so the last airborne step sets the landing strength;
            // a rising wheel stores 0.
            fallSpeed = Mathf.Max(0f, -wheel.vel.y);
        }
        wasInAir = !wheel.inContact;
        return strength;
    }
}
