using System;
using System.IO;

using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.BZip2;

namespace Drasania.ICSharpCode.SharpZipLib.BZip2
{
	/// <summary>
	/// An example class to demonstrate compression and decompression of BZip2 streams.
	/// </summary>
	public static class BZip2
	{
        /// <summary>
        /// Decompress the <paramref name="inStream">input</paramref> writing
        /// uncompressed data to the <paramref name="outStream">output stream</paramref>.
        /// </summary>
        /// <param name="inStream">The readable stream containing data to decompress.</param>
        /// <param name="outStream">The output stream to receive the decompressed data.</param>
        /// <param name="isStreamOwner">Both streams are closed on completion if true.</param>
        public static void Decompress(Stream inStream, Stream outStream, bool isStreamOwner)
        {
            // Both streams are required, and a null stream is rejected before any data is read.
            if (inStream == null || outStream == null) {
                throw new System.Exception("Null Stream");
            }

            try {
                using (BZip2InputStream bzipInput = new BZip2InputStream(inStream)) {
                    // With IsStreamOwner set, disposing bzipInput also closes inStream. outStream
                    // is closed separately in the finally block, even when the copy throws.
                    bzipInput.IsStreamOwner = isStreamOwner;
                    StreamUtils.Copy(bzipInput, outStream, new byte[4096]);
                }
            }
            finally {
                if (isStreamOwner) {
                    // inStream is closed by the BZip2InputStream if stream owner
                    outStream.Close();
                }
            }
        }

        /// <summary>
		/// Compress the <paramref name="inStream">input stream</paramref> sending
		/// result data to <paramref name="outStream">output stream</paramref>
		/// </summary>
		/// <param name="inStream">The readable stream to compress.</param>
		/// <param name="outStream">The output stream to receive the compressed data.</param>
		/// <param name="isStreamOwner">Both streams are closed on completion if true.</param>
		/// <param name="level">Block size acts as compression level (1 to 9) with 1 giving
		/// the lowest compression and 9 the highest.</param>
		public static void Compress(Stream inStream, Stream outStream, bool isStreamOwner, int level)
		{
			if ( inStream == null || outStream == null ) {
				throw new System.Exception("Null Stream");
            }

			try {
				// level is the bzip2 block size in units of 100,000 bytes, so 9 gives 900,000-byte
				// blocks and the best compression at the highest memory cost.
				using (BZip2OutputStream bzipOutput = new BZip2OutputStream(outStream, level))
                {
                    // With IsStreamOwner set, disposing bzipOutput flushes the final block and
                    // closes outStream. inStream is closed in the finally block, even on failure.
                    bzipOutput.IsStreamOwner = isStreamOwner;
                    StreamUtils.Copy(inStream, bzipOutput, new byte[4096]);
                }
			}
			finally {
				if (isStreamOwner) {
					// outStream is closed by the BZip2OutputStream if stream owner
					inStream.Close();
				}
			}
		}
    }
}
