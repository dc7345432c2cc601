/*
 * Downloads a list of tracks one at a time through TrackDownloader, driven from Update, and fills
 * a progress bar as it goes. Each success advances to the next track, and after the last one the
 * popup closes and calls onSuccess. A failure waits a second before retrying, and the tenth error
 * closes the popup with an alert. Cancel clears the downloader so that Update stops.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class DownloadTrackPopup : Popup
{
	private const int errorsUntilPopup = 10;

	public Action onClickCancel;

	public Action onSuccess;

	[SerializeField]
	private Progressbar progressbar;

	private TrackDescriptor[] trackDescriptors;

	private int downloadIndex;

	private bool downloading;

	private float waitTime;

	private int errors;

	private List<TrackDescriptor> finishedTracks = new List<TrackDescriptor>();

	private TrackDownloader downloader = new TrackDownloader();

	public static DownloadTrackPopup Show(TrackDescriptor[] trackDescriptors, Action onSuccess = null, Action onClickCancel = null)
	{
		DownloadTrackPopup downloadTrackPopup = MonoSingleton<PopupSystem>.instance.CreatePopup<DownloadTrackPopup>("DownloadTrackPopup");
		downloadTrackPopup.onClickCancel = onClickCancel;
		downloadTrackPopup.onSuccess = onSuccess;
		downloadTrackPopup.trackDescriptors = trackDescriptors;
		MonoSingleton<PopupSystem>.instance.Push(downloadTrackPopup);
		return downloadTrackPopup;
	}

	private void OnClickCancel()
	{
		DoBack();
		downloader = null;
		if (onClickCancel != null)
		{
			onClickCancel();
		}
	}

	protected override void Update()
	{
		if (downloader == null)
		{
			return;
		}
		// waitTime starts at 0, so the first frame only decrements it and the first download
		// starts on the next frame.
		if (!downloading && downloadIndex < trackDescriptors.Length && waitTime < 0f)
		{
			downloading = true;
			downloader.DownloadTrack(trackDescriptors[downloadIndex], delegate
			{
				finishedTracks.Add(trackDescriptors[downloadIndex]);
				downloadIndex++;
				downloading = false;
				if (downloadIndex >= trackDescriptors.Length)
				{
					DoBack();
					if (onSuccess != null)
					{
						onSuccess();
					}
				}
			}, delegate(string msg)
			{
				Debug.LogError(msg);
				downloading = false;
				waitTime = 1f;
				// errors is never reset on success, so ten failures across all tracks end the
				// download.
				errors++;
				if (errors >= errorsUntilPopup)
				{
					DoBack();
					Alert.Show("下载地图失败", Alert.Type.Ok);
				}
			});
		}
		else
		{
			waitTime -= Time.deltaTime;
		}
		downloader.Poll();
		// With 4 tracks, 1 finished and the current one at 0.5, the bar reads 0.25 + 0.125 =
		// 0.375.
		progressbar.value = (float)finishedTracks.Count / (float)trackDescriptors.Length + downloader.progress / (float)trackDescriptors.Length;
	}
}
