using UnityEngine;

// The bike's engine: works out RPM and load from the rear wheel and the throttle, and feeds them to the engine sound event.
public class Engine : MonoBehaviour
{
    public float idleRPM = 1800f;
    public float maxRPMGround = 10500f;
    public float maxRPMAir = 12500f;
    public float minLoad = 0f;
    public float maxLoad = 1f;
    public float rpmPerWheelSpin = 260f;   // RPM per radian/s of the rear wheel.
    public float rpmRise = 16000f;         // RPM/s when revving freely.
    public float rpmFall = 9000f;
    public float loadResponse = 8f;

    private FMOOD_Event sound;

    public float RPM { get; private set; }
    public float load { get; private set; }

    void Awake()
    {
        sound = GetComponent<FMOOD_Event>();
        Reset();
    }

    public void Reset()
    {
        RPM = idleRPM;
        load = minLoad;
    }

    public void UpdateEngine(PlayerBike bike, bool throttle, bool brake, bool isInAir, bool hasCrashed, float rearWheelAngVel, float slope, float dt, float lean, float velocityX)
    {
        throttle &= !hasCrashed;

        float targetRPM;
        float targetLoad;
        if (isInAir || hasCrashed)
        {
            targetRPM = throttle ? maxRPMAir : idleRPM;
            targetLoad = throttle ? 0.3f : 0f;
        }
        else
        {
            float wheelRPM = idleRPM + Mathf.Abs(rearWheelAngVel) * rpmPerWheelSpin;
            targetRPM = Mathf.Clamp(throttle ? Mathf.Max(wheelRPM, idleRPM * 2f) : wheelRPM, idleRPM, maxRPMGround);
            // Climbing, pulling a wheelie or still slow makes the engine work harder; braking lets it off.
            float effort = 0.55f + slope * 0.8f + Mathf.Max(0f, -lean) * 0.15f + (velocityX < 5f ? 0.2f : 0f);
            targetLoad = throttle ? effort : (brake ? 0f : 0.1f);
        }

        float rate = targetRPM > RPM ? rpmRise : rpmFall;
        RPM = Mathf.MoveTowards(RPM, targetRPM, rate * dt);
        load = Mathf.Clamp(Mathf.Lerp(load, targetLoad, Mathf.Clamp01(loadResponse * dt)), minLoad, maxLoad);
        UpdateSound();
    }

    // Follows a replayed engine; throttle (0..1) fades the load with distance and a slipping clutch (|clutch| up to 1) lets the revs fall to idle.
    public void UpdateEngineTo(float rpm, float load, float throttle, float clutch)
    {
        RPM = Mathf.Lerp(rpm, idleRPM, Mathf.Clamp01(Mathf.Abs(clutch)));
        this.load = Mathf.Clamp(load * Mathf.Clamp01(throttle), minLoad, maxLoad);
        UpdateSound();
    }

    private void UpdateSound()
    {
        if (sound != null)
        {
            sound.SetParameter("rpm", RPM);
            sound.SetParameter("load", load);
        }
    }
}
