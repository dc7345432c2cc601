/*
 * Holds a part's position and rotation, written in one of two layouts. The uncompressed layout is
 * two floats plus a 16-bit angle, 10 bytes. The compressed layout is the offset from the torso as
 * two signed bytes plus the angle's high byte, 3 bytes. Reading the compressed layout needs the
 * same torso values that were used when saving.
 */
using System;
using System.IO;
using UnityEngine;

// Position and rotation of one bike/rider part in a replay frame.
public struct ReplayBikePart
{
	// Compressed parts store their offset to the torso in 1/60 units.
	private const float OffsetScale = 60f;

	public float x;
	public float y;
	public float rot;

	public void SetTransform(PlayerBikeNode.PhysicsBikeSprite sprite)
	{
		// A missing sprite leaves the previous values in place.
		if (sprite == null)
		{
			return;
		}
		x = sprite.physicsPosition.x;
		y = sprite.physicsPosition.y;
		rot = sprite.physicsRotation;
	}

	public void Interpolate(ReplayBikePart start, ReplayBikePart end, float t)
	{
		x = start.x + (end.x - start.x) * t;
		y = start.y + (end.y - start.y) * t;
		rot = LerpAngle(start.rot, end.rot, t);
	}

	public void SaveToFileUncompressed(BinaryWriter writer)
	{
		writer.Write(x);
		writer.Write(y);
		writer.Write(AngleToShort(rot));
	}

	public void ReadFromFileUncompressed(BinaryReader reader)
	{
		x = reader.ReadSingle();
		y = reader.ReadSingle();
		rot = ShortToAngle(reader.ReadInt16());
	}

	public void SaveToFileCompressed(BinaryWriter writer, ReplayBikePart torso)
	{
		// Offsets clamp to -128..127 sixtieths, about ±2.1, so a part farther from the torso is
		// pinned at that limit.
		writer.Write(ToSByte((x - torso.x) * OffsetScale));
		writer.Write(ToSByte((y - torso.y) * OffsetScale));
		// Keeps only the top 8 bits: 256 steps of about 1.4 degrees; reading shifts them back, so
		// 0x80 becomes -32768, which is -pi.
		writer.Write((byte)(AngleToShort(rot) >> 8));
	}

	public void ReadFromFileCompressed(BinaryReader reader, ReplayBikePart torso)
	{
		x = torso.x + reader.ReadSByte() / OffsetScale;
		y = torso.y + reader.ReadSByte() / OffsetScale;
		rot = ShortToAngle((short)(reader.ReadByte() << 8));
	}

	public static float LerpAngle(float a, float b, float t)
	{
		// Takes the shorter way round: a=3.0 and b=-3.0 give d≈0.283, a step across pi instead of
		// -6.0; the result may leave [-pi, pi).
		float d = Mathf.Repeat(b - a + Mathf.PI, 2f * Mathf.PI) - Mathf.PI;
		return a + d * t;
	}

	// Angles wrap to [-pi, pi) over the full short range.
	public static short AngleToShort(float angle)
	{
		float wrapped = Mathf.Repeat(angle + Mathf.PI, 2f * Mathf.PI) - Mathf.PI;
		// For example, pi/2 maps to 16384; a value just under pi can round to 32768, and the clamp
		// holds it at 32767.
		return (short)Mathf.Clamp(Mathf.RoundToInt(wrapped * (32768f / Mathf.PI)), short.MinValue, short.MaxValue);
	}

	public static float ShortToAngle(short value)
	{
		return value * (Mathf.PI / 32768f);
	}

	private static sbyte ToSByte(float value)
	{
		return (sbyte)Mathf.Clamp(Mathf.RoundToInt(value), sbyte.MinValue, sbyte.MaxValue);
	}
}
