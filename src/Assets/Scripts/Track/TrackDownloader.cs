/*
 * Downloads track data by two routes. Jam tracks are fetched through a networking client as raw
 * bytes and written atomically to the jam level's track path from the completion callback. Career
 * tracks are requested as a zip from a base address read from the GAME_DOWNLOADS_URL environment
 * variable, with a fixed local fallback. They finish only as Poll is called, which checks the
 * request, verifies the zip and saves it. One career request is held at a time; a new one replaces
 * the stored request and callbacks.
 */
using Drasania.Net;
using UnityEngine;
using System;
using System.IO;

public class TrackDownloader : Pollable
{
	static readonly string urlBase = Environment.GetEnvironmentVariable("GAME_DOWNLOADS_URL") ?? "http://127.0.0.1:1"; // the server stand-in (stubs/Server); unset: a closed local port
	static readonly string urlTracks = urlBase + "/dlc/tracks/";

	private Client client;
	private WWW wwwTrack;
	private Action onSuccess;
	private Action<string> onFailure;
	private TrackDescriptor trackDesc;
	public float progress;

	public void DownloadTrack( TrackDescriptor trackDesc, Action onSuccess, Action<string> onFailure)
	{
		if (trackDesc.isJamTrack)
			DownloadJamTrack( trackDesc, onSuccess, onFailure);
		else
			DownloadCareerTrack( trackDesc, onSuccess, onFailure);
	}

	private void DownloadJamTrack( TrackDescriptor trackDesc, Action onSuccess, Action<string> onFailure)
	{
		DownloadTurboNetTrack(
							  trackDesc.jamLevel.id,
							  bytes =>
		{
			// A failure to open or write is logged and reported, and onSuccess is skipped.
			try
			{
				using (var output = AtomicFileWriter.Open( trackDesc.jamLevel.trackPath))
				{
					var writer = new BinaryWriter( output);

					writer.Write( bytes);
					writer.Flush();
					writer.Close();
				}
			}
			catch(Exception ex)
			{
				Debug.LogError( ex);

				if (onFailure != null)
					onFailure( ex.ToString());
				return;
			}

			if (onSuccess != null)
				onSuccess();
		},
							  onFailure);
	}

	public void DownloadTurboNetTrack(string levelId, Action<byte[]> onSuccess, Action<string> onFailure)
	{
		// Reuses a client while a download is pending; both callbacks clear it, so the next call
		// creates a fresh one.
		client = client ?? MonoSingleton<TurboNet>.instance.InstantiateClient();

		client.DownloadLevel(
			levelId,
			bytes =>
			{
				client = null;

				Debug.Log( "Downloaded track=" + levelId);

				if (onSuccess != null)
					onSuccess( bytes);

				return;
			},
			(wwwError) =>
			{
				client = null;

				if (onFailure != null)
					onFailure( wwwError);

				return;
			});
	}

	private void DownloadCareerTrack( TrackDescriptor trackDesc, Action onSuccess, Action<string> onFailure)
	{
		this.onSuccess = onSuccess;
		this.onFailure = onFailure;
		this.trackDesc = trackDesc;

		string url = urlTracks + trackDesc.filename + ".zip";

		wwwTrack = new WWW( url);
	}

	public void Poll()
	{
		if (client != null)
			client.Poll();

		if (wwwTrack != null)
		{
			progress = wwwTrack.progress;
			// The error is checked before isDone, so a failed request is reported once and then
			// dropped.
			if (wwwTrack.error != null)
			{
				if (onFailure != null)
					onFailure( wwwTrack.error);

				wwwTrack = null;
				return;
			}

			if (wwwTrack.isDone)
			{
				// always overwrite so zip contents are always the latest format
				if (File.Exists( trackDesc.pathRemoteContent))
					File.Delete( trackDesc.pathRemoteContent);

				// The old file is deleted before verification, so a zip that fails verification
				// leaves no downloaded copy.
				using (var stream = new MemoryStream( wwwTrack.bytes))
				{
					if (!VerifyZip( stream))
					{
						if (onFailure != null)
							onFailure( "Verification failed");

						wwwTrack = null;
						return;
					}
				}

				File.WriteAllBytes( trackDesc.pathRemoteContent, wwwTrack.bytes);
				trackDesc.isDownloadableTrack = true;

				wwwTrack = null;
				progress = 0.0f;

				if (onSuccess != null)
					onSuccess();
			}
		}
	}

	/// <summary>
	/// Passes if the zip holds filename.trk or filename.itrack. The stream is rewound before each
	/// attempt because unpacking reads it, and the output buffer is only scratch space.
	/// </summary>
	private bool VerifyZip( MemoryStream stream)
	{
		string[] endings = {".trk", ".itrack"};

		bool success = false;

		foreach (string ending in endings)
		{
			stream.Seek( 0, SeekOrigin.Begin);

			var fileName = trackDesc.filename + ending;

			using (var unzippedStream = new MemoryStream( (int) stream.Length))
			{
				success |= ZipUtil.UnpackFile( fileName, stream, unzippedStream, false);
			}
		}

		return success; // at least one track verification should succeed
	}
}
