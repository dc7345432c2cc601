/*
 * Base for track parsers that read a stream into TrackData.
 */
using System.IO;

public abstract class TrackFormat
{
	public abstract TrackData Load( Stream inputStream);
}
