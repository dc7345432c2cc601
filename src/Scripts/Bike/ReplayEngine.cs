/*
 * Stores RPM and load as 16-bit fractions of the header's ranges, so reading needs the same header
 * that was used for writing.
 */
using System.IO;
using UnityEngine;

// Engine RPM and load in a replay frame, stored within the header's ranges.
public struct ReplayEngine
{
	public float rpm;
	public float load;

	public void Interpolate(ReplayEngine start, ReplayEngine end, float t)
	{
		rpm = start.rpm + (end.rpm - start.rpm) * t;
		load = start.load + (end.load - start.load) * t;
	}

	public void SaveToFile(BinaryWriter writer, Replay.Header header)
	{
		writer.Write(Pack(rpm, header.minRPM, header.maxRPM));
		writer.Write(Pack(load, header.minLoad, header.maxLoad));
	}

	public void ReadFromFile(BinaryReader reader, Replay.Header header)
	{
		rpm = Unpack(reader.ReadUInt16(), header.minRPM, header.maxRPM);
		load = Unpack(reader.ReadUInt16(), header.minLoad, header.maxLoad);
	}

	private static ushort Pack(float value, float min, float max)
	{
		// Values outside the range clamp to its ends, and a range with max <= min writes 0, which
		// reads back as min; rpm 6150 in 1800..10500 gives t=0.5, stored as 32768 and read back as
		// about 6150.07.
		float t = max > min ? Mathf.Clamp01((value - min) / (max - min)) : 0f;
		return (ushort)Mathf.RoundToInt(t * ushort.MaxValue);
	}

	private static float Unpack(ushort value, float min, float max)
	{
		return min + (max - min) * (value / (float)ushort.MaxValue);
	}
}
