/*
 * Static helpers that resolve platform-specific data, cache and content locations, create user
 * subfolders on access, and perform small file operations. Each folder property calls
 * MakeSureDirectoryExists every time it is read, so callers get a path that exists. ReplaceFile
 * and DeleteSafely catch exceptions and report failure as false instead of throwing.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;


/**
 * This class wraps around streaming assets folder and gives paths
 * regardless of platform.
 */

public class Paths {
    public static string AppDataPath {
        get {
            return Application.dataPath;
        }
    }
    
    public static string AppTemporaryDataPath {
        get {
            return Application.temporaryCachePath;
        }
    }
    
    /// <summary>
    /// Builds a file-scheme URI for the temporary cache folder, logging the path and the resulting
    /// URI on each access.
    /// </summary>
    public static Uri AppTemporaryDataUri {
        get {
            UriBuilder builder = new UriBuilder();
            Debug.Log(AppTemporaryDataPath);
            builder.Scheme = "file";
            builder.Path = AppTemporaryDataPath;
            Debug.Log(builder.Uri.ToString());
            Debug.Log(builder.Uri.AbsoluteUri);
            return builder.Uri;
        }
    }
    
    public static string AppContentDataPath {
        get {
            string path;

            // On Android, content comes from an assets folder under persistent data, resolved to
            // an absolute path.
            if (Application.platform == RuntimePlatform.Android)
            {
                path = Path.GetFullPath(Path.Combine(Application.persistentDataPath, "assets/"));
            }
            else
            {
                path = Application.streamingAssetsPath; // source: http://answers.unity3d.com/questions/7738/best-practice-to-store-data-files-for-ios-android.html
            }

            return path;
        }
    }

    public static string AppContentDataUri {
        get {
            // Content URIs are file URLs: the Raw folder under the data path on iOS, the Android
            // content path on Android, and StreamingAssets under the data path elsewhere.
            if (Application.platform == RuntimePlatform.IPhonePlayer) {
                return "file://" + Path.Combine(AppDataPath, "Raw");
            } else if (Application.platform == RuntimePlatform.Android) {
                return "file://" + AppContentDataPath;
            } else {
                return "file://" + Path.Combine(AppDataPath, "StreamingAssets");
            }
        }
    }
    
    public static string Combine(params string[] paths) {
        // Folds left pairwise, so Combine("a", "b", "c") is Path.Combine(Path.Combine("a", "b"),
        // "c"); Aggregate without a seed throws on an empty array.
        return paths.Aggregate((p1, p2) => Path.Combine(p1, p2));
    }
    
    /**
     * Paths for our main "user owned" data.
     */
    
    public static string DocumentsPath {
        get {
            return Application.persistentDataPath;
        }
    }

    public static string UserReplaysPath {
        get {
            return MakeSureDirectoryExists(Path.Combine(DocumentsPath, "Replays"));
        }
    }

    public static string DownloadedTracksPath {
        get {
            return MakeSureDirectoryExists(Path.Combine(DocumentsPath, "Tracks"));
        }
    }
    
    public static string SocialPicturesPath {
        get {
            return MakeSureDirectoryExists(Path.Combine(AppTemporaryDataPath, "SocialPictures"));
        }
    }

    public static string AssetBundlesPath {
        get {
            return MakeSureDirectoryExists(Path.Combine(DocumentsPath, "AssetBundles"));
        }
    }

    public static String CreateTempFile()
    {
        string pathPrefix = Path.GetFullPath(Path.Combine(Application.persistentDataPath, "temp/"));
        Directory.CreateDirectory(pathPrefix);
        string path;
        // Draws new UUID names until one isn't already on disk, then creates and closes an empty
        // file so the path exists when returned.
        do
        {
            path = pathPrefix + UUID.Generate(null) + ".tmp";
        } while (File.Exists(path));
        // Make sure we can create a file at that path
        File.Create(path).Close();
        return path;
    }

    public static string RemoveInvalidCharacters(string path)
    {
        string temporaryPath = path;
        // Every invalid path character, plus '|', is replaced with an underscore, so "a|b" becomes
        // "a_b".
        List<char> invalidPathChars = new List<char>(Path.GetInvalidPathChars());
        invalidPathChars.Add('|'); // OS X complains with * and | dammit
        foreach (char c in invalidPathChars)
        {
            temporaryPath = temporaryPath.Replace(c, '_');
        }
        return temporaryPath;
    }
    
    private static string MakeSureDirectoryExists(string path) {
        if (!Directory.Exists(path)) {
            Directory.CreateDirectory(path);
        }
        return path;
    }

    /**
     * Files op stuffs.
     */
    public static string AtomicFileFor(string path) {
        string atomicPath = path + ".atomic";
        return atomicPath;
    }

    /// <summary>
    /// Deletes any existing destination first because File.Move fails when the destination exists;
    /// any exception is swallowed and reported as false.
    /// </summary>
    public static bool ReplaceFile(string source, string destination) {
        try {
            if (File.Exists(destination)) {
                File.Delete(destination);
            }
            File.Move(source, destination);
        } catch (Exception) {
            return false;
        }

        return true;
    }
    
    /// <summary>
    /// Failures are logged with the path and reported as false rather than thrown.
    /// </summary>
    public static bool DeleteSafely(string path) {
        try {
            File.Delete(path);
        } catch (Exception e) {
            Debug.LogError("Failed to delete \"" + path + "\": " + e);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Only files directly in the folder are deleted, not subfolders; a failure on one file is
    /// logged and the rest continue.
    /// </summary>
    public static void DeleteFilesInFolder(string path) {
        if (Directory.Exists(path)) {
            foreach (string file in Directory.GetFiles(path)) {
                DeleteSafely(file);
            }
        }
    }
}
