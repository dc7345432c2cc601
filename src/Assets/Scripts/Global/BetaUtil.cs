/*
 * Deletes saved scores, progress, replays, login data, the jam cache and all PlayerPrefs whenever
 * the stored number in beta.sav differs from thisVersion. Wipe first stores the new number and
 * then deletes, so each change of thisVersion causes one wipe. When beta.sav is missing, the
 * getter writes the current number and returns it, so a fresh install is not wiped.
 */
using System.IO;
using Drasania.Net;
using UnityEngine;

public class BetaUtil
{
    /// <summary>
    /// Changing this value wipes every installation whose stored number differs, on its next Wipe
    /// call.
    /// </summary>
    private static int thisVersion = 8;
    private static readonly string savePath = Paths.DocumentsPath + "/beta.sav";

    private static int storedVersion
    {
        get
        {
            if (!File.Exists(savePath))
            {
                storedVersion = thisVersion;
                return thisVersion;
            }

            // Reads back the four-byte int that the setter writes.
            using (var reader = new BinaryReader(File.Open(savePath, FileMode.Open)))
            {
                return reader.ReadInt32();
            }
        }

        set
        {
            using (var writer = new BinaryWriter(File.Open(savePath, FileMode.OpenOrCreate)))
            {
                writer.Write(value);
            }
        }
    }

    public static void Wipe()
    {
        if (thisVersion != storedVersion)
        {
            storedVersion = thisVersion;
            WipeShit();
        }
    }

    private static void WipeShit()
    {
        // Delete folders
        try { Directory.Delete(Path.Combine(Paths.DocumentsPath, "LocalScores"), true); } catch {}
        // Each folder is removed recursively in its own try block, so a missing folder skips only
        // that one.
        try { Directory.Delete(Path.Combine(Paths.DocumentsPath, "Progress"), true); } catch {}
        try { Directory.Delete(Path.Combine(Paths.DocumentsPath, "Replays"), true); } catch {}
        try { Directory.Delete(Path.Combine(Paths.DocumentsPath, "TurboNetLogin"), true); } catch {}
        try { Directory.Delete(JamManager.CacheDirectory, true); } catch {}

        // Delete preferences
        PlayerPrefs.DeleteAll();
    }
}
