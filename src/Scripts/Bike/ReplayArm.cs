using System.IO;
using UnityEngine;

// How far the rider's upper arms are squashed in a replay frame.
public struct ReplayArm
{
	private const float ScaleStep = 1000f;

	public float upperArmScale;

	public void Interpolate(ReplayArm start, ReplayArm end, float t)
	{
		upperArmScale = start.upperArmScale + (end.upperArmScale - start.upperArmScale) * t;
	}

	public void SaveToFile(BinaryWriter writer)
	{
		// Stored in thousandths as a short, so 0.85 is written as 850. Values beyond ±32.767 are
		// clamped.
		writer.Write((short)Mathf.Clamp(Mathf.RoundToInt(upperArmScale * ScaleStep), short.MinValue, short.MaxValue));
	}

	public void ReadFromFile(BinaryReader reader)
	{
		upperArmScale = reader.ReadInt16() / ScaleStep;
	}
}
