using System.IO;
using ICSharpCode.SharpZipLib.Checksum;

// The zip CRC-32 of a file's bytes, as zip entries record it.
public static class CRC32
{
	public static int Compute(Stream stream)
	{
		Crc32 crc = new Crc32();
		byte[] buffer = new byte[4096];
		int read;
		while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
			crc.Update(new System.ArraySegment<byte>(buffer, 0, read));
		return (int)crc.Value;
	}
}
