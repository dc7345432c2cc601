/// <summary>
/// Holds a track's height samples as a plain integer array.
/// </summary>
public class TrackData
{
	public int[]	heights;
}
