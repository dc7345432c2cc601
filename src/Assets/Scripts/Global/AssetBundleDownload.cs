/*
 * Fetches one named, versioned asset bundle, stores it on disk and loads it into the game.
 * Download starts a WWW request, and the caller then calls Poll repeatedly; Poll moves status to
 * Success or Failure and restarts the download once retrySeconds have passed since a failure.
 * After Success, SaveBundle unzips the downloaded bytes through AtomicFileWriter into savePath.
 * LoadBundle opens that file, checks its embedded version text and hands the bundle to
 * GameResources. Failure deletes the saved file and records the time Poll uses for the retry.
 */
using System;
using System.IO;
using UnityEngine;

public class AssetBundleDownload
{
	/// <summary>
	/// Seconds to wait after a failure before Poll downloads again; a failure at 5 s is retried on
	/// the first Poll after 15 s.
	/// </summary>
	const float retrySeconds = 10;
	/// <summary>
	/// Download appends the versioned folder and the file name to this base.
	/// </summary>
	static readonly string bundleBaseUri = System.Environment.GetEnvironmentVariable("GAME_ASSET_BUNDLES_URL") ?? "http://127.0.0.1:1"; // unset: a closed local port

	/// <summary>
	/// Idle until Download runs; Download while the request is open; Success once the request
	/// finished without error, with its bytes not yet saved; Failure after a network error or a
	/// failed save or load.
	/// </summary>
	public enum Status
	{
		Idle,
		Download,
		Success,
		Failure
	};

	// Status of download
	public Status status { get; private set; }

	// Progress of download (if known)
	public float progress {
		get {
			switch (status)
			{
				// Download progress
				case Status.Download:
					// www is read only in the Download state; the other states return constants,
					// so clearing www elsewhere does not affect this getter.
					return www.progress;

				// Done
				case Status.Success:
					return 1.0f;

				default:
					return 0.0f;
			}
		}
	}

	// Save path property
	public string savePath
	{
		get
		{
		    // The path depends on name only, not on version, so each version is written to the
		    // same file; LoadBundle's version check catches a stale one.
		    return Path.Combine(Paths.AssetBundlesPath, name);
		}
	}

	string name;

	string version;

	// The actual object that receives the downloaded bundle
	WWW www;

	// Time of last failure
	float failTime;

	/// <summary>
	/// Poll does nothing while status is Idle, so Download must be called once to start.
	/// </summary>
	public AssetBundleDownload(string name, string version)
	{
		this.name = name;
		this.version = version;
		status = Status.Idle;
	}

	public void Download()
	{
		// .zip porque amazon no soporta mimetype=application/octet-stream
		string filename = Platform.platform + "-" + name + ".zip";

		// For example, version 7 and name levels give the base, then /asset-bundle-7/, then the
		// platform, a hyphen and levels.zip.
		string url = bundleBaseUri + "/asset-bundle-" + version + "/" + filename;
		if (DebugSettings.instance.useLocalAssetBundle) {
			// The debug setting reads the same file name from the project's Generated/AssetBundles
			// folder instead of the server.
			url = "file://" + UnityEngine.Application.dataPath + "/Generated/AssetBundles/" + filename;
		}

		UnityEngine.Debug.Log("Download asset bundle " + url);
		// The request runs asynchronously and replaces any earlier one; its result is seen only
		// through Poll.
		www = new WWW(url);
		status = Status.Download;
	}

	// Poll url
	public void Poll()
	{
		// Try download later
		if (status == Status.Failure && failTime + retrySeconds < Time.realtimeSinceStartup) {
			// Download sets status and a new www, so the checks below run on the new request
			// within this same call.
			Download();
		}

		// Is there a download in progress?
		if (www == null) {
			// www is null while Idle, after a failure that is waiting to retry, and after
			// SaveBundle.
			return;
		}

		// Did the download fail?
		if (www.error != null) {
			// The error check comes before isDone, so a finished request that has an error counts
			// as a failure.
			UnityEngine.Debug.LogWarning("Asset bundle " + name + " download error: " + www.error);
			www = null;
			status = Status.Failure;
			failTime = Time.realtimeSinceStartup;
			return;
		}

		// Was the download successful?
		if (www.isDone) {
			// Download complete
			status = Status.Success;
		}
	}

	public bool SaveBundle()
	{
		bool success = false;

		try
		{
			using (MemoryStream stream = new MemoryStream(www.bytes)) {
				// When this using block ends, the writer's Dispose moves its temp file onto
				// savePath; if decompression failed, Failure below deletes that file.
				using (FileStream writer = AtomicFileWriter.Open(savePath)) {
					success = ZipUtil.Decompress(name, stream, writer, false);
				}
			}
		}
		catch (Exception e)
		{
			UnityEngine.Debug.LogException(e);
		}

		if (!success)
		{
			UnityEngine.Debug.LogError("Decompress " + name + " failed (" + www.bytes.Length + " bytes).");
		}

		// The downloaded bytes are released whether or not the save worked; they are cleared only
		// after the error log above has read their length.
		www = null;

		if (!success)
		{
			Failure();
		}

		return success;
	}

	/// <summary>
	/// A missing file returns false without calling Failure, so status is left as it was.
	/// </summary>
	public bool LoadBundle()
	{
		string path = savePath;
		if (File.Exists(path))
		{
			UnityEngine.Debug.Log("Loading bundle: " + path);
		}
		else
		{
			UnityEngine.Debug.Log("Bundle doesn't exist: " + path);
			return false;
		}

		AssetBundle bundle = AssetBundle.CreateFromFile(path);
		if (bundle == null)
		{
			UnityEngine.Debug.LogError("Bundle could not be loaded");
			Failure();
			return false;
		}

		// The bundle must contain a TextAsset named version whose text exactly equals the expected
		// version; otherwise it is unloaded and its file deleted.
		TextAsset ta = bundle.Load("version", typeof(TextAsset)) as TextAsset;
		if (ta == null)
		{
			UnityEngine.Debug.LogError("Could not find version in bundle");
			bundle.Unload(false);
			Failure();
			return false;
		}
		string text = ta.text;

		if (text != version)
		{
			UnityEngine.Debug.LogWarning("Wrong bundle version \"" + text + "\" expected \"" + version + "\".");
			bundle.Unload(false);
			Failure();
			return false;
		}

		UnityEngine.Debug.Log("Bundle loaded successfully: " + path);
		GameResources.AddBundle(bundle, this);
		return true;
	}

	/// <summary>
	/// The deleted file and failTime together make the next Poll, after retrySeconds, download a
	/// fresh copy.
	/// </summary>
	void Failure()
	{
		string path = savePath;
		if (File.Exists(path)) {
			Paths.DeleteSafely(savePath);
		}

		status = Status.Failure;
		failTime = Time.realtimeSinceStartup;
	}
}

/// <summary>
/// A FileStream that writes to the temp path given by Paths.AtomicFileFor; Dispose moves that file
/// onto the real path with Paths.ReplaceFile, and if the move fails the finalizer tries it again.
/// </summary>
class AtomicFileWriter : FileStream {

    private string tempPath;
    private string outputPath;

    private bool failedAtDisposing;

    private AtomicFileWriter(string path, string tempPath) :
    // se crea un TempFile
    base(tempPath, File.Exists(tempPath) ? FileMode.Truncate : FileMode.CreateNew, FileAccess.Write, FileShare.None) {
        this.tempPath = tempPath;
        this.outputPath = path;
    }

    public static AtomicFileWriter Open(string file) {
        // primero nos aseguramos que su directorio exista
        string dirPath = Path.GetDirectoryName(file);
        if (!Directory.Exists(dirPath)) {
            Directory.CreateDirectory(dirPath);
        }

        // Paths.AtomicFileFor crea un "tempFile" del archivo original
        return new AtomicFileWriter(file, Paths.AtomicFileFor(file));
    }

    ~AtomicFileWriter() {
        if (failedAtDisposing && File.Exists(tempPath) && !Paths.ReplaceFile(tempPath, outputPath)) {
            UnityEngine.Debug.LogError("Failed to replace " + outputPath + " with " + tempPath);
        }
    }

    override protected void Dispose(bool disposing) {
        // The base stream is closed first so the temp file's handle is released before the
        // replace.
        base.Dispose(disposing);

        // Cierra el archivo y realiza el rename del temp file (si existe)
        if (File.Exists(tempPath)) {
            failedAtDisposing = !Paths.ReplaceFile(tempPath, outputPath);
        }
    }
}
