/*
 * Stores dust strength in one byte, clamped to 0..1 and scaled to 0..255, so 0.5 is written as 128
 * and read back as about 0.502.
 */
using System.IO;
using UnityEngine;

// Dust strength (0..1) of a wheel in a replay frame.
public struct ReplayDust
{
	public float strength;

	public void Interpolate(ReplayDust start, ReplayDust end, float t)
	{
		strength = start.strength + (end.strength - start.strength) * t;
	}

	public void SaveToFile(BinaryWriter writer)
	{
		writer.Write((byte)Mathf.RoundToInt(Mathf.Clamp01(strength) * 255f));
	}

	public void ReadFromFile(BinaryReader reader)
	{
		strength = reader.ReadByte() / 255f;
	}
}
