/*
 * Stores a wheel's centre as two floats, its spin as a short in hundredths, and its suspension
 * angle through ReplayBikePart's 16-bit angle encoding. Interpolate wraps only the angle, because
 * spin is a rate, not an angle.
 */
using System.IO;
using UnityEngine;

// A wheel in a replay frame: its centre, spin and the angle of its suspension.
public struct ReplayWheel
{
	private const float AngVelScale = 100f;

	public float x;
	public float y;
	public float angVel;
	public float suspensionAngle;

	/// <summary>
	/// A null wheel or suspension keeps that part's old values, but angVel is always overwritten.
	/// </summary>
	public void SetTransform(PlayerBikeNode.PhysicsBikeSprite wheel, PlayerBikeNode.PhysicsBikeSprite suspension, float angVel)
	{
		if (wheel != null)
		{
			x = wheel.physicsPosition.x;
			y = wheel.physicsPosition.y;
		}
		if (suspension != null)
		{
			suspensionAngle = suspension.physicsRotation;
		}
		this.angVel = angVel;
	}

	public void Interpolate(ReplayWheel start, ReplayWheel end, float t)
	{
		x = start.x + (end.x - start.x) * t;
		y = start.y + (end.y - start.y) * t;
		angVel = start.angVel + (end.angVel - start.angVel) * t;
		suspensionAngle = ReplayBikePart.LerpAngle(start.suspensionAngle, end.suspensionAngle, t);
	}

	public void SaveToFile(BinaryWriter writer)
	{
		writer.Write(x);
		writer.Write(y);
		// For example, 12.3456 is stored as 1235 and read back as 12.35; spins beyond ±327.67 are
		// clamped.
		writer.Write((short)Mathf.Clamp(Mathf.RoundToInt(angVel * AngVelScale), short.MinValue, short.MaxValue));
		writer.Write(ReplayBikePart.AngleToShort(suspensionAngle));
	}

	public void ReadFromFile(BinaryReader reader)
	{
		x = reader.ReadSingle();
		y = reader.ReadSingle();
		angVel = reader.ReadInt16() / AngVelScale;
		suspensionAngle = ReplayBikePart.ShortToAngle(reader.ReadInt16());
	}
}
