/*
 * Holds a single bike in static state. AddTrack and AddBike (or ResetBike, which adds the bike if
 * needed) must come before UpdatePhysics, which does nothing until ResetBike has measured the rest
 * lengths. Positions live in the bike's flat float array and the previous positions in State.prev,
 * so velocity is the difference between the two (verlet). Each UpdatePhysics splits the fixed step
 * into sub-steps that integrate, drive, lean, push the rocket, relax the sticks, collide with the
 * track and spin the wheels, then writes the results back to the bike.
 */
using UnityEngine;

// The bike and rider physics: a verlet rig of particles (BikePhysics.positions) held by sticks and springs,
// driven by throttle, brake, lean and rocket and colliding with the track's height line.
public static class MadSkillsPhysics
{
    /// <summary>
    /// Downward acceleration in units per second squared; each sub-step it moves a particle a
    /// further Gravity·h².
    /// </summary>
    private const float Gravity = 20f;
    private const float WheelRadius = 0.42f;
    private const float PartRadius = 0.12f;
    private const float DriveAcceleration = 16f;
    private const float MaxSpeed = 30f;
    private const float BrakeDeceleration = 30f;
    private const float RollingDrag = 0.008f;
    /// <summary>
    /// Wheel spin gained per second in the air under throttle, in radians per second; MaxWheelSpin
    /// caps it.
    /// </summary>
    private const float AirSpinUp = 80f;
    private const float MaxWheelSpin = 75f;
    private const float AirLeanTorque = 10f;
    private const float GroundLeanTorque = 6f;
    private const float RocketAcceleration = 22f;
    /// <summary>
    /// Seconds the rocket pushes after UseRocket.
    /// </summary>
    private const float RocketTime = 2.5f;
    /// <summary>
    /// Fraction of a spring's length error corrected per iteration, against 1 for the rigid frame
    /// and body.
    /// </summary>
    private const float SpringStiffness = 0.3f;
    /// <summary>
    /// Fraction of sliding speed along the ground removed per contact sub-step for frame and rider
    /// parts; wheels use 0.
    /// </summary>
    private const float Friction = 0.4f;
    /// <summary>
    /// The fixed step is split into SubSteps, and each sub-step relaxes the sticks Iterations
    /// times.
    /// </summary>
    private const int SubSteps = 2;
    private const int Iterations = 6;

    /// <summary>
    /// Particle indices into the position array, named after PhysicsPart.
    /// </summary>
    private const int RW = (int)PhysicsPart.RearWheelCenter, FW = (int)PhysicsPart.FrontWheelCenter;
    private const int RD = (int)PhysicsPart.RearDamperAttachment, FK = (int)PhysicsPart.Fork, HB = (int)PhysicsPart.HandleBar;
    private const int ASS = (int)PhysicsPart.Ass, SH = (int)PhysicsPart.Shoulder, HEAD = (int)PhysicsPart.Head;
    private const int RK = (int)PhysicsPart.RightKnee, RF = (int)PhysicsPart.RightFoot, LK = (int)PhysicsPart.LeftKnee, LF = (int)PhysicsPart.LeftFoot;
    private const int RE = (int)PhysicsPart.RightElbow, RH = (int)PhysicsPart.RightHand, LE = (int)PhysicsPart.LeftElbow, LH = (int)PhysicsPart.LeftHand;

    private static readonly int[] bikeParts = { RW, FW, RD, FK, HB };
    private static readonly int[] riderParts = { ASS, SH, HEAD, RK, RF, LK, LF, RE, RH, LE, LH };

    // Rest pose, relative to where the rear wheel touches the ground, bike facing +x.
    private static readonly int[] poseParts = { RW, FW, RD, FK, HB, ASS, SH, HEAD, RK, RF, LK, LF, RE, RH, LE, LH };
    /// <summary>
    /// pose[1] is the front wheel, so pose[1].x (1.55) is the wheelbase used by ResetBike.
    /// </summary>
    private static readonly Vector2[] pose = {
        new Vector2(0f, WheelRadius), new Vector2(1.55f, WheelRadius), new Vector2(0.45f, 1.05f), new Vector2(1.25f, 1.2f), new Vector2(1.1f, 1.45f),
        new Vector2(0.5f, 1.35f), new Vector2(0.9f, 2.05f), new Vector2(1.0f, 2.4f),
        new Vector2(1.0f, 1.25f), new Vector2(0.7f, 0.75f), new Vector2(1.0f, 1.25f), new Vector2(0.7f, 0.75f),
        new Vector2(0.95f, 1.65f), new Vector2(1.1f, 1.45f), new Vector2(0.95f, 1.65f), new Vector2(1.1f, 1.45f),
    };

    // Pairs of particles: the frame (rigid), the suspension (springs), the rider's body, and what holds the rider on the bike.
    private static readonly int[] frameSticks = { RD, FK, RD, HB, FK, HB, RW, FK, FW, RD };
    /// <summary>
    /// Rear wheel to damper, front wheel to fork and front wheel to bar: three springs.
    /// </summary>
    private static readonly int[] springs = { RW, RD, FW, FK, FW, HB };
    private static readonly int[] bodySticks = { ASS, SH, SH, HEAD, ASS, HEAD, ASS, RK, RK, RF, ASS, LK, LK, LF, SH, RE, RE, RH, SH, LE, LE, LH };
    private static readonly int[] seatSticks = { ASS, RD, ASS, FK, RF, RD, RF, FK, LF, RD, LF, FK, RH, HB, LH, HB, RK, FK, LK, FK };
    /// <summary>
    /// Indices into State.shoulderLengths, which ResetBike measures from shoulder to damper and
    /// from shoulder to bar.
    /// </summary>
    private const int ShoulderToSeat = 0, ShoulderToBar = 1;

    private class State
    {
        public PlayerBike bike;
        /// <summary>
        /// Previous positions; position minus prev is each particle's motion over the last
        /// sub-step.
        /// </summary>
        public float[] prev = new float[96];
        public float[] frameLengths, springLengths, bodyLengths, seatLengths, shoulderLengths;
        /// <summary>
        /// The wheel angles (radians) place the wheel edge particles; the spins (radians per
        /// second) are copied to the wheels' angVel.
        /// </summary>
        public float rearAngle, frontAngle, rearAngVel, frontAngVel;
        /// <summary>
        /// Depth of each wheel in the ground after the last collision; above 0 means on the ground.
        /// </summary>
        public float rearPenetration, frontPenetration;
        public Vector2 rearNormal = Vector2.up, frontNormal = Vector2.up;
        public float rocketTime;
        /// <summary>
        /// Multiplier on the rider's velocity at each UpdatePhysics: 1 keeps it, 0 stops the rider
        /// parts.
        /// </summary>
        public float riderDamp = 1f;
        /// <summary>
        /// Set at the finish line; while set, Collide never marks a crash.
        /// </summary>
        public bool finished;
    }

    private static State state;
    private static Track track;

    public static void AddTrack(Track newTrack)
    {
        track = newTrack;
    }

    public static void AddBike(PlayerBike bike)
    {
        state = new State { bike = bike };
    }

    public static void ResetBike(PlayerBike bike, float x, float y, bool isRaceStart)
    {
        // A first or different bike gets a fresh state.
        if (state == null || state.bike != bike)
        {
            AddBike(bike);
        }
        State s = state;
        float[] p = bike.physics.positions;
        float slope = 0f;
        if (track != null)
        {
            // Never inside the ground: stand on the higher of the two wheels' spots, tilted like the ground between them.
            float rear = track.GetInterpolatedHeightAt(x), front = track.GetInterpolatedHeightAt(x + pose[1].x);
            slope = Mathf.Atan2(front - rear, pose[1].x);
            // E.g. a rise from 0 to 1.55 over the wheelbase gives a 45° slope and y of at least
            // 1.55 - 1.55 · 0.707 ≈ 0.45.
            y = Mathf.Max(y, Mathf.Max(rear, front - pose[1].x * Mathf.Sin(slope)));
        }
        for (int i = 0; i < poseParts.Length; i++)
        {
            Vector2 at = new Vector2(x, y + 0.02f) + Drasania.Math.Rotate(pose[i], slope);
            Set(p, poseParts[i], at);
        }
        // Copying the positions into prev gives every particle zero velocity.
        System.Array.Copy(p, s.prev, p.Length);
        // Rest lengths are measured from this pose, so the rig starts with no stick under strain.
        s.frameLengths = Lengths(p, frameSticks);
        s.springLengths = Lengths(p, springs);
        s.bodyLengths = Lengths(p, bodySticks);
        s.seatLengths = Lengths(p, seatSticks);
        s.shoulderLengths = Lengths(p, new[] { SH, RD, SH, HB });
        s.rearAngle = s.frontAngle = s.rearAngVel = s.frontAngVel = 0f;
        s.rearPenetration = s.frontPenetration = 0f;
        s.rocketTime = 0f;
        s.riderDamp = 1f;
        // Only a race start clears finished; a reset during the race keeps it.
        if (isRaceStart)
        {
            s.finished = false;
        }
        // Wheel edges and centres of mass are set to match the new pose before the bike's
        // FixedUpdate and ResetBike run.
        UpdateDerivedParts(s);

        bike.hasCrashed = false;
        bike.riderIsInContact = bike.riderTorsoIsInContact = false;
        bike.bikeNode.rocketEnabled = false;
        bike.rearWheel.penetration = bike.frontWheel.penetration = 0f;
        bike.rearWheel.angVel = bike.frontWheel.angVel = 0f;
        bike.physics.firstTime = true;
        bike.physics.FixedUpdate();
        bike.ResetBike();
    }

    public static void UseRocket(PlayerBike bike)
    {
        if (state != null && state.bike == bike)
        {
            state.rocketTime = RocketTime;
        }
    }

    public static void SetRiderDamp(PlayerBike bike, float damp)
    {
        if (state != null && state.bike == bike)
        {
            state.riderDamp = damp;
        }
    }

    // After the finish line the rider can no longer crash.
    public static void CrossedFinishLine(PlayerBike bike)
    {
        if (state != null && state.bike == bike)
        {
            state.finished = true;
        }
    }

    public static void UpdatePhysics(Vector2 lean, bool throttle, bool brake)
    {
        // !state.bike is also true for a destroyed Unity object; frameLengths stays null until
        // ResetBike.
        if (state == null || track == null || state.frameLengths == null || !state.bike)
        {
            return;
        }
        State s = state;
        PlayerBike bike = s.bike;
        float[] p = bike.physics.positions;
        // E.g. a fixed step of 0.02 s gives sub-steps of h = 0.01 s.
        float h = Time.fixedDeltaTime / SubSteps;
        bool riding = !bike.hasCrashed;
        // A crashed rider cannot throttle, though the brake still works.
        throttle &= riding;

        foreach (int i in riderParts)
        {
            // Moves prev so that each rider particle's velocity is scaled by riderDamp: prev = p -
            // (p - prev) · damp.
            Set(s.prev, i, Get(p, i) - (Get(p, i) - Get(s.prev, i)) * s.riderDamp);
        }

        for (int step = 0; step < SubSteps; step++)
        {
            Integrate(s, p, h);
            Drive(s, p, h, throttle, brake);
            if (riding)
            {
                Lean(s, p, h, lean.x);
            }
            if (s.rocketTime > 0f)
            {
                Vector2 forward = (Get(p, FW) - Get(p, RW)).normalized;
                // The rocket accelerates only the bike's particles, along the line from rear to
                // front wheel; the rider follows through the sticks.
                foreach (int i in bikeParts)
                {
                    Move(p, i, forward * (RocketAcceleration * h * h));
                }
            }

            // Leaning forward (lean.x 1) sets shoulder-to-bar to 0.65 and shoulder-to-seat to 1.12
            // times their rest lengths, moving the rider toward the bar; the clamps keep them
            // within 0.6..1.4 and 0.85..1.15.
            float bar = s.shoulderLengths[ShoulderToBar] * Mathf.Clamp(1f - 0.35f * lean.x, 0.6f, 1.4f);
            float seat = s.shoulderLengths[ShoulderToSeat] * Mathf.Clamp(1f + 0.12f * lean.x, 0.85f, 1.15f);
            for (int it = 0; it < Iterations; it++)
            {
                Solve(p, frameSticks, s.frameLengths, 1f);
                Solve(p, springs, s.springLengths, SpringStiffness);
                Solve(p, bodySticks, s.bodyLengths, 1f);
                // Only a riding rider is held to the bike; after a crash the body moves free of
                // it.
                if (riding)
                {
                    Solve(p, seatSticks, s.seatLengths, 0.8f);
                    SolveStick(p, SH, RD, seat, 0.3f);
                    SolveStick(p, SH, HB, bar, 0.3f);
                }
            }

            Collide(s, p, h, riding);
            // Collide may have just set a crash, so the wheel spin in this same sub-step already
            // drops the throttle.
            riding = !bike.hasCrashed;
            UpdateWheelSpin(s, p, h, throttle && riding, brake);
        }

        if (s.rocketTime > 0f)
        {
            // The rocket counts down once per whole fixed step, not per sub-step.
            s.rocketTime -= Time.fixedDeltaTime;
            if (s.rocketTime <= 0f)
            {
                bike.bikeNode.rocketEnabled = false;
            }
        }

        UpdateDerivedParts(s);
        bike.rearWheel.angVel = s.rearAngVel;
        bike.frontWheel.angVel = s.frontAngVel;
        bike.rearWheel.penetration = s.rearPenetration;
        bike.frontWheel.penetration = s.frontPenetration;
        bike.physics.FixedUpdate();
        bike.UpdateParticles();
    }

    private static void Integrate(State s, float[] p, float h)
    {
        for (int k = 0; k < poseParts.Length; k++)
        {
            int i = poseParts[k];
            Vector2 at = Get(p, i);
            // Verlet step: the last motion carries on and gravity adds g·h², e.g. 20 · 0.01² =
            // 0.002 per sub-step.
            Vector2 next = at + (at - Get(s.prev, i)) + new Vector2(0f, -Gravity * h * h);
            Set(s.prev, i, at);
            Set(p, i, next);
        }
    }

    // Throttle (through the rear wheel), brakes and rolling drag (through either wheel on the ground) speed up or slow down the whole rig along the ground.
    private static void Drive(State s, float[] p, float h, bool throttle, bool brake)
    {
        bool rearDown = s.rearPenetration > 0f, frontDown = s.frontPenetration > 0f;
        if (!rearDown && !frontDown)
        {
            return;
        }
        // The rear wheel's ground sets the direction when that wheel is down, otherwise the front
        // wheel's.
        Vector2 along = Along(rearDown ? s.rearNormal : s.frontNormal);
        float speed = Vector2.Dot(Get(p, RW) - Get(s.prev, RW), along) / h;
        // Drag grows with the square of speed: speed 10 gives -0.8.
        float accel = -RollingDrag * speed * Mathf.Abs(speed);
        if (throttle && rearDown)
        {
            // Throttle fades as speed nears MaxSpeed: at 15 it gives 16 · 0.5 = 8, at 30 or more
            // it gives 0.
            accel += DriveAcceleration * Mathf.Clamp01(1f - speed / MaxSpeed);
        }
        if (brake)
        {
            // The |speed| / h cap stops the bike within one sub-step at most, without reversing
            // it.
            accel -= Mathf.Sign(speed) * Mathf.Min(BrakeDeceleration, Mathf.Abs(speed) / h);
        }
        foreach (int i in poseParts)
        {
            // Every particle moves by the same amount, so the drive changes speed without bending
            // the rig.
            Move(p, i, along * (accel * h * h));
        }
    }

    // Leaning turns the whole rig about its centre: positive lean (forward) turns it clockwise.
    private static void Lean(State s, float[] p, float h, float lean)
    {
        if (lean == 0f)
        {
            return;
        }
        bool inAir = s.rearPenetration <= 0f && s.frontPenetration <= 0f;
        // Leaning turns the rig faster in the air than on the ground.
        float turn = -lean * (inAir ? AirLeanTorque : GroundLeanTorque) * h * h;
        Vector2 centre = Vector2.zero;
        foreach (int i in poseParts)
        {
            centre += Get(p, i);
        }
        centre /= poseParts.Length;
        foreach (int i in poseParts)
        {
            Vector2 r = Get(p, i) - centre;
            // Moving each particle at right angles to its offset from the centre makes a small
            // rotation; since prev is left alone, verlet turns the move into spin.
            Move(p, i, new Vector2(-r.y, r.x) * turn);
        }
    }

    private static void Collide(State s, float[] p, float h, bool riding)
    {
        PlayerBike bike = s.bike;
        // Wheels collide without friction here; Drive handles their speed along the ground.
        s.rearPenetration = CollideParticle(s, p, RW, WheelRadius, 0f, out s.rearNormal);
        s.frontPenetration = CollideParticle(s, p, FW, WheelRadius, 0f, out s.frontNormal);

        // The rear damper may scrape the ground; the fork or bar touching it means the bike is over.
        bool frameHit = false;
        // Starts at 2 to skip the two wheels handled above.
        for (int k = 2; k < bikeParts.Length; k++)
        {
            Vector2 n;
            frameHit |= CollideParticle(s, p, bikeParts[k], PartRadius, Friction, out n) > 0f && bikeParts[k] != RD;
        }
        bool torsoHit = false, limbHit = false;
        foreach (int i in riderParts)
        {
            Vector2 n;
            bool hit = CollideParticle(s, p, i, PartRadius, Friction, out n) > 0f;
            // Ass, shoulder and head make up the torso; the other rider parts are limbs.
            if (i == ASS || i == SH || i == HEAD)
                torsoHit |= hit;
            else
                limbHit |= hit;
        }

        // Limb contacts alone never crash the rider.
        if (riding && !s.finished && (torsoHit || frameHit))
        {
            bike.hasCrashed = true;
        }
        bike.riderTorsoIsInContact = torsoHit;
        bike.riderIsInContact = torsoHit || limbHit;
    }

    // Pushes a particle out of the ground line; returns how deep it was. Its speed into the ground is removed and friction slows it along it.
    private static float CollideParticle(State s, float[] p, int i, float radius, float friction, out Vector2 normal)
    {
        Vector2 at = Get(p, i);
        normal = Vector2.up;
        float deepest = 0f;
        // last is xsize - 2 so that column c + 1 is still a point of the height map.
        int last = track.hmap.xsize - 2;
        int from = Mathf.Clamp(track.GetColumn(at.x - radius), 0, last);
        int to = Mathf.Clamp(track.GetColumn(at.x + radius), 0, last);
        for (int c = from; c <= to; c++)
        {
            Vector2 a, b;
            track.GetPointAt(c, out a);
            track.GetPointAt(c + 1, out b);
            Vector2 segment = b - a;
            // Left normal of the segment: for a segment running toward +x it points toward +y.
            Vector2 up = new Vector2(-segment.y, segment.x).normalized;
            float t = Mathf.Clamp01(Vector2.Dot(at - a, segment) / segment.sqrMagnitude);
            Vector2 offset = at - (a + segment * t);
            float distance = offset.magnitude;
            bool below = Vector2.Dot(offset, up) < 0f;
            // Below the line the whole distance is inside the ground; above it, only the part of
            // the radius not covered by the distance.
            float penetration = below ? radius + distance : radius - distance;
            if (penetration > deepest)
            {
                deepest = penetration;
                // Above the line the normal points away from the closest point, so segment ends
                // push out round; on or below the line the segment's own normal is used.
                normal = below || distance < 1e-5f ? up : offset / distance;
            }
        }
        if (deepest > 0f)
        {
            Vector2 velocity = at - Get(s.prev, i);
            // Only motion into the ground is removed; motion away from it is kept.
            float into = Mathf.Min(Vector2.Dot(velocity, normal), 0f);
            velocity -= normal * into;
            Vector2 along = Along(normal);
            // Friction 0.4 keeps 60% of the sliding speed.
            velocity -= along * (Vector2.Dot(velocity, along) * friction);
            at += normal * deepest;
            Set(p, i, at);
            // prev moves with the particle, so the push-out adds no speed.
            Set(s.prev, i, at - velocity);
        }
        return deepest;
    }

    // Wheels on the ground roll with it; in the air the throttle spins the rear wheel up and the brake stops both.
    private static void UpdateWheelSpin(State s, float[] p, float h, bool throttle, bool brake)
    {
        s.rearAngVel = Spin(s, p, RW, s.rearPenetration, s.rearNormal, s.rearAngVel, h, throttle, brake);
        // The front wheel is never throttled.
        s.frontAngVel = Spin(s, p, FW, s.frontPenetration, s.frontNormal, s.frontAngVel, h, false, brake);
        s.rearAngle += s.rearAngVel * h;
        s.frontAngle += s.frontAngVel * h;
    }

    private static float Spin(State s, float[] p, int wheel, float penetration, Vector2 normal, float angVel, float h, bool throttle, bool brake)
    {
        if (penetration > 0f)
        {
            // Rolling without slip: 10 units/s along the ground with radius 0.42 gives about 23.8
            // rad/s.
            return Vector2.Dot(Get(p, wheel) - Get(s.prev, wheel), Along(normal)) / h / WheelRadius;
        }
        if (brake)
        {
            // Braking in the air stops the spin twice as fast as the throttle builds it up.
            return Mathf.MoveTowards(angVel, 0f, AirSpinUp * 2f * h);
        }
        if (throttle)
        {
            return Mathf.Min(angVel + AirSpinUp * h, MaxWheelSpin);
        }
        // Free spin slows by about 18% per second.
        return angVel * (1f - 0.2f * h);
    }

    // Wheel edges follow the wheels' spin; the centres of mass are averages of the rig.
    private static void UpdateDerivedParts(State s)
    {
        float[] p = s.bike.physics.positions;
        // The angle is negated, so positive spin turns the edge clockwise, the way a wheel rolling
        // toward +x turns.
        Set(p, (int)PhysicsPart.RearWheelEdge, Get(p, RW) + new Vector2(Mathf.Cos(-s.rearAngle), Mathf.Sin(-s.rearAngle)) * WheelRadius);
        Set(p, (int)PhysicsPart.FrontWheelEdge, Get(p, FW) + new Vector2(Mathf.Cos(-s.frontAngle), Mathf.Sin(-s.frontAngle)) * WheelRadius);
        Vector2 bikeCentre = Vector2.zero;
        foreach (int i in bikeParts)
        {
            bikeCentre += Get(p, i);
        }
        // The bike's centre is the average of its five particles; the rider's is halfway between
        // ass and shoulder.
        Set(p, (int)PhysicsPart.BikeCenterOfMass, bikeCentre / bikeParts.Length);
        Set(p, (int)PhysicsPart.RiderCenterOfMass, (Get(p, ASS) + Get(p, SH)) * 0.5f);
    }

    private static void Solve(float[] p, int[] pairs, float[] lengths, float stiffness)
    {
        for (int k = 0; k < lengths.Length; k++)
        {
            SolveStick(p, pairs[2 * k], pairs[2 * k + 1], lengths[k], stiffness);
        }
    }

    private static void SolveStick(float[] p, int a, int b, float length, float stiffness)
    {
        Vector2 pa = Get(p, a), pb = Get(p, b);
        Vector2 d = pb - pa;
        float current = d.magnitude;
        // Two particles at one spot give no direction to push along, so the stick is skipped.
        if (current < 1e-6f)
        {
            return;
        }
        // Each end takes half the error: with length 1, current 1.2 and stiffness 1, each end
        // moves 0.1 toward the other.
        Vector2 correction = d * ((current - length) / current * 0.5f * stiffness);
        Set(p, a, pa + correction);
        Set(p, b, pb - correction);
    }

    private static float[] Lengths(float[] p, int[] pairs)
    {
        // pairs holds two indices per stick.
        float[] lengths = new float[pairs.Length / 2];
        for (int k = 0; k < lengths.Length; k++)
        {
            lengths[k] = Vector2.Distance(Get(p, pairs[2 * k]), Get(p, pairs[2 * k + 1]));
        }
        return lengths;
    }

    private static Vector2 Along(Vector2 normal)
    {
        // The normal turned a quarter turn clockwise: up (0,1) gives +x (1,0).
        return new Vector2(normal.y, -normal.x);
    }

    private static Vector2 Get(float[] p, int i)
    {
        // Particle i is stored at 2i (x) and 2i+1 (y).
        return new Vector2(p[2 * i], p[2 * i + 1]);
    }

    private static void Set(float[] p, int i, Vector2 v)
    {
        p[2 * i] = v.x;
        p[2 * i + 1] = v.y;
    }

    private static void Move(float[] p, int i, Vector2 by)
    {
        Set(p, i, Get(p, i) + by);
    }
}
