using System.IO;

// The high resolution art bundle that ships beside the game's content: available when its file is there.
public static class HighresAssets
{
	public static bool isAvailable
	{
		get { return File.Exists(Path.Combine(Paths.AppContentDataPath, "Highres.assets")); }
	}
}
