/*
 * Reads a version-2 .trk track stream into TrkTrackData. The stream is laid out as a zero int, a
 * magic int, a version int, a header size with header bytes, a data length, and then the heights
 * and features blocks. IsValid only probes the stream and puts its position back. LoadHeader runs
 * the same check and leaves the stream past the header and length for Load to read the per-column
 * arrays.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using UnityEngine;

public class TrkTrackData : TrackData
{
	public int[] features;
	public int laps;
}
public class TrkFormat_v2 : TrackFormat
{
	private struct FileHeader
	{
		public int laps;
	}
	static readonly int expectedVersion = 2;
	static readonly int expectedMagic = 0xC0FFEE;

	public static bool IsValid(Stream stream)
	{
		long oldPos = stream.Position;
		bool unused;
		// IsValidInternal moves the stream past the ints it checks, so the old position is
		// restored afterwards.
		bool result = IsValidInternal(stream, out unused);
		stream.Seek(oldPos, SeekOrigin.Begin);
		return result;
	}
	static bool IsValidInternal(Stream inputStream, out bool isLittleEndian)
	{
		isLittleEndian = false;
		try
		{
			BinaryReader reader = new BinaryReader(inputStream);
			// Zero reads the same in both byte orders, so this check comes before the byte order
			// is known.
			int sizeOfHeader = reader.ReadInt32(); 
			// First int should be 0
			if (sizeOfHeader != 0)
			{
				return false;
			}
			int magic = reader.ReadInt32(); 
			if (magic != expectedMagic)
			{
				// Try again as little endian
				reader = new LittleEndianBinaryReader(inputStream);
				// The retry re-reads from offset 0, so the stream is expected to start there.
				inputStream.Seek(0, SeekOrigin.Begin);
				sizeOfHeader = reader.ReadInt32(); 
				magic = reader.ReadInt32();
				isLittleEndian = true;
				if (magic != expectedMagic)
				{
					Debug.LogError("magic bork");
					return false;
				}
			}

			int version = reader.ReadInt32();
			if (version != expectedVersion)
			{
				Debug.LogError("version bork");
				return false;
			}			
		}
		catch (Exception exception)
		{
			Debug.LogException(exception);
			return false;
		}
		return true;
	}
	public static TrkTrackData LoadHeader(Stream inputStream, out BinaryReader reader, out int dataLength)
	{
		TrkTrackData result = new TrkTrackData ();
		bool isLittleEndian;
		if (!IsValidInternal(inputStream, out isLittleEndian))
		{
			throw new Exception(string.Format("Not a valid .trk format"));
		}
		// The check has already used up the zero, magic and version ints, so this reader starts at
		// the header-size int.
		reader = isLittleEndian ? new LittleEndianBinaryReader(inputStream) : new BinaryReader(inputStream);
		int sizeOfHeader = reader.ReadInt32();
		// FileHeader holds a single int, so Marshal.SizeOf gives 4; a header of any other size is
		// skipped without being parsed.
		if (sizeOfHeader != Marshal.SizeOf(typeof (FileHeader)))
		{
			inputStream.Seek(sizeOfHeader, SeekOrigin.Current);//Skip unknown header
			Debug.LogError("TrkFormat_v2: Header size doesn't match, new format or invalid file");
		}
		else {						
			byte[] buf = reader.ReadBytes(sizeOfHeader);
			// BitConverter decodes in the machine's byte order, not the reader's.
			result.laps = BitConverter.ToInt32(buf, 0);
		}
		// Track Size
		dataLength = reader.ReadInt32();
		return result;
	}
	public override TrackData Load(Stream inputStream)
	{		
		BinaryReader reader;
		int dataLength;
		TrkTrackData result = LoadHeader(inputStream, out reader, out dataLength);		

		// now we get to the actual data
		if (dataLength > 0)
		{
			// The heights block comes first, then the features block, each of dataLength ints; for
			// example, a length of 3 reads six ints.
			result.heights  = new int[dataLength];
			result.features = new int[dataLength];

			for (int i = 0; i < dataLength; i++)
			{
				result.heights [i] = reader.ReadInt32();
			}

			for (int i = 0; i < dataLength; i++)
			{
				result.features[i] = reader.ReadInt32();
			}
		}
		else {
			throw new Exception(string.Format("Track has no length"));
		}
		return result;
	}
}
