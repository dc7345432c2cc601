/*
 * Runs the asset-installation scene. Process copies asset files out of the app package zip into
 * the content folder, skipping files whose CRC is unchanged. It then may fetch a high-resolution
 * bundle and finally loads the main menu. A version stamp and a CRC cache in the temporary data
 * folder let later launches skip the file check. The coroutines set subLabelText and skipAction;
 * Update copies subLabelText into descLabel each frame, animates the loading dots and steps a
 * sprite by elapsed time, while OnClickSkip runs the skipAction the download step installed.
 */
using System;
using System.IO;
using System.Collections;
using Drasania;

using UnityEngine;
using ICSharpCode.SharpZipLib.Zip;

public class InstallAssets : MonoBehaviour
{
#pragma warning disable 649
	[SerializeField]
	TweenSlicedDimension progressBar;
	[SerializeField]
	UILabel label;
	[SerializeField]
	UILabel descLabel;
	[SerializeField]
	float noDescYOffset = 20;
	[SerializeField]
	UILabel errorLabel;
	[SerializeField]
	UIButton skipButton;
#pragma warning restore 649
    public UISprite loadsp;
    /// <summary>
    /// The start time as a formatted string, parsed back in Update to get elapsed seconds.
    /// </summary>
    public string time1;
    float time = 0.0f;
    int numLoadingDots = 0;
    Transform labelPos;
    Vector3 labelDefaultPos;
    string subLabelText = "安装资源中";
    /// <summary>
    /// Cleared on an install failure, so the dot animation stops overwriting the error message in
    /// label.
    /// </summary>
    bool dotifyString = true;

    /// <summary>
    /// Set only while a high-res download runs; otherwise OnClickSkip does nothing.
    /// </summary>
    Action skipAction;

    public static string skippedDownloadPath
    {
        get { return Path.Combine(Paths.DocumentsPath, "assetDownload.skip"); }
    }

    /// <summary>
    /// Set once the zip step completes; until then AssertAssetsInstalled can abort.
    /// </summary>
    static bool didInstallAssets = false;

    /// <summary>
    /// Calls are compiled away unless NOT_TURBO_RELEASE is defined. If assets are not yet installed
    /// and the install scene is current, it logs and stores the exception for the bailout scene. It
    /// then loads that scene and throws to stop the caller.
    /// </summary>
    [System.Diagnostics.Conditional("NOT_TURBO_RELEASE")]
    public static void AssertAssetsInstalled(string callerMethodName)
    {
        if(!didInstallAssets)
        {
            if(Scenes.IsCurrentScene(Scenes.installAssets))
            {
                Exception e = new Exception(callerMethodName + " can't run before installing assets.");
                Debug.LogError(e.Message);
                Bailout.exception = e;
                Application.LoadLevel(Scenes.bailoutScene);
                throw e;
            }
        }
    }

	void Awake()
	{
		try
		{
			Debug.Log("InstallAssets is waking up!");
			
			Platform.Awake();
			
			skipButton.gameObject.SetActive(false);
			descLabel.text = string.Empty;
			errorLabel.text = string.Empty;
			
			labelPos = label.transform;
			labelDefaultPos = label.transform.localPosition;
		
			// Landscape-only autorotation is set up only when the orientation was Unknown; the
			// last check makes the final orientation AutoRotation.
			if (Screen.orientation == ScreenOrientation.Unknown)
			{
				// Change resolution to match to game.
				Screen.autorotateToLandscapeLeft = true;
				Screen.autorotateToLandscapeRight = true;
				Screen.autorotateToPortrait = false;
				Screen.autorotateToPortraitUpsideDown = false;
		
				Screen.orientation = ScreenOrientation.AutoRotation;
			}
		 
			if (Screen.orientation == ScreenOrientation.Unknown)
				Screen.orientation = ScreenOrientation.LandscapeLeft;
		
			if (Screen.orientation == ScreenOrientation.Unknown)
				Screen.orientation = ScreenOrientation.LandscapeLeft;
		
			if (Screen.orientation != ScreenOrientation.AutoRotation)
				Screen.orientation = ScreenOrientation.AutoRotation;		
		}
		catch(Exception e)
		{
			// Any setup failure sends the player to the bailout scene, with the exception stored
			// for it.
			Bailout.exception = e;
			Debug.LogError(e);
			Application.LoadLevel(Scenes.bailoutScene);
		}
	}

	void Start()
	{
        time1 = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
		Debug.Log("InstallingAssets is starting up!");

        StartCoroutine(RadicalRoutine.Create(Process()).enumerator);
	}

	public void OnClickSkip()
	{
		if(skipAction != null)
			skipAction();
	}
		
	IEnumerator Process()
	{
        subLabelText = string.Empty;
        yield return new WaitForEndOfFrame();
		progressBar.fill = 0.000f;
		
		// The flag is 0 only on the first run, which sets it. Later runs show a 4 s simulated
		// progress of 100 steps of 0.04 s, ending with the bar at 0.99.
		if(PlayerPrefs.GetInt("installassets") == 1)
		{
            subLabelText = "安装资源中";
            Debug.Log("Fake Processing...");
			
			for(int i = 0; i < 100; ++i)
			{
				progressBar.fill = i/100.0f;
				yield return new WaitForSeconds(0.04f);
			}
			
		}
		else
		{
			PlayerPrefs.SetInt("installassets", 1);
		}
		
		string zipfile = Paths.AppDataPath;
		string crcDictPath = Path.Combine(Paths.AppTemporaryDataPath, "files.crc");
		// Cached CRCs of already extracted files, keyed by entry name, so existing files need not
		// be re-read to compare.
		var crcDict = (File.Exists(crcDictPath)) ? new MutableDictionary(crcDictPath) : new MutableDictionary();

		string versionPath = Path.Combine(Paths.AppTemporaryDataPath, "version.bin");
		bool doFileCheck = true;
		if(File.Exists(versionPath))
		{
			try
			{
				string version = File.ReadAllText(versionPath);
				// A stamp equal to Game.version skips the whole file check; an unreadable stamp is
				// logged and the check still runs.
				if(version == Game.version)
				{
					doFileCheck = false;
				}
				else
				{
                    subLabelText = "Checking Files";
				}
			}
			catch(Exception f)
			{
				Debug.LogException(f);
			}

			yield return new WaitForSeconds(0.1f);
		}
		else
		{
            subLabelText = "Installing Assets";
		}
		
		if(doFileCheck)
		{
			Debug.Log("Processing...");
			
			float timeZipStart = Time.realtimeSinceStartup;
			
			int filesExported = 0;
			
			int filesSkipped = 0;
			
			int index = 0;
            using(ZipFile zip = new ZipFile(zipfile))
			{
				float timeZipChecked = Time.realtimeSinceStartup;
				
				Debug.Log("Opening ZipFile took: " + (timeZipChecked - timeZipStart));
				
				float zipCount = zip.Count;
				foreach(ZipEntry entry in zip)
				{
					index++;
					
					// Directories, entries without "assets" in the name and anything under
					// "assets/bin" count as skipped and stay in the package.
					if(!entry.IsFile || entry.Name.Contains("assets") == false || entry.Name.Contains("assets/bin"))
					{
						filesSkipped++;
					}
					else
					{
						// Progress counts only the entries that are not skipped. E.g. 200 entries,
						// at index 50 with 10 skipped: 40 / 190 ≈ 0.21.
						float progress = (index-filesSkipped)/(zipCount-filesSkipped);
						
						progressBar.fill = progress;
						
						// The fill's third and fourth decimals as a number 0 to 99. The routine
						// yields a frame only when this is zero, e.g. at fill 0.25 (2500 % 100 =
						// 0); otherwise it keeps extracting within the same frame.
						int perc = (int) (progressBar.fill*100.0f*100.0f)%100;
						
						if(perc == 0)
						{
							yield return new WaitForEndOfFrame();
						}
						
						string file = entry.Name;
						string outputFolder = Paths.AppContentDataPath + "/../";
						string zipurl = "file://" + Paths.AppDataPath;
						
						// Entries are written relative to the parent of the content data folder;
						// GetFullPath resolves the "/../".
						string outputFile = Path.GetFullPath(outputFolder + file);
						
						Directory.CreateDirectory(Path.GetDirectoryName(outputFile));
						
						if(File.Exists(outputFile))
						{
							int packageFileCRC32 = (int) entry.Crc;
							int outputFileCRC32 = 0;

							// A cached CRC is used as is; otherwise the file is hashed once and
							// the result cached.
							if(crcDict.HasKey(file))
							{
								outputFileCRC32 = (int) crcDict[file];
							}
							else
							{
								using(FileStream fs = new FileStream(outputFile, FileMode.Open))
								{
									crcDict[file] = outputFileCRC32 = CRC32.Compute(fs);
								}
							}

							// Matching CRCs leave the file untouched; a mismatch deletes it so it
							// is extracted again.
							if (packageFileCRC32 == outputFileCRC32)
							{
								continue;
							}
							else
							{
                                subLabelText = "Installing Assets";
								File.Delete(outputFile);
							}
						}

						// Extract file here.
						string wwwUrl = "jar:" + zipurl + "!/" + file;
						
						Debug.Log("Jar URL: " + wwwUrl);
						
						WWW www = new WWW(wwwUrl);
						
						yield return www; // make sure we wait for inner www://
						
						// A read or write failure ends the whole Process. didInstallAssets stays
						// false, the bar resets to 0 and no scene is loaded.
						if(!string.IsNullOrEmpty(www.error))
						{
							Debug.LogError("Error installing asset: " + www.error);
							dotifyString = false;
							label.text = "Failed to install assets";
							errorLabel.text = string.Empty + www.error;
							progressBar.fill = 0;
							yield break;
						}
						
						try
						{
							using(FileStream fileStream = File.Create(outputFile))
							{
								fileStream.Write(www.bytes, 0, www.bytes.Length);
							}
						}
						catch(Exception e)
						{
							Debug.LogException(e);
							dotifyString = false;
							label.text = "Failed to install assets";
							errorLabel.text = string.Empty + e.Message;
							progressBar.fill = 0;
							yield break;
						}
						
						filesExported++;
					}
				}
			}
			
			float timeZipEnd = Time.realtimeSinceStartup;
			
			Debug.Log("Processing ZipFile took: " + (timeZipEnd - timeZipStart));

			try
			{
				// Saving the cache and stamp is best effort; on failure the next launch just
				// checks the files again.
				crcDict.SaveToFile(crcDictPath);
				File.WriteAllText(versionPath, Game.version);
			}
			catch(Exception f)
			{
				Debug.LogException(f);
			}

			Debug.Log(string.Format("Done! {0} files exported", filesExported));
		}
		
		yield return new WaitForEndOfFrame();
		didInstallAssets = true;
		
		bool isInstallingFinished = false;
		// The bundle step fills the rest of the bar, starting from the current fill; after the
		// simulated progress that means offset 0.99 and scale 0.01. Its Finished event sets the
		// flag that WaitUntil waits for.
		var installBundlesRoutine = RadicalRoutine.Create(InstallAssetBundles(progressBar.fill, 1.0f - progressBar.fill));
		installBundlesRoutine.Finished += () => isInstallingFinished = true;
		StartCoroutine(installBundlesRoutine.enumerator);
		
		yield return new WaitUntil(()=> isInstallingFinished);

		// Reloads the extra bundles, which the unpacking step may have unloaded.
		GameResources.LoadExtraBundles(Platform.GetTextureQualityText());

		progressBar.fill = 1;
		yield return new WaitForEndOfFrame();
		LoadNextScene();
	}

	IEnumerator InstallAssetBundles(float progressOffset, float progressScale)
	{
		bool inEditor = false;
		// inEditor is always false here, so only a wanted quality other than High skips the
		// download, jumping the bar to its end.
		if((inEditor && DebugSettings.instance.debugAssetBundleLoading == false) || Platform.device.wantedQuality != Platform.Device.Quality.High)
		{
			progressBar.fill = progressOffset + 1.0f * progressScale;
			yield break;
		}

		// A marker file written when the user skips. While it exists, later launches only try to
		// load a bundle that is already present.
		bool skippedDownload = File.Exists(skippedDownloadPath);

		// With one attempt, the loop tries to load, downloads at most once, then loads the new
		// bundle on its next pass or gives up. Trace: attempt 0 fails to load, the download
		// reaches Done and attempt becomes 1. The next pass either loads and breaks or meets
		// attempt == maxAttempts and breaks.
		const int maxAttempts = 1;
		int attempt = 0;
		while(true)
		{
			var currResponse = HighResBundleDownload.Response.Downloading;
			bool cancelled = false;
			
			try
			{
				bool loadedBundle = GameResources.LoadHighResBundle();
				if(loadedBundle)
					break;
				
				if(skippedDownload)
					break;
				
				if(attempt == maxAttempts)
					break;
				
				var download = GameResources.DownloadHighResBundle();
				// Runs on each download update. It maps the download's own 0 to 1 progress into
				// this step's share of the bar and records the response for the wait loop below.
				download.action = (response, progress, status) => 
				{
					currResponse = response;
					progressBar.fill = progressOffset + progress * progressScale;
					descLabel.text = status;
					
					switch(response)
					{
					case HighResBundleDownload.Response.Downloading:
                        subLabelText = "下载高清包";
						break;
					case HighResBundleDownload.Response.Unpacking:
                        subLabelText = "解压高清包中 ";
						// Once unpacking starts, the download can no longer be skipped.
						skipButton.gameObject.SetActive(false);
						GameResources.UnloadExtraBundles();
						break;
					case HighResBundleDownload.Response.Done:
                        subLabelText = "完成";
						break;
					case HighResBundleDownload.Response.Failed:
                        subLabelText = "下载失败";
						break;
					}
				};
				
				var downloadRoutine = RadicalRoutine.Create(download.Enumerator());
				StartCoroutine(downloadRoutine.enumerator);
				
				skipButton.gameObject.SetActive(true);
				// Cancels the download, ends the wait loop and writes the marker file, so later
				// launches skip the download.
				skipAction = () =>
				{
					downloadRoutine.Cancel();
					
					cancelled = true;
					skipAction = null;
                    subLabelText = "取消下载中";
                    File.WriteAllText(skippedDownloadPath, "This file is very important to keep all the pixies from leaving the basement, please disregard this message and proceed to the nearest waterhole");
				};
			}
			catch(Exception e)
			{
				Bailout.exception = e;
				Debug.LogError(e);
				Application.LoadLevel(Scenes.bailoutScene);
			}

			// Polls every 0.1 s until the download finishes, fails or is cancelled.
			while(currResponse != HighResBundleDownload.Response.Done &&
			      currResponse != HighResBundleDownload.Response.Failed && 
			      !cancelled)
			{
				yield return new Wait(0.1f);
			}

			skipButton.gameObject.SetActive(false);
			skipAction = null;
			
			// A cancel ends the step at once; a finished or failed download goes round again to
			// try loading.
			if(cancelled)
				break;
			
			attempt++;
		}

		// Runs whether or not a bundle was loaded; afterwards the public profile is recreated.
		Platform.Reset();
		PublicProfile.DestroyMe();
		PublicProfile.GetMe();
	}

	void LoadNextScene()
	{
		try
		{
			Startup.Initialize();
			
			// If another scene load is already running, this one is dropped.
			if(SceneLoader.isLoading)
				return;

			SceneLoader.Load(Scenes.menuScene, () =>
			{
				MonoSingleton<MenuSystem>.instance.Push("MainMenu");
				LoginGooglePlayGameServices();
			});
		}
		catch(Exception e)
		{
			Bailout.exception = e;
			Debug.LogError(e);
			Application.LoadLevel(Scenes.bailoutScene);
		}
	}
	
	void LoginGooglePlayGameServices()
	{
		// The flag is saved before signing in, so the automatic sign-in is tried at most once
		// while GamePrefs keeps it.
		if(GameService.Binding.isPlayerAuthenticated == false && GamePrefs.didTryGooglePlaySignIn == false)
		{
			GamePrefs.didTryGooglePlaySignIn = true;
			GamePrefs.Save();
	
			GameService.Binding.AuthenticateLocalPlayer();
		}
	}

    void Update()
    {
        time += Time.deltaTime;
        descLabel.text = subLabelText;

        // With no sub-label text, the main label moves up by noDescYOffset.
        if (string.IsNullOrEmpty(descLabel.text))
        {
            labelPos.localPosition = new Vector3(labelDefaultPos.x, labelDefaultPos.y + noDescYOffset, labelDefaultPos.z);
        }
        else
        {
            labelPos.localPosition = labelDefaultPos;
        }

        // Resetting time to zero lets this run at most once per frame; every 0.25 s the dot count
        // cycles 1, 2, 3, 0.
        while (dotifyString && time >= 0.25)
        {
            time = 0.0f;
            if (++numLoadingDots > 3) numLoadingDots = 0;
            string thisstr = "加 载 中";
            for (int i = 0; i < numLoadingDots; ++i)
                thisstr = thisstr + ".";
            label.text = thisstr;
        }

        // Elapsed time comes from formatted strings, so it has whole-second resolution.
        string time2 = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        DateTime dt1 = Convert.ToDateTime(time1);
        DateTime dt2 = Convert.ToDateTime(time2);
        TimeSpan span = dt2.Subtract(dt1);

        double secs = span.TotalSeconds;
        // Picks a sprite per 3 s band: up to 3 s gives "0", 7 s gives "2", past 12 s gives "4".
        if (secs <= 3)
        {
            loadsp.spriteName = "0";
        }
        else if (secs > 3 && secs <= 6)
        {
            loadsp.spriteName = "1";
        }
        else if (secs > 6 && secs <= 9)
        {
            loadsp.spriteName = "2";
        }
        else if (secs > 9 && secs <= 12)
        {
            loadsp.spriteName = "3";
        }
        else if (secs > 12)
        {
            loadsp.spriteName = "4";
        }
    }
}
