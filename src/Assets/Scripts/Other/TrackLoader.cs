/*
 * Chooses a track parser by file extension and returns the parsed TrackData. LoadFile lowercases
 * the path's extension and opens the file. LoadStream maps ".itrack" to ITrackFormat_v1 and ".trk"
 * to TrkFormat_v2, and throws for any other extension or for a .trk stream that fails IsValid.
 */
using System;
using System.IO;
using System.Collections.Generic;

public static class TrackLoader
{
    private static Dictionary<string, int> formatIndices;

    public static TrackData LoadFile(string fileName)
    {
        string ext = Path.GetExtension(fileName).ToLower();
        using (Stream stream = File.OpenRead(fileName))
        {
            return LoadStream(stream, ext);
        }
    }
    
    public static TrackData LoadStream(Stream stream, string ext)
    {
        TrackFormat format = null;
        // Matching is exact, so ext must be lowercase and include the dot.
        switch (ext)
        {
        case ".itrack":
            format = new ITrackFormat_v1();
            break;
        case ".trk":
            if (TrkFormat_v2.IsValid(stream))
            {
                format = new TrkFormat_v2();
            }
            else
            {
                throw new Exception(string.Format("Not a valid .trk format"));
            }
            break;
        default:
            throw new Exception(string.Format("No format available for extension '{0}'", ext));
        }

        return format.Load(stream);
    }
}
