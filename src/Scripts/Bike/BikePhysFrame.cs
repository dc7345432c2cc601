/*
 * Holds one recorded snapshot of a bike and rider: transforms of the frame, torso and limbs, wheel
 * transforms with spin, state flags, dust strength, engine RPM and load, arm scale, and the replay
 * time it was taken at. UpdateFromBike fills it from the live bike, and Interpolate blends two
 * snapshots into this one for playback between them. SaveToFile and ReadFromFile write and read
 * the fields as one fixed sequence, so the two must stay in the same order. Each limb is written
 * and read with the torso passed in, so the torso is always handled before the limbs.
 */
using System.IO;
using UnityEngine;

public class BikePhysFrame
{
	public const int StorageSize = 81;

	/// <summary>
	/// Replay time at which the snapshot was taken; Interpolate blends it like the part transforms.
	/// </summary>
	public float timeSinceStart;

	public ReplayBikePart frame;

	public ReplayBikePart torso;

	public ReplayFrameFlags flags;

	public ReplayWheel frontWheel;

	public ReplayWheel rearWheel;

	public ReplayBikePart leftLowerArm;

	public ReplayBikePart leftUpperArm;

	public ReplayBikePart leftCalf;

	public ReplayBikePart leftThigh;

	public ReplayBikePart rightLowerArm;

	public ReplayBikePart rightUpperArm;

	public ReplayBikePart rightCalf;

	public ReplayBikePart rightThigh;

	public ReplayDust frontDust;

	public ReplayDust rearDust;

	public ReplayEngine engine;

	public ReplayArm arm;

	/// <summary>
	/// Copies the current pose and state of the live bike into this frame and stamps it with
	/// replayTime.
	/// </summary>
	public void UpdateFromBike(PlayerBike bike, float replayTime)
	{
		PlayerBikeNode playerBikeNode = bike.playerBikeNode;
		this.frame.SetTransform(playerBikeNode.GetSprite(BikePart.Bike));
		this.torso.SetTransform(playerBikeNode.GetSprite(BikePart.Body));
		float angVel;
		float angVel2;
		// At or before replay time zero, wheel spin is stored as zero instead of the bike's
		// current angular velocity. BikePose passes 0, so its saved poses carry no wheel spin.
		if (replayTime <= 0f)
		{
			angVel = 0f;
			angVel2 = 0f;
		}
		else
		{
			angVel = bike.rearWheel.angVel;
			angVel2 = bike.frontWheel.angVel;
		}
		// Bikes without a FrontSuspension sprite fall back to the FrontSuspensionCover sprite for
		// the front wheel's suspension transform.
		PlayerBikeNode.PhysicsBikeSprite sprite = playerBikeNode.GetSprite(BikePart.FrontSuspension) ?? playerBikeNode.GetSprite(BikePart.FrontSuspensionCover);
		this.rearWheel.SetTransform(playerBikeNode.GetSprite(BikePart.RearWheel), playerBikeNode.GetSprite(BikePart.RearSuspension), angVel);
		this.frontWheel.SetTransform(playerBikeNode.GetSprite(BikePart.FrontWheel), sprite, angVel2);
		// Each limb is taken from the matching sprite: lower arm from hand, upper arm from
		// shoulder, calf from foot, thigh from leg.
		this.leftLowerArm.SetTransform(playerBikeNode.GetSprite(BikePart.LeftHand));
		this.leftUpperArm.SetTransform(playerBikeNode.GetSprite(BikePart.LeftShoulder));
		this.leftCalf.SetTransform(playerBikeNode.GetSprite(BikePart.LeftFoot));
		this.leftThigh.SetTransform(playerBikeNode.GetSprite(BikePart.LeftLeg));
		this.rightLowerArm.SetTransform(playerBikeNode.GetSprite(BikePart.RightHand));
		this.rightUpperArm.SetTransform(playerBikeNode.GetSprite(BikePart.RightShoulder));
		this.rightCalf.SetTransform(playerBikeNode.GetSprite(BikePart.RightFoot));
		this.rightThigh.SetTransform(playerBikeNode.GetSprite(BikePart.RightLeg));
		// Only the right arm's upper arm scale is sampled, and it is stored in the single arm
		// record.
		this.arm.upperArmScale = playerBikeNode.rightArm.upperArmScale;
		this.flags.throttling = bike.isThrottling;
		this.flags.crashing = bike.hasCrashed;
		this.flags.usingRocket = bike.bikeNode.rocketEnabled;
		this.rearDust.strength = bike.dust.rearWheelStrength;
		this.frontDust.strength = bike.dust.frontWheelStrength;
		this.engine.rpm = bike.engine.RPM;
		this.engine.load = bike.engine.load;
		this.timeSinceStart = replayTime;
	}

	/// <summary>
	/// Blends start and end into this frame, where t of 0 gives start and t of 1 gives end. flags
	/// are not blended, so this frame keeps the flags it already had.
	/// </summary>
	public void Interpolate(BikePhysFrame start, BikePhysFrame end, float t)
	{
		this.frontWheel.Interpolate(start.frontWheel, end.frontWheel, t);
		this.rearWheel.Interpolate(start.rearWheel, end.rearWheel, t);
		this.frame.Interpolate(start.frame, end.frame, t);
		this.torso.Interpolate(start.torso, end.torso, t);
		this.leftLowerArm.Interpolate(start.leftLowerArm, end.leftLowerArm, t);
		this.leftUpperArm.Interpolate(start.leftUpperArm, end.leftUpperArm, t);
		this.leftCalf.Interpolate(start.leftCalf, end.leftCalf, t);
		this.leftThigh.Interpolate(start.leftThigh, end.leftThigh, t);
		this.rightLowerArm.Interpolate(start.rightLowerArm, end.rightLowerArm, t);
		this.rightUpperArm.Interpolate(start.rightUpperArm, end.rightUpperArm, t);
		this.rightCalf.Interpolate(start.rightCalf, end.rightCalf, t);
		this.rightThigh.Interpolate(start.rightThigh, end.rightThigh, t);
		// Linear blend of timestamps, e.g. start 1.0, end 1.5 and t 0.4 give 1.0 + 0.5 × 0.4 =
		// 1.2.
		this.timeSinceStart = start.timeSinceStart + (end.timeSinceStart - start.timeSinceStart) * t;
		this.frontDust.Interpolate(start.frontDust, end.frontDust, t);
		this.rearDust.Interpolate(start.rearDust, end.rearDust, t);
		this.engine.Interpolate(start.engine, end.engine, t);
		this.arm.Interpolate(start.arm, end.arm, t);
	}

	/// <summary>
	/// Writes the frame as a fixed sequence that ReadFromFile must consume in the same order. The
	/// header is passed on to the engine record only.
	/// </summary>
	public void SaveToFile(BinaryWriter writer, Replay.Header header)
	{
		writer.Write(this.timeSinceStart);
		// Frame and torso are written in full. The limbs below use the compressed form, which
		// takes the torso as an argument.
		this.frame.SaveToFileUncompressed(writer);
		this.torso.SaveToFileUncompressed(writer);
		this.flags.SaveToFile(writer);
		this.frontWheel.SaveToFile(writer);
		this.rearWheel.SaveToFile(writer);
		this.leftLowerArm.SaveToFileCompressed(writer, this.torso);
		this.leftUpperArm.SaveToFileCompressed(writer, this.torso);
		this.leftCalf.SaveToFileCompressed(writer, this.torso);
		this.leftThigh.SaveToFileCompressed(writer, this.torso);
		this.rightLowerArm.SaveToFileCompressed(writer, this.torso);
		this.rightUpperArm.SaveToFileCompressed(writer, this.torso);
		this.rightCalf.SaveToFileCompressed(writer, this.torso);
		this.rightThigh.SaveToFileCompressed(writer, this.torso);
		this.frontDust.SaveToFile(writer);
		this.rearDust.SaveToFile(writer);
		this.engine.SaveToFile(writer, header);
		this.arm.SaveToFile(writer);
	}

	/// <summary>
	/// Reads back every field in the order SaveToFile wrote them. Any change in order, or a
	/// different header, shifts every later field.
	/// </summary>
	public void ReadFromFile(BinaryReader reader, Replay.Header header)
	{
		this.timeSinceStart = reader.ReadSingle();
		this.frame.ReadFromFileUncompressed(reader);
		// The torso has to be read before the limbs because each compressed limb read is given the
		// torso.
		this.torso.ReadFromFileUncompressed(reader);
		this.flags.ReadFromFile(reader);
		this.frontWheel.ReadFromFile(reader);
		this.rearWheel.ReadFromFile(reader);
		this.leftLowerArm.ReadFromFileCompressed(reader, this.torso);
		this.leftUpperArm.ReadFromFileCompressed(reader, this.torso);
		this.leftCalf.ReadFromFileCompressed(reader, this.torso);
		this.leftThigh.ReadFromFileCompressed(reader, this.torso);
		this.rightLowerArm.ReadFromFileCompressed(reader, this.torso);
		this.rightUpperArm.ReadFromFileCompressed(reader, this.torso);
		this.rightCalf.ReadFromFileCompressed(reader, this.torso);
		this.rightThigh.ReadFromFileCompressed(reader, this.torso);
		this.frontDust.ReadFromFile(reader);
		this.rearDust.ReadFromFile(reader);
		this.engine.ReadFromFile(reader, header);
		this.arm.ReadFromFile(reader);
	}
}
