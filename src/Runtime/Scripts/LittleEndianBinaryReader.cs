/*
 * A BinaryReader whose integer reads and ReadBytes reverse the bytes the base reader returns
 * before BitConverter converts them; on a little-endian host, values are therefore read most
 * significant byte first. The overrides call base.ReadBytes, so each value is reversed once, not
 * twice.
 */
using System;
using System.IO;
using UnityEngine;

public class LittleEndianBinaryReader : BinaryReader
{
	byte[] buffer = new byte[16];
	public LittleEndianBinaryReader(Stream stream) : base(stream) {}

	public override int ReadInt32()
	{
		buffer = base.ReadBytes(4);
		Array.Reverse(buffer);
		return BitConverter.ToInt32(buffer,0);
	}

	public override short ReadInt16()
	{
		buffer = base.ReadBytes(2);
		Array.Reverse(buffer);
		return BitConverter.ToInt16(buffer,0);
	}

	public override long ReadInt64()
	{
		buffer = base.ReadBytes(8);
		Array.Reverse(buffer);
		return BitConverter.ToInt64(buffer,0);
	}

	public override uint ReadUInt32()
	{
		buffer = base.ReadBytes(4);
		Array.Reverse(buffer);
		return BitConverter.ToUInt32(buffer,0);
	}

	public override byte[] ReadBytes(int count)
	{
		byte[] arr = base.ReadBytes(count);
		Array.Reverse(arr);
		return arr;
	}
}
