/*
 * Stores data as password-protected zip archives that are also run through the FastEncrypt and
 * FastDecrypt extensions. PackFile compresses into a memory buffer with Compress, then
 * FastEncrypts it to the output; UnpackFile FastDecrypts into memory, then Decompress extracts one
 * entry by name. AppendZip and DeleteZipEntry rebuild an archive in a temp file and swap it in.
 * Every zip stream uses SecurityUtil.GetPassword, and most methods log exceptions and return
 * false.
 */
using System;
using System.IO;
using System.Collections.Generic;

using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Core;

using UnityEngine;

public static class ZipUtil 
{
	/// <summary>
	/// Adapts a Stream to SharpZipLib's IStaticDataSource by returning the same stream object.
	/// </summary>
	public class StreamSource : IStaticDataSource {

		Stream stream;
		public StreamSource(Stream stream) {
			this.stream = stream;
		}
	
		public Stream GetSource() {
			return stream;
		}
	}

	public static bool PackFile(string inputFilePath, string outputFilePath)
	{
		try {
			using(var input = File.OpenRead(inputFilePath))
			using(var output = File.Open(outputFilePath, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite))
			{
				return PackFile( Path.GetFileName(inputFilePath), input, output);
			}
		} catch(Exception e) {
			Debug.LogException(e);
			return false;
		}
	}

	public static bool PackFile(string fileName, Stream input, Stream output)
	{
		try {
			// Compressed bytes are staged in memory so nothing is encoded to output unless
			// Compress succeeds.
			using(var zippedStream = new MemoryStream((int)input.Length))
			{
				var result = true;
				result &= Compress(fileName, input, zippedStream);
				if(result) {
					// Rewind, since Compress leaves the buffer positioned at its end.
					zippedStream.Seek(0, SeekOrigin.Begin);
					zippedStream.FastEncrypt(output);
				}

				return result;
			}
		} catch(Exception e) {
			Debug.LogException(e);
			return false;
		}
	}

	/// <summary>
	/// Copies every existing file entry except fileName into a temp archive, then adds input as
	/// fileName, so a same-named entry is replaced rather than duplicated.
	/// </summary>
	public static bool AppendZip(string fileName, Stream input, string zipPath)
	{
		try {
			
			byte[] buffer = new byte[4096];

			var tempZipFile = Paths.CreateTempFile();

			using(ZipOutputStream zipStream = new ZipOutputStream( File.OpenWrite(tempZipFile) )) {
				// Level 0 stores entries without compression.
				zipStream.SetLevel(0);
				zipStream.Password = SecurityUtil.GetPassword();

				if(File.Exists(zipPath))
				{
					// zipPath is decoded in place before reading and re-encoded only after the
					// rebuilt file replaces it.
					zipPath.FastDecrypt();
					using (FileStream fileStream = File.OpenRead(zipPath) ) {
						ZipFile z = new ZipFile(fileStream);

						z.IsStreamOwner = false;
						z.Password = SecurityUtil.GetPassword();
	                
						foreach (ZipEntry entry in z) {

							if (!entry.IsFile) {
								continue;
							}

							string name = entry.Name;
							if(name == fileName) {
								continue;
							}

							Stream zipStreamIn = z.GetInputStream( entry );
							var n = new ZipEntry( name ) {
								DateTime = entry.DateTime,
								Size = entry.Size
							};
							// Copied entries keep their timestamp and size.
							zipStream.PutNextEntry( n );
							StreamUtils.Copy( zipStreamIn, zipStream, buffer );
							zipStream.CloseEntry( );
						}
					}
				}

				// write the new entry
				{
					// Size is taken from input.Length while copying starts at input's current
					// position, so input should be at its start.
					var entry = new ZipEntry(fileName) {
						DateTime = DateTime.UtcNow,
						Size = input.Length
					};

					zipStream.PutNextEntry( entry );
					StreamUtils.Copy( input, zipStream, buffer );
					zipStream.CloseEntry( );
				}
			}

			// File.Delete ignores a missing file, so when no archive existed the temp file simply
			// becomes a new one.
			File.Delete(zipPath);
			File.Move(tempZipFile, zipPath);
			zipPath.FastEncrypt();
			return true;
		} catch(Exception e) {
			Debug.LogException(e);
			return false;
		}
	}
	
	/// <summary>
	/// Same rebuild as AppendZip without a new entry, at level 9; a missing zipPath becomes an
	/// empty archive.
	/// </summary>
	public static bool DeleteZipEntry(string fileName, string zipPath) 
	{
		try {
			byte[] buffer = new byte[4096];

			var tempZipFile = Paths.CreateTempFile();

			using(ZipOutputStream zipStream = new ZipOutputStream( File.OpenWrite(tempZipFile) )) {
				zipStream.SetLevel(9);
				zipStream.Password = SecurityUtil.GetPassword();

				if(File.Exists(zipPath))
				{
					zipPath.FastDecrypt();
					using (FileStream fileStream = File.OpenRead(zipPath) ) {
						ZipFile z = new ZipFile(fileStream);

						z.IsStreamOwner = false;
						z.Password = SecurityUtil.GetPassword();

						foreach (ZipEntry entry in z) {

							if (!entry.IsFile) {
								continue;
							}

							string name = entry.Name;
							if(name == fileName) {
								continue;
							}

							Stream zipStreamIn = z.GetInputStream( entry );
							var n = new ZipEntry( name ) {
								DateTime = entry.DateTime,
								Size = entry.Size
							};
							zipStream.PutNextEntry( n );
							StreamUtils.Copy( zipStreamIn, zipStream, buffer );
							zipStream.CloseEntry( );
						}
					}
				}
			}

			File.Delete(zipPath);
			File.Move(tempZipFile, zipPath);
			zipPath.FastEncrypt();
			return true;
		} catch(Exception e) {
			Debug.LogException(e);
			return false;
		}
	}

	/// <summary>
	/// Output is created or truncated before extraction, so it exists even when the entry is not
	/// found.
	/// </summary>
	public static bool UnpackFile(string packedFileName, string inputFilePath, string outputFilePath)
	{
		try {
			using(var input = File.OpenRead(inputFilePath))
			using(var output = File.Create(outputFilePath))
			{
				return UnpackFile(packedFileName, input, output);
			}
		} catch(Exception e) {
			Debug.LogException(e);
			return false;
		}
	}
	
	/// <summary>
	/// With throwExceptions set, failures propagate instead of being logged as false.
	/// </summary>
	public static bool UnpackFile(string packedFileName, Stream input, Stream output, bool throwExceptions = false)
	{
		try {   
			using(var zippedStream = new MemoryStream((int)input.Length))
			{
				input.FastDecrypt(zippedStream);
				zippedStream.Seek(0, SeekOrigin.Begin);
				return Decompress(packedFileName, zippedStream, output, throwExceptions);
			}

		} catch(Exception e) {
			if(throwExceptions) {
				throw e;
			}
			Debug.LogException(e);
			return false;
		}
	}

	/// <summary>
	/// Writes inStream from its current position as one Deflate entry at level 9.
	/// </summary>
	public static bool Compress(string name, Stream inStream, Stream outStream)
	{
		try {
			using(ZipOutputStream zipStream = new ZipOutputStream(outStream)) {
				zipStream.Password = SecurityUtil.GetPassword();
				zipStream.SetLevel(9);
				// Keeps outStream open so PackFile can rewind and encode it afterwards.
				zipStream.IsStreamOwner = false;
				var newEntry = new ZipEntry(name) {
					CompressionMethod = CompressionMethod.Deflated
				};
				zipStream.PutNextEntry(newEntry);

				byte[] buffer = new byte[1024 * 400];
				int readCount;
				while ((readCount = inStream.Read(buffer, 0, buffer.Length)) != 0) {
					zipStream.Write(buffer, 0, readCount);
				}

				zipStream.Finish();
				zipStream.Close();
			}
			
			return true;
		} catch(Exception e) {
			Debug.LogException(e);
			return false;
		}
	}

	/// <summary>
	/// Copies the first entry whose name matches exactly; false means no entry matched.
	/// </summary>
	public static bool Decompress(string name, Stream inStream, Stream outStream, bool throwExceptions = false)
	{
		try
		{       
			using(ZipInputStream zipStream = new ZipInputStream(inStream)) {
				zipStream.Password = SecurityUtil.GetPassword();
				zipStream.IsStreamOwner = false;
				ZipEntry entry;
				while ((entry = zipStream.GetNextEntry()) != null) {
					if (name.Equals(entry.Name)) {
						var buffer = new byte[4096];
						int size;
						while ((size = zipStream.Read(buffer, 0, buffer.Length)) != 0) {
							outStream.Write(buffer, 0, size);
						}

						return true;
					}
				}
			}

			return false;
		}
		catch (Exception e)
		{
			if(throwExceptions) {
				throw e;
			}
			Debug.LogException(e);
			return false;
		}
	}

	/// <summary>
	/// Returns the recorded uncompressed size of entry name, or -1 if absent. When isEncrypted, the
	/// stream is decoded into memory and inStream is seeked back to its starting position, so the
	/// caller's position is kept.
	/// </summary>
	public static long GetFileSize(string name, Stream inStream, bool isEncrypted)
	{
		var inStreamUsed = inStream;
		var initialPosition = inStream.Position;

		if(isEncrypted)
		{
			inStreamUsed = new MemoryStream((int)inStream.Length);
			inStream.FastDecrypt(inStreamUsed);
			inStream.Seek(initialPosition, SeekOrigin.Begin);

			inStreamUsed.Seek(0, SeekOrigin.Begin);
		}

		using(ZipInputStream zis = new ZipInputStream(inStreamUsed)) {
			zis.Password = SecurityUtil.GetPassword();
			zis.IsStreamOwner = false;
			ZipEntry entry;
			while ((entry = zis.GetNextEntry()) != null) {
				if (name.Equals(entry.Name)) {
					return entry.Size;
				}
			}
		}

		if(isEncrypted) {
			inStreamUsed.Dispose();
		}

		return -1;
	}

	/// <summary>
	/// Opens zipfile directly, without FastDecrypt; 0 is returned for a missing entry.
	/// </summary>
	public static long GetCRC32(string zipfile, string file) 
	{
		using(ZipFile zip = new ZipFile(zipfile)) 
		{
			var entry = zip.GetEntry(file);
						
			if(entry != null) {		
				return entry.Crc;
			}
		}
		
		return 0;
	}

	/// <summary>
	/// Serialises to JSON in memory, rewinds, and packs it as entry "data" via AtomicFileWriter; a
	/// pack failure is only logged.
	/// </summary>
	public static void SaveJSONEncrypted(Dictionary<string, object> dictionary, string path)
	{
		using(var memoryStream = new MemoryStream())
		{
			JSON.SaveToStream(memoryStream, dictionary);
			memoryStream.Seek(0, SeekOrigin.Begin);
			using(var fileStream = AtomicFileWriter.Open(path))
			{
				if(!PackFile("data", memoryStream, fileStream))
				{
					Debug.LogError("Failed to Unpack stream");
				}
			}
		}
	}

	/// <summary>
	/// Returns null if unpacking fails; a missing file throws from the FileStream constructor,
	/// which sits outside any catch.
	/// </summary>
	public static Dictionary<string, object> LoadJSONEncrypted(string path) 
	{
		using(var memoryStream = new MemoryStream())
		{
			using(var fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				if(UnpackFile("data", fileStream, memoryStream))
				{
					memoryStream.Seek(0, SeekOrigin.Begin);
					return JSON.LoadFromStream(memoryStream);
				}
			}
		}

		return null;
	}
}
