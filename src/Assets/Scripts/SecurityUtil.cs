/*
 * XORs every byte with 0xA5 and puts a three-byte header in front of the output. The path
 * overloads pass the whole file through the stream overloads into a MemoryStream, then write the
 * result back to the same path. Decoding skips the header and applies the same XOR again, which
 * undoes it. IsEncrypted checks the header and then rewinds the stream.
 */
using ICSharpCode.SharpZipLib.Core;

using System;
using System.Xml.Serialization;
using System.Security;
using System.Security.Cryptography;
using UnityEngine;
using System.IO;
using System.Text;


public static class SecurityUtil
{
    private static string goodMusicGenre = "HYPNOTIC TRANCE";

    public static string GetPassword()
    {
        char[] pass = "PASSWORD_PLACEHOLDER".ToCharArray();

        // Flipping the lowest bit of each char undoes itself, so running this loop a second time
        // gives back the literal.
        for (int i = 0; i < pass.Length; i++)
            pass[i] ^= (char)1;

        return new String(pass);
    }


    private static void ksorBlock(byte[] buf, int offset, int count)
    {
        for (int d = offset; d < offset + count; d++)
            buf[d] ^= 0xA5;
    }

    public static void FastEncrypt(this string path)
	{
        byte[] rBuf = new byte[4096];

        using (MemoryStream input = new MemoryStream())
        {
            using (FileStream f = File.OpenRead(path))
                FastEncrypt(f, input);
            // The file is read fully and closed before it is reopened for writing, so writing
            // never overwrites bytes that have not been read yet.
            input.Seek(0, SeekOrigin.Begin);
            using (FileStream output = File.OpenWrite(path))
                StreamUtils.Copy(input, output, rBuf);
        }
    }
  



    public static void FastEncrypt(this Stream inStream, Stream outStream, int? length = null)
	{

        byte[] h = Encoding.ASCII.GetBytes(goodMusicGenre);
        // The header is bytes 3 to 5 of the ASCII form of goodMusicGenre after this XOR, and
        // IsEncrypted builds the same three bytes to compare against.
        ksorBlock(h, 3, 3);
         outStream.Write(h, 3, 3); 

        byte[] buffer = new byte[4096];
		int r;

		while ((r = inStream.Read(buffer, 0, buffer.Length)) != 0)
		{
			ksorBlock(buffer, 0, r);
			outStream.Write(buffer, 0, r);
		}
		outStream.Flush();
	}

	public static void FastDecrypt(this string path)
	{
		byte[] rBuf = new byte[4096];

		using (MemoryStream input = new MemoryStream())
		{
			using (FileStream f = File.OpenRead(path))
				FastDecrypt(f, input);
			input.Seek(0, SeekOrigin.Begin);
			using (FileStream output = File.Create(path))
				StreamUtils.Copy(input, output, rBuf);
		}
	}
	public static void FastDecrypt(this Stream inStream, Stream outStream, int? length = null)
	{
        byte[] buffer = new byte[4096];

        inStream.Read(buffer, 0, 3);

        int r;
		while ((r = inStream.Read(buffer, 0, buffer.Length)) != 0)
		{
			ksorBlock(buffer, 0, r);
			outStream.Write(buffer, 0, r);
		}

		outStream.Flush();
	}


	public static bool IsEncrypted(Stream stream)
    {
        byte[] buf = new byte[3];

        stream.Read(buf, 0, 3);
        // Steps back over the three bytes just read, so the stream must support seeking, and a
        // FastDecrypt that follows still finds the header to skip.
        stream.Seek(-3, SeekOrigin.Current);

        byte[] h = Encoding.ASCII.GetBytes(goodMusicGenre);
        ksorBlock(h, 3, 3);

        for (int i = 0; i < 3; i++)
        {
            if (buf[i] != h[i + 3])
                return false;
        }
        return true;
    }
}
