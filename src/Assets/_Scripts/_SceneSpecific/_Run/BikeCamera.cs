using UnityEngine;

// Follows the focused bike from in front of the track, looking a little ahead of it; zooms at the start gate and eases after resets.
public class BikeCamera : MonoBehaviour
{
    public float distance = 60f;       // how far in front of the track (towards -z) the camera sits
    public float lookAhead = 0.3f;     // seconds of the bike's speed to look ahead
    public float heightOffset = 2f;
    public float followSpeed = 6f;
    public float zoomTo = 10f;         // closer by this much at the start, eased out when the countdown ends

    private Track track;
    private float zoom;
    private float zoomFrom;
    private float zoomDuration;
    private float zoomTime;
    private float resetBlend;
    private float resetBlendTime;
    private Vector2 focus;

    public Bike bikeToFollow { get; private set; }

    public Vector3 position
    {
        get { return transform.position; }
    }

    public Vector3 positionWithoutZoom
    {
        get { return new Vector3(focus.x, focus.y, -distance); }
    }

    public void Setup(Track track, MutableDictionary environmentInfo)
    {
        this.track = track;
        RestartFromBeginning();
    }

    public void FollowBike(Bike bike)
    {
        Bike previous = bikeToFollow;
        bikeToFollow = bike;
        if (previous != null)
            previous.CameraFocusHasChanged();
        if (bike != null)
        {
            bike.CameraFocusHasChanged();
            focus = Target();
            Place();
        }
    }

    public void RestartFromBeginning()
    {
        zoom = zoomTo;
        zoomDuration = 0f;
        resetBlend = 0f;
        if (bikeToFollow != null)
            focus = Target();
        Place();
    }

    public void ZoomOutOver(float seconds)
    {
        zoomFrom = zoom;
        zoomDuration = Mathf.Max(seconds, 0.0001f);
        zoomTime = 0f;
    }

    // The bike was put somewhere else: glide there over blendTime instead of jumping.
    public void BikeReset(float blendTime)
    {
        resetBlendTime = Mathf.Max(blendTime, 0.0001f);
        resetBlend = resetBlendTime;
    }

    public void UpdateCamera()
    {
        if (bikeToFollow == null)
            return;

        float dt = Time.deltaTime;
        if (zoomDuration > 0f)
        {
            zoomTime += dt;
            zoom = Mathf.Lerp(zoomFrom, 0f, Drasania.Math.Smoothstep(Mathf.Clamp01(zoomTime / zoomDuration)));
            if (zoomTime >= zoomDuration)
                zoomDuration = 0f;
        }

        float speed = followSpeed;
        if (resetBlend > 0f)
        {
            resetBlend = Mathf.Max(0f, resetBlend - dt);
            speed /= 1f + 4f * resetBlend / resetBlendTime;
        }
        focus = Vector2.Lerp(focus, Target(), Mathf.Clamp01(speed * dt));
        Place();
    }

    private Vector2 Target()
    {
        Vector2 target = bikeToFollow.riderPos + bikeToFollow.riderVelocity * lookAhead;
        target.y += heightOffset;
        if (track != null)
            target.x = Mathf.Clamp(target.x, 0f, track.actualLength);
        return target;
    }

    private void Place()
    {
        transform.position = new Vector3(focus.x, focus.y, -distance + zoom);
    }
}
