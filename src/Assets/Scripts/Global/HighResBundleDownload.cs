/*
 * Runs as a coroutine around an AssetBundleDownload and reports its stages through action. Every
 * 0.1 s it polls while the download is Idle or in progress, reporting Downloading. It then reports
 * Failed, or Unpacking followed by SaveBundle and then Done or Failed.
 */
using System;
using System.Collections;

public class HighResBundleDownload
{
	public enum Response
	{
		Downloading,
		Unpacking,
		Done,
		Failed,
	}

	/// <summary>
	/// Receives the stage, a progress value from 0 to 1 and a message; it may be null, in which
	/// case Call skips it.
	/// </summary>
	public Action<Response, float, string> action;

    AssetBundleDownload download;

    public HighResBundleDownload(AssetBundleDownload download)
	{
        this.download = download;
	}

	public IEnumerator Enumerator()
	{
        // Download file
        while ( download.status == AssetBundleDownload.Status.Download || download.status == AssetBundleDownload.Status.Idle )
		{
            // Progress is scaled by 0.99 so the bar stops short of full until the save: a download
            // at 0.5 shows 0.495.
            Call( Response.Downloading, 0.99f * download.progress, "About 20 MB of data" );
            download.Poll();

			yield return new Wait(0.1f);
		}

        if( download.status == AssetBundleDownload.Status.Failure)
		{
			Call(Response.Failed, 1, string.Empty);

			yield return new Wait(0.1f);
			yield break;
		}

        Call(Response.Unpacking, 0.99f, string.Empty);
        yield return new Wait(0.5f);

        // Valida el archivo y extrae el contenido [IN]/Documents/AssetBundles/
        if ( download.SaveBundle() )
        {
            Call(Response.Done, 1, string.Empty);
        }
        else
        {
			Call(Response.Failed, 1, string.Empty);
        }

        yield return new Wait(0.5f);
	}

	void Call(Response value, float progress, string str)
	{
		if (action != null)
		{
            action(value, progress, str);
		}
	}
}
