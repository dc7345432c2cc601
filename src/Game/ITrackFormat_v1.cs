/*
 * Loads track heights from a stream: a 32-bit sample count, then that many 32-bit heights, read
 * through a reader that the using block disposes.
 */
using System.IO;


	public class ITrackFormat_v1 : TrackFormat
	{
		public ITrackFormat_v1() {}

		public override TrackData Load(Stream inputStream)
		{
			var trackData = new TrackData();
			using (var reader = new LittleEndianBinaryReader(inputStream))
			{
                var sampleCount = reader.ReadInt32();
				// A negative count makes this allocation throw.
				trackData.heights = new int[sampleCount];

                for (var i = 0; i < sampleCount; i++)
				{
                    trackData.heights[i] = reader.ReadInt32();
				}
			}

			return trackData;
		}
	}
